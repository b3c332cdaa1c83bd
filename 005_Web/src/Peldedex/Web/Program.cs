/*
 * Runs the local web front end and JSON API for Peldedex. It checks the command line, refuses
 * unsafe launch conditions, builds a Kestrel host on one address and port, and forwards most /api/
 * requests to the Peldedex service through one PeldedexServiceClient. Requests pass through two
 * inline middleware, in order, before the mapped routes. The first adds security headers, answers
 * plain-HTTP page requests with 421 and authorizes /api/ calls through LocalWebAccessControl. The
 * second, when HTTPS is available, marks page responses no-store and lets the insights proxy
 * answer matching GET and HEAD requests. After shutdown the proxy, event manager and data
 * protection are disposed and control is cleared.
 */
using System.Buffers.Binary;
using System.IO.Pipes;
using System.Net;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Peldedex.Core.Activity;
using Peldedex.Core.Edition;
using Peldedex.Core.Ipc;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.NetworkPortal;
using Peldedex.Core.Notifications;
using Peldedex.Core.Packages;
using Peldedex.Core.Power;
using Peldedex.Core.Runtime;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Peldedex.Web;

public partial class Program
{
    /// <summary>
    /// Process entry point. Any exception that escapes RunAsync, including the ArgumentException
    /// and InvalidOperationException thrown for bad options or an elevated launch, is reduced to
    /// its message through WriteError, and the process exits with code 1 instead of printing a
    /// stack trace.
    /// </summary>
    public static async Task<int> Main(string[] arguments)
    {
        try
        {
            return await RunAsync(arguments);
        }
        catch (Exception ex)
        {
            WriteError(ex.Message);
            return 1;
        }
    }

