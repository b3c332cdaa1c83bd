/*
 * Applies or removes the persistent Windows Firewall rules owned by one server profile, and builds
 * and checks the names and paths those rules use. ExecuteAuthorizedAsync looks up the profile,
 * then resolves a schema-2 profile through the adapter runtime resolver or validates it directly.
 * It then either replaces all owned rules with the planned active ones plus the fixed web-control
 * rule, or removes the owned rules. Temporary endpoint rule names can be built and parsed back.
 * Each executable path given a rule here is first checked to stay under the Peldedex root without
 * passing through a reparse point.
 */
using Microsoft.Extensions.Logging;
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.WindowsIntegration;

namespace Peldedex.Service;

internal sealed class FirewallCommand
{
    private readonly PeldedexPaths _paths;
    private readonly ServerProfileStore _profileStore;
    private readonly IWindowsFirewallManager _firewallManager;
    private readonly ILogger<FirewallCommand> _logger;
    /// <summary>
    /// Optional; schema-2 profiles cannot be authorized without it.
    /// </summary>
    private readonly GameAdapterRuntimeProfileResolver? _runtimeProfileResolver;
    private readonly GamePackageInstallationStatusStore _installationStore;

    public FirewallCommand(
        PeldedexPaths paths,
        ServerProfileStore profileStore,
        IWindowsFirewallManager firewallManager,
        ILogger<FirewallCommand> logger,
        GamePackageInstallationStatusStore? installationStore = null,
        GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null)
    {
        _paths = paths;
        _profileStore = profileStore;
        _firewallManager = firewallManager;
        _logger = logger;
        _runtimeProfileResolver = runtimeProfileResolver;
        // Falls back to a store built from the same paths when none is injected.
        _installationStore = installationStore
            ?? new GamePackageInstallationStatusStore(_paths);
    }

    /// <summary>
    /// Returns 0 on success, and every failure is an exception that the broker maps to caller text.
    /// profileId is nullable here, but a missing value is rejected.
    /// </summary>
    internal async Task<int> ExecuteAuthorizedAsync(
        FirewallMode mode,
        Guid? profileId,
        CancellationToken cancellationToken)
    {
        // The list is loaded before the ID check, so a store failure surfaces even for a call
        // without an ID.
        var profiles = await _profileStore.ListAsync(cancellationToken);
        if (!profileId.HasValue)
            throw new ArgumentException("A profile ID is required for one game's firewall rules.", nameof(profileId));
        // SingleOrDefault throws InvalidOperationException if two profiles share the ID, and the
        // broker passes that message through unchanged.
        var selected = profiles.SingleOrDefault(profile => profile.Id == profileId.Value)
            ?? throw new KeyNotFoundException("The requested server profile was not found.");
        // Schema 2 needs the signed runtime resolver. Other schema versions go straight to
        // TrustedServerProfile.Validate, as does a schema-2 profile for which the resolver returns
        // null.
        var resolved = selected.SchemaVersion == 2
            ? await (_runtimeProfileResolver
                ?? throw new InvalidOperationException(
                    "Schema-v2 firewall authorization requires the signed adapter runtime resolver."))
                .ResolveAsync(selected, cancellationToken).ConfigureAwait(false)
            : null;
        if (resolved is null) TrustedServerProfile.Validate(selected);

        switch (mode)
        {
            case FirewallMode.ApplyGame:
                // Installation readiness is checked only for apply; removal does not require it.
                await FirewallPackageReadiness.EnsureInstalledForApplyAsync(
                        _installationStore,
                        _paths,
                        selected,
                        _runtimeProfileResolver,
                        cancellationToken)
                    .ConfigureAwait(false);
                await ApplyProfileRulesAsync(selected, resolved, cancellationToken);
                break;
            case FirewallMode.RemoveGame:
                await RemoveProfileRulesAsync(selected, resolved, cancellationToken);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(mode));
        }

