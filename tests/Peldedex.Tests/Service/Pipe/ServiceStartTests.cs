using System.Diagnostics;

namespace Peldedex.Tests.Service.Pipe;

/// <summary>
/// Starts Peldedex.Service as its program does (`--home` a new directory) and talks to it through
/// its pipe from a client process whose executable stands inside that root, the only clients the
/// Service identifies.
/// </summary>
[Collection(Collection)]
public sealed class ServiceStartTests : IDisposable
{
    /// <summary>The Service's pipe name is fixed, so the tests that start a Service run one at a time.</summary>
    internal const string Collection = "Service process";

    private readonly string _home = Directory.CreateTempSubdirectory("peldedex-service-").FullName;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    [Fact]
    public async Task AClientInTheRootGetsAnswersAndARefusalAndShutdownEndsTheService()
    {
        var (exitCode, lines, serviceExitCode) = await RunClientAsync("pipe-client");

        Assert.Equal(0, exitCode);
        Assert.StartsWith("ping ", lines[0]);
        Assert.Equal("compatible", lines[1]);
        Assert.Equal("servers 0", lines[2]);
        Assert.Equal("refused Duplicating a server is available only in verified Peldedex Desktop on this PC.", lines[3]);
        Assert.Equal("shutdown", lines[4]);
        Assert.Equal(0, serviceExitCode);
    }

    /// <summary>All Day turned off through the pipe: the scheduler's next tick holds the host awake and the Service still answers;
    /// a wake-timer schedule and the Managed Ports status answer with results.</summary>
    [Fact]
    public async Task TurningAllDayOffLeavesTheServiceAnsweringPastASchedulerTick()
    {
        var (exitCode, lines, _) = await RunClientAsync("schedule-client");

        Assert.Contains("\"allDay\":false", File.ReadAllText(Path.Combine(_home, "Config", "host-schedule.json")));
        Assert.Equal((0, "answers"), (exitCode, lines[^3]));
        // Off Windows the start's stand-ins answer for PowerCfg, the wake timer and the adapter.
        Assert.Equal("wake timers Enabled", lines[^2]);
        Assert.StartsWith("ports Managed Ports is turned off.", lines[^1]);
    }

    /// <summary>The Service's own sampling fills the performance dashboard with processor use and memory.</summary>
    [Fact]
    public async Task ThePerformanceDashboardGetsTheHostsSamples()
    {
        var (exitCode, lines, _) = await RunClientAsync("performance-client");

        Assert.Equal(0, exitCode);
        Assert.Equal(["cpu True", "memory True"], lines[1..]);
    }

    /// <summary>Starts the Service, runs the client in the given mode to its end and, when it ended well (it shuts the
    /// Service down), waits for the Service to end; a Service still running is killed.</summary>
    private async Task<(int ExitCode, string[] Lines, int? ServiceExitCode)> RunClientAsync(string mode)
    {
        using var service = StartService();
        try
        {
            using var client = StartClient(mode);
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
            var lines = (await client.StandardOutput.ReadToEndAsync(timeout.Token)).Split('\n', StringSplitOptions.RemoveEmptyEntries);
            await client.WaitForExitAsync(timeout.Token);
            if (client.ExitCode == 0)
            {
                await service.WaitForExitAsync(timeout.Token);
            }

            return (client.ExitCode, lines, service.HasExited ? service.ExitCode : null);
        }
        finally
        {
            if (!service.HasExited)
            {
                service.Kill(entireProcessTree: true);
            }
        }
    }

    private Process StartService() =>
        Process.Start(Start(DotnetHost(), false, "exec", Path.Combine(AppContext.BaseDirectory, "Peldedex.Service.dll"), "--home", _home))!;

    /// <summary>This test assembly run as the pipe client in the given mode, from inside the root.</summary>
    private Process StartClient(string mode)
    {
        var output = AppContext.BaseDirectory;
        return Process.Start(Start(ClientHost(Path.Combine(_home, "App", "Client")), true, "exec",
            "--runtimeconfig", Path.Combine(output, "Peldedex.Tests.runtimeconfig.json"),
            "--depsfile", Path.Combine(output, "Peldedex.Tests.deps.json"),
            Path.Combine(output, "Peldedex.Tests.dll"), mode, _home))!;
    }

    /// <summary>
    /// A copy of the dotnet host inside the root runs the client; the runtime it loads stays where
    /// it is installed.
    /// </summary>
    internal static string ClientHost(string clientDirectory)
    {
        var dotnet = DotnetHost();
        Directory.CreateDirectory(clientDirectory);
        var clientHost = Path.Combine(clientDirectory, "dotnet");
        File.Copy(dotnet, clientHost);
        var dotnetRoot = Path.GetDirectoryName(dotnet)!;
        Directory.CreateSymbolicLink(Path.Combine(clientDirectory, "host"), Path.Combine(dotnetRoot, "host"));
        Directory.CreateSymbolicLink(Path.Combine(clientDirectory, "shared"), Path.Combine(dotnetRoot, "shared"));
        return clientHost;
    }

    internal static ProcessStartInfo Start(string fileName, bool readOutput, params string[] arguments)
    {
        var start = new ProcessStartInfo(fileName) { RedirectStandardOutput = readOutput, UseShellExecute = false };
        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        return start;
    }

    /// <summary>The dotnet host that runs these tests, with any link resolved.</summary>
    internal static string DotnetHost()
    {
        var path = Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? Environment.ProcessPath!;
        return File.ResolveLinkTarget(path, returnFinalTarget: true)?.FullName ?? path;
    }
}
