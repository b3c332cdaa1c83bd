/*
 * Runs PeldedexEditionCoordinator against a temporary Peldedex home and an in-memory server
 * inventory to check demo limits, the demo test-length setting and the move from demo to full.
 * Each coordinator gets a BuildEditionSource that marks the build as demo or not. The coordinator
 * reads servers, their process start times and backup counts from the inventory. It keeps its
 * state in EditionStatePath, which is how a later full-build coordinator learns that it came from
 * demo.
 */
using Peldedex.Core.Edition;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;
using Peldedex.Service.Edition;

namespace Peldedex.Tests.Service;

public class EditionCoordinatorTests : IDisposable
{
    /// <summary>
    /// A new GUID per test-class instance gives each test its own home folder, so the state file
    /// from one test never leaks into another.
    /// </summary>
    private readonly string _home = Path.Combine(Path.GetTempPath(), "peldedex-edition-" + Guid.NewGuid().ToString("N"));
    private readonly PeldedexPaths _paths;
    private readonly Inventory _inventory = new();

    public EditionCoordinatorTests()
    {
        _paths = PeldedexPaths.Discover(AppContext.BaseDirectory, _home);
        _paths.EnsureDirectories();
    }

    /// <summary>
    /// Deletes the whole home, including the edition state file and the demo settings written by
    /// the tests.
    /// </summary>
    public void Dispose() => Directory.Delete(_home, recursive: true);

    [Fact]
    public async Task DemoBuildLimitsGamesFeaturesAndTimesRunningServers()
    {
        // Five minutes in the past, so the timer check below can tell whether the timer starts at
        // the process start or later.
        var started = DateTimeOffset.UtcNow.AddMinutes(-5);
        _inventory.Running[Guid.NewGuid()] = started;
        var coordinator = new PeldedexEditionCoordinator(new BuildEditionSource(_paths, demoBuild: true), _inventory, _paths);

        var status = await coordinator.GetStatusAsync(CancellationToken.None);

        Assert.True(status.IsDemo);
        Assert.Equal(PeldedexLimitReason.DemoBuild, status.LimitedBecause);
        // With no settings file, a demo start allows 120 minutes, and RunLimit carries the same
        // value as a TimeSpan.
        Assert.Equal(120, status.MinutesPerStart);
        Assert.Equal(TimeSpan.FromMinutes(120), coordinator.RunLimit);
        var timer = Assert.Single(status.RunTimers);
        // The process predates the demo clock, so it is timed from the clock's start.
        Assert.True(timer.StartedAtUtc > started);
        Assert.Equal(timer.StartedAtUtc.AddMinutes(120), timer.StopsAtUtc);
        // An empty list of games is allowed even in demo, while the single game below is refused.
        coordinator.EnsureCanAddGame([]);
        Assert.Throws<DemoLimitException>(() => coordinator.EnsureCanAddGame(["Valheim"]));
        Assert.Throws<DemoLimitException>(() => coordinator.ThrowIfHeld(HeldBackFeatureIds.OffsiteBackups));
        // Asking for the status is enough to write the edition state file.
        Assert.True(File.Exists(_paths.EditionStatePath));
    }

    [Fact]
    public async Task DemoTestLengthAppliesOnlyWithinItsRange()
    {
        // A value of 3 lies within the accepted range, so it replaces the default length.
        File.WriteAllText(_paths.DemoTestSettingsPath, """{"testMinutesPerStart": 3}""");
        var coordinator = new PeldedexEditionCoordinator(new BuildEditionSource(_paths, demoBuild: true), _inventory, _paths);
        Assert.Equal(3, (await coordinator.GetStatusAsync(CancellationToken.None)).MinutesPerStart);

        // A value of 500 is outside the range, so the default of 120 minutes is used again rather
        // than the setting.
        File.WriteAllText(_paths.DemoTestSettingsPath, """{"testMinutesPerStart": 500}""");
        Assert.Equal(120, (await coordinator.GetStatusAsync(CancellationToken.None)).MinutesPerStart);
    }

    [Fact]
    public async Task MovingFromDemoToFullKeepsAnUpgradeSummaryUntilAcknowledged()
    {
        _inventory.Running[Guid.NewGuid()] = DateTimeOffset.UtcNow;
        // This demo coordinator only writes the demo state to disk, so the full coordinator
        // created next finds it and reports CameFromDemo.
        await new PeldedexEditionCoordinator(new BuildEditionSource(_paths, demoBuild: true), _inventory, _paths)
            .GetStatusAsync(CancellationToken.None);
        var full = new PeldedexEditionCoordinator(new BuildEditionSource(_paths, demoBuild: false), _inventory, _paths);

        var status = await full.GetStatusAsync(CancellationToken.None);

        Assert.False(status.IsDemo);
        Assert.True(status.CameFromDemo);
        // The inventory reports 2 backups for its only server, and the summary carries that 2.
        Assert.Equal(2, status.Upgrade!.LocalBackupsKept);
        Assert.Single(status.Upgrade.RunningServersKeptRunning);
        full.ThrowIfHeld(HeldBackFeatureIds.OffsiteBackups);
        // After acknowledging, the stored summary is dropped, so the next status has no Upgrade.
        await full.AcknowledgeUpgradeAsync(CancellationToken.None);
        Assert.Null((await full.GetStatusAsync(CancellationToken.None)).Upgrade);
    }

    /// <summary>
    /// Every id in Running is listed as a server named after its GUID, is reported as running since
    /// its stored time, and has 2 local backups.
    /// </summary>
    private sealed class Inventory : IEditionInventory
    {
        internal Dictionary<Guid, DateTimeOffset> Running { get; } = new();

        public Task<IReadOnlyList<(Guid ProfileId, string Name)>> ListServersAsync(CancellationToken cancellationToken) =>
            Task.FromResult<IReadOnlyList<(Guid, string)>>(Running.Keys.Select(id => (id, "Server " + id)).ToArray());

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for an id that is not in Running, so
        /// only listed ids may be asked for.
        /// </summary>
        public Task<ServerStatus?> GetStatusAsync(Guid profileId, CancellationToken cancellationToken) =>
            Task.FromResult<ServerStatus?>(new ServerStatus
            {
                ProfileId = profileId,
                State = ServerState.Running,
                ProcessStartedAtUtc = Running[profileId],
            });

        public Task<int> CountLocalBackupsAsync(Guid profileId, CancellationToken cancellationToken) => Task.FromResult(2);
    }
}
