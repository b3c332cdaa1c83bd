/*
 * Verifies package signatures for one publisher. The list variant exposes several signing key ids
 * and lets the caller pick the key for each check.
 */
namespace Peldedex.Core.Packages;

public interface IGameAdapterPackageV2Trust
{
    string PublisherId { get; }

    string SigningKeyId { get; }

    bool Verify(
        ReadOnlySpan<byte> content,
        ReadOnlySpan<byte> signature);
}

public interface IGameAdapterPackageV2TrustList : IGameAdapterPackageV2Trust
{
    IReadOnlyList<string> SigningKeyIds { get; }

    bool Verify(
        string signingKeyId,
        ReadOnlySpan<byte> content,
        ReadOnlySpan<byte> signature);
}
