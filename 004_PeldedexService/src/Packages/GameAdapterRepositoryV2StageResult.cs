namespace Peldedex.Core.Packages;

/// <summary>
/// One catalog package verified, cached under its digest and copied to the staging folder of its
/// catalog, waiting for activation.
/// </summary>
internal sealed record StagedGameAdapterPackageV2(
    GameAdapterCatalogV2Entry CatalogEntry,
    VerifiedGameAdapterPackageV2 VerifiedPackage,
    string CacheArchivePath,
    string StagedArchivePath);

/// <summary>
/// What one fetch staged: the verified catalog, its packages, when they were verified and where
/// the high-water evidence for them was written.
/// </summary>
internal sealed record GameAdapterRepositoryV2StageResult(
    VerifiedGameAdapterCatalogV2 VerifiedCatalog,
    IReadOnlyList<StagedGameAdapterPackageV2> Packages,
    DateTimeOffset VerifiedAtUtc,
    string HighWaterStatePath)
{
    /// <summary>The signed gallery index fetched with the catalog, when there was one.</summary>
    public VerifiedGameGalleryIndexV1? GalleryIndex { get; init; }

    /// <summary>Packages of the catalog the package server refused to let this PC download.</summary>
    public IReadOnlyList<Peldedex.Service.Packages.GamePackageDownloadRefusal> Refusals { get; init; } = [];
}
