namespace Peldedex.Service.Packages;

/// <summary>
/// Identifies the server profile reserved for maintenance and what was
/// recorded about it before the update ran.
/// </summary>
internal sealed record GameMaintenanceReservation(
    Guid ProfileId,
    string DisplayName,
    bool RestartAfterUpdate,
    int BackupFileCount,
    string? PreviousSteamBuildId = null,
    string? PreviousGameVersion = null,
    bool PreparationFailed = false,
    bool BackupSkipped = false);
