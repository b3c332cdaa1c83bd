namespace Peldedex.Service.RemotePortal;

using Peldedex.Core.RemotePortal;
using System.Diagnostics.CodeAnalysis;

/// <summary>Strict offline Ed25519 manifest seam. No portal-private key is installed by this code.</summary>
internal interface IRemotePortalUpdateTrust
{
    bool IsConfigured { get; }
    string SigningKeyId { get; }
    /// <summary>
    /// Verifies a signature, passed separately, over the raw content bytes.
    /// </summary>
    bool Verify(ReadOnlySpan<byte> content, ReadOnlySpan<byte> signature);
}
