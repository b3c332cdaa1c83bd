using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Peldedex.Core.Ipc;
using Peldedex.Core.Networking;
using Peldedex.Core.Paths;
using Peldedex.Web;

namespace Peldedex.Tests.Web;

/// <summary>
/// Run by <see cref="WebServiceTests"/> as its own process from a copy of the test output in
/// <c>&lt;home&gt;/App/Web</c>, where the Desktop installs the Web, so the Service admits it. The Web
/// as Program builds it finds that root by its marker, as a Web started there without --home does,
/// and talks to the Service running on it. It prints one line per answer: a route family and the
/// HTTP status.
/// </summary>
internal static class WebClientProgram
{
    private const string Password = "correct horse battery";

    private sealed class WebFactory(IPAddress remote) : WebApplicationFactory<WebRequestSecurity>
    {
        protected override IHost CreateHost(IHostBuilder builder)
        {
            // The Web accepts only its own command line, so the factory's host settings are not
            // passed to it as arguments.
            builder.ConfigureHostConfiguration(configuration => configuration.Sources.Clear());
            // Standard output carries the answers only.
            builder.ConfigureLogging(logging => logging.ClearProviders());
            builder.ConfigureServices(services => services.AddSingleton<IStartupFilter>(new WebAppTests.RemoteAddress(remote)));
            return base.CreateHost(builder);
        }
    }

    public static async Task<int> RunAsync(string home)
    {
        // The factory's content root is this copy, where the Web's wwwroot stands.
        Environment.SetEnvironmentVariable("ASPNETCORE_TEST_CONTENTROOT_PELDEDEX_WEB", AppContext.BaseDirectory);
        var paths = PeldedexPaths.Discover(AppContext.BaseDirectory, null);
        Console.WriteLine("root " + paths.RootDirectory);
        var service = new PeldedexServiceClient(paths.RootDirectory);
        // The Service is starting next to this client; its pipe opens after its hosted services.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                await service.PingAsync();
                break;
            }
            catch (Exception) when (attempt < 240)
            {
                await Task.Delay(250);
            }
        }

        // The servers the Service lists, which the dashboard shows. Per-server routes ask about a
        // server the Service does not hold.
        var listed = await service.SendAsync<IReadOnlyList<ServerListItem>>(PipeOperation.ListServers);
        Console.WriteLine("listed " + string.Join(",", listed.Select(item => item.DisplayName)));
        var server = "/api/servers/" + Guid.NewGuid();
        using (var factory = new WebFactory(IPAddress.Loopback))
        {
            var client = factory.CreateClient();
            await PrintAsync("health", client.GetAsync("/api/health"));
            var dashboard = await client.GetAsync("/api/dashboard");
            Console.WriteLine("dashboard " + (int)dashboard.StatusCode);
            var tiles = (await dashboard.Content.ReadFromJsonAsync<JsonElement>()).TryGetProperty("servers", out var shown)
                ? shown.EnumerateArray().Select(tile => tile.GetProperty("profile").GetProperty("displayName").GetString())
                : [];
            Console.WriteLine("servers " + string.Join(",", tiles));
            await PrintAsync("log", client.GetAsync(server + "/log?maximum=50"));
            foreach (var action in new[] { "stop", "start", "restart" })
                await PrintAsync(action, SendAsync(client, HttpMethod.Post, server + "/" + action));
            await PrintAsync("mods", client.GetAsync(server + "/mods"));
            await PrintAsync("stage-mod", SendAsync(client, HttpMethod.Post, server + "/mods", new { action = "Add", projectId = "example" }));
            await PrintAsync("world-restore", SendAsync(client, HttpMethod.Post, server + "/world/restore?backupId=missing"));
            await PrintAsync("ui-language", client.GetAsync("/api/ui-language"));
            await PrintAsync("full-debug-logs", client.GetAsync("/api/full-debug-logs"));
            await PrintAsync("report-wrong-router", SendAsync(client, HttpMethod.Post, "/api/ports/report-wrong-router", new { wrongRouter = true }));
            await PrintAsync("ports-retry", SendAsync(client, HttpMethod.Post, "/api/ports/retry"));
            await PrintAsync("developer-log", SendAsync(client, HttpMethod.Post, "/api/support/developer-log", new { description = "The server list does not refresh." }));
            await PrintAsync("schedule", SendAsync(client, HttpMethod.Patch, "/api/schedule", new { enabled = false }));
            await PrintAsync("empty-sleep", SendAsync(client, HttpMethod.Patch, "/api/empty-sleep", new { enabled = false, delayMinutes = 30 }));
            await PrintAsync("update", client.GetAsync("/api/update"));
        }

        // With a password set, a remote caller needs the cookie the login hands out.
        var store = new WebAccessPasswordStore(paths);
        await store.SetAsync(Password);
        try
        {
            using var factory = new WebFactory(IPAddress.Parse("203.0.113.7"));
            var client = factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
            await PrintAsync("remote-dashboard", client.GetAsync("/api/dashboard"));
            await PrintAsync("remote-login-wrong", SendAsync(client, HttpMethod.Post, "/api/access/login", new { password = "wrong", remember = false }));
            var login = await SendAsync(client, HttpMethod.Post, "/api/access/login", new { password = Password, remember = false });
            Console.WriteLine("remote-login " + (int)login.StatusCode);
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/dashboard");
            request.Headers.Add("Cookie", login.Headers.GetValues("Set-Cookie").First().Split(';')[0]);
            await PrintAsync("remote-dashboard-signed-in", client.SendAsync(request));
        }
        finally
        {
            await store.ClearAsync();
        }

        await service.SendAsync(PipeOperation.ShutdownServiceAndGames);
        Console.WriteLine("shutdown");
        return 0;
    }

    private static async Task PrintAsync(string family, Task<HttpResponseMessage> response) =>
        Console.WriteLine(family + " " + (int)(await response).StatusCode);

    /// <summary>A state change as the page sends it: same origin, with the CSRF token.</summary>
    private static async Task<HttpResponseMessage> SendAsync(HttpClient client, HttpMethod method, string path, object? body = null)
    {
        var token = (await client.GetFromJsonAsync<JsonElement>("/api/security/csrf")).GetProperty("token").GetString();
        using var request = new HttpRequestMessage(method, path);
        request.Headers.Add("Origin", "http://localhost");
        request.Headers.Add(WebRequestSecurity.CsrfHeaderName, token);
        if (body is not null) request.Content = JsonContent.Create(body);
        return await client.SendAsync(request);
    }
}