    /// <summary>
    /// Checks the arguments, builds the host, registers every route and runs until shutdown. It
    /// returns 0 after help, after version, or after a normal shutdown.
    /// </summary>
    private static async Task<int> RunAsync(string[] arguments)
    {
        // Help is checked before anything else, so "--help --port 0" still prints usage and exits
        // 0 instead of failing the port check. Both spellings are matched case-insensitively.
        if (arguments.Any(static a => string.Equals(a, "--help", StringComparison.OrdinalIgnoreCase) || string.Equals(a, "-h", StringComparison.OrdinalIgnoreCase)))
        {
            Console.WriteLine("Usage: Peldedex.Web [--port 47221] [--bind 127.0.0.1] [--allow-remote]");
            return 0;
        }

        // Version is checked after help, so when both flags are present only usage is printed.
        if (arguments.Any(static a => string.Equals(a, "--version", StringComparison.OrdinalIgnoreCase)))
        {
            Console.WriteLine("Peldedex.Web " + GetVersionText());
            return 0;
        }

        // The port defaults to 47221. The range check rejects 0 and anything above 65535, so
        // "--port 70000" throws and Main exits with 1.
        var port = ParseOption(arguments, "--port", 47221);
        if (port is < 1 or > 65535) throw new ArgumentException("--port must be between 1 and 65535.");

        // The bind value must be an IP literal. A host name such as "localhost" fails TryParse and
        // stops startup.
        var requestedAddress = ParseOption(arguments, "--bind", "127.0.0.1");
        if (!IPAddress.TryParse(requestedAddress, out var listenAddress))
            throw new ArgumentException("--bind must be an IP address.");

        // Both switches take no value and are matched case-insensitively anywhere in the argument
        // list.
        var allowRemote = arguments.Any(static a => string.Equals(a, "--allow-remote", StringComparison.OrdinalIgnoreCase));
        var controlClaimed = arguments.Any(static a => string.Equals(a, "--control-claimed", StringComparison.OrdinalIgnoreCase));
        if (!IPAddress.IsLoopback(listenAddress) && !allowRemote)
            throw new ArgumentException("A remote --bind address requires --allow-remote.");

        // These process checks run only on Windows. On other platforms both are skipped.
        if (OperatingSystem.IsWindows())
        {
            // The identity is disposed when this block ends, and the principal built from it is
            // used only within the block.
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            // An elevated token is refused outright, before any host is built.
            if (principal.IsInRole(WindowsBuiltInRole.Administrator))
                throw new InvalidOperationException("Local Web must run as the normal Windows user, not Administrator.");
            // The option defaults to empty, so only a non-empty value reaches the throw. The
            // control account is never taken from the command line.
            var claimedWindowsAccount = ParseOption(arguments, "--control-windows-account", string.Empty);
            if (claimedWindowsAccount.Length != 0)
            {
                throw new InvalidOperationException("The Web backend computes control accounts; it cannot inherit one from its command line.");
            }
        }

        var logPath = LocalWebAccessControl.DefaultWebLogPath();
        // The listener identity is derived from the exact bind address and port. A fresh random
        // Guid is passed to the access control only when --control-claimed is present; otherwise
        // null is passed.
        var listenerIdentity = LocalWebAuthentication.CreateListenerIdentity(listenAddress, port, Guid.Empty);
        var accessControl = new LocalWebAccessControl(listenerIdentity, controlClaimed ? Guid.NewGuid() : null);

        // This single client instance is bound to the auth guard and the WebAuthn service after
        // Build, and it is the instance the route handlers' service parameter is expected to
        // reach.
        var client = new PeldedexServiceClient();
        // The builder is created without the process arguments, so options such as --port never
        // enter the configuration system and are handled only by the checks above.
        var builder = WebApplication.CreateBuilder();

        // Configuration comes from four optional files in the Peldedex config directory, so a
        // missing file does not stop startup. Three are read through the data-protection JSON
        // source. host-power.json uses the plain JSON provider with reloadOnChange, so edits to it
        // are picked up while the process runs. For a key that appears in several files, the file
        // added later wins.
        builder.Host.ConfigureAppConfiguration((_, configuration) =>
        {
            var configDir = PeldedexStorage.GetConfigDirectory();
            configuration.AddPeldedexDataProtectionJson(Path.Combine(configDir, "webui.json"), optional: true);
            configuration.AddPeldedexDataProtectionJson(Path.Combine(configDir, "license.json"), optional: true);
            configuration.AddPeldedexDataProtectionJson(Path.Combine(configDir, "server-library.json"), optional: true);
            configuration.AddJsonFile(Path.Combine(configDir, "host-power.json"), optional: true, reloadOnChange: true);
        });

        // Kestrel gets exactly one endpoint. LocalWebHttps is resolved inside the listen callback
        // because that runs after the service container exists. The endpoint uses TLS only when
        // Available is true; otherwise the same port serves plain HTTP.
        builder.WebHost.ConfigureKestrel(options => options.Listen(listenAddress, port, listen =>
        {
            var listenHttps = options.ApplicationServices.GetRequiredService<LocalWebHttps>();
            if (listenHttps.Available) listen.UseHttps(listenHttps.CreateListenerCertificate("Local Web"));
        }));
        builder.Services.AddSingleton(accessControl);
        // The HTTPS defaults also take their server certificate from LocalWebHttps and never ask
        // browsers for client certificates.
        builder.Services.PostConfigure<KestrelServerOptions>(options =>
        {
            var httpsMaterial = options.ApplicationServices.GetRequiredService<LocalWebHttps>();
            options.ConfigureHttpsDefaults(https =>
            {
                var certificate = httpsMaterial.CreateListenerCertificate("Local Web");
                https.ServerCertificate = certificate;
                https.ClientCertificateMode = ClientCertificateMode.NoCertificate;
            });
        });
        // A 307 keeps the request method and body on redirect. HttpsPort equals the listen port
        // because HTTP and HTTPS share the single endpoint.
        builder.Services.AddHttpsRedirection(options =>
        {
            options.RedirectStatusCode = StatusCodes.Status307TemporaryRedirect;
            options.HttpsPort = port;
        });
        var app = builder.Build();

        app.Lifetime.ApplicationStarted.Register(() =>
        {
            var httpsReady = app.Services.GetRequiredService<LocalWebHttps>();
            var scheme = httpsReady.Available ? "https" : "http";
            var redirectPort = httpsReady.Available ? " with http redirect" : string.Empty;
            var authText = app.Services.GetRequiredService<LocalWebAccessControl>().ControlRequired
                ? " Control passkey is required."
                : " Protected data only; this is not the claimed fleet controller.";
            Console.WriteLine($"Peldedex Local Web is listening on {scheme}://{FormatHost(listenAddress)}:{port}{redirectPort}.{authText}");
        });

        // Security headers are added first, so every response carries them, including 421
        // responses and authorization failures. The CSP allows only same-origin resources, plus
        // data: images.
        app.Use(async (context, next) =>
        {
            context.Response.Headers.Append("X-Content-Type-Options", "nosniff");
            context.Response.Headers.Append("X-Frame-Options", "DENY");
            context.Response.Headers.Append("Referrer-Policy", "no-referrer");
            context.Response.Headers.Append("Permissions-Policy", "camera=(), microphone=(), geolocation=()");
            context.Response.Headers.Append(
                "Content-Security-Policy",
                "default-src 'self'; script-src 'self'; style-src 'self'; img-src 'self' data:; font-src 'self'; connect-src 'self'; object-src 'none'; base-uri 'none'; form-action 'self'; frame-ancestors 'none'");

            var proxyPath = context.Request.Path.Value ?? string.Empty;
            if (LocalWebAccessControl.IsHttp(context)
                && context.Request.Method is "GET" or "HEAD"
                && !proxyPath.StartsWith("/api/", StringComparison.Ordinal)
                && !proxyPath.StartsWith("/_framework/", StringComparison.Ordinal)
                && !string.Equals(proxyPath, "/health", StringComparison.Ordinal))
            {
                // Marks the response as varying by Origin so a cached 421 is not reused across
                // origins.
                context.Response.Headers.Vary = "Origin";
                context.Response.Headers.Location = "https://" + context.Request.Host + proxyPath + context.Request.QueryString;
                context.Response.StatusCode = 421;
                await context.Response.WriteAsJsonAsync(new { Success = false, Error = "Open Local Web through the shown HTTPS address." });
                return;
            }

            // Only /api/ paths are authorized, and this test ignores case, unlike the HTTP check
            // above. Every other path continues unchanged to the next middleware.
            var path = context.Request.Path.Value ?? string.Empty;
            if (!path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
            {
                await next();
                return;
            }

            // The scope from AdmitCurrentProcess is passed straight into AuthorizeRequestAsync.
            // When authorization returns false the middleware returns without calling next, so no
            // endpoint runs.
            var accessAuthority = context.RequestServices.GetRequiredService<LocalWebAccessControl>();
            var requiredScope = accessAuthority.AdmitCurrentProcess();
            if (!await accessAuthority.AuthorizeRequestAsync(context, requiredScope)) return;
            // Authorized API responses are never cached. They also vary by Origin, and any
            // Location header set earlier is cleared.
            context.Response.Headers["Cache-Control"] = "no-store";
            context.Response.Headers.Vary = "Origin";
            context.Response.Headers.Location = default;
            await next();
        });

        // Resolved now so it can be disposed after shutdown.
        var dataProtection = app.Services.GetRequiredService<LocalWebDataProtection>();
        // Both services are bound to the shared client before StartAsync, so no request can reach
        // them unbound.
        app.Services.GetRequiredService<LocalWebAuthGuard>().BindServiceClient(client);
        app.Services.GetRequiredService<LocalWebWebAuthnService>().BindServiceClient(client);
        // Assets are loaded once and shared by the root and catch-all page routes.
        var assets = EmbeddedWebAssets.Create();
        var eventManager = new SecureWebEventManager();
        // The insights proxy is started before the server accepts requests and disposed only after
        // shutdown.
        var gpInsights = new GpInsightsProxy();
        gpInsights.Start();
        // The second middleware sees only requests that passed the first. /api/ paths and the TLS
        // authority path go straight on, using case-sensitive comparison, and so does everything
        // when HTTPS is unavailable.
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path.Value ?? string.Empty;
            if (path.StartsWith("/api/", StringComparison.Ordinal)
                || string.Equals(path, LocalWebAccessControl.TlsAuthorityPath, StringComparison.Ordinal))
            {
                await next();
                return;
            }

            var host = context.RequestServices.GetRequiredService<LocalWebHttps>();
            if (!host.Available)
            {
                await next();
                return;
            }

            // Page and asset responses over an HTTPS-capable listener are not cached. They vary by
            // Origin, and any Location is cleared.
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers.Vary = "Origin";
            context.Response.Headers.Location = default;
            var proxyPath = context.Request.Path.Value ?? string.Empty;
            // Short-circuit evaluation means WriteResponseAsync runs only for GET or HEAD under
            // the insights route. It receives the path with the route prefix removed, so Route
            // followed by "a/b" is passed as "a/b".
            var proxied = proxyPath.StartsWith(GpInsightsProxy.Route, StringComparison.Ordinal)
                && (HttpMethods.IsGet(context.Request.Method) || HttpMethods.IsHead(context.Request.Method))
                && await gpInsights.WriteResponseAsync(proxyPath[GpInsightsProxy.Route.Length..], context, context.RequestAborted);
            // When HTTPS is available, a GET or HEAD under the insights route that the proxy
            // answers ends here and keeps the status the proxy wrote. Anything else goes on to the
            // mapped page and asset routes below.
            if (!proxied) await next();
        });

