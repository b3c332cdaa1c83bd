/*
 * Records describing an activated V2 game adapter repository. GameAdapterRepositoryV2ActiveState
 * holds the catalog's identity, sequence and hash, plus one GameAdapterRepositoryV2ActivePackage
 * per package. ActiveGameAdapterPackageV2 joins one of those package records with its verified
 * package and cached archive path. A snapshot bundles a state, its loaded packages, optional
 * listing and router data, and the package records that are unavailable.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Peldedex.Core;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Packages;

namespace Peldedex.Service.Packages;

/// <summary>
/// The required string members must be set in any object initializer; the numeric and bool members
/// fall back to 0 and false when left out.
/// </summary>
internal sealed record GameAdapterRepositoryV2ActivePackage
{
    public required string PackageId { get; init; }

    public required string PublisherId { get; init; }

    public required string SigningKeyId { get; init; }

    public required string PackageVersion { get; init; }

    public long Sequence { get; init; }

    public required string UnsignedEnvelopeSha256 { get; init; }

    public required string ArchiveSha256 { get; init; }

    public long ArchiveLength { get; init; }

    public bool Current { get; init; }

    public bool Listed { get; init; }

    public bool Visible { get; init; }

    public int Order { get; init; }
}

internal sealed record GameAdapterRepositoryV2ActiveState
{
    /// <summary>
    /// These records do not check SchemaVersion or Role against these constants; any such check
    /// happens in the code that uses them.
    /// </summary>
    internal const int CurrentSchemaVersion = 1;
    internal const string ExpectedRole = "game-adapter-repository-v2-active";

    public int SchemaVersion { get; init; }

    public required string Role { get; init; }

    public required string CatalogUri { get; init; }

    public required string CatalogSigningKeyId { get; init; }

    public long CatalogSequence { get; init; }

    public required string CatalogUnsignedEnvelopeSha256 { get; init; }

    public DateTimeOffset ActivatedAtUtc { get; init; }

    public required IReadOnlyList<GameAdapterRepositoryV2ActivePackage> Packages { get; init; }
}

internal sealed record ActiveGameAdapterPackageV2(
    GameAdapterRepositoryV2ActivePackage State,
    VerifiedGameAdapterPackageV2 VerifiedPackage,
    string CacheArchivePath)
{
    /// <summary>
    /// Base64-encoded PNG artwork for the package, when available.
    /// </summary>
    internal string? ArtworkPngBase64 { get; init; }
}

/// <summary>
/// One generation's complete active repository content: the active state, its verified packages, the listing,
/// the router resources, and the packages that are currently unavailable.
/// </summary>
internal sealed record GameAdapterRepositoryV2ActiveSnapshot(
    GameAdapterRepositoryV2ActiveState State,
    IReadOnlyList<ActiveGameAdapterPackageV2> Packages,
    string ActiveStatePath)
{
    public GameAdapterRepositoryV2Listing? Listing { get; init; }

    public VerifiedRouterDefinitionsV1? RouterDefinitions { get; init; }

    public VerifiedRouterPackagesV1? RouterPackages { get; init; }

    /// <summary>
    /// Defaults to an empty array, so a snapshot built without this initializer has no unavailable
    /// packages rather than a null list.
    /// </summary>
    public IReadOnlyList<GameAdapterRepositoryV2ActivePackage> Unavailable { get; init; } =
        Array.Empty<GameAdapterRepositoryV2ActivePackage>();
}
