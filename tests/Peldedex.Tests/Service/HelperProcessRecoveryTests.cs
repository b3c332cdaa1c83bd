/*
 * Exercises HelperProcessRecoveryService across two starts, using two real sleep processes, so a
 * sleep command must be on the path. Helpers adopted into PeldedexHelperProcesses after the first
 * start and still held at the next start are ended, while released ones are left running.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using Peldedex.Core.Paths;
using Peldedex.Service.Hosting;

namespace Peldedex.Tests.Service;

// PeldedexHelperProcesses records every adopted helper process-wide, and the recovery ends them, so the
// tests that adopt helpers run one at a time.
[Collection("Helper processes")]
public class HelperProcessRecoveryTests : IDisposable
{
    private readonly string _home = Path.Combine(Path.GetTempPath(), "peldedex-helpers-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(_home, recursive: true);

    [Fact]
    public async Task NextStartEndsAHelperLeftRunningAndForgetsReleasedOnes()
    {
        var paths = PeldedexPaths.Discover(AppContext.BaseDirectory, _home);
        paths.EnsureDirectories();
        var recovery = new HelperProcessRecoveryService(paths, NullLogger<HelperProcessRecoveryService>.Instance);
        // The first start runs before any helper is adopted, so it has nothing to end.
        await recovery.StartAsync(CancellationToken.None);
        using var leftover = Process.Start("sleep", "60");
        using var released = Process.Start("sleep", "60");
        PeldedexHelperProcesses.Adopt(leftover, "left behind", true);
        PeldedexHelperProcesses.Adopt(released);
        // Released right after adoption, so the next recovery must leave it alone.
        PeldedexHelperProcesses.Release(released);

        await recovery.StartAsync(CancellationToken.None);

        // Waits up to five seconds for the second start to end the leftover helper.
        Assert.True(leftover.WaitForExit(5000));
        Assert.False(released.HasExited);
        // The released helper survives the recovery and is killed here so it does not outlive the
        // test.
        released.Kill();
    }
}
