/*
 * Applies or removes the Windows Firewall inbound rules for one server profile. It uses the
 * adapter runtime resolver to decide which rules the profile owns and which are active.
 * ExecuteAuthorizedAsync finds the profile and resolves it. On apply it checks package readiness,
 * removes every owned rule, then re-creates the active rules plus one local web control rule. Rule
 * names embed the profile id in Guid "N" form (32 hex digits) so that owned rules can be found
 * again by name. Each executable path is checked to stay under the root without crossing a reparse
 * point before its rule is planned.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Firewall;

internal sealed class FirewallCommand
{
    private readonly PeldedexPaths paths;
    private readonly ServerProfileStore profileStore;
    private readonly IWindowsFirewallManager manager;
    private readonly GamePackageInstallationStatusStore _installationStore;
    private readonly Microsoft.Extensions.Logging.ILogger<FirewallCommand> logger;
    private readonly GameAdapters.GameAdapterRuntimeProfileResolver? runtimeProfileResolver;

    public FirewallCommand(
        PeldedexPaths paths,
        ServerProfileStore profileStore,
        IWindowsFirewallManager firewallManager,
        Microsoft.Extensions.Logging.ILogger<FirewallCommand> logger,
        GamePackageInstallationStatusStore? installationStore = null,
        GameAdapters.GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null)
    {
        this.paths = paths;
        this.profileStore = profileStore;
        manager = firewallManager;
        this.logger = logger;
        this.runtimeProfileResolver = runtimeProfileResolver;
        // When no store is injected, a default one is built over the same paths instance, so both
        // read the same root.
        _installationStore = installationStore ?? new GamePackageInstallationStatusStore(this.paths);
    }

    internal async Task<int> ExecuteAuthorizedAsync(FirewallMode mode, Guid? profileId, CancellationToken cancellationToken)
    {
        IReadOnlyList<ServerProfile> profiles = await profileStore.ListAsync(cancellationToken);
        if (profileId is null)
        {
            throw new ArgumentException("A profile ID is required for one game's firewall rules.", nameof(profileId));
        }

        // SingleOrDefault throws InvalidOperationException if two profiles share the id; no match
        // becomes KeyNotFoundException.
        ServerProfile selected = profiles.SingleOrDefault(profile => profile.Id == profileId.Value)
            ?? throw new KeyNotFoundException("The requested server profile was not found.");
        // A missing resolver throws before the mode is examined, so removal needs the resolver as
        // much as apply does.
        GameAdapters.ResolvedGameAdapterRuntimeProfile resolved = await (runtimeProfileResolver
            ?? throw new InvalidOperationException("Schema-v2 firewall authorization requires the signed adapter runtime resolver."))
            .ResolveAsync(selected, cancellationToken)
            .ConfigureAwait(false);
        switch (mode)
        {
            case FirewallMode.ApplyGame:
                // Only apply checks installation readiness, so rules can still be removed for a
                // profile whose package is not installed.
                await FirewallPackageReadiness.EnsureInstalledForApplyAsync(
                    _installationStore,
                    paths,
                    selected,
                    runtimeProfileResolver,
                    cancellationToken).ConfigureAwait(false);
                await ApplyProfileRulesAsync(selected, resolved, cancellationToken);
                break;
            case FirewallMode.RemoveGame:
                await RemoveProfileRulesAsync(selected, resolved, cancellationToken);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(mode));
        }

        // Success always returns 0; every failure leaves this method as an exception.
        return 0;
    }

    private async Task RemoveProfileRulesAsync(
        ServerProfile profile,
        GameAdapters.ResolvedGameAdapterRuntimeProfile resolved,
        CancellationToken cancellationToken)
    {
        // Names come sorted by ordinal comparison, so rules are removed in the same order on every
        // run.
        foreach (string name in GetOwnedRuleNames(profile, resolved))
        {
            await manager.RemoveRuleAsync(name, cancellationToken);
            logger.LogInformation("Removed Windows Firewall rule {RuleName}", name);
        }
    }

    private async Task ApplyProfileRulesAsync(
        ServerProfile profile,
        GameAdapters.ResolvedGameAdapterRuntimeProfile resolved,
        CancellationToken cancellationToken)
    {
        // Clearing all owned rules first means a rule that is owned but no longer active
        // disappears, while an active one is recreated from a fresh plan.
        await RemoveProfileRulesAsync(profile, resolved, cancellationToken);
        foreach (TrustedFirewallRulePlanner.PlannedRule rule in TrustedFirewallRulePlanner.GetActiveRules(resolved, paths))
        {
            string executable = paths.ResolveRootRelative(rule.ExecutableRelativePath);
            // Throws InvalidDataException before the plan is built, so no rule is created for a
            // path that escapes the root or crosses a reparse point.
            EnsureNoReparsePointTraversal(paths.RootDirectory, executable);
            FirewallRulePlan plan = rule.ToFirewallPlan(profile.Id, paths, profile.AllowPublicFirewallProfile);
            await manager.EnsureInboundRuleAsync(plan, cancellationToken);
        }

        // The web rule's fixed name lacks the profile-id segment, so RemoveProfileRulesAsync never
        // removes it; each apply only re-ensures it.
        await manager.EnsureInboundRuleAsync(GetLocalWebRulePlan(paths), cancellationToken);
    }

    internal static FirewallRulePlan GetLocalWebRulePlan(PeldedexPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        string executable = paths.ResolveRootRelative("App/Web/Peldedex.Web.exe");
        EnsureNoReparsePointTraversal(paths.RootDirectory, executable);
        // The selected port is used as both ends of the range, so the rule opens exactly one TCP
        // port.
        int port = Core.Networking.LocalWebPortSelection.ReadOrDefault(paths);
        return new FirewallRulePlan(
            "Peldedex:web-control-tcp",
            executable,
            "TCP",
            port,
            port,
            false);
    }

    public static string GetRuleName(Guid profileId, string requirementId)
    {
        // For requirement id "game", the name is "Peldedex:" + the 32-hex profile id + ":game".
        return $"Peldedex:{profileId:N}:{requirementId}";
    }

    private static IReadOnlyList<string> GetOwnedRuleNames(
        ServerProfile profile,
        GameAdapters.ResolvedGameAdapterRuntimeProfile resolved)
    {
        return TrustedFirewallRulePlanner.GetOwnedRuleIds(resolved)
            .OrderBy(static requirementId => requirementId, StringComparer.Ordinal)
            .Select(requirementId => GetRuleName(profile.Id, requirementId))
            .ToArray();
    }

    /// <summary>Upper bound on how long one helper operation may live before it closes
    /// itself.</summary>
    internal static readonly TimeSpan MaximumHelperLifetime =
        Core.WindowsIntegration.ElevatedHelperTiming.FirewallOperation;

    public static string GetTemporaryEndpointRuleName(Guid profileId, NetworkProtocol protocol, int port, Guid leaseId)
    {
        // Guid.Empty ids and ports outside 1–65535 are rejected, so every generated name can be
        // parsed back by TryParseTemporaryEndpointRuleName.
        if (profileId == Guid.Empty || leaseId == Guid.Empty || port is < 1 or > 65535)
        {
            throw new ArgumentException("A temporary firewall rule identity is invalid.");
        }

        // For example, port 27015 gives "Peldedex:external-test:<32 hex>:<protocol>:27015:<32
        // hex>".
        return $"Peldedex:external-test:{profileId:N}:{protocol.ToString().ToLowerInvariant()}:{port}:{leaseId:N}";
    }

    internal static bool TryParseTemporaryEndpointRuleName(
        string name,
        out Guid profileId,
        out NetworkProtocol protocol,
        out int port,
        out Guid leaseId)
    {
        // The out values are set up front because the && chain can stop early, and each out must
        // be assigned before returning.
        profileId = Guid.Empty;
        protocol = default;
        port = 0;
        leaseId = Guid.Empty;
        // Exactly six colon-separated parts are required, so any extra colon in the name makes
        // parsing fail.
        string[] parts = name.Split(':');
        return parts.Length == 6 &&
               parts[0] == "Peldedex" &&
               parts[1] == "external-test" &&
               Guid.TryParseExact(parts[2], "N", out profileId) && profileId != Guid.Empty &&
               Enum.TryParse(parts[3], ignoreCase: true, out protocol) &&
               parts[3] == protocol.ToString().ToLowerInvariant() &&
               int.TryParse(parts[4], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out port) &&
               port is >= 1 and <= 65535 &&
               Guid.TryParseExact(parts[5], "N", out leaseId) && leaseId != Guid.Empty;
    }

    internal static void EnsureNoReparsePointTraversal(string rootDirectory, string targetPath)
    {
        // Passing a null reader leaves attribute lookup to PathSafety's own handling.
        EnsureNoReparsePointTraversalCore(rootDirectory, targetPath, attributeReader: null);
    }

    internal static void EnsureNoReparsePointTraversal(
        string rootDirectory,
        string targetPath,
        Func<string, FileAttributes?>? attributeReader)
    {
        // This overload requires an explicit reader, so a caller that means to inject one cannot
        // fall back to the default by passing null.
        ArgumentNullException.ThrowIfNull(attributeReader);
        EnsureNoReparsePointTraversalCore(rootDirectory, targetPath, attributeReader);
    }

    private static void EnsureNoReparsePointTraversalCore(
        string rootDirectory,
        string targetPath,
        Func<string, FileAttributes?>? attributeReader)
    {
        // SkipMissing lets the walk pass over path segments that do not exist yet. Any result
        // other than the two handled below returns without error.
        switch (Core.IO.PathSafety.CheckUnderRoot(rootDirectory, targetPath, Core.IO.ReparseWalk.SkipMissing, attributeReader))
        {
            case Core.IO.PathCheck.OutsideRoot:
                throw new InvalidDataException("The firewall executable must remain inside the portable Peldedex root.");
            case Core.IO.PathCheck.ReparsePoint:
                throw new InvalidDataException("Peldedex refused a firewall executable path that traverses a reparse point.");
        }
    }
}
