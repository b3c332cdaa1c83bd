/*
 * Verifies update manifest signatures against a publisher key. The list variant adds several key
 * ids and a Verify overload that names the key to use.
 */
namespace Peldedex.Core.Updates;

public interface IPeldedexUpdateManifestTrust
{
    string PublisherKeyId { get; }

    bool Verify(
        ReadOnlySpan<byte> content,
        ReadOnlySpan<byte> signature);
}

public interface IPeldedexUpdateManifestTrustList : IPeldedexUpdateManifestTrust
{
    IReadOnlyList<string> PublisherKeyIds { get; }

    bool Verify(
        string publisherKeyId,
        ReadOnlySpan<byte> content,
        ReadOnlySpan<byte> signature);
}
