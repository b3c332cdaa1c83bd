/*
 * Firewall contracts. The runner applies or removes a game's rules for one profile, chosen by
 * mode. The manager ensures an inbound rule from a plan, removes a rule by name, and removes
 * verified temporary rules for an executable, returning an int.
 */
using Peldedex.Core.Configuration;

namespace Peldedex.Service.Firewall;

internal enum FirewallMode
{
    ApplyGame,
    RemoveGame
}

internal interface IElevatedFirewallHelperRunner
{
    Task RunAsync(FirewallMode mode, Guid profileId, CancellationToken cancellationToken);
}

internal interface IWindowsFirewallManager
{
    Task EnsureInboundRuleAsync(FirewallRulePlan plan, CancellationToken cancellationToken);

    Task RemoveRuleAsync(string name, CancellationToken cancellationToken);

    Task<int> RemoveVerifiedTemporaryRulesAsync(
        string executablePath,
        CancellationToken cancellationToken);
}
