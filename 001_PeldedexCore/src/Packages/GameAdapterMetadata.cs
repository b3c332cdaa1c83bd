/*
 * Declares the package signature trust contracts: a single-key verifier that also reports its
 * publisher, and a list form that adds verification by a named signing key.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Peldedex.Core.Packages;

public interface IGameAdapterPackageV2Trust
{
    string PublisherId { get; }
    string SigningKeyId { get; }
    bool Verify(ReadOnlySpan<byte> content, ReadOnlySpan<byte> signature);
}

public interface IGameAdapterPackageV2TrustList : IGameAdapterPackageV2Trust
{
    IReadOnlyList<string> SigningKeyIds { get; }
    bool Verify(string signingKeyId, ReadOnlySpan<byte> content, ReadOnlySpan<byte> signature);
}