        // The root serves index.html after the stamper rewrites it. If the embedded file is
        // absent, the request throws instead of returning 404.
        app.MapGet("/", (LocalWebFrontendStamper stamper) =>
        {
            var asset = assets.GetAsset("index.html") ?? throw new InvalidOperationException("The embedded Local Web index.html is missing.");
            return Results.Text(stamper.StampIndexHtml(asset.Text), asset.ContentType);
        });
        // The catch-all serves every other GET that no more specific route matches. An unknown
        // asset gives 404. Any path recognized as index.html is stamped like the root page, and
        // all other assets are returned as raw bytes with their stored content type.
        app.MapGet("/{*path}", (string path, LocalWebFrontendStamper stamper) =>
        {
            var asset = assets.GetAsset(path);
            if (asset is null) return Results.NotFound();
            if (EmbeddedWebAssets.IsIndexHtml(asset.Path))
            {
                return Results.Text(stamper.StampIndexHtml(asset.Text), asset.ContentType);
            }

            return Results.Bytes(asset.Bytes, asset.ContentType);
        });

        // The cookie is deleted with the same path, SameSite and HttpOnly settings it was set
        // with, because a delete without the matching path would leave it in the browser. This
        // route still passes API authorization first, and it reports Success regardless of whether
        // a cookie existed.
        app.MapGet("/api/logout", (HttpContext context) =>
        {
            context.Response.Cookies.Delete("Peldedex-Access", new CookieOptions { Path = "/", SameSite = SameSiteMode.Strict, HttpOnly = true });
            return Results.Ok(new { Success = true });
        });
        // Typical API shape: send one PipeOperation, wrap the result in a Success object, and turn
        // any exception that passes ShouldReturnApiError into ApiError. Cancellations fail the
        // filter and propagate to ASP.NET Core.
        app.MapGet(
            "/api/status",
            async (PeldedexServiceClient service, CancellationToken token) =>
            {
                try
                {
                    var result = await service.SendAsync<PeldedexEditionStatus>(PipeOperation.GetEditionStatus, token);
                    return Results.Ok(new { Success = true, Edition = result });
                }
                catch (Exception ex) when (ShouldReturnApiError(ex))
                {
                    return ApiError(ex);
                }
            });
        // Same response shape as /api/status, but it asks the service to refresh the edition
        // status instead of reading it.
        app.MapPost(
            "/api/status/refresh",
            async (PeldedexServiceClient service, CancellationToken token) =>
            {
                try
                {
                    var result = await service.SendAsync<PeldedexEditionStatus>(PipeOperation.RefreshEditionStatus, token);
                    return Results.Ok(new { Success = true, Edition = result });
                }
                catch (Exception ex) when (ShouldReturnApiError(ex))
                {
                    return ApiError(ex);
                }
            });
        // The body is read before the address check, so a missing or null JSON body becomes an
        // InvalidDataException and then ApiError.
        app.MapPost(
            "/api/status/activate",
            async (HttpContext context, PeldedexServiceClient service, CancellationToken token) =>
            {
                try
                {
                    var payload = await context.Request.ReadFromJsonAsync<ActivateLicenceCodePayload>(token)
                        ?? throw new InvalidDataException("The licence code was empty.");
                    // When WebAccessGate.IsLocal rejects the caller, the licence code is never
                    // sent. The reply is still 200 with Success true, carrying a failed activation
                    // result and the current edition status.
                    if (!WebAccessGate.IsLocal(context.Connection.RemoteIpAddress))
                    {
                        var status = await service.SendAsync<PeldedexEditionStatus>(PipeOperation.GetEditionStatus, token);
                        return Results.Ok(
                            new
                            {
                                Success = true,
                                Result = new LicenceActivationResult(false, "Enter the licence code on the Peldedex PC itself: in Peldedex Desktop, or in Local Web opened on that PC.", status)
                            });
                    }
                    var result = await service.SendAsync<ActivateLicenceCodePayload, LicenceActivationResult>(
                        PipeOperation.ActivateLicenceCode,
                        payload,
                        token);
                    return Results.Ok(new { Success = true, Result = result });
                }
                catch (Exception ex) when (ShouldReturnApiError(ex))
                {
                    return ApiError(ex);
                }
            });
        // forceRefresh comes from the query string. Only true sends the payload with true; a
        // missing value or false uses the call without a payload.
        app.MapPost("/api/refresh", async (bool? forceRefresh, PeldedexServiceClient service, CancellationToken token) =>
        {
            try
            {
                var result = forceRefresh.GetValueOrDefault()
                    ? await service.SendAsync<GetManagedPortsStatusPayload, ManagedPortsStatus>(PipeOperation.GetManagedPortsStatus, new GetManagedPortsStatusPayload(true), token)
                    : await service.SendAsync<ManagedPortsStatus>(PipeOperation.GetManagedPortsStatus, token);
                // HostName is the name of the machine this web process runs on.
                return Results.Ok(new { Success = true, Status = result, HostName = Environment.MachineName });
            }
            catch (Exception ex) when (ShouldReturnApiError(ex))
            {
                return ApiError(ex);
            }
        });

