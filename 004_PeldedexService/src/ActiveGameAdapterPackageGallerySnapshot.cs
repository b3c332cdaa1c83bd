using Peldedex.Core.Packages;

namespace Peldedex.Service;

/// <summary>
/// Record struct with value equality over all seven fields, so plans keyed by it match only when
/// package, publisher, key, version, sequence and both hashes are identical.
/// </summary>
internal readonly record struct ActiveGameAdapterPackagePlanIdentity(
    string PackageId,
    string PublisherId,
    string SigningKeyId,
    string PackageVersion,
    long Sequence,
    string UnsignedEnvelopeSha256,
    string ArchiveSha256);

/// <summary>
/// Plans are looked up either by package id alone or by full signed identity; CatalogSequence and
/// ActivatedAtUtc stay null unless supplied.
/// </summary>
internal sealed record ActiveGameAdapterPackageGallerySnapshot(
    IReadOnlyList<GamePackageCatalogItem> GalleryPackages,
    IReadOnlyDictionary<string, CompiledGameAdapterPackageV2> GalleryPlansByPackageId,
    IReadOnlyDictionary<ActiveGameAdapterPackagePlanIdentity, CompiledGameAdapterPackageV2> ResolverPlansByIdentity,
    long? CatalogSequence = null,
    DateTimeOffset? ActivatedAtUtc = null)
{
    /// <summary>Gallery artwork (PNG, base64) of the packages that have any, by package id.</summary>
    internal IReadOnlyDictionary<string, string> GalleryArtworkByPackageId { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>The name each package shows in the Gallery, by package id.</summary>
    internal IReadOnlyDictionary<string, string> DisplayNamesByPackageId { get; init; } = new Dictionary<string, string>(StringComparer.Ordinal);

    /// <summary>Whether the signed game list was read, so games not yet on this PC can be listed.</summary>
    internal bool HasGameList { get; init; }
}
