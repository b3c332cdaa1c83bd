/*
 * Gives the sign-in routes a status check, a password login that sets the session cookie, and a
 * logout that deletes it. Status treats a caller as authenticated when it is local, when no access
 * requirement is set, or when a password is required and the cookie is valid. Login maps each
 * LoginOutcome to a WebAccessStatus and issues the cookie only on success.
 */
using Peldedex.Core.Networking;
using Peldedex.Core.Paths;
using Microsoft.AspNetCore.Http;

namespace Peldedex.Web;

/// <summary>
/// The sign-in routes' side of the access gate: its status, login with the session cookie, and
/// logout. The password verifier comes from the Web access password store under the home.
/// </summary>
internal sealed partial class WebAccessGate
{
    /// <summary>
    /// The gate asks the password store through GetAsync whenever it needs the verifier, and it
    /// uses the system clock.
    /// </summary>
    internal static WebAccessGate Create(PeldedexPaths paths)
    {
        var store = new WebAccessPasswordStore(paths);
        return new WebAccessGate(cancellationToken => store.GetAsync(cancellationToken), TimeProvider.System);
    }

    internal async Task<WebAccessStatus> StatusAsync(HttpContext context)
    {
        var requirement = await GetRequirementAsync(context.RequestAborted).ConfigureAwait(false);
        // Short-circuits: the cookie is read only when the requirement is Password, and local
        // callers skip every check.
        var authenticated = IsLocal(context.Connection.RemoteIpAddress)
            || requirement == AccessRequirement.None
            || (requirement == AccessRequirement.Password
                && await HasValidCookieAsync(context.Request, context.RequestAborted).ConfigureAwait(false));
        return new WebAccessStatus(authenticated, requirement, null, null);
    }

    internal async Task<WebAccessStatus> LoginAsync(string password, bool remember, HttpContext context)
    {
        var result = await TryLoginAsync(context.Connection.RemoteIpAddress, password, context.RequestAborted).ConfigureAwait(false);
        switch (result.Outcome)
        {
            case LoginOutcome.Succeeded:
                // A null cookie still leaves the login reported as successful with a Password
                // requirement.
                if (await IssueCookieAsync(remember, context.RequestAborted).ConfigureAwait(false) is { } cookie)
                {
                    // HttpOnly and SameSite Strict keep the cookie from page scripts and
                    // cross-site requests. Secure follows the request scheme, so the cookie is
                    // still set over plain HTTP.
                    context.Response.Cookies.Append(CookieName, cookie.Token, new CookieOptions
                    {
                        HttpOnly = true,
                        SameSite = SameSiteMode.Strict,
                        Path = "/",
                        Secure = context.Request.IsHttps,
                        // Without remember the cookie lives for the browser session only.
                        Expires = remember ? cookie.Expires : null
                    });
                }
                return new WebAccessStatus(true, AccessRequirement.Password, null, null);
            case LoginOutcome.NotRequired:
                return new WebAccessStatus(true, AccessRequirement.None, null, null);
            case LoginOutcome.LockedOut:
                return new WebAccessStatus(false, AccessRequirement.Password,
                    "Too many wrong passwords. Try again later.", (int)Math.Ceiling(result.RetryAfter.TotalSeconds));
            case LoginOutcome.Unavailable:
                return new WebAccessStatus(false, AccessRequirement.Unavailable,
                    "Peldedex could not read its Web Control password setting. Set it again in Peldedex Desktop.", null);
            default:
                return new WebAccessStatus(false, AccessRequirement.Password, "The password is not correct.", null);
        }
    }

    /// <summary>
    /// The path must match the one used when appending, or the browser keeps the cookie.
    /// </summary>
    internal static void ClearCookie(HttpResponse response) =>
        response.Cookies.Delete(CookieName, new CookieOptions { Path = "/" });
}

internal sealed record WebAccessStatus(
    bool Authenticated,
    AccessRequirement Requirement,
    string? Message,
    int? RetryAfterSeconds);
