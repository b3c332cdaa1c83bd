/*
 * Declares firewall calls to ensure an inbound rule from a plan, remove a rule by name, or remove
 * temporary rules for an executable.
 */
using System.IO.Pipes;
using System.Net.Sockets;

namespace Peldedex.Service;

internal interface IWindowsFirewallManager
{
    Task EnsureInboundRuleAsync(FirewallRulePlan plan, CancellationToken cancellationToken);
    Task RemoveRuleAsync(string name, CancellationToken cancellationToken);
    Task<int> RemoveVerifiedTemporaryRulesAsync(string executablePath, CancellationToken cancellationToken);
}
