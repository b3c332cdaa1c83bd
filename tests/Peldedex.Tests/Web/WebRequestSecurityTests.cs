/*
 * Checks WebRequestSecurityMiddleware on its own, in a test server whose only endpoint writes
 * "passed" after the middleware. StartAsync builds a WebRequestSecurity for port 80 and returns
 * it, so a test can issue its own CSRF tokens. The tests change one header at a time, Host,
 * Origin, Sec-Fetch-Site or the CSRF token, and read the status and error code: 400 for a bad
 * host, 403 for a state change that fails the origin or token check, 200 when the request reaches
 * the endpoint.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Peldedex.Web;

namespace Peldedex.Tests.Web;

public sealed class WebRequestSecurityTests
{
    private static async Task<(IHost Host, HttpClient Client, WebRequestSecurity Security)> StartAsync()
    {
        // Port 80 is the port the host tests below expect Host and Origin to name.
        var security = new WebRequestSecurity(80, [], [], new byte[32]);
        var host = await new HostBuilder()
            .ConfigureWebHost(web => web
                .UseTestServer()
                .ConfigureServices(services => services.AddSingleton(security))
                .Configure(app =>
                {
                    app.UseMiddleware<WebRequestSecurityMiddleware>();
                    // Anything that reaches this endpoint gets 200, so any other status came from
                    // the middleware.
                    app.Run(context => context.Response.WriteAsync("passed"));
                }))
            .StartAsync();
        return (host, host.GetTestClient(), security);
    }

    [Fact]
    public async Task HostOutsideTheAllowListIsRefused()
    {
        var (host, client, _) = await StartAsync();
        using (host)
        {
            // The test client's default Host is accepted, so the later 400 comes from the changed
            // Host alone.
            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/health")).StatusCode);
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/health");
            // Only the Host header changes, to a name outside the allow list.
            request.Headers.Host = "attacker.example";
            var response = await client.SendAsync(request);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("invalid_host", await response.Content.ReadAsStringAsync());
        }
    }

    [Fact]
    public async Task StateChangeNeedsSameOriginAndAValidCsrfToken()
    {
        var (host, client, security) = await StartAsync();
        using (host)
        {
            // Sends a POST with the given Origin and token, leaving out either header when it is
            // null.
            async Task<HttpResponseMessage> PostAsync(string? origin, string? token)
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, "/api/servers/start");
                if (origin is not null) request.Headers.Add("Origin", origin);
                if (token is not null) request.Headers.Add(WebRequestSecurity.CsrfHeaderName, token);
                return await client.SendAsync(request);
            }

            var token = security.IssueCsrfToken();
            // A valid token is refused when the Origin names another site.
            var crossSite = await PostAsync("http://attacker.example", token);
            Assert.Equal(HttpStatusCode.Forbidden, crossSite.StatusCode);
            Assert.Contains("origin_validation_failed", await crossSite.Content.ReadAsStringAsync());
            var dot = token.IndexOf('.');
            // Flips the first character after the token's first '.', A to B or anything else to A,
            // so "x.Abc" becomes "x.Bbc"; the origin is right and only the token is altered.
            var forged = await PostAsync("http://localhost", token[..(dot + 1)] + (token[dot + 1] == 'A' ? 'B' : 'A') + token[(dot + 2)..]);
            Assert.Equal(HttpStatusCode.Forbidden, forged.StatusCode);
            Assert.Contains("csrf_token_invalid", await forged.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.OK, (await PostAsync("http://localhost", token)).StatusCode);
        }
    }

    [Fact]
    public async Task HostMustNameThisPortAndOriginMustBeThisPagesSchemeHostAndPort()
    {
        var (host, client, security) = await StartAsync();
        using (host)
        {
            // Each request carries a freshly issued token, so only Host, Origin and Sec-Fetch-Site
            // vary between cases.
            async Task<HttpResponseMessage> SendAsync(HttpMethod method, string? hostHeader, string? origin, string? fetchSite = null)
            {
                using var request = new HttpRequestMessage(method, "/api/servers/start");
                if (hostHeader is not null) request.Headers.Host = hostHeader;
                if (origin is not null) request.Headers.Add("Origin", origin);
                if (fetchSite is not null) request.Headers.Add("Sec-Fetch-Site", fetchSite);
                request.Headers.Add(WebRequestSecurity.CsrfHeaderName, security.IssueCsrfToken());
                return await client.SendAsync(request);
            }

            // A GET with a Host naming port 80 passes without any Origin; a Host naming another
            // port is a bad request.
            Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Get, "127.0.0.1:80", null)).StatusCode);
            Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(HttpMethod.Get, "localhost:8081", null)).StatusCode);
            // A POST with no Origin is refused, as are Origins with the wrong port or scheme.
            Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Post, null, null)).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Post, null, "http://localhost:8081")).StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Post, null, "https://localhost")).StatusCode);
            // Even the right Origin is refused when Sec-Fetch-Site says cross-site, and accepted
            // with same-origin.
            Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(HttpMethod.Post, null, "http://localhost", "cross-site")).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await SendAsync(HttpMethod.Post, null, "http://localhost", "same-origin")).StatusCode);
        }
    }
}
