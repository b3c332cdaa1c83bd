/*
 * Records one profile's maintenance outcome and reports whether its build id or game version
 * changed.
 */
using Peldedex.Core.Packages;

namespace Peldedex.Service.Packages;

internal sealed record GameMaintenanceResult(
    Guid ProfileId,
    string DisplayName,
    int BackupFileCount,
    GamePackageInstallationStatus Installation,
    bool Restarted,
    string? PreviousSteamBuildId = null,
    string? PreviousGameVersion = null,
    string? InstalledGameVersion = null,
    bool BackupSkipped = false)
{
    /// <summary>
    /// Either pair can report a change on its own; a blank value in one pair leaves the other pair
    /// to decide.
    /// </summary>
    public bool HasVersionTransition =>
        HasKnownVersionChange(PreviousSteamBuildId, Installation.SteamBuildId) ||
        HasKnownVersionChange(PreviousGameVersion, InstalledGameVersion);

    /// <summary>
    /// Blank counts as unknown, never as a change; trimmed ordinal comparison makes " 1.2 " equal
    /// "1.2".
    /// </summary>
    private static bool HasKnownVersionChange(string? previous, string? installed) =>
        !string.IsNullOrWhiteSpace(previous)
        && !string.IsNullOrWhiteSpace(installed)
        && !string.Equals(previous.Trim(), installed.Trim(), StringComparison.Ordinal);
}
