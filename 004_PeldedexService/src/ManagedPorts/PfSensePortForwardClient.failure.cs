/*
 * Signs in to the pfSense web interface and returns a session whose HttpClient keeps the login
 * cookie for every later call.
 */
using System.Net;
using System.Text.RegularExpressions;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

internal sealed partial class PfSensePortForwardClient
{
    /// <summary>
    /// Creates the session only after the form and the operator's credentials have been accepted.
    /// </summary>
    public async Task<PfSenseSession> LoginAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
    {
        // Only an IPv4 literal passes this check, so host names and IPv6 addresses fail before any
        // connection is opened.
        if (!System.Net.IPAddress.TryParse(configuration.RouterAddress, out var router)
            || router.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            throw new InvalidOperationException("The pfSense router address must be a valid IPv4 address.");
        }
        var baseAddress = new Uri($"https://{router}");
        // A test handler replaces this whole handler, so cookie and redirect handling then come
        // from the test handler.
        var handler = testHandler ?? new HttpClientHandler
        {
            UseProxy = false,
            CookieContainer = new CookieContainer(),
            UseCookies = true,
            AllowAutoRedirect = true,
            ServerCertificateCustomValidationCallback = static (_, _, _, _) => true
        };
        // The client disposes the handler only when it was created here, and a test handler stays
        // owned by its caller.
        var http = new HttpClient(handler, disposeHandler: testHandler is null)
        {
            BaseAddress = baseAddress,
            Timeout = RequestTimeout
        };
        var session = new PfSenseSession(http, baseAddress);
        // The login page is fetched first to get its CSRF token, and the session cookie set with
        // it is reused by the POST.
        var loginPage = await GetStringAsync(session, "/index.php", cancellationToken).ConfigureAwait(false);
        var form = new Dictionary<string, string>
        {
            ["__csrf_magic"] = ExtractCsrf(loginPage),
            ["usernamefld"] = configuration.RouterUserName,
            ["passwordfld"] = password,
            ["login"] = "Login"
        };
        var result = await PostAsync(session, "/index.php", form, cancellationToken).ConfigureAwait(false);
        // A rejected sign-in shows up as the login form again, meaning a password field and a
        // title containing "login" in any case. Any other page counts as success.
        if (Regex.IsMatch(result, "(?i)name=\"passwordfld\"") && Regex.IsMatch(result, "(?i)<title>[^<]*login"))
        {
            throw new RouterSignInRejectedException("pfSense rejected the user name or password.");
        }
        return session;
    }
}
