/*
 * Runs unattended game-server updates in two steps that share one semaphore. StopAndBackupAsync
 * stops a profile and backs up its world, returning a reservation; UpdateAndRestoreAsync then runs
 * the SteamCMD install job for that reservation and starts the server again, and
 * RestartWithoutUpdateAsync hands the reservation back without updating. When profiles share game
 * files, the first server of the shared set is updated first, and other running sharers are
 * stopped, each with its own backup, then started again afterwards. A shared update counts as
 * current for twenty minutes. Install jobs are polled every two seconds until they leave the
 * Installing state. On failure, servers this code stopped are started again, unless a start was
 * already attempted.
 */
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Service.Activity;
using Peldedex.Service.Edition;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Games;
using Peldedex.Service.Notifications;
using Peldedex.Service.SteamCmd;
using Peldedex.Service.Supervisor;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Peldedex.Service.Packages;

// The nightly update and the wake-from-sleep update both hinge on the same invariant: the
// world is backed up while the server is stopped, and the server stays down until SteamCMD
// has succeeded.
internal sealed partial class GamePackageMaintenanceCoordinator(
    ServerProfileStore profileStore,
    GameServerSupervisor supervisor,
    CoreKeeperBackupCoordinator backups,
    SteamCmdInstallationCoordinator installations,
    PeldedexActivityRecorder activityRecorder,
    PeldedexPaths paths,
    ILogger<GamePackageMaintenanceCoordinator> logger,
    GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null,
    ActivityStopRegistry? stops = null,
    PlayerWarningCoordinator? playerWarnings = null,
    PeldedexEditionCoordinator? edition = null)
    : IScheduledGameMaintenance
{
    // Stages of an update: players are being warned, the server is being stopped and backed
    // up, SteamCMD is working, and the update is done and the server restarting.
    private const int StageWarning = -1;

    private const int StagePreparing = 0;
    /// <summary>
    /// StageSteamCmd has no arm of its own in UpdateStopBlockedReason. It, and any value other than
    /// -1, 0 or 2, falls to the default branch, where the job's pause declaration and the
    /// installation phase decide.
    /// </summary>
    private const int StageSteamCmd = 1;
    private const int StageRestarting = 2;
    /// <summary>
    /// Used only by UpdateLockedReason. With no edition coordinator, the reason is null and updates
    /// are allowed.
    /// </summary>
    private readonly PeldedexEditionCoordinator? _edition = edition;

    /// <summary>
    /// One permit, so StopAndBackupAsync and UpdateAndRestoreAsync never overlap on one instance.
    /// The semaphore is not reentrant, so code already holding it must call the core routines, not
    /// these public methods, or it would wait on itself forever.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keyed by the first server of a shared set, with the UTC time its shared files were last
    /// brought up to date. It is written only when SteamCMD actually ran, and
    /// BeginSharedFilesUpdateAsync reads it to skip repeated runs within SharedFilesRecentUpdate.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _sharedFilesUpdatedAt = [];

    // Which profile's install job is running, so a stop pauses the job that is actually in
    // progress. Held as a StrongBox so a reader sees either a whole value or none.
    private volatile StrongBox<Guid>? _runningInstallJob;

    // Why game updates are refused by the edition; null while they are allowed.
    internal string? UpdateLockedReason => _edition?.HeldRefusal("game-updates");

    // Why Stop is refused at the given stage of an update; null when it is allowed.
    // `jobCanPause` is the running install job's own declaration; null means no job runs.
    internal static string? UpdateStopBlockedReason(
        int stage, GamePackageInstallationStatus? status, string displayName, bool? jobCanPause)
        => stage switch
        {
            StageWarning => null,
            StagePreparing => $"Peldedex is stopping {displayName} and backing up its world first. Stop becomes available once SteamCMD starts.",
            StageRestarting => $"The update has finished and Peldedex is starting {displayName} again.",
            _ => jobCanPause is null
                ? "SteamCMD is starting. Stop becomes available in a moment."
                : jobCanPause == false
                    ? "The official ZIP download can't be stopped partway; it finishes or fails on its own."
                    : status?.Phase is GamePackageInstallationPhase.Bootstrap
                        ? "SteamCMD is updating itself. Stop becomes available once it starts downloading the game."
                        : status?.Phase is GamePackageInstallationPhase.Validating or GamePackageInstallationPhase.Installing or GamePackageInstallationPhase.Finalizing
                            ? "SteamCMD is applying the update to the game files. Stopping now could leave a broken install, so it finishes."
                            : null,
        };

    // Stops the profile and backs up its world. If the maintenance is abandoned, the
    // reservation should be released via RestartWithoutUpdateAsync so the server this call
    // stopped is restarted.
    public async Task<GameMaintenanceReservation> StopAndBackupAsync(
        Guid profileId,
        CancellationToken cancellationToken,
        bool restartOnFailure = true)
    {
        // The wait sits outside the try: if cancellation ends the wait, no permit was taken, so
        // the finally must not release one.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // restartOnFailure is passed through unchanged. The shared-files path passes false
            // instead, so that it can restart its whole stopped set itself.
            return await StopAndBackupCoreAsync(profileId, cancellationToken, restartOnFailure: restartOnFailure).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<GameMaintenanceResult> UpdateAndRestoreAsync(
        GameMaintenanceReservation reservation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reservation);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // These two locals record how far the call got; the catch filters below use them to decide
        // who records the failure and who restarts the server.
        PeldedexActivityItem? activity = null;
        var coreStarted = false;
        try
        {
            // A missing profile throws before coreStarted is set, so the general catch logs it
            // and, if the reservation asks for it, starts the server again.
            var profile = await profileStore.GetAsync(reservation.ProfileId, cancellationToken).ConfigureAwait(false)
                ?? throw new KeyNotFoundException("The requested server profile was not found.");
            // May throw InvalidDataException or NotSupportedException when the adapter is
            // unsuitable; that follows the same pre-core failure path.
            var maintenanceProfile = await ResolveMaintenanceProfileAsync(profile, cancellationToken).ConfigureAwait(false);
            // The opening message depends on BackupSkipped, so a world with no save data is not
            // reported as backed up.
            activity = await activityRecorder.BeginAsync(
                maintenanceProfile.Profile,
                PeldedexActivityOperation.Update,
                cancellationToken,
                PeldedexActivityOrigin.Scheduler,
                $"{reservation.DisplayName} nightly update",
                reservation.BackupSkipped
                    ? $"There is no saved world to back up. Checking Steam for a {reservation.DisplayName} server update."
                    : $"The nightly backup is complete. Checking Steam for a {reservation.DisplayName} server update.").ConfigureAwait(false);

            // From here on the core update owns the restart of the server.
            coreStarted = true;
            // Passing the activity id links the SteamCMD console output to this activity.
            var result = await UpdateAndRestoreCoreAsync(reservation, cancellationToken, activity.ActivityId).ConfigureAwait(false);
            await CompleteUpdateAsync(activity, result).ConfigureAwait(false);
            return result;
        }
        catch (OperationCanceledException cancelled) when (activity is not null)
        {
            // Reached only after the activity exists. coreStarted is set right after it, with no
            // await between, so the core update has already restarted or tried to restart the
            // server, and here the outcome is only recorded. Cancellation before that point skips
            // this catch and reaches the next one.
            await activityRecorder.CompleteExceptionAsync(activity, cancelled).ConfigureAwait(false);
            throw;
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !coreStarted)
        {
            // Handles every non-cancellation failure, and a cancellation that came before the core
            // started. After the core started, the core already handled the restart, so this catch
            // only records and logs the failure.
            if (activity is not null)
            {
                await activityRecorder.CompleteExceptionAsync(activity, exception).ConfigureAwait(false);
            }

            logger.LogError(exception, "Post-wake game update failed for profile {ProfileId}", reservation.ProfileId);
            // Only a failure before the core update began needs a restart here; after that, the
            // core's own catch restores the server.
            if (!coreStarted && reservation.RestartAfterUpdate)
            {
                try
                {
                    // CancellationToken.None lets the restart go ahead even when the caller's
                    // token is the one that cancelled.
                    _ = await supervisor.StartAsync(reservation.ProfileId, null, CancellationToken.None)
                        .ConfigureAwait(false);
                }
                catch (Exception restartException)
                {
                    // A failed restart is logged rather than thrown, so the rethrow below still
                    // reports the original failure.
                    logger.LogError(
                        restartException,
                        "Could not restore profile {ProfileId} after its update failed",
                        reservation.ProfileId);
                }
            }

            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RestartWithoutUpdateAsync(
        GameMaintenanceReservation reservation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reservation);
        // Nothing is started when the reservation did not stop a running server.
        if (!reservation.RestartAfterUpdate)
        {
            return;
        }

        // Takes no gate and passes the caller's token, unlike the restarts in the failure paths,
        // which use CancellationToken.None.
        _ = await supervisor.StartAsync(reservation.ProfileId, null, cancellationToken).ConfigureAwait(false);
        logger.LogInformation("Restarted profile {ProfileId} after canceled host-sleep preparation", reservation.ProfileId);
    }

    // The adapter decides whether an interrupted server gets a pre-maintenance world backup.
    // A v2 adapter either supports backups or declares that the server keeps no save data;
    // any other adapter is refused.
    internal async Task<MaintenanceProfile> ResolveMaintenanceProfileAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        // The resolver is an optional constructor argument. Without it every maintenance run fails
        // here, before any adapter is checked.
        var resolver = runtimeProfileResolver
            ?? throw new InvalidDataException("Signed adapter maintenance requires the verified runtime resolver.");
        var runtime = await resolver.ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
        // Only an adapter compiled as a v2 package qualifies; a missing CompiledPackageV2 is
        // refused outright.
        var compiled = runtime.CompiledPackageV2
            ?? throw new NotSupportedException(
                "The installed signed adapter does not support the required pre-maintenance backup.");
        // An adapter that can back up and restore is treated as having save data, so the world is
        // backed up.
        if (compiled.Capabilities.SupportsBackupRestore)
        {
            return new(runtime.Profile, HasSaveData: true);
        }

        // Otherwise the manifest must state outright that there is nothing to save; anything short
        // of that is refused below.
        if (DeclaresNoSaveData(compiled.Manifest.SaveData))
        {
            return new(runtime.Profile, HasSaveData: false);
        }

        throw new NotSupportedException(
            "The installed signed adapter does not support the required pre-maintenance backup.");
    }

    /// <summary>
    /// All of these must hold, and a null definition does not count. For example, backup, restore
    /// and import all false but one save root gives false, and the update is refused.
    /// </summary>
    private static bool DeclaresNoSaveData(GameAdapterSaveDefinition? saveData)
        => saveData is not null
            && !saveData.SupportsBackup
            && !saveData.SupportsRestore
            && !saveData.SupportsImport
            && saveData.Roots.Count == 0;

    internal sealed record MaintenanceProfile(ServerProfile Profile, bool HasSaveData);

    /// <summary>
    /// Passes null for stopRequested and before, so the stop branches in the core never apply: a
    /// paused job under this overload ends as a plain failure.
    /// </summary>
    private Task<GameMaintenanceResult> UpdateAndRestoreCoreAsync(
        GameMaintenanceReservation reservation,
        CancellationToken cancellationToken,
        Guid? activityId = null,
        Func<GamePackageInstallationStatus, Task>? reportInstallationStatus = null)
        => UpdateAndRestoreCoreAsync(
            reservation, cancellationToken, activityId, stopRequested: null, before: null, restarting: null, reportInstallationStatus);

    /// <summary>
    /// First is the first server of the shared set. FirstServerToUpdate is set only when the
    /// reserved profile is a sharer and no recent update exists. SkipOwnSteamRun is set when the
    /// reserved profile is itself the first server and was updated recently. SteamRuns is false on
    /// any recent update. Stopped holds the reservations this update created.
    /// </summary>
    private sealed record SharedFilesUpdate(
        ServerProfile First,
        IReadOnlyList<ServerProfile> Sharing,
        ServerProfile? FirstServerToUpdate,
        bool SkipOwnSteamRun,
        bool SteamRuns,
        List<GameMaintenanceReservation> Stopped);

    private async Task<GameMaintenanceResult> UpdateAndRestoreCoreAsync(
        GameMaintenanceReservation reservation,
        CancellationToken cancellationToken,
        Guid? activityId,
        Func<bool>? stopRequested,
        GamePackageInstallationStatus? before,
        Action? restarting,
        Func<GamePackageInstallationStatus, Task>? reportInstallationStatus)
    {
        // Set just before StartAsync, so the catch never starts the reserved profile a second
        // time, even when the start result was judged a failure.
        var startAttempted = false;
        SharedFilesUpdate? sharedFiles = null;
        try
        {
            sharedFiles = await BeginSharedFilesUpdateAsync(reservation, cancellationToken).ConfigureAwait(false);
            var firstServer = sharedFiles?.FirstServerToUpdate;
            if (firstServer is not null)
            {
                // Captured before the run, to put back if the update is stopped.
                var firstBefore = (await installations.GetAsync(firstServer.Id, cancellationToken).ConfigureAwait(false)).Status;
                // The first server to update pulls the shared game files.
                var firstStatus = await RunInstallJobAsync(firstServer.Id, activityId, reportInstallationStatus, cancellationToken).ConfigureAwait(false);
                // A paused job counts as a user stop only if stopRequested reports one; the first
                // server's status, not the reserved profile's, is restored.
                if (firstStatus.State != GamePackageInstallationState.Installed)
                {
                    if ((stopRequested?.Invoke() ?? false)
                        && firstStatus.Phase is GamePackageInstallationPhase.Paused)
                    {
                        await installations.RestoreStatusAfterStoppedUpdateAsync(firstBefore, CancellationToken.None).ConfigureAwait(false);
                        throw new OperationStoppedException(
                            $"Stopped the {reservation.DisplayName} update at your request before SteamCMD changed any game files. The servers that share these game files keep their installed build, and the ones that were running were started again. SteamCMD kept what it downloaded, so the next update continues from there.");
                    }
                }

                // A report that the update was not applied takes precedence over the generic
                // failure below, and names both the reserving server and the server whose files it
                // shares.
                if (installations.TakeUpdateNotApplied(firstServer.Id) is { } notApplied)
                {
                    throw GameUpdateNotAppliedException.ForSharedFiles(reservation.DisplayName, firstServer.DisplayName, notApplied);
                }

                if (firstStatus.State != GamePackageInstallationState.Installed)
                {
                    throw new InvalidOperationException(
                        $"The update of {firstServer.DisplayName}, whose game files {reservation.DisplayName} shares, failed. Review its SteamCMD installation log.");
                }
            }

            // With SkipOwnSteamRun, the recent shared update is reused and only the current status
            // is read; no SteamCMD job runs for this profile.
            var status = sharedFiles is { SkipOwnSteamRun: true }
                ? (await installations.GetAsync(reservation.ProfileId, cancellationToken).ConfigureAwait(false)).Status
                : await RunInstallJobAsync(reservation.ProfileId, activityId, reportInstallationStatus, cancellationToken).ConfigureAwait(false);

            // Checked before the job's own state: a succeeded job is not yet an applied update.
            if (sharedFiles is not { SkipOwnSteamRun: true }
                && installations.TakeUpdateNotApplied(reservation.ProfileId) is { } ownUpdateNotApplied)
            {
                // This check is skipped when no job ran for this profile, since there is no fresh
                // report to consult.
                throw GameUpdateNotAppliedException.For(reservation.DisplayName, ownUpdateNotApplied);
            }

            if (status.State != GamePackageInstallationState.Installed)
            {
                // A stop the user asked for is reported as such; anything else stays a failure.
                if ((stopRequested?.Invoke() ?? false) && before is not null
                    && status.Phase is GamePackageInstallationPhase.Paused)
                {
                    await installations.RestoreStatusAfterStoppedUpdateAsync(before, CancellationToken.None).ConfigureAwait(false);
                    throw new OperationStoppedException(
                        $"Stopped the {reservation.DisplayName} update at your request before SteamCMD changed any game files. {(reservation.RestartAfterUpdate ? $"{reservation.DisplayName} keeps its installed build and was started again." : $"{reservation.DisplayName} keeps its installed build.")} SteamCMD kept what it downloaded, so the next update continues from there.");
                }
            }

            // Any state other than Installed fails here, including a pause that was not asked for.
            if (status.State != GamePackageInstallationState.Installed)
            {
                throw new InvalidOperationException(
                    $"The {reservation.DisplayName} package update failed. Review its SteamCMD installation log.");
            }

            if (sharedFiles is not null)
            {
                // Sharers are brought up to date only after the reserved profile's own update has
                // succeeded.
                await FinishSharedFilesUpdateAsync(sharedFiles, reservation, reportInstallationStatus, cancellationToken).ConfigureAwait(false);
            }

            // Lets the caller move to its restarting stage before the server starts.
            restarting?.Invoke();

            var restarted = false;
            if (reservation.RestartAfterUpdate)
            {
                startAttempted = true;
                var started = await supervisor.StartAsync(reservation.ProfileId, null, cancellationToken).ConfigureAwait(false);
                // A start counts only if the desired state is Running and the server is starting
                // or running. Anything else throws, and because startAttempted is set, the catch
                // does not start the profile again.
                restarted = started.DesiredState == DesiredServerState.Running
                    && started.State is ServerState.Starting or ServerState.Running;
                if (!restarted)
                {
                    throw new InvalidOperationException($"{reservation.DisplayName} updated successfully but did not restart.");
                }
            }

            if (sharedFiles is not null)
            {
                // Setting sharedFiles to null afterwards keeps the catch from touching this set
                // again if reading the game version below fails.
                await RestartSharedFilesServersAsync(sharedFiles).ConfigureAwait(false);
                sharedFiles = null;
            }

            logger.LogInformation(
                "Completed maintenance update for profile {ProfileId}; restarted: {Restarted}",
                reservation.ProfileId,
                restarted);
            // The installed game version is read from a freshly resolved runtime profile, so it
            // reflects the files SteamCMD just wrote.
            return new(
                reservation.ProfileId,
                reservation.DisplayName,
                reservation.BackupFileCount,
                status,
                restarted,
                reservation.PreviousSteamBuildId,
                reservation.PreviousGameVersion,
                ServerManagementCoordinator.ReadInstalledGameVersion(
                    await (runtimeProfileResolver
                        ?? throw new InvalidDataException("Signed adapter maintenance requires the verified runtime resolver."))
                        .ResolveAsync(
                            await profileStore.GetAsync(reservation.ProfileId, cancellationToken).ConfigureAwait(false)
                                ?? throw new KeyNotFoundException("The requested server profile was not found."),
                            cancellationToken).ConfigureAwait(false),
                    paths),
                reservation.BackupSkipped);
        }
        catch
        {
            // Servers that share the game files are restarted first, whatever failed, so they are
            // not left stopped by someone else's update.
            if (sharedFiles is not null)
            {
                await RestartSharedFilesServersAsync(sharedFiles).ConfigureAwait(false);
            }

            // The reserved profile is started only if no start was attempted. Failures here are
            // logged so the rethrow keeps the original exception.
            if (reservation.RestartAfterUpdate && !startAttempted)
            {
                try
                {
                    _ = await supervisor.StartAsync(reservation.ProfileId, null, CancellationToken.None)
                        .ConfigureAwait(false);
                    logger.LogWarning(
                        "Restored profile {ProfileId} to its desired running state after its update failed",
                        reservation.ProfileId);
                }
                catch (Exception exception)
                {
                    logger.LogError(
                        exception,
                        "Could not restore profile {ProfileId} after its update failed",
                        reservation.ProfileId);
                }
            }

            throw;
        }
    }

    // Stops, each with its own backup, the other running profiles that share the game files
    // of the profile being updated. Returns null when no profile shares them.
    private async Task<SharedFilesUpdate?> BeginSharedFilesUpdateAsync(
        GameMaintenanceReservation reservation,
        CancellationToken cancellationToken)
    {
        var store = new SharedGameFilesStore(paths);
        var profiles = await profileStore.ListAsync(cancellationToken).ConfigureAwait(false);
        // A profile that is no longer listed is treated as not sharing any files.
        var profile = profiles.FirstOrDefault(candidate => candidate.Id == reservation.ProfileId);
        if (profile is null)
        {
            return null;
        }

        // A profile that shares game files is updated through the first server of its set.
        var sharesFiles = store.IsShared(profile.Id);
        // A sharer is updated through the first server of its set. If FirstServerOf finds none,
        // the update goes ahead without shared-files handling.
        var updateFirst = sharesFiles
            ? SharedGameFilesServers.FirstServerOf(profiles, profile)
            : profile;
        if (updateFirst is null)
        {
            return null;
        }

        // An empty sharing set means the profile shares with no one, so null is returned and the
        // update stays single-server.
        var sharing = SharedGameFilesServers.SharingWith(store, profiles, updateFirst);
        if (sharing.Count == 0)
        {
            return null;
        }

        // Recent means recorded less than twenty minutes ago. For example, a record made fifteen
        // minutes earlier gives 15 < 20, so the servers are not stopped again and no first-server
        // run is scheduled.
        var recentlyUpdated = _sharedFilesUpdatedAt.TryGetValue(updateFirst.Id, out var recordedAt)
            && DateTimeOffset.UtcNow - recordedAt < SharedFilesRecentUpdate;
        // Example: a sharer with no recent record gives FirstServerToUpdate = first,
        // SkipOwnSteamRun = false and SteamRuns = true. The first server itself with a recent
        // record gives null, true and false.
        SharedFilesUpdate update = new(
            updateFirst,
            sharing,
            sharesFiles && !recentlyUpdated ? updateFirst : null,
            !sharesFiles && recentlyUpdated,
            !recentlyUpdated,
            []);
        // On a recent update no other server is stopped, so Stopped stays empty.
        if (recentlyUpdated)
        {
            return update;
        }

        try
        {
            // Covers the sharers and the first server, except the profile already reserved. A
            // server is stopped if it is not authoritatively stopped or if it is meant to be
            // running.
            foreach (var other in sharing.Append(updateFirst).Where(other => other.Id != profile.Id))
            {
                var otherStatus = await supervisor.GetStatusAsync(other.Id, cancellationToken).ConfigureAwait(false);
                if (!GameServerSupervisor.IsAuthoritativelyStopped(otherStatus)
                    || otherStatus.DesiredState == DesiredServerState.Running)
                {
                    logger.LogInformation("Stopping {OtherProfileId} for the update of {ProfileId}: they share game files", other.Id, profile.Id);
                    // Calls the core routine directly because the gate is already held.
                    // restartOnFailure is false because the catch below restarts the whole set
                    // stopped so far.
                    update.Stopped.Add(await StopAndBackupCoreAsync(other.Id, cancellationToken, restartOnFailure: false).ConfigureAwait(false));
                }
            }

            return update;
        }
        catch
        {
            // If any stop fails, the servers already stopped are started again before the failure
            // propagates.
            await RestartSharedFilesServersAsync(update).ConfigureAwait(false);
            throw;
        }
    }

    private async Task FinishSharedFilesUpdateAsync(
        SharedFilesUpdate update,
        GameMaintenanceReservation reservation,
        Func<GamePackageInstallationStatus, Task>? reportInstallationStatus,
        CancellationToken cancellationToken)
    {
        // When SteamCMD did not run, nothing is recorded and the sharers' jobs are skipped.
        if (!update.SteamRuns)
        {
            return;
        }

        // Recorded before the sharers' jobs, so a failure among them does not hide the completed
        // update.
        _sharedFilesUpdatedAt[update.First.Id] = DateTimeOffset.UtcNow;
        foreach (var other in update.Sharing.Where(other => other.Id != reservation.ProfileId))
        {
            // A null activity id leaves these jobs' console output unlinked from the activity.
            var status = await RunInstallJobAsync(other.Id, null, reportInstallationStatus, cancellationToken).ConfigureAwait(false);
            // The update itself has already succeeded, so a failure here is only logged.
            if (status.State != GamePackageInstallationState.Installed)
            {
                logger.LogError("The shared game files of profile {ProfileId} could not be brought up to date after the update: {Message}", other.Id, status.Message);
            }
        }
    }

    private async Task RestartSharedFilesServersAsync(SharedFilesUpdate update)
    {
        // Only servers whose reservation asked for a restart are started. Each failure, other than
        // OutOfMemoryException, is logged so the rest still start.
        foreach (var stopped in update.Stopped.Where(stopped => stopped.RestartAfterUpdate))
        {
            try
            {
                _ = await supervisor.StartAsync(stopped.ProfileId, null, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                logger.LogError(exception, "Could not start profile {ProfileId} again after the update of the game files it shares", stopped.ProfileId);
            }
        }

        // Clearing the list makes a second call a no-op, so no server is started twice.
        update.Stopped.Clear();
    }

    private async Task<GamePackageInstallationStatus> RunInstallJobAsync(
        Guid profileId,
        Guid? activityId,
        Func<GamePackageInstallationStatus, Task>? reportInstallationStatus,
        CancellationToken cancellationToken)
    {
        // Set for the duration of the job and cleared in finally, so a stop only ever targets the
        // job that is actually running.
        _runningInstallJob = new(profileId);
        try
        {
            return await RunInstallJobCoreAsync(profileId, activityId, reportInstallationStatus, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _runningInstallJob = null;
        }
    }

    private async Task<GamePackageInstallationStatus> RunInstallJobCoreAsync(
        Guid profileId,
        Guid? activityId,
        Func<GamePackageInstallationStatus, Task>? reportInstallationStatus,
        CancellationToken cancellationToken)
    {
        // The job is started before its console is linked to the activity.
        await installations.StartAsync(profileId, cancellationToken).ConfigureAwait(false);
        if (activityId is { } reportedActivityId)
        {
            installations.LinkConsoleToActivity(profileId, reportedActivityId);
        }
        while (true)
        {
            // The delay comes before each read, so the first status is seen two seconds after the
            // start; cancellation ends the wait with an OperationCanceledException.
            await Task.Delay(StatusPollInterval, cancellationToken).ConfigureAwait(false);
            var result = await installations.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
            if (reportInstallationStatus is not null)
            {
                // Every poll is reported, including the final one that ends the loop.
                await reportInstallationStatus(result.Status).ConfigureAwait(false);
            }

            // Only Installing keeps the loop going. Any other state, success or failure, is
            // returned for the caller to judge, and the loop sets no time limit of its own.
            if (result.Status.State == GamePackageInstallationState.Installing)
            {
                continue;
            }

            return result.Status;
        }
    }

    /// <summary>
    /// Fixed spacing between status reads while a job is installing.
    /// </summary>
    private static readonly TimeSpan StatusPollInterval = TimeSpan.FromSeconds(2);

    // How long a recent update of shared game files counts as current for the profiles that
    // share them.
    internal static readonly TimeSpan SharedFilesRecentUpdate = TimeSpan.FromMinutes(20);
}
