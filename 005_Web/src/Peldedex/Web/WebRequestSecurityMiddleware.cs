/*
 * ASP.NET Core middleware that applies the WebRequestSecurity checks in a fixed order. The Host
 * check runs for every request. For state-changing methods, the same-origin check runs next, then
 * the CSRF header check. The first failing check writes a JSON error and ends the request. Only
 * requests that pass every applicable check reach the next delegate.
 */
using System.Text.Json;

using Microsoft.AspNetCore.Http;



namespace Peldedex.Web;



/// <summary>

/// Rejects untrusted hosts and state-changing cross-origin requests before endpoints run.

/// </summary>

internal sealed class WebRequestSecurityMiddleware

{

    private static readonly JsonSerializerOptions ResponseJsonOptions = new(JsonSerializerDefaults.Web);

    private readonly RequestDelegate _next;



    public WebRequestSecurityMiddleware(RequestDelegate next)

    {

        _next = next;

    }



    /// <summary>
    /// WebRequestSecurity is supplied as an InvokeAsync parameter, so the framework resolves it for
    /// each request rather than at construction.
    /// </summary>
    public async Task InvokeAsync(HttpContext context, WebRequestSecurity security)

    {

        if (!security.IsAllowedHost(context.Request.Host))

        {

            await RejectAsync(

                context,

                StatusCodes.Status400BadRequest,

                "invalid_host",

                "This Host is not valid for the local Peldedex Web Control.");

            return;

        }



        if (WebRequestSecurity.RequiresCsrf(context.Request.Method))

        {

            if (!security.HasSameOrigin(context.Request))

            {

                await RejectAsync(

                    context,

                    StatusCodes.Status403Forbidden,

                    "origin_validation_failed",

                    "Peldedex rejected a state-changing request that did not come from this Web Control page.");

                return;

            }



            if (!security.IsValidCsrfToken(

                context.Request.Headers[WebRequestSecurity.CsrfHeaderName]))

            {

                await RejectAsync(

                    context,

                    StatusCodes.Status403Forbidden,

                    "csrf_token_invalid",

                    "This Peldedex Web Control page has an expired or invalid request token. Refresh the page and try again.");

                return;

            }

        }



        await _next(context);

    }



    private static async Task RejectAsync(

        HttpContext context,

        int statusCode,

        string code,

        string message)

    {

        // With web JSON defaults the body looks like
        // {"statusCode":403,"success":false,"code":"csrf_token_invalid","message":"..."}.
        context.Response.StatusCode = statusCode;

        context.Response.ContentType = "application/json; charset=utf-8";

        await context.Response.WriteAsJsonAsync(

            new { statusCode, success = false, code, message },

            ResponseJsonOptions,

            context.RequestAborted);

    }

}
