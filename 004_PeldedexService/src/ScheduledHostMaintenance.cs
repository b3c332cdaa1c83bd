/*
 * Stops, backs up, updates and restarts game servers around a host sleep. CaptureForSleepAsync
 * picks the profiles to reserve from stored runtime state. PrepareForSleepAsync stops and backs up
 * each reserved profile. After that, ResumeAfterWakeAsync updates and restarts the servers, or
 * CancelSleepPreparationAsync restarts them without an update. Each step takes the reservation
 * list returned by the one before it. A failure for one profile is recorded or logged, and the
 * loop moves on to the remaining profiles.
 */
using Microsoft.Extensions.Logging;
using Peldedex.Core.Configuration;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;

namespace Peldedex.Service;

internal sealed class ScheduledHostMaintenance : IScheduledHostMaintenance
{
    private readonly ServerProfileStore profileStore;
    private readonly ServerRuntimeStateStore runtimeStore;
    private readonly IScheduledGameMaintenance maintenance;
    private readonly GamePackageInstallationStatusStore installationStatusStore;
    private readonly ILogger<ScheduledHostMaintenance> logger;

    public ScheduledHostMaintenance(
        ServerProfileStore profileStore,
        ServerRuntimeStateStore runtimeStore,
        IScheduledGameMaintenance maintenance,
        GamePackageInstallationStatusStore installationStatusStore,
        ILogger<ScheduledHostMaintenance> logger)
    {
        this.profileStore = profileStore;
        this.runtimeStore = runtimeStore;
        this.maintenance = maintenance;
        this.installationStatusStore = installationStatusStore;
        this.logger = logger;
    }

