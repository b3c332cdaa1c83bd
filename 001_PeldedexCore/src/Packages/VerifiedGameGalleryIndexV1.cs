/*
 * Holds a signature-verified game list, its signing key ID, and its entries keyed by package ID
 * for lookup.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldedex.Core.Packages;

public sealed record VerifiedGameGalleryIndexV1
{
    public required GameGalleryIndexV1 Index { get; init; }

    public required string SigningKeyId { get; init; }

    public required IReadOnlyDictionary<string, GameGalleryIndexV1Entry> EntriesByPackageId { get; init; }
}
