/*
 * Pairs a verified adapter catalog with a verified gallery index, and pins one exact package by
 * identity, signer, sequence and two SHA-256 hashes.
 */
using Peldedex.Core.Packages;

namespace Peldedex.Service.Packages;

internal sealed record GameAdapterRepositoryV2Listing(
    VerifiedGameAdapterCatalogV2 Catalog,
    VerifiedGameGalleryIndexV1 Gallery);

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
    /// True only when all seven fields are equal; string == is ordinal and case-sensitive, so a
    /// hash differing only in letter case fails.
    /// </summary>
    internal bool Matches(GameAdapterRepositoryV2ActivePackage value) =>
        value.PackageId == PackageId
        && value.PackageVersion == PackageVersion
        && value.PublisherId == PublisherId
        && value.SigningKeyId == SigningKeyId
        && value.Sequence == Sequence
        && value.UnsignedEnvelopeSha256 == UnsignedEnvelopeSha256
        && value.ArchiveSha256 == ArchiveSha256;
}
