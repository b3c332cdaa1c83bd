/*
 * Builds and runs the ASP.NET Core host for the browser control panel. Main registers shared
 * singletons and Kestrel limits, then adds a chain of security headers, request security, the
 * access gate and dashboard-cache invalidation, and then maps the JSON, file and WebSocket
 * endpoints. Most endpoints forward their input over PeldedexServiceClient as a PipeOperation with
 * a payload and map the typed result into an anonymous JSON object. Exceptions that
 * IsRecoverableServiceProblem accepts become ServiceFailure responses. State shared across
 * requests lives in the DI singletons, notably the dashboard snapshot cache, which every
 * state-changing request clears, and the upload store that saves and discards uploaded world
 * files. Services must be registered before Build, and middleware runs in the order of its Use
 * calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Peldedex.Core.Game;
using Peldedex.Core.Management;
using Peldedex.Core.Networking;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;
using Peldedex.Core.Ipc;
using Peldedex.Core.Logging;
using Peldedex.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;

public partial class Program
{
    /// <summary>
    /// Registers services, builds the app, adds middleware in request order, maps every endpoint
    /// and then blocks in app.Run. Each handler lambda gets its arguments through minimal-API
    /// parameter binding: route values, query strings, a JSON body for complex request types,
    /// HttpContext or HttpRequest, and services such as PeldedexServiceClient.
    /// </summary>
    public static void Main(string[] args)
    {
        // WebLaunchArguments.Parse rewrites the launch arguments before the builder sees them, so
        // host configuration reads the parsed list rather than the raw args array.
        var builder = WebApplication.CreateSlimBuilder(WebLaunchArguments.Parse(args).ToArray());
        // Makes static web assets from referenced projects available to the static file
        // middleware, alongside the files in the web root.
        builder.WebHost.UseStaticWebAssets();
        builder.Services.AddHttpContextAccessor();
        // The access, password, gate, request-security and upload helpers are all singletons. One
        // instance, and anything it keeps in memory, is shared by every request, middleware and
        // handler that resolves it.
        builder.Services.AddSingleton<WebAccessOptionsCache>();
        builder.Services.AddSingleton<WebPasswordPolicy>();
        builder.Services.AddSingleton<WebAccessGate>();
        builder.Services.AddSingleton<WebRequestSecurity>();
        builder.Services.AddSingleton<WorldUploadStore>();
        builder.Services.Configure<Microsoft.AspNetCore.Server.Kestrel.Core.KestrelServerOptions>(options =>
        {
            // Sets Kestrel's body cap to 1,048,576 bytes (1024 × 1024) for every request, and cuts
            // off a client that takes longer than 15 seconds to send its request headers.
            options.Limits.MaxRequestBodySize = 1024 * 1024;
            options.Limits.RequestHeadersTimeout = TimeSpan.FromSeconds(15);
        });
        // Multipart form parsing may accept up to 1,073,741,824 bytes (1024³). This limit is
        // separate from Kestrel's per-request body cap above, which still applies unless a request
        // raises its own limit.
        builder.Services.Configure<FormOptions>(options => options.MultipartBodyLengthLimit = 1024L * 1024L * 1024L);
        // Every Results.Ok, Results.Json and body-bound parameter in this file serializes and
        // binds JSON with the options that WebApiJson.Configure sets here.
        builder.Services.ConfigureHttpJsonOptions(options => WebApiJson.Configure(options.SerializerOptions));
        // Creates the dashboard snapshot cache eagerly with a predicate that is true when any
        // server is Starting, Stopping or Restarting, or when any installation is Installing. For
        // example, one server in Restarting makes it true even if every other server is idle. What
        // the cache does with the predicate is decided inside WebSnapshotCache.
        builder.Services.AddSingleton(new WebSnapshotCache<WebDashboardResponse>(snapshot => snapshot.Servers.Any(server =>
            server.Status.State is ServerState.Starting or ServerState.Stopping or ServerState.Restarting ||
            server.Installation.State == GamePackageInstallationState.Installing)));

        var app = builder.Build();
        // Enables WebSocket upgrades, which the dashboard events endpoint needs, and has the
        // server send keep-alive frames every 20 seconds on open sockets.
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(20) });
        // First middleware: it sets the security headers before calling next. The headers are
        // therefore already on the response when any later middleware or endpoint writes it,
        // including responses that later middleware ends without reaching an endpoint.
        app.Use(async (context, next) =>
        {
            // The policy allows scripts, styles, fetch/XHR connections and form posts only from
            // this origin, and images from this origin or data: URIs. It forbids plugins, base
            // tags, and framing by any page.
            context.Response.Headers.ContentSecurityPolicy =
                "default-src 'self'; script-src 'self'; style-src 'self'; img-src 'self' data:; connect-src 'self'; object-src 'none'; base-uri 'none'; frame-ancestors 'none'; form-action 'self'";
            context.Response.Headers.XContentTypeOptions = "nosniff";
            context.Response.Headers.XFrameOptions = "DENY";
            context.Response.Headers["Referrer-Policy"] = "no-referrer";
            // API responses get no-store. Files served by the static file middleware replace this
            // with no-cache through staticFileOptions.
            context.Response.Headers.CacheControl = "no-store";
            await next();
        });
        // Request security runs before the access gate, and both run before the invalidation
        // middleware and all endpoints. A request that either one does not pass on never reaches a
        // handler and never clears the snapshot cache.
        app.UseMiddleware<WebRequestSecurityMiddleware>();
        app.UseMiddleware<WebAccessGateMiddleware>();
        app.Use(async (context, next) =>
        {
            // A request counts as state-changing unless its method is GET, HEAD or OPTIONS. POST,
            // PUT and DELETE count, and so does any other method reaching the any-method restore
            // route.
            bool changesState = !HttpMethods.IsGet(context.Request.Method) && !HttpMethods.IsHead(context.Request.Method) && !HttpMethods.IsOptions(context.Request.Method);
            var snapshots = context.RequestServices.GetRequiredService<WebSnapshotCache<WebDashboardResponse>>();
            // The cache is cleared before the handler runs and again in finally after it ends,
            // even if it throws. The second clear also drops any snapshot a concurrent read cached
            // while the change was in progress.
            if (changesState)
            {
                snapshots.Invalidate();
            }

            try
            {
                await next();
            }
            finally
            {
                if (changesState)
                {
                    snapshots.Invalidate();
                }
            }
        });
        // Static files get no-cache, which lets the browser keep a copy but revalidate it on each
        // use. OnPrepareResponse runs after the first middleware, so this overwrites the no-store
        // value.
        var staticFileOptions = new StaticFileOptions
        {
            OnPrepareResponse = context =>
            {
                context.Context.Response.Headers.CacheControl = "no-cache";
            }
        };
        // UseDefaultFiles only rewrites a folder request such as / to its default document. It has
        // to come before UseStaticFiles, which then serves the rewritten path.
        app.UseDefaultFiles();
        // Serves performance.html from the web root as an endpoint with an explicit UTF-8 content
        // type. Because an endpoint matches this path, the static file middleware leaves it alone,
        // so this response keeps the no-store header instead of getting no-cache.
        app.MapGet("/performance.html", (IWebHostEnvironment environment) => Results.File(
            Path.Combine(environment.WebRootPath, "performance.html"), "text/html; charset=utf-8"));
        app.UseStaticFiles(staticFileOptions);
        // Each call issues a fresh CSRF token through the WebRequestSecurity singleton. How tokens
        // are stored and checked is handled by that class and its middleware.
        app.MapGet("/api/web-control/state", (WebRequestSecurity security) => Results.Ok(new { success = true, csrfToken = security.IssueCsrfToken() }));
        app.MapPost("/api/ui/language", async (HttpContext context, PeldedexServiceClient service) =>
        {
            // The body is parsed as raw JSON rather than a bound type, and it is disposed when the
            // handler ends.
            using var document = await JsonDocument.ParseAsync(context.Request.Body);
            string? language = document.RootElement.TryGetProperty("language", out var value) ? value.GetString() : null;
            // Only the exact strings en and es pass. A missing property gives null and so a 400,
            // as do other values such as EN or fr.
            if (language is not ("en" or "es")) return Results.BadRequest(new { success = false, message = "Unsupported language." });
            try
            {
                // The response echoes the language the service reports having stored, not the
                // value the client sent.
                var result = await service.SendAsync<SetUiLanguagePayload, UiLanguageSettingResult>(
                    PipeOperation.SetUiLanguage, new SetUiLanguagePayload(language), context.RequestAborted);
                return Results.Ok(new { success = true, language = result.Language });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapGet("/api/web-control/access", async (HttpContext context, WebAccessGate gate) =>
        {
            // Whether the client is local is decided only from the connection's remote IP address,
            // through WebAccessGate.IsLocal.
            bool local = WebAccessGate.IsLocal(context.Connection.RemoteIpAddress);
            var requirement = await gate.GetRequirementAsync(context.RequestAborted);
            // The access cookie is checked only when the requirement is Password. For any other
            // requirement, signedIn is false without reading the cookie, and the && skips the
            // await.
            bool authenticated = requirement == AccessRequirement.Password && await gate.HasValidCookieAsync(context.Request, context.RequestAborted);
            // passwordRequired is always false for local clients, whatever the requirement. For
            // remote clients it is true for any requirement other than Allowed.
            return Results.Ok(new
            {
                success = true,
                passwordRequired = !local && requirement != AccessRequirement.Allowed,
                signedIn = authenticated,
                local
            });
        });
        app.MapPost("/api/web-control/login", async ([FromBody] WebAccessLoginPayload payload, HttpContext context, WebAccessGate gate) =>
        {
            // The remote address is passed along with the password. The gate's outcome alone
            // chooses which response below is returned.
            var result = await gate.TryLoginAsync(context.Connection.RemoteIpAddress, payload.Password, context.RequestAborted);

            switch (result.Outcome)
            {
                case LoginOutcome.Succeeded:
                {
                    // A successful login can still end without a cookie when IssueCookieAsync
                    // returns null. The response is success in both cases.
                    var cookie = await gate.IssueCookieAsync(payload.Remember, context.RequestAborted);
                    if (cookie is not null)
                    {
                        // HttpOnly keeps page scripts from reading the cookie, and SameSite Strict
                        // keeps cross-site requests from carrying it. Without Remember, Expires
                        // stays null and the browser keeps the cookie only for the session. With
                        // Remember, it gets the expiry the gate chose.
                        context.Response.Cookies.Append("Peldedex-Access", cookie.Value.Token, new CookieOptions
                        {
                            HttpOnly = true,
                            SameSite = SameSiteMode.Strict,
                            Path = "/",
                            IsEssential = true,
                            Expires = payload.Remember ? cookie.Value.Expires : null
                        });
                    }

                    return Results.Ok(new { success = true });
                }
                // NotRequired returns success without setting a cookie, because the gate asks for
                // no password.
                case LoginOutcome.NotRequired:
                    return Results.Ok(new { success = true });
                case LoginOutcome.LockedOut:
                    // Retry-After is whole seconds rounded up, so 12.3 seconds remaining becomes
                    // 13 and 0.2 becomes 1. The same number is written into the header (with
                    // invariant culture) and the message.
                    int seconds = (int)Math.Ceiling(result.RetryAfter.TotalSeconds);
                    context.Response.Headers.RetryAfter = seconds.ToString(CultureInfo.InvariantCulture);
                    return Results.Json(new WebFailureResponse(429, false, $"Too many wrong passwords. Try again in {seconds} seconds."), statusCode: 429);
                case LoginOutcome.Unavailable:
                    // 503 tells the browser that the gate could not read its password setting. The
                    // message tells the user to set the password again in the desktop app.
                    return Results.Json(new WebFailureResponse(503, false, "Peldedex could not read its Web Control password setting. Set it again in Peldedex Desktop."), statusCode: 503);
                default:
                    // Every other outcome, including any value not listed above, is reported as a
                    // wrong password with 401.
                    return Results.Json(new WebFailureResponse(401, false, "That password is not correct."), statusCode: 401);
            }
        });
        // Lists the access clients through the service and maps them with WebDashboardMapper. A
        // CancellationToken parameter is bound to the request's abort token, so a disconnecting
        // client cancels the pipe call.
        app.MapGet("/api/web-control/access/clients", async (HttpContext context, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                var result = await service.SendAsync<WebAccessClientListResult>(
                    PipeOperation.GetWebAccessClients, cancellation);
                return Results.Ok(WebDashboardMapper.MapAccessClients(result));
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        // The :guid constraint means a segment that is not a GUID does not match this route, so
        // the handler never sees a malformed id. The same holds for every {id:guid} and
        // {slotId:guid} route below.
        app.MapPost("/api/web-control/access/clients/{id:guid}/revoke", async (Guid id, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                var result = await service.SendAsync<WebAccessClientMutationPayload, WebAccessClientMutationResult>(
                    PipeOperation.RevokeWebAccessClient, new WebAccessClientMutationPayload(id), cancellation);
                return Results.Ok(WebDashboardMapper.MapAccessClientMutation(result));
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        // The catch-all captures the rest of the path, including slashes. Route values keep %2F
        // encoded, so UnescapeDataString turns a%2Fb into a/b. The resulting NavigationPath is
        // sent, and the returned Report is mapped for the browser.
        app.MapDelete("/api/web-control/logs/{*navigationPath}", async (
            string navigationPath, DeleteOldManagedPortRulePayload payload, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                var result = await service.SendAsync<DeleteOldManagedPortRulePayload, DeleteOldManagedPortRuleResult>(
                    PipeOperation.DeleteOldManagedPortRule,
                    new DeleteOldManagedPortRulePayload { NavigationPath = Uri.UnescapeDataString(navigationPath) }, cancellation);
                return Results.Ok(WebDashboardMapper.MapReport(result.Report));
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapGet("/api/web-control/logs", async (
            bool? refresh, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                // The log report is built in-process from the runtime folder instead of over the
                // pipe. refresh is true only when the query says true, so a missing or false value
                // both mean false.
                return Results.Ok(new { ok = true, server = WebServerStateStore.BuildWebLogReport(WebBrowserPaths.Runtime, refresh == true) });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapPost("/api/web-control/logs/visible", async (
            ServerOrderRequest request, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            // Ids is used when it has at least one entry. Otherwise a single Id becomes a
            // one-element list. For example, Ids = [] with Id = X gives [X], and neither set gives
            // a 400.
            var ids = request.Ids is { Count: > 0 } ? request.Ids : (request.Id is { } one ? [one] : null);
            if (ids is not { Count: > 0 }) return Results.BadRequest(new { ok = false, error = L("Select a server.", "Selecciona un servidor.") });
            // Creates the runtime folders before any order file is written into them.
            Peldedex.Web.WebBrowserPaths.EnsureDirectories();
            var done = new List<object>();
            var failed = new List<object>();
            // Only the first 50 ids are taken, and duplicates among those are then dropped. For
            // example, 60 ids with one value appearing twice among the first 50 produce 49
            // HostServer calls.
            foreach (var rawId in ids.Take(50).Distinct())
            {
                // An order file marked visible is written for each id before its HostServer call.
                // using var disposes it at the end of this loop pass, after the call has finished
                // or failed.
                using var order = new PipeServerOrder(ServerOrderFile.Path(WebBrowserPaths.Runtime, rawId));
                order.Write(visible: true);
                try
                {
                    var result = await service.SendAsync<HostServerRequest, ServerOperationResult>(PipeOperation.HostServer, new HostServerRequest(rawId), cancellation);
                    done.Add(new { serverId = result.ServerId, name = result.Name, created = result.Created, permanentReservationCreated = result.PermanentReservationCreated });
                }
                catch (Exception exception) when (IsRecoverableServiceProblem(exception))
                {
                    // A recoverable failure is recorded for this id and the loop goes on to the
                    // next id. A GameIdentityException with a non-blank message reports that
                    // message; other failures are worded by WebExceptionClassifier. An exception
                    // that is not recoverable ends the whole request.
                    failed.Add(new { serverId = rawId, error = exception is GameIdentityException && !string.IsNullOrWhiteSpace(exception.Message) ? exception.Message : WebExceptionClassifier.Message(exception) });
                }
            }
            // Returns 200 with both lists even when every id failed, so the browser must read
            // failed for the per-server outcome.
            return Results.Ok(new { done, failed });
        });
        app.MapPost("/api/web-control/logs/empty", async (
            Guid? id, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                // Without an id, the payload's list is null. With an id, it holds just that id.
                // What a null list means is decided by the service.
                var result = await service.SendAsync<EmptyServerLogRequest, EmptyServerLogResult>(
                    PipeOperation.EmptyServerLog, new EmptyServerLogRequest(id is { } one ? [one] : null), cancellation);
                // Copies each per-server result into a fixed JSON shape, along with the total of
                // deleted files.
                return Results.Ok(new
                {
                    ok = true,
                    deletedFiles = result.DeletedFiles,
                    results = result.Results.Select(item => new
                    {
                        serverId = item.ServerId,
                        serverName = item.ServerName,
                        deletedBytes = item.DeletedBytes,
                        lockedFiles = item.LockedFiles,
                        inaccessibleFiles = item.InaccessibleFiles,
                        status = item.Status
                    })
                });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapPost("/api/web-control/logs/fullDebug", async (
            Guid id, FullDebugLogsWebRequest request, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            Peldedex.Web.WebBrowserPaths.EnsureDirectories();
            // The order file for this server gets fullDebugLogs true only when Enabled is exactly
            // true; null and false both write false.
            using var order = new PipeServerOrder(ServerOrderFile.Path(WebBrowserPaths.Runtime, id));
            order.Write(fullDebugLogs: request.Enabled == true);
            if (request.Enabled == true)
            {
                // When enabling, the service's current options are read. If this server's stored
                // FullDebugLogsEnabled is present, it is written into the order through SetWorld
                // with a null first argument. An unknown id or a null flag leaves the order as
                // written above.
                var options = await service.SendAsync<ServerManagementOptionsResult>(
                    PipeOperation.GetServerManagementOptions, cancellation);
                var entry = Array.Find(options.Servers, item => item.Id == id);
                if (entry?.FullDebugLogsEnabled is not null)
                    order.SetWorld(null, entry.FullDebugLogsEnabled == true);
            }
            // Reports queued as soon as the order file has been written. Nothing here waits for
            // the server to act on it.
            return Results.Ok(new { ok = true, queued = true });
        });
        app.MapPost("/api/web-control/logs/report", async (
            ReportRouterWebRequest request, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                // The request body is forwarded unchanged. The service's string result, which may
                // be null, is returned as relativePath.
                var result = await service.SendAsync<ReportRouterWebRequest, string?>(PipeOperation.GenerateRouterTechnicalReport, request, cancellation);
                return Results.Ok(new { ok = true, relativePath = result });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapPost("/api/web-control/logs/send", async (
            SendLogWebRequest request, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                // Only ServerId, SessionKey and Message are copied into the pipe payload. The
                // response reports whether the service queued the log and its diagnostic code.
                var result = await service.SendAsync<SendLogPayload, SendLogResult>(PipeOperation.SendLog, new SendLogPayload(request.ServerId, request.SessionKey, request.Message), cancellation);
                return Results.Ok(new { ok = true, queued = result.Queued, code = result.DiagnosticCode });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapPost("/api/web-control/backup-report", async (
            PeldedexServiceClient service, CancellationToken _) => {
                // The service returns the relative path of the generated backup report, or null,
                // and it is passed back as relativePath.
                var result = await service.SendAsync<string?>(PipeOperation.GenerateBackupReport);
                return Results.Ok(new { ok = true, relativePath = result });
            });
        app.MapGet("/api/web-control/runtime-state", async (
            PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                var state = await service.SendAsync<RuntimeState>(PipeOperation.GetRuntimeState, cancellation);
                // The raw RuntimeState goes through WebDashboardMapper before it is returned, so
                // the browser sees the mapped shape, not the pipe type.
                return Results.Ok(WebDashboardMapper.MapRuntimeState(state));
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapPost("/api/web-control/runtime/recheck", async (PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                // RefreshRuntimeState is awaited first, so the state read by GetRuntimeState is
                // taken only after the refresh call has returned.
                await service.SendAsync(PipeOperation.RefreshRuntimeState, cancellation);
                var state = await service.SendAsync<RuntimeState>(PipeOperation.GetRuntimeState, cancellation);
                return Results.Ok(WebDashboardMapper.MapRuntimeState(state));
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapGet("/api/web-control/host-status", async (PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                var status = await service.SendAsync<HostRuntimeStatus>(PipeOperation.GetHostRuntimeStatus, cancellation);
                // Host runtime status is read over the pipe and mapped with WebDashboardMapper, in
                // the same way as runtime-state.
                return Results.Ok(WebDashboardMapper.MapHostRuntimeStatus(status));
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapGet("/api/web-control/servers", async (
            PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                // Both /servers and /live read the same cached dashboard snapshot through
                // GetCachedWebSnapshotAsync and return the same fields. The invalidation
                // middleware clears that cache around every state-changing request.
                var snapshot = await GetCachedWebSnapshotAsync(service, cancellation);
                return Results.Ok(new { ok = true, snapshot.Servers, snapshot.GeneratedAt, snapshot.Diagnostic });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapGet("/api/web-control/live", async (
            PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                var snapshot = await GetCachedWebSnapshotAsync(service, cancellation);
                return Results.Ok(new { ok = true, snapshot.Servers, snapshot.GeneratedAt, snapshot.Diagnostic });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapGet("/api/web-control/dashboard/events", async (
            HttpContext context, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            // A plain HTTP request gets a 426 Upgrade Required problem response. Only a WebSocket
            // handshake continues past this point.
            if (!context.WebSockets.IsWebSocketRequest)
                return Results.Problem("Live dashboard events need a WebSocket upgrade.", statusCode: 426);
            context.Response.Headers.Connection = "Upgrade";
            using Peldedex.Core.Ipc.PeldedexPipeListener listener = await service.ListenAsync(PipeOperation.SubscribeDashboardAppState);
            Peldedex.Core.Ipc.PeldedexPipeConnection bridge = await service.ConnectBridgeAsync();
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            try {
                // Cancels when the client disconnects or the bound request token fires. Every
                // await inside the loop uses it.
                using var commandCancellation = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, cancellation);
                // Starts ReceiveCommandsAsync on the socket and bridge without awaiting it. Its
                // bool result is checked only after the next state has been pushed.
                var receive = ReceiveCommandsAsync(socket, bridge, commandCancellation.Token);
                while (socket.State == WebSocketState.Open) {
                    // Each pass waits for a dashboard state command from the listener. It then
                    // sends listener.CurrentState when that is set, or the command's own payload
                    // otherwise.
                    var envelope = await listener.AwaitCommandAsync<DashboardLiveStateResponse>(commandCancellation.Token);
                    var effective = (DashboardLiveStateResponse?)listener.CurrentState ?? envelope.Payload;
                    await listener.SendStateAsync(effective, commandCancellation.Token);
                    // The loop ends when the receive task returns false or WaitNotifierAsync
                    // returns true. Otherwise a new receive task is started for the next pass. It
                    // also stops once the socket leaves the Open state.
                    if (!await receive ||
                        await WaitNotifierAsync(PipeOperation.WaitDashboardListenerStateChange, listener, commandCancellation.Token)) break;
                    receive = ReceiveCommandsAsync(socket, bridge, commandCancellation.Token);
                }
                // After a normal exit, a still-open socket is closed with NormalClosure.
                // CancellationToken.None lets the close handshake run even after the linked token
                // has been cancelled.
                if (socket.State == WebSocketState.Open) await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            } catch {
                // The bare catch takes any exception, including cancellation when the client
                // leaves. It closes a still-open socket with InternalServerError instead of
                // letting the exception escape.
                if (socket.State == WebSocketState.Open) await socket.CloseAsync(WebSocketCloseStatus.InternalServerError, null, CancellationToken.None);
            }
            // Results.Empty writes nothing more, because the WebSocket has already taken over the
            // response.
            return Results.Empty;
        });
        app.MapGet("/api/web-control/servers/{id:guid}/active-worlds", async (
            Guid id, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                var active = await service.SendAsync<ActiveWorldsResult>(
                    PipeOperation.ListActiveServerWorlds, new ServerOperationRequest(id), cancellation);
                // Returns the active worlds with two flags from the result: whether they are an
                // app-owned read-only copy, and forward compatibility.
                return Results.Ok(new { ok = true, active.Worlds, active.IsAppOwnedReadOnlyCopy, active.ForwardCompatible });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapGet("/api/web-control/activity", async (
            PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                var activity = await service.SendAsync<WebActivityResult>(PipeOperation.GetWebActivity, cancellation);
                return Results.Ok(new { ok = true, activity.Items, activity.RecentlyClosed });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapPost("/api/web-control/servers/{id:guid}/world", async (
            Guid id, WorldUploadToken token, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                // Succeeds only when the service prepares the same server the route names and the
                // upload token can be turned into a path. The && short-circuits, so the token is
                // not looked up when preparation returns another ServerId. Every other combination
                // gets 409 Conflict.
                return await service.SendAsync<ServerOperationRequest, WebServerMutationResult>(
                    PipeOperation.PrepareWorldUpload, new ServerOperationRequest(id), cancellation) is { ServerId: var prepared } && prepared == id && WorldUploadStore.TryReceivePath(token.Value, out string path)
                ? Results.Ok(new { ok = true, restorePath = path })
                : Results.Conflict(new { ok = false, error = L("World upload is no longer ready.", "La subida del mundo ya no está lista.") });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapPost("/api/web-control/servers/{id:guid}/world/upload", async (
            Guid id, HttpRequest request, WorldUploadStore uploads, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            // path is declared outside the try, so the catch can discard an upload that was
            // already saved.
            string? path = null;
            try
            {
                // The X-Peldedex-Server header is optional. When present, it must parse as a GUID
                // equal to the route id; a malformed or different value gets 400, and a missing
                // header passes.
                if (request.Headers.TryGetValue("X-Peldedex-Server", out var headerId) &&
                    (!Guid.TryParse(headerId, out var headerValue) || headerValue != id))
                    return Results.BadRequest(new { ok = false, error = L("Upload was sent to the wrong server.", "La subida se envió al servidor incorrecto.") });
                // Preparation happens before the body is read, and its ServerId must match the
                // route id. The throw below comes before SaveAsync, so no upload is saved for a
                // server the service did not prepare.
                var result = await service.SendAsync<ServerOperationRequest, WebServerMutationResult>(PipeOperation.PrepareWorldUpload, new ServerOperationRequest(id), cancellation);
                if (result.ServerId != id) throw new InvalidOperationException("Upload preparation targeted another server.");
                path = await uploads.SaveAsync(id, request, cancellation);
                // restorePath is null when the saved path cannot be received back from the store,
                // but the response still reports ok.
                var restorePath = uploads.TryReceivePath(path, out string restored) ? restored : null;
                return Results.Ok(new { ok = true, restorePath = restorePath });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                // After a recoverable failure, a file that was already saved is discarded before
                // the failure is reported.
                if (path is not null) uploads.Discard(path);
                return ServiceFailure(exception);
            }
        });
        app.MapPost("/api/web-control/servers/{id:guid}/world/restore", async (
            Guid id, RestoreWebWorldRequest request, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                // The body's ServerId has to equal the route id. Otherwise an
                // InvalidOperationException is thrown before anything is sent to the service.
                if (request.ServerId != id) throw new InvalidOperationException("Restore request targeted another server.");
                var result = await service.SendAsync<RestoreUploadedWorldPayload, WebServerMutationResult>(
                    PipeOperation.RestorePreparedWorld, request.ToPayload(), cancellation);
                return Results.Ok(WebDashboardMapper.MapServerMutation(result));
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        // Map without a verb accepts any HTTP method. The invalidation middleware treats every
        // method except GET, HEAD and OPTIONS as a change.
        app.Map("/api/web-control/servers/{id:guid}/independent/restore", async (
            Guid id, HttpRequest request, WorldUploadStore uploads, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            string? path = null;
            try
            {
                // The upload is saved to disk first. File.ReadAllBytes then reads it back whole
                // into the payload's Archive, so the full archive is held in memory while the
                // operation starts.
                path = await uploads.SaveAsync(id, request, cancellation);
                // StartOperationAsync begins the operation and returns a handle that
                // FinishOperationAsync completes. The using disposes the handle only after the
                // handler has awaited handoff below.
                using var response = await service.StartOperationAsync<IndependentPackedRestorePayload, IndependentPackedRestoreResult>(PipeOperation.RestoreIndependentPackedWrapper,
                    new IndependentPackedRestorePayload { ServerId = id, Archive = File.ReadAllBytes(path) }, cancellation);
                // RunContinuationsAsynchronously keeps the handler's await on handoff.Task from
                // running inline on the pool thread that calls TrySetResult or TrySetException.
                var handoff = TaskCompletionSource.CreateRunOnContinuationsAsynchronously();
                // The finish runs on a pool task that reports through handoff. The saved upload is
                // discarded only after the finish succeeds. A failure is rethrown by the await, so
                // the catch below can discard the file.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await service.FinishOperationAsync<IndependentPackedRestorePayload, IndependentPackedRestoreResult>(response!, cancellation);
                        uploads.Discard(path);
                        handoff.TrySetResult();
                    }
                    catch (Exception exception) { handoff.TrySetException(exception); }
                }, cancellation);
                await handoff.Task;
                // completed is sent only after the whole operation has finished, so this request
                // stays open for the full restore.
                return Results.Ok(new { ok = true, status = "completed" });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                if (path is not null) uploads.Discard(path);
                return ServiceFailure(exception);
            }
        });
        app.MapGet("/api/web-control/servers/{id:guid}/world/integrity", async (
            Guid id, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                var status = await service.SendAsync<OwnedWorldSlotStatus>(
                    PipeOperation.GetOwnedWorldSlotStatus, new ServerOperationRequest(id), cancellation);
                // Returns the owned world slot's state and message as the service reports them.
                return Results.Ok(new { ok = true, state = status.State, message = status.Message });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapDelete("/api/web-control/servers/{id:guid}/world", async (
            Guid id, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                // DeleteWorldOnPlanned is sent with only the server id. Success carries no data.
                await service.SendAsync<ServerOperationRequest>(
                    PipeOperation.DeleteWorldOnPlanned, new ServerOperationRequest(id), cancellation);
                return Results.Ok(new { ok = true });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapGet("/api/web-control/servers/{id:guid}/world/browse", async (
            Guid id, Peldedex.Core.Paths.PeldedexPaths paths, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                // The management record may be null. WebWorldDirectory gets it as is, along with
                // the paths and id, and works out the folder that is returned.
                var management = await service.SendAsync<Peldedex.Core.Management.HostedServer?>(
                    PipeOperation.GetServerManagement, new ServerOperationRequest(id), cancellation);
                return Results.Ok(new
                {
                    ok = true,
                    folder = WebWorldDirectory(paths, id, management)
                });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapPost("/api/web-control/servers/{id:guid}/password", async (
            Guid id, HttpRequest request, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            // The body is parsed as raw JSON so that an explicit null can be told apart from a
            // missing property. A missing property gives 400, null sends a null Password, and a
            // string is sent as given.
            using var document = await JsonDocument.ParseAsync(request.Body, cancellationToken: cancellation);
            if (!document.RootElement.TryGetProperty("password", out var value)) return Results.BadRequest(new { ok = false, error = L("Password is required.", "Se requiere la contraseña.") });
            string? password = value.ValueKind == JsonValueKind.Null ? null : value.GetString();
            var result = await service.SendAsync<WebSetServerPasswordRequest, WebServerMutationResult>(
                PipeOperation.SetServerPassword, new WebSetServerPasswordRequest { ServerId = id, Password = password }, cancellation);
            return Results.Ok(new { ok = true, result.Server });
        });
        app.MapDelete("/api/web-control/servers/{id:guid}/player/{*username}", async (
            Guid id, string username, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            // The catch-all username is unescaped after routing, which leaves %2F encoded. For
            // example, a%2Fb reaches the service as a/b.
            var result = await service.SendAsync<KickPlayerPayload, WebServerMutationResult>(
                PipeOperation.KickPlayer, new KickPlayerPayload(id, Uri.UnescapeDataString(username)), cancellation);
            return Results.Ok(new { ok = true, result.Server });
        });
        app.MapPut("/api/web-control/servers/{id:guid}/restart-notice", async (
            Guid id, WebSetScheduledRestartNoticeRequest request, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            // The with expression replaces any ServerId in the body with the route id before the
            // request is sent.
            var result = await service.SendAsync<WebSetScheduledRestartNoticeRequest, WebServerMutationResult>(
                PipeOperation.SetServerAutomaticRestartNotice, request with { ServerId = id }, cancellation);
            return Results.Ok(new { ok = true, result.Server });
        });
        app.MapPut("/api/web-control/servers/{id:guid}/schedule-override", async (
            Guid id, ScheduleOverrideRequest request, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            var result = await service.SendAsync<ScheduleOverrideRequest, ScheduleOverrideResult>(PipeOperation.SetScheduleOverride, request, cancellation);
            // Only the time the override stays active until, in UTC, is returned from the
            // service's result.
            return Results.Ok(new { ok = true, activeUntilUtc = result.ActiveUntilUtc });
        });
        app.MapPut("/api/web-control/servers/{id:guid}/host-schedule", async (
            Guid id, HostScheduleRequest request, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            var result = await service.SendAsync<HostScheduleRequest, WebServerMutationResult>(
                PipeOperation.ApplyHostSchedulePreset, request, cancellation);
            return Results.Ok(new { ok = true, result.Server });
        });
        app.MapPost("/api/web-control/servers/{id:guid}/empty-sleep", async (
            Guid id, EmptySleepRequest request, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            var result = await service.SendAsync<EmptySleepRequest, EmptySleepResult>(
                PipeOperation.ConfigureServerEmptySleep, request, cancellation);
            // hostedServer is mapped through MapServerMutation when present and is null otherwise.
            // newServer is the result's SlotServer, passed through as returned.
            return Results.Ok(new { ok = true, hostedServer = result.HostedServer is null ? null : WebDashboardMapper.MapServerMutation(result.HostedServer).Server, newServer = result.SlotServer });
        });
        // Shared wrapper for the three routes below. It awaits the operation, returns its Server
        // under ok, and converts recoverable failures. Being static, it captures nothing, and each
        // route supplies its call through the delegate.
        static async Task<IResult> Mutation(Func<Task<WebServerMutationResult>> operation)
        {
            try { return Results.Ok(new { ok = true, server = (await operation()).Server }); }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception)) { return ServiceFailure(exception); }
        }
        // new(id) builds a ServerOperationRequest from the route id. This GET goes through the
        // same wrapper as the POSTs and returns the server that the service sends back.
        app.MapGet("/api/web-control/servers/{id:guid}/port-validator", (Guid id, PeldedexServiceClient service, CancellationToken cancellation) =>
            Mutation(() => service.SendAsync<ServerOperationRequest, WebServerMutationResult>(PipeOperation.GetServerPortValidatorSummary, new(id), cancellation)));
        app.MapPost("/api/web-control/servers/{id:guid}/port-validator/prepare", (Guid id, PeldedexServiceClient service, CancellationToken cancellation) =>
            Mutation(() => service.SendAsync<ServerOperationRequest, WebServerMutationResult>(PipeOperation.PrepareServerPortValidator, new(id), cancellation)));
        app.MapPost("/api/web-control/servers/{id:guid}/managed-download", (Guid id, PeldedexServiceClient service, CancellationToken cancellation) =>
            Mutation(() => service.SendAsync<ServerOperationRequest, WebServerMutationResult>(PipeOperation.ConfigureManagedDownload, new(id), cancellation)));
        app.MapPost("/api/web-control/servers/{id:guid}/game/{action}", async (
            Guid id, string action, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            // Only start, stop and restart map to pipe operations. Any other value, such as pause
            // or Start with a capital letter, leaves operation null, because the string match is
            // case-sensitive.
            var operation = action switch
            {
                "start" => PipeOperation.StartServer,
                "stop" => PipeOperation.StopServer,
                "restart" => PipeOperation.RestartServer,
                _ => (PipeOperation?)null
            };
            if (operation is null) return Results.NotFound(new { ok = false, error = L("Unknown server action.", "Acción del servidor desconocida.") });
            try {
                return Results.Ok(new { ok = true, server = (await service.SendAsync<ServerOperationRequest, WebServerMutationResult>(operation.Value, new(id), cancellation)).Server });
            } catch (Exception exception) when (IsRecoverableServiceProblem(exception)) { return ServiceFailure(exception); }
        });
        app.MapGet("/api/web-control/slots/{slotId:guid}/server", async (
            Guid slotId, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                // The slot GUID itself is the payload. server is mapped only when the result
                // carries one, and found is returned separately.
                var result = await service.SendAsync<Guid, HostedServerResult>(PipeOperation.GetSlotHostedServer, slotId, cancellation);
                return Results.Ok(new { ok = true, found = result.Found, server = result.Server is null ? null : WebDashboardMapper.MapServerMutation(result.Server).Server });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapPut("/api/web-control/servers/{id:guid}/name", async (
            Guid id, WebRenameServerRequest request, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                var result = await service.SendAsync<RenameServerPayload, WebServerMutationResult>(
                    PipeOperation.RenameServer, new RenameServerPayload(id, request.Name), cancellation);
                return Results.Ok(new { ok = true, server = result.Server });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapPost("/api/web-control/servers/{id:guid}/wake-up", async (
            Guid id, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                // The bare server GUID is the payload, and success carries no data.
                await service.SendAsync(PipeOperation.WakeServerUp, id, cancellation);
                return Results.Ok(new { ok = true });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapPost("/api/web-control/servers/{id:guid}/post-update-scripts", async (
            Guid id, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                // The service's candidate list is returned unchanged as candidates.
                var result = await service.SendAsync<PostUpdateScriptCandidate[]>(PipeOperation.CheckPostUpdateScripts, id, cancellation);
                return Results.Ok(new { ok = true, candidates = result });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapPost("/api/web-control/servers/{id:guid}/post-update-scripts/import", async (
            Guid id, WebPostUpdateScriptImportRequest request, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                // ToPayload receives the route id, so the import is tied to the server in the URL.
                await service.SendAsync<ImportPostUpdateScriptsPayload>(
                    PipeOperation.ImportPostUpdateScripts, request.ToPayload(id), cancellation);
                return Results.Ok(new { ok = true });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapPost("/api/web-control/servers/{id:guid}/post-update-scripts/delete", async (
            Guid id, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                await service.SendAsync<DeletePostUpdateScriptsPayload>(
                    PipeOperation.DeletePostUpdateScript, new DeletePostUpdateScriptsPayload(id), cancellation);
                return Results.Ok(new { ok = true });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapGet("/api/web-control/servers/{id:guid}/files/browse", async (
            Guid id, PeldedexServiceClient service, CancellationToken cancellation) =>
        {
            try
            {
                // The listing is copied field by field into anonymous objects, which fixes the
                // JSON shape here: a list of areas, each with its own entries.
                var listing = await service.SendAsync<ServerOperationRequest, ServerFileListing>(
                    PipeOperation.GetServerFiles, new ServerOperationRequest(id), cancellation);
                return Results.Ok(new
                {
                    ok = true,
                    id = listing.Id,
                    areas = listing.Areas.Select(area => new
                    {
                        id = area.Id,
                        root = area.Root,
                        path = area.Path,
                        readOnly = area.ReadOnly,
                        entries = area.Entries.Select(entry => new
                        {
                            folder = entry.Folder,
                            name = entry.Name,
                            path = entry.Path,
                            readOnly = entry.ReadOnly,
                            size = entry.Size,
                            modified = entry.Modified,
                            kind = entry.Kind
                        })
                    })
                });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapGet("/api/web-control/files/media", async (
            string id,
            bool? raw,
            PeldedexServiceClient service,
            CancellationToken cancellation) =>
        {
            try
            {
                // id here is a string from the query, not a route GUID. raw is true only for
                // raw=true. The content arrives as base64 and is decoded into bytes, served with
                // the service's MIME type or application/octet-stream when none is given.
                var media = await service.SendAsync<ServerFileContentResult>(
                    PipeOperation.ReadServerFileContent,
                    new WorldFileContentRequest(id, RawMedia: raw == true),
                    cancellation);
                return Results.File(Convert.FromBase64String(media.Content), media.MimeType ?? "application/octet-stream");
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        // Shared by the three area media routes. Each route fixes the QuickFileArea, and this
        // sends ReadServerAreaFile for it and decodes the base64 content as files/media does.
        static async Task<IResult> MediaByArea(
            Guid id,
            QuickFileArea area,
            bool? raw,
            PeldedexServiceClient service,
            CancellationToken cancellation)
        {
            try
            {
                var media = await service.SendAsync<ServerFileContentResult>(
                    PipeOperation.ReadServerAreaFile,
                    new WebServerFileAreaRequest(id, area, "", RawMedia: raw == true),
                    cancellation);
                return Results.File(Convert.FromBase64String(media.Content), media.MimeType ?? "application/octet-stream");
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        }

        // The route segments game, saves and logs map to DedicatedServer, WorldSaves and Logs,
        // here and in the content and audio routes below.
        app.MapGet("/api/web-control/servers/{id:guid}/areas/game/media", (
            Guid id,
            bool? raw,
            PeldedexServiceClient service,
            CancellationToken cancellation) => MediaByArea(id, QuickFileArea.DedicatedServer, raw, service, cancellation));
        app.MapGet("/api/web-control/servers/{id:guid}/areas/saves/media", (
            Guid id,
            bool? raw,
            PeldedexServiceClient service,
            CancellationToken cancellation) => MediaByArea(id, QuickFileArea.WorldSaves, raw, service, cancellation));
        app.MapGet("/api/web-control/servers/{id:guid}/areas/logs/media", (
            Guid id,
            bool? raw,
            PeldedexServiceClient service,
            CancellationToken cancellation) => MediaByArea(id, QuickFileArea.Logs, raw, service, cancellation));
        app.MapGet("/api/web-control/servers/{id:guid}/files/content", async (
            Guid id,
            string? path,
            PeldedexServiceClient service,
            CancellationToken cancellation) =>
        {
            try
            {
                // path is an optional query value passed through as is.
                var result = await service.SendAsync<ServerFileContentResult>(
                    PipeOperation.ReadServerFileContent, new WorldFileContentRequest(id, path), cancellation);
                return Results.Ok(new
                {
                    ok = true,
                    path = result.Path,
                    readOnly = result.ReadOnly,
                    sizeBytes = result.SizeBytes,
                    previewBytes = result.PreviewBytes,
                    isTruncated = result.IsTruncated,
                    content = result.Content,
                    contentEncoding = result.ContentEncoding,
                    mimeType = result.MimeType,
                    savedBackup = result.SavedBackup is { } b ? new { modified = b.Modified, size = b.Size } : null,
                    loadedAt = result.LoadedAt,
                    lastModified = result.LastModified,
                    modifiedBy = result.ModifiedBy.ToArray()
                });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });

        // Has no try of its own; each area route below wraps the call in the recoverable-failure
        // catch. Its response fields match files/content.
        static async Task<IResult> AreaFileContent(
            Guid id,
            QuickFileArea area,
            string? path,
            PeldedexServiceClient service,
            CancellationToken cancellation)
        {
            var result = await service.SendAsync<ServerFileContentResult>(
                PipeOperation.ReadServerAreaFile, new WebServerFileAreaRequest(id, area, path), cancellation);
            return Results.Ok(new
            {
                ok = true,
                path = result.Path,
                readOnly = result.ReadOnly,
                sizeBytes = result.SizeBytes,
                previewBytes = result.PreviewBytes,
                isTruncated = result.IsTruncated,
                content = result.Content,
                contentEncoding = result.ContentEncoding,
                mimeType = result.MimeType,
                savedBackup = result.SavedBackup is { } b ? new { modified = b.Modified, size = b.Size } : null,
                loadedAt = result.LoadedAt,
                lastModified = result.LastModified,
                modifiedBy = result.ModifiedBy.ToArray()
            });
        }

        app.MapGet("/api/web-control/servers/{id:guid}/areas/game/content", async (
            Guid id,
            string? path,
            PeldedexServiceClient service,
            CancellationToken cancellation) =>
        {
            try { return await AreaFileContent(id, QuickFileArea.DedicatedServer, path, service, cancellation); }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            { return ServiceFailure(exception); }
        });

        app.MapGet("/api/web-control/servers/{id:guid}/areas/saves/content", async (
            Guid id,
            string? path,
            PeldedexServiceClient service,
            CancellationToken cancellation) =>
        {
            try { return await AreaFileContent(id, QuickFileArea.WorldSaves, path, service, cancellation); }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            { return ServiceFailure(exception); }
        });

        app.MapGet("/api/web-control/servers/{id:guid}/areas/logs/content", async (
            Guid id,
            string? path,
            PeldedexServiceClient service,
            CancellationToken cancellation) =>
        {
            try { return await AreaFileContent(id, QuickFileArea.Logs, path, service, cancellation); }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            { return ServiceFailure(exception); }
        });

        app.MapGet("/api/web-control/servers/{id:guid}/files/content/backups", async (
            Guid id,
            string? path,
            PeldedexServiceClient service,
            CancellationToken cancellation) =>
        {
            try
            {
                var backups = await service.SendAsync<WorldFileSavedBackup[]>(
                    PipeOperation.ListWorldFileSavedBackups, new WorldFileContentRequest(id, path), cancellation);
                return Results.Ok(new
                {
                    ok = true,
                    backups = backups.Select(backup => new
                    {
                        path = backup.Path,
                        modified = backup.Modified,
                        size = backup.Size,
                        location = backup.Location
                    })
                });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });

        // The {area} segment is converted by ParseArea inside the try, so an exception ParseArea
        // throws is handled by the same catch when IsRecoverableServiceProblem accepts it.
        app.MapGet("/api/web-control/servers/{id:guid}/areas/{area}/files/content/backups", async (
            Guid id,
            string area,
            string? path,
            PeldedexServiceClient service,
            CancellationToken cancellation) =>
        {
            try
            {
                var backups = await service.SendAsync<WorldFileSavedBackup[]>(
                    PipeOperation.ListServerAreaFileBackups,
                    new WebServerFileAreaRequest(id, ParseArea(area), path), cancellation);
                return Results.Ok(new
                {
                    ok = true,
                    backups = backups.Select(backup => new
                    {
                        path = backup.Path,
                        modified = backup.Modified,
                        size = backup.Size,
                        location = backup.Location
                    })
                });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapPut("/api/web-control/servers/{id:guid}/files/content", async (
            Guid id,
            SaveWebWorldFileContentRequest request,
            PeldedexServiceClient service,
            CancellationToken cancellation) =>
        {
            try
            {
                // LastModified from the body is sent along with path and content. The string the
                // service returns is not used; the response only confirms the save.
                await service.SendAsync<SaveWorldFileContentRequest, string>(
                    PipeOperation.SaveWorldFileContent,
                    new SaveWorldFileContentRequest(id, request.Path, request.Content, request.LastModified), cancellation);
                return Results.Ok(new { ok = true, saved = true });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapPut("/api/web-control/servers/{id:guid}/areas/{area}/files/content", async (
            Guid id,
            string area,
            SaveWebWorldFileContentRequest request,
            PeldedexServiceClient service,
            CancellationToken cancellation) =>
        {
            try
            {
                await service.SendAsync<SaveServerAreaFileRequest, string>(
                    PipeOperation.SaveServerAreaFile,
                    new SaveServerAreaFileRequest(id, ParseArea(area), request.Path, request.Content, request.LastModified), cancellation);
                return Results.Ok(new { ok = true, saved = true });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        // Area falls back to managed_server_file when the body gives none. The relative path the
        // service returns is sent back to the browser.
        async Task<IResult> SaveServerFileAs(
            Guid id,
            SaveWebWorldFileAsRequest request,
            PeldedexServiceClient service,
            CancellationToken cancellation)
        {
            try
            {
                string relativePath = await service.SendAsync<WorldFileSaveAsRequest, string>(
                    PipeOperation.SaveWebServerFileAs,
                    new WorldFileSaveAsRequest(id, request.Path, request.Content, request.DestinationPath, request.Area ?? "managed_server_file"), cancellation);
                return Results.Ok(new { ok = true, saved = true, relativePath });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        }
        app.MapPost("/api/web-control/servers/{id:guid}/files/content/save-as", (
            Guid id,
            SaveWebWorldFileAsRequest request,
            PeldedexServiceClient service,
            CancellationToken cancellation)
            => SaveServerFileAs(id, request, service, cancellation));
        // The with expression makes the route's area segment replace any Area in the body. It is
        // passed as the raw string, not through ParseArea.
        app.MapPost("/api/web-control/servers/{id:guid}/areas/{area}/files/content/save-as", (
            Guid id,
            string area,
            SaveWebWorldFileAsRequest request,
            PeldedexServiceClient service,
            CancellationToken cancellation)
            => SaveServerFileAs(id, request with { Area = area }, service, cancellation));

        app.MapGet("/api/web-control/servers/{id:guid}/files/ogg/audio", async (
            Guid id,
            string path,
            PeldedexServiceClient service,
            CancellationToken cancellation) =>
        {
            try
            {
                // The decoded audio details and data are copied into the response as the service
                // returns them.
                var audio = await service.SendAsync<ServerFilePcmAudioResult>(
                    PipeOperation.ReadServerOggAudio, new WebServerOggAudioRequest(id, path), cancellation);
                return Results.Ok(new
                {
                    ok = true,
                    format = audio.Format,
                    channels = audio.Channels,
                    sampleRate = audio.SampleRate,
                    data = audio.Data,
                    durationSeconds = audio.DurationSeconds,
                    sizeBytes = audio.SizeBytes,
                    mimeType = audio.MimeType
                });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });

        // Has no try of its own; each area route wraps it. It reads the Ogg audio within the given
        // area with ReadServerAreaOggAudio.
        static async Task<IResult> OggAudioByArea(
            Guid id,
            QuickFileArea area,
            string path,
            PeldedexServiceClient service,
            CancellationToken cancellation)
        {
            var audio = await service.SendAsync<ServerFilePcmAudioResult>(
                PipeOperation.ReadServerAreaOggAudio, new WebServerFileAreaRequest(id, area, path), cancellation);
            return Results.Ok(new
            {
                ok = true,
                format = audio.Format,
                channels = audio.Channels,
                sampleRate = audio.SampleRate,
                data = audio.Data,
                durationSeconds = audio.DurationSeconds,
                sizeBytes = audio.SizeBytes,
                mimeType = audio.MimeType
            });
        }

        app.MapGet("/api/web-control/servers/{id:guid}/areas/game/files/ogg/audio", async (
            Guid id,
            string path,
            PeldedexServiceClient service,
            CancellationToken cancellation) =>
        {
            try { return await OggAudioByArea(id, QuickFileArea.DedicatedServer, path, service, cancellation); }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            { return ServiceFailure(exception); }
        });

        app.MapGet("/api/web-control/servers/{id:guid}/areas/saves/files/ogg/audio", async (
            Guid id,
            string path,
            PeldedexServiceClient service,
            CancellationToken cancellation) =>
        {
            try { return await OggAudioByArea(id, QuickFileArea.WorldSaves, path, service, cancellation); }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            { return ServiceFailure(exception); }
        });

        app.MapGet("/api/web-control/servers/{id:guid}/areas/logs/files/ogg/audio", async (
            Guid id,
            string path,
            PeldedexServiceClient service,
            CancellationToken cancellation) =>
        {
            try { return await OggAudioByArea(id, QuickFileArea.Logs, path, service, cancellation); }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            { return ServiceFailure(exception); }
        });
        // The body is optional. Without one, a null path is sent to the service.
        app.MapDelete("/api/web-control/servers/{id:guid}/files/content", async (
            Guid id,
            DeleteWebWorldFileRequest? request,
            PeldedexServiceClient service,
            CancellationToken cancellation) =>
        {
            try
            {
                await service.SendAsync<WorldFileDeleteRequest, WorldFileMutationResult>(
                    PipeOperation.DeleteWorldFile, new WorldFileDeleteRequest(id, request?.Path), cancellation);
                return Results.Ok(new { ok = true });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapDelete("/api/web-control/servers/{id:guid}/files", async (
            Guid id,
            HttpRequest request,
            PeldedexServiceClient service,
            CancellationToken cancellation) =>
        {
            try
            {
                using var document = await JsonDocument.ParseAsync(request.Body, cancellationToken: cancellation);
                // Folder mode is chosen only when a folder property exists and is an array;
                // anything else uses items.
                bool folder = document.RootElement.TryGetProperty("folder", out var foldersValue) && foldersValue.ValueKind == JsonValueKind.Array;
                // Names come from folder in folder mode and from items otherwise. Null and empty
                // entries are dropped, so ["a","",null] becomes ["a"]. An empty array still gives
                // an empty list, which is sent without a 400.
                var items = document.RootElement.TryGetProperty(folder ? "folder" : "items", out var value) && value.ValueKind == JsonValueKind.Array
                    ? value.EnumerateArray().Select(item => item.GetString() ?? "").Where(item => item.Length > 0).ToArray()
                    : null;
                if (items is null) return Results.BadRequest(new { ok = false, error = folder ? L("Folder name is required.", "Se requiere el nombre de la carpeta.") : L("Selection is required.", "Se requiere una selección.") });
                await service.SendAsync<WorldFileBulkDeleteRequest, int>(PipeOperation.DeleteWorldFiles,
                    new WorldFileBulkDeleteRequest(id, items, folder ? QuickFileArea.AppFiles : QuickFileArea.DedicatedServer, folder), cancellation);
                return Results.Ok(new { ok = true });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapPost("/api/web-control/servers/{id:guid}/files/export", async (
            Guid id,
            HttpRequest request,
            PeldedexServiceClient service,
            CancellationToken cancellation) =>
        {
            try
            {
                using var document = await JsonDocument.ParseAsync(request.Body, cancellationToken: cancellation);
                if (!document.RootElement.TryGetProperty("destination", out var destinationValue))
                    return Results.BadRequest(new { ok = false, error = L("Destination is required.", "Se requiere el destino.") });
                // The export area comes from a string area property through ParseArea and defaults
                // to DedicatedServer.
                QuickFileArea exportArea = document.RootElement.TryGetProperty("area", out var areaValue) &&
                    areaValue.ValueKind == JsonValueKind.String
                        ? ParseArea(areaValue.GetString())
                        : QuickFileArea.DedicatedServer;
                // With an items array, the listed items are exported to the destination in
                // exportArea. Without one, ExportWorldFile is sent and area is not used. A
                // destination given as JSON null becomes an empty string.
                if (document.RootElement.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                    await service.SendAsync<ExportWebWorldItemsRequest, int>(
                        PipeOperation.ExportWorldFiles,
                        new ExportWebWorldItemsRequest(id, items.EnumerateArray().Select(item => item.GetString() ?? "").Where(item => item.Length > 0).ToArray(), destinationValue.GetString() ?? "", exportArea), cancellation);
                else
                    await service.SendAsync<WorldFileExportRequest>(
                        PipeOperation.ExportWorldFile, new WorldFileExportRequest(id, destinationValue.GetString() ?? ""), cancellation);
                return Results.Ok(new { ok = true });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapGet("/api/web-control/servers/{id:guid}/files/enhanced", async (
            Guid id,
            PeldedexServiceClient service,
            CancellationToken cancellation) =>
        {
            try
            {
                var enabled = await service.SendAsync<bool>(PipeOperation.GetWorldFilesEnhancedAccess, id, cancellation);
                // Returns the server's current enhanced world-file access flag as enabled.
                return Results.Ok(new { ok = true, enabled });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapPut("/api/web-control/servers/{id:guid}/files/enhanced", async (
            Guid id,
            WebEnhancedWorldFileAccessRequest request,
            PeldedexServiceClient service,
            CancellationToken cancellation) =>
        {
            try
            {
                // ConfirmedRisk is sent along with Enhanced in the request.
                await service.SendAsync(PipeOperation.SetWorldFilesEnhancedAccess,
                    new WorldFileEnhancedAccessRequest(id, request.Enhanced, request.ConfirmedRisk), cancellation);
                return Results.Ok(new { ok = true });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapPost("/api/web-control/servers/{id:guid}/backup", async (
            Guid id,
            PeldedexServiceClient service,
            CancellationToken cancellation) =>
        {
            string? path = null;
            try
            {
                // A null path means there is nothing to back up yet and gives 400. Otherwise the
                // archive is opened and returned as a download named after the file.
                path = await service.SendAsync<ServerOperationRequest, string?>(PipeOperation.BackupWorld, new ServerOperationRequest(id), cancellation);
                return path is null
                    ? Results.BadRequest(new { ok = false, error = L("There is nothing to back up yet.", "Todavía no hay nada para respaldar.") })
                    : Results.File(File.OpenRead(path), "application/octet-stream", Path.GetFileName(path));
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
            finally
            {
                // finally runs when the handler returns its result, after File.OpenRead has opened
                // the archive. It hands the path and the runtime folder to DeleteTemporaryArchive.
                if (path is not null) WebBackupArchiveDownload.DeleteTemporaryArchive(path, WebBrowserPaths.Runtime);
            }
        });
        app.MapPost("/api/web-control/servers/{id:guid}/backup-independent", async (
            Guid id,
            PeldedexServiceClient service,
            CancellationToken cancellation) =>
        {
            try
            {
                // Uses the same start, finish and handoff pattern as the independent restore
                // route: the request waits until the export has finished, and a finish failure is
                // rethrown into the catch.
                using var operation = await service.StartOperationAsync<ExportIndependentPackedSnapshotPayload, IndependentPackedTransferResult>(
                    PipeOperation.ExportIndependentPackedSnapshot, new(id), cancellation);
                var handoff = TaskCompletionSource.CreateRunOnContinuationsAsynchronously();
                _ = Task.Run(async () =>
                {
                    try { await service.FinishOperationAsync(operation!, cancellation); handoff.TrySetResult(); }
                    catch (Exception exception) { handoff.TrySetException(exception); }
                }, cancellation);
                await handoff.Task;
                return Results.Ok(new { ok = true, status = "completed" });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        app.MapDelete("/api/web-control/servers/{id:guid}", async (
            Guid id,
            PeldedexServiceClient service,
            CancellationToken cancellation) =>
        {
            try
            {
                // The whole server is deleted by id through the service. Success carries no data.
                await service.SendAsync<DeleteServerRequest>(PipeOperation.DeleteServer, new DeleteServerRequest(id), cancellation);
                return Results.Ok(new { ok = true });
            }
            catch (Exception exception) when (IsRecoverableServiceProblem(exception))
            {
                return ServiceFailure(exception);
            }
        });
        // Blocks until the host shuts down; no code after this line runs while the server is up.
        app.Run();
    }
}
