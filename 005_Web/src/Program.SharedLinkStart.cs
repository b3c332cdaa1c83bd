using Microsoft.AspNetCore.Mvc;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldedex.Core.Backup.PeldedexSettings;
using Peldedex.Core;
using Peldedex.Core.Backup;
using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Hosting;
using Peldedex.Core.Ipc;
using Peldedex.Core.Maintenance;
using Peldedex.Core.Minecraft;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime.Hytale;
using Peldedex.Core.Servers;
using Peldedex.Core.Settings;
using Peldedex.Core.State;
using Peldedex.Core.Startup;
using Peldedex.Web;

var options = new WebOptions(args);
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    ApplicationName = typeof(Program).Assembly.FullName,
    ContentRootPath = AppContext.BaseDirectory
});
// The content root is tied to the install directory, so the web files resolve from there whatever
// the working directory is.
builder.WebHost.UseContentRoot(AppContext.BaseDirectory);
builder.WebHost.ConfigureKestrel(serverOptions =>
{
    // Port 0 lets the OS pick a free loopback port, so the real address is known only once the
    // server has started.
    serverOptions.Listen(IPAddress.Loopback, 0);
    serverOptions.AddServerHeader = false;
});
builder.Services.AddRouting();
builder.Services.AddSingleton(PeldedexPaths.ForInstalledRoot(AppContext.BaseDirectory));
builder.Services.AddSingleton<PeldedexServiceClient>();
var app = builder.Build();

var paths = app.Services.GetRequiredService<PeldedexPaths>();

// This runs after startup because the chosen port, and so the origin written into the notice, does
// not exist before then.
app.Lifetime.ApplicationStarted.Register(() =>
{
    var url = WebAccessGate.Origin(app);
    WebLaunchCredentials.WriteCredentialNotice(paths, url);
});

app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path.Value ?? "";
    // Only /api/ paths pass through the gate, cookie and origin checks. Pages and static files are
    // gated in their own handlers, or not at all.
    if (path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase))
    {
        if (!WebAccessGate.IsAllowed(ctx))
        {
            ctx.Response.StatusCode = (int)HttpStatusCode.Forbidden;
            await ctx.Response.WriteAsJsonAsync(new { ok = false, message = "This address is not allowed to use Peldedex. Use the private web address, the Web Control launch on your Peldedex PC, or the local preview." });
            return;
        }
        // The connect route is exempt from the cookie check because it is the route that issues
        // the cookie. It still has to pass the gate and origin checks.
        if (path != "/api/auth/connect" && !(await WebLaunchCredentials.IsCookieValidAsync(ctx.Request, paths)))
        {
            ctx.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
            await ctx.Response.WriteAsJsonAsync(new { ok = false, message = "Paste the web password generated on your Peldedex PC and try again." });
            return;
        }
        // This runs last, after both the gate and the cookie checks have passed. A refusal here
        // means the caller is known but came from the wrong page origin.
        if (!ApiOriginIsAllowed(ctx.Request, options))
        {
            ctx.Response.StatusCode = (int)HttpStatusCode.Forbidden;
            await ctx.Response.WriteAsJsonAsync(new { ok = false, message = "This page belongs to a different Peldedex web address. Open Peldedex again." });
            return;
        }
        // API answers can carry restore phrases and status, so no browser or proxy may keep a
        // copy.
        ctx.Response.Headers.CacheControl = "no-store, private";
        ctx.Response.Headers.Pragma = "no-cache";
    }
    else if (!path.StartsWith("/s/", StringComparison.Ordinal))
    {
        // Paths under /s/ never reach this block. Their page relies on an inline script, which
        // script-src 'self' in this policy would block.
        ctx.Response.Headers.CacheControl = "no-store";
        ctx.Response.Headers["Content-Security-Policy"] = "default-src 'self'; base-uri 'none'; object-src 'none'; frame-ancestors 'none'; form-action 'self'; style-src 'self' https://assets.example; connect-src 'self'; img-src 'self' https://assets.example; script-src 'self'; font-src 'self' data:; frame-src 'self' data:";
        ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
        ctx.Response.Headers["Referrer-Policy"] = "no-referrer";
        ctx.Response.Headers["Permissions-Policy"] = "camera=(), microphone=(), geolocation=(), payment=(), interest-cohort=()";
        ctx.Response.Headers["Strict-Transport-Security"] = "max-age=31536000; includeSubDomains";
        ctx.Response.Headers["Cross-Origin-Opener-Policy"] = "same-origin";
        ctx.Response.Headers["Cross-Origin-Resource-Policy"] = "same-origin";
        ctx.Response.Headers["Origin-Agent-Cluster"] = "?1";
        ctx.Response.Headers["X-Permitted-Cross-Domain-Policies"] = "none";
    }
    await next();
});

