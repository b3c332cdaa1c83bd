using Peldedex.Service.RemotePortal;

namespace Peldedex.Service.Firewall;

/// <summary>
/// Lends ports to the public test endpoint through the elevated broker.
/// </summary>
internal sealed class ElevatedTemporaryEndpointBrokerRunner : ITemporaryEndpointHelperRunner
{
    private readonly ElevatedFirewallBrokerRunner _broker;

    public ElevatedTemporaryEndpointBrokerRunner(ElevatedFirewallBrokerRunner broker)
    {
        _broker = broker;
    }

    public Task<ITemporaryEndpointHelperLease> OpenAsync(
        TemporaryEndpointLeaseManifest manifest,
        CancellationToken cancellationToken)
    {
        // The broker creates the lease, and this runner keeps no reference to it, so only the
        // caller holds it.
        return _broker.OpenTemporaryEndpointsAsync(manifest, cancellationToken);
    }
}
