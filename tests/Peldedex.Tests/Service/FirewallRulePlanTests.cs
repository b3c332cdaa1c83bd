/*
 * Checks how FirewallRulePlan turns its start and end ports into a LocalPorts string, and how it
 * picks network profiles. The profiles come from IncludePublicProfile, or from
 * ExactNetworkProfiles when that is set.
 */
using Peldedex.Service;

namespace Peldedex.Tests.Service;

public sealed class FirewallRulePlanTests
{
    /// <summary>A planned rule names its ports as Windows Firewall takes them, and its profiles.</summary>
    [Fact]
    public void PlanWritesPortsAndProfilesAsTheRuleTakesThem()
    {
        var range = new FirewallRulePlan("Peldedex:x", @"C:\Games\server.exe", "UDP", 27015, 27017, false);
        var single = range with { StartPort = 27015, EndPort = 27015, IncludePublicProfile = true };
        // A null EndPort gives "*" whatever StartPort holds.
        var anyPort = range with { StartPort = 27015, EndPort = null };

        Assert.Equal("27015-27017", range.LocalPorts);
        Assert.Equal(FirewallNetworkProfileMask.Domain | FirewallNetworkProfileMask.Private, range.EffectiveNetworkProfiles);
        Assert.Equal("27015", single.LocalPorts);
        // Including the public profile changes the mask from Domain | Private to the value 7.
        Assert.Equal((FirewallNetworkProfileMask)7, single.EffectiveNetworkProfiles);
        Assert.Equal("*", anyPort.LocalPorts);
        // ExactNetworkProfiles replaces the computed mask outright, even though
        // IncludePublicProfile is false.
        Assert.Equal(FirewallNetworkProfileMask.Public,
            (range with { ExactNetworkProfiles = FirewallNetworkProfileMask.Public }).EffectiveNetworkProfiles);
    }
}