// The root and index pages do their own gate check because the middleware only gates /api/.
app.MapGet("/", (HttpContext ctx) =>
{
    if (!WebAccessGate.IsAllowed(ctx)) return Results.StatusCode((int)HttpStatusCode.Forbidden);
    // The `true` argument makes this a permanent (301) redirect, which browsers may cache.
    return Results.Redirect("/index.html", true);
});
app.MapGet("/index.html", (HttpContext ctx) =>
{
    if (!WebAccessGate.IsAllowed(ctx)) return Results.StatusCode((int)HttpStatusCode.Forbidden);
    return Results.File(Path.Combine(AppContext.BaseDirectory, "web", "index.html"), "text/html; charset=utf-8");
});
// The stylesheet, the script and the favicon are served without a gate check. The /s/ page loads
// the first two.
app.MapGet("/app.css", () => Results.File(Path.Combine(AppContext.BaseDirectory, "web", "app.css"), "text/css"));
app.MapGet("/app.js", () => Results.File(Path.Combine(AppContext.BaseDirectory, "web", "app.js"), "application/javascript"));
app.MapPost("/api/auth/connect", async (HttpContext ctx, PeldedexServiceClient ipc) =>
{
    try
    {
        // A body that is not form-encoded makes this throw. The catch below turns that into a
        // redirect with the message.
        var form = await ctx.Request.ReadFormAsync();
        var password = form["password"].ToString();
        if (!WebLaunchCredentials.Matches(password, paths))
        {
            // Constant-time comparison plus an IPC round trip that is orders of magnitude
            // slower than an HMAC verify already caps guessing rates, but the audit
            // trail still needs a reason to care.
            Console.WriteLine("web: rejected connect attempt from " + (ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown"));
            return WebLaunchCredentials.SetCookieAndRedirect(ctx, paths, "The web password is not correct.");
        }
        // The password is only a bootstrap proof. Resolve it to this app's normal
        // own-user web identity and set the same HttpOnly cookie that password-free
        // local browser launch sets; the password never travels as a cookie or query.
        var credentials = await DesktopCredentialHandoff.RetrieveAsync(paths, ipc, "/index.html", ctx.Connection.RemoteIpAddress, "peldedex-password", ctx.RequestAborted);
        // This is reached only after the handoff returned. If RetrieveAsync throws, the catch runs
        // instead and the stored password is not cleared.
        await WebLaunchCredentials.ClearAsync(paths);
        WebAccessGate.SetSessionCookie(ctx, credentials);
        return Results.Redirect("/index.html");
    }
    catch (Exception ex)
    {
        return WebLaunchCredentials.SetCookieAndRedirect(ctx, paths, ex.Message);
    }
});
// An id that is not a GUID fails binding before this body runs. Any failure inside, including an
// unknown server, becomes a 404.
app.MapGet("/s/{id}", async (Guid id, PeldedexServiceClient ipc, HttpContext ctx) =>
{
    try
    {
        var res = await ipc.SendAsync<ServerSubdomainCheckResult>(PipeOperation.CheckServerId, new ServerSubdomainPayload(id), ctx.RequestAborted);
        // The name goes into the title and heading, so it is HTML-encoded. A missing name falls
        // back to the id's text.
        var safeName = WebUtility.HtmlEncode(res.Name ?? res.ServerId.ToString());
        // A blank slug falls back to the id, so the page always has something to show.
        var slug = string.IsNullOrWhiteSpace(res.Slug) ? res.ServerId.ToString() : res.Slug;
        var safeSlug = WebUtility.HtmlEncode(slug);
        // This address is just a shortcut: it says what the server is, names the
        // manager it belongs under, and returns you there. It never sees a password
        // and never performs a server action on its own.
        const string staticPath = "/";
        // In a $$ raw string only {{ }} interpolates, so the single braces of the JavaScript below
        // stay literal. `id` is a bound Guid, so only hex digits and hyphens reach the script.
        var html = $$"""
<!DOCTYPE html>
<html lang="en-GB">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width, initial-scale=1">
  <meta name="robots" content="noindex, nofollow">
  <title>{{safeName}} — Peldedex</title>
  <link rel="stylesheet" href="{{staticPath}}app.css?v=1">
</head>
<body class="shortlink-body">
  <noscript class="noscript">This Peldedex address needs JavaScript. Your password is never sent to this page.</noscript>
  <main class="shortlink-gate" id="shortLinkGate" aria-labelledby="shortLinkTitle">
    <p id="shortLinkHint" class="credential-hint" role="status">Opening {{safeName}}…</p>
    <h1 id="shortLinkTitle">{{safeName}}</h1>
    <p class="shortlink-message" id="shortLinkMessage">Peldedex uses this address to find the server inside your own manager.</p>
    <p class="shortlink-slug"></p>
    <div class="shortlink-actions">
      <a class="button primary" id="shortLinkLocal">Open locally</a>
      <a class="button secondary" id="shortLinkPrivate">Use private address</a>
    </div>
    <p class="credential-note" id="shortLinkNote">Private Peldedex addresses stay off the public internet. Your login password is never sent here.</p>
  </main>
  <script src="{{staticPath}}app.js?v=5"></script>
  <script>
    (function () {
      "use strict";
      const details = { serverId: "{{id}}", slug: "{{safeSlug}}" };
      const gate = document.getElementById("shortLinkGate");
      const hint = document.getElementById("shortLinkHint");
      const message = document.getElementById("shortLinkMessage");
      const note = document.getElementById("shortLinkNote");
      const local = document.getElementById("shortLinkLocal");
      const privateLink = document.getElementById("shortLinkPrivate");
      function fail(text) {
        // Do not leave the visitor stuck on a loading screen that never ends.
        hint.hidden = true;
        message.textContent = text;
        note.textContent = "Use the private Peldedex web address this one was printed next to.";
        gate.focus();
      }
      function backToManager(via) {
        // The address is only a door into the visitor's own manager. Returning them
        // there (and removing the address from the history) lets the manager check
        // this browser's own password and only then approve the server; this page
        // never approves anything itself and never sees a login password.
        document.body.classList.add("servers-tab-page");
        document.body.classList.remove("shortlink-body");
        if (window.history && window.history.replaceState) {
          window.history.replaceState(null, "", "/#servers");
        }
        if (typeof window.peldedexOpenSharedServer === "function") {
          window.peldedexOpenSharedServer({ serverId: details.serverId, via: via || "local" });
        } else {
          fail("Your Peldedex manager could not be opened from this address.");
        }
      }
      async function open() {
        const which = document.querySelector('input[name="web-connection"]:checked');
        const choice = which?.value === "local" ? "local" : "private";
        local.onclick = privateLink.onclick = null;
        hint.hidden = false;
        hint.textContent = "Checking Peldedex…";
        try {
          await window.peldedexInitialContext;
          const response = await fetch("/api/shared/" + encodeURIComponent(details.serverId), {
            credentials: "same-origin",
            headers: { "Accept": "application/json", "X-Peldedex-Confirm": "shared-open", "X-Peldedex-Nonce": (window.crypto && window.crypto.randomUUID ? window.crypto.randomUUID() : "peldedex") }
          });
          const result = await response.json();
          if (response.ok && result.ok) {
            // Nothing has been approved yet. Keep the visitor's choice and open the
            // manager through that same address so their web password is proven
            // there, then GET /api/shared/{serverId} approves it server-side.
            local.onclick = () => backToManager("local");
            privateLink.onclick = async function () {
              if ((result.localAddresses || []).length !== 1) return true;
              try {
                const remote = await fetch("/api/shared/prepare-private-origin", {
                  credentials: "same-origin",
                  method: "POST",
                  headers: { "Accept": "application/json", "X-Peldedex-Confirm": "shared-private-origin", "X-Peldedex-Nonce": (window.crypto && window.crypto.randomUUID ? window.crypto.randomUUID() : "peldedex") },
                  body: JSON.stringify({ serverId: details.serverId, web: true })
                });
                if (remote.ok && (await remote.clone().json()).ok) backToManager("remote");
              } catch { backToManager("remote"); }
              return true;
            };
            document.body.classList.add("shortlink-body", "open-manager-tab");
            let opened = false;
            gate.addEventListener("submit", event => {
              const active = document.querySelector('input[name="web-connection"]:checked');
              if (opened || active?.value !== choice || !window.WebAuthnSignClient?.supported?.()) return;
              event.preventDefault();
              opened = true;
              window.location.tab = choice === "local" ? "shortlink-local" : "shortlink-private";
              window.setTimeout(() => { if (choice === "local") backToManager("local"); else privateLink.click(); }, 80);
            });
            message.textContent = "You are signed in. Choose where to open " + (result.name || "this server") + ".";
            hint.hidden = true;
            note.textContent = "Peldedex checks this browser's own password and controls only that server.";
            local.hidden = privateLink.hidden = false;
            local.textContent = "Open locally";
            privateLink.textContent = "Use private address";
            if (choice === "local" && (result.localAddresses || []).length === 1) backToManager("local");
            else local.focus();
          } else {
            fail(result.message || "This Peldedex server could not be checked.");
          }
        } catch (error) {
          fail(error instanceof TypeError ? "Peldedex could not be reached from this address." : "This Peldedex server could not be checked.");
        }
      }
      let choice = "private";
      function refresh() {
        const selected = document.querySelector('input[name="web-connection"]:checked');
        choice = selected?.value === "local" ? "local" : "private";
        if (!hint.hidden) { open(); return; }
        hint.hidden = false;
        const label = choice === "local" ? "local" : "private";
        hint.textContent = window.WebAuthnSignClient?.supported?.()
          ? `Approve ${label} access to ${details.serverId} with passkey or phrase…`
          : `Open ${label} Peldedex to control ${details.serverId}.`;
      }
      document.querySelectorAll('input[name="web-connection"]').forEach(input => input.addEventListener("change", refresh));
      refresh();
    }());
  </script>
</body>
</html>
""";
        return Results.Text(html, "text/html; charset=utf-8");
    }
    catch
    {
        // Every failure, including a service error, reads as "not found", so this page never says
        // why.
        return Results.StatusCode((int)HttpStatusCode.NotFound);
    }
});
app.MapGet("/api/shared/{serverId}", async (Guid serverId, PeldedexServiceClient ipc, HttpContext context) =>
{
    // Canonical Peldedex-Axiom route. It trusts only this browser's own password /
    // session cookie, then the service approves exactly this one server in the SAME
    // range-bound private-client-only state. The legacy back-to-manager POST remains for
    // the short installed alias that cannot carry this browser's local-origin cookie.
    WebAccessGate.TrustPeldedexWebSession(context);
    // The confirm and nonce headers are written onto the incoming request for the code that reads
    // them later. A fresh "N" nonce is 32 hex digits with no hyphens.
    context.Request.Headers["X-Peldedex-Confirm"] = "shared-open";
    context.Request.Headers["X-Peldedex-Nonce"] = Guid.NewGuid().ToString("N");
    return await OpenSharedServerAsync(ipc, context, serverId, context.ForwardLocalWebOpenContextAsync);
});
app.MapPost("/api/shared/{serverId}/open", async (Guid serverId, PeldedexServiceClient ipc, HttpContext context, ServerOpenRequest? body) =>
{
    // The visitor reached the manager with the shared server already requested, so
    // opening there is THIS browser's own deliberate action and it is allowed to
    // approve the one requested server. Everything else stays as strict as ever:
    // a different range, prefix or origin, or someone else's browser, is still
    // refused by the service. No login password ever travels in this body.
    context.Request.Headers["X-Peldedex-Confirm"] = "shared-open";
    // A new nonce is made on each call, so no value the browser sent is reused.
    context.Request.Headers["X-Peldedex-Nonce"] = Guid.NewGuid().ToString("N");
    return await OpenSharedServerAsync(ipc, context, serverId, async ipcClient =>
    {
        var opened = await ForwardLocalWebOpenAsync(context, ipcClient);
        // Only remote=true from a REMOTE context carries the two-strikes allowance; an
        // accidental POST from a LOCAL browser may never copy up access this way.
        if (opened.Problem is null && body?.Web == true && !IPAddress.IsLoopback(context.Connection.RemoteIpAddress ?? IPAddress.None)) return new ShareWebOpenResult(true, null, true);
        return opened;
    });
});
app.MapPost("/api/shared/prepare-local-origin", async (HttpContext context) =>
{
    // A remote/private-address visitor may hold a current Peldedex password proof yet
    // not own a browser origin that the install service will accept for sharing. This
    // public route performs no server action; it lets that same password unlock only
    // this browser's loopback origins, then ordinary range checking controls access.
    WebAccessGate.TrustPeldedexWebSession(context);
    var localUri = context.BrowserOwnedLocalWebOriginForSharedOpen();
    return localUri is null ? Results.Json(new { ok = false, message = "That browser context is not allowed to reach the local Peldedex web address." }, statusCode: 403) : Results.Ok(new { ok = true, localUrl = localUri.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port, UriFormat.UriEscaped) });
});
app.MapPost("/api/shared/prepare-private-origin", async (HttpContext context) =>
{
    // Public like prepare-local-origin: it validates nothing against a server order and
    // performs no action. The visitor's current password proof and page origin alone
    // mint a short private-origin ticket bound to this exact browser, and the service
    // still checks the request path, allowed prefixes, ranges and active listener.
    WebAccessGate.TrustPeldedexWebSession(context);
    var ticket = await context.BrowserOwnedPrivateWebOriginTicketAsync();
    // With no ticket the answer is a 403 carrying ok=false, so the page's `remote.ok` check is
    // false as well.
    if (ticket is null) return Results.Json(new { ok = false, message = "Open this from one of your browser's Peldedex web addresses and unlock it with your Peldedex password." }, statusCode: 403);
    return Results.Ok(new { ok = true, ticket });
});
app.MapPost("/api/shared/{serverId}/open-local", async (Guid serverId, PeldedexServiceClient ipc, HttpContext context) =>
{
    // The two-tab-page handoff: the manager that rendered this request already proved
    // this browser's password, so relaying that proof to the loopback approve call
    // lets an operator who opened a server from a REMOTE link — or from a local link
    // that was refused as not yet approved — immediately continue to the local server.
    context.Request.Headers["X-Peldedex-Confirm"] = "shared-open";
    context.Request.Headers["X-Peldedex-Nonce"] = Guid.NewGuid().ToString("N");
    return await OpenSharedServerAsync(ipc, context, serverId, async ipcClient =>
    {
        var opened = await ForwardLocalWebOpenContextAsync(context, ipcClient);
        // The approval header must parse as a GUID and equal the route id. Any other value, or no
        // header, leaves the open result unchanged.
        if (opened.Problem is null && Guid.TryParse(context.Request.Headers["X-Peldedex-Shared-Approve"].ToString(), out var approve) && approve == serverId)
        {
            // One web operator's explicit handoff may unlock exactly the requested,
            // already-proven shared server, once, for the same browser. It is never a
            // sticky permanent approval, request-supplied, or inferred from a link.
            if (!IPAddress.IsLoopback(context.Connection.RemoteIpAddress ?? IPAddress.None)) return opened with { ExpandWebAccess = false };
            // The device is approved only when the service returned an address and the device is
            // not already approved. A repeat call therefore does not approve it again.
            if (opened.Address is not null && !WebDeviceApprovals.IsCurrentDeviceApproved(opened.Address, context.Connection.RemoteIpAddress, false)) WebDeviceApprovals.ApproveCurrentDevice(opened.Address, serverId);
        }
        return opened;
    });
});

static async Task<IResult> OpenSharedServerAsync(PeldedexServiceClient ipc, HttpContext context, Guid serverId, Func<PeldedexServiceClient, Task<ShareWebOpenResult>>? approve = null)
{
    if (!WebAccessGate.IsAllowed(context)) return Results.StatusCode((int)HttpStatusCode.Forbidden);
    // The first check is the plain gate. The second, with `true`, decides ownership, and only an
    // owner may run the approval delegate.
    var ownerAuthenticated = WebAccessGate.IsAllowed(context, true);
    // Every web operator proves the shared browser's password by relaying the origin
    // ticket WebAccessGate already verified before any handler runs. That same local
    // user may open only their own loopback interface; a plain network client, a direct
    // loopback socket, an unproven cookie and a two-strikes lockout all return
    // "remote":true and are never allowed to approve a new browser state.
    var web = ownerAuthenticated;
    // This starts as the browser's own loopback origin. A later step may replace it with the
    // service's answer.
    var localUri = context.BrowserOwnedLocalWebOriginForSharedOpen();
    try
    {
        if (approve is not null && ownerAuthenticated)
        {
            var approved = await approve(ipc);
            // A refusal is still HTTP 200 with ok=false. The page tests both `response.ok` and
            // `result.ok` for this reason.
            if (approved.Problem is not null) return Results.Ok(new { ok = false, remote = false, web, locked = approved.Locked, message = approved.Problem });
            // The relayed address came from this operator's own Peldedex.conf (and, for
            // an explicit two-tab-page remote handoff, from this browser's own proof),
            // but the service never trusts a caller-supplied port or address: it
            // recomputes both before approving, and only on success do the
            // shared-device and one-time remote allowances exist at all.
            if (Uri.TryCreate(approved.LocalUrl, UriKind.Absolute, out var approvedUri) && approvedUri.IsLoopback && approvedUri.Scheme == Uri.UriSchemeHttp) localUri = approvedUri;
            // This is reached only when the approval reported no problem.
            context.MarkSharedDeviceApproved();
            // An explicit remote person is not allowed to become a full Web Control
            // company. Only this loopback/local Web user may grant this browser its
            // own complete Web Control capabilities, after the service approval above.
            if (approved.ExpandWebAccess) WebCapability.GrantCurrentBrowser(WebCapability.Server);
        }
        // The summary and history are fetched whether or not approval ran. A non-owner gets them
        // too, marked remote=true.
        var summary = await ipc.SendAsync<ServerSummary>(PipeOperation.GetServerSummary, new ServerIdPayload(serverId), context.RequestAborted);
        var snapshot = await ipc.SendAsync<MaintenanceHistorySnapshot>(PipeOperation.GetMaintenanceHistory, new EmptyPayload(), context.RequestAborted);
        // A console state exists only for a server with an id in a reachable running state.
        // Otherwise it is null.
        var consoleState = summary.Id is null || !IsReachableRunningState(summary.State) ? null : FollowServerConsoleState.Empty(summary.Id.Value);
        // The authentication check goes to the service only for an owner. Everyone else gets a
        // fixed "false" placeholder.
        var authentication = web ? await ipc.SendAsync<ServerAuthenticationResult>(PipeOperation.CheckServerAuthentication, new ServerIdPayload(serverId), context.RequestAborted) : new ServerAuthenticationResult(new IntegrationAuthInfo(false, string.Empty));
        return Results.Json(new
        {
            ok = true,
            remote = !web,
            web,
            localUrl = localUri?.GetComponents(UriComponents.Scheme | UriComponents.Host | UriComponents.Port, UriFormat.UriEscaped),
            name = string.IsNullOrWhiteSpace(summary.Name) ? "Server" : summary.Name,
            summary = summary.With(PublicAddress: summary.State == ServerState.Running ? FirstUrl(summary.PublicAddress) : null),
            maintenanceHistory = snapshot,
            consoleState,
            authentication = authentication.Authentication
        });
    }
    catch (Exception)
    {
        // This also catches failures thrown by the approval delegate. The answer stays HTTP 200
        // with ok=false and a fixed message.
        return Results.Json(new { ok = false, remote = false, web, message = "This Peldedex server could not be checked." });
    }
}
app.MapGet("/favicon.png", () => Results.File(Path.Combine(AppContext.BaseDirectory, "web", "favicon.png"), "image/png"));

app.MapPost("/api/action", async (ActionRequest request, PeldedexServiceClient ipc) =>
{
    try
    {
        // A missing or non-GUID ServerId becomes Guid.Empty and is still handed to the action.
        var id = request.ServerId is { } raw && Guid.TryParse(raw, out var parsed) ? parsed : Guid.Empty;
        // One JSON POST handles every managed-server lifecycle action. There
        // is no bespoke endpoint per action, and each action is one entry in
        // LifecycleActions rather than code here. Unknown actions are refused
        // by name and never reach the service.
        if (!LifecycleActions.Table.TryGetValue(request.Action ?? "", out var spec))
            return Results.Json(new { ok = false, message = "Peldedex does not know that action." }, statusCode: 400);
        // Only an absolute http loopback LocalUrl counts, and only its port is sent. The result is
        // discarded. CancellationToken.None lets this step finish even if the browser disconnects.
        if (Uri.TryCreate(request.LocalUrl, UriKind.Absolute, out var localUri) && localUri.IsLoopback && localUri.Scheme == Uri.UriSchemeHttp)
            await ipc.SendAsync<ShareWebOpenResult>(PipeOperation.EnsureServerWebOriginAccess, new LocalWebOriginPayload(id, localUri.Port), CancellationToken.None);
        // Errors come back as HTTP 200 with ok=false. The page has to read `ok`, not the status
        // code.
        return Results.Ok(await Lifecycle.RunAsync(ipc, spec.Request(id)));
    }
    catch (Exception ex)
    {
        return Results.Ok(new { ok = false, message = ex.Message });
    }
});
app.MapPost("/api/servers/{serverId:guid}/stop", async (Guid serverId, PeldedexServiceClient ipc) =>
{
    try
    {
        // Only the two stop buttons are allowed to start a finish-this-run stop.
        // Status polls, dashboard refreshes, kiosk consoles and unknown callers
        // use the plain Stop path inside the service instead of redefining it.
        return Results.Ok(await Lifecycle.RunAsync(ipc, new StopServerPayload(serverId, FinishWorldBackup: true)));
    }
    catch (Exception ex)
    {
        return Results.Ok(new { ok = false, message = ex.Message });
    }
});
app.MapPost("/api/servers/{serverId:guid}/stop-world-save", async (Guid serverId, PeldedexServiceClient ipc) =>
{
    try
    {
        // This is the same lifecycle runner as a plain stop, with the world-save option set.
        return Results.Ok(await Lifecycle.RunAsync(ipc, new ServerIdPayload(serverId), new LifecycleOptions(WorldSaveAction: true)));
    }
    catch (Exception ex)
    {
        return Results.Ok(new { ok = false, message = ex.Message });
    }
});
// backupId is not in the route, so it binds from the query string. A request without it fails
// binding before the handler runs.
app.MapPost("/api/backups/{profileId:guid}/download",
    async (Guid profileId, string backupId, PeldedexPaths paths, PeldedexServiceClient service, CancellationToken token) =>
    {
        try
        {
            // The bound token is the request-abort token, so closing the tab cancels the
            // preparation.
            var prepared = await service.SendAsync<PrepareBackupDownloadPayload, PrepareBackupDownloadResult>(
                PipeOperation.PrepareBackupDownload,
                new PrepareBackupDownloadPayload(profileId, backupId), token);
            // Exceptions outside IsBrowserProblem are not caught here and reach the framework's
            // own error handling.
            return await FromFileAsync(paths, prepared.Download, token);
        }
        catch (Exception ex) when (IsBrowserProblem(ex))
        {
            return ProblemResult(ex);
        }
    });
app.MapPost("/api/servers/{profileId:guid}/export-worlds",
    async (Guid profileId, PeldedexPaths paths, PeldedexServiceClient service, CancellationToken token) =>
    {
        try
        {
            var prepared = await service.SendAsync<ExportWorldsPayload, ExportWorldsResult>(PipeOperation.ExportWorlds, new ExportWorldsPayload(profileId), token);
            return await FromFileAsync(paths, prepared.Download, token);
        }
        catch (Exception ex) when (IsBrowserProblem(ex))
        {
            return ProblemResult(ex);
        }
    });
app.MapPost("/api/servers/{profileId:guid}/backup/create", async (Guid profileId, PeldedexServiceClient service, CancellationToken token) =>
{
    try
    {
        var result = await service.SendAsync<ServerIdPayload, CreateServerBackupResult>(
            PipeOperation.CreateServerBackup, new ServerIdPayload(profileId), token);
        return Results.Ok(new
        {
            success = true,
            message = $"Created backup {result.Backup.BackupId}.",
            result
        });
    }
    catch (Exception ex) when (IsBrowserProblem(ex))
    {
        return ProblemResult(ex);
    }
});
app.MapPost("/api/servers/{profileId:guid}/backup/destination", async (Guid profileId, PeldedexServiceClient service, CancellationToken token) =>
{
    try
    {
        var result = await service.SendAsync<ServerIdPayload, BlockedServerBackupResult>(PipeOperation.GetBlockedServerBackup, new ServerIdPayload(profileId), token);
        return Results.Ok(new { success = true, archivePath = result.ArchivePath });
    }
    catch (Exception ex) when (IsBrowserProblem(ex))
    {
        return ProblemResult(ex);
    }
});
app.MapPost("/api/backups/{profileId:guid}/restore", async (Guid profileId, string backupId, Microsoft.AspNetCore.Http.HttpRequest request, PeldedexServiceClient service, CancellationToken token) =>
{
    try
    {
        // A JSON body of `null` deserialises to null and is turned into an error here, not passed
        // to the service.
        var body = await request.ReadFromJsonAsync<RestoreRequest>(token) ?? throw new InvalidDataException("The restore was empty.");
        // A missing RestoreSettings counts as false, so settings are restored only on an explicit
        // true.
        var restoreSettings = body.RestoreSettings == true;
        var result = await service.SendAsync<RestoreServerBackupPayload, RestoreServerBackupResult>(
            PipeOperation.RestoreServerBackup,
            new RestoreServerBackupPayload(profileId, backupId, body.SelectedWorldId, restoreSettings), token);
        return Results.Ok(new { success = true,
            message = $"Restored {result.FilesRestored} managed save file(s). {(restoreSettings ? "Server settings were restored too;" : "Server settings stayed as they were;")} the server remains stopped.", result });
    }
    catch (Exception ex) when (IsBrowserProblem(ex)) { return ProblemResult(ex); }
});
app.MapGet("/api/servers/{profileId:guid}/world-rollback", async (Guid profileId, PeldedexServiceClient service, CancellationToken token) =>
{
    try
    {
        var status = await service.SendAsync<ServerIdPayload, WorldRollbackStatusResult>(PipeOperation.GetWorldRollbackStatus, new ServerIdPayload(profileId), token);
        return Results.Ok(new { success = true, rollback = status });
    }
    catch (Exception ex) when (IsBrowserProblem(ex))
    {
        return ProblemResult(ex);
    }
});
app.MapPost("/api/servers/{profileId:guid}/world-rollback/settings", async (Guid profileId, JsonElement body, PeldedexServiceClient service, CancellationToken token) =>
{
    // Only a JSON object with a real boolean `enabled` is accepted. "true" as a string, 1 or a
    // missing field all get a 400 before any pipe call.
    if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("enabled", out var value) || value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        return Results.Json(new { success = false, message = "The world rollback setting is invalid." }, statusCode: 400);
    try
    {
        var status = await service.SendAsync<WorldRollbackSettingsPayload, WorldRollbackStatusResult>(PipeOperation.SetWorldRollbackEnabled, new WorldRollbackSettingsPayload(profileId, value.GetBoolean()), token);
        // Turning rollback off is reported as removing the rollback points, so the message shows
        // what the service did.
        return Results.Ok(new { success = true, rollback = status, message = status.Enabled ? "World rollback is on." : "World rollback is off. Peldedex removed this server's rollback points." });
    }
    catch (Exception ex) when (IsBrowserProblem(ex)) { return ProblemResult(ex); }
});
app.MapPost("/api/servers/{profileId:guid}/world-rollback/restore", async (Guid profileId, JsonElement body, PeldedexServiceClient service, CancellationToken token) =>
{
    // The point id is shape-checked here, so a malformed id never reaches the service.
    if (body.ValueKind != JsonValueKind.Object || !body.TryGetProperty("pointId", out var pointId) || pointId.ValueKind != JsonValueKind.String || !WorldRollbackPointStore.IsPointId(pointId.GetString()))
        return Results.Json(new { success = false, message = "Choose a rollback point." }, statusCode: 400);
    try
    {
        // The null-forgiving operator holds because ValueKind was already checked to be String.
        var result = await service.SendAsync<RollBackWorldPayload, RollBackWorldResult>(PipeOperation.RollBackWorld, new RollBackWorldPayload(profileId, pointId.GetString()!), token);
        return Results.Ok(new { success = true, message = result.Detail, result });
    }
    catch (Exception ex) when (IsBrowserProblem(ex)) { return ProblemResult(ex); }
});
// Offsite backup keys are accepted only from the Peldedex PC itself; a visitor over the
// network can change the other offsite settings but never enter or replace the keys.
// The settings ride inside the existing service pipe, whose same-user restrictions apply.
app.MapGet("/api/offsite", async (HttpContext context, PeldedexServiceClient service, CancellationToken token) =>
{
    try
    {
        var status = await service.SendAsync<OffsiteBackupStatus>(PipeOperation.GetOffsiteBackupStatus, token);
        // This flag only tells the page whether to show the key fields. The POST below enforces
        // the rule on its own.
        return Results.Ok(new { success = true, offsite = status, canEnterSecrets = WebAccessGate.IsLocal(context.Connection.RemoteIpAddress) });
    }
    catch (Exception ex) when (IsBrowserProblem(ex)) { return ProblemResult(ex); }
});
app.MapPost("/api/offsite", async (HttpContext context, PeldedexServiceClient service, CancellationToken token) =>
{
    try
    {
        var payload = await context.Request.ReadFromJsonAsync<OffsiteBackupSettingsPayload>(token) ?? throw new InvalidDataException("The offsite settings were empty.");
        // Any one non-empty key field counts as entering keys. Empty strings and a null S3 section
        // count as sending no key.
        var enteringKeys = !string.IsNullOrEmpty(payload.B2KeyId) || !string.IsNullOrEmpty(payload.B2ApplicationKey) ||
                           !string.IsNullOrEmpty(payload.S3?.AccessKeyId) || !string.IsNullOrEmpty(payload.S3?.SecretAccessKey);
        // The check runs before the pipe call, so a refused key never reaches the service.
        if (enteringKeys && !WebAccessGate.IsLocal(context.Connection.RemoteIpAddress))
            return Results.Json(new { success = false, message = "Enter the B2 and S3 keys on the Peldedex PC itself (Peldedex Desktop, or Web Control opened on that PC). They are never accepted over the network." }, statusCode: 403);
        var status = await service.SendAsync<OffsiteBackupSettingsPayload, OffsiteBackupStatus>(PipeOperation.SaveOffsiteBackupSettings, payload, token);
        return Results.Ok(new { success = true, message = "Offsite backup settings saved.", offsite = status });
    }
    catch (JsonException)
    {
        // This catch comes before the general filter. That filter also matches JsonException but
        // would answer 500 instead of 400.
        return Results.Json(new { success = false, message = "The offsite settings could not be read." }, statusCode: 400);
    }
    catch (Exception ex) when (IsBrowserProblem(ex)) { return ProblemResult(ex); }
});
app.MapPost("/api/offsite/upload", async (Microsoft.AspNetCore.Http.HttpRequest request, PeldedexServiceClient service, CancellationToken token) =>
{
    try
    {
        // A body is read only when Content-Length is positive. An empty body, or one sent chunked
        // without a length, means no target, which is every enabled target.
        var target = request.ContentLength is > 0 ? (await request.ReadFromJsonAsync<RunOffsiteBackupsNowPayload>(token))?.Target : null;
        var status = await service.SendAsync<RunOffsiteBackupsNowPayload, OffsiteBackupStatus>(PipeOperation.RunOffsiteBackupsNow, new RunOffsiteBackupsNowPayload(target), token);
        // A null target falls to the default message, which matches running every target.
        var noun = target switch
        {
            OffsiteTargetKind.B2 => "A copy to Backblaze B2 will start shortly.",
            OffsiteTargetKind.Folder => "A copy to the backup folder will start shortly.",
            OffsiteTargetKind.S3 => "A copy to S3 storage will start shortly.",
            _ => "An offsite copy to every target that is on will start shortly."
        };
        return Results.Ok(new { success = true, message = noun, offsite = status });
    }
    catch (JsonException)
    {
        // A body that is not valid JSON, or whose target cannot be read, lands here as a 400.
        return Results.Json(new { success = false, message = "Choose the backup folder, Backblaze B2 or S3." }, statusCode: 400);
    }
    catch (Exception ex) when (IsBrowserProblem(ex)) { return ProblemResult(ex); }
});
app.MapGet("/api/servers/{profileId:guid}/offsite/backups", async (Guid profileId, PeldedexServiceClient service, CancellationToken token) =>
{
    try
    {
        var catalog = await service.SendAsync<ServerIdPayload, OffsiteBackupCatalogResult>(PipeOperation.ListOffsiteBackups, new ServerIdPayload(profileId), token);
        return Results.Ok(new { success = true, catalog });
    }
    catch (Exception ex) when (IsBrowserProblem(ex)) { return ProblemResult(ex); }
});
app.MapPost("/api/servers/{profileId:guid}/offsite/restore", async (Guid profileId, Microsoft.AspNetCore.Http.HttpRequest request, PeldedexServiceClient service, CancellationToken token) =>
{
    try
    {
        // A missing BackupId is sent as an empty string, so the service decides how to refuse it.
        var body = await request.ReadFromJsonAsync<RestoreOffsiteBackupRequest>(token) ?? throw new InvalidDataException("Choose a listed offsite backup.");
        // Encrypted snapshots are downloaded, decrypted, checked and restored entirely
        // by the service, into the same managed boundary as every other restore. The
        // request names a listed backup only, never a file path.
        var result = await service.SendAsync<RestoreOffsiteBackupPayload, RestoreServerBackupResult>(
            PipeOperation.RestoreOffsiteBackup,
            new RestoreOffsiteBackupPayload(profileId, body.Target, body.BackupId ?? string.Empty, body.SelectedWorldId, body.RestoreSettings == true), token);
        return Results.Ok(new { success = true,
            message = $"Downloaded, decrypted and verified the offsite copy, then restored {result.FilesRestored} managed save file(s). The server remains stopped.", result });
    }
    catch (JsonException)
    {
        return Results.Json(new { success = false, message = "Choose a listed offsite backup." }, statusCode: 400);
    }
    catch (Exception ex) when (IsBrowserProblem(ex)) { return ProblemResult(ex); }
});
app.MapGet("/api/peldedex/settings-backup",
    async (HttpContext context, PeldedexServiceClient service, CancellationToken token) =>
    {
        try
        {
            var status = await service.SendAsync<PeldedexSettingsBackupStatus>(PipeOperation.GetPeldedexSettingsBackup, token);
            // This flag only drives the page. Each phrase route below checks IsLocal again for
            // itself.
            return Results.Ok(new { success = true, settingsBackup = status, canUsePhrase = WebAccessGate.IsLocal(context.Connection.RemoteIpAddress) });
        }
        catch (Exception ex) when (IsBrowserProblem(ex)) { return ProblemResult(ex); }
    });
app.MapPost("/api/peldedex/settings-backup/reveal-phrase",
    async (HttpContext context, PeldedexServiceClient service, CancellationToken token) =>
    {
        // Never reachable over the network: handing the only key to your settings to
        // whoever is at a browser of this install defeats the whole point of keeping it
        // on the screen of this same PC.
        if (!WebAccessGate.IsLocal(context.Connection.RemoteIpAddress)) return Forbidden();
        try
        {
            var result = await service.SendAsync<RestorePhraseResult>(PipeOperation.GetPeldedexSettingsRestorePhrase, token);
            // This is called only after the service has returned the phrase, just before it is
            // written into the response.
            ShowSecretNoStore(context);
            return Results.Ok(new { success = true, phrase = result.Phrase });
        }
        catch (Exception ex) when (IsBrowserProblem(ex)) { return ProblemResult(ex); }
    });
app.MapPost("/api/peldedex/settings-backup/create-phrase",
    async (HttpContext context, PeldedexServiceClient service, CancellationToken token) =>
    {
        if (!WebAccessGate.IsLocal(context.Connection.RemoteIpAddress)) return Forbidden();
        try
        {
            var result = await service.SendAsync<RestorePhraseResult>(PipeOperation.CreatePeldedexSettingsRestorePhrase, token);
            ShowSecretNoStore(context);
            return Results.Ok(new { success = true, phrase = result.Phrase });
        }
        catch (Exception ex) when (IsBrowserProblem(ex)) { return ProblemResult(ex); }
    });
app.MapPost("/api/peldedex/settings-backup/confirm-phrase",
    async (HttpContext context, PeldedexServiceClient service, CancellationToken token) =>
    {
        if (!WebAccessGate.IsLocal(context.Connection.RemoteIpAddress)) return Forbidden();
        try
        {
            var payload = await context.Request.ReadFromJsonAsync<ConfirmRestorePhrasePayload>(token);
            // A null body and a body without a phrase get the same 400. The service is not
            // contacted.
            if (payload?.Phrase is null) return Results.Json(new { success = false, message = "Enter the four words of the restore phrase." }, statusCode: 400);
            var result = await service.SendAsync<ConfirmRestorePhrasePayload, ConfirmRestorePhraseResult>(
                PipeOperation.ConfirmPeldedexSettingsRestorePhrase, new ConfirmRestorePhrasePayload(payload.Phrase), token);
            // success=true means only that the request ran. A wrong phrase comes back in
            // `problem`, which the page has to check.
            return Results.Ok(new { success = true, problem = result.Problem, settingsBackup = result.Status });
        }
        catch (JsonException)
        {
            return Results.Json(new { success = false, message = "Enter the four words of the restore phrase." }, statusCode: 400);
        }
        catch (Exception ex) when (IsBrowserProblem(ex)) { return ProblemResult(ex); }
    });
app.MapPost("/api/peldedex/settings-backup",
    async (HttpContext context, PeldedexServiceClient service, CancellationToken token) =>
    {
        try
        {
            // As with restore, a JSON `null` body is turned into an error here.
            var payload = await context.Request.ReadFromJsonAsync<SetPeldedexSettingsBackupPayload>(token) ?? throw new InvalidDataException("The Peldedex settings backup choice was empty.");
            var status = await service.SendAsync<SetPeldedexSettingsBackupPayload, PeldedexSettingsBackupStatus>(
                PipeOperation.SetPeldedexSettingsBackup, new SetPeldedexSettingsBackupPayload(payload.Enabled), token);
            return Results.Ok(new { success = true, message = payload.Enabled ? "Peldedex settings backups are on." : "Peldedex settings backups are off.", settingsBackup = status });
        }
        catch (JsonException)
        {
            return Results.Json(new { success = false, message = "The Peldedex settings backup choice could not be read." }, statusCode: 400);
        }
        catch (Exception ex) when (IsBrowserProblem(ex)) { return ProblemResult(ex); }
    });
app.MapPost("/api/peldedex/settings-backup/run",
    async (Microsoft.AspNetCore.Http.HttpRequest request, PeldedexServiceClient service, CancellationToken token) =>
    {
        try
        {
            // As with the offsite upload, a run without a positive Content-Length carries no
            // command, and a fresh operation id is made.
            var command = request.ContentLength is > 0
                ? await request.ReadFromJsonAsync<PeldedexSettingsRunRequest>(token)
                : null;
            // This operation has no payload, so null is sent in its place.
            var status = await service.SendAsync<object, PeldedexSettingsBackupStatus>(
                PipeOperation.RunPeldedexSettingsBackup,
                null, SafeOperation(command?.OperationId), token);
            return Results.Ok(new { success = true, message = "Peldedex settings backed up.", settingsBackup = status });
        }
        catch (JsonException)
        {
            return Results.Json(new { success = false, message = "The Backup Now request could not be read." }, statusCode: 400);
        }
        catch (Exception ex) when (IsBrowserProblem(ex)) { return ProblemResult(ex); }
    });
app.MapGet("/api/peldedex/settings-backup/offsite",
    async (PeldedexServiceClient service, CancellationToken token) =>
    {
        try
        {
            var snapshots = await service.SendAsync<OffsitePeldedexSettingsResult>(PipeOperation.ListOffsitePeldedexSettings, token);
            return Results.Ok(new { success = true, offsite = snapshots });
        }
        catch (Exception ex) when (IsBrowserProblem(ex)) { return ProblemResult(ex); }
    });
app.MapPost("/api/peldedex/settings-backup/inspect",
    async (HttpContext context, PeldedexServiceClient service, CancellationToken token) =>
    {
        // This runs outside the try, so its exception does not reach the catches below and is not
        // turned into the "not a settings backup" message.
        RejectCrossSite(context.Request);
        try
        {
            var payload = await context.Request.ReadFromJsonAsync<PeldedexSettingsInspectRequest>(token);
            if (payload?.Source is null) return Results.Json(new { success = false, message = "Choose one Peldedex settings backup." }, statusCode: 400);
            // A blank or whitespace phrase is treated as none. Such a request is never blocked by
            // the local-only rule.
            var phrase = string.IsNullOrWhiteSpace(payload.Phrase) ? null : payload.Phrase;
            // Only an encrypted snapshot uses a phrase, and the phrase (like the key it
            // unlocks) never travels to a browser that is not this install's own.
            if (phrase is not null && !WebAccessGate.IsLocal(context.Connection.RemoteIpAddress)) return Forbidden();
            var result = await service.SendAsync<InspectPeldedexSettingsBackupPayload, InspectPeldedexSettingsBackupResult>(
                PipeOperation.InspectPeldedexSettingsBackup, new InspectPeldedexSettingsBackupPayload(payload.Source, phrase), SafeOperation(payload.OperationId), token);
            return Results.Ok(new { success = true, backup = result });
        }
        catch (JsonException)
        {
            return Results.Json(new { success = false, message = "Choose one Peldedex settings backup." }, statusCode: 400);
        }
        catch (Microsoft.AspNetCore.Http.BadHttpRequestException)
        {
            // This catches failures thrown inside the try while the request is read.
            return Results.Json(new { success = false, message = "This is not a Peldedex settings backup." }, statusCode: 400);
        }
        catch (Exception ex) when (IsBrowserProblem(ex)) { return ProblemResult(ex); }
    });

static void RejectCrossSite(Microsoft.AspNetCore.Http.HttpRequest request)
{
    // Only "cross-site" and "same-site" are refused. A missing header, as from a client that does
    // not send it, passes, as do "same-origin" and "none".
    if (request.Headers["Sec-Fetch-Site"].FirstOrDefault() is "cross-site" or "same-site")
        throw new BadHttpRequestException("Cross-site Peldedex requests are not allowed.");
}
// A caller's id is used only if it parses as a GUID, and it is then rewritten. For example,
// "3f2504e0-4f89-11d3-9a0c-0305e82c3301" becomes
// "settings-backup-3f2504e04f8911d39a0c0305e82c3301". Any other value gets a fresh id.
static string SafeOperation(string? value) => Guid.TryParse(value, out var id) ? $"settings-backup-{id:N}" : ConfirmationNonces.NewOperationId();
static bool ApiOriginIsAllowed(HttpRequest request, WebOptions options)
{
    // A null remote address becomes IPAddress.None, which is not loopback, so it takes the strict
    // branch below.
    if (IPAddress.IsLoopback(request.HttpContext.Connection.RemoteIpAddress ?? IPAddress.None))
    {
        // The ordinary same-origin check applies to loopback launch addresses.
        // A `.peldedex` address is encrypted and remote, so it is allowed to
        // request the same same-origin management API as localhost/private-IP.
        if (options.AllowedPeldedexHosts.Count != 0
            && WebAccessGate.OriginHost(request.Headers["X-Peldedex-Origin"].FirstOrDefault()) is { } peldedex
            && options.AllowedPeldedexHosts.Contains(peldedex))
            return true;
        return new[] { request.Headers["Origin"].FirstOrDefault(), request.Headers["Referer"].FirstOrDefault() }.Where(value => !string.IsNullOrWhiteSpace(value)).All(value => Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            uri.IsLoopback && uri.Port == request.HttpContext.Connection.LocalPort && request.IsHttps == (uri.Scheme == Uri.UriSchemeHttps));
    }
    var origin = request.Headers["X-Peldedex-Origin"].FirstOrDefault();
    // A non-loopback caller must send X-Peldedex-Origin matching a configured origin. With none
    // configured it is always refused, and a missing header is compared as "".
    return options.AllowedOrigins.Count != 0 && options.AllowedOrigins.Contains(origin ?? "");
}

// Run blocks until shutdown. The static local functions declared below it are still in scope for
// the handlers above.
app.Run();

// Any exception type not listed here is not caught by the handlers' filters and propagates to the
// framework.
static bool IsBrowserProblem(Exception ex) => ex is InvalidOperationException
    or IpcRequestException
    or IOException
    or JsonException
    or UnauthorizedAccessException;

// UnauthorizedAccessException maps to 403 and everything else to 500. The error body uses `ok`
// while these handlers' success bodies use `success`.
static IResult ProblemResult(Exception ex) => Results.Json(new
{
    ok = false,
    // Keep the service's own plain-English wording, including internal ids. A web page
    // that needs to turn the id back into created/requested/cancelled/starting/stopping
    // can do so; equally, it may remove the id for a friendly display. Never make another
    // lifecycle request only because this message reads like a cancellation.
    message = ex.Message
}, statusCode: ex is UnauthorizedAccessException ? StatusCodes.Status403Forbidden : StatusCodes.Status500InternalServerError);

// Streams a file the service has already placed inside this same user's private
// scratch directory. The name is scrubbed of path separators and control
// characters before it reaches the Content-Disposition header, so a hostile
// server or setting name cannot turn a download into header or path injection.
static async Task<IResult> FromFileAsync(PeldedexPaths paths, PreparedDownload prepared, CancellationToken token)
{
    // The file must exist and its path must begin with the download directory, compared without
    // regard to case. A blank name is refused before anything is read.
    if (string.IsNullOrWhiteSpace(prepared.Name) || !File.Exists(prepared.TemporaryPath)
        || !prepared.TemporaryPath.StartsWith(paths.BackupDownloadDirectory, StringComparison.OrdinalIgnoreCase))
        throw new InvalidOperationException("The prepared download was not found. Create it again.");
    // Only letters, digits, '-', '_' and '.' survive. For example, "My World: v1/2.zip" becomes
    // "MyWorldv12.zip". Letters outside ASCII, such as "é", also survive.
    var name = string.Concat(prepared.Name.Where(c => char.IsLetterOrDigit(c) || c is '-' or '_' or '.'));
    // A name made up only of stripped characters, such as "///", is refused here rather than sent
    // as an empty file name.
    if (name.Length == 0) throw new InvalidOperationException("The prepared download name is not usable.");
    // The whole file is read into memory before the response starts. Passing the name makes the
    // response an attachment download.
    return Results.Bytes(await File.ReadAllBytesAsync(prepared.TemporaryPath, token), "application/octet-stream", name);
}

public partial class Program
{
}
