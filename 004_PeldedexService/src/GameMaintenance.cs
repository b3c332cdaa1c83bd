/*
 * Records describing one game maintenance run per profile. A reservation holds the pre-update
 * build and version facts. A result holds the facts after installation and can report whether a
 * known version actually changed.
 */
using Peldedex.Core.Packages;

namespace Peldedex.Service;

internal sealed record GameMaintenanceReservation(
    Guid ProfileId,
    string DisplayName,
    bool RestartAfterUpdate,
    int BackupFileCount,
    string? PreviousSteamBuildId = null,
    string? PreviousGameVersion = null,
    bool PreparationFailed = false);

internal sealed record GameMaintenanceResult(
    Guid ProfileId,
    string DisplayName,
    int BackupFileCount,
    GamePackageInstallationStatus Installation,
    bool Restarted,
    string? PreviousSteamBuildId = null,
    string? PreviousGameVersion = null,
    string? InstalledGameVersion = null)
{
    /// <summary>
    /// True if either the Steam build id or the game version differs. For example, previous "123"
    /// and installed "124" counts as a change, while a null previous build id does not.
    /// </summary>
    public bool HasVersionTransition =>
        HasKnownVersionChange(PreviousSteamBuildId, Installation.SteamBuildId) ||
        HasKnownVersionChange(PreviousGameVersion, InstalledGameVersion);

    /// <summary>
    /// Both sides must be non-blank, and they are compared ordinally after trimming, so "1.2 " and
    /// "1.2" count as unchanged.
    /// </summary>
    static bool HasKnownVersionChange(string? previous, string? installed) =>
        !string.IsNullOrWhiteSpace(previous) &&
        !string.IsNullOrWhiteSpace(installed) &&
        !string.Equals(previous.Trim(), installed.Trim(), StringComparison.Ordinal);
}
