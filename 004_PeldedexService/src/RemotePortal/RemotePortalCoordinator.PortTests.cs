/*
 * Builds the per-server external-port test status rows and keeps a stored external verification
 * record tied to one running game process. BuildExternalPortTestStatusesAsync walks every
 * supervised profile and turns its code-owned endpoints into rows through
 * ProjectExternalPortTestEndpoint, which matches each endpoint to a connectivity check.
 * RecordVerificationAtTestTimeAsync writes or clears the verification record from echo check
 * results after a test. ObserveExternalVerificationAsync later binds that record to a qualifying
 * process, or drops it when the process changes. The observation path keeps the last-seen process
 * per profile in _lastObservedProcess between calls.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.RemotePortal;
using Peldedex.Core.Runtime;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.ManagedPorts;
using Peldedex.Service.Supervisor;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.RemotePortal;

internal sealed partial class RemotePortalCoordinator
{
    // The Service owns exact profile paths and enabled protocol/port sets. The Remote Portal contributes only identifier-based probes.
    private async Task<IReadOnlyList<ServerExternalPortTestStatus>> BuildExternalPortTestStatusesAsync(
        ExternalPortTestRoute route,
        ExternalConnectivityState connectivity,
        IReadOnlySet<Guid> verifiedBeforeRun,
        CancellationToken cancellationToken)
    {
        // Rows are built one profile at a time, so a profile that fails to resolve is left out and
        // the rest still appear.
        var rows = new List<ServerExternalPortTestStatus>();
        var listed = await supervisor.ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var item in listed)
        {
            try
            {
                var profile = await supervisor.GetProfileAsync(item.ProfileId, cancellationToken).ConfigureAwait(false);
                // Validation runs before any status lookups, so an invalid profile throws into the
                // catch below and gets no row.
                ResolvedRuntimeProfileValidator.Validate(profile);
                var persisted = await supervisor.GetPersistedStatusAsync(item.ProfileId, cancellationToken).ConfigureAwait(false);
                var installed = await IsInstalledAsync(profile, cancellationToken).ConfigureAwait(false);
                var stopped = GameServerSupervisor.IsAuthoritativelyStopped(persisted);
                var endpoints = TemporaryEndpointHelperCommand.GetCodeOwnedEndpoints(profile);
                // Live checks are requested only while the server is not authoritatively stopped.
                var liveChecks = await ResolveLiveExternalChecksAsync(profile, !stopped, cancellationToken).ConfigureAwait(false);
                var liveQueries = liveChecks.Where(check => check.Protocol == "steam-a2s-udp").ToArray();
                // A running server that was not verified before this run, but does have Steam A2S
                // live queries, shows only the UDP ports those queries cover. Other endpoints
                // cannot be probed without the sockets the game owns.
                if (!stopped && liveQueries.Length > 0 && !verifiedBeforeRun.Contains(profile.Id))
                {
                    endpoints = endpoints
                        .Where(endpoint => endpoint.Protocol == NetworkProtocol.Udp
                            && liveQueries.Any(check => check.Port == endpoint.Port))
                        .ToHashSet();
                }
                // Rows are sorted by protocol, then port, so the list order is stable between
                // calls.
                var endpointRows = endpoints
                    .OrderBy(endpoint => endpoint.Protocol)
                    .ThenBy(endpoint => endpoint.Port)
                    .Select(endpoint => ProjectExternalPortTestEndpoint(profile, endpoint.Protocol, endpoint.Port, connectivity))
                    .ToArray();
                // A profile present in this map is reported as OperationInProgress, and the same
                // flag is passed into the row.
                var manualExternallyVerified = _manualExternalProfiles.ContainsKey(profile.Id);

                // The first failing condition wins, in this order: not installed, no endpoints, no
                // portal route, still running, test already in progress. Only when none applies is
                // the row Ready. For example, an installed, stopped server with endpoints and a
                // route, but in the manual map, is OperationInProgress.
                var availability = !installed
                    ? ExternalPortTestAvailability.PackageNotInstalled
                    : endpointRows.Length == 0
                        ? ExternalPortTestAvailability.NoFixedExternalPorts
                        : route == ExternalPortTestRoute.None
                            ? ExternalPortTestAvailability.PortalUnavailable
                            : !stopped
                                ? ExternalPortTestAvailability.ServerMustBeStopped
                                : manualExternallyVerified
                                    ? ExternalPortTestAvailability.OperationInProgress
                                    : ExternalPortTestAvailability.Ready;
                // The live-check notice replaces the availability message for a running server
                // that has live checks, unless the route is PeldedexCa. Ready otherwise gets an
                // empty message.
                var message = !stopped && liveChecks.Count > 0 && route != ExternalPortTestRoute.PeldedexCa
                    ? "While this server is running, the Remote Portal uses only its reviewed live protocol checks without taking over game-owned sockets. Testing every exact port by nonce still requires the server to be stopped."
                    : availability switch
                    {
                        ExternalPortTestAvailability.Ready => string.Empty,
                        ExternalPortTestAvailability.PackageNotInstalled => "Install and validate this game package before testing its external ports.",
                        ExternalPortTestAvailability.NoFixedExternalPorts => "This server mode uses relay or invite/NAT traversal and has no fixed external port to test.",
                        ExternalPortTestAvailability.PortalUnavailable => "The Remote Portal is required for this test. Upload the bundled Remote Portal ZIP to an external HTTPS server, configure it, then choose Save & Test in Peldedex Desktop.",
                        ExternalPortTestAvailability.ServerMustBeStopped => "Stop this server before testing all exact ports; Peldedex never steals a running game's sockets.",
                        ExternalPortTestAvailability.OperationInProgress => "This server's external-port test is already running.",
                        _ => "External-port testing is unavailable."
                    };

                // The fourth argument is true exactly when the availability is Ready.
                rows.Add(new ServerExternalPortTestStatus(
                    profile.Id,
                    profile.DisplayName,
                    availability,
                    availability == ExternalPortTestAvailability.Ready,
                    message,
                    manualExternallyVerified,
                    endpointRows));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is excluded from this filter and propagates. Any other failure only
                // logs the exception type and skips the profile.
                logger.LogWarning(
                    "Omitted external-port status for profile {ProfileId} because its game profile could not be resolved ({ExceptionType})",
                    item.ProfileId,
                    ex.GetType().Name);
            }
        }

        return rows;
    }

    /// <summary>
    /// Check id in the form echo-{32 hex digits without hyphens}-{lowercase protocol}-{port}, for
    /// example echo-…-udp-27015. Recording and projection both match on this exact string.
    /// </summary>
    private static string EchoCheckId(ServerProfile profile, NetworkProtocol protocol, int port)
        => $"echo-{profile.Id:N}-{protocol.ToString().ToLowerInvariant()}-{port}";

    /// <summary>
    /// Keys are sorted by protocol, then port, so the same endpoint set always yields the same key
    /// order.
    /// </summary>
    private static string[] VerificationKeys(IEnumerable<(NetworkProtocol Protocol, int Port)> endpoints)
        => endpoints
            .OrderBy(endpoint => endpoint.Protocol)
            .ThenBy(endpoint => endpoint.Port)
            .Select(endpoint => ExternalVerificationStore.EndpointKey(endpoint.Protocol, endpoint.Port))
            .ToArray();

    /// <summary>
    /// Updates the stored verification after a test from the echo checks matching each endpoint. A
    /// full set of open, timestamped results stores a record, and any missing or non-open result
    /// clears it.
    /// </summary>
    internal async Task RecordVerificationAtTestTimeAsync(
        ServerProfile profile,
        IReadOnlyList<(NetworkProtocol Protocol, int Port)> endpoints,
        ExternalConnectivityState connectivity,
        DateTimeOffset completedAtUtc)
    {
        // With no endpoints there is nothing to verify, and the stored record is left as it is.
        if (endpoints.Count == 0)
        {
            return;
        }

        // A check counts only if it has this profile's exact echo id, a case-insensitive matching
        // server id and an echo protocol. Otherwise the slot stays null.
        var checks = endpoints
            .Select(endpoint => connectivity.Checks.FirstOrDefault(check =>
                string.Equals(
                    check.CheckId,
                    EchoCheckId(profile, endpoint.Protocol, endpoint.Port),
                    StringComparison.Ordinal)
                && string.Equals(check.ServerId, profile.Id.ToString("D"), StringComparison.OrdinalIgnoreCase)
                && check.Protocol is "peldedex-tcp-echo" or "peldedex-udp-echo"))
            .ToArray();
        // CancellationToken.None is used for both writes, so the outcome of a finished test is
        // saved regardless of caller cancellation.
        try
        {
            if (checks.All(row => row is
                { Status: ExternalCheckStatus.Open, CheckedAtUtc: not null }))
            {
                // The record takes the earliest check time among the results and the sorted
                // endpoint keys.
                await verificationStore.SetAsync(profile.Id, new ExternalVerificationStore.Verification(
                    checks.Min(row => row!.CheckedAtUtc!.Value), VerificationKeys(endpoints),
                    RecordedAtUtc: completedAtUtc), completedAtUtc, CancellationToken.None).ConfigureAwait(false);
            }
            else if (checks.Any(row => row?.Status != ExternalCheckStatus.Open))
            {
                // A null slot also matches here, because null is not Open. If every result is Open
                // but one lacks a timestamp, neither branch runs and the record is left unchanged.
                await verificationStore.SetAsync(profile.Id, null, completedAtUtc, CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only file-access failures are caught. They are logged, and the test result is not
            // rolled back.
            logger.LogWarning(
                "The external verification record for profile {ProfileId} could not be saved ({ExceptionType})",
                profile.Id,
                ex.GetType().Name);
        }
    }

    /// <summary>
    /// Returns the stored verification only if it belongs to the currently running process. An
    /// unbound record is bound to that process on first sight, and a stale record is cleared
    /// through compare-and-swap writes.
    /// </summary>
    internal async Task<ExternalVerificationStore.Verification?> ObserveExternalVerificationAsync(
        ServerProfile profile,
        ServerStatus persisted,
        CancellationToken cancellationToken)
    {
        // A process counts as running only when both its id and its start time are known and the
        // supervisor does not report it stopped.
        var now = timeProvider.GetUtcNow();
        (int Pid, DateTimeOffset Started)? running =
            persisted.ProcessId is { } pid && persisted.ProcessStartedAtUtc is { } started
                && GameServerSupervisor.IsAuthoritativelyStopped(persisted) == false
                ? (pid, started)
                : null;
        // The previous sighting is read before the current one is stored, so it reflects the prior
        // call. With no entry it is the default value, whose time is MinValue and never counts as
        // after a test.
        var previous = _lastObservedProcess.TryGetValue(profile.Id, out var value) ? value : default;
        if (running is { } observed)
        {
            _lastObservedProcess[profile.Id] = (observed.Pid, observed.Started, now);
        }

        try
        {
            var verification = await verificationStore.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false);
            if (verification is null)
            {
                return null;
            }

            // Stopping invalidates a bound record. An unbound one survives so a later start can
            // claim it.
            if (GameServerSupervisor.IsAuthoritativelyStopped(persisted))
            {
                if (verification.IsBound)
                {
                    await verificationStore.ReplaceIfUnchangedAsync(profile.Id, verification, null, cancellationToken)
                        .ConfigureAwait(false);
                }
                return null;
            }
            // Without a known process id and start time, nothing is returned and the record is
            // left alone.
            if (running is not { } process)
            {
                return null;
            }
            // A bound record for a different pid or start time is cleared. The tuple awaits that
            // write and then yields null.
            if (verification.IsBound)
            {
                return verification.ProcessId == process.Pid
                    && verification.ProcessStartedAtUtc == process.Started
                    ? verification
                    : (await verificationStore.ReplaceIfUnchangedAsync(profile.Id, verification, null, cancellationToken)
                        .ConfigureAwait(false), (ExternalVerificationStore.Verification?)null).Item2;
            }
            // True when a different process was seen at or after the test time, meaning the tested
            // process has since been replaced.
            var otherProcessSightedAfterTest = (previous.Pid != process.Pid
                || previous.Started != process.Started)
                && previous.ObservedAt >= verification.TestedAtUtc;
            // A process that started more than ProcessStartTolerance before the test predates it
            // and is rejected. For example, a start ten minutes before the test fails whenever the
            // tolerance is under ten minutes.
            if (process.Started + ProcessStartTolerance < verification.TestedAtUtc || otherProcessSightedAfterTest)
            {
                await verificationStore.ReplaceIfUnchangedAsync(profile.Id, verification, null, cancellationToken)
                    .ConfigureAwait(false);
                return null;
            }

            // The binding succeeds only if the stored record still equals the one read. If another
            // writer changed it, null is returned.
            var bound = verification with { ProcessId = process.Pid, ProcessStartedAtUtc = process.Started };
            return await verificationStore.ReplaceIfUnchangedAsync(
                profile.Id,
                verification,
                bound,
                cancellationToken).ConfigureAwait(false)
                ? bound
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Record read or write failures are logged at debug level and treated as no
            // verification.
            logger.LogDebug(
                "External verification record for profile {ProfileId} unavailable ({ExceptionType})",
                profile.Id,
                ex.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Matches an endpoint to this profile's exact echo check on that port or, for UDP only, a
    /// Steam A2S check on that port. The exact echo check is preferred, then the most recent. The
    /// row id is always the echo id, even when the evidence comes from A2S.
    /// </summary>
    private static ServerExternalPortTestEndpoint ProjectExternalPortTestEndpoint(
        ServerProfile profile,
        NetworkProtocol protocol,
        int port,
        ExternalConnectivityState connectivity)
    {
        var profileId = profile.Id.ToString("D");
        var preferredId = EchoCheckId(profile, protocol, port);
        var check = connectivity.Checks
            .Where(check => string.Equals(check.ServerId, profileId, StringComparison.OrdinalIgnoreCase)
                && check.Port == port
                && (string.Equals(check.CheckId, preferredId, StringComparison.Ordinal)
                    || (protocol == NetworkProtocol.Udp
                        && string.Equals(check.Protocol, "steam-a2s-udp", StringComparison.Ordinal))))
            .OrderByDescending(check => string.Equals(check.CheckId, preferredId, StringComparison.Ordinal))
            .ThenByDescending(check => check.CheckedAtUtc)
            .FirstOrDefault();
        // With no match, the endpoint shows Pending and "Not tested yet." with no timestamp.
        return new ServerExternalPortTestEndpoint(
            preferredId,
            protocol,
            port,
            GetExternalEndpointDisplayName(profile, protocol, port),
            check?.Status ?? ExternalCheckStatus.Pending,
            check?.Message ?? "Not tested yet.",
            check?.CheckedAtUtc)
        {
            EvidenceSource = check is null
                ? ExternalPortEvidenceSource.None
                : string.Equals(check.CheckId, preferredId, StringComparison.Ordinal)
                    ? string.Equals(check.EvidenceRoute, "peldedex.ca", StringComparison.Ordinal)
                        ? ExternalPortEvidenceSource.PeldedexCaNonce
                        : ExternalPortEvidenceSource.RemotePortalNonce
                    : ExternalPortEvidenceSource.SteamA2s
        };
    }

    /// <summary>
    /// For example, a profile named Alpha with UDP port 27015 shows as "Alpha direct UDP 27015".
    /// </summary>
    private static string GetExternalEndpointDisplayName(ServerProfile profile, NetworkProtocol protocol, int port)
    {
        var label = protocol.ToString().ToUpperInvariant();
        return $"{profile.DisplayName} direct {label} {port}";
    }
}
