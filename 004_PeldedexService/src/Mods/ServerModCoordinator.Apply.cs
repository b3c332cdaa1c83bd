/*
 * Carries out one pending mod change for a server profile, either as a rollback to a named restore
 * point or as the staged mod set. Every step runs in a fixed order: download, stop, world backup
 * and restore point, intent, deploy, commit of the set document, then a start check. An ApplyRun
 * holds the shared state (context, activity, set, config plan and, later, rollback fields) that
 * progress reports and the stopped-server callbacks read. The stored intent marks the stage a
 * change has reached. Where the change ends, FinishAsync records the outcome, and ChangeApplied
 * listeners hear of the applied mods.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Mods;
using Peldedex.Core.Runtime;
using Peldedex.Service.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Mods;

internal sealed partial class ServerModCoordinator : PeriodicWorker
{
    /// <summary>
    /// Runs one pending change: a rollback to the restore point it names, or the staged mod set.
    /// An apply downloads what is missing, stops a running server, takes a world backup and a
    /// restore point, writes the intent, deploys, and when the server was running starts it and
    /// waits for Game Ready, rolling back when it does not get there.
    /// </summary>
    private async Task ExecuteChangeAsync(ModContext context, ModPendingApply pending)
    {
        // Every awaited step below gets CancellationToken.None, so nothing in this method is
        // cancelled part way through.
        var cancellationToken = CancellationToken.None;
        var profileId = context.Profile.Id;
        var set = await context.Store.ReadSetAsync(cancellationToken).ConfigureAwait(false);
        var activity = await _activity.BeginAsync(
            context.Profile,
            PeldedexActivityOperation.ServerSettings,
            cancellationToken,
            OriginOf(pending.RequestedBy),
            pending.RollbackRestorePointId is null ? "Mod change" : "Mod rollback",
            "Starting the mod change.").ConfigureAwait(false);
        // A rollback request takes its own path and never touches the staged set.
        if (pending.RollbackRestorePointId is { } pointId)
        {
            await RollBackToAsync(context, set, pending, pointId, activity).ConfigureAwait(false);
            return;
        }

        // An apply with nothing staged throws before any server state is read or changed.
        var target = set.Staged ?? throw new InvalidOperationException("There are no changes to apply.");
        // Packs follow the mods: staged packs when there are any, else the current packs
        // unchanged.
        var targetPacks = set.StagedPacks ?? set.Packs;
        // The record's Id also becomes the restore point's Id, which ties the change to its way
        // back.
        var record = new ModChangeRecord
        {
            Id = Guid.NewGuid().ToString("N"),
            StartedAtUtc = _time.GetUtcNow(),
            RequestedBy = pending.RequestedBy,
            Changes = ModSetRules.Diff(set.Mods, target),
        };
        var run = new ApplyRun
        {
            coordinator = this,
            context = context,
            profileId = profileId,
            activity = activity,
            set = set,
            configPlan = PlanConfig(context, set),
        };

        var status = await _lifecycle.GetStatusAsync(profileId, cancellationToken).ConfigureAwait(false);
        // Any state other than Stopped, or a known process id, counts as running; for example,
        // Stopped with process id 4812 is treated as running and is stopped first.
        var wasRunning = status.State != ServerState.Stopped || status.ProcessId.HasValue;
        ModRestorePointManifest point;
        try
        {
            // The download may return a changed target list, and that returned list is what gets
            // deployed and committed.
            target = await DownloadMissingAsync(context, target, message => run.ReportAsync(message), cancellationToken)
                .ConfigureAwait(false);
            if (wasRunning)
            {
                await run.ReportAsync("Stopping the server.", 30).ConfigureAwait(false);
                await _lifecycle.StopAsync(profileId, cancellationToken).ConfigureAwait(false);
            }

            await run.ReportAsync("Backing up the world.", 40).ConfigureAwait(false);
            var worldBackupId = await _lifecycle.CreateWorldBackupAsync(profileId, cancellationToken).ConfigureAwait(false);
            // The restore point keeps the mods and packs from before the change, plus the world
            // backup id, so a failed start or a later rollback can bring them back.
            point = await context.Store.CreateRestorePointAsync(new ModRestorePointManifest
            {
                Id = record.Id,
                CreatedAtUtc = _time.GetUtcNow(),
                Label = RestorePointLabel(set, targetPacks),
                Mods = set.Mods,
                Packs = set.Packs,
                WorldBackupId = worldBackupId,
            }, context.ConfigPaths, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // Nothing on the server changed yet: the change ends as failed and a stopped server
            // starts again.
            await FinishAsync(context, record, set with { PendingApply = null }, ModChangeOutcome.Failed,
                exception.Message, run.activity, PeldedexActivityStatus.Failed).ConfigureAwait(false);
            if (wasRunning)
            {
                await TryStartAsync(profileId).ConfigureAwait(false);
            }

            return;
        }

        // The record is saved with its restore point before any file is deployed, so the restore
        // point can be found even when deploy fails.
        record = record with { RestorePointId = point.Id };
        await context.Store.SaveRecordAsync(record, cancellationToken).ConfigureAwait(false);
        // The Deploying stage marks the window in which mod and config files on disk may be partly
        // replaced.
        await context.Store.WriteIntentAsync(new ModApplyIntent
        {
            ChangeId = record.Id,
            RestorePointId = point.Id,
            Stage = ModApplyStage.Deploying,
            UpdatedAtUtc = _time.GetUtcNow(),
        }, cancellationToken).ConfigureAwait(false);

        ModSetDocument committed;
        try
        {
            await run.ReportAsync("Putting the new mods in place.", 60).ConfigureAwait(false);
            // Config changes are applied first and then the mod files, both inside the lifecycle's
            // stopped-server callback.
            await _lifecycle.ExecuteWhileStoppedAsync(profileId, async token =>
            {
                await ApplyConfigPlanAsync(context, run.configPlan, token).ConfigureAwait(false);
                await context.Deployment.DeployAsync(set.Mods, target, _content, token).ConfigureAwait(false);
                return true;
            }, cancellationToken).ConfigureAwait(false);
            // The committed set clears everything staged and the pending apply, and moves
            // Generation up by one.
            committed = set with
            {
                Mods = target,
                Packs = targetPacks,
                Staged = null,
                StagedPacks = null,
                ConfigChoices = null,
                PendingApply = null,
                Generation = set.Generation + 1,
            };
            await context.Store.WriteSetAsync(committed, cancellationToken).ConfigureAwait(false);
            // Drops whatever _updates held for this profile once the new set is stored.
            _updates.TryRemove(profileId, out _);
        }
        catch (Exception exception)
        {
            // The intent stays, so the server does not start on half-placed files until the
            // change is recovered from its restore point.
            await FinishAsync(context, record, null, ModChangeOutcome.Interrupted,
                $"{exception.Message} Roll back to \"{point.Label}\" under Restore points to recover.",
                run.activity, PeldedexActivityStatus.Failed).ConfigureAwait(false);
            // The exception is rethrown after the Interrupted outcome is recorded, so the caller
            // sees the failure too.
            throw;
        }

        if (!wasRunning)
        {
            // A stopped server stays stopped; its next start is the check.
            context.Store.DeleteIntent();
            // UncheckedChangeId marks this change as the one the next start must confirm.
            await FinishAsync(context, record, committed with { UncheckedChangeId = record.Id }, ModChangeOutcome.NotChecked,
                "Applied while the server was stopped. Peldedex checks the mods the next time the server starts.",
                run.activity, PeldedexActivityStatus.Completed).ConfigureAwait(false);
            await RaiseChangeAppliedAsync(context, target, record.Changes).ConfigureAwait(false);
            return;
        }

        // The intent moves to Started before the start, so it still names the change and its
        // restore point if the process stops during the check.
        await context.Store.WriteIntentAsync(new ModApplyIntent
        {
            ChangeId = record.Id,
            RestorePointId = point.Id,
            Stage = ModApplyStage.Started,
            UpdatedAtUtc = _time.GetUtcNow(),
        }, cancellationToken).ConfigureAwait(false);
        await run.ReportAsync("Starting the server with the new mods.", 80).ConfigureAwait(false);
        var check = await StartAndWaitForReadyAsync(context, cancellationToken).ConfigureAwait(false);
        switch (check.Verdict)
        {
            case StartVerdict.Ready:
                context.Store.DeleteIntent();
                await FinishAsync(context, record, null, ModChangeOutcome.Applied,
                    "The server reached Game Ready with the new mods.", run.activity, PeldedexActivityStatus.Completed)
                    .ConfigureAwait(false);
                await RaiseChangeAppliedAsync(context, target, record.Changes).ConfigureAwait(false);
                return;
            // A start that an operator or a service shutdown ended is not a mod failure, so the
            // change is kept unchecked and no rollback happens; the flag tells the two cases
            // apart.
            case StartVerdict.StoppedOnPurpose:
            case StartVerdict.ServiceShutdown:
                await KeepUncheckedAsync(context, record, committed, point,
                    check.Verdict == StartVerdict.ServiceShutdown, run.activity).ConfigureAwait(false);
                return;
        }

        // The start failed: the previous mods, configs and world go back.
        var (why, detail) = Explain(context, record.Changes, target, check.StartedAtUtc ?? record.StartedAtUtc);
        await run.ReportAsync("The server did not come up with the new mods. Rolling back.", 90).ConfigureAwait(false);
        await _lifecycle.StopAsync(profileId, cancellationToken).ConfigureAwait(false);
        // The world is restored only when the restore point recorded a backup id.
        if (point.WorldBackupId is not null)
        {
            await _lifecycle.RestoreWorldBackupAsync(profileId, point.WorldBackupId, cancellationToken).ConfigureAwait(false);
        }

        // ApplyRun is pointed at the way back before run.RollBackAsync is handed to the
        // stopped-server callback: the committed set is now current and the restore point's mods
        // are the target.
        run.rollbackPoint = point;
        run.set = committed;
        run.target = point.Mods;
        await _lifecycle.ExecuteWhileStoppedAsync(profileId, run.RollBackAsync, cancellationToken).ConfigureAwait(false);
        // Generation rises again, so a failed apply moves it by two in all: for example, 5 becomes
        // 6 when committed and 7 when restored.
        var restored = committed with { Mods = point.Mods, Packs = point.Packs, Generation = committed.Generation + 1 };
        // The intent is deleted before the start, because the files are back at the restore point.
        context.Store.DeleteIntent();
        await TryStartAsync(profileId).ConfigureAwait(false);
        // The message puts the start failure first and then the detail from Explain; why joins the
        // failure with Explain's reason.
        await FinishAsync(context, record, restored, ModChangeOutcome.RolledBack,
            $"{check.Failure}{detail} Peldedex put back the previous mods and world.",
            run.activity, PeldedexActivityStatus.Failed, why: check.Failure + why).ConfigureAwait(false);
    }

    private async Task RollBackToAsync(
        ModContext context,
        ModSetDocument set,
        ModPendingApply pending,
        string pointId,
        PeldedexActivityItem activity)
    {
        // The record is built from the difference between the current mods and the restore point's
        // mods, and it is saved before anything is restored.
        var point = await context.Store.GetRestorePointAsync(pointId, CancellationToken.None).ConfigureAwait(false);
        var record = new ModChangeRecord
        {
            Id = Guid.NewGuid().ToString("N"),
            StartedAtUtc = _time.GetUtcNow(),
            RequestedBy = pending.RequestedBy,
            IsRollback = true,
            Changes = ModSetRules.Diff(set.Mods, point.Mods),
            RestorePointId = point.Id,
        };
        await context.Store.SaveRecordAsync(record, CancellationToken.None).ConfigureAwait(false);
        var status = await _lifecycle.GetStatusAsync(context.Profile.Id, CancellationToken.None).ConfigureAwait(false);
        // Running is judged the same way as for an apply: any state other than Stopped, or a known
        // process id.
        var wasRunning = status.State != ServerState.Stopped || status.ProcessId.HasValue;
        var (success, message) = await RestorePointAsync(context, point, pending.RestoreWorld, wasRunning)
            .ConfigureAwait(false);
        // The set is read again after the restore rather than reusing set, so the finish builds on
        // what the restore left on disk.
        var current = await context.Store.ReadSetAsync(CancellationToken.None).ConfigureAwait(false);
        // Both outcomes clear the pending apply and any unchecked change id.
        await FinishAsync(context, record, current with { PendingApply = null, UncheckedChangeId = null },
            success ? ModChangeOutcome.Applied : ModChangeOutcome.Failed,
            success ? $"Rolled back to \"{point.Label}\".{message}" : message,
            activity, success ? PeldedexActivityStatus.Completed : PeldedexActivityStatus.Failed,
            why: success ? null : message).ConfigureAwait(false);
        // Listeners and the _updates entry are touched only when the restore succeeded.
        if (success)
        {
            _updates.TryRemove(context.Profile.Id, out _);
            await RaiseChangeAppliedAsync(context, point.Mods, record.Changes).ConfigureAwait(false);
        }
    }

    private async Task RaiseChangeAppliedAsync(ModContext context, IReadOnlyList<ModSetEntry> mods, IReadOnlyList<ModChange> changes)
    {
        if (ChangeApplied is not { } handlers)
        {
            return;
        }

        // A listener that fails is logged; the change itself has finished.
        foreach (var handler in handlers.GetInvocationList().Cast<Func<ServerProfile, IReadOnlyList<ModSetEntry>, IReadOnlyList<ModChange>, Task>>())
        {
            try
            {
                await handler(context.Profile, mods, changes).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "A listener of mod changes failed for profile {ProfileId}", context.Profile.Id);
            }
        }
    }

    /// <summary>
    /// Each call builds a new RestoreRun, so no restore state carries over between calls.
    /// </summary>
    private Task<bool> ApplyRestorePointAsync(
        ModContext context,
        ModRestorePointManifest point,
        ModSetDocument set,
        CancellationToken cancellationToken) =>
        new RestoreRun { context = context, point = point, coordinator = this, set = set }.RestoreAsync(cancellationToken);

    /// <summary>
    /// Each search builds its own WorkshopMapQuery holding its arguments and token, then lists its
    /// results.
    /// </summary>
    private Task<IReadOnlyList<ModDirectoryItem>> SearchWorkshopMapsAsync(
        uint appId,
        IReadOnlyList<string> tags,
        FindWorkshopMapsPayload payload,
        CancellationToken cancellationToken) =>
        new WorkshopMapQuery
        {
            owner = this,
            appId = appId,
            tags = tags,
            payload = payload,
            cancellationToken = cancellationToken
        }.ListAsync();
}
