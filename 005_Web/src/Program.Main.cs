/*
 * Runs the local web control: it parses the command line, finds the data paths, picks a free TCP
 * port and hosts an ASP.NET Core app whose JSON endpoints mostly forward to the Peldedex service
 * through PeldedexServiceClient and reshape the answers for the browser. Every request passes
 * first through the request-security middleware and then the access gate, before static files or
 * endpoints. The dashboard is built from several service calls and held in a shared snapshot
 * cache, which the start, stop and restart endpoints invalidate after a change. Page routes fall
 * back to one HTML file. Startup is bounded by a timeout token, and timing out gives a distinct
 * exit code.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldedex.Core;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Ipc;
using Peldedex.Core.Localization;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Mods;
using Peldedex.Core.Networking;
using Peldedex.Core.Paths;
using Peldedex.Core.Power;
using Peldedex.Core.Runtime;
using Peldedex.Core.Updates;
using Peldedex.Web;
using Microsoft.AspNetCore.Http.Json;
using Microsoft.Net.Http.Headers;

var commandLine = WebCommandLine.Parse(args);
var paths = PeldedexPaths.Discover(AppContext.BaseDirectory, commandLine.HomeDirectory);
// The predicate tests each candidate port on the same address family the host will bind, loopback
// only or all interfaces, so the chosen port matches the later UseUrls binding.
int? webPort = LocalWebPortSelection.Choose(port => LocalWebPortSelection.IsFree(commandLine.LoopbackOnly, port));
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});

// Enums go out and come in as their names rather than numbers, for every minimal-API JSON body,
// including the records at the end of the file.
builder.Services.Configure<JsonOptions>(options =>
    options.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
// A single client is shared by all requests, created lazily from the discovered root directory.
builder.Services.AddSingleton(_ => new PeldedexServiceClient(paths.RootDirectory));
// One dashboard snapshot cache, created with a three-second span, shared by the dashboard endpoint
// and the mutation endpoints that invalidate it.
builder.Services.AddSingleton(new WebSnapshotCache<WebDashboardResponse>(TimeProvider.System, TimeSpan.FromSeconds(3)));

// Request security is given the chosen port, so it holds the same value the host binds to.
builder.Services.AddSingleton(new WebRequestSecurity(webPort.Value));
builder.Services.AddSingleton(_ => WebAccessGate.Create(paths));

builder.WebHost.ConfigureKestrel(options =>
{
    // Kestrel sends no Server header, and a request with more than 32 headers is rejected before
    // any middleware runs.
    options.AddServerHeader = false;
    options.Limits.MaxRequestHeaderCount = 32;
});
builder.WebHost.UseUrls($"http://{(commandLine.LoopbackOnly ? "127.0.0.1" : "0.0.0.0")}:{webPort.Value}");

var app = builder.Build();
// Resolved once here because ConfigureServerMutationEndpoints is static and takes these instances
// as arguments rather than from request injection.
var serviceClient = app.Services.GetRequiredService<PeldedexServiceClient>();
var dashboardCache = app.Services.GetRequiredService<WebSnapshotCache<WebDashboardResponse>>();

// The port is recorded through the paths only after the host has really started, so a recorded
// port is one that is being listened on. Port 8080 logs at information level; any other port logs
// a warning that 8080 was taken.
app.Lifetime.ApplicationStarted.Register(() =>
{
    var logger = app.Services.GetRequiredService<ILoggerFactory>().CreateLogger("Peldedex.Web.Port");
    LocalWebPortSelection.Write(paths, webPort.Value);
    if (webPort.Value == 8080)
    {
        logger.LogInformation("Local Web Control is listening on TCP {Port}", webPort.Value);
        return;
    }
    logger.LogWarning("Local Web Control is listening on TCP {Port} because another program already uses {DefaultPort}", webPort.Value, 8080);
});

// Middleware runs in registration order: security checks first, then the access gate, then static
// files. Static assets and every endpoint below are therefore behind both checks.
app.UseMiddleware<WebRequestSecurityMiddleware>();
app.UseMiddleware<WebAccessGateMiddleware>();
app.UseStaticFiles();

// Issues a CSRF token from the shared WebRequestSecurity singleton; the browser fetches it before
// sending mutating requests.
app.MapGet("/api/security/csrf", (WebRequestSecurity security) => Results.Ok(new { token = security.IssueCsrfToken() }));
app.MapGet("/api/access/status", async (HttpContext context, WebAccessGate gate) =>
    Results.Ok(await gate.StatusAsync(context)));
// A failed login still returns the gate's status object as the body, but with 401, so the client
// can read the reason.
app.MapPost("/api/access/login", async (WebAccessLoginPayload payload, HttpContext context, WebAccessGate gate) =>
{
    var status = await gate.LoginAsync(payload.Password, payload.Remember, context);
    return status.Authenticated
        ? Results.Ok(status)
        : Results.Json(status, statusCode: StatusCodes.Status401Unauthorized);
});
// Logout only clears the access cookie on the response and returns 204; nothing is sent to the
// service.
app.MapPost("/api/access/logout", (HttpContext context) =>
{
    WebAccessGate.ClearCookie(context.Response);
    return Results.NoContent();
});

// Health is a ping to the service. If it cannot be reached, the caller gets a 503
// WebFailureResponse instead of an exception.
app.MapGet(
    "/api/health",
    async (PeldedexServiceClient service, CancellationToken token) =>
    {
        try
        {
            var result = await service.SendAsync<PingResult>(PipeOperation.Ping, token);
            return Results.Ok(WebApiPresentation.CreateHealth(
                result,
                WebCommandLine.ApiVersion,
                webPort.Value,
                Environment.MachineName));
        }
        catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
        {
            return Results.Json(
                new WebFailureResponse(503, false, "The local Peldedex service is unavailable. Start Peldedex Service, then retry.", null),
                statusCode: 503);
        }
    });

// Start, stop and restart are registered here so they sit in the route table after health and
// before the other endpoints.
ConfigureServerMutationEndpoints(app, serviceClient, dashboardCache);

// The language is read from the service when it runs; otherwise the locally stored setting is
// read, so the UI still localizes during setup.
app.MapGet("/api/ui-language", async (PeldedexServiceClient service, CancellationToken token) =>
{
    try
    {
        var response = await service.SendAsync<UiLanguageSettingResult>(PipeOperation.GetUiLanguage, token);
        return Results.Ok(new { success = true, language = response.Language });
    }
    catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
    {
        // Persistent UI state is local application state. Do not make the browser
        // unavailable merely because Peldedex Service is stopped during setup.
        return Results.Ok(new { success = true, language = UiLanguageSetting.Read(paths) });
    }
});

app.MapGet(
    "/api/dashboard",
    async (PeldedexServiceClient service, WebSnapshotCache<WebDashboardResponse> cache, CancellationToken token) =>
    {
        try
        {
            // The factory runs only when the cache has no usable snapshot, so concurrent dashboard
            // polls can share one set of service calls.
            return Results.Ok(await cache.GetAsync(async cancellationToken =>
            {
                var servers = await service.SendAsync<IReadOnlyList<ServerListItem>>(
                    PipeOperation.ListServers,
                    cancellationToken);

                // Caps how many servers are queried at once: with 20 servers, at most six tiles
                // call the service at the same time.
                using var gate = new SemaphoreSlim(6);
                // Linked to the request token so either a client abort or the first failing tile
                // cancels every waiting or in-flight tile call.
                using var failed = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                async Task<WebServerTile> ReadTileAsync(ServerListItem server)
                {
                    // Retired servers become tiles straight from the list entry, with no service
                    // call and without taking a semaphore slot.
                    if (server.RetiredMessage is not null)
                        return WebApiPresentation.CreateRetiredServerTile(server);

                    // The wait is outside the try, so a cancelled wait never reaches the finally
                    // and never releases a slot it did not take.
                    await gate.WaitAsync(failed.Token);
                    try
                    {
                        var id = new ServerIdPayload(server.ProfileId);
                        var management = await service.SendAsync<ServerIdPayload, ServerManagementSummaryResult>(
                            PipeOperation.GetServerManagementSummary,
                            id,
                            failed.Token);
                        ServerFirewallStatusResult? firewall = null;
                        string? firewallError = null;
                        // Firewall status is requested only for servers whose management summary
                        // reports Windows Firewall support; other tiles keep firewall null.
                        if (management.Capabilities.SupportsWindowsFirewall)
                        {
                            try
                            {
                                firewall = await service.SendAsync<ServerIdPayload, ServerFirewallStatusResult>(
                                    PipeOperation.GetServerFirewallStatus,
                                    id,
                                    failed.Token);
                            }
                            catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
                            {
                                // A firewall lookup the filter treats as unavailability degrades
                                // only this tile to a message. Any other exception reaches the
                                // outer catch and fails the whole dashboard.
                                firewallError = "Windows Firewall status is temporarily unavailable.";
                            }
                        }
                        return WebApiPresentation.CreateServerTile(management, firewall, true, firewallError);
                    }
                    catch
                    {
                        // Cancelling before rethrowing stops the sibling tiles quickly, and the
                        // rethrow makes Task.WhenAll fault with this exception.
                        failed.Cancel();
                        throw;
                    }
                    finally
                    {
                        gate.Release();
                    }
                }

                // Task.WhenAll keeps the order of the server list, so tile i always belongs to
                // server i.
                var tiles = await Task.WhenAll(servers.Select(ReadTileAsync));
                return new WebDashboardResponse(
                    true,
                    WebCommandLine.ApiVersion,
                    Environment.MachineName,
                    webPort.Value,
                    true,
                    tiles,
                    null,
                    Array.Empty<WebPeldedexActivity>(),
                    new(false, null),
                    new(false, null));
            }, token));
        }
        catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
        {
            // Only exceptions the filter accepts become a failure response; others propagate to
            // the ASP.NET Core pipeline.
            return WebApiPresentation.Failure(exception);
        }
    });

app.MapGet(
    "/api/servers/{profileId:guid}/log",
    async (
        Guid profileId,
        int? offset,
        HttpRequest request,
        PeldedexServiceClient service,
        CancellationToken token) =>
    {
        try
        {
            // NumberStyles.None rejects signs, spaces and separators. "?maximum=50" gives 50,
            // while "?maximum=-5" or a missing value fall back to 200.
            var maximum = request.Query.TryGetValue("maximum", out var maximumValue)
                && int.TryParse(maximumValue.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out var parsedMaximum)
                ? parsedMaximum
                : 200;
            // A parsed value of 0 or above 1000, for example 1500, throws before any service call
            // is made.
            if (maximum is < 1 or > 1000)
                throw new ArgumentException("Maximum must be zero to 1000.");
            return Results.Ok(await service.SendAsync<ServerIdPayload, ServerLogResult>(
                PipeOperation.GetServerLog,
                new ServerIdPayload(profileId),
                token));
        }
        catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
        {
            return WebApiPresentation.Failure(exception);
        }
    });

app.MapGet(
    "/api/servers/{profileId:guid}/mods",
    async (Guid profileId, PeldedexServiceClient service, CancellationToken token) =>
    {
        try
        {
            // Mods are read per profile; the route constraint means a non-GUID id never reaches
            // this handler.
            return Results.Ok(await service.SendAsync<ServerIdPayload, ServerModsResult>(PipeOperation.GetServerMods, new ServerIdPayload(profileId), token));
        }
        catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
        {
            return WebApiPresentation.Failure(exception);
        }
    });

app.MapPost(
    "/api/servers/{profileId:guid}/mods",
    async (Guid profileId, HttpRequest request, PeldedexServiceClient service, CancellationToken token) =>
    {
        try
        {
            // An empty JSON body ("null") deserializes to null and is turned into an
            // ArgumentException rather than a payload with a null action.
            var body = await request.ReadFromJsonAsync<ModStageRequest>(token)
                ?? throw new ArgumentException("Choose a mod change.");
            return Results.Ok(await service.SendAsync<StageServerModChangePayload, ServerModsResult>(
                PipeOperation.StageServerModChange,
                new StageServerModChangePayload(profileId, body.Action, body.ProjectId, body.Reference, body.Index, body.Choice),
                token));
        }
        catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
        {
            return WebApiPresentation.Failure(exception);
        }
    });



// backupId is not a route value, so minimal APIs bind it from the query string, and it may be
// absent.
app.MapPost("/api/servers/{profileId:guid}/world/restore",
    async (Guid profileId, string? backupId, HttpRequest request, PeldedexServiceClient service, CancellationToken token) =>
    {
        try
        {
            // The body is read only when Content-Length is positive. A request without that
            // header, or with zero length, restores with no world selection and without settings.
            var body = request.ContentLength is > 0
                ? await request.ReadFromJsonAsync<RestoreBackupRequest>(token)
                : null;
            // RestoreSettings == true maps both a missing body and a null flag to false, so
            // settings are restored only on an explicit true.
            var result = await service.SendAsync<RestoreServerBackupPayload, RestoreServerBackupResult>(
                PipeOperation.RestoreServerBackup,
                new RestoreServerBackupPayload(profileId, backupId, body?.SelectedWorldId, body?.RestoreSettings == true),
                token);
            return Results.Ok(new
            {
                success = true,
                message = $"Restored {result.FilesRestored} managed save file(s) from {result.BackupId}. The server remains stopped.",
                result
            });
        }
        catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
        {
            return WebApiPresentation.Failure(exception);
        }
    });

// Reports the service's current full-debug-logs flag, wrapped with success = true.
app.MapGet("/api/full-debug-logs", async (PeldedexServiceClient service, CancellationToken token) =>
{
    try
    {
        var response = await service.SendAsync<FullDebugLogsSettingResult>(PipeOperation.GetFullDebugLogs, token);
        return Results.Ok(new
        {
            success = true,
            enabled = response.Enabled
        });
    }
    catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
    {
        return WebApiPresentation.Failure(exception);
    }
});

// The service's result is discarded; the response echoes the requested value and describes what On
// and Off mean for retained logs.
app.MapPost("/api/full-debug-logs", async (FullDebugLogsWebRequest request, PeldedexServiceClient service, CancellationToken token) =>
{
    try
    {
        await service.SendAsync<SetFullDebugLogsPayload, FullDebugLogsSettingResult>(
            PipeOperation.SetFullDebugLogs,
            new SetFullDebugLogsPayload(request.Enabled),
            token);
    }
    catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
    {
        return WebApiPresentation.Failure(exception);
    }
    return Results.Ok(new
    {
        success = true,
        enabled = request.Enabled,
        message = request.Enabled
            ? "Full Debug Logs are On: Peldedex, Discord, Remote Portal and archived game-run logs are retained for diagnostics."
            : "Full Debug Logs are Off and retained debug logs were deleted."
    });
});

// The service's send outcome, reference, failure reason and status are passed through as the
// service reported them.
app.MapPost("/api/ports/report-wrong-router", async (ReportRouterWebRequest request, PeldedexServiceClient service, CancellationToken token) =>
{
    try
    {
        var result = await service.SendAsync<ReportManagedPortsRouterPayload, ReportManagedPortsRouterResult>(
            PipeOperation.ReportManagedPortsRouter,
            new ReportManagedPortsRouterPayload(request.WrongRouter),
            token);
        return Results.Ok(new
        {
            success = true,
            sent = result.Sent,
            reference = result.Reference,
            reason = result.Failure,
            status = result.Status
        });
    }
    catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
    {
        return WebApiPresentation.Failure(exception);
    }
});

// The description is normalized locally first. An invalid one yields a local InvalidDescription
// result without contacting the service, and it is still returned with success = true.
app.MapPost("/api/support/developer-log", async (SendLogWebRequest request, PeldedexServiceClient service, CancellationToken token) =>
{
    try
    {
        var result = DeveloperLogReport.TryNormalizeDescription(request.Description, out var description)
            ? await service.SendAsync<SendLogToDevelopersPayload, SendLogToDevelopersResult>(
                PipeOperation.SendLogToDevelopers,
                new SendLogToDevelopersPayload(description),
                token)
            : new SendLogToDevelopersResult(false, null, DeveloperLogSendFailure.InvalidDescription, null);
        // The reference is exposed only when sent, and the reason only when not sent, so the
        // client sees exactly one of them.
        return Results.Ok(new
        {
            success = true,
            sent = result.Sent,
            reference = result.Sent ? result.Reference : null,
            reason = result.Sent ? null : DeveloperLogReport.FailureReason(result.Failure, result.RetryAfterSeconds)
        });
    }
    catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
    {
        return WebApiPresentation.Failure(exception);
    }
});

// The update status is the Service's update check.
app.MapGet("/api/update", async (PeldedexServiceClient service, CancellationToken token) =>
{
    try
    {
        // The service's update check result is returned whole, under Status.
        var status = await service.SendAsync<PeldedexUpdateCheckResult>(PipeOperation.CheckForPeldedexUpdate, token);
        return Results.Ok(new { Sent = true, Status = status });
    }
    catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
    {
        return WebApiPresentation.Failure(exception);
    }
});

// A retry applies the saved managed port rules again, as the Desktop's apply does.
app.MapPost("/api/ports/retry", async (PeldedexServiceClient service, CancellationToken token) =>
{
    try
    {
        // TakeOwnershipOfLegacyRules is always true here, so a retry also claims port rules made
        // before managed ownership existed.
        var status = await service.SendAsync<ApplyManagedPortsPayload, ManagedPortsStatus>(
            PipeOperation.ApplyManagedPorts,
            new ApplyManagedPortsPayload(new ManagedPortsApplyPayload(TakeOwnershipOfLegacyRules: true)),
            token);
        return Results.Ok(new
        {
            Sent = true,
            LastError = status.Detail,
            Status = status
        });
    }
    catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
    {
        return WebApiPresentation.Failure(exception);
    }
});

// The body binds case-insensitively through the web JSON defaults. DurationHours and AllNight may
// be omitted and default to null and false.
app.MapPatch("/api/schedule", async (HttpRequest request, PeldedexServiceClient service, CancellationToken token) =>
{
    try
    {
        var body = await request.ReadFromJsonAsync<ScheduleOverrideRequest>(token);
        var status = await service.SendAsync<SetScheduleOverridePayload, HostPowerStatus>(
            PipeOperation.SetScheduleOverride,
            new SetScheduleOverridePayload(body!.Enabled, DurationHours: body.DurationHours, AllNight: body.AllNight),
            token);
        // The Service answers with the host power status; the override's timed length and what
        // is left of it come from when it was enabled and when it expires.
        var scheduleOverride = status.Override;
        // DurationHours is set only for an enabled, non-all-night override with both times.
        // Enabled at 20:00 and expiring at 23:00 gives 3. RemainingSeconds is clamped at zero, so
        // an expiry 90.7 s away gives 90 and a past one gives 0.
        return Results.Ok(new
        {
            Sent = true,
            scheduleOverride.Enabled,
            DurationHours = scheduleOverride is { Enabled: true, AllNight: false, EnabledAtUtc: { } enabledAt, ExpiresAtUtc: { } expiresAt }
                ? (int?)Math.Round((expiresAt - enabledAt).TotalHours)
                : null,
            scheduleOverride.AllNight,
            RemainingSeconds = scheduleOverride is { Enabled: true, ExpiresAtUtc: { } expires }
                ? (long?)Math.Max(0, (long)(expires - DateTimeOffset.UtcNow).TotalSeconds)
                : null,
            Status = scheduleOverride.Reason
        });
    }
    catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
    {
        return WebApiPresentation.Failure(exception);
    }
});

// Empty-sleep settings go to the service, and the resulting host power status is returned
// unchanged.
app.MapPatch("/api/empty-sleep", async (HttpRequest request, PeldedexServiceClient service, CancellationToken token) =>
{
    try
    {
        var body = await request.ReadFromJsonAsync<EmptySleepRequest>(token);
        var status = await service.SendAsync<SetEmptySleepPayload, HostPowerStatus>(
            PipeOperation.SetHostEmptySleep,
            new SetEmptySleepPayload(body!.Enabled, body.DelayMinutes),
            token);
        return Results.Ok(status);
    }
    catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
    {
        return WebApiPresentation.Failure(exception);
    }
});

// The fragment after '#' never reaches the server, so this page reads it in the browser. An
// "instance" or "profile" value of exactly 12 hex digits, after trim and lower-casing, routes to
// /instance/<id>; anything else routes to /instances. The fragment is kept, and a reload asks the
// server for the new path.
const string rootFragmentRedirect = """
    <!doctype html><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
    <title>Opening Peldedex</title>
    <p>Opening Peldedex safely...</p>
    <script>
      const fragment = new URLSearchParams(location.hash.slice(1));
      const instance = (fragment.get("instance") || fragment.get("profile") || "").trim().toLowerCase();
      const route = /^[0-9a-f]{12}$/.test(instance) ? "/instance/" + instance + location.hash : "/instances" + location.hash;
      history.replaceState(null, "", route);
      location.reload();
    </script>
    """;

app.MapGet("/", (HttpContext context) =>
{
    // no-store keeps the redirect page out of caches, and no-referrer keeps the fragment-bearing
    // URL from leaking in Referer headers.
    context.Response.Headers.CacheControl = "no-store, max-age=0";
    context.Response.Headers["Referrer-Policy"] = "no-referrer";
    return Results.Content(
        rootFragmentRedirect,
        "text/html; charset=utf-8");
});

// Any path not matched by a static file or an endpoint, such as /instance/<id> after the redirect
// reload, is served instances.html with the same no-store and no-referrer headers.
app.MapFallback(async (HttpContext context) =>
{
    var environment = context.RequestServices.GetRequiredService<IWebHostEnvironment>();
    var index = Path.Combine(environment.WebRootPath, "instances.html");
    context.Response.ContentType = "text/html; charset=utf-8";
    context.Response.Headers.CacheControl = "no-store, max-age=0";
    context.Response.Headers["Referrer-Policy"] = "no-referrer";
    await context.Response.SendFileAsync(index);
});

// The token bounds startup only. It is released once the host has started.
using var startupCancellation = WebStartup.CreateTimeout(
    commandLine.StartupTimeoutSeconds,
    timeoutMessage => Console.Error.WriteLine($"Peldedex Web startup timeout - {timeoutMessage}"));

// If the startup token fires before StartAsync completes, the cancellation is caught below and the
// process exits with the timeout code.
try
{
    await app.StartAsync(startupCancellation.Token);
    // Disposing right after start lets a slow shutdown never be mistaken for a startup timeout;
    // the using declaration disposing it again is harmless.
    startupCancellation.Dispose();
    await app.WaitForShutdownAsync();
}
catch (OperationCanceledException exception) when (startupCancellation.IsCancellationRequested)
{
    // The filter catches only cancellations raised while the startup token was cancelled, so other
    // OperationCanceledExceptions still propagate.
    Console.Error.WriteLine($"Peldedex Web startup timeout - The local Web Control did not finish before the deadline. {exception.Message}");
    return WebStartup.TimeoutExitCode;
}

// Normal shutdown after WaitForShutdownAsync exits with 0.
return 0;

// Being a static local function, it cannot capture top-level locals, so the client and cache
// arrive as parameters and the handlers close over those.
static void ConfigureServerMutationEndpoints(
    WebApplication app,
    PeldedexServiceClient serviceClient,
    WebSnapshotCache<WebDashboardResponse> dashboardCache)
{
    app.MapPost("/api/servers/{profileId:guid}/start", async (Guid profileId, CancellationToken token) =>
    {
        try
        {
            // The Service answers with the server's status; a refused start comes back as an
            // exception, so no refusal is read here.
            await serviceClient.SendAsync<StartServerPayload, ServerStatus>(
                PipeOperation.StartServer,
                new StartServerPayload(profileId),
                token);
            // Invalidating after a successful call makes the next dashboard read rebuild the tiles
            // instead of showing pre-start state from the snapshot.
            dashboardCache.Invalidate();
            return Results.Ok(new WebMutationResponse(
                true, "start", "started", PipeMessageProtocol.Delivered));
        }
        catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
        {
            return WebApiPresentation.Failure(exception);
        }
    });

    app.MapPost("/api/servers/{profileId:guid}/stop", async (Guid profileId, CancellationToken token) =>
    {
        try
        {
            // Stop reports Confirmed only when the returned state is already Stopped; otherwise
            // the stop was just Delivered and may still be in progress.
            var status = await serviceClient.SendAsync<ServerIdPayload, ServerStatus>(
                PipeOperation.StopServer,
                new ServerIdPayload(profileId),
                token);
            dashboardCache.Invalidate();
            return Results.Ok(new WebMutationResponse(
                true,
                "stop",
                null,
                status.State == ServerState.Stopped
                    ? PipeMessageProtocol.Confirmed
                    : PipeMessageProtocol.Delivered));
        }
        catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
        {
            return WebApiPresentation.Failure(exception);
        }
    });

    app.MapPost("/api/servers/{profileId:guid}/restart", async (Guid profileId, CancellationToken token) =>
    {
        try
        {
            // As with start, the returned status is not inspected; reaching the next line means
            // the service accepted the restart.
            await serviceClient.SendAsync<RestartServerPayload, ServerStatus>(
                PipeOperation.RestartServer,
                new RestartServerPayload(profileId),
                token);
            dashboardCache.Invalidate();
            return Results.Ok(new WebMutationResponse(
                true, "restart", "restart started", PipeMessageProtocol.Delivered));
        }
        catch (Exception exception) when (WebApiPresentation.IsServiceUnavailable(exception))
        {
            return WebApiPresentation.Failure(exception);
        }
    });
}

/// <summary>
/// With System.Text.Json, a JSON body missing a property gets that constructor parameter's default:
/// null and false here, and 0 DelayMinutes for EmptySleepRequest.
/// </summary>
sealed record ScheduleOverrideRequest(bool Enabled, int? DurationHours = null, bool AllNight = false);
sealed record EmptySleepRequest(bool Enabled, int DelayMinutes);
