/*
 * Checks the activity ledger store in a temporary home. A second save under the same activity id
 * replaces the first. A terminal status below full progress is refused. Startup recovery closes
 * running entries and moves an unreadable ledger aside.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Tests.Core;

public sealed class PeldedexActivityStoreTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("peldedex-activity-").FullName;
    /// <summary>
    /// Paths is discovered afresh on each access from the same home, so every store instance uses
    /// the same ledger files.
    /// </summary>
    private PeldedexPaths Paths => PeldedexPaths.Discover(_home, _home);

    public void Dispose() => Directory.Delete(_home, recursive: true);

    /// <summary>
    /// A running backup activity of the system profile at 10 percent, with equal start and update
    /// times and no completion time.
    /// </summary>
    private static PeldedexActivityItem Running(DateTimeOffset now) => new()
    {
        ActivityId = Guid.NewGuid(),
        ProfileId = PeldedexActivityItem.SystemProfileId,
        PackageId = "peldedex",
        DisplayName = "Peldedex",
        Operation = PeldedexActivityOperation.ServerBackup,
        Status = PeldedexActivityStatus.Running,
        Title = "Backup",
        Message = "Backing up.",
        ProgressPercent = 10,
        StartedAtUtc = now,
        UpdatedAtUtc = now,
    };

    [Fact]
    public async Task ASavedActivityIsReadBackAndASecondSaveReplacesIt()
    {
        await using var store = new PeldedexActivityStore(Paths);
        var now = DateTimeOffset.UtcNow;
        var running = Running(now);
        await store.SaveAsync(running);
        // The same ActivityId is saved again as completed at 100 percent. Exactly one entry must
        // remain, holding the later status.
        await store.SaveAsync(running with
        {
            Status = PeldedexActivityStatus.Completed,
            ProgressPercent = 100,
            CompletedAtUtc = now,
        });

        var stored = Assert.Single((await store.GetRecentAsync()).Activities);
        Assert.Equal(PeldedexActivityStatus.Completed, stored.Status);
        Assert.Equal(running.ActivityId, stored.ActivityId);
    }

    [Fact]
    public async Task ATerminalActivityBelowFullProgressIsRefused()
    {
        await using var store = new PeldedexActivityStore(Paths);
        var now = DateTimeOffset.UtcNow;
        // Failed is terminal, so a progress of 10 must be refused even with CompletedAtUtc set.
        await Assert.ThrowsAsync<InvalidDataException>(() => store.SaveAsync(Running(now) with
        {
            Status = PeldedexActivityStatus.Failed,
            CompletedAtUtc = now,
        }));
    }

    [Fact]
    public async Task StartupClosesRunningEntriesAndSetsAsideAnUnreadableLedger()
    {
        // The running entry counts as one interrupted activity and becomes Unavailable. This first
        // store is disposed before the ledger file is overwritten, so the second instance reads
        // the damaged file.
        await using (var store = new PeldedexActivityStore(Paths))
        {
            await store.SaveAsync(Running(DateTimeOffset.UtcNow));
            var recovery = await store.RecoverForServiceStartupAsync();
            Assert.Equal(1, recovery.InterruptedActivityCount);
            var closed = Assert.Single((await store.GetRecentAsync()).Activities);
            Assert.Equal(PeldedexActivityStatus.Unavailable, closed.Status);
        }

        // Faced with unparseable JSON, recovery must report a data-loss warning, keep the bad file
        // at the invalid-ledger path, and start with an empty list.
        await File.WriteAllTextAsync(Paths.PeldedexActivityLedgerPath, "{ not json");
        await using (var store = new PeldedexActivityStore(Paths))
        {
            var recovery = await store.RecoverForServiceStartupAsync();
            Assert.NotNull(recovery.DataLossWarning);
            Assert.True(File.Exists(Paths.PeldedexActivityInvalidLedgerPath));
            Assert.Empty((await store.GetRecentAsync()).Activities);
        }
    }
}
