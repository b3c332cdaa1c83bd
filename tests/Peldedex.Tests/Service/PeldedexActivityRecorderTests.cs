/*
 * Exercises two pieces of activity bookkeeping against real instances. The first is
 * PeldedexActivityRecorder writing rows into a PeldedexActivityStore kept in a temporary home. The
 * second is ActivityStopRegistry deciding whether, and how often, a stop request reaches a
 * registered action. Recorder tests open a row, advance or close it, then read the store back and
 * expect exactly one row with the final status and message. The registry test drives one
 * registration through blocked, first-stop, repeated-stop and unknown-id requests in sequence,
 * because each step depends on the state the previous one left.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Service.Activity;

namespace Peldedex.Tests.Service;

public sealed class PeldedexActivityRecorderTests : IDisposable
{
    /// <summary>
    /// A fresh, uniquely named folder for each test instance is used as both discovery roots, so
    /// stores from different tests never share files; Dispose removes it with everything written
    /// under it.
    /// </summary>
    private readonly string _home = Directory.CreateTempSubdirectory("peldedex-recorder-").FullName;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    [Fact]
    public async Task AStoppedOperationClosesItsRowAsStoppedInTheStore()
    {
        await using var store = new PeldedexActivityStore(PeldedexPaths.Discover(_home, _home));
        var recorder = new PeldedexActivityRecorder(store);

        var row = await recorder.BeginSystemAsync(
            PeldedexActivityOperation.Diagnostics, "Diagnostics", "Collecting.", CancellationToken.None);
        // The row returned by the progress report replaces the local one, and that updated row is
        // the one the completion closes.
        row = await recorder.ReportSystemProgressAsync(row, "Half way.", 50);
        // Completing with a cancellation exception is what turns the row into Stopped, with the
        // stored message built from the row's title.
        await recorder.CompleteExceptionAsync(row, new OperationCanceledException());

        var stored = Assert.Single((await store.GetRecentAsync()).Activities);
        Assert.Equal(PeldedexActivityStatus.Stopped, stored.Status);
        Assert.Equal("Diagnostics was stopped.", stored.Message);
    }

    [Fact]
    public async Task AnImportClosesItsRowWithWhatItCopiedAndTheSettingsItApplied()
    {
        await using var store = new PeldedexActivityStore(PeldedexPaths.Discover(_home, _home));
        var recorder = new PeldedexActivityRecorder(store);
        var row = await recorder.BeginSystemAsync(
            PeldedexActivityOperation.WorldImport, "Importing worlds", "Importing.", CancellationToken.None);

        // The arguments are two worlds, 14 files, 4096 bytes, a safety backup made and Valley as
        // the active world. The assertions below trace each of them into the stored message and
        // columns, with the 3 applied settings ending the sentence.
        await recorder.CompleteImportAsync(row, 2, 14, 4096, true, "Valley",
            new Peldedex.Core.Ipc.WorldImportSettingsApplyResult(Peldedex.Core.Ipc.WorldImportSettingsApplyStatus.Applied, 3));

        var stored = Assert.Single((await store.GetRecentAsync()).Activities);
        Assert.Equal("Imported 2 world(s) into Peldedex (14 files). The active world is Valley. 3 world setting(s) were applied.", stored.Message);
        Assert.Equal((14, 4096L, true), (stored.FileCount, stored.ByteCount, stored.SafetyBackupCreated));
    }
}

public sealed class ActivityStopRegistryTests
{
    private static readonly PeldedexActivityItem Install = new()
    {
        ActivityId = Guid.NewGuid(),
        PackageId = "core-keeper",
        DisplayName = "Core Keeper",
        Operation = PeldedexActivityOperation.ServerInstall,
        Status = PeldedexActivityStatus.Running,
        Title = "Install",
        Message = "Downloading.",
    };

    [Fact]
    public async Task AStopRunsItsActionOnceAndIsWithheldWhileBlocked()
    {
        var stops = new ActivityStopRegistry();
        // The blocked-check lambda captures this mutable reason. While it is non-null the registry
        // refuses stops and returns this text; setting it to null later unblocks the same
        // registration.
        string? blocked = "Finishing.";
        var stopCalls = 0;
        using var registration = stops.Register(Install.ActivityId, _ => { stopCalls++; return Task.CompletedTask; }, () => blocked);

        var refused = await stops.RequestStopAsync(Install.ActivityId, PeldedexActivityOrigin.LocalWeb, Install, CancellationToken.None);
        Assert.Equal((StopActivityOutcome.NotStoppable, "Finishing."), (refused.Outcome, refused.Message));

        blocked = null;
        Assert.True(stops.Describe(Install).CanStop);
        // The first request runs the stop action and records its origin. The second, from another
        // origin, only learns that a stop is under way, so stopCalls stays at 1 and
        // StopRequestedBy still reports LocalWeb.
        var first = await stops.RequestStopAsync(Install.ActivityId, PeldedexActivityOrigin.LocalWeb, Install, CancellationToken.None);
        var second = await stops.RequestStopAsync(Install.ActivityId, PeldedexActivityOrigin.Native, Install, CancellationToken.None);

        Assert.Equal((StopActivityOutcome.Stopping, StopActivityOutcome.AlreadyStopping, 1), (first.Outcome, second.Outcome, stopCalls));
        Assert.Equal(PeldedexActivityOrigin.LocalWeb, stops.StopRequestedBy(Install.ActivityId));
        // An id that was never registered is answered with a NotStoppable outcome, even though the
        // item passed along is otherwise running.
        var unregistered = await stops.RequestStopAsync(Guid.NewGuid(), PeldedexActivityOrigin.LocalWeb, Install with { ActivityId = Guid.NewGuid() }, CancellationToken.None);
        Assert.Equal(StopActivityOutcome.NotStoppable, unregistered.Outcome);
    }
}
