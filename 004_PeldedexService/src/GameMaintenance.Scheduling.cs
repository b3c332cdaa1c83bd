/*
 * Declares game and host maintenance contracts built around GameMaintenanceReservation values.
 * StopAndBackupAsync returns the reservation type that UpdateAndRestoreAsync and
 * RestartWithoutUpdateAsync take. The host methods pass lists of reservations from capture,
 * through sleep preparation, to resumption or cancellation.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Accounts;
using Peldedex.Core.Backups;
using Peldedex.Core.Configuration;
using Peldedex.Core.IdleShutdown;
using Peldedex.Core.Packages;
using Peldedex.Core.Windows;

namespace Peldedex.Service;

internal interface IScheduledGameMaintenance
{
    /// <summary>
    /// When omitted, restartOnFailure is true.
    /// </summary>
    Task<GameMaintenanceReservation> StopAndBackupAsync(Guid profileId, CancellationToken cancellationToken, bool restartOnFailure = true);
    Task<GameMaintenanceResult> UpdateAndRestoreAsync(GameMaintenanceReservation reservation, CancellationToken cancellationToken);
    Task RestartWithoutUpdateAsync(GameMaintenanceReservation reservation, CancellationToken cancellationToken);
}

internal interface IScheduledHostMaintenance
{
    /// <summary>
    /// When omitted, ranSinceUtc is null.
    /// </summary>
    Task<IReadOnlyList<GameMaintenanceReservation>> CaptureForSleepAsync(
        CancellationToken cancellationToken, DateTimeOffset? ranSinceUtc = null);
    Task<IReadOnlyList<GameMaintenanceReservation>> PrepareForSleepAsync(
        IReadOnlyList<GameMaintenanceReservation> reservations, CancellationToken cancellationToken);
    Task<IReadOnlyList<GameMaintenanceResult>> ResumeAfterWakeAsync(
        IReadOnlyList<GameMaintenanceReservation> reservations, CancellationToken cancellationToken);
    Task CancelSleepPreparationAsync(IReadOnlyList<GameMaintenanceReservation> reservations, CancellationToken cancellationToken);
}

internal enum HostMaintenancePhase
{
    /// <summary>
    /// WakeTimer is zero and is therefore the default phase.
    /// </summary>
    WakeTimer = 0,
    StopAndBackup = 1,
    WindowsSleep = 2,
    PostWakeUpdate = 3,
}
