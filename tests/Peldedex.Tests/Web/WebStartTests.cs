/*
 * Starts Peldedex.Web as its own process with --home on a new folder and no Service, waits for it
 * to write its port under that root, and checks that health answers 503 on that port.
 */
using System.Diagnostics;
using System.Net;
using Peldedex.Core.Networking;
using Peldedex.Core.Paths;
using Peldedex.Tests.Service.Pipe;

namespace Peldedex.Tests.Web;

/// <summary>
/// The Web started as the Desktop starts it, `Peldedex.Web --home &lt;root&gt;`, with no Service on
/// that root.
/// </summary>
public sealed class WebStartTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("peldedex-web-start-").FullName;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    [Fact]
    public async Task HomeCommandRecordsItsPortUnderThatRootAndHealthAnswers503()
    {
        using var web = Process.Start(ServiceStartTests.Start(ServiceStartTests.DotnetHost(), false,
            "exec", Path.Combine(AppContext.BaseDirectory, "Peldedex.Web.dll"), "--home", _home))!;
        try
        {
            var paths = PeldedexPaths.Discover(AppContext.BaseDirectory, _home);
            // The port is written once the listener has started.
            for (var attempt = 0; !File.Exists(LocalWebPortSelection.GetPath(paths)) && attempt < 120; attempt++)
                await Task.Delay(250);
            Assert.True(File.Exists(LocalWebPortSelection.GetPath(paths)));
            var port = LocalWebPortSelection.ReadOrDefault(paths);
            // The recorded port must lie in the 8080–8099 range.
            Assert.InRange(port, 8080, 8099);
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var health = await client.GetAsync($"http://127.0.0.1:{port}/api/health");
            Assert.Equal(HttpStatusCode.ServiceUnavailable, health.StatusCode);
        }
        finally
        {
            // The process is killed whether or not the asserts pass, and awaited so the folder can
            // be deleted.
            web.Kill(entireProcessTree: true);
            await web.WaitForExitAsync();
        }
    }
}
