using System.IO;
using Peldedex.Core.Persistence;
using Peldedex.Service.Packages;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.HostPower;

/// <summary>
/// Owns the pending-restart file. CaptureForSleepAsync writes it; the post-wake passes,
/// cancellation and startup recovery delete it. One cycle runs capture, then prepare, optionally
/// UpdateBeforeSleepAsync, then one of ResumeAfterWakeAsync, RestartAfterWakeAsync or
/// CancelSleepPreparationAsync.
/// </summary>
internal sealed class ScheduledHostMaintenance(
    ServerProfileStore profileStore,
    ServerRuntimeStateStore runtimeStore,
    IScheduledGameMaintenance maintenance,
    GamePackageInstallationStatusStore installationStatusStore,
    ILogger<ScheduledHostMaintenance> logger,
    TimeProvider time,
    Core.Paths.PeldedexPaths? paths) : IScheduledHostMaintenance
{
    private readonly AtomicJsonStore _json = new();
    /// <summary>
    /// Without paths there is no switch store, and UpdatesOnAsync then treats every server as opted
    /// in.
    /// </summary>
    private readonly GameUpdateSwitchStore? _updateSwitches = paths is null ? null : new GameUpdateSwitchStore(paths);

    /// <summary>
    /// Applies to each server separately, not to the whole pass: three servers may together take up
    /// to 30 minutes.
    /// </summary>
    internal static readonly TimeSpan PreSleepDeadline = TimeSpan.FromMinutes(10);

    // Saving the pending list before stopping the servers is what makes nightly maintenance survive
    // a power loss: the stopped servers look like an operator's manual stop, so the runtime state
    // alone cannot say that tonight's restart pass must finish. The file also carries its save time
    // because a cycle that started too long ago must not replay on a later boot.
    internal string? PendingPath => paths is null ? null : Path.Combine(paths.DataDirectory, "State", "HostSchedule", "pending-wake-restarts.json");

    public async Task<int> RecoverInterruptedSleepAsync(CancellationToken cancellationToken)
    {
        // With no data directory or no saved list there is nothing to recover.
        var pendingPath = PendingPath;
        if (pendingPath is null || !File.Exists(pendingPath))
        {
            return 0;
        }

        PendingDocument? document;
        try
        {
            document = await _json.ReadAsync<PendingDocument>(pendingPath, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is InvalidDataException or System.Text.Json.JsonException)
        {
            // Any other read failure, such as an I/O error, propagates and leaves the file in
            // place.
            logger.LogWarning(exception, "The pending nightly restart list was unreadable and was discarded");
            ClearPending();
            return 0;
        }

        // A null document, or one saved longer ago than PendingRestartMaximumAge, is dropped; for
        // example, a list saved 25 hours ago is past the 24-hour limit.
        if (document is null || time.GetUtcNow() - document.SavedAtUtc > PendingRestartMaximumAge)
        {
            logger.LogInformation("Discarded a pending nightly restart list saved at {SavedAtUtc}", document?.SavedAtUtc);
            ClearPending();
            return 0;
        }

        var profiles = await profileStore.ListAsync(cancellationToken).ConfigureAwait(false);
        var known = profiles.Select(profile => profile.Id).ToHashSet();
        List<GameMaintenanceReservation> reservations = [];
        // Only schema version 1 is read. Any other version yields no servers, so the file is
        // cleared below.
        var servers = document.SchemaVersion == 1 && document.Servers is not null ? document.Servers : Array.Empty<PendingRestart>();
        foreach (var server in servers)
        {
            // Null entries and entries for profiles that no longer exist are skipped.
            if (server is null || !known.Contains(server.ProfileId))
            {
                continue;
            }

            var status = await runtimeStore.GetAsync(server.ProfileId, cancellationToken).ConfigureAwait(false);
            // A server is recovered only if it is still stopped and not already set to start. One
            // that is running, set to start, or has no runtime state is left alone.
            if (status is not null && status.State == Core.Runtime.ServerState.Stopped && status.DesiredState != Core.Runtime.DesiredServerState.Running)
            {
                reservations.Add(new GameMaintenanceReservation(server.ProfileId, server.DisplayName, true, 0, null, null, true, false));
            }
        }

        if (reservations.Count == 0)
        {
            ClearPending();
            return 0;
        }

        logger.LogWarning(
            "A nightly maintenance cycle was interrupted before its servers were restarted (power loss, reboot or Service restart); recovering {Count} server(s): {Servers}",
            reservations.Count,
            string.Join(", ", reservations.Select(item => item.DisplayName)));
        // Per-server failures arrive as one AggregateException and are logged so startup carries
        // on. The count returned is the number of servers attempted, not the number restarted.
        try
        {
            await ResumeAfterWakeAsync(reservations, cancellationToken).ConfigureAwait(false);
        }
        catch (AggregateException exception)
        {
            logger.LogError(exception, "Recovery of an interrupted nightly maintenance cycle finished with failures");
        }

        return reservations.Count;
    }

    private async Task SavePendingAsync(IEnumerable<GameMaintenanceReservation> reservations, CancellationToken cancellationToken)
    {
        var path = PendingPath;
        if (path is null)
        {
            return;
        }

        // Only servers due a restart are saved; those captured just for a backup are not. With
        // none, the file is deleted so an earlier night's list cannot replay.
        var servers = reservations.Where(static item => item.RestartAfterUpdate).Select(static item => new PendingRestart(item.ProfileId, item.DisplayName)).ToArray();
        if (servers.Length == 0)
        {
            ClearPending();
            return;
        }

        try
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            await _json.WriteAsync(path, new PendingDocument(1, time.GetUtcNow(), servers), cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // A failed save is logged and sleep goes ahead without it.
            logger.LogWarning(
                exception,
                "Could not save the pending nightly restart list {Path}; a power loss tonight would leave servers stopped",
                path);
        }
    }

    private void ClearPending()
    {
        var path = PendingPath;
        if (path is null)
        {
            return;
        }

        try
        {
            // File.Delete does not throw when the file is already gone, so clearing twice is
            // harmless.
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            logger.LogWarning(exception, "Could not remove the pending nightly restart list {Path}", path);
        }
    }

    // The maximum age of a recoverable list; anything older is an abandoned cycle.
    internal static readonly TimeSpan PendingRestartMaximumAge = TimeSpan.FromHours(24);

    internal sealed record PendingRestart(Guid ProfileId, string DisplayName);

    internal sealed record PendingDocument(int SchemaVersion, DateTimeOffset SavedAtUtc, PendingRestart[]? Servers);

    /// <summary>
    /// Captures servers that are running or meant to run, plus servers that were still running within the
    /// current cycle window, and saves the list of servers to restart after the host wakes.
    /// </summary>
    public async Task<IReadOnlyList<GameMaintenanceReservation>> CaptureForSleepAsync(CancellationToken cancellationToken, DateTimeOffset? ranSinceUtc = null)
    {
        // Without ranSinceUtc the window is the last 24 hours. A start with a non-zero offset is
        // rejected rather than converted.
        var cycleStartedAt = ranSinceUtc ?? time.GetUtcNow().AddDays(-1);
        if (cycleStartedAt.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("The nightly backup window must begin in UTC.", nameof(ranSinceUtc));
        }

        List<GameMaintenanceReservation> reservations = [];
        var runningProfiles = await profileStore.ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var profile in runningProfiles)
        {
            var status = await runtimeStore.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false);
            // A server with no runtime state is never captured.
            var restartAfterUpdate = status?.DesiredState == Core.Runtime.DesiredServerState.Running;
            var capture = restartAfterUpdate || status?.State == Core.Runtime.ServerState.Running;
            if (!capture && status is not null)
            {
                // A server that stopped within this cycle's window still belongs to it.
                var stoppedAt = await runtimeStore.GetLastRunningAtUtcAsync(profile.Id, cancellationToken).ConfigureAwait(false);
                capture = stoppedAt >= cycleStartedAt;
            }

            if (capture)
            {
                reservations.Add(new GameMaintenanceReservation(profile.Id, profile.DisplayName, restartAfterUpdate, 0, null, null, true, false));
            }
        }

        // The list is saved before this method returns, so it is on disk before
        // PrepareForSleepAsync stops anything.
        await SavePendingAsync(reservations, cancellationToken).ConfigureAwait(false);
        return reservations;
    }

    /// <summary>
    /// Stops and backs up reserved servers within the immediate pre-sleep deadline. A stop or backup failure
    /// is retained for post-wake recovery instead of restarting into a possibly sleeping host.
    /// </summary>
    public async Task<IReadOnlyList<GameMaintenanceReservation>> PrepareForSleepAsync(
        IReadOnlyList<GameMaintenanceReservation> retained,
        CancellationToken cancellationToken)
    {
        List<GameMaintenanceReservation> reservations = [];
        foreach (var original in retained)
        {
            // Linked to the caller's token, so a caller cancellation still interrupts the current
            // server.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(PreSleepDeadline);
            try
            {
                var before = await installationStatusStore.GetAsync(original.ProfileId, deadline.Token).ConfigureAwait(false);
                var prepared = await maintenance.StopAndBackupAsync(original.ProfileId, deadline.Token).ConfigureAwait(false);
                // The build id is read before the stop and backup, and RestartAfterUpdate is
                // carried over from the captured reservation.
                reservations.Add(prepared with { RestartAfterUpdate = original.RestartAfterUpdate, PreviousSteamBuildId = before?.SteamBuildId });
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                // The unprepared reservation is kept; ResumeCoreAsync retries its stop/backup
                // after waking.
                reservations.Add(original with { PreparationFailed = true });
                logger.LogError(exception, "Scheduled stop/backup failed for profile {ProfileId}; continuing to host sleep and retaining post-wake recovery", original.ProfileId);
            }
        }

        return reservations;
    }

    /// <summary>
    /// Restarts the retained servers after the host wakes, updating those whose update switch is on,
    /// and discards the pending list once the cycle has ended.
    /// </summary>
    public async Task<IReadOnlyList<GameMaintenanceResult>> ResumeAfterWakeAsync(IReadOnlyList<GameMaintenanceReservation> reservations, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reservations);
        try
        {
            return await ResumeCoreAsync(reservations, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // On cancellation the list stays on disk, so RecoverInterruptedSleepAsync can finish
            // the cycle at the next startup.
            if (!cancellationToken.IsCancellationRequested)
            {
                // The cycle has ended; only now may the pending list be discarded.
                ClearPending();
            }
        }
    }

    /// <summary>
    /// Before the host sleeps, updates each retained server whose update switch is on, without restarting it;
    /// the restart is left to <see cref="RestartAfterWakeAsync"/> once the host wakes. Nothing is updated
    /// while updates are locked.
    /// </summary>
    public async Task<IReadOnlyList<GameMaintenanceResult>> UpdateBeforeSleepAsync(IReadOnlyList<GameMaintenanceReservation> reservations, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reservations);
        List<GameMaintenanceResult> results = [];
        // While updates are locked nothing is updated and the list comes back empty;
        // RestartAfterWakeAsync then restarts these servers as they are.
        if (maintenance is GamePackageMaintenanceCoordinator { UpdateLockedReason: not null })
        {
            return results;
        }

        foreach (var reservation in reservations)
        {
            // Servers whose stop/backup failed are left to the post-wake pass, which stops them,
            // backs them up and decides on the update itself, because updatesChecked does not
            // cover them.
            if (!reservation.RestartAfterUpdate || reservation.PreparationFailed)
            {
                continue;
            }

            if (await UpdatesOnAsync(reservation.ProfileId, cancellationToken).ConfigureAwait(false))
            {
                try
                {
                    // The restart is the post-wake pass's job, so the update must not restart the server.
                    results.Add(await maintenance.UpdateAndRestoreAsync(reservation with { RestartAfterUpdate = false }, cancellationToken).ConfigureAwait(false));
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    // A per-profile failure must not skip the remaining servers.
                    logger.LogError(exception, "The update check before sleep failed for profile {ProfileId}", reservation.ProfileId);
                }
            }
        }

        return results;
    }

    /// <summary>
    /// Post-wake half of UpdateBeforeSleepAsync: prepared servers restart without another update
    /// check, while servers whose preparation failed still go through the update decision.
    /// </summary>
    public async Task<IReadOnlyList<GameMaintenanceResult>> RestartAfterWakeAsync(IReadOnlyList<GameMaintenanceReservation> reservations, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reservations);
        try
        {
            return await ResumeCoreAsync(reservations, cancellationToken, updatesChecked: true).ConfigureAwait(false);
        }
        finally
        {
            // As in ResumeAfterWakeAsync, a canceled pass keeps the pending list for startup
            // recovery.
            if (!cancellationToken.IsCancellationRequested)
            {
                ClearPending();
            }
        }
    }

    private async Task<IReadOnlyList<GameMaintenanceResult>> ResumeCoreAsync(
        IReadOnlyList<GameMaintenanceReservation> reservations,
        CancellationToken cancellationToken,
        bool updatesChecked = false)
    {
        List<Exception> failures = [];
        List<GameMaintenanceResult> results = [];
        foreach (var reservation in reservations)
        {
            // Once UpdateAndRestoreAsync has been called, the restart is its job, so a failure
            // from it must not trigger the fallback restart below. Failures before that point fall
            // back to restarting without an update.
            var updateOwnsRestart = false;
            try
            {
                var prepared = reservation;
                if (reservation.PreparationFailed)
                {
                    // A stop/backup that failed before sleep is retried here, before any restart
                    // or update.
                    prepared = await maintenance.StopAndBackupAsync(reservation.ProfileId, cancellationToken).ConfigureAwait(false);
                    prepared = prepared with { RestartAfterUpdate = reservation.RestartAfterUpdate };
                }

                // Servers not due a restart still get the retried stop/backup above and are only
                // skipped here.
                if (!reservation.RestartAfterUpdate)
                {
                    continue;
                }

                // The pre-sleep pass already applied any update, so restart the server as it is.
                if (updatesChecked && !reservation.PreparationFailed)
                {
                    await maintenance.RestartWithoutUpdateAsync(prepared, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // With updates off there is nothing to decide: restart the server exactly as before.
                if (!await UpdatesOnAsync(reservation.ProfileId, cancellationToken).ConfigureAwait(false))
                {
                    await maintenance.RestartWithoutUpdateAsync(prepared, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                if (maintenance is GamePackageMaintenanceCoordinator { UpdateLockedReason: not null })
                {
                    // The update window is closed: the server owes the operator a restart, so bring it
                    // back as it was stopped instead of withholding the restart.
                    await maintenance.RestartWithoutUpdateAsync(prepared, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                updateOwnsRestart = true;
                results.Add(await maintenance.UpdateAndRestoreAsync(prepared, cancellationToken).ConfigureAwait(false));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                failures.Add(exception);
                try
                {
                    if (!updateOwnsRestart)
                    {
                        // The fallback restarts the reservation as passed in, not the one returned
                        // by the retried stop/backup.
                        await maintenance.RestartWithoutUpdateAsync(reservation, cancellationToken).ConfigureAwait(false);
                    }
                }
                catch (Exception restartFailure) when (restartFailure is not OperationCanceledException)
                {
                    logger.LogError(restartFailure, "Post-wake restart without update failed for profile {ProfileId}", reservation.ProfileId);
                }

                logger.LogError(exception, "Scheduled post-wake update/restart failed for profile {ProfileId}", reservation.ProfileId);
            }
        }

        // Every server is attempted before failures surface. When any failed, the results of those
        // that succeeded are not returned. Cancellation skips this and propagates at once.
        if (failures.Count > 0)
        {
            throw new AggregateException("One or more scheduled post-wake server updates failed.", failures);
        }

        return results;
    }

    public async Task CancelSleepPreparationAsync(IReadOnlyList<GameMaintenanceReservation> reservations, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(reservations);
        foreach (var reservation in reservations)
        {
            try
            {
                await maintenance.RestartWithoutUpdateAsync(reservation, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogError(exception, "Could not restore profile {ProfileId} after scheduled sleep was canceled", reservation.ProfileId);
            }
        }

        // A canceled restore keeps the list, since servers may still be stopped.
        if (!cancellationToken.IsCancellationRequested)
        {
            // A canceled preparation restored the retained servers, so the wake-time recovery this
            // list exists for has nothing left to recover.
            ClearPending();
        }
    }

    /// <summary>
    /// Whether this profile's server is opted into updates. Without an update-switch store, a server updates.
    /// </summary>
    private async Task<bool> UpdatesOnAsync(Guid profileId, CancellationToken cancellationToken)
        => _updateSwitches is not { } switches || await switches.IsOnAsync(profileId, cancellationToken).ConfigureAwait(false);
}