        // The payload is bound explicitly from the JSON body and forwarded unchanged. The reply
        // carries the managed-ports status the service returns.
        app.MapPost("/api/managed-ports/fix-old-rule", async ([Microsoft.AspNetCore.Mvc.FromBody] DeleteOldManagedPortRulePayload payload, PeldedexServiceClient service, CancellationToken token) =>
        {
            try
            {
                var result = await service.SendAsync<DeleteOldManagedPortRulePayload, ManagedPortsStatus>(PipeOperation.DeleteOldManagedPortRule, payload, token);
                return Results.Ok(new { Success = true, Status = result });
            }
            catch (Exception ex) when (ShouldReturnApiError(ex))
            {
                return ApiError(ex);
            }
        });

        // Loads the server library, keeps only profiles whose edition access marks them
        // portal-visible, and builds all tiles concurrently. The reply includes portal settings
        // and whether this request is authenticated.
        async Task<IResult> GetRuntimeServerTilesAsync(HttpContext context)
        {
            var library = await PeldedexServerLibraryStore.LoadAsync();
            var profiles = library.Profiles.Where(static profile => profile.EditionAccess.RuntimePortalVisible).ToArray();
            var tasks = profiles.Select(static p => WebServerDetailsController.BuildTileAsync(p)).ToArray();
            try
            {
                await Task.WhenAll(tasks);
            }
            catch
            {
                // Instead of the exception WhenAll rethrows, this takes the first faulted task in
                // profile order and uses its base exception. If no task faulted, for example when
                // all failed tasks were cancelled, the fallback InvalidOperationException yields
                // the "inconsistent" message.
                var tileFailure = tasks.FirstOrDefault(static task => task.IsFaulted)?.Exception?.GetBaseException()
                    ?? new InvalidOperationException("A server status task failed.");
                return Results.Json(
                    new
                    {
                        Success = false,
                        Error = tileFailure is InvalidOperationException
                            ? "A server status or log folder is inconsistent with this runtime."
                            : $"A server status task failed: {tileFailure.GetType().Name}",
                        Detail = tileFailure.Message
                    },
                    statusCode: 500);
            }
            // WhenAll completed without throwing, so every task has finished and Result does not
            // block.
            var tiles = tasks.Select(static task => task.Result).ToList();
            var portal = library.LibraryInfo.RuntimePortalSettings;
            return Results.Ok(
                new
                {
                    Success = true,
                    Value = tiles,
                    AppVersionText = GetVersionText(),
                    PortalSettings = new { AllowLocalNetworkAccess = portal.AllowLocalNetworkAccess, AllowLanLogDownloads = portal.AllowLanLogDownloads },
                    LocalAccess = new
                    {
                        ControlRequired = accessControl.ControlRequired,
                        Authenticated = await accessControl.IsAuthenticatedAsync(context)
                    }
                });
        }
        // The submitted IDs are forwarded as a reorder payload. The reply echoes the order the
        // service actually saved.
        app.MapPost("/api/servers/reorder", async (ServerOrderRequest body, PeldedexServiceClient service, CancellationToken token) =>
        {
            try
            {
                var result = await service.SendAsync<ReorderServersPayload, ReorderServersResult>(
                    PipeOperation.ReorderServers, new ReorderServersPayload(body.ProfileIds), token);
                return Results.Ok(new { Success = true, Message = "Server tile order saved.", result.ProfileIds });
            }
            catch (Exception ex) when (ShouldReturnApiError(ex))
            {
                return ApiError(ex);
            }
        });