    public async Task<IReadOnlyList<GameMaintenanceReservation>> CaptureForSleepAsync(
        CancellationToken cancellationToken,
        DateTimeOffset? ranSinceUtc = null)
    {
        // By default the window covers the last 24 hours, so a stopped server last seen running 23
        // hours ago is included and one seen 25 hours ago is not.
        var nightlyCutoff = ranSinceUtc ?? DateTimeOffset.UtcNow.AddDays(-1);
        // Only the offset is checked, not the instant. A value at +02:00 is rejected even when it
        // names the same moment as a UTC value, while the default from UtcNow always passes.
        if (nightlyCutoff.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("The nightly backup window must begin in UTC.", nameof(ranSinceUtc));
        }

        var reservations = new List<GameMaintenanceReservation>();
        var profiles = await profileStore.ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var profile in profiles)
        {
            var status = await runtimeStore.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false);
            // Only a desired state of Running requests a restart after the update. A server that
            // is running now but not desired to run is still reserved for stop and backup.
            var restartAfterUpdate = status is not null && status.DesiredState == DesiredServerState.Running;
            var include = restartAfterUpdate || (status is not null && status.State == ServerState.Running);
            // A profile with no stored runtime status is never reserved. The last-running lookup
            // is only made for profiles that are neither running nor desired to run.
            if (!include && status is not null)
            {
                var lastRunningAtUtc = await runtimeStore.GetLastRunningAtUtcAsync(profile.Id, cancellationToken).ConfigureAwait(false);
                include = lastRunningAtUtc.HasValue && lastRunningAtUtc.Value >= nightlyCutoff;
            }
            if (include)
            {
                reservations.Add(new GameMaintenanceReservation(
                    profile.Id,
                    profile.DisplayName,
                    restartAfterUpdate,
                    0,
                    null,
                    null,
                    true));
            }
        }
        return reservations;
    }

    public async Task<IReadOnlyList<GameMaintenanceReservation>> PrepareForSleepAsync(
        IReadOnlyList<GameMaintenanceReservation> retained, CancellationToken cancellationToken)
    {
        var reservations = new List<GameMaintenanceReservation>();
        foreach (var original in retained)
        {
            // Each profile gets its own two-minute deadline linked to the caller's token, so one
            // hung stop or backup cannot use up the whole sleep window.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(TimeSpan.FromMinutes(2));
            try
            {
                var before = await installationStatusStore.GetAsync(original.ProfileId, deadline.Token).ConfigureAwait(false);
                var prepared = await maintenance.StopAndBackupAsync(original.ProfileId, deadline.Token, false).ConfigureAwait(false);
                // The flag from the captured reservation replaces the one returned by the backup.
                // The build ID read before stopping is kept, or is null when no installation
                // status exists.
                reservations.Add(prepared with
                {
                    RestartAfterUpdate = original.RestartAfterUpdate,
                    PreviousSteamBuildId = before?.SteamBuildId
                });
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                // A failed stop/backup must not block host sleep; keep the
                // reservation so the work is retried after wake.
                reservations.Add(original with { PreparationFailed = true });
                // The filter catches a two-minute timeout on the linked token but lets the
                // caller's own cancellation propagate, which ends preparation for the remaining
                // profiles.
                logger.LogError(exception, "Scheduled stop/backup failed for profile {ProfileId}; continuing to host sleep and retaining post-wake recovery", original.ProfileId);
            }
        }

        return reservations;
    }

    public async Task<IReadOnlyList<GameMaintenanceResult>> ResumeAfterWakeAsync(
        IReadOnlyList<GameMaintenanceReservation> reservations, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reservations);

        var failures = new List<Exception>();
        var results = new List<GameMaintenanceResult>();
        foreach (var reservation in reservations)
        {
            try
            {
                var current = reservation;
                // A reservation whose sleep-time backup failed is stopped and backed up again
                // here, before any update.
                if (reservation.PreparationFailed)
                {
                    current = await maintenance.StopAndBackupAsync(reservation.ProfileId, cancellationToken, false).ConfigureAwait(false);
                    current = current with { RestartAfterUpdate = reservation.RestartAfterUpdate };
                }
                // Reservations that were not desired to run end here: they get no update and add
                // no result.
                if (!reservation.RestartAfterUpdate)
                {
                    continue;
                }

                // The update receives the re-prepared reservation when preparation was retried,
                // otherwise the reservation from before sleep.
                results.Add(await maintenance.UpdateAndRestoreAsync(current, cancellationToken).ConfigureAwait(false));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // Restoring the profile matters even when the update fails, so
                // a single server cannot leave every remaining server stopped.
                failures.Add(exception);
                try
                {
                    // The recovery restart uses the incoming reservation, not the re-prepared one.
                    // A restart failure is only logged, so the original update error is still the
                    // one reported.
                    await maintenance.RestartWithoutUpdateAsync(reservation, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception restartException) when (restartException is not OperationCanceledException)
                {
                    logger.LogError(restartException, "Post-wake restart without update failed for profile {ProfileId}", reservation.ProfileId);
                }
                logger.LogError(exception, "Scheduled post-wake update/restart failed for profile {ProfileId}", reservation.ProfileId);
            }
        }

        // All reservations are processed before this throw. When it fires, the results gathered
        // for successful profiles are not returned.
        if (failures.Count > 0)
        {
            throw new AggregateException("One or more scheduled post-wake server updates failed.", failures);
        }

        return results;
    }

    public async Task CancelSleepPreparationAsync(
        IReadOnlyList<GameMaintenanceReservation> reservations, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reservations);

        // Sleep was canceled, so restart every stopped profile without
        // applying an update.
        foreach (var reservation in reservations)
        {
            try
            {
                // Every reservation is restarted, whatever its restart flag. A failure is logged
                // and the loop continues, but cancellation propagates and stops the loop.
                await maintenance.RestartWithoutUpdateAsync(reservation, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (!(exception is OperationCanceledException))
            {
                logger.LogError(exception, "Could not restore profile {ProfileId} after scheduled sleep was canceled", reservation.ProfileId);
            }
        }
    }
}
