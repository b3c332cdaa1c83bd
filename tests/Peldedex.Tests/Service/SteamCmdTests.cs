/*
 * Covers two parts of SteamCMD handling. The first is the process runner: it starts a plan's
 * executable with its argument list, sends both output streams line by line to a callback and
 * returns the exit code. The second is the workshop downloader, which must refuse to work while
 * the portable SteamCMD process query reports Running. In that test the bootstrapper's archive
 * download throws and its verifier accepts any file, so the outcome depends only on the process
 * state.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Peldedex.Core.Mods;
using Peldedex.Core.Paths;
using Peldedex.Service.Mods;
using Peldedex.Service.SteamCmd;
using Xunit;

namespace Peldedex.Tests.Service;

/// <summary>
/// Tests in the same xUnit collection run one at a time, so this class never starts helper
/// processes in parallel with the others in that collection.
/// </summary>
[Collection("Helper processes")]
public sealed class SteamCmdTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "peldedex-steamcmd-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, true);
    }

    [Fact]
    public async Task RunnerPassesEachArgumentWholeAndReturnsTheExitCode()
    {
        Directory.CreateDirectory(_root);
        var lines = new List<string>();
        // The shell script prints its first positional argument. Because "sh" fills $0, $1 is the
        // whole string "+force_install_dir /a b", which shows the runner passes an argument
        // containing a space as a single argument.
        var plan = new SteamCmdInstallPlan("/bin/sh", _root, ["-c", "echo \"$1\"; echo err >&2; exit 7", "sh", "+force_install_dir /a b"]);

        // Lines from stdout and stderr both reach the callback, and the order between the two
        // streams is not fixed.
        var exit = await new SystemSteamCmdProcessRunner().RunAsync(plan, line => { lines.Add(line); return Task.CompletedTask; }, CancellationToken.None);

        Assert.Equal(7, exit);
        // The lines are sorted before comparing, so the assertion does not depend on which
        // stream's line arrived first.
        Assert.Equal(["+force_install_dir /a b", "err"], lines.Order());
    }

    [Fact]
    public async Task WorkshopDownloadIsRefusedWhileThePortableSteamCmdRuns()
    {
        var paths = PeldedexPaths.Discover(_root, _root);
        var executable = paths.ResolveRootRelative("Runtime/SteamCMD/steamcmd.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(executable)!);
        // A one-byte file only gives the expected path something to exist; the accepting verifier
        // approves it whatever its content.
        File.WriteAllBytes(executable, [1]);
        var bootstrapper = new SteamCmdBootstrapper(paths, new NoDownloads(), new AcceptingVerifier());
        var downloader = new SteamWorkshopDownloader(paths, bootstrapper, NullLogger<SteamWorkshopDownloader>.Instance, new FixedQuery(PortableSteamCmdProcessState.Running));

        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            downloader.DownloadAsync(892970, "123", new ModContentStore(Path.Combine(_root, "cache")), null, CancellationToken.None));

        // Only the word "busy" is checked, so the rest of the message can change freely.
        Assert.Contains("busy", refused.Message);
    }

    private sealed class FixedQuery(PortableSteamCmdProcessState state) : IPortableSteamCmdProcessQuery
    {
        public PortableSteamCmdProcessState GetState(string expectedExecutable) => state;
    }

    private sealed class AcceptingVerifier : ISteamCmdExecutableVerifier
    {
        public SteamCmdExecutableVerification Verify(string executablePath) => new("Valve", "test");
    }

    private sealed class NoDownloads : ISteamCmdArchiveDownloader
    {
        /// <summary>
        /// Throws, so the test fails if the bootstrapper ever tries to fetch an archive instead of
        /// using the file already in place.
        /// </summary>
        public Task DownloadAsync(Uri source, Stream destination, long maximumBytes, Func<long, long?, CancellationToken, Task> progress, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("No download is expected.");
    }
}
