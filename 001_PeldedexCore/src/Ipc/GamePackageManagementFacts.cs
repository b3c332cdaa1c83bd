using System;

namespace Peldedex.Core.Ipc {
    /// <summary>
    /// Project-owned package state consumed by management surfaces.
    /// </summary>
    public sealed record GamePackageManagementFacts(
        string PackageId,
        string AdapterVersion,
        string PackageVersion,
        string UpdateProvider,
        uint? SteamAppId,
        string InstallationRelativePath,
        Peldedex.Core.Packages.GamePackageInstallationState InstallationState,
        string InstalledSteamBuildId,
        string GameVersion,
        DateTimeOffset? LastUpdateCheckUtc,
        string MaintenanceState,
        string MaintenanceDetail,
        string? MinimumPeldedexVersion = null,
        string? MaximumPeldedexVersion = null,
        string? PackageManifestUri = null,
        bool PackageRemoteUpdatesEnabled = false,
        string? InstalledPackageVersion = null,
        string? AvailablePackageVersion = null,
        string? PackageUpdateProvider = null,
        int PackageSchemaVersion = 1,
        double? InstallationProgressPercent = null,
        long? InstalledSizeBytes = null) {
        /// <summary>
        /// Only the Steam build fields below are dropped from JSON when null, and
        /// SteamUpdateAvailable is always left out. This color and every constructor value are
        /// written even when empty, so a reader must not read a blank installed build ID as a
        /// missing key. SteamUpdateAvailable stays false whenever either build ID is null, empty or
        /// whitespace, so an unknown installed build never shows an update. IDs differing only in
        /// case count as different.
        /// </summary>
        public string AccentColor { get; init; } = "#8292ad";

        /// <summary>Latest Steam public branch buildid for management UI update affordances.</summary>
        [System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string? LatestSteamBuildId { get; init; }

        /// <summary>UTC timestamp the Steam latest-build value was last evaluated.</summary>
        [System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public DateTimeOffset? SteamUpdateCheckedAtUtc { get; init; }

        /// <summary>
        /// True when both an installed Steam buildid and a discovered latest value are present
        /// and differ (case-sensitive comparison).
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool SteamUpdateAvailable => !string.IsNullOrWhiteSpace(LatestSteamBuildId) &&
            !string.IsNullOrWhiteSpace(InstalledSteamBuildId) &&
            !string.Equals(LatestSteamBuildId, InstalledSteamBuildId, StringComparison.Ordinal);
    }
}
