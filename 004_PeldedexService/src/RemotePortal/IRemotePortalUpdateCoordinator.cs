/*
 * Contract for remote-portal updates. ObserveAsync takes a bridge response. Status and check
 * return a RemotePortalUpdateStatus built from configuration, connection state and whether an API
 * key is usable, while InstallAsync needs the key itself.
 */
namespace Peldedex.Service.RemotePortal;

using Peldedex.Core.RemotePortal;
using System.Diagnostics.CodeAnalysis;

/// <summary>Service-owned remote-portal update status/check/install seam.</summary>
internal interface IRemotePortalUpdateCoordinator
{
    Task ObserveAsync(RemotePortalConfiguration configuration, RemotePortalBridgeResponse response, CancellationToken cancellationToken);
    Task<RemotePortalUpdateStatus> GetStatusAsync(RemotePortalConfiguration configuration, RemotePortalConnectionState connectionState, bool hasUsableApiKey, CancellationToken cancellationToken);
    Task<RemotePortalUpdateStatus> CheckAsync(RemotePortalConfiguration configuration, RemotePortalConnectionState connectionState, bool hasUsableApiKey, CancellationToken cancellationToken);
    /// <summary>
    /// ownerStillMatches is a caller-supplied async check that install can call to ask whether the
    /// owner still matches.
    /// </summary>
    Task<RemotePortalUpdateStatus> InstallAsync(RemotePortalConfiguration configuration, RemotePortalConnectionState connectionState, string apiKey, Func<CancellationToken, Task<bool>> ownerStillMatches, CancellationToken cancellationToken);
}
