/*
 * Runs in front of the rest of the request pipeline and lets a request through if it comes from
 * loopback, targets a login-related path, needs no password, or carries a valid access cookie. A
 * blocked GET for a page is redirected to the login page. Any other blocked request gets a JSON
 * 401, whose message says whether the password setting could not be read or a sign-in is needed.
 */
using System.Text.Json;
using Peldedex.Core.Networking;
using Microsoft.AspNetCore.Http;

namespace Peldedex.Web;

internal sealed class WebAccessGateMiddleware
{
    private static readonly JsonSerializerOptions ResponseJsonOptions = new(JsonSerializerDefaults.Web);
    private readonly RequestDelegate _next;

    public WebAccessGateMiddleware(RequestDelegate next) => _next = next;

    public async Task InvokeAsync(HttpContext context, WebAccessGate gate)
    {
        if (WebAccessGate.IsLocal(context.Connection.RemoteIpAddress) ||
            WebAccessGate.IsAnonymousPath(context.Request))
        {
            await _next(context);
            return;
        }

        var requirement = await gate.GetRequirementAsync(context.RequestAborted);
        // When the requirement is Unavailable, the cookie is not checked, so every non-local
        // request outside the anonymous paths is blocked.
        if (requirement == AccessRequirement.None || (requirement == AccessRequirement.Password &&
            await gate.HasValidCookieAsync(context.Request, context.RequestAborted)))
        {
            await _next(context);
            return;
        }

        var path = context.Request.Path.Value ?? string.Empty;
        // Only GETs outside /api/ are redirected. API calls and other methods get the JSON 401 so
        // that callers can handle it themselves.
        if (HttpMethods.IsGet(context.Request.Method) && !path.StartsWith("/api/", StringComparison.Ordinal))
        {
            context.Response.Redirect("/login.html");
            return;
        }

        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        context.Response.ContentType = "application/json; charset=utf-8";
        await context.Response.WriteAsJsonAsync(new
        {
            statusCode = 401,
            success = false,
            code = "access_password_required",
            message = requirement == AccessRequirement.Unavailable
                ? "Peldedex could not read its Web Control password setting. Set it again in Peldedex Desktop."
                : "This Peldedex Web Control is protected by a password. Sign in to continue.",
        }, ResponseJsonOptions, context.RequestAborted);
    }
}
