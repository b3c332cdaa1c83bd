/*
 * Produces a local connection report for one server profile: whether the managed process is
 * verified as running, whether the expected UDP ports have listeners, and whether exact inbound
 * firewall rules exist. TestAsync loads the profile and branches on its schema version. Version 2
 * profiles go through TestSignedAdapterAsync, which takes ports and firewall rules from the
 * resolved adapter package and also requires Steam query readiness from
 * QuerySignedProtocolReadinessAsync. Other profiles are read as Core Keeper profiles with a fixed
 * game port pair, and BuildSummary writes their text summary. Every result carries the same router
 * caveat, because only this host is examined.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;

namespace Peldedex.Service;

internal sealed class CoreKeeperConnectionDiagnostics
{
    /// <summary>
    /// Attached unchanged to every result, because the checks below inspect only this host's
    /// listeners, firewall rules and process state.
    /// </summary>
    private const string RouterLimitation = "This local test cannot verify DD-WRT/router forwarding, NAT, an external public address, or Internet reachability. Test from a different network after the local checks pass.";
    private readonly PeldedexPaths _paths;
    private readonly ServerProfileStore _profileStore;
    private readonly CoreKeeperSupervisor _supervisor;
    private readonly ILocalConnectionProbe _connectionProbe;
    /// <summary>
    /// These three dependencies are optional. The schema 2 path throws when the resolver is
    /// missing, and throws when the player query is missing and identity is verified. A missing
    /// info query only makes info probes fail.
    /// </summary>
    private readonly GameAdapterRuntimeProfileResolver? _runtimeProfileResolver;
    private readonly ISteamA2sPlayerQuery? _steamA2sPlayerQuery;
    private readonly ISteamA2sInfoQuery? _steamA2sInfoQuery;

    public CoreKeeperConnectionDiagnostics(
        PeldedexPaths paths,
        ServerProfileStore profileStore,
        CoreKeeperSupervisor supervisor,
        ILocalConnectionProbe connectionProbe,
        GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null,
        ISteamA2sPlayerQuery? steamA2sPlayerQuery = null,
        ISteamA2sInfoQuery? steamA2sInfoQuery = null)
    {
        _paths = paths;
        _profileStore = profileStore;
        _supervisor = supervisor;
        _connectionProbe = connectionProbe;
        _runtimeProfileResolver = runtimeProfileResolver;
        _steamA2sPlayerQuery = steamA2sPlayerQuery;
        _steamA2sInfoQuery = steamA2sInfoQuery;
    }

    public async Task<ConnectionTestResult> TestAsync(
        Guid profileId,
        CancellationToken cancellationToken)
    {
        var profile = await _profileStore.GetAsync(profileId, cancellationToken) ?? throw new KeyNotFoundException("The requested server profile was not found.");
        // Both branches query listeners and firewall rules through this derived probe rather than
        // through _connectionProbe directly.
        var probe = _connectionProbe.ForPresentation();
        // Schema version 2 profiles describe their ports and rules through a signed adapter
        // package, so they take a separate path. Any other version is passed to
        // TrustedCoreKeeperProfile.ValidateAndRead before the status is read.
        if (profile.SchemaVersion == 2)
        {
            return await TestSignedAdapterAsync(profile, probe, cancellationToken).ConfigureAwait(false);
        }
        TrustedCoreKeeperProfile.ValidateAndRead(profile);
        var status = await _supervisor.GetStatusAsync(profileId, cancellationToken);
        // Checked again after the status call, so a cancelled test stops before probing ports and
        // firewall rules.
        cancellationToken.ThrowIfCancellationRequested();

        var gamePort = profile.Network.GetRequiredPort("game");
        // Process identity counts as verified only when the supervisor reports Running together
        // with a process id, a start time and a non-blank executable path. Any missing field fails
        // the check.
        var localChecksPassed = status.State == ServerState.Running
            && status.ProcessId is not null
            && status.ProcessStartedAtUtc is not null
            && !string.IsNullOrWhiteSpace(status.ExecutablePath);

        // Listener observation is safe for any local process. It does not prove
        // that a listener is owned by validated Core Keeper; the section above
        // establishes that claim only for a currently verified managed process.
        var activePorts = probe.GetActiveUdpPorts();
        // The check covers the configured game port and the next port up. For example, game port
        // 27015 yields 27015 and 27016.
        var ports = new[]
        {
            new UdpPortTestResult(gamePort, activePorts.Contains(gamePort)),
            new UdpPortTestResult(gamePort + 1, activePorts.Contains(gamePort + 1))
        };

        // Single throws unless exactly one firewall requirement is declared. The following check
        // rejects any declaration that is not UDP over exactly the game port pair, so the rule
        // plan built below matches the ports tested.
        var firewall = profile.Package.FirewallRequirements.Single();
        var firewallRange = firewall.ResolvePortRange(profile.Network);
        if (firewall.Protocol != NetworkProtocol.Udp || firewallRange.StartPort != gamePort || firewallRange.EndPort != gamePort + 1)
        {
            throw new InvalidDataException("The trusted Core Keeper firewall declaration is not the expected UDP port pair.");
        }
        var executablePath = _paths.ResolveRootRelative(firewall.ExecutableRelativePath);
        // The rule name comes from the profile id and the requirement id, and the rule is scoped
        // to the executable resolved under the root, so HasExactInboundAllowRule looks for that
        // exact rule.
        var plan = new FirewallRulePlan(FirewallCommand.GetRuleName(profile.Id, firewall.Id), executablePath, "UDP", gamePort, gamePort + 1, profile.AllowPublicFirewallProfile);
        var firewallPresent = probe.HasExactInboundAllowRule(plan);
        var localDiscoveryPlan = FirewallCommand.GetLocalWebRulePlan(_paths);
        // The local discovery rule is reported separately and does not feed into passed.
        var localDiscoveryFirewallPresent = probe.HasExactInboundAllowRule(localDiscoveryPlan);
        var allListening = ports.All(port => port.IsListening);
        // An overall pass needs process identity, both listeners and the game firewall rule
        // together.
        var passed = localChecksPassed && allListening && firewallPresent;
        var summary = BuildSummary(localChecksPassed, allListening, firewallPresent);

        return new ConnectionTestResult(
            profile.Id,
            localChecksPassed,
            gamePort,
            ports,
            firewallPresent,
            localDiscoveryFirewallPresent,
            passed,
            summary,
            RouterLimitation);
    }

    private async Task<ConnectionTestResult> TestSignedAdapterAsync(ServerProfile profile, ILocalConnectionProbe connectionProbe, CancellationToken token)
    {
        // The resolver is optional in the constructor but required here.
        if (_runtimeProfileResolver is null)
        {
            throw new InvalidDataException("Signed adapter connection diagnostics require the verified runtime resolver.");
        }
        var resolved = await _runtimeProfileResolver.ResolveAsync(profile, token).ConfigureAwait(false);
        if (!resolved.CompiledPackageV2.Capabilities.SupportsConnectionTest)
        {
            throw new NotSupportedException("This installed adapter does not declare local connection diagnostics.");
        }
        var rules = TrustedFirewallRulePlanner.GetActiveRules(resolved, _paths);
        // Only UDP rules with fixed ports can be probed. If the active rules have none, the test
        // refuses instead of reporting a pass or a fail.
        var fixedUdp = rules
            .Where(rule => rule.Protocol == NetworkProtocol.Udp && rule.HasFixedPorts)
            .ToArray();
        if (fixedUdp.Length == 0)
        {
            throw new NotSupportedException("This connection mode has no declared fixed UDP endpoint. Fixed-UDP LAN diagnostics are not applicable; use this game's supported connection method instead.");
        }
        var active = connectionProbe.GetActiveUdpPorts();
        // Expands each inclusive range into single ports, merges overlaps across rules and sorts
        // them. For example, rules covering 2000-2002 and 2002 give the ports 2000, 2001 and 2002.
        var ports = fixedUdp
            .SelectMany(rule => Enumerable.Range(rule.StartPort!.Value, rule.EndPort!.Value - rule.StartPort.Value + 1))
            .Distinct()
            .Order()
            .Select(port => new UdpPortTestResult(port, active.Contains(port)))
            .ToArray();
        // Every active rule, including non-UDP ones, must have its exact inbound rule. With no
        // rules at all this is false.
        var firewall = rules.Count > 0 && rules.All(rule => connectionProbe.HasExactInboundAllowRule(rule.ToFirewallPlan(profile.Id, _paths, profile.AllowPublicFirewallProfile)));
        var status = await _supervisor.GetStatusAsync(profile.Id, token).ConfigureAwait(false);
        var identity = status.State == ServerState.Running && status.ProcessId is not null && status.ProcessStartedAtUtc is not null && !string.IsNullOrWhiteSpace(status.ExecutablePath);
        // Because && short-circuits, an unverified process skips the query entirely, and a missing
        // player query provider throws only when identity is verified.
        var protocol = identity && await QuerySignedProtocolReadinessAsync(
            resolved,
            _steamA2sPlayerQuery ?? throw new InvalidOperationException("The local Steam query provider is unavailable."),
            token,
            _steamA2sInfoQuery).ConfigureAwait(false);
        var listeners = ports.Length > 0 && ports.All(port => port.IsListening);
        var passed = identity && listeners && firewall && protocol;
        var summary = $"{profile.DisplayName}: managed process {(identity ? "verified" : "not verified")}; " +
            $"declared UDP listeners {(listeners ? "present" : "not all present")}; exact firewall rules {(firewall ? "present" : "missing")}; " +
            (protocol ? "declared Steam query readiness confirmed." : "live local protocol readiness is not confirmed. Listener presence alone does not prove game readiness or process ownership.");
        // The reported game port is the lowest tested port, or 0 when there are none. The local
        // discovery rule is checked the same way as in the Core Keeper path and does not affect
        // passed.
        return new ConnectionTestResult(profile.Id, identity, ports.FirstOrDefault()?.Port ?? 0, ports, firewall, connectionProbe.HasExactInboundAllowRule(FirewallCommand.GetLocalWebRulePlan(_paths)), passed, summary, RouterLimitation);
    }

    /// <summary>
    /// Keeps only ready probes that read managed process state and name a port. It computes each
    /// probe's port as that named port plus the probe's offset, and drops ports outside every
    /// inbound UDP range. Each remaining endpoint is queried under one shared 1.5 second budget. A
    /// timeout or a listed I/O, socket, data or operation error counts as a failure for that
    /// endpoint, while a cancellation by the caller propagates.
    /// </summary>
    internal static async Task<bool> QuerySignedProtocolReadinessAsync(
        ResolvedGameAdapterRuntimeProfile resolved,
        ISteamA2sPlayerQuery query,
        CancellationToken token,
        ISteamA2sInfoQuery? infoQuery = null)
    {
        token.ThrowIfCancellationRequested();
        var package = resolved.CompiledPackageV2 ?? throw new InvalidDataException("Signed connection diagnostics require a compiled adapter.");
        var profile = resolved.Profile;
        var activeRanges = profile.Package.FirewallRequirements
            .Where(rule => rule.Protocol == NetworkProtocol.Udp && rule.Direction == FirewallDirection.Inbound)
            .Select(rule => rule.ResolvePortRange(profile.Network))
            .ToArray();
        if (activeRanges.Length == 0)
        {
            throw new NotSupportedException("This connection mode has no declared fixed UDP endpoint; fixed-UDP LAN diagnostics are not applicable.");
        }
        var endpoints = package.Manifest.Readiness.ReadyProbeIds
            .Select(id => package.ProbesById[id])
            .Where(probe => probe.SourceKind == GameAdapterProbeSourceKind.ManagedProcessState && probe.PortId is not null)
            .Select(probe => (Port: checked(profile.Network.GetRequiredPort(probe.PortId!) + probe.PortOffset), Info: probe.MatchKind == GameAdapterProbeMatchKind.SteamA2sInfo))
            .Where(endpoint => activeRanges.Any(range => endpoint.Port >= range.StartPort && endpoint.Port <= range.EndPort))
            .Distinct()
            .ToArray();
        if (endpoints.Length == 0)
        {
            throw new NotSupportedException("This installed adapter declares no safe local Steam query inside its active UDP endpoints. Log readiness alone cannot establish LAN readiness.");
        }
        // The linked source cancels when the caller cancels or after 1500 ms, whichever comes
        // first. The limit covers all endpoints together, not each one.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromMilliseconds(1500));
        var results = new List<bool>(endpoints.Length);
        foreach (var endpoint in endpoints)
        {
            token.ThrowIfCancellationRequested();
            // Once the shared deadline has passed, the remaining endpoints are recorded as failed
            // without sending a query.
            if (deadline.IsCancellationRequested)
            {
                results.Add(false);
                continue;
            }
            try
            {
                if (endpoint.Info)
                {
                    // Without an info query provider, an info endpoint yields null and so fails.
                    var info = infoQuery is null
                        ? null
                        : await infoQuery.QueryLocalAsync(
                            endpoint.Port,
                            deadline.Token).WaitAsync(deadline.Token).ConfigureAwait(false);
                    // A response counts only when its reported count is between 0 and 255
                    // inclusive.
                    results.Add(info is { ReportedCount: >= 0 and <= 255 });
                    continue;
                }
                var players = await query.QueryLocalAsync(endpoint.Port, deadline.Token).WaitAsync(deadline.Token).ConfigureAwait(false);
                results.Add(players is { ReportedCount: >= 0 and <= 255 });
            }
            catch (OperationCanceledException) when (!token.IsCancellationRequested)
            {
                // A cancellation that did not come from the caller's token is the deadline firing,
                // so the endpoint is recorded as failed.
                results.Add(false);
            }
            catch (Exception ex) when (ex is IOException or SocketException or InvalidDataException or InvalidOperationException)
            {
                results.Add(false);
            }
        }
        // Checked again so that a caller cancellation arriving during the last query is raised
        // instead of returning a result.
        token.ThrowIfCancellationRequested();
        // Under Any, one successful endpoint is enough; otherwise every endpoint must succeed. For
        // example, the results true and false pass under Any and fail under All.
        return package.Manifest.Readiness.ReadyProbeMatch == GameAdapterReadyProbeMatch.Any
            ? results.Any(value => value)
            : results.All(value => value);
    }

    /// <summary>
    /// Picks the first failing check in the fixed order identity, listeners, firewall, so only one
    /// problem is reported even when several checks fail.
    /// </summary>
    internal static string BuildSummary(
        bool processIdentityValid,
        bool allPortsListening,
        bool firewallRulePresent)
    {
        if (!processIdentityValid)
        {
            return "Core Keeper is stopped or its managed process identity is not valid. Start the server before testing local connection readiness.";
        }

        if (!allPortsListening)
        {
            return "The managed Core Keeper process identity is valid, but this Windows host is not yet reporting listeners on both configured UDP ports.";
        }

        if (!firewallRulePresent)
        {
            return "Core Keeper is listening locally, but its exact executable-scoped Windows Firewall rule is not present.";
        }

        return "The managed Core Keeper process identity is valid, this Windows host reports listeners on both configured UDP ports, and the exact Windows Firewall rule is present. This does not prove which process owns each listener.";
    }
}
