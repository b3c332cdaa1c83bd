/*
 * Converts one pfSense port forward into managed port rules. An empty description becomes "Port N"
 * from the external start port. Protocol text is lowercased, and "tcp/udp" or "tcp+udp" gives one
 * TCP and one UDP rule.
 */
using System.Security.Cryptography;
using Peldedex.Core.Configuration;
using CoreManagedPorts = Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

/// <summary>A correctly typed port forward from pfSense.</summary>
internal sealed record PfSensePortForward(
    int Id,
    string Protocol,
    int ExternalStartPort,
    int ExternalEndPort,
    string TargetIp,
    int InternalStartPort,
    int InternalEndPort,
    string Description,
    bool Enabled)
{
    internal IReadOnlyList<CoreManagedPorts.ManagedPortRule> ToManagedRules()
    {
        string application = Description.Length == 0 ? $"Port {ExternalStartPort}" : Description;
        CoreManagedPorts.ManagedPortRule Rule(NetworkProtocol protocol) =>
            new(application, ExternalStartPort, ExternalEndPort, protocol, TargetIp, Enabled);

        // Any other protocol text, including "tcp", yields a single TCP rule. The internal ports
        // are not carried into any rule.
        return Protocol.ToLowerInvariant() switch
        {
            "udp" => [Rule(NetworkProtocol.Udp)],
            "tcp/udp" or "tcp+udp" => [Rule(NetworkProtocol.Tcp), Rule(NetworkProtocol.Udp)],
            _ => [Rule(NetworkProtocol.Tcp)],
        };
    }
}
