using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Core.Packages;

/// <summary>
/// Loaded catalog together with repository status. SetupPortReservations is left out of the JSON
/// when null, so a reader can tell a missing field from an empty list of reservations.
/// </summary>
public sealed partial record GamePackageCatalogResult
{
    /// <summary>
    /// Port ranges used by already accepted or concurrently staged setup plans. Packageless Steam
    /// setup ignores these for its built-in games because their package range is fixed. Unversioned
    /// caches without this field must not silently fall back to the old global 3000-9999 range.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<GameSetupPortRange>? SetupPortReservations { get; init; }

    /// <summary>
    /// Required, so every initializer must supply a list; there is no empty default here, unlike
    /// AvailablePackageVersions.
    /// </summary>
    public required IReadOnlyList<GamePackageCatalogItem> Packages { get; init; }

    public GamePackageCatalogSourceKind SourceKind { get; init; }

    public bool IsVerified { get; init; }

    public long? Sequence { get; init; }

    public DateTimeOffset? PublishedAtUtc { get; init; }

    public DateTimeOffset? VerifiedAtUtc { get; init; }

    public bool IsStaleCache { get; init; }

    public int OmittedUnsupportedPackageCount { get; init; }

    public required string StatusMessage { get; init; }

    /// <summary>
    /// Remote refresh stays on unless a producer sets this to false, including when deserialized
    /// JSON omits the field.
    /// </summary>
    public bool RemoteRefreshEnabled { get; init; } = true;

    public GamePackageRepositoryCheckState RepositoryCheckState { get; init; }

    public int AvailableChangeCount { get; init; }

    /// <summary>
    /// Starts empty rather than null and compares package keys ordinally, so keys that differ only
    /// in case are distinct entries.
    /// </summary>
    public IReadOnlyDictionary<string, string> AvailablePackageVersions { get; init; } =
        new Dictionary<string, string>(StringComparer.Ordinal);

    public string? ExpectedUpdateToken { get; init; }

    public required string RepositoryStatusMessage { get; init; }
}

/// <summary>
/// Per-profile installation progress. Most timestamps and figures are nullable, so an unknown value
/// stays null instead of reading as zero.
/// </summary>
public sealed record GamePackageInstallationStatus
{
    /// <summary>
    /// Defaults to 1 both for new instances and for JSON that lacks the field.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    public Guid ProfileId { get; init; }

    public required string PackageId { get; init; }

    public GamePackageInstallationState State { get; init; }

    public required string InstallationRelativePath { get; init; }

    public DateTimeOffset UpdatedAtUtc { get; init; }

    public DateTimeOffset? StartedAtUtc { get; init; }

    public DateTimeOffset? CompletedAtUtc { get; init; }

    /// <summary>
    /// The currently active installation/update activity, independent of the broader
    /// Preparing/Downloading/Verifying state. Nullable and optional to preserve manifests from
    /// older builds; new writers always populate it while an install or update is active.
    /// </summary>
    public GamePackageInstallationPhase? Phase { get; init; }

    public DateTimeOffset? PhaseStartedAtUtc { get; init; }

    public DateTimeOffset? SteamCmdStartedAtUtc { get; init; }

    public DateTimeOffset? DownloadStartedAtUtc { get; init; }

    public string? SteamBuildId { get; init; }

    public string? InstalledPackageVersion { get; init; }

    public long? EstimatedRequiredDiskBytes { get; init; }

    public long? AvailableDiskBytesAtPreflight { get; init; }

    public long? InstalledSizeBytes { get; init; }

    /// <summary>
    /// Null means no percentage has been recorded, which is different from 0.
    /// </summary>
    public double? ProgressPercent { get; init; }

    /// <summary>
    /// Most recent smoothed receive throughput recorded while this install phase was active.
    /// This is runtime evidence only and deliberately has no validation authority.
    /// </summary>
    public double? EthernetReceiveMegabitsPerSecond { get; init; }

    /// <summary>
    /// Peak smoothed receive throughput recorded during the currently active install phase.
    /// </summary>
    public double? PeakEthernetReceiveMegabitsPerSecond { get; init; }

    public required string Message { get; init; }
}
