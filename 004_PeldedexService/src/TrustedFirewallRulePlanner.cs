using System.IO;
using Peldedex.Service.Firewall;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service.GameAdapters;

using Peldedex.Service.Firewall;
using Peldedex.Service.GameAdapters;

namespace Peldedex.Service;

internal static class TrustedFirewallRulePlanner
{
    internal const string WindRoseR5ShippingRelativePath =
        @"Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/Binaries/Win64/WindroseServer-Win64-Shipping.exe";
    internal const string WindRoseRootShippingRelativePath =
        @"Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/WindroseServer-Win64-Shipping.exe";

    public static IReadOnlyList<PlannedRule> GetActiveRules(
        ResolvedGameAdapterRuntimeProfile resolved,
        PeldedexPaths paths)
    {
        // Paths are not checked here; the built-in overload checks them, the other branch receives
        // them as given.
        ArgumentNullException.ThrowIfNull(resolved);
        // Schema-v2 package data has already been integrity-checked and version-bound before
        // it becomes a resolved profile. The built-in branch is intentionally retained during
        // a release-to-release migration; it is not a package trust exception.
        if (resolved.CompiledPackageV2 is not null)
        {
            return GameAdapterV2FirewallRulePlanner.GetActiveRules(resolved, paths);
        }

        return GetActiveRules(
            resolved.Profile,
            paths);
    }

    public static IReadOnlySet<string> GetOwnedRuleIds(ResolvedGameAdapterRuntimeProfile resolved)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        // Schema-v2 declarations identify the Peldedex-owned firewall object family. Executable
        // shape and detail are checked again during rule reconciliation immediately before any
        // replacement can be made.
        if (resolved.CompiledPackageV2 is not null)
        {
            return GameAdapterV2FirewallRulePlanner.GetOwnedRuleIds(resolved);
        }

