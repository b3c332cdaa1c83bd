/*
 * Starts the Windows-only local web front end. It refuses non-Windows hosts and refuses a second
 * copy through a named mutex keyed by the account's security identifier. It then picks a free port
 * from 8080 to 8099 and wires response headers, request security, the access gate, content
 * security policy and static files ahead of the routes. Most /api routes only turn route, query or
 * body input into a PeldedexServiceRequest with a command name, send it through the one shared
 * PeldedexServiceClient, and return the reply as JSON or through ServiceFailure. A few routes also
 * work locally: backup and export downloads check files on disk, uploads are staged by
 * WorldUploadStore, the dashboard is served from a one-minute snapshot cache, and diagnostic logs
 * are zipped in process. Main returns 10, 2 or 3 when start-up is refused and 0 after the host
 * stops.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.StaticFiles;
using Peldedex.Core.Networking;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;
using Peldedex.Core.Users;
using Peldedex.Web;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using CoreModWorldRollback = Peldedex.Core.ModWorldRollback;
using CoreMods = Peldedex.Core.Mods;
using CorePersistence = Peldedex.Core.Persistence;
using CoreSleepTimer = Peldedex.Core.SleepTimer;
using CoreUpdates = Peldedex.Core.Updates;
using CoreWake = Peldedex.Core.Wake;
using CoreWorldRollback = Peldedex.Core.WorldRollback;

public partial class Program
{
    /// <summary>
    /// Entry point: each refusal returns its own non-zero exit code before any web host is built,
    /// and only a normal shutdown of the host returns 0.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        // The platform check comes first because the identity, mutex and port reservation calls
        // below are Windows-specific.
        if (!OperatingSystem.IsWindows())
        {
            Console.Error.WriteLine("Peldedex.Web requires Windows.");
            // Exit code 10 marks the wrong platform, apart from 2 for a second instance and 3 for
            // no free port.
            return 10;
        }

        // The parsed command line supplies the optional home directory and the LoopbackOnly switch
        // that decides the binding below.
        var commandLine = WebCommandLine.Parse(args);
        // Paths are resolved from the executable's own directory, not the working directory, with
        // the command-line home directory passed along as an override.
        var paths = PeldedexPaths.Discover(AppContext.BaseDirectory, commandLine.HomeDirectory);
        // Directories are created before the paths object is registered as a singleton, so the
        // services that later read it do not have to create them.
        paths.EnsureDirectories();
        // The account's security identifier string scopes the instance mutex; an account without
        // one stops start-up with an exception rather than sharing an unscoped name.
        var userScope = WindowsIdentity.GetCurrent().User?.Value
            ?? throw new InvalidOperationException("The current Windows account has no security identifier.");
        // The mutex is requested as initially owned, and firstInstance is false when a mutex of
        // this name already exists in the Local namespace. The using declaration keeps it alive
        // until Main returns, so the name stays held while the host runs.
        using var instanceMutex = new Mutex(true, @"Local\Peldedex.Web." + userScope, out var firstInstance);
        if (!firstInstance)
        {
            Console.Error.WriteLine("Peldedex.Web is already running for this Windows account.");
            // Exit code 2 means another instance already holds the mutex for this account.
            return 2;
        }

        // Content root and web root are both anchored to the executable's directory, so wwwroot is
        // found however the process was launched.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
            WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot")
        });
        // The predicate accepts a port only if it lies in 8080 to 8099 and WindowsPortReservation
        // reports it free on 127.0.0.1. Choose yields null when no candidate passes, for example
        // when all twenty ports are taken.
        var webPort = LocalWebPortSelection.Choose(port => port is >= 8080 and <= 8099 && WindowsPortReservation.IsFree("127.0.0.1", port));
        if (webPort is null)
        {
            Console.Error.WriteLine($"Peldedex.Web found no free TCP port from {8080} to {8099}.");
            // Exit code 3 means no usable port was found in the range.
            return 3;
        }

        // LoopbackOnly binds only the loopback URL; otherwise the same port is bound on every
        // address through AnyAddressUrl.
        builder.WebHost.UseUrls(commandLine.LoopbackOnly
            ? LocalWebPortSelection.LoopbackUrl(webPort.Value)
            : LocalWebPortSelection.AnyAddressUrl(webPort.Value));
        // Turning off the Server header keeps Kestrel from naming itself in each response.
        builder.WebHost.ConfigureKestrel(options => options.AddServerHeader = false);
        // Multipart form reads are capped at the same byte limit that WorldUploadLimits sets for
        // world uploads.
        builder.Services.Configure<FormOptions>(options => options.MultipartBodyLengthLimit = WorldUploadLimits.MaximumBytes);
        builder.Services.ConfigureHttpJsonOptions(options =>
        {
            // With JsonIgnoreCondition.Never, null properties are still written, so the browser
            // sees every field of a reply even when it has no value.
            options.SerializerOptions.DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.Never;
            // A null naming policy keeps property names as declared: an anonymous object with
            // token gives "token", while response.Message gives "Message".
            options.SerializerOptions.PropertyNamingPolicy = null;
        });
        // The paths object is shared as a singleton so handlers can take PeldedexPaths as a
        // parameter.
        builder.Services.AddSingleton(paths);
        // A single service client is built lazily from the paths' Pipe value and shared by every
        // route.
        builder.Services.AddSingleton(_ => new PeldedexServiceClient(paths.Pipe));
        builder.Services.AddSingleton<CorePersistence.ServerProfileStore>();
        builder.Services.AddSingleton<WorldUploadStore>();
        // The request security object is built with the chosen port; the CSRF route below reads
        // its Token.
        builder.Services.AddSingleton(new WebRequestSecurity(webPort.Value));
        builder.Services.AddSingleton<Peldedex.Core.Networking.WebAccessPasswordStore>();
        builder.Services.AddSingleton<WebAccessGate>();
        // Dashboard snapshots use the system clock and a one-minute span. The third argument is a
        // test on each snapshot that is true only when Service is non-null and Connected is true.
        builder.Services.AddSingleton(new WebSnapshotCache<WebDashboardResponse>(
            TimeProvider.System,
            TimeSpan.FromMinutes(1),
            dashboard => dashboard.Service?.Connected == true));

        var app = builder.Build();
        // The start-up message always prints the loopback URL, even when the host is bound on
        // every address.
        app.Lifetime.ApplicationStarted.Register(() =>
            Console.WriteLine($"Peldedex.Web listening on {LocalWebPortSelection.LoopbackUrl(webPort.Value)}."));
        // These headers are set before next() runs, so they are on every response that passes
        // through, including those cut short by later middleware. no-store and no-cache keep API
        // data and pages out of browser caches, and nosniff stops MIME type guessing.
        app.Use(async (context, next) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers.Pragma = "no-cache";
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            await next();
        });
        // Request security runs before the access gate, and both run before the content security
        // policy step and the static files, so those later steps only see requests these two pass
        // on.
        app.UseMiddleware<WebRequestSecurityMiddleware>();
        app.UseMiddleware<WebAccessGateMiddleware>();
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            // API, performance and kld-signal paths get a policy with default-src 'none', since
            // their replies are data or fixed pages. Every other path gets the app policy:
            // scripts, styles and connections from the same origin, and images also from data:,
            // blob: and the Modrinth CDN.
            if (path.StartsWithSegments("/api") || path.StartsWithSegments("/performance") || path.StartsWithSegments("/kld-signal"))
                context.Response.Headers["Content-Security-Policy"] = "default-src 'none'; frame-ancestors 'none'; base-uri 'none'; form-action 'none'";
            else
                context.Response.Headers["Content-Security-Policy"] =
                    "default-src 'self'; img-src 'self' data: blob: https://cdn.modrinth.com; media-src 'self' blob:; connect-src 'self'; style-src 'self'; script-src 'self'; frame-ancestors 'none'; base-uri 'none'; form-action 'self'";
            await next();
        });
        // UseDefaultFiles must come before UseStaticFiles: it rewrites a directory request such as
        // "/" to its default file, which the static file middleware then serves.
        app.UseDefaultFiles();
        app.UseStaticFiles(new StaticFileOptions
        {
            OnPrepareResponse = context =>
            {
                // Only files whose physical path ends in .html, in any case, get the no-cache
                // headers again; other static assets keep the headers already set.
                if (context.File.PhysicalPath?.EndsWith(".html", StringComparison.OrdinalIgnoreCase) != true)
                    return;
                context.Context.Response.Headers.CacheControl = "no-store";
                context.Context.Response.Headers.Pragma = "no-cache";
            }
        });
        // Any request routed to this handler gets a fixed 403 page with its own inline styling,
        // returned as UTF-8 HTML.
        app.MapGet("/performance", (IWebHostEnvironment environment) =>
        {
            const string forbidden =
                "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
                "<title>Forbidden</title><style>body{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;color:#f6f8ff;" +
                "background:linear-gradient(135deg,#0a0e1a,#111830);font-family:system-ui,sans-serif}.box{text-align:center}.code{font-size:6rem;" +
                "font-weight:800;background:linear-gradient(135deg,#dc3545,#e83e8c);-webkit-background-clip:text;-webkit-text-fill-color:transparent}" +
                "p{color:#9ca3c4}a{color:#7c8cff}</style></head><body><main class=\"box\"><div class=\"code\">403</div>" +
                "<p>The performance monitor is served only to this device's loopback address.</p>" +
                "<p><a href=\"/\">Return to Peldedex Web UI</a></p></main></body></html>";
            return Results.Content(forbidden, "text/html; charset=utf-8", statusCode: StatusCodes.Status403Forbidden);
        });
        // Returns the current CSRF token from the shared WebRequestSecurity singleton as a JSON
        // object with a lowercase token field.
        app.MapGet("/api/security/csrf", (WebRequestSecurity security) => Results.Ok(new { token = security.Token }));
        app.MapGet("/api/ui-language", async (PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
            Results.Ok(await serviceClient.GetUiLanguageAsync(cancellationToken)));
        // The body is read and checked by WebUiLanguage.EnsureValid before anything is sent to the
        // service.
        app.MapPost("/api/ui-language", async (HttpContext context, PeldedexServiceClient serviceClient) =>
        {
            var payload = await context.Request.ReadFromJsonAsync<UiLanguagePayload>();
            WebUiLanguage.EnsureValid(payload?.Language);
            return Results.Ok(await serviceClient.SetUiLanguageAsync(payload!.Language));
        });
        // Reports whether the calling request is authenticated, as decided by the access gate from
        // the HTTP context.
        app.MapGet("/api/access/status", async (HttpContext context, WebAccessGate gate) =>
            Results.Ok(await gate.StatusAsync(context)));
        // A failed login still returns the gate's status object, but with 401 instead of 200, so
        // the page can show the status either way.
        app.MapPost("/api/access/login", async (WebAccessLoginPayload payload, HttpContext context, WebAccessGate gate) =>
        {
            var status = await gate.LoginAsync(payload.Password, context);
            return status.Authenticated
                ? Results.Ok(status)
                : Results.Json(status, statusCode: StatusCodes.Status401Unauthorized);
        });
        // Logout only clears the access cookie on the response and answers 204; the service is not
        // contacted.
        app.MapPost("/api/access/logout", (HttpContext context) =>
        {
            WebAccessGate.ClearCookie(context.Response);
            return Results.NoContent();
        });
        // The health check passes the real performance call plus two delegates that each return a
        // new, empty details object. The reply exposes only the connection flag, phase and host
        // performance that LoadServicePerformanceAsync extracts.
        app.MapGet("/api/health", async (PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            // Each call of this local function creates a fresh default details object for the two
            // fallback arguments.
            Task<PeldedexServicePerformanceDetails> Empty() => Task.FromResult(new PeldedexServicePerformanceDetails());
            var details = await WebSafeHealth.LoadServicePerformanceAsync(
                serviceClient.GetPerformanceAsync,
                Empty,
                Empty,
                cancellationToken);
            return Results.Ok(new
            {
                status = "ok",
                service = details.ServiceConnected,
                servicePhase = details.Phase,
                hostPerformance = details.HostPerformance
            });
        });
        // Edition and licence code are fetched one after the other. A null licence result passes a
        // null code to the check.
        app.MapGet("/api/edition", async (PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var edition = await serviceClient.GetEditionAsync(cancellationToken);
            var code = await serviceClient.GetLicenceCodeAsync(cancellationToken);
            // InspectWithCode returning true means "invalid"; false gives "valid". The record copy
            // made by with carries that State, and the service's edition object is left as it was.
            var state = WebEditionSafety.InspectWithCode(edition, code?.Code) ? "invalid" : "valid";
            return Results.Ok(edition with { State = state });
        });
        app.MapPost("/api/edition/acknowledge-upgrade", async (PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var edition = await serviceClient.GetEditionAsync(cancellationToken);
            // Only an exact, case-sensitive match of the migration source sends the update-edition
            // command. Any other source answers acknowledged = false and contacts the service no
            // further.
            if (edition.MigrationSource != "Bee God Mode")
                return Results.Ok(new
                {
                    acknowledged = false,
                    application = edition.Application,
                    edition = edition.Edition,
                    migrationSource = edition.MigrationSource
                });
            // The payload sent to update-edition repeats the application, edition and migration
            // source just read from the service.
            var payload = JsonSerializer.Serialize(new
            {
                application = edition.Application,
                edition = edition.Edition,
                migrationSource = edition.MigrationSource
            });
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "update-edition",
                Payload = payload
            }, cancellationToken);
            // acknowledged is true once the command has been sent, and the service's Message is
            // returned alongside the edition fields.
            return Results.Ok(new
            {
                acknowledged = true,
                application = edition.Application,
                edition = edition.Edition,
                migrationSource = edition.MigrationSource,
                response.Message
            });
        });
        app.MapPost("/api/edition/licence-code", async (HttpContext context, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            // A missing body or a missing code is sent to the service as an empty string rather
            // than null.
            var payload = await context.Request.ReadFromJsonAsync<LicenceCodePayload>();
            return Results.Ok(await serviceClient.SaveLicenceCodeAsync(payload?.Code ?? string.Empty, cancellationToken));
        });
        // The DELETE body is bound to its payload type and forwarded unchanged as JSON.
        app.MapDelete("/api/managed-ports/old-rule", async (DeleteOldManagedPortRulePayload payload, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "delete-old-managed-port-rule",
                Payload = JsonSerializer.Serialize(payload)
            }, cancellationToken);
            // Mutating routes like this one reply with only the service's Message on success;
            // failures go through ServiceFailure.
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        // The optional reconcile query value becomes a plain boolean: absent or false both send
        // Reconcile = false.
        app.MapGet("/api/managed-ports/status", async (bool? reconcile, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "managed-port-status",
                Payload = JsonSerializer.Serialize(new { Reconcile = reconcile == true })
            }, cancellationToken);
            // Deserializing to object with System.Text.Json yields a JsonElement, so the service's
            // JSON passes through as-is. A payload of literal null falls back to an empty object.
            return response.Success
                ? Results.Ok(JsonSerializer.Deserialize<object>(response.Payload) ?? new { })
                : ServiceFailure(response);
        });
        // The dashboard is served from the snapshot cache so that most requests do not wait on the
        // service.
        app.MapGet("/api/dashboard", async (
            PeldedexServiceClient serviceClient,
            WebSnapshotCache<WebDashboardResponse> dashboardCache,
            CancellationToken cancellationToken) =>
        {
            // GetImmediateAsync returns whatever snapshot the cache already holds, possibly stale,
            // or null when there is none yet.
            var immediateDashboard = await dashboardCache.GetImmediateAsync(cancellationToken);
            if (immediateDashboard is not null)
            {
                // A zero timeout means the request never waits on DashboardRefresh: when the gate
                // cannot be taken at once, no refresh is started from this request and the stale
                // snapshot is still returned.
                if (immediateDashboard.NeedsRefresh && await DashboardRefresh.WaitAsync(0, cancellationToken))
                {
                    // The refresh runs in the background and is started with
                    // CancellationToken.None so it is queued even if the request is already
                    // ending. The load itself still uses the request's token, so a refresh cut
                    // short by a client disconnect ends with a cancellation that is swallowed
                    // below.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await dashboardCache.GetAsync(() => LoadDashboardAsync(serviceClient, cancellationToken), cancellationToken);
                        }
                        catch (OperationCanceledException)
                        {
                        }
                        finally
                        {
                            // Releasing in finally frees the refresh gate after success,
                            // cancellation or any other failure, so a later request can start the
                            // next refresh.
                            DashboardRefresh.Release();
                        }
                    }, CancellationToken.None);
                }
                // The stale snapshot is returned right away; the refreshed one is seen by later
                // requests.
                return Results.Ok(immediateDashboard.Response);
            }
            // With nothing cached yet, the request waits for a full load through the cache.
            return Results.Ok(await dashboardCache.GetAsync(
                () => LoadDashboardAsync(serviceClient, cancellationToken),
                cancellationToken));
        });
        app.MapPost("/api/dashboard/server-order", async (ServerOrderRequest request, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            // A body whose Ids list is missing is rejected with 400 before any service call; the
            // list itself is forwarded as JSON unchecked.
            if (request.Ids is null)
                return Results.BadRequest(new { error = "Server order is invalid." });
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "set-server-order",
                Payload = JsonSerializer.Serialize(request.Ids)
            }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        // The profile ID route constraint only accepts a GUID, so malformed IDs do not match this
        // route.
        app.MapPost("/api/servers/{profileId:guid}/install/retry", async (Guid profileId, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "retry-install", ProfileId = profileId }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        app.MapPost("/api/operations/{activityId:guid}/stop", async (Guid activityId, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "stop-operation",
                ActivityId = activityId
            }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        // A missing limit is replaced with WebOperationHistoryQuery.DefaultLimit before it is
        // sent.
        app.MapGet("/api/operations/history", async (int? limit, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "operation-history",
                Payload = JsonSerializer.Serialize(new { Limit = limit ?? WebOperationHistoryQuery.DefaultLimit })
            }, cancellationToken);
            return response.Success
                ? Results.Ok(JsonSerializer.Deserialize<object>(response.Payload) ?? new { })
                : ServiceFailure(response);
        });
        // Reads Steam console output for an operation. The optional scopeId goes into the
        // request's ProfileId field and afterId is passed so the service can return only newer
        // lines.
        app.MapGet("/api/operations/{activityId:guid}/steam-console", async (
            Guid activityId,
            Guid? scopeId,
            long? afterId,
            PeldedexServiceClient serviceClient,
            CancellationToken cancellationToken) =>
            {
                var response = await serviceClient.SendAsync(new PeldedexServiceRequest
                {
                    Command = "steam-console-output",
                    ActivityId = activityId,
                    ProfileId = scopeId,
                    AfterId = afterId
                }, cancellationToken);
                return response.Success
                    ? Results.Ok(JsonSerializer.Deserialize<object>(response.Payload) ?? new { })
                    : ServiceFailure(response);
            });
        // The operation ID is a plain query string sent as the raw payload, not wrapped in JSON.
        app.MapGet("/api/operation-progress", async (string operationId, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "operation-progress",
                Payload = operationId
            }, cancellationToken);
            if (!response.Success)
                return ServiceFailure(response);

            var result = JsonSerializer.Deserialize<object>(response.Payload);
            // A service payload of literal null gives 202 Accepted, meaning no progress data is
            // available yet; any other value is returned with 200.
            return result is null ? Results.Accepted() : Results.Ok(result);
        });
        app.MapPost("/api/servers/{profileId:guid}/install/pause", async (Guid profileId, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "pause-install", ProfileId = profileId }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        app.MapGet("/api/servers/{profileId:guid}/log", async (Guid profileId, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "server-log", ProfileId = profileId }, cancellationToken);
            return response.Success
                ? Results.Ok(JsonSerializer.Deserialize<object>(response.Payload) ?? new { })
                : ServiceFailure(response);
        });
        // Performance needs two service calls: the overview for the service phase, then
        // performance-status for the details. A failure of the second discards the first.
        app.MapGet("/api/performance", async (PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var overview = await serviceClient.GetPerformanceAsync(cancellationToken);
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "performance-status"
            }, cancellationToken);
            if (!response.Success)
                return ServiceFailure(response);

            // A blank payload and a payload of literal null both become an empty details object
            // instead of an error.
            var details = string.IsNullOrWhiteSpace(response.Payload)
                ? new PeldedexServicePerformanceDetails()
                : JsonSerializer.Deserialize<PeldedexServicePerformanceDetails>(response.Payload) ?? new PeldedexServicePerformanceDetails();
            // The phase is read by reflection from a property named Phase on the overview's
            // runtime type. A type without that property yields null.
            var phase = (PeldedexServicePhaseInfo?)overview.GetType().GetProperty("Phase")?.GetValue(overview);
            // WebSafePerformance builds the reply from the details and phase, with
            // ResolveServerContext to look up server context and SecretSafety.Redact to scrub
            // text.
            return Results.Ok(WebSafePerformance.FromDetails(
                details,
                phase,
                ResolveServerContext,
                SecretSafety.Redact));
        });
        app.MapGet("/api/host/power", async (PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "host-power-status" }, cancellationToken);
            return response.Success
                ? Results.Ok(JsonSerializer.Deserialize<object>(response.Payload) ?? new { })
                : ServiceFailure(response);
        });
        // The schedule override body is bound and forwarded unchanged as JSON; the same pattern
        // serves the schedule and empty-sleep routes below.
        app.MapPost("/api/host/schedule-override", async (
            ScheduleOverrideRequest request,
            PeldedexServiceClient serviceClient,
            CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "schedule-override",
                Payload = JsonSerializer.Serialize(request)
            }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        app.MapPost("/api/host/schedule", async (
            HostScheduleRequest request,
            PeldedexServiceClient serviceClient,
            CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "set-schedule",
                Payload = JsonSerializer.Serialize(request)
            }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        app.MapPost("/api/host/empty-sleep", async (
            EmptySleepRequest request,
            PeldedexServiceClient serviceClient,
            CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "save-empty-sleep",
                Payload = JsonSerializer.Serialize(request)
            }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        // Asks the service to put the host to sleep now; no body is read.
        app.MapPost("/api/host/sleep-now", async (PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "sleep-now" }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        app.MapGet("/api/host/wake-relay", async (PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "wake-relay-status" }, cancellationToken);
            return response.Success
                ? Results.Ok(JsonSerializer.Deserialize<object>(response.Payload) ?? new { })
                : ServiceFailure(response);
        });
        // Starts or changes wake-relay pairing from the action and PIN hash in the body.
        app.MapPost("/api/host/wake-relay/pairing", async (
            WakePairingRequest request,
            HttpContext context,
            PeldedexServiceClient serviceClient,
            CancellationToken cancellationToken) =>
        {
            // The base URL uses only the scheme and host name of the request, without the port,
            // and is returned to the caller with the service's message.
            var baseUrl = $"{context.Request.Scheme}://{context.Request.Host.Host}";
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "wake-pairing",
                Payload = JsonSerializer.Serialize(new
                {
                    request.Action,
                    request.PinHash,
                    RuntimeDirectory = context.Connection.LocalIpAddress?.ToString() is { Length: > 0 } address
                        ? address + ' '
                        : "127.0.0.1 "
                })
            }, cancellationToken);
            return response.Success
                ? Results.Ok(new { response.Message, baseUrl })
                : ServiceFailure(response);
        });
        // Resets wake-relay pairing on the service; no body is read.
        app.MapDelete("/api/host/wake-relay/pairing", async (PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "wake-pairing-reset" }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        // The body is read as raw JSON, so wrong field types do not fail model binding; each field
        // is checked here instead.
        app.MapPost("/api/servers/{profileId:guid}/player-message", async (Guid profileId, JsonElement payload, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            // Message IDs must be exactly this many characters to be passed on as given.
            const int playerMessageIdLength = 12;

            // A player or message that is missing or not a JSON string becomes an empty string.
            var player = payload.TryGetProperty("player", out var playerText)
                && playerText.ValueKind == JsonValueKind.String
                ? playerText.GetString()!
                : string.Empty;
            var message = payload.TryGetProperty("message", out var messageText)
                && messageText.ValueKind == JsonValueKind.String
                ? messageText.GetString()!
                : string.Empty;
            // An ID is only taken when the property exists and is a string; otherwise it stays
            // null and is sent as null.
            var hasId = payload.TryGetProperty("id", out var idText)
                && idText.ValueKind == JsonValueKind.String;
            var id = hasId ? idText.GetString()! : null;
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "server-player-message",
                ProfileId = profileId,
                Payload = JsonSerializer.Serialize(new
                {
                    Player = player,
                    Message = message,
                    Id = id is null || id.Length == playerMessageIdLength ? id : "invalid"
                })
            }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        app.MapPost("/api/servers/{profileId:guid}/start", async (Guid profileId, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "server-start", ProfileId = profileId }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        // Only the Name from the rename body is forwarded, wrapped in a new object.
        app.MapPost("/api/servers/{profileId:guid}/rename", async (
            Guid profileId,
            WebRenameServerRequest request,
            PeldedexServiceClient serviceClient,
            CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "rename-server",
                ProfileId = profileId,
                Payload = JsonSerializer.Serialize(new { request.Name })
            }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        app.MapPost("/api/servers/{profileId:guid}/stop", async (Guid profileId, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "server-stop", ProfileId = profileId }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        app.MapPost("/api/servers/{profileId:guid}/restart", async (Guid profileId, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "server-restart", ProfileId = profileId }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        // Firewall actions are never forwarded: every action answers 400 with a fixed error and
        // explanation, and the service is not contacted.
        app.MapPost("/api/servers/{profileId:guid}/firewall/{action}", () => Results.BadRequest(new
            {
                error = "Windows Firewall is disabled.",
                message = "Bee God Mode does not create private-network firewall rules or expose UDP games to your LAN. Use your own router, EveryAdmin, or a secure user-owned tunnel deliberately."
            }));
        app.MapGet("/api/servers/{profileId:guid}/backups", async (Guid profileId, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "list-backups", ProfileId = profileId }, cancellationToken);
            return response.Success
                ? Results.Ok(JsonSerializer.Deserialize<object>(response.Payload) ?? new { })
                : ServiceFailure(response);
        });
        // A backup is downloaded straight from disk, but only after the service's own backup list
        // vouches for it.
        app.MapGet("/api/servers/{profileId:guid}/backups/{backupId}/download", async (
            Guid profileId,
            string backupId,
            PeldedexPaths paths,
            PeldedexServiceClient serviceClient,
            CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "backup-status",
                ProfileId = profileId
            }, cancellationToken);
            if (!response.Success)
                return ServiceFailure(response);
            // A payload of literal null gives an empty list, so the lookup finds nothing and the
            // route answers 404.
            var backups = JsonSerializer.Deserialize<List<WebBackupBrowserSummary>>(response.Payload) ?? [];
            // Backup IDs are matched ignoring case; the first entry that matches is used.
            var target = backups.FirstOrDefault(entry =>
                string.Equals(entry.Id, backupId, StringComparison.OrdinalIgnoreCase));
            // The entry must exist, WebBackupDownload must find its file where expected, and its
            // content type must be one of the two zip types. Failing any check gives the same 404.
            if (target is null || !WebBackupDownload.HasExpectedFile(paths, profileId, target)
                || target.ContentType is not ("application/zip" or "application/vnd.bee-god-mode.world-archive+zip"))
                return Results.NotFound(new { error = "The requested backup is not available to download." });
            var downloadPath = WebBackupDownload.PathFor(paths, profileId, target);
            var fileInfo = new FileInfo(downloadPath);
            // The file on disk is refused if it is a link or reparse point, is empty, differs in
            // length from the recorded SizeBytes, or has a last-write time other than the recorded
            // CreatedAtUtc. For example a 0-byte file, or a 1,000-byte file recorded as 1,024
            // bytes, gives 404.
            if (fileInfo.LinkTarget is not null || (fileInfo.Attributes & FileAttributes.ReparsePoint) != 0
                || fileInfo.Length <= 0 || fileInfo.Length != target.SizeBytes
                || fileInfo.LastWriteTimeUtc != target.CreatedAtUtc)
                return Results.NotFound(new { error = "The requested backup file is not available." });
            // The opened stream is handed to the file result, which writes it with range support
            // and the attachment name made from the backup's file name.
            return Results.File(
                File.OpenRead(downloadPath),
                target.ContentType,
                WebBackupDownload.AttachmentName(target.FileName),
                enableRangeProcessing: true);
        });
        app.MapPost("/api/servers/{profileId:guid}/worlds/export", async (
            Guid profileId,
            PeldedexPaths paths,
            PeldedexServiceClient serviceClient,
            CancellationToken cancellationToken) =>
        {
            // Asks the service to export the world, then serves the archive it reports from disk.
            var request = new PeldedexServiceRequest { Command = "export-world", ProfileId = profileId };
            var response = await serviceClient.SendAsync(request, cancellationToken);
            if (!response.Success)
                return ServiceFailure(response);
            // The check runs before the archive is dereferenced below, and a file that is not
            // where expected gives a problem response instead of a download.
            if (!WebBackupDownload.HasExpectedFile(paths, profileId, response.BackupArchive))
                return Results.Problem("The exported world could not be prepared for download.");
            var archive = response.BackupArchive!;
            return Results.File(
                File.OpenRead(WebBackupDownload.PathFor(paths, profileId, archive)),
                PortableServerProfileArchive.ContentType,
                WebBackupDownload.AttachmentName(archive.FileName),
                enableRangeProcessing: true);
        });
        // Starts a full server backup; backup-saves below covers only the save data.
        app.MapPost("/api/servers/{profileId:guid}/backups", async (Guid profileId, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "backup-server", ProfileId = profileId }, cancellationToken);
            return response.Success
                ? Results.Ok(new { response.Message })
                : ServiceFailure(response);
        });
        app.MapPost("/api/servers/{profileId:guid}/backup-saves", async (Guid profileId, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "backup-saves", ProfileId = profileId }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        app.MapPost("/api/servers/{profileId:guid}/backups/{backupId}/restore", async (
            Guid profileId,
            string backupId,
            HttpRequest httpRequest,
            PeldedexServiceClient serviceClient,
            CancellationToken cancellationToken) =>
        {
            // The body is optional; a missing confirmation name is sent as an empty string.
            var payload = await ReadOptionalJsonAsync<WebBackupRestorePayload>(httpRequest);
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "restore-backup",
                ProfileId = profileId,
                BackupId = backupId,
                Name = payload.ConfirmationName ?? string.Empty
            }, cancellationToken);
            return response.Success
                ? Results.Ok(new { response.Message })
                : ServiceFailure(response);
        });
        app.MapGet("/api/servers/{profileId:guid}/world-rollback", async (
            Guid profileId,
            PeldedexServiceClient serviceClient,
            CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "world-rollback-status",
                ProfileId = profileId
            }, cancellationToken);
            return response.Success
                ? Results.Ok(JsonSerializer.Deserialize<object>(response.Payload) ?? new { })
                : ServiceFailure(response);
        });
        // The body is read as raw JSON, so a missing or wrong-typed flag does not fail model
        // binding.
        app.MapPost("/api/servers/{profileId:guid}/world-rollback/settings", async (
            Guid profileId,
            JsonElement payload,
            PeldedexServiceClient serviceClient,
            CancellationToken cancellationToken) =>
        {
            // enabled is true only for a JSON true. A missing property, a JSON false, or a string
            // such as "yes" all give false.
            var enabled = payload.TryGetProperty("enabled", out var enabledProperty)
                && enabledProperty.ValueKind is JsonValueKind.True or JsonValueKind.False
                && enabledProperty.GetBoolean();
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "set-world-rollback",
                ProfileId = profileId,
                Payload = JsonSerializer.Serialize(new { Enabled = enabled })
            }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        app.MapPost("/api/servers/{profileId:guid}/world-rollback", async (
            Guid profileId,
            JsonElement payload,
            PeldedexServiceClient serviceClient,
            CancellationToken cancellationToken) =>
        {
            // A missing or non-string backupId or confirmationName is sent as an empty string, and
            // the service decides whether that is acceptable.
            var backupId = payload.TryGetProperty("backupId", out var backupIdProperty)
                && backupIdProperty.ValueKind == JsonValueKind.String
                ? backupIdProperty.GetString() ?? string.Empty
                : string.Empty;
            var confirmationName = payload.TryGetProperty("confirmationName", out var nameProperty)
                && nameProperty.ValueKind == JsonValueKind.String
                ? nameProperty.GetString() ?? string.Empty
                : string.Empty;
            var request = new PeldedexServiceRequest
            {
                Command = "apply-world-rollback",
                ProfileId = profileId,
                BackupId = backupId,
                Name = confirmationName
            };
            var response = await serviceClient.SendAsync(request, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        // The settings part of the reply comes from ReadFreshOffsiteSettings for this request, not
        // from the service; only the status part comes from the service.
        app.MapGet("/api/offsite/status", async (HttpContext context, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "offsite-status" }, cancellationToken);
            if (!response.Success)
                return ServiceFailure(response);
            var status = JsonSerializer.Deserialize<object>(response.Payload) ?? new { };
            return Results.Ok(new { Settings = ReadFreshOffsiteSettings(context), Status = status });
        });
        app.MapPost("/api/offsite/settings", async (HttpContext context, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            // A body of literal null is rejected with 400 before anything is sent.
            var settings = await context.Request.ReadFromJsonAsync<OffsiteBackupSettings>();
            if (settings is null)
                return Results.BadRequest(new { error = "The off-site backup settings request is invalid." });
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "set-offsite-backup",
                Payload = JsonSerializer.Serialize(settings)
            }, cancellationToken);
            // On success the submitted settings are echoed back with the service's message.
            return response.Success
                ? Results.Ok(new { response.Message, Settings = settings })
                : ServiceFailure(response);
        });
        app.MapPost("/api/offsite/run", async (HttpRequest request, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            // The body is optional; ProfileId and AllServers are copied from it as given.
            var payload = await ReadOptionalJsonAsync<OffsiteBackupRunRequest>(request);
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "run-offsite-backup",
                ProfileId = payload.ProfileId,
                AllServers = payload.AllServers
            }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        app.MapGet("/api/servers/{profileId:guid}/offsite-backups", async (Guid profileId, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "offsite-backups",
                ProfileId = profileId
            }, cancellationToken);
            return response.Success
                ? Results.Ok(JsonSerializer.Deserialize<object>(response.Payload) ?? new { })
                : ServiceFailure(response);
        });
        app.MapPost("/api/servers/{profileId:guid}/offsite-backups/restore", async (
            Guid profileId,
            HttpRequest request,
            PeldedexServiceClient serviceClient,
            CancellationToken cancellationToken) =>
        {
            // Unlike the local restore route, this body is required: a null body throws instead of
            // being sent.
            var payload = await request.ReadFromJsonAsync<OffsiteBackupRestoreWebPayload>()
                ?? throw new InvalidOperationException("The off-site restore request is invalid.");
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "restore-offsite-backup",
                ProfileId = profileId,
                OffsiteKey = payload.Key,
                Name = payload.ConfirmationName ?? string.Empty
            }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        // The status reply is built directly from the service response by
        // WebSettings.FromServiceResponse, whether or not the call succeeded.
        app.MapGet("/api/peldedex-settings/status", async (HttpContext context, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
            WebSettings.FromServiceResponse(await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "kst-status" }, cancellationToken)));
        app.MapPost("/api/peldedex-settings/phrase/create", async (HttpContext context, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "kst-create-phrase"
            }, cancellationToken);
            // The created phrase is shaped for the browser by WebSettings.FromCreatedPhrase; only
            // success goes that way.
            return response.Success
                ? Results.Ok(WebSettings.FromCreatedPhrase(response.Payload))
                : ServiceFailure(response);
        });
        // The reveal route returns only the service's Message field.
        app.MapPost("/api/peldedex-settings/phrase/reveal", async (HttpContext context, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "kst-reveal-phrase"
            }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        app.MapPost("/api/peldedex-settings/phrase/confirm", async (HttpContext context, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "kst-confirm-phrase" },
                cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        app.MapPost("/api/peldedex-settings/enabled", async (HttpContext context, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            // The enabled state is required: a null body throws instead of reaching the service.
            var payload = await context.Request.ReadFromJsonAsync<WebPeldedexSettingsEnabledPayload>()
                ?? throw new InvalidOperationException("Peldedex Settings state was not supplied.");
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "kst-set-enabled",
                Payload = JsonSerializer.Serialize(payload)
            }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        // Asks the service for a settings backup and passes its JSON reply through.
        app.MapPost("/api/peldedex-settings/backup", async (HttpRequest request, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "kst-backup" }, cancellationToken);
            return response.Success
                ? Results.Ok(JsonSerializer.Deserialize<object>(response.Payload) ?? new { })
                : ServiceFailure(response);
        });
        app.MapGet("/api/peldedex-settings/offsite", async (PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "kst-offsite-status" }, cancellationToken);
            return response.Success
                ? Results.Ok(JsonSerializer.Deserialize<object>(response.Payload) ?? new { })
                : ServiceFailure(response);
        });
        // The posted backup envelope is read first. An unreadable envelope still answers 200, with
        // the invalid-backup shape, so the page can show the message as an inspection result.
        app.MapPost("/api/peldedex-settings/inspect", async (HttpContext context, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var envelope = await WebSettings.ReadPostedEnvelopeAsync(context.Request, cancellationToken);
            if (!envelope.Success)
                return Results.Ok(WebSettings.InvalidBackupResponse(envelope.Message ?? "The settings backup is not valid."));
            // The envelope data travels as the third SendAsync argument, beside the request, not
            // inside its payload.
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "kst-inspect"
            }, cancellationToken, envelope.Data);
            return response.Success
                ? Results.Ok(WebSettings.FromReadableEnvelope(response.Payload))
                : ServiceFailure(response);
        });
        // Restore reads the same envelope as inspect, but an invalid one answers 400 instead of
        // 200.
        app.MapPost("/api/peldedex-settings/restore", async (HttpContext context, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var envelope = await WebSettings.ReadPostedEnvelopeAsync(context.Request, cancellationToken);
            if (!envelope.Success)
                return Results.BadRequest(new { error = envelope.Message ?? "The settings backup is not valid." });
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "kst-restore",
                Name = context.Request.Headers.TryGetValue("X-KST-Password", out var password) ? password.ToString() : string.Empty
            }, cancellationToken, envelope.Data);
            return response.Success
                ? Results.Ok(WebSettings.FromOperation(response.Payload))
                : ServiceFailure(response);
        });
        // Polls restore progress by operation GUID, sent in the ActivityId field, and shapes the
        // reply through WebSettings.FromOperation.
        app.MapGet("/api/peldedex-settings/progress/{operationId:guid}", async (Guid operationId, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "kst-restore-progress", ActivityId = operationId }, cancellationToken);
            return response.Success
                ? Results.Ok(WebSettings.FromOperation(response.Payload))
                : ServiceFailure(response);
        });
        // The upload is stored by WorldUploadStore under the Import kind and disposed by await
        // using when the handler returns, after the service has handled the path.
        app.MapPost("/api/servers/{profileId:guid}/worlds/import", async (Guid profileId, HttpRequest request, WorldUploadStore uploadStore, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            await using var upload = await uploadStore.StoreContentLengthUploadAsync(request, WorldUploadKind.Import);
            // A null upload, which the message puts down to a missing or oversized archive, gives
            // 400 without any service call.
            if (upload is null)
                return Results.BadRequest(new { error = "The world archive is unavailable or too large." });
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "import-world", ProfileId = profileId, ArchivePath = upload.Path }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        app.MapPost("/api/servers/{profileId:guid}/worlds/preview", async (Guid profileId, HttpRequest request, WorldUploadStore uploadStore, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            await using var upload = await uploadStore.StoreContentLengthUploadAsync(request, WorldUploadKind.Preview);
            // Preview also needs WorldUploadCatalog.CanRelease to accept the stored path within
            // its directory; otherwise it gives the same 400.
            if (upload is null || !WorldUploadCatalog.CanRelease(upload.Path, upload.ContainingDirectoryPath))
                return Results.BadRequest(new { error = "The world archive is unavailable or too large." });
            var service = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "preview-world-import", ProfileId = profileId, ArchivePath = upload.Path }, cancellationToken);
            // The preview payload is returned as a string, so it reaches the browser as a JSON
            // string value rather than parsed JSON.
            return service.Success ? Results.Ok(service.Payload) : ServiceFailure(service);
        });
        app.MapGet("/api/servers/{profileId:guid}/mods", async (Guid profileId, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "list-mods", ProfileId = profileId }, cancellationToken);
            return response.Success ? Results.Ok(JsonSerializer.Deserialize<object>(response.Payload) ?? new { }) : ServiceFailure(response);
        });
        // q, loader and minecraftVersion are non-nullable query strings, so minimal API binding
        // needs all three; they are forwarded together as one JSON object.
        app.MapGet("/api/servers/{profileId:guid}/mods/search", async (Guid profileId, string q, string loader, string minecraftVersion, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "search-mods",
                ProfileId = profileId,
                Payload = JsonSerializer.Serialize(new { q, loader, minecraftVersion })
            }, cancellationToken);
            return response.Success ? Results.Ok(JsonSerializer.Deserialize<object>(response.Payload) ?? new { }) : ServiceFailure(response);
        });
        app.MapPost("/api/servers/{profileId:guid}/mods/stage", async (Guid profileId, HttpRequest request, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            // The upload store is taken from the request services rather than from a handler
            // parameter.
            var modTransferStore = request.HttpContext.RequestServices.GetRequiredService<WorldUploadStore>();
            var operationId = Guid.NewGuid();
            // Registering the operation with the response disposes it when the response ends,
            // whether the staging below succeeds or fails.
            request.HttpContext.Response.RegisterForDispose(new ModUploadOperation(modTransferStore, operationId));
            // A mod path is reserved first, then the request body is written to it, and only then
            // is the path sent to the service.
            var archivePath = modTransferStore.ReserveModPath();
            await modTransferStore.ReceiveContentLengthUploadAsync(request, archivePath, cancellationToken);
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "stage-mod",
                ProfileId = profileId,
                ArchivePath = archivePath
            }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        app.MapPost("/api/servers/{profileId:guid}/mods/check-updates", async (Guid profileId, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "check-mod-updates", ProfileId = profileId }, cancellationToken);
            return response.Success ? Results.Ok(JsonSerializer.Deserialize<object>(response.Payload) ?? new { }) : ServiceFailure(response);
        });
        app.MapPost("/api/servers/{profileId:guid}/mods/apply", async (Guid profileId, HttpRequest request, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var payload = await ReadModChangePayloadAsync(request);
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "apply-mod-change", ProfileId = profileId, Payload = JsonSerializer.Serialize(payload) }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        app.MapPost("/api/servers/{profileId:guid}/mods/rollback", async (Guid profileId, HttpRequest request, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var payload = await ReadModChangePayloadAsync(request);
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "rollback-mod-change", ProfileId = profileId, Payload = JsonSerializer.Serialize(payload) }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        app.MapPost("/api/servers/{profileId:guid}/mods/files", async (Guid profileId, HttpRequest request, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            // A null body becomes a default payload; an ArgumentException from
            // SendModFileActionAsync becomes 400 with its message, and other exceptions are not
            // caught here.
            try { return await SendModFileActionAsync(profileId, await request.ReadFromJsonAsync<ModFileActionWebPayload>(cancellationToken) ?? new(), serviceClient, cancellationToken); }
            catch (ArgumentException exception) { return Results.BadRequest(new { error = exception.Message }); }
        });
        app.MapPost("/api/servers/{profileId:guid}/mods/cancel", async (Guid profileId, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "cancel-staged-mod", ProfileId = profileId }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        app.MapGet("/api/servers/{profileId:guid}/mods/client-pack", async (Guid profileId, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "client-pack", ProfileId = profileId }, cancellationToken);
            return response.Success ? Results.Ok(JsonSerializer.Deserialize<object>(response.Payload) ?? new { }) : ServiceFailure(response);
        });
        // The client pack request options are read from the body and sent as the payload string.
        app.MapPost("/api/servers/{profileId:guid}/mods/player-share", async (Guid profileId, HttpRequest request, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "export-client-pack", ProfileId = profileId, Payload = await ReadModClientPackRequestAsync(request, cancellationToken) }, cancellationToken);
            return response.Success ? Results.Ok(JsonSerializer.Deserialize<object>(response.Payload) ?? new { }) : ServiceFailure(response);
        });
        // The q query value is required by binding. The archive is stored under the Replace kind
        // and must pass the same CanRelease check as a world preview.
        app.MapPost("/api/servers/{profileId:guid}/mods/server-pack", async (Guid profileId, string q, HttpRequest request, WorldUploadStore uploadStore, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            await using var upload = await uploadStore.StoreContentLengthUploadAsync(request, WorldUploadKind.Replace);
            if (upload is null || !WorldUploadCatalog.CanRelease(upload.Path, upload.ContainingDirectoryPath))
                return Results.BadRequest(new { error = "The client-import archive is unavailable or too large." });
            var service = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "import-client-pack",
                ProfileId = profileId,
                ArchivePath = upload.Path,
                Payload = await ReadModClientPackImportOptionsAsync(request, cancellationToken)
            }, cancellationToken);
            // As with preview, the service payload is returned as a string value.
            return service.Success ? Results.Ok(service.Payload) : ServiceFailure(service);
        });
        app.MapGet("/api/remote-portal/status", async (PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "remote-portal-status" }, cancellationToken);
            return response.Success ? Results.Ok(JsonSerializer.Deserialize<object>(response.Payload) ?? new { }) : ServiceFailure(response);
        });
        app.MapGet("/api/discord/status", async (PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "discord-status" }, cancellationToken);
            return response.Success ? Results.Ok(JsonSerializer.Deserialize<object>(response.Payload) ?? new { }) : ServiceFailure(response);
        });
        app.MapGet("/api/digest/status", async (PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "digest-status" }, cancellationToken);
            return response.Success ? Results.Ok(JsonSerializer.Deserialize<object>(response.Payload) ?? new { }) : ServiceFailure(response);
        });
        // The body must be a JSON object in which enabled and recipient are either both present or
        // both absent. For example {"enabled": true} alone gives 400, while {} passes and is
        // forwarded.
        app.MapPost("/api/digest/settings", async (JsonElement payload, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            if (payload.ValueKind != JsonValueKind.Object
                || payload.TryGetProperty("enabled", out _) != payload.TryGetProperty("recipient", out _))
                return Results.BadRequest(new { error = "The digest settings request is invalid." });
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "set-digest",
                Payload = payload.GetRawText()
            }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        app.MapGet("/api/player-warnings/status", async (PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "player-warning-status" }, cancellationToken);
            return response.Success ? Results.Ok(JsonSerializer.Deserialize<object>(response.Payload) ?? new { }) : ServiceFailure(response);
        });
        app.MapPost("/api/player-warnings/settings", async (JsonElement payload, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            // Any JSON object is accepted and forwarded as raw text; arrays, strings and other
            // values give 400.
            if (payload.ValueKind != JsonValueKind.Object)
                return Results.BadRequest(new { error = "The player warning settings request is invalid." });
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "set-player-warnings",
                Payload = payload.GetRawText()
            }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        app.MapPost("/api/digest/send-now", async (PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "send-digest-now" }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        app.MapGet("/api/digest/preview", async (PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "digest-preview" }, cancellationToken);
            // The digest preview is a plain string, wrapped in a preview field rather than parsed.
            return response.Success ? Results.Ok(new { preview = response.Payload }) : ServiceFailure(response);
        });
        app.MapPost("/api/email/test", async (PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "send-test-email" }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        app.MapPost("/api/servers/{profileId:guid}/external-port-test", async (Guid profileId, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest { Command = "test-external-port", ProfileId = profileId }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        // Builds a zip of the log files that LogExportCatalog allows, inside this process, and
        // streams it to the browser.
        app.MapGet("/api/diagnostics/logs.zip", async (PeldedexPaths paths, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var allowedLogs = await LogExportCatalog.CollectAvailableAsync(
                paths,
                maxLogBytes => serviceClient.SendAsync(new PeldedexServiceRequest
                {
                    Command = "mod-projection-diagnostics",
                    LogOptions = new LogExportOptions(15, -1, 0, true, maxLogBytes)
                }, cancellationToken),
                cancellationToken);
            // The archive is created before either check below, so both refusal paths must dispose
            // it.
            var archive = LogExportArchives.CreateTransient(allowedLogs);
            // The cap is 2 × 1024 × 1024 × 1024 = 2,147,483,648 bytes.
            const long maxLogsArchiveBytes = 2L * 1024 * 1024 * 1024;
            if (archive.Length > maxLogsArchiveBytes)
            {
                archive.Dispose();
                return Results.Problem("The selected log files exceed the maximum archive size.");
            }
            // An empty selection is checked after the size check and gives 400 instead of an empty
            // zip.
            if (allowedLogs.Length == 0)
            {
                archive.Dispose();
                return Results.BadRequest(new { error = "No exportable logs exist yet." });
            }

            // The file name carries the local time as yyyyMMdd-HHmmss. Range requests are turned
            // off for this archive.
            return Results.File(
                archive.Stream,
                "application/zip",
                $"peldedex-logs-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
                enableRangeProcessing: false);
        });
        app.MapPost("/api/managed-ports/report", async (ReportRouterWebRequest request, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "report-router",
                Payload = JsonSerializer.Serialize(request)
            }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        // The send-log body is bound and forwarded unchanged as JSON.
        app.MapPost("/api/diagnostics/send-log", async (SendLogWebRequest request, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "send-log",
                Payload = JsonSerializer.Serialize(request)
            }, cancellationToken);
            return response.Success ? Results.Ok(new { response.Message }) : ServiceFailure(response);
        });
        app.MapGet("/api/diagnostics/full-debug-logs", async (PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "diagnostic-logging"
            }, cancellationToken);
            return response.Success
                ? Results.Ok(JsonSerializer.Deserialize<object>(response.Payload) ?? new { })
                : ServiceFailure(response);
        });
        // The enabled flag is sent as "1" or "0" in the request's ServerId field, and the
        // service's reply is passed back as JSON.
        app.MapPut("/api/diagnostics/full-debug-logs", async (FullDebugLogsWebRequest request, PeldedexServiceClient serviceClient, CancellationToken cancellationToken) =>
        {
            var response = await serviceClient.SendAsync(new PeldedexServiceRequest
            {
                Command = "set-diagnostic-logging",
                ServerId = request.Enabled ? "1" : "0"
            }, cancellationToken);
            return response.Success
                ? Results.Ok(JsonSerializer.Deserialize<object>(response.Payload) ?? new { })
                : ServiceFailure(response);
        });
        // Requests that no earlier route or static file handles, and whose path has no file
        // extension, get index.html, so routes of the browser app load the page.
        app.MapFallbackToFile("index.html");
        // RunAsync returns only when the host shuts down; the mutex is released when Main returns
        // after it.
        await app.RunAsync();
        return 0;
    }
}
