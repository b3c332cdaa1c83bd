/*
 * Handles the queued side of server mod changes for each profile: checking for updates, dealing
 * with unrecognised files in the mods folder, recording apply and rollback requests, cancelling
 * them and running them in the background. Every request that changes the stored mod set runs
 * inside WithGateAsync for its profile, reads the set, calls RequireIdle and only then writes.
 * Apply and rollback only store a PendingApply; TryRunPendingAsync, called right after each
 * request and on every periodic run, starts ExecuteChangeAsync as a background task. State shared
 * across calls lives in dictionaries keyed by profile id: _updates, _lastMessage, _running and
 * _executions.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Ipc;
using Peldedex.Core.Mods;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;
using Peldedex.Service.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Mods;

internal sealed partial class ServerModCoordinator : PeriodicWorker
{
    /// <summary>
    /// Mod updates come from FindUpdatesAsync for set.Mods. For Modrinth, when the first pack came
    /// from a Modrinth pack and has a project id, the pack's newest version is compared to the
    /// installed VersionId and added as one more update. This method does not take the profile
    /// gate, because it only reads the set and replaces the cached update list.
    /// </summary>
    public async Task<ServerModsResult> CheckUpdatesAsync(Guid profileId, CancellationToken cancellationToken)
    {
        var context = await ResolveAsync(profileId, cancellationToken).ConfigureAwait(false);
        if (context.Provider == GameAdapterModSourceProviderKind.CurseForge)
        {
            throw new InvalidOperationException("ARK: Survival Ascended downloads the newest version of every mod each time it starts, so there is nothing to check.");
        }

        var set = await context.Store.ReadSetAsync(cancellationToken).ConfigureAwait(false);
        var updates = await FromSourceAsync(
            () => FindUpdatesAsync(context, set.Mods, cancellationToken),
            cancellationToken).ConfigureAwait(false);

        if (context.IsModrinth
            && set.Packs.FirstOrDefault() is { Origin: ModPackOrigin.ModrinthPack } pack
            && pack.ProjectId is { } packProject)
        {
            var newest = await FromSourceAsync(
                () => FindNewestPackVersionAsync(context, packProject, cancellationToken),
                cancellationToken).ConfigureAwait(false);
            if (newest is not null && newest.Id != pack.VersionId)
            {
                // The pack update is keyed by the pack's project id, so it appears in the same
                // list as the mod updates. The collection expression builds a new list instead of
                // changing the one that was returned.
                updates = [.. updates, new ModUpdateAvailable(packProject, newest.Id, newest.VersionNumber)];
            }
        }

        // Stores the time of the check along with its result, replacing any earlier result for
        // this profile; ProjectAsync then builds the returned view.
        _updates[profileId] = (_time.GetUtcNow(), updates);
        return await ProjectAsync(context, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The folder is inspected against the current set.Mods before the switch, so every action
    /// works from the same list of unknown files. Any other action value matches no case and only
    /// returns the view.
    /// </summary>
    public async Task<ServerModsResult> ResolveFilesAsync(
        ResolveServerModFilesPayload payload,
        CancellationToken cancellationToken)
    {
        var context = await ResolveAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);
        await WithGateAsync(payload.ProfileId, async () =>
        {
            var set = await context.Store.ReadSetAsync(cancellationToken).ConfigureAwait(false);
            RequireIdle(payload.ProfileId, set);
            var inspection = await context.Deployment.InspectAsync(set.Mods, cancellationToken).ConfigureAwait(false);
            switch (payload.Action)
            {
                case ServerModFileAction.Quarantine:
                    // Quarantine only applies to games where unknown files block startup and the
                    // deployment has a real folder.
                    if (!context.Deployment.UnknownFilesBlockStart || context.Deployment.Folder is null)
                    {
                        throw new InvalidOperationException("This game only loads the mods Peldedex lists, so there is nothing to move aside.");
                    }

                    // The server must be stopped before any files are moved out of a folder it may
                    // be reading.
                    await RequireStoppedAsync(context.Profile, "move files out of the mods folder", cancellationToken).ConfigureAwait(false);
                    // Only the files the inspection marked as unknown are moved into the store's
                    // quarantine directory, stamped with the current time. The message reports how
                    // many were moved.
                    var moved = ModFolder.Quarantine(
                        context.Deployment.Folder,
                        inspection.UnknownFiles,
                        context.Store.QuarantineDirectory,
                        _time.GetUtcNow());
                    _lastMessage[payload.ProfileId] = $"Moved {moved.Count} file(s) to {context.Store.QuarantineDirectory}. Nothing was deleted.";
                    break;

                case ServerModFileAction.LookUp:
                    if (!context.IsModrinth || context.Deployment.Folder is null)
                    {
                        throw new InvalidOperationException("Only Modrinth files can be looked up by hash.");
                    }

                    // AdoptFilesAsync returns the text that becomes the profile's last message.
                    _lastMessage[payload.ProfileId] = await FromSourceAsync(
                        () => AdoptFilesAsync(context, inspection, set, cancellationToken),
                        cancellationToken).ConfigureAwait(false);
                    break;

                case ServerModFileAction.Repair:
                    // Repair will not run while unknown files would block startup; those have to
                    // be quarantined or looked up first.
                    if (context.Deployment.UnknownFilesBlockStart && inspection.UnknownFiles.Count > 0)
                    {
                        throw new ModFolderUnknownFilesException(inspection.UnknownFiles);
                    }

                    await RequireStoppedAsync(context.Profile, "repair the mods folder", cancellationToken).ConfigureAwait(false);
                    // DownloadMissingAsync returns the mod list to deploy. If it is the same
                    // reference as set.Mods, nothing changed, and the set write below is skipped.
                    var mods = await DownloadMissingAsync(context, set.Mods, progress: null, cancellationToken).ConfigureAwait(false);
                    // Deployment runs through ExecuteWhileStoppedAsync, which keeps the server
                    // stopped while files are written. The bool it returns is not used.
                    await _lifecycle.ExecuteWhileStoppedAsync<bool>(context.Profile.Id, async token =>
                    {
                        await context.Deployment.DeployAsync(set.Mods, mods, _content, token).ConfigureAwait(false);
                        return true;
                    }, cancellationToken).ConfigureAwait(false);
                    if (!ReferenceEquals(mods, set.Mods))
                    {
                        await context.Store.WriteSetAsync(set with { Mods = mods }, cancellationToken).ConfigureAwait(false);
                    }
                    _lastMessage[payload.ProfileId] = "The mod files match the mod list again.";
                    break;
            }
        }, cancellationToken).ConfigureAwait(false);
        return await ProjectAsync(context, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The checks run in order: nothing running, no leftover intent from an interrupted change, the
    /// caller's generation still current, something staged, no blocking rule problems, no unknown
    /// files where they block startup, and no unresolved config conflicts. Passing all of them only
    /// records PendingApply. The change itself starts later in TryRunPendingAsync.
    /// </summary>
    public async Task<ServerModsResult> ApplyAsync(
        ApplyServerModsPayload payload,
        string requestedBy,
        CancellationToken cancellationToken)
    {
        var context = await ResolveAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);
        await WithGateAsync(payload.ProfileId, async () =>
        {
            var set = await context.Store.ReadSetAsync(cancellationToken).ConfigureAwait(false);
            RequireIdle(payload.ProfileId, set);
            if (await context.Store.ReadIntentAsync(cancellationToken).ConfigureAwait(false) is not null)
            {
                throw new InvalidOperationException("An earlier mod change was interrupted. Recover it first.");
            }

            // Optimistic check: if the caller opened the list at generation 5 and another change
            // has since moved it to 6, the request is rejected.
            if (set.Generation != payload.ExpectedGeneration)
            {
                throw new InvalidOperationException("The mod list changed since you opened it. Review it again.");
            }

            if (set.Staged is null)
            {
                throw new InvalidOperationException("There are no changes to apply.");
            }

            var blockingProblems = ModSetRules.FindBlockingProblems(set.Staged);
            if (blockingProblems is { Count: > 0 })
            {
                // Only the first blocking problem is reported, even when several are found.
                throw new InvalidOperationException(blockingProblems[0]);
            }

            if (context.Deployment.UnknownFilesBlockStart)
            {
                var inspection = await context.Deployment.InspectAsync(set.Mods, cancellationToken).ConfigureAwait(false);
                if (inspection.UnknownFiles.Count > 0)
                {
                    throw new ModFolderUnknownFilesException(inspection.UnknownFiles);
                }
            }

            // Any config file that both the pack and the user changed must have a chosen
            // resolution before the change can be queued.
            if (PlanConfig(context, set).Any(item => item.Action == ModConfigMergeAction.Conflict))
            {
                throw new InvalidOperationException("Choose Keep mine or Take new for every config file the pack and you both changed.");
            }

            await context.Store.WriteSetAsync(set with
            {
                PendingApply = new ModPendingApply
                {
                    Timing = payload.Timing,
                    RequestedAtUtc = _time.GetUtcNow(),
                    RequestedBy = requestedBy
                }
            }, cancellationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
        // Clears the previous outcome message so an old result is not shown next to the new
        // request.
        _lastMessage.TryRemove(payload.ProfileId, out _);
        // Runs with CancellationToken.None so a cancelled request cannot abandon the start
        // attempt. It may return without starting anything, for example when the timing is
        // WhenEmpty and players are online.
        await TryRunPendingAsync(payload.ProfileId, CancellationToken.None).ConfigureAwait(false);
        return await ProjectAsync(context, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Queues a rollback to a stored restore point. A world restore is only accepted when that
    /// point has a world backup.
    /// </summary>
    public async Task<ServerModsResult> RollbackAsync(
        RollbackServerModsPayload payload,
        string requestedBy,
        CancellationToken cancellationToken)
    {
        var context = await ResolveAsync(payload.ProfileId, cancellationToken).ConfigureAwait(false);
        await WithGateAsync(payload.ProfileId, async () =>
        {
            var set = await context.Store.ReadSetAsync(cancellationToken).ConfigureAwait(false);
            RequireIdle(payload.ProfileId, set);
            var point = await context.Store.GetRestorePointAsync(payload.RestorePointId, cancellationToken).ConfigureAwait(false);
            if (payload.RestoreWorld && point.WorldBackupId is null)
            {
                throw new InvalidOperationException("That restore point has no world backup.");
            }

            await context.Store.WriteSetAsync(set with
            {
                PendingApply = new ModPendingApply
                {
                    Timing = payload.Timing,
                    RequestedAtUtc = _time.GetUtcNow(),
                    RequestedBy = requestedBy,
                    RollbackRestorePointId = point.Id,
                    RestoreWorld = payload.RestoreWorld
                }
            }, cancellationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
        _lastMessage.TryRemove(payload.ProfileId, out _);
        await TryRunPendingAsync(payload.ProfileId, CancellationToken.None).ConfigureAwait(false);
        return await ProjectAsync(context, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Cancelling is refused once the change is in _running, and that is checked inside the gate.
    /// PendingApply is written as null even when nothing was pending.
    /// </summary>
    public async Task<ServerModsResult> CancelPendingAsync(Guid profileId, CancellationToken cancellationToken)
    {
        var context = await ResolveAsync(profileId, cancellationToken).ConfigureAwait(false);
        await WithGateAsync(profileId, async () =>
        {
            if (_running.ContainsKey(profileId))
            {
                throw new InvalidOperationException("The change has already started and cannot be cancelled.");
            }

            var set = await context.Store.ReadSetAsync(cancellationToken).ConfigureAwait(false);
            await context.Store.WriteSetAsync(set with { PendingApply = null }, cancellationToken).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
        return await ProjectAsync(context, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the last task stored for the profile, finished or not, or a completed task if none
    /// was ever started.
    /// </summary>
    internal Task WaitForIdleAsync(Guid profileId) => _executions.TryGetValue(profileId, out var task) ? task : Task.CompletedTask;

    // Every started change runs as a task the request that started it does not await, so shutdown
    // waits a bounded time for those still running.
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken).ConfigureAwait(false);

        // Only unfinished tasks are waited on; completed entries stay in _executions.
        var inFlight = _executions.Values.Where(task => !task.IsCompleted).ToArray();
        if (inFlight.Length == 0)
        {
            return;
        }

        try
        {
            // The wait is capped at 10 seconds. Both a timeout and cancellation of the shutdown
            // token end in a warning instead of an exception, and any change still running is left
            // as it is.
            await Task.WhenAll(inFlight).WaitAsync(TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is TimeoutException or OperationCanceledException)
        {
            _logger.LogWarning("A mod change was still running when Peldedex.Service stopped; it shows as interrupted next time");
        }
    }

    protected override TimeSpan Interval => WatchInterval;
    protected override PeriodicCadence Cadence => PeriodicCadence.FromRunStart;

    /// <summary>
    /// Profiles are handled one at a time, in the order _listProfiles returns them.
    /// </summary>
    protected override async Task RunOnceAsync(CancellationToken stoppingToken)
    {
        var profiles = await _listProfiles(stoppingToken).ConfigureAwait(false);
        foreach (var profileId in profiles)
        {
            await TryRunPendingAsync(profileId, stoppingToken).ConfigureAwait(false);
        }
    }

    protected override void OnRunFailed(Exception exception)
        => _logger.LogWarning(exception, "Checking pending mod changes failed");

    /// <summary>
    /// A quick exit if a change is already running for this profile. Profiles whose resolve throws
    /// NotSupportedException are skipped without any message. An unchecked change with nothing
    /// pending is checked and nothing else happens on that pass; failures of that check are logged,
    /// except cancellation, which propagates.
    /// </summary>
    internal async Task TryRunPendingAsync(Guid profileId, CancellationToken cancellationToken)
    {
        if (_running.ContainsKey(profileId))
        {
            return;
        }

        ModContext context;
        try
        {
            context = await ResolveAsync(profileId, cancellationToken).ConfigureAwait(false);
        }
        catch (NotSupportedException)
        {
            return;
        }

        var set = await context.Store.ReadSetAsync(cancellationToken).ConfigureAwait(false);
        if (set.UncheckedChangeId is { } uncheckedId && set.PendingApply is null)
        {
            try
            {
                await CheckUncheckedAsync(context, set, uncheckedId, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogWarning(exception, "Checking the unchecked mod change for profile {ProfileId} failed", profileId);
            }
            return;
        }

        if (set.PendingApply is not { } pending)
        {
            return;
        }

        // WhenEmpty changes wait until WaitingForAsync returns null, meaning the server is stopped
        // or shows a reliable count of zero players.
        if (pending.Timing == ModApplyTiming.WhenEmpty && await WaitingForAsync(profileId, cancellationToken).ConfigureAwait(false) is not null)
        {
            return;
        }

        // TryAdd decides the race when a request and the periodic loop reach this point together:
        // only one of them starts the task.
        if (!_running.TryAdd(profileId, "Starting the mod change."))
        {
            return;
        }

        // The task uses CancellationToken.None, so the stopping token does not cut a change short.
        // _executions keeps only the newest task for each profile.
        _executions[profileId] = Task.Run(async () =>
        {
            try
            {
                await ExecuteChangeAsync(context, pending).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Mod change for profile {ProfileId} failed", profileId);
                _lastMessage[profileId] = exception.Message;
                try
                {
                    // A fresh set is read because ExecuteChangeAsync may have written it. Clearing
                    // PendingApply stops the next run from starting the same failed change again.
                    var current = await context.Store.ReadSetAsync(CancellationToken.None).ConfigureAwait(false);
                    await context.Store.WriteSetAsync(current with { PendingApply = null }, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception cleanupException)
                {
                    _logger.LogError(cleanupException, "Could not clear the failed pending mod change for profile {ProfileId}", profileId);
                }
            }
            finally
            {
                // The running marker is removed whether the change succeeded or failed, so later
                // requests and cancels are accepted again.
                _running.TryRemove(profileId, out _);
            }
        }, CancellationToken.None);
    }

    /// <summary>
    /// Returns null when the change may proceed now, or a message saying what it is waiting for. A
    /// server that is stopped with no process can proceed. A server that is starting, stopping or
    /// in error has to settle first. A running server needs a reliable player count of zero; with 3
    /// players it reports "(3 online)".
    /// </summary>
    private async Task<string?> WaitingForAsync(Guid profileId, CancellationToken cancellationToken)
    {
        var status = await _lifecycle.GetStatusAsync(profileId, cancellationToken).ConfigureAwait(false);
        if (status is { State: ServerState.Stopped, ProcessId: null })
        {
            return null;
        }

        if (status.State != ServerState.Running)
        {
            return "Waiting for the server to finish starting or stopping.";
        }

        var telemetry = await _lifecycle.GetTelemetryAsync(profileId, cancellationToken).ConfigureAwait(false);
        if (telemetry.PlayerActivity is not { IsReliable: true, OnlineCount: not null })
        {
            return "Waiting for a reliable player count before stopping the server.";
        }

        return telemetry.PlayerActivity.OnlineCount == 0
            ? null
            : $"Waiting for the last player to leave ({telemetry.PlayerActivity.OnlineCount} online).";
    }

    /// <summary>
    /// Packs are compared by archive SHA-512. If the first target pack differs from the current
    /// one, or there is no current pack, the label names the target, for example "Before Title
    /// 1.2". Otherwise, including when there are no target packs, the generic label is used.
    /// </summary>
    private static string RestorePointLabel(ModSetDocument set, IReadOnlyList<ModPackRecord> targetPacks)
    {
        // A pack change's restore point names the pack version it was taken for.
        var target = targetPacks.FirstOrDefault();
        var current = set.Packs.FirstOrDefault();
        if (target is not null && (current is null || current.ArchiveSha512 != target.ArchiveSha512))
        {
            return $"Before {target.Title} {target.VersionNumber}";
        }

        return "Before mod change";
    }

    /// <summary>
    /// The window starts from the process start time the lifecycle reports, or the request time if
    /// none is reported. Polling uses _time, so the deadline and delays follow the injected
    /// TimeProvider. The first status check happens only after one ReadyPollInterval has passed.
    /// </summary>
    private async Task<StartCheck> StartAndWaitForReadyAsync(ModContext context, CancellationToken cancellationToken)
    {
        var profileId = context.Profile.Id;
        var requestedAt = _time.GetUtcNow();
        var started = await _lifecycle.StartAsync(profileId, cancellationToken).ConfigureAwait(false);

        var startedAt = started.ProcessStartedAtUtc;
        var since = startedAt ?? requestedAt;
        var deadline = _time.GetUtcNow().AddSeconds(context.Declaration.StartupTimeoutSeconds);
        while (_time.GetUtcNow() < deadline)
        {
            await Task.Delay(ReadyPollInterval, _time, cancellationToken).ConfigureAwait(false);
            var status = await _lifecycle.GetStatusAsync(profileId, cancellationToken).ConfigureAwait(false);

            // A stop on purpose is not reported as a crashed start.
            if (StoppedOnPurpose(status))
            {
                return new(_lifecycle.ShutdownRequested ? StartVerdict.ServiceShutdown : StartVerdict.StoppedOnPurpose, null, since);
            }

            // Stopped or Error counts as a failed start only when no crash recovery is recorded. A
            // process start time that differs from the one StartAsync reported means the server
            // was restarted, which also counts as a failure.
            if (status is { CrashRecoveryDetectedAtUtc: null, State: ServerState.Stopped or ServerState.Error }
                || (startedAt is not null && status.ProcessStartedAtUtc is { } processStartedAt && processStartedAt != startedAt))
            {
                return new(StartVerdict.Failed, "The server stopped while starting with the new mods.", since);
            }

            var telemetry = await _lifecycle.GetTelemetryAsync(profileId, cancellationToken).ConfigureAwait(false);
            if (telemetry.Readiness == ServerReadinessState.Ready)
            {
                return new(StartVerdict.Ready, null, since);
            }
        }

        // Reaching the deadline without a Ready readiness state counts as a failure, and the
        // message quotes the configured timeout.
        return new(StartVerdict.Failed, $"The server did not reach Game Ready within {context.Declaration.StartupTimeoutSeconds} seconds.", since);
    }

    /// <summary>
    /// A stop counts as deliberate when the server is stopping or stopped, the desired state is
    /// Stopped, and there is no crash recovery and no error. It also counts as deliberate whenever
    /// a service shutdown was requested and the server is stopping or stopped.
    /// </summary>
    private bool StoppedOnPurpose(ServerStatus status) =>
        (status is { CrashRecoveryDetectedAtUtc: null, State: ServerState.Stopped or ServerState.Stopping } && status.DesiredState == DesiredServerState.Stopped && string.IsNullOrEmpty(status.LastError))
        || (_lifecycle.ShutdownRequested && status.State is ServerState.Stopped or ServerState.Stopping);

    /// <summary>
    /// Keeps the new mods instead of rolling back when the start was interrupted. Setting
    /// UncheckedChangeId with no PendingApply makes the next TryRunPendingAsync call
    /// CheckUncheckedAsync for this change.
    /// </summary>
    private async Task KeepUncheckedAsync(
        ModContext context,
        ModChangeRecord record,
        ModSetDocument set,
        ModRestorePointManifest point,
        bool serviceShutdown,
        PeldedexActivityItem activity)
    {
        // The intent is deleted first, so ApplyAsync does not treat this change as interrupted.
        context.Store.DeleteIntent();
        // The cached update list was computed for the mods from before the change, so it is
        // dropped.
        _updates.TryRemove(context.Profile.Id, out _);

        var reason = serviceShutdown
            ? "Peldedex.Service shut down before the server reached Game Ready"
            : "The server was stopped before it reached Game Ready";
        var detail = $"Not checked: {reason}, so Peldedex kept the new mods and did not roll them back. "
                     + $"Peldedex checks them the next time the server starts. If it does not start with them, roll back to \"{point.Label}\" under Restore points.";
        _logger.LogInformation("Mod change {ChangeId} for profile {ProfileId} was not checked: {Reason}", record.Id, context.Profile.Id, reason);
        await FinishAsync(
                context,
                record,
                set with { UncheckedChangeId = record.Id, PendingApply = null },
                ModChangeOutcome.NotChecked,
                detail,
                activity,
                PeldedexActivityStatus.Deferred)
            .ConfigureAwait(false);
    }
}
