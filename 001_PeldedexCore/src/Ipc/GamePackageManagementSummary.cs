/*
 * Carries one game package's management status across IPC as an immutable record, joining package
 * versions, Steam build data, maintenance state and installation progress. Progress fields default
 * to null, while the Steam update fields are init-only, left out of JSON when null, and compared
 * to yield an unserialized update flag.
 */
using System.Text.Json.Serialization;
using Peldedex.Core.Packages;

namespace Peldedex.Core.Ipc;

public sealed record GamePackageManagementSummary(
    string PackageId,
    string AdapterVersion,
    string PackageVersion,
    string UpdateProvider,
    uint? SteamAppId,
    GamePackageInstallationState InstallationState,
    string InstalledSteamBuildId,
    string GameVersion,
    DateTimeOffset? LastUpdateCheckUtc,
    string MaintenanceState,
    string MaintenanceDetail,
    string InstalledPackageVersion,
    string AvailablePackageVersion,
    string PackageUpdateProvider,
    int PackageSchemaVersion,
    bool PackageRemoteUpdatesEnabled,
    double? InstallationProgressPercent = null,
    DateTimeOffset? InstallationStartedAtUtc = null,
    DateTimeOffset? InstallationUpdatedAtUtc = null,
    DateTimeOffset? InstallationCompletedAtUtc = null,
    string? InstallationMessage = null,
    long? InstalledSizeBytes = null,
    GamePackageInstallationPhase? InstallationPhase = null,
    DateTimeOffset? InstallationPhaseStartedAtUtc = null,
    DateTimeOffset? SteamCmdStartedAtUtc = null,
    DateTimeOffset? DownloadStartedAtUtc = null,
    double? EthernetReceiveMegabitsPerSecond = null,
    double? PeakEthernetReceiveMegabitsPerSecond = null)
{
    /// <summary>
    /// Left out of the JSON while null, so the payload has no key until a Steam check sets it.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LatestSteamBuildId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? SteamUpdateCheckedAtUtc { get; init; }

    /// <summary>
    /// True only when both build ids are non-blank and differ under a case-sensitive ordinal
    /// comparison: latest "123" against installed "120" gives true, while a blank installed id
    /// gives false.
    /// </summary>
    [JsonIgnore]
    public bool SteamUpdateAvailable =>
        !string.IsNullOrWhiteSpace(LatestSteamBuildId)
        && !string.IsNullOrWhiteSpace(InstalledSteamBuildId)
        && !string.Equals(LatestSteamBuildId, InstalledSteamBuildId, StringComparison.Ordinal);

    /// <summary>
    /// Serialized as "#8292ad" unless an object initializer sets another value.
    /// </summary>
    public string AccentColor { get; init; } = "#8292ad";
}
