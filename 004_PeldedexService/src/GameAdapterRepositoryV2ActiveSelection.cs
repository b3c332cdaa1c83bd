/*
 * Records describe the active selection of version-2 game adapter packages. A snapshot pairs the
 * active state and its file path with the active packages. Each package links its state entry to a
 * verified package and a cached archive path. An exact selection matches a state entry only when
 * all seven fields are equal.
 */
namespace Peldedex.Service;

internal sealed record GameAdapterRepositoryV2ActiveSnapshot(
    GameAdapterRepositoryV2ActiveState State,
    IReadOnlyList<ActiveGameAdapterPackageV2> Packages,
    string ActiveStatePath);

internal sealed record ActiveGameAdapterPackageV2(
    GameAdapterRepositoryV2ActivePackage State,
    Peldedex.Core.Packages.VerifiedGameAdapterPackageV2 VerifiedPackage,
    string CacheArchivePath)
{
    /// <summary>
    /// Init-only and outside the positional parameters, so it is set through an object initializer
    /// and stays null otherwise.
    /// </summary>
    internal string ArtworkPngBase64 { get; init; }
}

internal sealed record ExactGameAdapterPackageV2Selection(
    string PackageId,
    string PackageVersion,
    string PublisherId,
    string SigningKeyId,
    long Sequence,
    string UnsignedEnvelopeSha256,
    string ArchiveSha256)
{
    /// <summary>
    /// String == compares ordinally, so differing letter case in an id or hash string makes the
    /// match fail.
    /// </summary>
    internal bool Matches(GameAdapterRepositoryV2ActivePackage value) =>
        value.PackageId == PackageId &&
        value.PackageVersion == PackageVersion &&
        value.PublisherId == PublisherId &&
        value.SigningKeyId == SigningKeyId &&
        value.Sequence == Sequence &&
        value.UnsignedEnvelopeSha256 == UnsignedEnvelopeSha256 &&
        value.ArchiveSha256 == ArchiveSha256;
}
