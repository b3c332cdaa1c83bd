using Peldedex.Core.Diagnostics;
using Peldedex.Firewall;

namespace Peldedex.Service;

/// <summary>
/// Routes ACTIVE, per-attempt temporary peer rules through the elevated firewall broker (F4b).
/// </summary>
internal sealed class ElevatedTemporaryEndpointBrokerRunner : ITemporaryEndpointHelperRunner
{
    private readonly ElevatedFirewallBrokerRunner _broker;

    public ElevatedTemporaryEndpointBrokerRunner(ElevatedFirewallBrokerRunner broker)
    {
        _broker = broker;
    }

    /// <summary>
    /// Each call opens rules only for this manifest, through the same broker used for repairs.
    /// </summary>
    public Task<ITemporaryEndpointHelperLease> OpenAsync(
        TemporaryEndpointLeaseManifest manifest,
        CancellationToken cancellationToken)
    {
        // The lease comes from the broker itself; the caller owns it and decides when the
        // temporary peer rules are withdrawn.
        return _broker.OpenTemporaryEndpointsAsync(manifest, cancellationToken);
    }
}
