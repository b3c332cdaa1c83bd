/*
 * Exercises WorldRollbackCoordinator and WorldRollbackPointStore inside a fresh temporary home,
 * using a fake IWorldRollbackServers that records the stop, restore and start calls it receives.
 * The first test captures a point, changes the save, rolls back and checks both the file content
 * and the order of those calls. The second test writes a restore journal and aside folder by hand,
 * as an interrupted restore would leave them, and checks that recovery returns the world to its
 * pre-restore files.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Peldedex.Core.Backup;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service.Backups;

namespace Peldedex.Tests.Service;

/// <summary>
/// Each test instance gets its own temporary directory, and Dispose deletes it recursively, so the
/// settings, points and journals the stores write never reach another test.
/// </summary>
public sealed class WorldRollbackTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("peldedex-rollback-").FullName;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    [Fact]
    public async Task ARollbackStopsTheServerPutsBackThePointAndStartsItAgain()
    {
        var paths = PeldedexPaths.Discover(_home, _home);
        var profileId = Guid.NewGuid();
        var saves = Path.Combine(_home, "saves");
        Directory.CreateDirectory(Path.Combine(saves, "worlds"));
        File.WriteAllText(Path.Combine(saves, "worlds", "main.wld"), "first");
        var servers = new Servers(new WorldRollbackTarget(profileId, "Test", new GameAdapterLiveRollbackDefinition { Method = GameAdapterLiveRollbackMethod.CopyFinishedSave },
            saves, new WorldRollbackSelection(["worlds/**/*"], [])));
        var settings = new WorldRollbackSettingsStore(paths);
        await settings.SaveAsync(profileId, true, CancellationToken.None);
        var store = new WorldRollbackPointStore(paths);
        var coordinator = new WorldRollbackCoordinator(store, settings, servers, NullLogger<WorldRollbackCoordinator>.Instance);

        // The point is captured while main.wld holds "first", and the file then changes to
        // "second", so a working rollback shows up as the content going back to "first".
        Assert.Equal(WorldRollbackCaptureOutcome.Created, await coordinator.CaptureIfDueAsync(profileId, CancellationToken.None));
        File.WriteAllText(Path.Combine(saves, "worlds", "main.wld"), "second");
        // Single also asserts that the capture produced exactly one point.
        var point = store.List(profileId).Single();

        var result = await coordinator.RollBackAsync(new RollBackWorldPayload(profileId, point.PointId), null, CancellationToken.None);

        Assert.Equal("first", File.ReadAllText(Path.Combine(saves, "worlds", "main.wld")));
        // The fake's Calls list proves the restore ran only between stopping and restarting the
        // server.
        Assert.Equal(["stop", "restore", "start"], servers.Calls);
        Assert.True(result.Restarted);
        // This value is the fixed string the fake's RestoreWhileStoppedAsync returns, passed
        // through by the coordinator.
        Assert.Equal("safety.zip", result.SafetyBackupId);
    }

    [Fact]
    public void RecoveryRemovesPointFilesTheWorldDidNotHave()
    {
        var store = new WorldRollbackPointStore(PeldedexPaths.Discover(_home, _home));
        var profileId = Guid.NewGuid();
        var saves = Path.Combine(_home, "saves", "worlds");
        // The aside folder sits in the profile's point directory under the store's own prefix,
        // where the journal below points.
        var aside = Path.Combine(store.DirectoryOf(profileId), WorldRollbackPointStore.AsidePrefix + "1");
        Directory.CreateDirectory(saves);
        Directory.CreateDirectory(Path.Combine(aside, "worlds"));
        // The process died after the current main.wld went aside and both point files were copied in.
        File.WriteAllText(Path.Combine(aside, "worlds", "main.wld"), "current");
        File.WriteAllText(Path.Combine(saves, "main.wld"), "point");
        File.WriteAllText(Path.Combine(saves, "extra.wld"), "point");
        // The journal lists both point files as restored into destination (the saves folder), so
        // recovery puts main.wld back from aside and deletes extra.wld, which has no aside copy.
        File.WriteAllText(Path.Combine(store.DirectoryOf(profileId), WorldRollbackPointStore.RestoreJournalName), JsonSerializer.Serialize(
            new { destination = Path.GetDirectoryName(saves), aside, restored = new[] { "worlds/main.wld", "worlds/extra.wld" } }));

        Assert.True(store.RecoverIncompleteRestore(profileId));
        Assert.Equal(["main.wld"], Directory.GetFiles(saves).Select(Path.GetFileName));
        Assert.Equal("current", File.ReadAllText(Path.Combine(saves, "main.wld")));
    }

    /// <summary>
    /// The server is reported running with one player, save commands always succeed, and exclusive
    /// operations run at once, so nothing delays or refuses the rollback.
    /// </summary>
    private sealed class Servers(WorldRollbackTarget target) : IWorldRollbackServers
    {
        private bool _running = true;
        public List<string> Calls { get; } = [];

        public Task<IReadOnlyList<Guid>> ListAsync(CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<Guid>>([target.ProfileId]);
        public Task<WorldRollbackTarget> ResolveAsync(Guid profileId, CancellationToken cancellationToken) => Task.FromResult(target);
        public Task<bool> IsRunningAsync(Guid profileId, CancellationToken cancellationToken) => Task.FromResult(_running);
        public Task<int?> OnlinePlayersAsync(Guid profileId, CancellationToken cancellationToken) => Task.FromResult<int?>(1);
        public Task<bool> TrySendSaveCommandsAsync(Guid profileId, IReadOnlyList<string> commands, CancellationToken cancellationToken) => Task.FromResult(true);
        public Task<T> TryRunExclusiveAsync<T>(Func<CancellationToken, Task<T>> operation, T busy, CancellationToken cancellationToken) => operation(cancellationToken);
        public Task StopAsync(Guid profileId, CancellationToken cancellationToken) { Calls.Add("stop"); _running = false; return Task.CompletedTask; }
        public Task StartAsync(Guid profileId, CancellationToken cancellationToken) { Calls.Add("start"); _running = true; return Task.CompletedTask; }
        public Task<IReadOnlyList<string>> RunningInstallProcessesAsync(Guid profileId, CancellationToken cancellationToken) => Task.FromResult<IReadOnlyList<string>>([]);

        /// <summary>
        /// Both hooks are called in order before apply, and no real safety backup is made.
        /// </summary>
        public async Task<string> RestoreWhileStoppedAsync(Guid profileId, Func<CancellationToken, Task> apply, Action beforeSafetyBackup, Action beforeApply, CancellationToken cancellationToken)
        {
            Calls.Add("restore");
            beforeSafetyBackup();
            beforeApply();
            await apply(cancellationToken);
            return "safety.zip";
        }
    }
}
