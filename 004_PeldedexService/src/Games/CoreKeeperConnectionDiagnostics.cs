/*
 * Runs a local connection check for one server profile: it loads the profile, resolves its
 * verified adapter runtime and combines four checks into one result. Fixed UDP ports come from the
 * active firewall rules and are compared with the host's active UDP listeners. Every active rule
 * must also have an exact inbound allow rule. The supervisor must report a running process with a
 * recorded id, start time and executable path, and only then are the adapter's Steam A2S readiness
 * probes queried. The result is complete only when all four pass, and every result carries the
 * router limitation note.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Service.Firewall;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Supervisor;

namespace Peldedex.Service.Games;

internal sealed class CoreKeeperConnectionDiagnostics
{
    /// <summary>
    /// Returned unchanged in every result, because all checks here run on the local host only.
    /// </summary>
    private const string RouterLimitation =
        "This local test cannot verify router port forwarding, NAT, an external public address, or Internet reachability. Test from a different network after the local checks pass.";

    private readonly PeldedexPaths _paths;
    private readonly ServerProfileStore _profileStore;
    private readonly GameServerSupervisor _supervisor;
    private readonly ILocalConnectionProbe _connectionProbe;
    /// <summary>
    /// Optional at construction, but TestSignedAdapterAsync throws InvalidDataException when this
    /// is null, so a test cannot run without it.
    /// </summary>
    private readonly GameAdapterRuntimeProfileResolver? _runtimeProfileResolver;
    /// <summary>
    /// Needed only once process identity is verified; a null player query then throws
    /// InvalidOperationException. The info query may stay null, and info probes then count as
    /// failed.
    /// </summary>
    private readonly ISteamA2sPlayerQuery? _steamA2sPlayerQuery;
    private readonly ISteamA2sInfoQuery? _steamA2sInfoQuery;

    public CoreKeeperConnectionDiagnostics(
        PeldedexPaths paths,
        ServerProfileStore profileStore,
        GameServerSupervisor supervisor,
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
        // A missing profile surfaces as KeyNotFoundException before any probing starts.
        var profile =
            await _profileStore.GetAsync(profileId, cancellationToken)
            ?? throw new KeyNotFoundException("The requested server profile was not found.");
        // The probe returned here, not the injected one, is used for every later listener and
        // firewall check in this test.
        var connectionProbe = _connectionProbe.ForPresentation();
        return await TestSignedAdapterAsync(profile, connectionProbe, cancellationToken)
            .ConfigureAwait(false);
    }

    private async Task<ConnectionTestResult> TestSignedAdapterAsync(
        ServerProfile profile,
        ILocalConnectionProbe connectionProbe,
        CancellationToken token)
    {
        var runtimeResolver =
            _runtimeProfileResolver
            ?? throw new InvalidDataException(
                "Signed adapter connection diagnostics require the verified runtime resolver.");
        var resolved = await runtimeResolver
            .ResolveAsync(profile, token)
            .ConfigureAwait(false);
        // Adapters must opt in through their compiled capabilities; otherwise no check runs.
        if (!resolved.CompiledPackageV2.Capabilities.SupportsConnectionTest)
            throw new NotSupportedException(
                "This installed adapter does not declare local connection diagnostics.");
        var rules = TrustedFirewallRulePlanner.GetActiveRules(resolved, _paths);
        // Only UDP rules with fixed ports feed the listener list; rules without fixed ports still
        // count toward the firewall check below.
        var fixedUdpRules = rules
            .Where(rule =>
                rule.Protocol == NetworkProtocol.Udp
                && rule.HasFixedPorts)
            .ToArray();
        if (fixedUdpRules.Length == 0)
            throw new NotSupportedException(
                "This connection mode has no declared fixed UDP endpoint. Fixed-UDP LAN diagnostics are not applicable; use this game's supported connection method instead.");
        var activeUdpPorts = connectionProbe.GetActiveUdpPorts();
        // Each rule expands to its inclusive range, e.g. StartPort 27015 and EndPort 27016 give
        // Range(27015, 2), which is 27015 and 27016; overlapping rules are deduplicated and
        // sorted, so FirstOrDefault below picks the lowest port.
        var ports = fixedUdpRules
            .SelectMany(rule =>
                Enumerable.Range(
                    rule.StartPort!.Value,
                    rule.EndPort!.Value - rule.StartPort.Value + 1))
            .Distinct()
            .Order()
            .Select(port =>
                new UdpPortTestResult(
                    port,
                    activeUdpPorts.Contains(port)))
            .ToArray();
        // Every active rule, of any protocol, must match exactly; with no rules at all the flag is
        // false rather than passing on an empty set.
        var firewall =
            rules.Count > 0
            && rules.All(rule =>
                connectionProbe.HasExactInboundAllowRule(
                    rule.ToFirewallPlan(
                        profile.Id,
                        _paths,
                        profile.AllowPublicFirewallProfile)));
        var status = await _supervisor.GetStatusForPresentationAsync(profile.Id, token).ConfigureAwait(false);
        // Identity needs the Running state plus a recorded process id, start time and non-blank
        // executable path; any missing field fails it.
        var identity =
            status.State == ServerState.Running
            && status.ProcessId is not null
            && status.ProcessStartedAtUtc is not null
            && !string.IsNullOrWhiteSpace(status.ExecutablePath);
        // Short-circuiting keeps the Steam query, and the null check on the player query, from
        // running unless identity passed.
        var readiness =
            identity
            && await QuerySignedProtocolReadinessAsync(
                    resolved,
                    _steamA2sPlayerQuery ?? throw new InvalidOperationException("The local Steam query provider is unavailable."),
                    token,
                    _steamA2sInfoQuery)
                .ConfigureAwait(false);
        // ports is nonempty here because the fixed-rule check above throws otherwise, so this is
        // true only when each expanded port is in the active UDP set.
        var listening = ports.Length > 0
                        && ports.All(port => port.IsListening);
        var complete = identity
                       && listening
                       && firewall
                       && readiness;
        var summary =
            $"{profile.DisplayName}: managed process {(identity ? "verified" : "not verified")}; "
            + $"declared UDP listeners {(listening ? "present" : "not all present")}; "
            + $"exact firewall rules {(firewall ? "present" : "missing")}; "
            + (readiness ? "declared Steam query readiness confirmed." : "live local protocol readiness is not confirmed. Listener presence alone does not prove game readiness or process ownership.");
        // The second argument is the lowest tested port, or 0 for an empty list; the local web
        // rule is checked separately and does not affect complete.
        return new ConnectionTestResult(
            profile.Id,
            identity,
            ports.FirstOrDefault()?.Port ?? 0,
            ports,
            firewall,
            connectionProbe.HasExactInboundAllowRule(
                FirewallCommand.GetLocalWebRulePlan(_paths)),
            complete,
            summary,
            RouterLimitation);
    }

    /// <summary>
    /// Queries the adapter's declared ready probes over Steam A2S on the local host within one
    /// shared 1.5 second budget and combines the outcomes under the manifest's Any or All rule.
    /// </summary>
    internal static async Task<bool> QuerySignedProtocolReadinessAsync(
        ResolvedGameAdapterRuntimeProfile resolved,
        ISteamA2sPlayerQuery query,
        CancellationToken token,
        ISteamA2sInfoQuery? infoQuery = null)
    {
        token.ThrowIfCancellationRequested();
        var package = resolved.CompiledPackageV2
            ?? throw new InvalidDataException(
                "Signed connection diagnostics require a compiled adapter.");
        var profile = resolved.Profile;
        // Ranges come from the package's inbound UDP requirements resolved against the profile's
        // network settings, so each probe port is tested against the ports the adapter declared.
        var activeRanges = profile.Package.FirewallRequirements
            .Where(rule =>
                rule.Protocol == NetworkProtocol.Udp
                && rule.Direction == FirewallDirection.Inbound)
            .Select(rule => rule.ResolvePortRange(profile.Network))
            .ToArray();
        if (activeRanges.Length == 0)
            throw new NotSupportedException(
                "This connection mode has no declared fixed UDP endpoint; fixed-UDP LAN diagnostics are not applicable.");
        // Each ready probe id is looked up directly, so an id absent from ProbesById throws
        // KeyNotFoundException. Only A2S probes with a port id remain; the port is the named
        // network port plus the offset, and checked arithmetic turns overflow into
        // OverflowException. Distinct uses the anonymous type's value equality, so one port probed
        // both as info and as players stays as two endpoints.
        var endpoints = package.Manifest.Readiness.ReadyProbeIds
            .Select(id => package.ProbesById[id])
            .Where(probe =>
                probe.SourceKind == GameAdapterProbeSourceKind.SteamA2s
                && probe.PortId is not null)
            .Select(probe => new
            {
                Port = checked(profile.Network.GetRequiredPort(probe.PortId!)
                               + probe.PortOffset),
                IsInfo = probe.MatchKind == GameAdapterProbeMatchKind.SteamA2sInfoResponding
            })
            .Distinct()
            .Where(endpoint =>
                activeRanges.Any(range =>
                    endpoint.Port >= range.StartPort
                    && endpoint.Port <= range.EndPort))
            .ToArray();
        if (endpoints.Length == 0)
            throw new NotSupportedException(
                "This installed adapter declares no safe local Steam query inside its active UDP endpoints. Log readiness alone cannot establish LAN readiness.");
        // One linked source bounds all queries together: a slow first endpoint can use up the
        // budget, and later endpoints are then recorded as false without being queried.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromMilliseconds(1500));
        var results = new List<bool>(endpoints.Length);
        foreach (var endpoint in endpoints)
        {
            // Caller cancellation still throws; only the deadline is turned into failed results.
            token.ThrowIfCancellationRequested();
            if (deadline.IsCancellationRequested)
            {
                results.Add(false);
                continue;
            }
            try
            {
                // A response counts only if its ReportedCount is 0 through 255; a null response,
                // or an info probe with no info query, counts as false. WaitAsync stops waiting at
                // the deadline even if the query ignores its token.
                results.Add(
                    endpoint.IsInfo
                        ? (infoQuery is null
                            ? null
                            : await infoQuery
                                .QueryLocalAsync(endpoint.Port, deadline.Token)
                                .WaitAsync(deadline.Token)
                                .ConfigureAwait(false)) is { ReportedCount: >= 0 and <= 255 }
                        : await query
                            .QueryLocalAsync(endpoint.Port, deadline.Token)
                            .WaitAsync(deadline.Token)
                            .ConfigureAwait(false) is { ReportedCount: >= 0 and <= 255 });
            }
            catch (OperationCanceledException)
            when (!token.IsCancellationRequested)
            {
                // The filter catches only deadline timeouts; a cancelled caller token propagates.
                results.Add(false);
            }
            catch (Exception exception)
            when (exception is IOException
                or System.Net.Sockets.SocketException
                or InvalidDataException
                or InvalidOperationException)
            {
                // Network and data errors fail just this endpoint and the loop continues; other
                // exception types propagate.
                results.Add(false);
            }
        }
        token.ThrowIfCancellationRequested();
        // endpoints is nonempty, so results is too; e.g. results true and false give true under
        // Any and false under All.
        return package.Manifest.Readiness.ReadyProbeMatch
            == GameAdapterReadyProbeMatch.Any
            ? results.Any(value => value) : results.All(value => value);
    }

    /// <summary>
    /// Picks a message by the first failing check, in the order process identity, listeners,
    /// firewall; the texts refer to two configured UDP ports.
    /// </summary>
    internal static string BuildSummary(
        bool processIdentityValid,
        bool allPortsListening,
        bool firewallRulePresent)
    {
        if (!processIdentityValid)
            return
                "Core Keeper is stopped or its managed process identity is not valid. Start the server before testing local connection readiness.";
        if (!allPortsListening)
            return
                "The managed Core Keeper process identity is valid, but this Windows host is not yet reporting listeners on both configured UDP ports.";
        if (!firewallRulePresent)
            return
                "Core Keeper is listening locally, but its exact executable-scoped Windows Firewall rule is not present.";
        return
            "The managed Core Keeper process identity is valid, this Windows host reports listeners on both configured UDP ports, and the exact Windows Firewall rule is present. This does not prove which process owns each listener.";
    }
}