        return 0;
    }

    /// <summary>
    /// Removes every rule name the profile owns, in ordinal order. The shared web-control rule has
    /// no profile GUID in its name, so it is never among them and stays in place.
    /// </summary>
    private async Task RemoveProfileRulesAsync(
        ServerProfile profile,
        ResolvedGameAdapterRuntimeProfile? resolved,
        CancellationToken cancellationToken)
    {
        foreach (var ruleName in GetOwnedRuleNames(profile, resolved))
        {
            await _firewallManager.RemoveRuleAsync(ruleName, cancellationToken);
            _logger.LogInformation("Removed Windows Firewall rule {RuleName}", ruleName);
        }
    }

    private async Task ApplyProfileRulesAsync(
        ServerProfile profile,
        ResolvedGameAdapterRuntimeProfile? resolved,
        CancellationToken cancellationToken)
    {
        // Owned rules are removed first, so rules dropped from the active plan do not survive a
        // re-apply.
        await RemoveProfileRulesAsync(profile, resolved, cancellationToken);

        var plans = resolved is null
            ? TrustedFirewallRulePlanner.GetActiveRules(profile, _paths)
            : TrustedFirewallRulePlanner.GetActiveRules(resolved, _paths);
        foreach (var plannedRule in plans)
        {
            // Each planned path is root-relative and is checked for escape or reparse points
            // before its rule is made. A failure throws InvalidDataException after earlier rules
            // in the loop were already added.
            var absolutePath = _paths.ResolveRootRelative(plannedRule.ExecutableRelativePath);
            EnsureNoReparsePointTraversal(_paths.RootDirectory, absolutePath);
            await _firewallManager.EnsureInboundRuleAsync(
                plannedRule.ToFirewallPlan(
                    profile.Id,
                    _paths,
                    profile.AllowPublicFirewallProfile),
                cancellationToken);
        }
        // The web-control rule is ensured after every apply, whichever game was applied.
        await _firewallManager.EnsureInboundRuleAsync(
            GetLocalWebRulePlan(_paths),
            cancellationToken);
    }

    /// <summary>
    /// Builds the plan for the fixed web-control rule: App/Web/Peldedex.Web.exe under the root,
    /// TCP, 8080 passed as both port arguments, and a final flag of false.
    /// </summary>
    internal static FirewallRulePlan GetLocalWebRulePlan(PeldedexPaths paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        var executablePath = paths.ResolveRootRelative("App/Web/Peldedex.Web.exe");
        EnsureNoReparsePointTraversal(paths.RootDirectory, executablePath);
        return new FirewallRulePlan(
            "Peldedex:web-control-tcp",
            executablePath,
            "TCP",
            8080,
            8080,
            false);
    }

    /// <summary>
    /// The GUID is formatted as 32 lowercase hex digits without hyphens, so requirement game-udp
    /// yields Peldedex, a colon, those digits, a colon and game-udp.
    /// </summary>
    public static string GetRuleName(Guid profileId, string requirementId) =>
        $"Peldedex:{profileId:N}:{requirementId}";

    internal static IReadOnlyList<string> GetOwnedRuleNames(ServerProfile profile) =>
        GetOwnedRuleNames(profile, null);

    /// <summary>
    /// Ordinal sorting makes the order independent of culture and of the order the planner returns.
    /// </summary>
    private static IReadOnlyList<string> GetOwnedRuleNames(
        ServerProfile profile,
        ResolvedGameAdapterRuntimeProfile? resolved) =>
        (resolved is null
            ? TrustedFirewallRulePlanner.GetOwnedRuleIds(profile)
            : TrustedFirewallRulePlanner.GetOwnedRuleIds(resolved))
        .Order(StringComparer.Ordinal)
        .Select(requirementId => GetRuleName(profile.Id, requirementId))
        .ToArray();

    /// <summary>
    /// Throws for an empty profile or lease GUID, or for a port outside 1 to 65535. For port 27015
    /// the name has six colon-separated parts: Peldedex, external-test, the profile GUID in N form,
    /// the lower-cased protocol name, 27015 and the lease GUID in N form.
    /// </summary>
    public static string GetTemporaryEndpointRuleName(
        Guid profileId,
        NetworkProtocol protocol,
        int port,
        Guid leaseId)
    {
        if (profileId == Guid.Empty || leaseId == Guid.Empty || port is < 1 or > 65535)
            throw new ArgumentException("A temporary firewall rule identity is invalid.");
        return $"Peldedex:external-test:{profileId:N}:{protocol.ToString().ToLowerInvariant()}:{port}:{leaseId:N}";
    }

    /// <summary>
    /// Accepts only the six-part shape GetTemporaryEndpointRuleName produces, with the same GUID
    /// and port limits. The protocol segment must equal the lower-cased enum name, so an upper-case
    /// spelling fails even though Enum.TryParse ignores case. NumberStyles.None rejects signs and
    /// whitespace such as +80. Out values mean something only when it returns true, because earlier
    /// segments may already be parsed when a later check fails.
    /// </summary>
    internal static bool TryParseTemporaryEndpointRuleName(
        string name,
        out Guid profileId,
        out NetworkProtocol protocol,
        out int port,
        out Guid leaseId)
    {
        profileId = Guid.Empty;
        protocol = default;
        port = 0;
        leaseId = Guid.Empty;
        var segments = name.Split(':');
        return segments.Length == 6
            && segments[0] == "Peldedex"
            && segments[1] == "external-test"
            && Guid.TryParseExact(segments[2], "N", out profileId)
            && profileId != Guid.Empty
            && Enum.TryParse(segments[3], true, out protocol)
            && segments[3] == protocol.ToString().ToLowerInvariant()
            && int.TryParse(segments[4], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out port)
            && port is >= 1 and <= 65535
            && Guid.TryParseExact(segments[5], "N", out leaseId)
            && leaseId != Guid.Empty;
    }

    /// <summary>
    /// Reads attributes from the file system, treating a missing path as having none.
    /// </summary>
    internal static void EnsureNoReparsePointTraversal(string rootDirectory, string targetPath)
    {
        EnsureNoReparsePointTraversal(
            rootDirectory,
            targetPath,
            TryGetAttributes);
    }

    /// <summary>
    /// Throws InvalidDataException if targetPath resolves outside rootDirectory, or if the root or
    /// any component from root down to the target is a reparse point. Example: root C:\P with
    /// target C:\P\App\Web\x.exe gives App\Web\x.exe, and C:\P, C:\P\App, C:\P\App\Web and
    /// C:\P\App\Web\x.exe are each checked.
    /// </summary>
    internal static void EnsureNoReparsePointTraversal(
        string rootDirectory,
        string targetPath,
        Func<string, FileAttributes?> attributeReader)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        ArgumentNullException.ThrowIfNull(attributeReader);

        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDirectory));
        var target = Path.GetFullPath(targetPath);
        var relativePath = Path.GetRelativePath(root, target);
        // A fully qualified result means another drive or volume, and a leading .. segment means
        // the target climbs above the root. A name that merely starts with two dots, such as
        // ..data, is not treated as escaping.
        if (Path.IsPathFullyQualified(relativePath)
            || relativePath.Equals("..", StringComparison.Ordinal)
            || relativePath.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal)
            || relativePath.StartsWith($"..{Path.AltDirectorySeparatorChar}", StringComparison.Ordinal))
            throw new InvalidDataException(
                "The firewall executable must remain inside the portable Peldedex root.");

        RejectReparsePoint(root, attributeReader);
        // When the target is the root itself, only the root is checked.
        if (relativePath == ".") return;
        var current = root;
        foreach (var segment in relativePath.Split(
                     [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
                     StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            RejectReparsePoint(current, attributeReader);
        }
    }

    /// <summary>
    /// Only not-found errors become null; access or I/O errors propagate and stop the check.
    /// </summary>
    private static FileAttributes? TryGetAttributes(string path)
    {
        try { return File.GetAttributes(path); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    private static void RejectReparsePoint(
        string path,
        Func<string, FileAttributes?> attributeReader)
    {
        var attributes = attributeReader(path);
        // A null result, meaning the component does not exist, is accepted.
        if (attributes is { } value &&
            (value & FileAttributes.ReparsePoint) != 0)
            throw new InvalidDataException(
                "Peldedex refused a firewall executable path that traverses a reparse point.");
    }

    /// <summary>
    /// Lifetime the broker gives its watchdog for one persistent firewall request.
    /// </summary>
    internal static readonly TimeSpan MaximumHelperLifetime =
        ElevatedHelperTiming.FirewallOperation;
}
