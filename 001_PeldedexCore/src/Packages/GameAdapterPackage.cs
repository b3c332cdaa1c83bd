/*
 * Two immutable records for version-2 game adapter packages: one holds the package's identity,
 * publisher, key, version, sequence and envelope hash; the other pairs a manifest with signing,
 * hash and archive details plus compatibility and replay flags.
 */
namespace Peldedex.Core.Packages;

public sealed record GameAdapterPackageV2Acceptance
{
    public required string PackageId { get; init; }
    public required string PublisherId { get; init; }
    public required string SigningKeyId { get; init; }
    public required string PackageVersion { get; init; }
    public long Sequence { get; init; }
    public required string UnsignedEnvelopeSha256 { get; init; }
}

public sealed record VerifiedGameAdapterPackageV2
{
    public required GameAdapterPackageV2Manifest Manifest { get; init; }
    public required string SigningKeyId { get; init; }
    public required string UnsignedEnvelopeSha256 { get; init; }
    /// <summary>
    /// Defaults to an empty array rather than null, and record equality compares it by reference,
    /// not by content.
    /// </summary>
    public byte[] SignedUnsignedEnvelope { get; init; } = [];
    public required string ArchiveSha256 { get; init; }
    public bool IsCompatible { get; init; }
    public bool IsExactReplay { get; init; }
}