        // The message depends on the returned state. Installing means the update was queued to run
        // in the background. Any other state is reported as a completed backup and update.
        app.MapPost(
            "/api/servers/{profileId:guid}/install-package",
            async (Guid profileId, PeldedexServiceClient service, CancellationToken token) =>
            {
                try
                {
                    var installation = await service.SendAsync<InstallGamePackagePayload, GamePackageInstallationResult>(
                        PipeOperation.InstallGamePackage,
                        new InstallGamePackagePayload(profileId),
                        token);

                    return Results.Ok(
                        new
                        {
                            Success = true,
                            Message = installation.Status.State == Peldedex.Core.Packages.GamePackageInstallationState.Installing
                                ? "Server package update queued. Peldedex will prepare signed portable SteamCMD if needed, then"
                                  + " update and validate the game in the background."
                                : "Backup and server package update completed. A server that was running before"
                                  + " maintenance was restarted.",
                            State = installation.Status.State
                        });
                }
                catch (Exception ex) when (ShouldReturnApiError(ex))
                {
                    return ApiError(ex);
                }
            });
        // The reply is 200 even when cancellation was not requested. Success is true only for
        // CancellationRequested or AlreadyCancellationRequested, and Outcome gives the enum name
        // in every case.
        app.MapPost(
            "/api/servers/operations/{activityId:guid}/stop",
            async (Guid activityId, PeldedexServiceClient service, CancellationToken token) =>
            {
                try
                {
                    var result = await service.SendAsync<StopActivityPayload, StopActivityResult>(
                        PipeOperation.StopActivity,
                        new StopActivityPayload(activityId),
                        token);
                    return Results.Ok(
                        new
                        {
                            Success = result.Outcome is StopActivityOutcome.CancellationRequested or StopActivityOutcome.AlreadyCancellationRequested,
                            Outcome = result.Outcome.ToString(),
                            result.Message
                        });
                }
                catch (Exception ex) when (ShouldReturnApiError(ex))
                {
                    return ApiError(ex);
                }
            });
        // The page index is clamped to 0 through 9999. A missing value or -3 becomes 0, and 12000
        // becomes 9999.
        app.MapGet(
            "/api/servers/activity/history",
            async (int? pageIndex, PeldedexServiceClient service, CancellationToken token) =>
            {
                try
                {
                    var result = await service.SendAsync<PeldedexActivityHistoryPagePayload, PeldedexActivityHistoryPageResult>(
                        PipeOperation.GetPeldedexActivityHistoryPage,
                        new PeldedexActivityHistoryPagePayload(Math.Clamp(pageIndex ?? 0, 0, 9999), true),
                        token);
                    return Results.Ok(WebApiPresentation.CreatePeldedexActivityHistoryPage(result));
                }
                catch (Exception ex) when (ShouldReturnApiError(ex))
                {
                    return ApiError(ex);
                }
            });
        // No try block here; GetSteamConsoleAsync receives the normalized payload. An empty
        // session Guid becomes null, and a missing or negative "after" becomes 0. For example,
        // after=-5 is sent as 0.
        app.MapGet(
            "/api/servers/operations/{activityId:guid}/output",
            (Guid activityId, Guid? session, long? after, PeldedexServiceClient service, CancellationToken token) =>
                GetSteamConsoleAsync(
                    service,
                    new SteamConsolePayload(null, activityId, session == Guid.Empty ? null : session, Math.Max(0, after ?? 0)),
                    token));
        // The topic is validated before any service call, so an unknown topic gets 400 without
        // reaching the service.
        app.MapGet(
            "/api/operations/progress/{*topic}",
            async (string topic, PeldedexServiceClient service, CancellationToken token) =>
            {
                if (!WebOperationProgressView.IsAllowedTopic(topic))
                    return Results.BadRequest(new { Success = false, Message = "Unknown progress topic." });
                try
                {
                    var progress = await service.SendAsync<OperationProgressPayload, OperationProgressResult>(
                        PipeOperation.GetOperationProgress,
                        new OperationProgressPayload(null, topic),
                        token);
                    return Results.Ok(WebOperationProgressView.From(progress));
                }
                catch (Exception ex) when (ShouldReturnApiError(ex))
                {
                    return ApiError(ex);
                }
            });
        // The cancel route sends PauseGameInstall. The reply says the install is paused and can be
        // resumed, and it includes the resulting state.
        app.MapPost(
            "/api/servers/{profileId:guid}/cancel-install",
            async (Guid profileId, PeldedexServiceClient service, CancellationToken token) =>
            {
                try
                {
                    var installation = await service.SendAsync<ServerIdPayload, GamePackageInstallationResult>(
                        PipeOperation.PauseGameInstall,
                        new ServerIdPayload(profileId),
                        token);
                    return Results.Ok(
                        new
                        {
                            Success = true,
                            Message = "Pausing the install. SteamCMD stops and keeps what it downloaded; choose"
                                      + " Resume Install to continue.",
                            installation.Status.State
                        });
                }
                catch (Exception ex) when (ShouldReturnApiError(ex))
                {
                    return ApiError(ex);
                }
            });
        // Returns the log lines the service reports for the profile, tagged with the profile ID.
        app.MapGet(
            "/api/servers/{profileId:guid}/logs",
            async (Guid profileId, PeldedexServiceClient service, CancellationToken token) =>
            {
                try
                {
                    var result = await service.SendAsync<ServerIdPayload, ServerLogResult>(
                        PipeOperation.ShowLog,
                        new ServerIdPayload(profileId),
                        token);
                    return Results.Ok(new { Success = true, ProfileId = profileId, LogLines = result.Lines });
                }
                catch (Exception ex) when (ShouldReturnApiError(ex))
                {
                    return ApiError(ex);
                }
            });
        // GET and POST share this path; the method selects between reading and changing the
        // schedule override.
        app.MapGet(
            "/api/host-power/schedule",
            async (PeldedexServiceClient service, CancellationToken token) =>
            {
                try
                {
                    var result = await service.SendAsync<HostPowerStatus>(PipeOperation.GetHostPowerStatus, token);

                    return Results.Ok(new { Success = true, Status = result });
                }
                catch (Exception ex) when (ShouldReturnApiError(ex))
                {
                    return ApiError(ex);
                }
            });
        // The service result is shaped by WebApiPresentation together with this process's version
        // text.
        app.MapGet(
            "/api/performance",
            async (PeldedexServiceClient service, CancellationToken token) =>
            {
                try
                {
                    var result = await service.SendAsync<PerformanceDashboardResult>(PipeOperation.GetPerformanceDashboard, token);
                    return Results.Ok(WebApiPresentation.CreatePerformance(GetVersionText(), result));
                }
                catch (Exception ex) when (ShouldReturnApiError(ex))
                {
                    return ApiError(ex);
                }
            });
        // The reason text sent to the service depends only on Enabled. DurationHours and AllNight
        // are forwarded as given.
        app.MapPost(
            "/api/host-power/schedule",
            async (ScheduleOverrideRequest body, PeldedexServiceClient service, CancellationToken token) =>
            {
                try
                {
                    var result = await service.SendAsync<SetScheduleOverridePayload, HostPowerStatus>(
                        PipeOperation.SetScheduleOverride,
                        new SetScheduleOverridePayload(
                            body.Enabled,
                            body.Enabled ? "Enabled from Peldedex Web Control" : "Disabled from Peldedex Web Control",
                            body.DurationHours,
                            body.AllNight),
                        token);

                    // Message precedence: disabled, then All Night, then a duration, then generic.
                    // Enabled with AllNight false and DurationHours 1 reads "1 hour", 3 reads "3
                    // hours", and null gives "Schedule Override enabled."
                    var message = !body.Enabled
                        ? "Schedule Override disabled. Peldedex's normal non-retroactive daily host-sleep schedule is active."
                        : body.AllNight
                            ? "All Night is active. Peldedex will skip tonight's sleep and return to the normal schedule after the configured wake time."
                            : body.DurationHours is { } hours
                                ? $"Schedule Override will delay the scheduled host sleep by {hours} {(hours == 1 ? "hour" : "hours")}."
                                : "Schedule Override enabled.";

                    return Results.Ok(new { Success = true, Message = message, Status = result });
                }
                catch (Exception ex) when (ShouldReturnApiError(ex))
                {
                    return ApiError(ex);
                }
            });
        // All four schedule fields are passed through as received; nothing is checked or converted
        // here.
        app.MapPost(
            "/api/host-power/schedule/hours",
            async (HostScheduleRequest body, PeldedexServiceClient service, CancellationToken token) =>
            {
                try
                {
                    var result = await service.SendAsync<SetHostSchedulePayload, HostPowerStatus>(
                        PipeOperation.SetHostSchedule,
                        new SetHostSchedulePayload(
                            body.AllDay,
                            body.WakeMode,
                            body.WakeLocalTime,
                            body.SleepLocalTime),
                        token);
                    return Results.Ok(new { Success = true, Status = result });
                }
                catch (Exception ex) when (ShouldReturnApiError(ex))
                {
                    return ApiError(ex);
                }
            });
        // Enabled and DelayMinutes are forwarded unchanged. The reply returns the resulting host
        // power status.
        app.MapPost(
            "/api/empty-sleep",
            async (EmptySleepRequest body, PeldedexServiceClient service, CancellationToken token) =>
            {
                try
                {
                    var result = await service.SendAsync<SetEmptySleepPayload, HostPowerStatus>(
                        PipeOperation.SetEmptySleep,
                        new SetEmptySleepPayload(body.Enabled, body.DelayMinutes),
                        token);

                    return Results.Ok(new { Success = true, Status = result });
                }
                catch (Exception ex) when (ShouldReturnApiError(ex))
                {
                    return ApiError(ex);
                }
            });
        // Takes no body; the service is asked to sleep the host now and its status is returned.
        app.MapPost(
            "/api/host-power/sleep",
            async (PeldedexServiceClient service, CancellationToken token) =>
            {
                try
                {
                    var result = await service.SendAsync<HostPowerStatus>(PipeOperation.SleepHostNow, token);
                    return Results.Ok(new { Success = true, Status = result });
                }
                catch (Exception ex) when (ShouldReturnApiError(ex))
                {
                    return ApiError(ex);
                }
            });

