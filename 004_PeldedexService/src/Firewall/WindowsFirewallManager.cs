using System.Runtime.InteropServices;
using static Peldedex.Service.WindowsLocalConnectionProbe;

namespace Peldedex.Service.Firewall;

/// <summary>
/// Windows Firewall through its COM policy (HNetCfg.FwPolicy2): inbound allow rules named by
/// Peldedex for one program, protocol, port set and profile set. Runs in the elevated broker.
/// </summary>
internal sealed class WindowsFirewallManager : IWindowsFirewallManager
{
    private const int NetFwActionAllow = 1;
    private const int NetFwDirectionIn = 1;
    private const int NetFwIpProtocolTcp = 6;
    private const int NetFwIpProtocolUdp = 17;

    /// <summary>Creates the named rule, or brings an existing rule of that name to the plan.</summary>
    public Task EnsureInboundRuleAsync(FirewallRulePlan plan, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        cancellationToken.ThrowIfCancellationRequested();
        object? policy = null;
        object? rules = null;
        object? rule = null;
        try
        {
            policy = CreateComObject("HNetCfg.FwPolicy2");
            rules = ((dynamic)policy).Rules;
            var created = false;
            try
            {
                rule = ((dynamic)rules).Item(plan.Name);
            }
            catch (Exception exception) when (exception is COMException or FileNotFoundException)
            {
                rule = CreateComObject("HNetCfg.FWRule");
                created = true;
            }

            dynamic access = rule;
            access.Name = plan.Name;
            access.ApplicationName = Path.GetFullPath(plan.ExecutablePath);
            // The protocol is set before the ports: Windows refuses ports on a rule without one.
            access.Protocol = plan.Protocol.Equals("UDP", StringComparison.OrdinalIgnoreCase)
                ? NetFwIpProtocolUdp
                : NetFwIpProtocolTcp;
            access.LocalPorts = plan.LocalPorts;
            access.Direction = NetFwDirectionIn;
            access.Action = NetFwActionAllow;
            access.Profiles = (int)plan.EffectiveNetworkProfiles;
            access.Enabled = true;
            if (created)
            {
                ((dynamic)rules).Add(rule);
            }

            return Task.CompletedTask;
        }
        finally
        {
            ReleaseComObject(rule);
            ReleaseComObject(rules);
            ReleaseComObject(policy);
        }
    }

    /// <summary>Removes every rule of the name; a name with no rule is already removed.</summary>
    public Task RemoveRuleAsync(string name, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        object? policy = null;
        object? rules = null;
        try
        {
            policy = CreateComObject("HNetCfg.FwPolicy2");
            rules = ((dynamic)policy).Rules;
            // Remove takes out one rule of the name at a time.
            while (Names(rules).Contains(name, StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                ((dynamic)rules).Remove(name);
            }

            return Task.CompletedTask;
        }
        finally
        {
            ReleaseComObject(rules);
            ReleaseComObject(policy);
        }
    }

    /// <summary>
    /// Removes the temporary external-test rules opened for this program: only rules whose name
    /// parses as a temporary endpoint rule and whose program is this one. Returns how many.
    /// </summary>
    public Task<int> RemoveVerifiedTemporaryRulesAsync(string executablePath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        var program = Path.GetFullPath(executablePath);
        object? policy = null;
        object? rules = null;
        var removed = 0;
        try
        {
            policy = CreateComObject("HNetCfg.FwPolicy2");
            rules = ((dynamic)policy).Rules;
            var verified = new List<string>();
            foreach (dynamic rule in (dynamic)rules)
            {
                try
                {
                    string name = rule.Name;
                    string? application = rule.ApplicationName;
                    if (FirewallCommand.TryParseTemporaryEndpointRuleName(name, out _, out _, out _, out _) &&
                        !string.IsNullOrWhiteSpace(application) &&
                        string.Equals(Path.GetFullPath(application), program, StringComparison.OrdinalIgnoreCase))
                    {
                        verified.Add(name);
                    }
                }
                finally
                {
                    ReleaseComObject((object)rule);
                }
            }

            foreach (var name in verified)
            {
                cancellationToken.ThrowIfCancellationRequested();
                ((dynamic)rules).Remove(name);
                removed++;
            }

            return Task.FromResult(removed);
        }
        finally
        {
            ReleaseComObject(rules);
            ReleaseComObject(policy);
        }
    }

    private static List<string> Names(object rules)
    {
        var names = new List<string>();
        foreach (dynamic rule in (dynamic)rules)
        {
            try
            {
                names.Add((string)rule.Name);
            }
            finally
            {
                ReleaseComObject((object)rule);
            }
        }

        return names;
    }
}
