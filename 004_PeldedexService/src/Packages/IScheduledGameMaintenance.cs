namespace Peldedex.Service.Packages;

using System.Diagnostics.CodeAnalysis;

/// <summary>Thin service-orchestration seam. A reservation hides the real supervisor lease and process until the scheduler releases or kills the stop/update/restore sequence.</summary>
internal interface IScheduledGameMaintenance
{
    /// <summary>
    /// restartOnFailure defaults to true, so a failed backup restarts the game unless the caller
    /// opts out.
    /// </summary>
    Task<GameMaintenanceReservation> StopAndBackupAsync(Guid profileId, CancellationToken cancellationToken, bool restartOnFailure = true);
    Task<GameMaintenanceResult> UpdateAndRestoreAsync(GameMaintenanceReservation reservation, CancellationToken cancellationToken);
    /// <summary>
    /// Use this instead of UpdateAndRestoreAsync to resume a reservation without updating.
    /// </summary>
    Task RestartWithoutUpdateAsync(GameMaintenanceReservation reservation, CancellationToken cancellationToken);
}
