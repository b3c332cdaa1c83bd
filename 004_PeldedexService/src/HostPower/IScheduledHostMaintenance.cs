/*
 * Per-game maintenance steps around a scheduled host sleep. Reservations returned by capture or
 * prepare are handed to the update, resume, restart and cancel steps. By default, the pre-sleep
 * update returns no results and restart after wake runs resume after wake.
 */
using Peldedex.Service.Packages;

namespace Peldedex.Service.HostPower;

/// <summary>Maintenance steps for games run around a scheduled host sleep and wake.</summary>
internal interface IScheduledHostMaintenance
{
    Task<IReadOnlyList<GameMaintenanceReservation>> CaptureForSleepAsync(
        CancellationToken cancellationToken, DateTimeOffset? ranSinceUtc = null);
    Task<IReadOnlyList<GameMaintenanceReservation>> PrepareForSleepAsync(
        IReadOnlyList<GameMaintenanceReservation> reservations, CancellationToken cancellationToken);

    /// <summary>
    /// Implementations without an update step inherit this empty default.
    /// </summary>
    Task<IReadOnlyList<GameMaintenanceResult>> UpdateBeforeSleepAsync(
        IReadOnlyList<GameMaintenanceReservation> reservations,
        CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<GameMaintenanceResult>>([]);
    Task<IReadOnlyList<GameMaintenanceResult>> ResumeAfterWakeAsync(
        IReadOnlyList<GameMaintenanceReservation> reservations, CancellationToken cancellationToken);
    /// <summary>
    /// Implementations that do not tell restart from resume get resume here.
    /// </summary>
    Task<IReadOnlyList<GameMaintenanceResult>> RestartAfterWakeAsync(
        IReadOnlyList<GameMaintenanceReservation> reservations,
        CancellationToken cancellationToken) =>
        ResumeAfterWakeAsync(reservations, cancellationToken);
    Task CancelSleepPreparationAsync(
        IReadOnlyList<GameMaintenanceReservation> reservations,
        CancellationToken cancellationToken);
    /// <summary>Resumes what an interrupted nightly cycle left withdrawn; the default
    /// does nothing and reports zero.</summary>
    Task<int> RecoverInterruptedSleepAsync(CancellationToken cancellationToken) => Task.FromResult(0);
}
