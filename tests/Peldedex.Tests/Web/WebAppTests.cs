/*
 * Hosts the Web in memory through WebApplicationFactory and checks its routes, its port record and
 * its password gate while the Service is unreachable. WebFactory clears the host configuration,
 * replaces the Service client with one whose every exchange throws an IOException, and adds a
 * startup filter that sets the caller's remote address. PostAsync first fetches a CSRF token and
 * then sends a same-origin, token-bearing request, as the Web demands for changes. A 503 means a
 * request got through the Web's own checks and reached the Service client.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Peldedex.Core.Ipc;
using Peldedex.Core.Networking;
using Peldedex.Core.Paths;
using Peldedex.Web;

namespace Peldedex.Tests.Web;

/// <summary>
/// The Web as Program.Main.cs builds it, with the Service absent: the client's pipe exchange fails the
/// way a missing pipe does. A remote caller is made by setting the connection's remote address.
/// </summary>
public sealed class WebAppTests
{
    /// <summary>
    /// Discovered from the test output with no home given, so the port record and password store
    /// are written under that root.
    /// </summary>
    private static readonly PeldedexPaths Paths = PeldedexPaths.Discover(AppContext.BaseDirectory, null);

    private sealed class WebFactory(IPAddress remote) : WebApplicationFactory<WebRequestSecurity>
    {
        protected override IHost CreateHost(IHostBuilder builder)
        {
            // The Web accepts only its own command line, so the factory's host settings are not
            // passed to it as arguments.
            builder.ConfigureHostConfiguration(configuration => configuration.Sources.Clear());
            builder.ConfigureServices(services =>
            {
                // Every pipe exchange throws the IOException a missing pipe gives, so each
                // Service-backed route must turn it into an answer.
                services.AddSingleton(new PeldedexServiceClient(
                    (_, _) => throw new IOException("The Peldedex.Service pipe is absent."),
                    "1.0.0",
                    Paths.RootDirectory));
                // The filter runs ahead of the app's own pipeline, so the Web's checks see the
                // chosen address.
                services.AddSingleton<IStartupFilter>(new RemoteAddress(remote));
            });
            return base.CreateHost(builder);
        }
    }

    internal sealed class RemoteAddress(IPAddress address) : IStartupFilter
    {
        /// <summary>
        /// The address is set in middleware added before next(app), so every later middleware and
        /// endpoint sees it.
        /// </summary>
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((context, following) =>
            {
                context.Connection.RemoteIpAddress = address;
                return following(context);
            });
            next(app);
        };
    }

    private static async Task<HttpResponseMessage> PostAsync(HttpClient client, string path, object? body = null,
        HttpMethod? method = null)
    {
        var token = (await client.GetFromJsonAsync<CsrfAnswer>("/api/security/csrf"))!.Token;
        using var request = new HttpRequestMessage(method ?? HttpMethod.Post, path);
        request.Headers.Add("Origin", "http://localhost");
        request.Headers.Add(WebRequestSecurity.CsrfHeaderName, token);
        if (body is not null) request.Content = JsonContent.Create(body);
        return await client.SendAsync(request);
    }

    private sealed record CsrfAnswer(string Token);

    [Fact]
    public async Task StartsRecordsItsPortAndHealthAnswers503WhileTheServiceIsDown()
    {
        using var factory = new WebFactory(IPAddress.Loopback);
        var client = factory.CreateClient();
        var health = await client.GetAsync("/api/health");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, health.StatusCode);
        // The test client's first request starts the host, which by then has chosen a port and
        // written it to its file.
        Assert.True(LocalWebPortSelection.IsCandidate(LocalWebPortSelection.ReadOrDefault(Paths)));
        Assert.True(File.Exists(LocalWebPortSelection.GetPath(Paths)));
    }

    [Fact]
    public async Task ServesThePagesAndRoutesClientPathsToTheServerList()
    {
        using var factory = new WebFactory(IPAddress.Loopback);
        var client = factory.CreateClient();
        // A client-side path such as /instance/<id> is answered with the server-list page, which
        // loads /instances.js.
        var page = await client.GetAsync("/instance/0123456789ab");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        Assert.Contains("/instances.js", await page.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/login.js")).StatusCode);
    }

    [Fact]
    public async Task ServerRoutesAnswer503WhileTheServiceIsDown()
    {
        using var factory = new WebFactory(IPAddress.Loopback);
        var client = factory.CreateClient();
        var id = Guid.NewGuid();
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await client.GetAsync($"/api/servers/{id}/log")).StatusCode);
        // Start, stop and restart share one route shape, and each must answer 503 rather than fail
        // inside the Web.
        foreach (var action in new[] { "start", "stop", "restart" })
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await PostAsync(client, $"/api/servers/{id}/{action}")).StatusCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await client.GetAsync($"/api/servers/{id}/mods")).StatusCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await PostAsync(client, "/api/full-debug-logs", new { enabled = true })).StatusCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await client.GetAsync("/api/update")).StatusCode);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, (await PostAsync(client, "/api/ports/retry")).StatusCode);
    }

    [Fact]
    public async Task DashboardAndScheduleAnswer503WithAMessageWhileTheServiceIsDown()
    {
        using var factory = new WebFactory(IPAddress.Loopback);
        var client = factory.CreateClient();
        var dashboard = await client.GetAsync("/api/dashboard");
        Assert.Equal(HttpStatusCode.ServiceUnavailable, dashboard.StatusCode);
        // The 503 carries a JSON body whose message is not empty.
        Assert.False(string.IsNullOrEmpty((await dashboard.Content.ReadFromJsonAsync<WebFailureResponse>())!.Message));
        // The schedule is changed with PATCH, sent through PostAsync so it carries the same origin
        // and token.
        var schedule = await PostAsync(client, "/api/schedule", new { enabled = true, durationHours = 2 }, HttpMethod.Patch);
        Assert.Equal(HttpStatusCode.ServiceUnavailable, schedule.StatusCode);
    }

    [Fact]
    public async Task RemoteCallerNeedsThePasswordCookie()
    {
        // The store writes under the shared Paths root, so the finally block clears it to keep
        // other tests unaffected.
        var store = new WebAccessPasswordStore(Paths);
        await store.SetAsync("correct horse battery");
        try
        {
            // A non-loopback caller is treated as remote and must sign in.
            using var factory = new WebFactory(IPAddress.Parse("203.0.113.7"));
            // Redirects are not followed, so the Location header of a page request can be read.
            var client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
            var log = $"/api/servers/{Guid.NewGuid()}/log";
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync(log)).StatusCode);
            // Pages send a remote caller to /login.html, while API routes answer 401.
            Assert.Equal("/login.html", (await client.GetAsync("/instances")).Headers.Location?.OriginalString);
            Assert.Equal(HttpStatusCode.Unauthorized,
                (await PostAsync(client, "/api/access/login", new { password = "wrong", remember = false })).StatusCode);
            var login = await PostAsync(client, "/api/access/login", new { password = "correct horse battery", remember = true });
            Assert.Equal(HttpStatusCode.OK, login.StatusCode);
            using var request = new HttpRequestMessage(HttpMethod.Get, log);
            // Only the name=value part before the first ';' of the first Set-Cookie header is sent
            // back.
            request.Headers.Add("Cookie", login.Headers.GetValues("Set-Cookie").First().Split(';')[0]);
            // 503 rather than 401 shows the cookie passed the gate and the request reached the
            // Service client.
            Assert.Equal(HttpStatusCode.ServiceUnavailable, (await client.SendAsync(request)).StatusCode);
        }
        finally
        {
            await store.ClearAsync();
        }
    }
}
