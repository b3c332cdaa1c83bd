/*
 * Declares remote portal update contracts: an update endpoint, a coordinator that observes bridge
 * responses and reports, checks or installs updates, a string secret protector keyed by purpose,
 * signature trust, and a package source with an exact size and hash.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.RemotePortal;
using Peldedex.Core.Runtime;
using Peldedex.Core.Updates;

namespace Peldedex.Service;

internal interface IPeldedexUpdateEndpoint
{
    PeldedexUpdateEndpoint Value { get; }
    string DisplayUri { get; }
}

internal interface IRemotePortalUpdateCoordinator
{
    Task ObserveAsync(RemotePortalConfiguration configuration, RemotePortalBridgeResponse response, CancellationToken cancellationToken);
    Task<RemotePortalUpdateStatus> GetStatusAsync(RemotePortalConfiguration configuration, RemotePortalConnectionState connectionState, bool hasUsableApiKey, CancellationToken cancellationToken);
    Task<RemotePortalUpdateStatus> CheckAsync(RemotePortalConfiguration configuration, RemotePortalConnectionState connectionState, bool hasUsableApiKey, CancellationToken cancellationToken);
    /// <summary>
    /// The status and check calls take only a bool about the key, but InstallAsync takes the API
    /// key string and an ownerStillMatches callback that yields a bool asynchronously.
    /// </summary>
    Task<RemotePortalUpdateStatus> InstallAsync(RemotePortalConfiguration configuration, RemotePortalConnectionState connectionState, string apiKey, Func<CancellationToken, Task<bool>> ownerStillMatches, CancellationToken cancellationToken);
}

internal interface IRemotePortalSecretProtector
{
    string Protect(string plaintext, string purpose);
    string Unprotect(string ciphertext, string purpose);
}

internal interface IRemotePortalUpdateTrust
{
    bool IsConfigured { get; }
    string SigningKeyId { get; }
    bool Verify(ReadOnlySpan<byte> content, ReadOnlySpan<byte> signature);
}

internal interface IRemotePortalUpdatePackageSource
{
    string PackageFileName { get; }
    /// <summary>
    /// Exposes the exact size as a long and the hash as a string, and both can be read without
    /// calling ReadPackageAsync.
    /// </summary>
    long ExactPackageSize { get; }
    string ExactPackageSha256 { get; }
    Task<byte[]> ReadPackageAsync(CancellationToken cancellationToken);
}
