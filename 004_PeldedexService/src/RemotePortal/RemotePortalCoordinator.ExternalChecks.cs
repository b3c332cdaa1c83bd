/*
 * Builds, checks and merges the external connectivity checks that Peldedex reports to the Remote
 * Portal, and produces the status summary. BuildExternalChecksAsync walks the supervisor's server
 * list, skips profiles that are not installed and gathers their live definitions; the heartbeat
 * wrapper turns a failure into null. Manual probe results are checked against the definitions that
 * were sent, and missing temporary echo helpers are added as pending. The merge helpers splice
 * prior and new check sets, capped at 16. The public IPv4 is discovered through the portal and
 * cached per Portal URL and site in _cachedIpv4, which BuildStatusAsync reads together with
 * _peldedexCaIpv4.
 */
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.RemotePortal;
using Peldedex.Core.Runtime;
using Peldedex.Service.Supervisor;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.RemotePortal;

internal sealed partial class RemotePortalCoordinator
{
    /// <summary>
    /// Passes a bridge response to the optional updater. The generation counter advances in
    /// finally, so it moves whether ObserveAsync completes, throws or is cancelled, and the
    /// exception still propagates.
    /// </summary>
    private async Task ObservePortalUpdaterLockedAsync(
        RemotePortalConfiguration configuration,
        RemotePortalBridgeResponse response,
        CancellationToken cancellationToken)
    {
        // With no updater, nothing is observed and the generation counter stays where it is.
        if (portalUpdater is null) return;
        try { await portalUpdater.ObserveAsync(configuration, response, cancellationToken).ConfigureAwait(false); }
        finally { _portalUpdaterGeneration++; }
    }

