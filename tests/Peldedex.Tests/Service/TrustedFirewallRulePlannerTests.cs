/*
 * Tests how firewall rules are planned from a profile that is checked against its trusted package
 * shape. A built-in profile yields its declared UDP rule over a port range. A crossplay profile
 * without declared rules gets two program rules with no ports. A profile whose launch path has
 * been edited makes planning throw. Each test uses its own temporary home, which is deleted on
 * dispose.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service;

namespace Peldedex.Tests.Service;

public sealed class TrustedFirewallRulePlannerTests : IDisposable
{
    private readonly string _home = Path.Combine(Path.GetTempPath(), "peldedex-trusted-fw-" + Guid.NewGuid().ToString("N"));
    private readonly PeldedexPaths _paths;

    public TrustedFirewallRulePlannerTests()
    {
        Directory.CreateDirectory(_home);
        _paths = PeldedexPaths.Discover(_home, _home);
    }

    public void Dispose() => Directory.Delete(_home, recursive: true);

    /// <summary>A built-in profile's declared UDP rule becomes one Peldedex-named rule on its port and the next.</summary>
    [Fact]
    public void BuiltInProfilePlansItsDeclaredRuleOnTheProfilePorts()
    {
        // The profile is created with game port 27015; the planned range below is that port plus
        // the next.
        var profile = CoreKeeperProfileFactory.Create("Core Keeper", "Cavern", 8, 27015, "secret", Guid.NewGuid(), false);

        var rule = Assert.Single(TrustedFirewallRulePlanner.GetActiveRules(profile, _paths));
        // The profile id goes into the rule name and the profile's public flag into the plan; for
        // this profile the effective mask holds only Domain and Private.
        var plan = rule.ToFirewallPlan(profile.Id, _paths, profile.AllowPublicFirewallProfile);

        Assert.Equal($"Peldedex:{profile.Id:N}:direct-connect-udp", plan.Name);
        Assert.Equal("Udp", plan.Protocol);
        Assert.Equal("27015-27016", plan.LocalPorts);
        Assert.Equal(FirewallNetworkProfileMask.Domain | FirewallNetworkProfileMask.Private, plan.EffectiveNetworkProfiles);
        // GetOwnedRuleIds reports the same id the planned rule carries.
        Assert.Contains("direct-connect-udp", TrustedFirewallRulePlanner.GetOwnedRuleIds(profile));
    }

    /// <summary>Valheim with crossplay declares no rule, so it gets the two application rules without ports.</summary>
    [Fact]
    public void CrossplayValheimFallsBackToApplicationRules()
    {
        var profile = ValheimProfileFactory.Create("Hall", "Midgard", "secret1", crossplay: true);

        var rules = TrustedFirewallRulePlanner.GetActiveRules(profile, _paths);

        Assert.Equal(["crossplay-program-tcp", "crossplay-program-udp"], rules.Select(rule => rule.RuleId));
        Assert.All(rules, rule => Assert.Null(rule.StartPort));
    }

    /// <summary>A profile edited away from its trusted package shape plans no rule at all.</summary>
    [Fact]
    public void TamperedProfileIsRefused()
    {
        var profile = CoreKeeperProfileFactory.Create("Core Keeper", "Cavern", 8, 27015, "secret", Guid.NewGuid(), false);
        // Only the executable path changes, because `with` copies every other field, so this one
        // edit is what makes planning throw.
        var tampered = profile with { Launch = profile.Launch with { ExecutableRelativePath = "Runtime/other.exe" } };

        Assert.Throws<InvalidDataException>(() => TrustedFirewallRulePlanner.GetActiveRules(tampered, _paths));
    }
}
