/*
 * Runs stop-backup-update-restart maintenance for a game server profile, with a single semaphore
 * gate so that only one gated maintenance call runs at a time. UpdateAsync does the whole cycle in
 * one call. Host-sleep preparation splits it in two: StopAndBackupAsync returns a
 * GameMaintenanceReservation, and UpdateAndRestoreAsync or RestartWithoutUpdateAsync later
 * consumes it. Every gated path first resolves the stored profile through
 * ResolveMaintenanceProfileAsync, so that unsupported schema-2 profiles are rejected before the
 * server is stopped or anything is installed. Activity records are begun, advanced and closed
 * around each update, and cancellations pass through without being recorded as failures.
 */
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

/// <summary>
/// Combines configured validation, bounded data backup, and SteamCMD
/// installation so startup and nightly maintenance use the same safety path.
/// </summary>
internal sealed class GamePackageMaintenanceCoordinator(
    ServerProfileStore profileStore,
    CoreKeeperSupervisor supervisor,
    CoreKeeperBackupCoordinator backups,
    SteamCmdInstallationCoordinator installations,
    PeldedexActivityRecorder activityRecorder,
    PeldedexPaths paths,
    ILogger<GamePackageMaintenanceCoordinator> logger,
    GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null) : IScheduledGameMaintenance
{
    /// <summary>
    /// Wait between SteamCMD installation status reads in UpdateAndRestoreCoreAsync; the wait also
    /// comes before the first read.
    /// </summary>
    private static readonly TimeSpan StatusPollInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Single-slot gate shared by UpdateAsync, StopAndBackupAsync and UpdateAndRestoreAsync; each
    /// public gated method releases it in finally, so a throw or cancellation cannot leave it held.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// User-initiated updates share the serialized maintenance lifecycle.
    /// </summary>
    public async Task<GameMaintenanceResult> UpdateAsync(
        Guid profileId,
        CancellationToken cancellationToken,
        PeldedexActivityOrigin origin = PeldedexActivityOrigin.Schedule)
    {
        // The wait itself honours cancellation, so a caller queued behind another maintenance run
        // can give up before acquiring the gate.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Stays null until BeginAsync succeeds, so a failure while loading or resolving the
        // profile is only logged and never completes an activity that does not exist.
        PeldedexActivityItem? activity = null;
        try
        {
            var profile = await profileStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
                ?? throw new KeyNotFoundException("The requested server profile was not found.");
            // Validation happens before any activity is recorded; StopAndBackupCoreAsync loads and
            // resolves the profile again on its own.
            profile = await ResolveMaintenanceProfileAsync(profile, cancellationToken).ConfigureAwait(false);
            var operation = await activityRecorder.BeginAsync(
                profile, PeldedexActivityOperation.Update, cancellationToken, origin).ConfigureAwait(false);
            activity = operation;
            // The server is stopped and backed up before installation, and any exception here
            // aborts the update with the package untouched.
            var reservation = await StopAndBackupCoreAsync(profileId, cancellationToken).ConfigureAwait(false);
            operation = await activityRecorder.ReportUpdateProgressAsync(
                operation,
                $"The pre-update backup is complete. Updating and validating {reservation.DisplayName}'s server package.",
                45).ConfigureAwait(false);
            activity = operation;
            var result = await UpdateAndRestoreCoreAsync(
                reservation,
                cancellationToken,
                async status =>
                {
                    // Maps installer progress onto the 45 to 90 band after the backup milestone:
                    // 40 percent gives 45 + 18 = 63, 100 gives 90, and an unknown percentage
                    // reports a fixed 55.
                    var progress = status.ProgressPercent.HasValue
                        ? 45 + (int)Math.Round(Math.Clamp(status.ProgressPercent.Value, 0.0, 100.0) * 0.45)
                        : 55;
                    operation = await activityRecorder.ReportUpdateProgressAsync(
                        operation,
                        status.Message,
                        progress).ConfigureAwait(false);
                    // Keeps the catch block pointing at the latest activity item, since each
                    // progress report returns a new one.
                    activity = operation;
                }).ConfigureAwait(false);
            await activityRecorder.CompleteUpdateAsync(operation, result).ConfigureAwait(false);
            return result;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            if (activity is not null)
            {
                await activityRecorder.CompleteExceptionAsync(activity, exception).ConfigureAwait(false);
            }
            logger.LogError(exception, "Game maintenance update failed for profile {ProfileId}", profileId);
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Stops an idle server, preserves its configured save data and focused
    /// settings, and keeps the server stopped for host sleep preparation.
    /// </summary>
    public async Task<GameMaintenanceReservation> StopAndBackupAsync(
        Guid profileId,
        CancellationToken cancellationToken,
        bool restartOnFailure = true)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The restartOnFailure flag is carried into the reservation, where it decides one of
            // the two restart flags.
            return await StopAndBackupCoreAsync(profileId, cancellationToken, restartOnFailure)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Applies SteamCMD maintenance after a protected sleep-only stop and
    /// restarts the server when its desired state still requests running.
    /// </summary>
    public async Task<GameMaintenanceResult> UpdateAndRestoreAsync(
        GameMaintenanceReservation reservation, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reservation);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        PeldedexActivityItem? activity = null;
        try
        {
            var profile = await profileStore.GetAsync(
                reservation.ProfileId,
                cancellationToken).ConfigureAwait(false)
                ?? throw new KeyNotFoundException("The requested server profile was not found.");
            profile = await ResolveMaintenanceProfileAsync(profile, cancellationToken).ConfigureAwait(false);
            // Nightly runs are always marked Automatic and get their own title and starting
            // message, because the backup already happened during sleep preparation.
            activity = await activityRecorder.BeginAsync(
                profile,
                PeldedexActivityOperation.Update,
                cancellationToken,
                PeldedexActivityOrigin.Automatic,
                reservation.DisplayName + " nightly update",
                "The nightly backup is complete. Checking Steam for a " + reservation.DisplayName + " server update.").ConfigureAwait(false);
            // No progress callback is passed, so a nightly update reports only its start and its
            // completion.
            var result = await UpdateAndRestoreCoreAsync(reservation, cancellationToken).ConfigureAwait(false);
            await activityRecorder.CompleteUpdateAsync(activity, result).ConfigureAwait(false);
            return result;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            if (activity is not null)
            {
                await activityRecorder.CompleteExceptionAsync(activity, exception).ConfigureAwait(false);
            }
            logger.LogError(
                exception,
                "Post-wake game update failed for profile {ProfileId}",
                reservation.ProfileId);
            throw;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Restarts a preparation-stopped server whose host sleep was canceled and
    /// therefore does not need SteamCMD maintenance.
    /// </summary>
    public async Task RestartWithoutUpdateAsync(
        GameMaintenanceReservation reservation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reservation);
        // A reservation made while the server's desired state was not Running needs no restart, so
        // the call does nothing.
        if (!reservation.RestartAfterUpdate)
        {
            return;
        }

        await supervisor.StartAsync(reservation.ProfileId, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        logger.LogInformation(
            "Restarted profile {ProfileId} after canceled host-sleep preparation",
            reservation.ProfileId);
    }

    private async Task<GameMaintenanceReservation> StopAndBackupCoreAsync(
        Guid profileId,
        CancellationToken cancellationToken,
        bool restartOnFailure = true)
    {
        var profile = await profileStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
        if (profile is null)
        {
            throw new KeyNotFoundException("The requested server profile was not found.");
        }

        profile = await ResolveMaintenanceProfileAsync(profile, cancellationToken).ConfigureAwait(false);
        var status = await supervisor.GetStatusAsync(profileId, cancellationToken).ConfigureAwait(false);
        // Only Starting or Running servers are stopped; any other state goes straight to the
        // Stopped check below.
        if (status.State is ServerState.Starting or ServerState.Running)
        {
            status = await supervisor.StopAsync(profileId, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }
        // Any state other than Stopped, whether reported after the stop or found at the start,
        // cancels maintenance before a backup is taken.
        if (status.State != ServerState.Stopped)
        {
            throw new InvalidOperationException(
                profile.DisplayName + " did not stop, so maintenance was canceled.");
        }

        var backup = await backups.CreateAsync(profileId, cancellationToken).ConfigureAwait(false);
        // A null Completed value counts as failure, just like false.
        if (backup.Completed is not true)
        {
            // Uses the backup's own error text when present, otherwise a generic message with the
            // display name.
            throw new InvalidOperationException(backup.Error ?? profile.DisplayName + " data backup failed.");
        }

        // Captures the desired state, the build identifier and the on-disk game version from
        // before the update, so the result can show previous values beside the new installed
        // version.
        return new GameMaintenanceReservation(
            profileId,
            profile.DisplayName,
            backup.FileCount,
            status.DesiredState == DesiredServerState.Running,
            restartOnFailure && status.DesiredState == DesiredServerState.Running,
            status.VersionIdentifier,
            GameVersionInspector.Read(paths.ManagedSteamGameInstallation(profile.Name)));
    }

    internal async Task<ServerProfile> ResolveMaintenanceProfileAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        // Profiles on any schema other than 2 are checked by the static validator and used
        // unchanged.
        if (profile.SchemaVersion != 2)
        {
            TrustedServerProfile.Validate(profile);
            return profile;
        }
        // Schema-2 profiles cannot be maintained without the optional resolver that the
        // constructor may leave null.
        if (runtimeProfileResolver is null)
        {
            throw new InvalidDataException(
                "Signed adapter maintenance requires the verified runtime resolver.");
        }

        var resolved = await runtimeProfileResolver.ResolveAsync(profile, cancellationToken)
            .ConfigureAwait(false);
        // A missing compiled package makes the comparison null, which is not true, so it is
        // refused just like an adapter without backup support.
        if (resolved.CompiledPackageV2?.Capabilities.SupportsBackupRestore != true)
        {
            throw new NotSupportedException(
                "The installed signed adapter does not support the required pre-maintenance backup.");
        }
        return resolved.Profile;
    }

    private async Task<GameMaintenanceResult> UpdateAndRestoreCoreAsync(
        GameMaintenanceReservation reservation,
        CancellationToken cancellationToken,
        Func<GamePackageInstallationStatus, Task>? reportInstallationStatus = null)
    {
        var restarted = false;
        try
        {
            // Starts the installation and then tracks it by polling; the start call is not
            // expected to wait for completion.
            await installations.StartAsync(reservation.ProfileId, cancellationToken)
                .ConfigureAwait(false);
            GamePackageInstallationStatus status;
            // A do-while loop, so at least one status read and one report happen even if the
            // installation finishes at once.
            do
            {
                await Task.Delay(StatusPollInterval, cancellationToken).ConfigureAwait(false);
                status = (await installations.GetAsync(reservation.ProfileId, cancellationToken)
                    .ConfigureAwait(false)).Status;
                if (reportInstallationStatus is not null)
                    await reportInstallationStatus(status).ConfigureAwait(false);
            } while (status.State == GamePackageInstallationState.Running);

            // Any final state other than Successful, not only an explicit failure, is treated as a
            // failed update.
            if (status.State != GamePackageInstallationState.Successful)
            {
                throw new InvalidOperationException("The " + reservation.DisplayName + " package update failed. Review its SteamCMD installation log.");
            }

            if (reservation.RestartAfterUpdate)
            {
                var restartedStatus = await supervisor.StartAsync(
                    reservation.ProfileId, cancellationToken: cancellationToken).ConfigureAwait(false);
                // A restart counts only if the desired state is Running and the server is Starting
                // or Running; anything else throws, and the catch then tries one more start.
                restarted = restartedStatus.DesiredState == DesiredServerState.Running &&
                    restartedStatus.State is ServerState.Starting or ServerState.Running;
                if (!restarted)
                {
                    throw new InvalidOperationException(
                        reservation.DisplayName + " updated successfully but did not restart.");
                }
            }

            logger.LogInformation(
                "Completed maintenance update for profile {ProfileId}; restarted: {Restarted}",
                reservation.ProfileId,
                restarted);
            // The profile is read again after installation so that the version read below reflects
            // the updated package.
            var updatedProfile = await profileStore.GetAsync(
                reservation.ProfileId,
                cancellationToken).ConfigureAwait(false)
                ?? throw new KeyNotFoundException("The requested server profile was not found.");
            return new GameMaintenanceResult(
                reservation.ProfileId,
                reservation.DisplayName,
                reservation.BackupFileCount,
                status,
                restarted,
                reservation.PreviousSteamBuildId,
                reservation.PreviousGameVersion,
                ServerManagementCoordinator.ReadInstalledGameVersion(updatedProfile, paths));
        }
        catch
        {
            // Runs for every exception, including cancellation and a failed post-update restart,
            // and only when the reservation asked for a restart.
            if (reservation.RestartAfterUpdate)
            {
                // Recovery deliberately uses a detached token so the automatic
                // restart is not skipped when the failure was a cancellation.
                try
                {
                    await supervisor.StartAsync(
                        reservation.ProfileId, cancellationToken: CancellationToken.None)
                        .ConfigureAwait(false);
                    logger.LogWarning(
                        "Restored profile {ProfileId} to its desired running state after its update failed",
                        reservation.ProfileId);
                }
                catch (Exception restartException)
                {
                    // A failed recovery start is only logged, so the original exception rethrown
                    // below still reaches the caller.
                    logger.LogError(
                        restartException,
                        "Could not restore profile {ProfileId} after its update failed",
                        reservation.ProfileId);
                }
            }
            throw;
        }
    }
}
