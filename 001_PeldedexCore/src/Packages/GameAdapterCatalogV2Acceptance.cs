/*
 * Records an accepted catalog's URI, signing key id, sequence and unsigned envelope SHA-256.
 */
namespace Peldedex.Core.Packages;

public sealed record GameAdapterCatalogV2Acceptance
{
    public required string CatalogUri { get; init; }
    public required string SigningKeyId { get; init; }
    public long Sequence { get; init; }
    public required string UnsignedEnvelopeSha256 { get; init; }
}
