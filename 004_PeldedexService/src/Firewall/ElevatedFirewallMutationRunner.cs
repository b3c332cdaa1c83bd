namespace Peldedex.Service.Firewall;

/// <summary>
/// The one mutation path: rule writes go through the elevated broker and nowhere else.
/// </summary>
internal sealed class ElevatedFirewallMutationRunner : IElevatedFirewallHelperRunner
{
    private readonly ElevatedFirewallBrokerRunner _broker;

    public ElevatedFirewallMutationRunner(ElevatedFirewallBrokerRunner broker)
    {
        _broker = broker;
    }

    /// <summary>
    /// Mode and profile id pass through unchanged; every rule write goes to the one shared broker
    /// instance.
    /// </summary>
    public Task RunAsync(FirewallMode mode, Guid profileId, CancellationToken cancellationToken)
    {
        return _broker.RunAsync(mode, profileId, cancellationToken);
    }
}
