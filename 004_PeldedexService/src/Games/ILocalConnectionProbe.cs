/*
 * Abstracts checks of active local UDP ports and inbound firewall rules behind one interface.
 */
using Peldedex.Service.Firewall;

namespace Peldedex.Service.Games;

internal interface ILocalConnectionProbe
{
    IReadOnlySet<int> GetActiveUdpPorts();

    bool HasExactInboundAllowRule(FirewallRulePlan plan);

    bool HasInboundRuleNamed(string name);

    /// <summary>
    /// By default this returns the same probe, and invalidation does nothing.
    /// </summary>
    ILocalConnectionProbe ForPresentation() => this;

    void InvalidatePresentationSnapshot()
    {
    }
}
