/*
 * Verifies signatures over catalog content. The list variant adds several key ids and a Verify
 * overload that takes the key id to check against.
 */
namespace Peldedex.Core.Packages;

public interface IGameAdapterCatalogV2Trust
{
    string SigningKeyId { get; }

    bool Verify(
        ReadOnlySpan<byte> content,
        ReadOnlySpan<byte> signature);
}

public interface IGameAdapterCatalogV2TrustList : IGameAdapterCatalogV2Trust
{
    IReadOnlyList<string> SigningKeyIds { get; }

    bool Verify(
        string signingKeyId,
        ReadOnlySpan<byte> content,
        ReadOnlySpan<byte> signature);
}
