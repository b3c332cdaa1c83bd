namespace Peldedex.Service;

/// <summary>
/// Runs one discrete, elevated firewall mutation (repair / public-port application) over the already-authorized
/// broker (F4b). The broker is warmed up at start when Remote Portal is enabled and requested on demand when not.
/// </summary>
internal sealed class ElevatedFirewallMutationRunner : IElevatedFirewallHelperRunner
{
    /// <summary>
    /// Shared with the temporary-endpoint runner and the warmup, so all three draw on the same
    /// single approval.
    /// </summary>
    private readonly ElevatedFirewallBrokerRunner _broker;

    public ElevatedFirewallMutationRunner(ElevatedFirewallBrokerRunner broker)
    {
        _broker = broker;
    }

    /// <summary>
    /// Delegates straight to the shared broker, so a repair reuses the one approval already granted
    /// for this session instead of prompting again.
    /// </summary>
    public Task RunAsync(FirewallMode mode, Guid profileId, CancellationToken cancellationToken)
    {
        return _broker.RunAsync(mode, profileId, cancellationToken);
    }
}
