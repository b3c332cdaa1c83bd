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
    DateTimeOffset? ActivatedAtUtc = null);
