using Peldedex.Core.Power;
using Peldedex.Core.RemotePortal;

namespace Peldedex.Service.RemotePortal;

/// <summary>
/// Default members fault the returned task with InvalidOperationException rather than throwing at
/// the call, so an implementation that leaves them out fails only when awaited.
/// </summary>
internal interface IRemotePortalClient
{
    Task<PublicIpv4DiscoveryResponse> DiscoverPublicIpv4Async(RemotePortalConfiguration configuration, CancellationToken cancellationToken);

    Task<RemotePortalBridgeResponse> PostAsync(
        RemotePortalConfiguration configuration,
        string apiKey,
        RemotePortalBridgeRequest payload,
        CancellationToken cancellationToken);

    Task<RemotePortalUpdateInstallResponse> InstallUpdateAsync(
        RemotePortalConfiguration configuration,
        string apiKey,
        string signingKeyId,
        string targetVersion,
        string packageSha256,
        ReadOnlyMemory<byte> package,
        CancellationToken cancellationToken)
        => Task.FromException<RemotePortalUpdateInstallResponse>(
            new InvalidOperationException("This Remote Portal client does not implement native updates."));

    Task<RemotePortalHostNoticeResponse> PostHostNoticeAsync(
        RemotePortalConfiguration configuration,
        string apiKey,
        RemotePortalHostNotice notice,
        CancellationToken cancellationToken)
        => Task.FromException<RemotePortalHostNoticeResponse>(
            new InvalidOperationException("This Remote Portal client does not implement host notices."));
}
