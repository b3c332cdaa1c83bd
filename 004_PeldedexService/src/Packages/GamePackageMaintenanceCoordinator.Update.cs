using Peldedex.Core.Activity;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;
using Peldedex.Service.Activity;
using Peldedex.Service.Supervisor;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Packages;

// The user-initiated update and the stop-and-backup step that every maintenance path shares.
internal sealed partial class GamePackageMaintenanceCoordinator
{
    /// <summary>
    /// Updates one server on request: it is stopped and backed up, SteamCMD updates it, and it is
    /// started again if it was meant to run. The update is one Update activity that the user can
    /// stop while SteamCMD has not started changing files.
    /// </summary>
    public async Task<GameMaintenanceResult> UpdateAsync(
        Guid profileId,
        CancellationToken cancellationToken,
        PeldedexActivityOrigin origin = PeldedexActivityOrigin.Service)
    {
        if (UpdateLockedReason is { } locked)
            throw new InvalidOperationException(locked);
        // One gate serializes updates, stop-and-backup and post-wake updates, so two maintenance
        // jobs never overlap.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        PeldedexActivityItem? activity = null;
        IDisposable? stopRegistration = null;
        var stage = StagePreparing;
        GamePackageInstallationStatus? latest = null;
        try
        {
            var profile = await profileStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
                ?? throw new KeyNotFoundException("The requested server profile was not found.");
            var maintenance = await ResolveMaintenanceProfileAsync(profile, cancellationToken).ConfigureAwait(false);
            var displayName = maintenance.Profile.DisplayName;
            var operation = await activityRecorder.BeginAsync(
                maintenance.Profile, PeldedexActivityOperation.Update, cancellationToken, origin).ConfigureAwait(false);
            activity = operation;
            stopRegistration = stops?.Register(
                operation.ActivityId,
                async token =>
                {
                    if (_runningInstallJob is { } job)
                        await installations.PauseAsync(job.Value, token).ConfigureAwait(false);
                },
                () => UpdateStopBlockedReason(
                    stage,
                    latest,
                    displayName,
                    _runningInstallJob is { } job ? installations.RunningJobCanPause(job.Value) : null));

            // The status before the run, put back if the user stops the update.
            var before = (await installations.GetAsync(profileId, cancellationToken).ConfigureAwait(false)).Status;
            var reservation = await StopAndBackupCoreAsync(profileId, cancellationToken).ConfigureAwait(false);
            operation = await activityRecorder.ReportUpdateProgressAsync(
                operation,
                reservation.BackupSkipped
                    ? $"{displayName} keeps no saved world. Updating and validating its server package."
                    : $"The pre-update backup is complete. Updating and validating {displayName}'s server package.",
                45).ConfigureAwait(false);
            activity = operation;
            stage = StageSteamCmd;
            var result = await UpdateAndRestoreCoreAsync(
                reservation,
                cancellationToken,
                operation.ActivityId,
                () => stops?.WasStopRequested(operation.ActivityId) ?? false,
                before,
                () => stage = StageRestarting,
                async status =>
                {
                    latest = status;
                    // Installer progress 0-100 is mapped onto 45-90 of the activity bar; without a
                    // percentage the bar stays at 55.
                    var progress = status.ProgressPercent.HasValue
                        ? 45 + (int)Math.Round(Math.Clamp(status.ProgressPercent.Value, 0.0, 100.0) * 0.45)
                        : 55;
                    operation = await activityRecorder.ReportUpdateProgressAsync(operation, status.Message, progress).ConfigureAwait(false);
                    activity = operation;
                }).ConfigureAwait(false);
            await CompleteUpdateAsync(operation, result).ConfigureAwait(false);
            return result;
        }
        catch (Exception exception) when (activity is not null)
        {
            await activityRecorder.CompleteExceptionAsync(activity, exception).ConfigureAwait(false);
            if (exception is not (OperationCanceledException or OperationStoppedException))
                logger.LogError(exception, "Game maintenance update failed for profile {ProfileId}", profileId);
            throw;
        }
        finally
        {
            stopRegistration?.Dispose();
            _gate.Release();
        }
    }

    /// <summary>
    /// Stops a running server and backs up its world while it is stopped. A server whose adapter
    /// declares no save data is stopped without a backup. When the backup fails and restart is
    /// allowed, a server that was meant to run is started again before the failure is thrown.
    /// </summary>
    private async Task<GameMaintenanceReservation> StopAndBackupCoreAsync(
        Guid profileId,
        CancellationToken cancellationToken,
        bool restartOnFailure = true)
    {
        var profile = await profileStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The requested server profile was not found.");
        var maintenance = await ResolveMaintenanceProfileAsync(profile, cancellationToken).ConfigureAwait(false);
        var resolved = await (runtimeProfileResolver
                ?? throw new InvalidDataException("Signed adapter maintenance requires the verified runtime resolver."))
            .ResolveAsync(maintenance.Profile, cancellationToken).ConfigureAwait(false);
        var status = await supervisor.GetStatusAsync(profileId, cancellationToken).ConfigureAwait(false);
        var wasRunning = status.DesiredState == DesiredServerState.Running;
        if (status.State is ServerState.Starting or ServerState.Running)
            status = await supervisor.StopAsync(profileId, cancellationToken).ConfigureAwait(false);
        if (status.State != ServerState.Stopped)
            throw new InvalidOperationException(maintenance.Profile.DisplayName + " did not stop, so maintenance was canceled.");

        var installation = (await installations.GetAsync(profileId, cancellationToken).ConfigureAwait(false)).Status;
        var previousGameVersion = ServerManagementCoordinator.ReadInstalledGameVersion(resolved, paths);
        if (!maintenance.HasSaveData)
        {
            return new GameMaintenanceReservation(profileId, maintenance.Profile.DisplayName, wasRunning, 0,
                installation.SteamBuildId, previousGameVersion, BackupSkipped: true);
        }

        try
        {
            var backup = await backups.CreateAsync(profileId, cancellationToken).ConfigureAwait(false);
            return new GameMaintenanceReservation(profileId, maintenance.Profile.DisplayName, wasRunning,
                backup.Backup.FileCount, installation.SteamBuildId, previousGameVersion);
        }
        catch (Exception) when (restartOnFailure && wasRunning)
        {
            try
            {
                _ = await supervisor.StartAsync(profileId, null, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception restartException)
            {
                logger.LogError(restartException, "Could not restore profile {ProfileId} after its backup failed", profileId);
            }

            throw;
        }
    }

    /// <summary>Closes the Update activity with what the update did.</summary>
    private Task<PeldedexActivityItem> CompleteUpdateAsync(PeldedexActivityItem activity, GameMaintenanceResult result)
    {
        var message = result.HasVersionTransition
            ? $"{result.DisplayName} was updated"
            : $"{result.DisplayName} was checked and is already up to date";
        message += result.Restarted ? " and started again." : ".";
        return activityRecorder.CompleteOperationAsync(activity, message);
    }
}