        // Reads the wake relay status from the service.
        app.MapGet(
            "/api/network/status",
            async (PeldedexServiceClient service, CancellationToken token) =>
            {
                try
                {
                    var result = await service.SendAsync<WakeRelayStatus>(PipeOperation.GetWakeRelayStatus, token);
                    return Results.Ok(new { Success = true, Status = result });
                }
                catch (Exception ex) when (ShouldReturnApiError(ex))
                {
                    return ApiError(ex);
                }
            });

        // The pairing result is returned in the body. This handler also sets Cache-Control
        // no-store on the response itself.
        app.MapPost(
            "/api/network/pairing",
            async (WakePairingRequest body, HttpContext http, PeldedexServiceClient service, CancellationToken token) =>
            {
                try
                {
                    var result = await service.SendAsync<CreateWakePairingPayload, WakePairingResult>(
                        PipeOperation.CreateWakePairing,
                        new CreateWakePairingPayload(body.IncludeDiscord),
                        token);

                    http.Response.Headers.CacheControl = "no-store";
                    return Results.Ok(new { Success = true, Result = result });
                }
                catch (Exception ex) when (ShouldReturnApiError(ex))
                {
                    return ApiError(ex);
                }
            });

        // Revokes wake sessions and returns the relay status that follows.
        app.MapPost(
            "/api/network/sessions/revoke",
            async (PeldedexServiceClient service, CancellationToken token) =>
            {
                try
                {
                    var result = await service.SendAsync<WakeRelayStatus>(PipeOperation.RevokeWakeSessions, token);
                    return Results.Ok(new { Success = true, Status = result });
                }
                catch (Exception ex) when (ShouldReturnApiError(ex))
                {
                    return ApiError(ex);
                }
            });

