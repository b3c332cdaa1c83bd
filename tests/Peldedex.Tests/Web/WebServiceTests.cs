/*
 * Runs the real Service and Web as separate processes against one new root and checks each Web
 * route family through them. The Service starts with --home on a temporary folder; the whole test
 * output is copied to <home>/App/Web and the test assembly is run there in its web-client mode.
 * That client prints one "name value" line per check, and the test reads them all into a
 * dictionary and asserts on each. The finally block kills whichever process is still running.
 */
using System.Diagnostics;
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using Peldedex.Tests.Service.Pipe;

namespace Peldedex.Tests.Web;

/// <summary>
/// The Web against a running Service: the Service starts as its program does (`--home` a new
/// directory) and the Web runs from inside that root, in <see cref="WebClientProgram"/>.
/// </summary>
[Collection(ServiceStartTests.Collection)]
public sealed class WebServiceTests : IDisposable
{
    /// <summary>
    /// A new directory per test instance, removed on Dispose.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("peldedex-web-").FullName;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    [Fact]
    public async Task EachRouteFamilyReachesTheServiceAndARemoteCallerNeedsTheLogin()
    {
        var output = AppContext.BaseDirectory;
        using var service = Process.Start(ServiceStartTests.Start(ServiceStartTests.DotnetHost(), false,
            "exec", Path.Combine(output, "Peldedex.Service.dll"), "--home", _home))!;
        Process? client = null;
        try
        {
            // The Web stands in <home>/App/Web as installed, under the root's marker.
            File.WriteAllText(Path.Combine(_home, PeldedexPaths.RootMarkerFileName), OfficialEndpointOptionsLoader.PortableRootMarkerContents);
            var web = Path.Combine(_home, "App", "Web");
            // The Web finds its root by its own location, so the binaries must sit inside the
            // root.
            CopyDirectory(output, web);
            var host = ServiceStartTests.ClientHost(web);
            // The test assembly's web-client mode gets the home path and prints its results on
            // standard output.
            client = Process.Start(ServiceStartTests.Start(host, true, "exec",
                Path.Combine(web, "Peldedex.Tests.dll"), "web-client", _home))!;
            // One three-minute limit covers reading the output and both process waits.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            // Each line splits at its first space into name and value; a line with no space maps
            // to an empty value, and a repeated name makes ToDictionary throw.
            var answers = (await client.StandardOutput.ReadToEndAsync(timeout.Token))
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(' ', 2))
                .ToDictionary(parts => parts[0], parts => parts.ElementAtOrDefault(1) ?? string.Empty);
            await client.WaitForExitAsync(timeout.Token);

            Assert.Equal(0, client.ExitCode);
            Assert.Equal(_home, answers["root"]);
            Assert.Equal("200", answers["health"]);
            Assert.Equal("200", answers["dashboard"]);
            // The dashboard shows the servers the Service lists.
            Assert.Equal(answers["listed"], answers["servers"]);
            Assert.Equal("200", answers["ui-language"]);
            // Every family reached the Service: it answered or refused (400); none found it
            // unavailable (503) or failed inside the Web (500).
            foreach (var family in new[] { "log", "stop", "start", "restart", "mods", "stage-mod", "world-restore",
                         "full-debug-logs", "report-wrong-router", "ports-retry", "developer-log", "schedule",
                         "empty-sleep", "update" })
                Assert.True(answers[family] is "200" or "400", family + " answered " + answers[family]);
            Assert.Equal("401", answers["remote-dashboard"]);
            Assert.Equal("401", answers["remote-login-wrong"]);
            Assert.Equal("200", answers["remote-login"]);
            Assert.Equal("200", answers["remote-dashboard-signed-in"]);
            Assert.True(answers.ContainsKey("shutdown"));
            // The Service must exit within the same time limit once the client has finished.
            await service.WaitForExitAsync(timeout.Token);
        }
        finally
        {
            if (client is { HasExited: false })
            {
                client.Kill(entireProcessTree: true);
            }

            client?.Dispose();
            if (!service.HasExited)
            {
                service.Kill(entireProcessTree: true);
            }
        }
    }

    /// <summary>
    /// Folders are created before files so every copy has its parent; the explicit CreateDirectory
    /// covers a source with no subfolders, and File.Copy throws if a file already exists.
    /// </summary>
    private static void CopyDirectory(string from, string to)
    {
        foreach (var directory in Directory.EnumerateDirectories(from, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(to, Path.GetRelativePath(from, directory)));
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(to, Path.GetRelativePath(from, file)));
    }
}
