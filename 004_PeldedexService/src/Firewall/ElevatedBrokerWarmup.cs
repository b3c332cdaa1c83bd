namespace Peldedex.Service.Firewall;

// All of these are thin delegations to the broker owner. The runner interfaces are separate
// seams because they model different operations that happen to settle on the same broker.

internal sealed class ElevatedBrokerWarmup : IElevatedBrokerWarmup
{
    private readonly ElevatedFirewallBrokerRunner _broker;

    public ElevatedBrokerWarmup(ElevatedFirewallBrokerRunner broker)
    {
        _broker = broker;
    }

    public Task WarmUpAsync(CancellationToken cancellationToken)
    {
        return _broker.WarmUpAsync(cancellationToken);
    }

    /// <summary>
    /// IsAuthorized is read from the broker on every access, so it reflects approvals granted after
    /// warm-up, not a snapshot.
    /// </summary>
    public bool IsAuthorized => _broker.IsAuthorized;
}
