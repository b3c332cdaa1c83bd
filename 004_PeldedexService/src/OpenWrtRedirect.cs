using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service;

// OpenWrt firewall redirect (DNAT) as decoded from the ubus firewall configuration.
internal sealed record OpenWrtRedirect(string Section, string Name, OpenWrtRedirectProtocol Protocol,
    int PublicStartPort, int PublicEndPort, int PrivateStartPort, int PrivateEndPort, string TargetIpv4, bool Enabled)
{
    // A "both" redirect is one managed rule per protocol, each built from the same public range and target.
    internal IReadOnlyList<ManagedPortRule> ToManagedRules()
    {
        // An unnamed redirect falls back to its section id, so every managed rule still has a
        // non-empty application name.
        var application = Name.Length == 0 ? Section : Name;
        ManagedPortRule Rule(NetworkProtocol protocol) => new(application, PublicStartPort, PublicEndPort, protocol, TargetIpv4, Enabled);
        // Any value other than Tcp or Udp, including Both, yields a TCP rule and a UDP rule with
        // identical ports and target.
        return Protocol switch
        {
            OpenWrtRedirectProtocol.Tcp => [Rule(NetworkProtocol.Tcp)],
            OpenWrtRedirectProtocol.Udp => [Rule(NetworkProtocol.Udp)],
            _ => [Rule(NetworkProtocol.Tcp), Rule(NetworkProtocol.Udp)],
        };
    }
}