        // The body is read as raw JSON. Anything but an object with a string "text" of at most 500
        // characters gets 400, including a null text or a non-string value.
        app.MapPost(
            "/api/servers/{profileId:guid}/player-message",
            async (Guid profileId, System.Text.Json.JsonElement body, PeldedexServiceClient service, CancellationToken token) =>
            {
                if (body.ValueKind != System.Text.Json.JsonValueKind.Object
                    || !body.TryGetProperty("text", out var textValue)
                    || textValue.ValueKind != System.Text.Json.JsonValueKind.String
                    || textValue.GetString() is not { } text
                    || text.Length > 500)
                {
                    return Results.Json(
                        new { Success = false, Message = "Keep the message under 120 characters." },
                        statusCode: 400);
                }

                // The normalized form is used only to reject messages that normalize to empty,
                // such as one made only of quotes and slashes. The text as received is what is
                // sent.
                if (Peldedex.Core.Packages.GameAdapterPackageV2Codec
                        .NormalizePlayerMessageText(text)
                        .Length == 0)
                {
                    return Results.Json(
                        new { Success = false, Message = "Type a message with letters or numbers. Quotes, slashes and line breaks are removed before it is sent." },
                        statusCode: 400);
                }

                try
                {
                    var result = await service.SendAsync<SendPlayerMessagePayload, PlayerMessageResult>(
                        PipeOperation.SendPlayerMessage,
                        new SendPlayerMessagePayload(profileId, text),
                        token);

                    // Success mirrors whether the service reports the message as sent, and
                    // SentText returns the text the service reports.
                    return Results.Ok(new { Success = result.Sent, Message = result.Detail, result.SentText });
                }
                catch (Exception ex) when (ShouldReturnApiError(ex))
                {
                    return ApiError(ex);
                }
            });

