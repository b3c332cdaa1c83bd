using System.Globalization;

namespace Peldedex.Service;

// One planned Windows Firewall inbound rule for an executable and protocol.
internal sealed partial record FirewallRulePlan(string Name, string ExecutablePath, string Protocol, int? StartPort, int? EndPort, bool IncludePublicProfile)
{
    internal FirewallNetworkProfileMask? ExactNetworkProfiles { get; init; }

    // Without an exact set, rules cover the Domain and Private profiles, plus Public on request.
    internal FirewallNetworkProfileMask EffectiveNetworkProfiles
        => ExactNetworkProfiles
            ?? (FirewallNetworkProfileMask.Domain | FirewallNetworkProfileMask.Private | (IncludePublicProfile ? FirewallNetworkProfileMask.Public : 0));

    public string LocalPorts
    {
        get
        {
            // Without fixed ports the rule applies to every local port, written as an asterisk.
            if (!HasFixedPorts)
            {
                return "*";
            }

            // One port prints as a single number and a range as start-end, for example
            // 27015-27017, with invariant digits so the string never depends on the locale.
            return StartPort == EndPort
                ? StartPort!.Value.ToString(CultureInfo.InvariantCulture)
                : string.Create(CultureInfo.InvariantCulture, $"{StartPort!.Value}-{EndPort!.Value}");
        }
    }
}
