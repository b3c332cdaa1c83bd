namespace Peldedex.Service.RemotePortal;

using System.Diagnostics.CodeAnalysis;

/// <summary>The real implementation DPAPI-protects the remote-portal API key at rest.</summary>
internal interface IRemotePortalSecretProtector
{
    /// <summary>
    /// Give Unprotect the same purpose string that was given to Protect.
    /// </summary>
    string Protect(string plaintext, string purpose);
    string Unprotect(string ciphertext, string purpose);
}