        // A Failed state becomes 400 with the lifecycle failure shape. Any other state is reported
        // as accepted.
        app.MapPost(
            "/api/servers/{profileId:guid}/start",
            async (Guid profileId, PeldedexServiceClient service, CancellationToken token) =>
            {
                try
                {
                    var result = await service.SendAsync<WebServerActionPayload, ServerManagementStatusSummary>(
                        PipeOperation.WebServerAction,
                        new WebServerActionPayload(profileId, WebServerActionKind.Start),
                        token);

                    return result.State == ServerState.Failed
                        ? Results.BadRequest(WebApiPresentation.CreateLifecycleFailure(result))
                        : Results.Ok(
                            WebApiPresentation.CreateLifecycleSuccess(
                                "The dedicated server accepted the start request.",
                                result));
                }
                catch (Exception ex) when (ShouldReturnApiError(ex))
                {
                    return ApiError(ex);
                }
            });

        // A missing body or label becomes an empty string, and labels are trimmed, so "  Alpha  "
        // is sent as "Alpha".
        app.MapPut(
            "/api/servers/{profileId:guid}/label",
            async (Guid profileId, WebRenameServerRequest? request, PeldedexServiceClient service, CancellationToken token) =>
            {
                try
                {
                    var result = await service.SendAsync<RenameServerPayload, RenameServerResult>(
                        PipeOperation.RenameServerLabel,
                        new RenameServerPayload(profileId, request?.Label?.Trim() ?? string.Empty),
                        token);
                    return Results.Ok(
                        new { Success = true, Message = $"Renamed to {result.DisplayName}.", result.DisplayName, result.Label });
                }
                catch (Exception ex) when (ShouldReturnApiError(ex))
                {
                    return ApiError(ex);
                }
            });
        // Unlike start and restart, stop always replies 200 with the success shape, whatever state
        // comes back.
        app.MapPost(
            "/api/servers/{profileId:guid}/stop",
            async (Guid profileId, PeldedexServiceClient service, CancellationToken token) =>
            {
                try
                {
                    var result = await service.SendAsync<WebServerActionPayload, ServerManagementStatusSummary>(
                        PipeOperation.WebServerAction,
                        new WebServerActionPayload(profileId, WebServerActionKind.Stop),
                        token);

                    return Results.Ok(
                        WebApiPresentation.CreateLifecycleSuccess(
                            "The dedicated server stopped.",
                            result));
                }
                catch (Exception ex) when (ShouldReturnApiError(ex))
                {
                    return ApiError(ex);
                }
            });
        // Mirrors start: a Failed state gives 400 and any other state is reported as accepted.
        app.MapPost(
            "/api/servers/{profileId:guid}/restart",
            async (Guid profileId, PeldedexServiceClient service, CancellationToken token) =>
            {
                try
                {
                    var result = await service.SendAsync<WebServerActionPayload, ServerManagementStatusSummary>(
                        PipeOperation.WebServerAction,
                        new WebServerActionPayload(profileId, WebServerActionKind.Restart),
                        token);

                    return result.State == ServerState.Failed
                        ? Results.BadRequest(WebApiPresentation.CreateLifecycleFailure(result))
                        : Results.Ok(
                            WebApiPresentation.CreateLifecycleSuccess(
                                "The dedicated server accepted the restart request.",
                                result));
                }
                catch (Exception ex) when (ShouldReturnApiError(ex))
                {
                    return ApiError(ex);
                }
            });

        // Always 403 with an explanation. No service call is made from this route.
        app.MapPost("/api/firewall/local-rule", () =>
        {
            return Results.Json(new { Success = false, Message = "Windows Firewall changes require Windows authorization and are available only in Peldedex Desktop." }, statusCode: 403);
        });
        // Lists the profile's backups and returns the profile ID with its catalog.
        app.MapGet("/api/servers/{profileId:guid}/backups", async (Guid profileId, PeldedexServiceClient service, CancellationToken token) =>
        {
            try
            {
                var result = await service.SendAsync<ServerIdPayload, ServerBackupCatalogResult>(
                    PipeOperation.ListServerProfileBackups, new ServerIdPayload(profileId), token);
                return Results.Ok(new { Success = true, Catalog = new { result.ProfileId, result.Backups } });
            }
            catch (Exception ex) when (ShouldReturnApiError(ex))
            {
                return ApiError(ex);
            }
        });

        // StartAsync returns once listening, which triggers the startup banner.
        // WaitForShutdownAsync then blocks until the host stops, after which the proxy, event
        // manager and data protection are disposed and control is cleared last.
        await app.StartAsync();
        await app.WaitForShutdownAsync();
        gpInsights.Dispose();
        eventManager.Dispose();
        dataProtection.Dispose();
        accessControl.ClearControl();
        return 0;
    }

    /// <summary>
    /// Decides which exceptions a handler turns into ApiError. Cancellations, such as a client
    /// disconnect firing the request token, return false and are rethrown out of the handler; every
    /// other exception returns true.
    /// </summary>
    private static bool ShouldReturnApiError(Exception exception)
    {
        return exception is not OperationCanceledException and not TaskCanceledException;
    }
}