        return GetOwnedRuleIds(resolved.Profile);
    }

    /// <summary>
    /// Built-in trusted adapters emit an exact, compile-time set of package-bound firewall
    /// requests. WindRose is the only built-in adapter whose Public-network consent belongs on
    /// the executable-scoped invite/NAT bootstrap rules, so it is deliberately handled as its own
    /// adapter unit. Its port-scoped Direct Connection rules are deliberately absent from these
    /// defaults; the host creates them only after explicit, typed live-endpoint acquisition
    /// consent.
    /// </summary>
    public static IReadOnlyList<PlannedRule> GetActiveRules(ServerProfile profile, PeldedexPaths paths)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(paths);

        // Runs before any branch, so an invalid profile never reaches the WindRose, Valheim or
        // requirement-based planning.
        TrustedServerProfile.Validate(profile);
        if (TrustedServerProfile.IsWindRose(profile))
        {
            return GetWindRoseActiveRules(profile, paths);
        }

        // Declared requirements take precedence; the Valheim application rules are only the
        // fallback when none are declared.
        if (TrustedServerProfile.IsValheim(profile) &&
            profile.Package.FirewallRequirements.Count == 0)
        {
            // These rules are application scoped: one TCP rule and one UDP rule for the same
            // package-approved executable.
            return
            [
                ProgramRule(
                    "crossplay-program-tcp",
                    "Valheim Crossplay application access",
                    NetworkProtocol.Tcp,
                    @"Runtime/SteamCMD/steamapps/common/Valheim Dedicated Server/valheim_server.exe"),
                ProgramRule(
                    "crossplay-program-udp",
                    "Valheim Crossplay application access",
                    NetworkProtocol.Udp,
                    @"Runtime/SteamCMD/steamapps/common/Valheim Dedicated Server/valheim_server.exe")
            ];
        }

        return profile.Package.FirewallRequirements
            .Select(requirement => FromRequirement(requirement, profile))
            .ToArray();
    }

    public static IReadOnlySet<string> GetOwnedRuleIds(ServerProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Ordinal comparison: rule ids that differ only in case are treated as different rules.
        HashSet<string> ruleIds = TrustedServerProfile
            .GetOwnedFirewallRequirementIds(profile)
            .ToHashSet(StringComparer.Ordinal);

        if (TrustedServerProfile.IsWindRose(profile))
        {
            foreach (string ruleId in WindRoseRuleIds())
            {
                ruleIds.Add(ruleId);
            }
        }
        else if (TrustedServerProfile.IsValheim(profile))
        {
            ruleIds.Add("crossplay-program-tcp");
            ruleIds.Add("crossplay-program-udp");
        }

        return ruleIds;
    }

    private static IReadOnlyList<PlannedRule> GetWindRoseActiveRules(ServerProfile profile, PeldedexPaths paths)
    {
        IReadOnlyList<(string Tag, string RelativePath)> executables =
            GetPresentWindRoseExecutables(paths);
        // Any declared requirement counts as consent; with none, only application-scoped rules
        // without ports are produced.
        bool hasConsentedCandidate = profile.Package.FirewallRequirements.Count > 0;

        var rules = new List<PlannedRule>();
        foreach ((string tag, string relativePath) in executables)
        {
            // The launcher keeps the bare declared id while shipping processes get a "-tag"
            // suffix, so each present executable yields a distinct rule id for the same
            // requirement.
            string logicalSuffix = tag == "launcher" ? string.Empty : $"-{tag}";
            if (hasConsentedCandidate)
            {
                // WindRose has more than one native process/listener identity. Expand the
                // artifact-bound invite/NAT capability to each PE actually present, while keeping
                // every rule keyed to the same declared application protocol.
                foreach (FirewallRequirement candidate in profile.Package.FirewallRequirements)
                {
                    // Each candidate's port range is resolved against the profile's network and
                    // repeated unchanged on every present executable.
                    PortRange range = candidate.ResolvePortRange(profile.Network);
                    rules.Add(new PlannedRule(
                        candidate.Id,
                        candidate.Id + logicalSuffix,
                        candidate.DisplayName,
                        candidate.Protocol,
                        range.StartPort,
                        range.EndPort,
                        relativePath));
                }
                // Skips the application-scoped bootstrap below, so a consented profile never
                // carries both rule shapes for one executable.
                continue;
            }

            // Compatibility path for profiles created before the artifact-prepare consent
            // advertised NAT. Preserve the application-scope invite/NAT bootstrap exactly;
            // never upgrade missing consent into a port-scoped rule.
            rules.Add(ProgramRule(
                "invite-program-tcp-" + tag,
                "WindRose invite/NAT application access",
                NetworkProtocol.Tcp,
                relativePath));
            rules.Add(ProgramRule(
                "invite-program-udp-" + tag,
                "WindRose invite/NAT application access",
                NetworkProtocol.Udp,
                relativePath));
        }

        return rules;
    }

    private static IReadOnlyList<(string Tag, string RelativePath)> GetPresentWindRoseExecutables(
        PeldedexPaths paths)
    {
        // WindRose invite/NAT traffic can originate from the launcher or from either shipping
        // process. Only the executables actually present on disk are used; when none is found
        // the launcher is assumed.
        var candidates = new[]
        {
            ("launcher", @"Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/WindroseServer.exe"),
            ("shipping-r5", WindRoseR5ShippingRelativePath),
            ("shipping-root", WindRoseRootShippingRelativePath)
        };

        var present = candidates
            .Where(candidate => File.Exists(paths.ResolveRootRelative(candidate.Item2)))
            .ToArray();
        // When no candidate exists on disk the launcher path is still returned, so the planner
        // always yields at least one executable and the compatibility path always emits rules.
        return present.Length > 0 ? present : [candidates[0]];
    }

    private static PlannedRule FromRequirement(FirewallRequirement requirement, ServerProfile profile)
    {
        // Any non-inbound requirement fails the whole plan rather than being dropped from it.
        if (requirement.Direction != FirewallDirection.Inbound)
        {
            // Thrown from inside Select during ToArray, so no partial list is returned.
            throw new InvalidDataException("Peldedex permits only package-declared inbound firewall rules.");
        }

        PortRange range = requirement.ResolvePortRange(profile.Network);
        return new PlannedRule(
            requirement.Id,
            requirement.Id,
            requirement.DisplayName,
            requirement.Protocol,
            range.StartPort,
            range.EndPort,
            requirement.ExecutableRelativePath);
    }

    private static PlannedRule ProgramRule(
        string id,
        string displayName,
        NetworkProtocol protocol,
        string executableRelativePath)
    {
        return new PlannedRule(
            id,
            id,
            displayName,
            protocol,
            null,
            null,
            executableRelativePath);
    }

    // Keep this enumeration in lock-step with GetPresentWindRoseExecutables. The complete
    // ownership set lets enable and disable recognize every Peldedex-owned WindRose firewall
    // rule regardless of which executables are currently present.
    private static IEnumerable<string> WindRoseRuleIds()
    {
        foreach (string tag in new[] { "launcher", "shipping-r5", "shipping-root" })
        {
            yield return "invite-program-tcp-" + tag;
            yield return "invite-program-udp-" + tag;
        }

        yield return "direct-connection-tcp-shipping-r5";
        yield return "direct-connection-udp-shipping-r5";
        yield return "direct-connection-tcp-shipping-root";
        yield return "direct-connection-udp-shipping-root";
    }

    internal sealed record PlannedRule(
        string LogicalId,
        string RuleId,
        string DisplayName,
        NetworkProtocol Protocol,
        int? StartPort,
        int? EndPort,
        string ExecutableRelativePath)
    {
        /// <summary>
        /// Optional adapter-v2 artifact binding. Built-ins omit this metadata, which leaves their
        /// long-standing firewall request shape untouched while schema-v2 reconciliation can prove
        /// the exact Domain/Private/optional-Public profile mask.
        /// </summary>
        internal FirewallNetworkProfileMask? SignedNetworkProfiles { get; init; }

        internal GameAdapterExternalProbeKind? ExternalProbe { get; init; }

        internal bool? HostPublicProfileConsent { get; init; }

        /// <summary>
        /// A rule with both ports is a fixed port endpoint; one without is a program rule.
        /// </summary>
        internal bool HasFixedPorts => StartPort is not null && EndPort is not null;

        public FirewallRulePlan ToFirewallPlan(Guid profileId, PeldedexPaths paths, bool includePublicProfile)
        {
            string ruleName = FirewallCommand.GetRuleName(profileId, RuleId);
            string executablePath = paths.ResolveRootRelative(ExecutableRelativePath);
            var plan = new FirewallRulePlan(
                ruleName,
                executablePath,
                Protocol.ToString(),
                StartPort,
                EndPort,
                includePublicProfile);
            // Only rules carrying a signed mask go through the consent and mask checks below.
            if (SignedNetworkProfiles is not { } signedProfiles)
            {
                return plan;
            }

            // A null consent on a signed rule also differs from either bool, so a signed plan
            // built without recorded consent always throws here.
            if (HostPublicProfileConsent != includePublicProfile)
            {
                throw new InvalidDataException(
                    "The schema-v2 firewall plan no longer matches the host-owned Public-network consent.");
            }

            // Signed profiles may only name Domain and Private; Public is added from host consent.
            if (signedProfiles == default(FirewallNetworkProfileMask) ||
                (signedProfiles & ~(FirewallNetworkProfileMask.Domain | FirewallNetworkProfileMask.Private)) != 0)
            {
                throw new InvalidDataException(
                    "A signed firewall rule requested an unsupported Windows network profile.");
            }

            // Built-in rules return before this point and keep the plain includePublicProfile
            // flag; only signed rules get an exact mask.
            return plan with
            {
                ExactNetworkProfiles = signedProfiles |
                    (includePublicProfile ? FirewallNetworkProfileMask.Public : default(FirewallNetworkProfileMask))
            };
        }
    }
}
