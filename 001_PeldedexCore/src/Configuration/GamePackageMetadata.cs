/*
 * Immutable records holding a game package's metadata. Id, name, version and distribution must be
 * set when the record is created. Compatibility, update, satellite-transfer-safety data and the
 * firewall list fall back to defaults when they are omitted.
 */
using Peldedex.Core.Packages;

namespace Peldedex.Core.Configuration;

public sealed record GamePackageMetadata
{
    public int SchemaVersion { get; init; } = 1;

    public required string PackageId { get; init; }

    public required string DisplayName { get; init; }

    public required string PackageVersion { get; init; }

    /// <summary>
    /// When no compatibility data is given, the package requires a minimum Peldedex version of
    /// "0.7.0".
    /// </summary>
    public PackageCompatibilityMetadata Compatibility { get; init; } = new() { MinimumPeldedexVersion = "0.7.0" };

    /// <summary>
    /// The default update data marks remote updates as disabled.
    /// </summary>
    public PackageUpdateMetadata Update { get; init; } = new()
    {
        Provider = "Legacy local package",
        ManifestUri = "https://community.example/peldedex/packages/legacy.json",
        RemoteUpdatesEnabled = false
    };

    public required DistributionMetadata Distribution { get; init; }

    /// <summary>
    /// Null means no connection identifier kind was declared.
    /// </summary>
    public GameAdapterConnectionIdentifierKind? ConnectionIdentifierKind { get; init; }

    public GamePackageSatelliteTransferSafetyMetadata SatelliteTransferSafety { get; init; } = new();

    public IReadOnlyList<FirewallRequirement> FirewallRequirements { get; init; } = [];
}

public sealed record GamePackageSatelliteTransferSafetyMetadata
{
    public GameAdapterSatelliteTransferSafetyProviderKind Provider { get; init; }
        = GameAdapterSatelliteTransferSafetyProviderKind.None;

    public string? LobbyLogRelativePath { get; init; }

    public string? SaveDataRelativePath { get; init; }

    /// <summary>
    /// When omitted this is zero, with the provider set to None.
    /// </summary>
    public int EmptyServerDelaySeconds { get; init; }
}
