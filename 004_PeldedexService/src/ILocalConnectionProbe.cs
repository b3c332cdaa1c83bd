using System.Collections.Generic;

namespace Peldedex.Service;

/// <summary>
/// Reads OS-local facts that are cheap enough for a presentation snapshot and useful for the test/probe
/// surface. Keep this abstraction narrow; policy belongs in the orchestrator and the pure plan.
/// </summary>
internal interface ILocalConnectionProbe
{
    IReadOnlySet<int> GetActiveUdpPorts();
    bool HasExactInboundAllowRule(FirewallRulePlan plan);
    bool HasInboundRuleNamed(string name);

    // Default for single-snapshot probes only. IP Helper must not be read by guarded state/start/stop requests.
    public ILocalConnectionProbe ForPresentation()
    {
        // Default returns this same instance, so callers that take a presentation view get no
        // separate snapshot unless an implementation overrides it.
        return this;
    }

    /// <summary>
    /// Default does nothing, matching the default ForPresentation that holds no snapshot to clear.
    /// </summary>
    public void InvalidatePresentationSnapshot()
    {
    }
}
