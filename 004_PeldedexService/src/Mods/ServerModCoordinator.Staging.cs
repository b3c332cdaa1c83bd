/*
 * Stages approved mod changes into the server content area while coordinating the watcher pause, a
 * process gate and the server process state. StageChangeAsync drives the flow: it pauses, loads
 * the profile context through LoadAsync, awaits the approval decision, collects the content hashes
 * that must stay referenced, stages the approved mods and then resumes the watcher. When the
 * server process is active at the start, an interrupted stage is recovered and committed first,
 * Release later frees Gate, and ServerAfterClosingServerAsync re-applies config defaults and
 * records pack results. PauseClaimed is shared state: it is set after each successful pause and
 * cleared only by a completed ResumeWatcherAsync. Failures other than cancellation become a user
 * notification and a fresh state publish instead of being rethrown.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Hashing;
using Peldedex.Core.Mods;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service.Hosting;
using Peldedex.Service.Process;
using Microsoft.Extensions.Options;

namespace Peldedex.Service.Mods;

/// <summary>
/// Stages approved mods into the server content directory before launch.
/// </summary>
internal sealed partial class ServerModCoordinator : PeriodicWorker
{
    /// <summary>
    /// Runs one staging pass for the decision that work produces; work is awaited only after the
    /// watcher is paused and any interrupted stage is settled.
    /// </summary>
    private async Task StageChangeAsync(Task<ModApprovalDecision> work, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(_disposed != 0, this);
        await PauseAsync(cancellationToken).ConfigureAwait(false);
        // Records whether the server was active at the start; it decides which lock Release frees
        // and whether the post-close config pass runs.
        bool closeHeldLock = false;
        // Holds the task whose failure should be reported; the catch block reads its base
        // exception, so it is null while no such task is in flight.
        Task<ModApprovalDecision>? changed = null;
        try
        {
            ModContext context = await LoadAsync(Watcher.CurrentSid, cancellationToken).ConfigureAwait(false);
            // Captured before any writes and passed on to ServerAfterClosingServerAsync.
            var contentBefore = ModContentSnapshot.Capture(Locations.ServerContent(context.GameId, context.Revision));
            // Active means Starting, Running or Stopping; then the watcher pauses in staging mode
            // and the interrupted stage for this revision is recovered and committed, with write
            // access enabled for the instance and the content root in between.
            if (await ActiveServerAsync(context.GameId, cancellationToken).ConfigureAwait(false))
            {
                closeHeldLock = true;
                await Watcher.PauseForStagingAsync(cancellationToken).ConfigureAwait(false);
                // Set right after the pause succeeds so every later exit path knows a resume is
                // owed.
                PauseClaimed = true;
                await _mods.RecoverInterruptedStageAsync(context.Revision, cancellationToken).ConfigureAwait(false);
                await EnableServerWriteAccessAsync(Locations.ServerInstance(context.GameId), cancellationToken)
                    .ConfigureAwait(false);
                await EnableServerWriteAccessAsync(
                    Locations.ServerContentRoot(context.GameId),
                    cancellationToken
                ).ConfigureAwait(false);
                await _mods.CommitInterruptedStageAsync(context.Revision, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                await Watcher.PauseAsync(cancellationToken).ConfigureAwait(false);
                PauseClaimed = true;
            }
            changed = work;
            bool success = false;
            try
            {
                // If work faults here, changed still points to it, so the catch block reports
                // work's base exception.
                ModApprovalDecision decision = await changed.ConfigureAwait(false);
                // With the server active, the mod set is reloaded after the recover and commit
                // steps; a null reload falls back to the set loaded earlier.
                ModContext resolutionContext = closeHeldLock
                    ? new ModContext(
                        context.Profile,
                        context.User,
                        context.Descriptor,
                        (await _mods.LoadAsync(
                            context.User!.Slug,
                            context.GameId,
                            context.Descriptor.Behavior,
                            cancellationToken
                        ).ConfigureAwait(false)) ?? context.Mods,
                        context.UserId
                    )
                    : context;
                await AwaitConfigResolutionsAsync(resolutionContext, decision, null, cancellationToken)
                    .ConfigureAwait(false);
                // Cleared once the decision's resolutions are settled, so failures in the
                // preparation steps below are reported as themselves rather than through work.
                changed = null;
                // Reloaded because the decision and its resolutions may have changed the stored
                // profile data.
                ModContext afterDecision = await LoadAsync(Watcher.CurrentSid, cancellationToken).ConfigureAwait(false);
                try
                {
                    await BeginStagingAsync(afterDecision, decision.ExpectedRevision, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    throw new Exception("Peldedex could not prepare server content writes.", ex);
                }
                try
                {
                    await BeginStagingSelectionsAsync(afterDecision, decision.Selections, cancellationToken)
                        .ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    throw new Exception("Peldedex could not prepare server content writes.", ex);
                }
                // The staging task starts before write access is enabled for the instance and is
                // awaited only afterwards. keepCurrentConfigs is true whenever the decision
                // carries any selection: 2 selections give true, 0 give false.
                Task<ModApprovalDecision> ready = _mods.StageApprovedAsync(
                    context.Revision,
                    decision.ExpectedRevision,
                    decision.Approved,
                    decision.ApprovedConfigHashes,
                    decision.ConfigResolutions,
                    keepCurrentConfigs: decision.Selections.Count != 0,
                    cancellationToken
                );
                await EnableStagingWriteAccessAsync(Locations.ServerInstance(context.GameId), cancellationToken)
                    .ConfigureAwait(false);
                // If staging faults, the catch block finds a ModConfigApprovalRequiredException
                // through this task's base exception.
                changed = ready;
                await AwaitConfigResolutionsAsync(afterDecision, await ready.ConfigureAwait(false), null, cancellationToken)
                    .ConfigureAwait(false);
                // Awaiting the same completed task again yields the same decision without
                // rerunning the staging.
                ready = changed;
                await PrepareLoaderAsync(await ready.ConfigureAwait(false), context.GameId, cancellationToken)
                    .ConfigureAwait(false);
                // The watcher resumes before the post-close pass, and success is set only after
                // the resume, so a failure in ServerAfterClosingServerAsync reaches the outer
                // catch with the watcher already running.
                await ResumeWatcherAsync(cancellationToken).ConfigureAwait(false);
                success = true;
                if (closeHeldLock)
                {
                    await ServerAfterClosingServerAsync(contentBefore, cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                // On every failing path the watcher is resumed here before the outer catch reports
                // the error.
                if (!success && PauseClaimed)
                {
                    await ResumeWatcherAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Access denied and the one IOException HResult checked here both map to the
            // locked-file text; any other exception shows its own Message, which for wrapped
            // preparation failures is the wrapper text.
            string message = ex is UnauthorizedAccessException
                ? "Peldedex could not stage mods because a server content file is still locked. Close the game and any SCP:SL file previews, then try again."
                : ex is IOException && ex.HResult == unchecked((int)0x80070020)
                    ? "Peldedex could not stage mods because a server content file is still locked. Close the game and any SCP:SL file previews, then try again."
                    : ex.Message;
            await _ipc.NotifyAsync(Watcher.CurrentSid, new Notification("Mods not staged", message, "Warning", InBox: true), cancellationToken).ConfigureAwait(false);
            // Uses the base exception of the tracked task when it faulted, otherwise the caught
            // exception.
            Exception exception = changed?.IsFaulted == true ? changed.Exception!.GetBaseException() : ex;
            // An approval-required failure publishes its Items as pending resolutions before the
            // state is published.
            if (exception is ModConfigApprovalRequiredException approval)
            {
                await PublishPendingResolutionsAsync(Watcher.CurrentSid, approval.Items, cancellationToken).ConfigureAwait(false);
            }
            await PublishStateAsync(Watcher.CurrentSid, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Runs on every exit, cancellation included; Gate is freed only when the server was
            // active at the start.
            Release(closeHeldLock);
        }
    }

    /// <summary>
    /// Starting, Running and Stopping count as active; any other reported state counts as inactive.
    /// </summary>
    private async Task<bool> ActiveServerAsync(int game, CancellationToken cancellationToken)
    {
        ProcessState state = await _processes.GetStateAsync(GameInstance(game), cancellationToken).ConfigureAwait(false);
        return state is ProcessState.Starting or ProcessState.Running or ProcessState.Stopping;
    }

    /// <summary>
    /// Returns false without notifying when the server is not active; otherwise sends an in-box
    /// notice, asks for a state refresh and returns true.
    /// </summary>
    private async Task<bool> NotifyActiveServerAsync(int game, string sid, CancellationToken cancellationToken)
    {
        if (!await ActiveServerAsync(game, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        await _ipc.NotifyAsync(
            sid,
            new Notification("Close the server first", "Mod changes that change server files require the SCP:SL server to be closed.",
                "Info",
                InBox: true
            ),
            cancellationToken
        ).ConfigureAwait(false);
        await RequestStateAsync(sid, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// On a true result the caller owns gate and must release it; on false or on an exception gate
    /// has already been released.
    /// </summary>
    private async Task<bool> AcquireOrNotifyAsync(SemaphoreSlim gate,
        int game,
        string sid,
        CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        bool active;
        try
        {
            active = await ActiveServerAsync(game, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // A failed state query must not leave gate held, since the caller never sees it
            // acquired.
            gate.Release();
            throw;
        }
        if (active)
        {
            // Released before notifying so other waiters are not blocked by the notification round
            // trip. NotifyActiveServerAsync checks the state again, so no notice is sent if the
            // server stopped in between, yet the result is still false.
            gate.Release();
            await NotifyActiveServerAsync(game, sid, cancellationToken).ConfigureAwait(false);
            return false;
        }

        return true;
    }


    /// <summary>
    /// Re-applies config defaults after staging that began with the server active, then records
    /// pack results and publishes state.
    /// </summary>
    private async Task ServerAfterClosingServerAsync(
        ModContentSnapshot contentBefore,
        CancellationToken cancellationToken)
    {
        // Every path through the body ends in break, so it runs once per call unless an exception
        // leaves early.
        while (true)
        {
            ModContext context = await LoadAsync(Watcher.CurrentSid, cancellationToken).ConfigureAwait(false);
            var contentCurrent = ModContentSnapshot.Capture(Locations.ServerContent(context.GameId, context.Revision));
            await ProtectCurrentConfigsWithoutAssetChangesAsync(context, contentCurrent, cancellationToken)
                .ConfigureAwait(false);
            // Context and snapshot are read again because protecting current configs may have
            // changed stored data.
            context = await LoadAsync(Watcher.CurrentSid, cancellationToken).ConfigureAwait(false);
            contentCurrent = ModContentSnapshot.Capture(Locations.ServerContent(context.GameId, context.Revision));
            ModConfigDefaults configDefaults = EffectiveDefaults(context);
            var configurations = new ModConfigService(Locations);
            // Starts the apply task, with its flag true only when some PresetDefault item has a
            // null Value; it is awaited only after write access is enabled for the instance and
            // the config file's directory.
            Task<ModConfigApply> configApply = configurations.TryApplyAsync(
                configDefaults,
                context.UserId,
                context.Descriptor.ConfigRootExpression,
                configDefaults.Any(item => item.Action == ModConfigMergeAction.PresetDefault &&
                    item.Value is null),
                cancellationToken
            );
            await EnableServerWriteAccessAsync(
                Locations.ServerInstance(context.GameId),
                cancellationToken
            ).ConfigureAwait(false);
            await EnableServerWriteAccessAsync(
                Path.GetDirectoryName(Locations.ServerConfig(
                    context.GameId,
                    context.User!.Uuid,
                    context.Descriptor.ConfigRootExpression))!,
                cancellationToken
            ).ConfigureAwait(false);
            await configApply.ConfigureAwait(false);
            // When any PresetDefault item exists, pending selections are applied, the context is
            // reloaded, and defaults are applied a second time with the flag false.
            if (configDefaults.Any(item => item.Action == ModConfigMergeAction.PresetDefault))
            {
                Task<ModConfigEditorSnapshot> selection = configurations.ApplyPendingSelectionsAsync(context.UserId, cancellationToken);
                await selection.ConfigureAwait(false);
                context = await LoadAsync(Watcher.CurrentSid, cancellationToken).ConfigureAwait(false);
                configDefaults = EffectiveDefaults(context);
                configApply = configurations.TryApplyAsync(
                    configDefaults,
                    context.UserId,
                    context.Descriptor.ConfigRootExpression,
                    false,
                    cancellationToken
                );
                await EnableServerWriteAccessAsync(
                    Locations.ServerInstance(context.GameId),
                    cancellationToken
                ).ConfigureAwait(false);
                await EnableServerWriteAccessAsync(
                    Path.GetDirectoryName(Locations.ServerConfig(
                        context.GameId,
                        context.User!.Uuid,
                        context.Descriptor.ConfigRootExpression))!,
                    cancellationToken
                ).ConfigureAwait(false);
                await configApply.ConfigureAwait(false);
            }
            // Pack results are recorded for the revision of the last loaded context.
            Task<ModPackStageResult> packResults = _packs.RecordCurrentResultsAsync(
                context.GameId,
                context.Revision,
                cancellationToken
            );
            await packResults.ConfigureAwait(false);
            await PublishStateAsync(Watcher.CurrentSid, cancellationToken).ConfigureAwait(false);
            break;
        }
    }

    /// <summary>
    /// Applies the current effective defaults with the flag false, enabling write access for the
    /// instance and config directory before awaiting the apply.
    /// </summary>
    private async Task ProtectCurrentConfigsWithoutAssetChangesAsync(
        ModContext context,
        ModContentSnapshot contentCurrent,
        CancellationToken cancellationToken)
    {
        ModConfigDefaults configDefaults = EffectiveDefaults(context);
        // Nothing to protect when there are no effective defaults, so no write access is
        // requested.
        if (configDefaults.Count == 0)
        {
            return;
        }
        var configurations = new ModConfigService(Locations);
        Task<ModConfigApply> configApply = configurations.TryApplyAsync(
            configDefaults,
            context.UserId,
            context.Descriptor.ConfigRootExpression,
            false,
            cancellationToken
        );
        await EnableServerWriteAccessAsync(Locations.ServerInstance(context.GameId), cancellationToken)
            .ConfigureAwait(false);
        await EnableServerWriteAccessAsync(
            Path.GetDirectoryName(Locations.ServerConfig(
                context.GameId,
                context.User!.Uuid,
                context.Descriptor.ConfigRootExpression))!,
            cancellationToken
        ).ConfigureAwait(false);
        await configApply.ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the ModContext for the active profile; it throws InvalidOperationException when there
    /// is no user, no active profile, no matching discovered game or no mod snapshot.
    /// </summary>
    private async Task<ModContext> LoadAsync(string sid, CancellationToken cancellationToken)
    {
        ProfileStore profiles = await _profiles.LoadChangedAsync(_profileVersion, cancellationToken).ConfigureAwait(false);
        if (profiles.User is not { } user || profiles.Server.ActiveProfileId is not { } profileId)
        {
            throw new InvalidOperationException("Choose a profile first.");
        }

        int gameId;
        string behavior;
        var adapters = new GameAdapterService(Locations);
        // Stored profiles are searched first; the game's adapter supplies the server behavior.
        ServerProfile? profile = profiles.Server.Profiles.FirstOrDefault(profile => profile.Id.Equals(profileId));
        if (profile is not null)
        {
            gameId = profile.Game;
            behavior = (await adapters.GetAsync(gameId, cancellationToken).ConfigureAwait(false)).ServerBehavior;
        }
        else
        {
            // Falls back to discovered server adapters. SingleOrDefault throws when more than one
            // game lists the profile id, and the message below is thrown when none does.
            GameAdapterOption game = (await adapters.DiscoverServerAsync(cancellationToken).ConfigureAwait(false))
                .SingleOrDefault(game => game.Profiles.Any(profile => profile.Id.Equals(profileId)))
                ?? throw new InvalidOperationException("Choose a profile first.");
            profile = game.Profiles.Single(profile => profile.Id.Equals(profileId));
            gameId = game.Id;
            behavior = game.ServerBehavior;
        }

        // The mod load is started before the adapter lookup; awaiting the finished task again
        // returns the same snapshot.
        Task<ModSetSnapshot?> mods = _mods.LoadAsync(user.Slug, gameId, behavior, cancellationToken);
        await mods.ConfigureAwait(false);
        GameAdapter adapter = await adapters.GetAsync(gameId, cancellationToken).ConfigureAwait(false);
        return new ModContext(
            profile,
            user,
            adapter,
            (await mods.ConfigureAwait(false)) ?? throw new InvalidOperationException("Peldedex could not prepare your mods."),
            user.Id > 0 ? user.Id : null
        );
    }

    /// <summary>
    /// Collects every valid SHA-512 that the staged content still references, then hands the set to
    /// the mod store together with the expected revision.
    /// </summary>
    private async Task BeginStagingAsync(
        ModContext context,
        byte[] expectedRevision,
        CancellationToken cancellationToken)
    {
        // Case-insensitive so hashes differing only in letter case count once; adding a duplicate
        // has no effect.
        HashSet<string> referenced = new(StringComparer.OrdinalIgnoreCase);
        async Task Collect(IReadOnlyList<ModSetEntry> mods, IReadOnlyList<ModPackRecord> packs)
        {
            foreach (ModSetEntry mod in mods)
            {
                // Entries without a valid SHA-512 are skipped rather than rejected.
                if (!ModSetRules.IsSha512(mod.Sha512))
                {
                    continue;
                }

                referenced.Add(mod.Sha512);
                // A Workshop mod whose content file exists is expanded, so each hashed file inside
                // its bundle is referenced too.
                if (mod.Source == ModSourceKind.Workshop && File.Exists(_content.GetPath(mod.Sha512)))
                {
                    foreach (WorkshopBundleFile file in await WorkshopBundle.ReadAsync(
                        _content,
                        mod.Sha512,
                        cancellationToken
                    ).ConfigureAwait(false))
                    {
                        if (ModSetRules.IsSha512(file.Sha512))
                        {
                            referenced.Add(file.Sha512);
                        }
                    }
                }
            }

            foreach (ModPackRecord pack in packs)
            {
                if (ModSetRules.IsSha512(pack.ArchiveSha512))
                {
                    referenced.Add(pack.ArchiveSha512);
                }
                // Config default files of each pack are referenced alongside the pack archive.
                foreach (ModPackConfigFile file in pack.ConfigDefaults)
                {
                    if (ModSetRules.IsSha512(file.Sha512))
                    {
                        referenced.Add(file.Sha512);
                    }
                }
            }
        }

        // Enabled mods and user packs are always collected first, whatever the selection says.
        await Collect(context.Mods.Enabled, context.User!.Packs).ConfigureAwait(false);
        ModPackStore.Selection selection = await _packs.LoadSelectionAsync(context.GameId, cancellationToken)
            .ConfigureAwait(false);
        // A server-origin selection that points elsewhere, either another asset source or another
        // revision, triggers the app lock lookup. A null AssetSource compares as ServerPackId, so
        // it counts as elsewhere whenever that id differs from the user slug.
        if (selection.Origin == ModPackSelectionOrigin.Server
            && (!string.Equals(
                selection.AssetSource ?? ModPackService.ServerPackId,
                context.User.Slug,
                StringComparison.Ordinal
            ) || selection.Revision != context.User.Revision))
        {
            // Loaded again without the cancellation token, under the name appLock.
            ModPackStore.Selection appLock = await _packs.LoadSelectionAsync(context.GameId)
                .ConfigureAwait(false);
            // Without an app-origin lock naming a pack, only the hashes collected so far are
            // passed on.
            if (appLock.Origin != ModPackSelectionOrigin.App
                || string.IsNullOrWhiteSpace(appLock.PackId))
            {
                await _mods.BeginStagingAsync(context.Revision, expectedRevision, referenced, cancellationToken)
                    .ConfigureAwait(false);
                return;
            }
            // The pack's mods and the pack itself are added only when the committed store exists
            // and contains the locked id at the locked revision.
            ModPackStore? appPacks = await _packStores.LoadCommittedAsync(appLock.PackId, cancellationToken)
                .ConfigureAwait(false);
            ModPackRecord? applocked = appPacks?.Packs.FirstOrDefault(item =>
                string.Equals(item.Id, appLock.PackId, StringComparison.Ordinal)
                && item.Revision == appLock.Revision);
            if (appPacks is not null && applocked is not null)
            {
                await Collect([.. appPacks.Mods], [applocked]).ConfigureAwait(false);
            }
        }
        else
        {
            // Collects the same lists again; the set keeps each hash once.
            await Collect(context.Mods.Enabled, context.User.Packs).ConfigureAwait(false);
        }
        await _mods.BeginStagingAsync(context.Revision, expectedRevision, referenced, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Collects the hashes for the client and server asset selections and passes them, with the
    /// decision's selections, to the mod store.
    /// </summary>
    private async Task BeginStagingSelectionsAsync(
        ModContext context,
        IReadOnlyList<ModPackAssetSelection> selections,
        CancellationToken cancellationToken)
    {
        var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        async Task Collect(string assetSource, long revision)
        {
            // A selection the instance can reuse adds nothing.
            if (StagingCanReuseInstance(context, assetSource, revision))
            {
                return;
            }
            // The server pack id maps to the user's own enabled mods and pack archives, without
            // workshop bundle expansion or config default files.
            if (string.Equals(assetSource, ModPackService.ServerPackId, StringComparison.Ordinal))
            {
                foreach (ModSetEntry mod in context.Mods.Enabled)
                {
                    if (ModSetRules.IsSha512(mod.Sha512)) referenced.Add(mod.Sha512);
                }
                foreach (ModPackRecord pack in context.User?.Packs ?? [])
                {
                    if (ModSetRules.IsSha512(pack.ArchiveSha512)) referenced.Add(pack.ArchiveSha512);
                }
                return;
            }
            // Any other source is read from the user's pack store; a missing store adds nothing.
            ModPackStore? packs = await _packStores.LoadAsync(context.User!.Uuid, assetSource, cancellationToken)
                .ConfigureAwait(false);
            if (packs is null) return;
            foreach (ModSetEntry mod in packs.Mods) if (ModSetRules.IsSha512(mod.Sha512)) referenced.Add(mod.Sha512);
            foreach (ModPackRecord pack in packs.Packs) if (ModSetRules.IsSha512(pack.ArchiveSha512)) referenced.Add(pack.ArchiveSha512);
        }
        // A null AssetSource falls back to the user slug for both the client and the server
        // selection.
        await Collect(context.ClientSelection.AssetSource ?? context.User!.Slug, context.ClientSelection.Revision).ConfigureAwait(false);
        await Collect(context.ServerSelection.AssetSource ?? context.User!.Slug, context.ServerSelection.Revision).ConfigureAwait(false);
        await _mods.StageSelectionsAsync(context.Revision, selections, referenced, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// A no-op when no pause is held or the coordinator is disposed.
    /// </summary>
    private async Task ResumeWatcherAsync(CancellationToken cancellationToken)
    {
        if (!PauseClaimed || _disposed != 0)
        {
            return;
        }

        // PauseClaimed is cleared only after the resume completes, so a failed resume leaves it
        // set for Release to retry.
        await Watcher.ResumeAsync(cancellationToken).ConfigureAwait(false);
        PauseClaimed = false;
    }

    /// <summary>
    /// Frees the held gates, Gate only when closeProcessLock is true, and resumes the watcher if a
    /// pause is still claimed.
    /// </summary>
    private void Release(bool closeProcessLock)
    {
        GateLock heldLock = closeProcessLock ? Gate : GateLock.None;
        // When the gates are not released, the watcher is left paused.
        if (!TryReleaseHeldGates(heldLock))
        {
            return;
        }

        if (PauseClaimed)
        {
            // Release is synchronous, so it blocks the calling thread until the resume finishes,
            // using the PollingStopped token.
            ResumeWatcherAsync(PollingStopped).GetAwaiter().GetResult();
        }
    }

    /// <summary>
    /// Returns true when the server instance ends up Stopped; a kill is attempted only on Windows
    /// through ServerProcessSupervisor, and other setups get false for a server that is still
    /// running.
    /// </summary>
    private async Task<bool> TerminateServerProcessesAsync(int game, CancellationToken cancellationToken)
    {
        string instanceId = GameInstance(game);
        if (await _processes.GetStateAsync(instanceId, cancellationToken).ConfigureAwait(false) == ProcessState.Stopped)
        {
            return true;
        }

        if (OperatingSystem.IsWindows() && _processes is ServerProcessSupervisor supervisor)
        {
            await supervisor.KillAsync(instanceId, cancellationToken).ConfigureAwait(false);
            // Waits up to two seconds; the state is read once more afterwards because the wait
            // itself does not report a timeout.
            await WaitForStoppedAsync(instanceId, TimeSpan.FromSeconds(2), cancellationToken).ConfigureAwait(false);
            return await _processes.GetStateAsync(instanceId, cancellationToken).ConfigureAwait(false) == ProcessState.Stopped;
        }

        return false;
    }

    /// <summary>
    /// Polls every 100 ms until the instance reports Stopped or the timeout passes; a 2 second
    /// timeout allows about 20 polls. A timeout returns normally, while cancellation throws from
    /// the delay or the state query.
    /// </summary>
    private async Task WaitForStoppedAsync(string instanceId, TimeSpan timeout, CancellationToken cancellationToken)
    {
        Stopwatch stopwatch = Stopwatch.StartNew();
        while (stopwatch.Elapsed < timeout)
        {
            if (await _processes.GetStateAsync(instanceId, cancellationToken).ConfigureAwait(false) == ProcessState.Stopped)
            {
                return;
            }

            await Task.Delay(100, cancellationToken).ConfigureAwait(false);
        }
    }
}