    /// <summary>
    /// Lets a heartbeat go out without checks instead of failing. The filter rethrows
    /// OperationCanceledException only when this call's own token is cancelled. A cancellation from
    /// any other source, or the InvalidDataException for an oversized set, is logged and returned
    /// as null.
    /// </summary>
    private async Task<IReadOnlyList<ExternalCheckDefinition>?> BuildHeartbeatExternalChecksAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await BuildExternalChecksAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            // Only the exception type name is logged, not its message.
            logger.LogWarning("Remote Portal heartbeat sent no external checks this cycle; building them failed with {ExceptionType}", exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Profiles are visited in the supervisor's list order, and each installed one contributes
    /// whatever ResolveLiveExternalChecksAsync returns. The size bound is checked only after every
    /// profile is gathered, so an oversized set throws as a whole instead of being trimmed.
    /// </summary>
    internal async Task<IReadOnlyList<ExternalCheckDefinition>> BuildExternalChecksAsync(CancellationToken cancellationToken)
    {
        var output = new List<ExternalCheckDefinition>();
        var servers = await supervisor.ListAsync(cancellationToken);
        foreach (var server in servers)
        {
            var profile = await supervisor.GetProfileAsync(server.ProfileId, cancellationToken);
            if (!await IsInstalledAsync(profile, cancellationToken).ConfigureAwait(false)) continue;
            // Keep all profile-derived declarations for offline topology that
            // already published them. This never starts, publishes, or refreshes
            // a server merely because it appears in the catalogue.
            var reportedIsRunning = server.State is ServerState.Running or ServerState.Degraded;
            // Running and Degraded both count as running; every other reported state passes false.
            output.AddRange(await ResolveLiveExternalChecksAsync(profile, reportedIsRunning, cancellationToken).ConfigureAwait(false));
        }

        // Exceeding the bound rejects the entire set; the heartbeat path then sends null rather
        // than a partial list.
        if (output.Count > MaximumWireCompatibleExternalChecks)
        {
            throw new InvalidDataException("The exact external-check set exceeds the compatible Portal bound.");
        }
        return output;
    }

    /// <summary>
    /// The CheckId uses the Guid's "N" form (no hyphens) and the ServerId uses its "D" form. For
    /// example, id "a2s" with profile 0f8fad5b-d9cb-469f-a165-70867728950e gives CheckId
    /// "a2s-0f8fad5bd9cb469fa16570867728950e" and ServerId "0f8fad5b-d9cb-469f-a165-70867728950e".
    /// Timing fields keep their type defaults.
    /// </summary>
    private static ExternalCheckDefinition CreateA2s(ServerProfile profile, string id, int port, bool online, string description) =>
        new()
        {
            CheckId = $"{id}-{profile.Id:N}",
            ServerId = profile.Id.ToString("D"),
            ServerName = profile.DisplayName,
            DisplayName = profile.DisplayName + " — Steam server-list query",
            Protocol = "steam-a2s-udp",
            Port = port,
            Online = online,
            Description = description,
        };

    /// <summary>
    /// A response without connectivity is returned unchanged. Otherwise every returned check must
    /// match a sent definition on CheckId, ServerId, Protocol and Port, and must appear only once;
    /// one mismatch throws for the whole response. The ToDictionary call also throws if two
    /// definitions share a CheckId. A non-echo definition with no returned result is simply absent
    /// from the output.
    /// </summary>
    private static RemotePortalBridgeResponse NormalizeManualProbeResponse(
        RemotePortalBridgeResponse response,
        IReadOnlyList<ExternalCheckDefinition> definitions,
        string? publicIpv4)
    {
        var connectivity = response.ExternalConnectivity;
        if (connectivity is null) return response;

        // The compatible endpoint can prove only the address it observed. Accept
        // at most one result per definition; never retain or heartbeat an
        // unexpected address/port/protocol/duplicate as package evidence.
        var definitionsById = definitions.ToDictionary(definition => definition.CheckId, StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var normalized = new List<ExternalCheckResult>(connectivity.Checks.Count);
        // Definition metadata is authoritative from the selected Portal/package
        // topology.
        foreach (var returned in connectivity.Checks)
        {
            // The lookup runs first so that definition is assigned before the comparisons.
            // seen.Add returns false on a second occurrence of a CheckId, which rejects
            // duplicates. Every comparison is ordinal and case-sensitive.
            if (!definitionsById.TryGetValue(returned.CheckId, out var definition) ||
                !seen.Add(returned.CheckId) ||
                !string.Equals(returned.ServerId, definition.ServerId, StringComparison.Ordinal) ||
                !string.Equals(returned.Protocol, definition.Protocol, StringComparison.Ordinal) ||
                returned.Port != definition.Port)
            {
                throw new InvalidDataException("The remote portal returned external evidence for an unexpected check identity or endpoint.");
            }
            // The with expression keeps the portal's evidence fields, such as Status, but replaces
            // all identity and schedule metadata with the definition's values. It stamps the local
            // public address and clears EvidenceRoute.
            var result = returned with
            {
                CheckId = definition.CheckId, ServerId = definition.ServerId, ServerName = definition.ServerName,
                DisplayName = definition.DisplayName, Protocol = definition.Protocol, Port = definition.Port,
                Online = definition.Online, RequiredWhenOnline = definition.RequiredWhenOnline,
                Description = definition.Description, CheckIntervalSeconds = definition.CheckIntervalSeconds,
                FailureConfirmationSeconds = definition.FailureConfirmationSeconds,
                FailureThreshold = definition.FailureThreshold,
                TimeoutMilliseconds = definition.TimeoutMilliseconds,
                PublicAddress = publicIpv4,
                EvidenceRoute = null
            };
            // Only temporary echo results pass through the classifier projection; profile checks
            // are kept as rebuilt.
            normalized.Add(IsTemporaryEcho(definition)
                ? RemotePortalExternalDiagnosticClassifier.ProjectTemporaryEchoResult(result)
                : result);
        }

        // An explicit returned result wins so that a temporary helper's
        // classified finding is not duplicated.
        foreach (var definition in definitions.Where(definition =>
            IsTemporaryEcho(definition) && !seen.Contains(definition.CheckId)))
        {
            // An echo helper the portal did not answer is added as Pending, offline and required,
            // then projected like a returned one. For example, with two echo definitions and only
            // one returned, the output holds one projected result from the first loop and one
            // pending result from here.
            normalized.Add(RemotePortalExternalDiagnosticClassifier.ProjectTemporaryEchoResult(
                new ExternalCheckResult
                {
                    CheckId = definition.CheckId,
                    ServerId = definition.ServerId,
                    ServerName = definition.ServerName,
                    DisplayName = definition.DisplayName,
                    Protocol = definition.Protocol,
                    Port = definition.Port,
                    Online = false,
                    RequiredWhenOnline = true,
                    Description = definition.Description,
                    CheckIntervalSeconds = definition.CheckIntervalSeconds,
                    FailureConfirmationSeconds = definition.FailureConfirmationSeconds,
                    FailureThreshold = definition.FailureThreshold,
                    TimeoutMilliseconds = definition.TimeoutMilliseconds,
                    Status = ExternalCheckStatus.Pending,
                    PublicAddress = publicIpv4,
                }));
        }

        // The portal-reported address and family are overwritten with the locally known IPv4,
        // which may be null.
        return response with
        {
            ExternalConnectivity = connectivity with
            {
                PublicAddress = publicIpv4,
                AddressFamily = "IPv4",
                Checks = normalized,
            },
        };
    }

    /// <summary>
    /// Replaces, by CheckId, any existing results with the unavailable ones, and creates a
    /// not-configured state when the response has none. An empty list returns the response
    /// untouched.
    /// </summary>
    private static RemotePortalBridgeResponse MergeUnavailableManualChecks(
        RemotePortalBridgeResponse response,
        IReadOnlyList<ExternalCheckResult> unavailable,
        string? publicIpv4)
    {
        if (unavailable.Count == 0) return response;

        var connectivity = response.ExternalConnectivity ?? ExternalConnectivityState.NotConfigured(publicIpv4);
        var unavailableIds = unavailable.Select(check => check.CheckId).ToHashSet(StringComparer.Ordinal);
        // Existing checks come first, so Take(16) drops unavailable entries first. For example, 14
        // unrelated existing checks plus 3 unavailable ones make 17, and the last unavailable
        // result is cut.
        var checks = connectivity.Checks
            .Where(check => !unavailableIds.Contains(check.CheckId))
            .Concat(unavailable.Select(check => check with { PublicAddress = publicIpv4 }))
            .Take(16)
            .ToArray();
        return response with
        {
            ExternalConnectivity = connectivity with
            {
                PublicAddress = publicIpv4,
                AddressFamily = "IPv4",
                Checks = checks,
            },
        };
    }

    // External checks observe host/router/service edges, not an individual
    // profile process identity. Only the exact covered profile may replace its
    // selected evidence; all other non-reserved checks remain from the prior
    // state.
    private static ExternalConnectivityState MergeProfileExternalConnectivity(
        ExternalConnectivityState prior,
        ExternalConnectivityState selected,
        Guid profileId,
        string publicIpv4)
    {
        // ServerId is compared case-insensitively to the "D" text, so an upper-case Guid string
        // still matches the profile. Reserved identities are dropped from the prior set only.
        // Prior checks come first, so when the cap is hit, the selected profile's own checks are
        // the ones trimmed. All other state fields come from selected.
        var profileText = profileId.ToString("D");
        var preservedPrior = prior.Checks.Where(check =>
            !ConventionalSteamUdpReadiness.IsReservedIdentity(check.ServerId, check.CheckId) &&
            !string.Equals(check.ServerId, profileText, StringComparison.OrdinalIgnoreCase));
        var preservedSelected = selected.Checks.Where(check =>
            string.Equals(check.ServerId, profileText, StringComparison.OrdinalIgnoreCase));
        return selected with
        {
            PublicAddress = publicIpv4,
            AddressFamily = "IPv4",
            Checks = preservedPrior.Concat(preservedSelected).Take(16).ToArray(),
        };
    }

    /// <summary>
    /// Exactly these two protocol strings mark a temporary echo helper; matching is exact.
    /// </summary>
    private static bool IsTemporaryEcho(ExternalCheckDefinition definition) =>
        definition.Protocol is "peldedex-tcp-echo" or "peldedex-udp-echo";

    // A compatible Portal's heartbeat ``external_checks`` authenticates and
    // transports community game profiles only. It cannot and must not omit,
    // downgrade, or time out an already-published active temporary helper.
    // Every ordinary path preserves the exact current helper set.
    private async Task<ExternalConnectivityState> MergeOrdinaryExternalConnectivityAsync(
        ExternalConnectivityState prior,
        ExternalConnectivityState ordinaryResponse,
        CancellationToken cancellationToken)
    {
        // The installed-profile map is rebuilt from the supervisor on every call; a repeated
        // ProfileId keeps the last profile read.
        var profiles = new Dictionary<Guid, ServerProfile>();
        foreach (var server in await supervisor.ListAsync(cancellationToken).ConfigureAwait(false))
        {
            var profile = await supervisor.GetProfileAsync(server.ProfileId, cancellationToken).ConfigureAwait(false);
            if (await IsInstalledAsync(profile, cancellationToken).ConfigureAwait(false))
                profiles[server.ProfileId] = profile;
        }
        // Helper checks are taken from the prior state, never from the ordinary response. Any echo
        // entries in that response are discarded below. Helpers come first, so the 16-entry cap
        // trims profile checks before helpers.
        var helperChecks = prior.Checks.Where(check =>
            IsRetainableTemporaryEcho(check, profiles)).ToArray();
        var profileChecks = ordinaryResponse.Checks.Where(check =>
            check.Protocol is not ("peldedex-tcp-echo" or "peldedex-udp-echo"));
        return ordinaryResponse with
        {
            Checks = helperChecks.Concat(profileChecks).Take(16).ToArray(),
        };
    }

    /// <summary>
    /// A prior echo check is kept only when all of these hold: it is not a reserved identity, its
    /// ServerId parses as a "D" Guid of a currently installed profile, its CheckId equals the
    /// expected pattern exactly, and the protocol and port pair is one of that profile's code-owned
    /// endpoints. For example, profile 0f8fad5b-d9cb-469f-a165-70867728950e with UDP port 27015
    /// needs CheckId "echo-0f8fad5bd9cb469fa16570867728950e-udp-27015".
    /// </summary>
    private static bool IsRetainableTemporaryEcho(
        ExternalCheckResult check,
        IReadOnlyDictionary<Guid, ServerProfile> profiles)
    {
        if (check.Protocol is not ("peldedex-tcp-echo" or "peldedex-udp-echo")) return false;
        if (ConventionalSteamUdpReadiness.IsReservedIdentity(check.ServerId, check.CheckId))
            return false;
        // An orphaned or out-of-profile echo must not keep an arbitrary port or
        // fabricate service authorization after its owning Peldedex profile exits.
        if (!Guid.TryParseExact(check.ServerId, "D", out var profileId) ||
            !profiles.TryGetValue(profileId, out var profile)) return false;
        // The guard above means only the TCP echo string reaches the Tcp branch.
        var protocol = check.Protocol == "peldedex-udp-echo"
            ? NetworkProtocol.Udp
            : NetworkProtocol.Tcp;
        return string.Equals(
                   check.CheckId,
                   $"echo-{profileId:N}-{protocol.ToString().ToLowerInvariant()}-{check.Port}",
                   StringComparison.Ordinal) &&
               TemporaryEndpointHelperCommand.GetCodeOwnedEndpoints(profile).Contains((protocol, check.Port));
    }

    /// <summary>
    /// A cached address is reused only for the same Portal URL (case-insensitive) and site
    /// (ordinal), and only while its age is below PublicIpv4CacheDuration. A discovery time later
    /// than now, such as after a clock step back, forces a fresh discovery.
    /// </summary>
    private async Task<string?> GetPublicIpv4Async(
        RemotePortalConfiguration configuration,
        CancellationToken cancellationToken)
    {
        var now = timeProvider.GetUtcNow();
        var cached = _cachedIpv4;
        if (cached is not null &&
            string.Equals(cached.PortalUrl, configuration.PortalUrl, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(cached.SiteId, configuration.SiteId, StringComparison.Ordinal) &&
            cached.DiscoveredAtUtc <= now &&
            now - cached.DiscoveredAtUtc < PublicIpv4CacheDuration)
        {
            return cached.Address;
        }

        var discovery = await client.DiscoverPublicIpv4Async(configuration, cancellationToken).ConfigureAwait(false);
        // A failed or unparsable discovery throws and leaves both the cache and the
        // KnownPublicIpv4 record unchanged.
        if (!discovery.Success || !RemotePortalConfigurationValidator.TryParsePublicIpv4(discovery.Ipv4, out var address))
            throw new InvalidDataException("The portal did not return valid public IPv4 discovery evidence.");
        // The parsed address's own string form is stored, not the raw discovery text.
        var publicIpv4 = address!.ToString();
        _cachedIpv4 = new CachedIpv4(configuration.PortalUrl, configuration.SiteId, publicIpv4, timeProvider.GetUtcNow());
        KnownPublicIpv4.Record(publicIpv4, timeProvider.GetUtcNow());
        return publicIpv4;
    }

    // The cached IPv4 is the last authentic display evidence for this
    // Portal/site only. A changed identity must not inherit another origin.
    internal static (string? PublicIpv4, DateTimeOffset? ObservedAtUtc) SelectLastKnownPublicIpv4(
        RemotePortalConfiguration configuration,
        CachedIpv4? cached,
        DateTimeOffset nowUtc)
    {
        // Any failed condition yields a pair of nulls. The address must also round-trip: reparsing
        // it must give back exactly the same text, so stored text in a non-canonical form is not
        // reported.
        if (cached is null ||
            !string.Equals(cached.PortalUrl, configuration.PortalUrl, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(cached.SiteId, configuration.SiteId, StringComparison.Ordinal) ||
            cached.DiscoveredAtUtc > nowUtc ||
            nowUtc - cached.DiscoveredAtUtc >= LastKnownPublicIpv4Retention ||
            !RemotePortalConfigurationValidator.TryParsePublicIpv4(cached.Address, out var address) ||
            !string.Equals(address!.ToString(), cached.Address, StringComparison.Ordinal))
        {
            return (null, null);
        }
        return (cached.Address, cached.DiscoveredAtUtc);
    }

    /// <summary>
    /// Gathers the status in one pass. Per-profile password status survives individual profile
    /// failures. A stored key that cannot be used downgrades the connection state. Connectivity
    /// runs through verification, CA detection and augmentation before the test route and port-test
    /// statuses are derived from it.
    /// </summary>
    private async Task<RemotePortalStatusResult> BuildStatusAsync(
        RemotePortalConfiguration configuration,
        RemotePortalPersistentState state,
        CancellationToken cancellationToken)
    {
        var passwordStatuses = new List<RemoteStartPasswordStatus>();
        var servers = await supervisor.ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var server in servers)
        {
            // Only cancellation propagates; any other failure omits that one profile's password
            // status and the loop continues.
            try
            {
                var profile = await supervisor.GetProfileAsync(server.ProfileId, cancellationToken).ConfigureAwait(false);
                passwordStatuses.Add(BuildRemoteStartPasswordStatus(profile, ""));
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // A safe diagnostic/setup summary must not make one unresolved
                // profile hide the rest of the server inventory.
                // The reason contains no password/secret material.
                logger.LogWarning(
                    "Omitted Remote Portal start-credential status for profile {ProfileId} because its game profile could not be resolved ({ExceptionType}: {ExceptionMessage})",
                    server.ProfileId,
                    exception.GetType().Name,
                    exception.Message);
            }
        }

        var storedApiKey = await secretStore.HasApiKeyAsync(cancellationToken).ConfigureAwait(false);
        // HasUsableApiKeyAsync is consulted only when a key is stored, because of the
        // short-circuit.
        var usableApiKey = storedApiKey && await HasUsableApiKeyAsync(cancellationToken).ConfigureAwait(false);
        // ``bridge_state`` remains the Portal's useful optimistic signal. Do
        // not keep labeling it connected when the signed bridge request cannot
        // be authenticated from Peldedex's stored key.
        var connectionState = state.ConnectionState;
        var connectionDetail = state.ConnectionDetail;
        if (storedApiKey && !usableApiKey)
        {
            connectionState = RemotePortalConnectionState.Unavailable;
            connectionDetail = "A protected Remote Portal API key is stored but unavailable or invalid; replace it in Peldedex Desktop.";
        }

        // The servers covered by verification are passed on, so the port-test statuses are built
        // against the same verified set.
        var (verifiedConnectivity, statusCoveredServers) = await ApplyProcessBoundVerificationAsync(state.ExternalConnectivity, cancellationToken).ConfigureAwait(false);
        var usesPeldedexCa = await UsesPeldedexCaAsync(cancellationToken).ConfigureAwait(false);
        var externalConnectivity = await AugmentExternalConnectivityAsync(verifiedConnectivity, usesPeldedexCa, cancellationToken).ConfigureAwait(false);
        var updateStatus = portalUpdater is null
            ? new RemotePortalUpdateStatus()
            : await portalUpdater.GetStatusAsync(configuration, connectionState, usableApiKey, cancellationToken).ConfigureAwait(false);
        // The route uses the possibly downgraded connection state, not the stored one.
        var route = ResolveExternalTestRoute(usesPeldedexCa, configuration, connectionState, usableApiKey);
        var externalPortTests = await BuildExternalPortTestStatusesAsync(route, externalConnectivity, statusCoveredServers, cancellationToken).ConfigureAwait(false);
        var now = timeProvider.GetUtcNow();
        var (lastKnownPublicIpv4, lastKnownObservedAtUtc) = SelectLastKnownPublicIpv4(configuration, _cachedIpv4, now);
        // The field is read once into a local, so every condition below tests the same value.
        var temporaryCache = _peldedexCaIpv4;
        // The second cache wins only if it is within retention, not in the future, and newer than
        // the portal-derived address. It is not matched against the Portal URL or site.
        if (temporaryCache is not null &&
            temporaryCache.Value.ObservedAtUtc <= now &&
            now - temporaryCache.Value.ObservedAtUtc < LastKnownPublicIpv4Retention &&
            (lastKnownObservedAtUtc is null || temporaryCache.Value.ObservedAtUtc > lastKnownObservedAtUtc.Value))
        {
            (lastKnownPublicIpv4, lastKnownObservedAtUtc) = (temporaryCache.Value.Address, temporaryCache.Value.ObservedAtUtc);
        }

        // The connection state and detail here may be the adjusted values, while the attempt and
        // success times come straight from the persisted state.
        return new RemotePortalStatusResult(
            configuration,
            storedApiKey,
            usableApiKey,
            connectionState,
            connectionDetail,
            state.LastAttemptAtUtc,
            state.LastSuccessAtUtc,
            state.PortalVersion,
            state.ActiveViewers,
            state.SyncRequested,
            externalConnectivity,
            passwordStatuses,
            state.LastManualExternalTestAtUtc,
            SecurityNotice,
            updateStatus)
        {
            ExternalPortTests = externalPortTests,
            ExternalTestRoute = route,
            BridgeSession = bridgeSession.Snapshot(),
            LastKnownPublicIpv4 = lastKnownPublicIpv4,
            LastKnownPublicIpv4ObservedAtUtc = lastKnownObservedAtUtc,
        };
    }
}
