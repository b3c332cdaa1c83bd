namespace Peldedex.Service;

/// <summary>
/// Exposes the elevated firewall broker to the host's startup warmup (F4 follow-up).
/// </summary>
internal sealed class ElevatedBrokerWarmup : IElevatedBrokerWarmup
{
    private readonly ElevatedFirewallBrokerRunner _broker;

    public ElevatedBrokerWarmup(ElevatedFirewallBrokerRunner broker)
    {
        _broker = broker;
    }

    /// <summary>
    /// Lets the startup service request approval without depending on the concrete broker type.
    /// </summary>
    public Task WarmUpAsync(CancellationToken cancellationToken) => _broker.WarmUpAsync(cancellationToken);

    /// <summary>
    /// Reads the broker's state on each access rather than holding a copy.
    /// </summary>
    public bool IsAuthorized => _broker.IsAuthorized;
}
