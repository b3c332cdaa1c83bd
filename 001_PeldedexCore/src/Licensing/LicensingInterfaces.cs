/*
 * Contracts for an installation key that exposes a public key and signs bytes, and for a signer of
 * HTTP requests that also judges from a refusal body whether to retry.
 */
namespace Peldedex.Core.Licensing;

public interface IInstallationKey
{
    string Provider { get; }

    byte[] PublicKey { get; }

    byte[] Sign(ReadOnlySpan<byte> data);
}

public interface IPeldedexCaRequestSigner
{
    Task<bool> SignAsync(HttpRequestMessage request, CancellationToken cancellationToken);

    bool ShouldRetry(string refusalBody);
}
