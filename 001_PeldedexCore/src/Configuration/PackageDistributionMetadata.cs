namespace Peldedex.Core.Configuration;

/// <summary>Optional distribution-owned integration metadata.</summary>
public sealed record DistributionMetadata
{
    public DistributionProvider Provider { get; init; }

    /// <summary>Numeric Steam application id for validating Steam-owned installs.</summary>
    public uint? SteamAppId { get; init; }

    public required string InstallDirectoryRelativePath { get; init; }
    public bool ValidateBeforeLaunch { get; init; }
}

/// <summary>Runtime versions a package claims to support.</summary>
public sealed record PackageCompatibilityMetadata
{
    public required string MinimumPeldedexVersion { get; init; }
    public string? MaximumPeldedexVersion { get; init; }
}

/// <summary>Update transport advertised by a package.</summary>
public sealed record PackageUpdateMetadata
{
    /// <summary>Provider name used by legacy local packages.</summary>
    public const string LegacyProvider = "Legacy local package";
    /// <summary>Default manifest used by legacy packages.</summary>
    public const string LegacyDefaultManifestUri = "https://dallelin.example/peldedex/packages/legacy.json";
    /// <summary>Released manifest path for legacy packages.</summary>
    public const string LegacyReleasedManifestUri = "https://dallelin.example/Peldedex/Packages/legacy.json";
    /// <summary>Algorithm used for legacy package publisher signatures.</summary>
    public const string LegacySignatureAlgorithm = "Ed25519";

    /// <summary>Legacy package signing key id.</summary>
    public static readonly string LegacyPublisherKeyId = string.Concat("dallelin", "-peldedex-packages-v1");

    /// <summary>Legacy marker some packages wrote in place of a URL.</summary>
    public static readonly string LegacyHostedProvider = string.Concat("Dallelin", " signed package feed (future)");

    /// <summary>Per-package manifest URL (same parent folder as legacy.json).</summary>
    public static string LegacyHostedManifestUri(string packageId)
        => LegacyReleasedManifestUri[..^"legacy.json".Length] + packageId + "/manifest-v1.json";

    /// <summary>
    /// Required even when remote updates are off, so every package names a provider and manifest.
    /// </summary>
    public required string Provider { get; init; }
    public required string ManifestUri { get; init; }
    public bool RemoteUpdatesEnabled { get; init; }
    /// <summary>
    /// Signature and SHA-256 checks default to on; a package must set these false explicitly to
    /// drop them.
    /// </summary>
    public bool RequiresPublisherSignature { get; init; } = true;
    public bool RequiresSha256 { get; init; } = true;
    /// <summary>
    /// Unset algorithm and key id fall back to the legacy Ed25519 values, so older packages verify
    /// against the legacy key.
    /// </summary>
    public string SignatureAlgorithm { get; init; } = LegacySignatureAlgorithm;
    public string PublisherKeyId { get; init; } = LegacyPublisherKeyId;
    /// <summary>
    /// Stays "SHA-256" unless overridden, matching RequiresSha256.
    /// </summary>
    public string HashAlgorithm { get; init; } = "SHA-256";
}
