/*
 * Runs outside port tests for a server profile through the peldedex.ca prober, saves the outcome
 * as external-connectivity state, and works out which live external checks a signed game package
 * declares. The test method reads state under _gate and releases the lock while the probe runs
 * inside the temporary endpoint manager's callback. It then retakes _gate to reread state, merge
 * in the new rows, record the observed public IPv4, save, and record verification. A completed
 * probe clears the shared _peldedexCaNotBeforeUtcTicks value, and a probe failure sets it to a
 * holdoff time. ResolveLiveExternalChecksAsync turns the package's firewall entries into check
 * definitions, and packages older than the projection surface use a fixed historical list.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;
using Peldedex.Core.RemotePortal;
using Peldedex.Core.Serialization;
using Peldedex.Service.Diagnostics;
using Peldedex.Service.Firewall;
using Peldedex.Service.GameAdapters;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.RemotePortal;

internal sealed partial class RemotePortalCoordinator
{
    internal static readonly TimeSpan PublicIpv4CacheDuration = TimeSpan.FromMinutes(15);
    internal static readonly TimeSpan LastKnownPublicIpv4Retention = TimeSpan.FromHours(24);
    internal static readonly TimeSpan BlipGrace = TimeSpan.FromSeconds(90);
    internal static readonly TimeSpan AutomaticExternalRetryInterval = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan MaximumAutomaticExternalRetryInterval = TimeSpan.FromMinutes(5);
    internal static readonly TimeSpan AutomaticExternalRefreshInterval = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan PreStartExternalTestTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ProcessStartTolerance = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan PeldedexCaRefreshInterval = TimeSpan.FromHours(6);
    internal static readonly TimeSpan PeldedexCaRetryInterval = TimeSpan.FromMinutes(1);
    internal static readonly TimeSpan PeldedexCaMaximumRetryInterval = TimeSpan.FromHours(1);
    internal static readonly TimeSpan PeldedexCaPreStartMaximumAge = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan PeldedexCaMinimumAutomaticGap = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Holdoff added to the failure time when a probe failure carries no RetryAfter, so the
    /// not-before time becomes now plus five minutes.
    /// </summary>
    internal static readonly TimeSpan PeldedexCaDefaultHoldoff = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A rate-limit wait at least this long produces the "used up" message with a local return
    /// time; shorter waits get the generic rate-limited text.
    /// </summary>
    internal static readonly TimeSpan PeldedexCaUsedUpThreshold = TimeSpan.FromMinutes(30);

    internal sealed record CachedIpv4(string PortalUrl, string SiteId, string Address, DateTimeOffset DiscoveredAtUtc);

    /// <summary>
    /// The returned state is the one saved after the merge. A PeldedexCaProbeException becomes
    /// Unavailable rows, but any other exception from the probe run leaves the final save undone.
    /// </summary>
    private async Task<RemotePortalPersistentState> TestExternalAccessViaPeldedexCaAsync(
        ServerProfile targetProfile,
        IReadOnlyList<(NetworkProtocol Protocol, int Port)> targetEndpoints,
        bool recordManualAttempt,
        CancellationToken cancellationToken)
    {
        // Fails before any state is read or the lock is taken when no prober is configured.
        var prober = peldedexCaClient
                     ?? throw new InvalidOperationException("This Service has no outside port tester.");
        // One timestamp serves both the early manual-attempt stamp and the final merge, so both
        // saves record the start of the attempt, not its completion.
        var attemptAtUtc = timeProvider.GetUtcNow();
        ExternalConnectivityState priorExternalConnectivity;
        // The lock covers only the state read and save. It is released before the network probe,
        // so other state work is not blocked for the length of the probe.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var attemptState = await stateStore.GetAsync(attemptAtUtc, cancellationToken).ConfigureAwait(false);
            // Kept from before the probe so the merge can compare against what existed before this
            // attempt, even if the stored state changes meanwhile.
            priorExternalConnectivity = attemptState.ExternalConnectivity;
            // Saving the manual attempt time here means it stays recorded even when the probe
            // later throws and the final save never runs.
            if (recordManualAttempt)
            {
                await stateStore.SaveAsync(
                    attemptState with { LastManualExternalTestAtUtc = attemptAtUtc },
                    attemptAtUtc,
                    cancellationToken).ConfigureAwait(false);
            }
        }
        finally
        {
            _gate.Release();
        }

        string? observedIpv4 = null;
        IReadOnlyList<ExternalCheckResult> results;
        // Without a manager, no probe is sent and each requested endpoint becomes an Unavailable
        // row built from the profile.
        if (temporaryEndpointManager is null)
        {
            results = targetEndpoints
                .Select(endpoint => TemporaryExternalEndpointManager.CreateProfileUnavailableResult(
                    targetProfile,
                    endpoint.Protocol,
                    endpoint.Port,
                    "Peldedex's local temporary endpoint manager is unavailable, so this exact router path was not tested. No router or game failure is inferred."))
                .ToArray();
        }
        else
        {
            results = await temporaryEndpointManager.RunForProfileAsync<IReadOnlyList<ExternalCheckResult>>(
                targetProfile.Id,
                async (definitions, unavailableChecks, callbackCancellationToken) =>
                {
                    // The result list has one row per probed definition plus one per check the
                    // manager already reported as unavailable.
                    var rows = new List<ExternalCheckResult>(definitions.Count + unavailableChecks.Count);
                    // With no definitions the prober is not called, observedIpv4 stays null, and
                    // only the unavailable rows are returned.
                    if (definitions.Count != 0)
                    {
                        try
                        {
                            // Every definition is sent in one request. "peldedex-udp-echo" maps to
                            // "udp" and every other protocol maps to "tcp", each with its own
                            // challenge nonce.
                            var answer = await prober.ProbeAsync(
                                definitions
                                    .Select(definition => new PeldedexCaPortCheck(
                                        definition.Protocol == "peldedex-udp-echo" ? "udp" : "tcp",
                                        definition.Port,
                                        definition.ChallengeNonce))
                                    .ToArray(),
                                callbackCancellationToken).ConfigureAwait(false);
                            // Captured into the outer variable so the later locked section can
                            // store the address the service saw.
                            observedIpv4 = answer.ObservedIpv4;
                            var checkedAt = timeProvider.GetUtcNow();
                            rows.AddRange(definitions.Select(definition => ProjectPeldedexCaResult(definition, answer, checkedAt)));
                            // A completed probe clears the not-before time. Interlocked gives an
                            // atomic write of the 64-bit tick value.
                            Interlocked.Exchange(ref _peldedexCaNotBeforeUtcTicks, 0L);
                        }
                        catch (PeldedexCaProbeException exception)
                        {
                            var checkedAt = timeProvider.GetUtcNow();
                            // Example: a failure at 12:00 with RetryAfter of 2 minutes stores
                            // 12:02 as ticks; with no RetryAfter it stores 12:05.
                            Interlocked.Exchange(
                                ref _peldedexCaNotBeforeUtcTicks,
                                (checkedAt + (exception.RetryAfter ?? PeldedexCaDefaultHoldoff)).UtcTicks);
                            logger.LogWarning(
                                "The peldedex.ca port test for profile {ProfileId} did not complete ({Failure}); the result is Unavailable",
                                targetProfile.Id,
                                exception.Failure);
                            // The message is built in the machine's local time zone, so a long
                            // rate limit can name a local clock time for the return.
                            var message = DescribePeldedexCaFailure(exception.Failure, exception.RetryAfter, checkedAt, TimeZoneInfo.Local);
                            // All probed definitions share the same Unavailable message and carry
                            // no public address or latency.
                            rows.AddRange(definitions.Select(definition =>
                                CreatePeldedexCaRow(definition, ExternalCheckStatus.Unavailable, message, checkedAt, null, null)));
                        }
                    }
                    // Rows the manager could not run are tagged with the peldedex.ca route so all
                    // rows from this test share one evidence route.
                    rows.AddRange(unavailableChecks.Select(row => row with { EvidenceRoute = "peldedex.ca" }));
                    return rows;
                },
                cancellationToken,
                true).ConfigureAwait(false);
        }

        // Only manual attempts resume the elevation gate, and this happens after the probe run
        // finishes, before the state lock is taken again.
        if (recordManualAttempt)
        {
            elevationGate.Resume();
        }
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var completedAtUtc = timeProvider.GetUtcNow();
            // State is read again because it may have changed while the lock was released. From
            // here on CancellationToken.None keeps a finished probe's result from being dropped
            // part way through the read and save.
            var currentState = await stateStore.GetAsync(completedAtUtc, CancellationToken.None).ConfigureAwait(false);
            // When no address was observed (no manager, no definitions, or a probe failure), the
            // stored public address is kept.
            var publicAddress = observedIpv4 ?? currentState.ExternalConnectivity.PublicAddress;
            if (observedIpv4 is not null)
            {
                // The observed address is cached with its completion time and also passed to
                // KnownPublicIpv4.
                _peldedexCaIpv4 = (observedIpv4, completedAtUtc);
                KnownPublicIpv4.Record(observedIpv4, completedAtUtc);
            }
            var completedState = currentState with
            {
                LastManualExternalTestAtUtc = recordManualAttempt
                    ? attemptAtUtc
                    : currentState.LastManualExternalTestAtUtc,
                ExternalConnectivity = MergeProfileExternalConnectivity(
                    priorExternalConnectivity,
                    currentState.ExternalConnectivity with
                    {
                        UpdatedAt = completedAtUtc.ToString("O", CultureInfo.InvariantCulture),
                        Checks = results
                    },
                    targetProfile.Id,
                    publicAddress)
            };
            await stateStore.SaveAsync(completedState, completedAtUtc, CancellationToken.None).ConfigureAwait(false);
            // Verification is recorded while the lock is still held, from the same connectivity
            // that was just saved.
            await RecordVerificationAtTestTimeAsync(
                targetProfile,
                targetEndpoints,
                completedState.ExternalConnectivity,
                completedAtUtc).ConfigureAwait(false);
            return completedState;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Example: a "peldedex-udp-echo" definition on port 27015 looks for the first response entry
    /// with protocol "udp" and port 27015. Missing entries, missing nonces or a mismatched reply
    /// all give Failed.
    /// </summary>
    internal static ExternalCheckResult ProjectPeldedexCaResult(
        ExternalCheckDefinition definition,
        PeldedexCaProbeResponse answer,
        DateTimeOffset checkedAtUtc)
    {
        var transport = definition.Protocol == "peldedex-udp-echo" ? "udp" : "tcp";
        var portResult = answer.Results.FirstOrDefault(result =>
            string.Equals(result.Protocol, transport, StringComparison.Ordinal) &&
            result.Port == definition.Port);
        var reply = portResult?.Reply;
        var expectedReply = definition.ExpectedReplyNonce;
        // Open needs both strings to be present and of equal length, followed by a fixed-time byte
        // compare of their ASCII forms.
        var open = reply is not null &&
                   expectedReply is not null &&
                   reply.Length == expectedReply.Length &&
                   CryptographicOperations.FixedTimeEquals(
                       Encoding.ASCII.GetBytes(reply),
                       Encoding.ASCII.GetBytes(expectedReply));
        // Latency is kept only when open. In that case portResult cannot be null, because a
        // non-null reply came from it.
        return CreatePeldedexCaRow(
            definition,
            open ? ExternalCheckStatus.Open : ExternalCheckStatus.Failed,
            string.Format(
                CultureInfo.InvariantCulture,
                open ? PeldedexCaOpenMessageFormat : PeldedexCaFailedMessageFormat,
                transport.ToUpperInvariant(),
                definition.Port),
            checkedAtUtc,
            answer.ObservedIpv4,
            open ? portResult!.LatencyMs : null);
    }

    /// <summary>
    /// Online is always false and RequiredWhenOnline always true. Only Failed rows are flagged and
    /// count one consecutive failure; Open and Unavailable rows count zero.
    /// </summary>
    private static ExternalCheckResult CreatePeldedexCaRow(
        ExternalCheckDefinition definition,
        ExternalCheckStatus status,
        string message,
        DateTimeOffset checkedAtUtc,
        string? publicIpv4,
        int? latencyMs)
    {
        return new ExternalCheckResult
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
            Status = status,
            Flagged = status == ExternalCheckStatus.Failed,
            Message = message,
            PublicAddress = publicIpv4 ?? string.Empty,
            CheckedAt = checkedAtUtc.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture),
            CheckedUnix = checkedAtUtc.ToUnixTimeSeconds(),
            LatencyMs = latencyMs,
            ConsecutiveFailures = status == ExternalCheckStatus.Failed ? 1 : 0,
            EvidenceRoute = "peldedex.ca"
        };
    }

    /// <summary>
    /// Example: RateLimited with a 45-minute wait at 22:00 local returns the today format with
    /// "22:45". At 23:30 the return is 00:15 on another date, so the tomorrow format is used. A
    /// 29-minute wait, no wait, or any other failure falls back to the generic text.
    /// </summary>
    internal static string DescribePeldedexCaFailure(
        PeldedexCaProbeFailure failure,
        TimeSpan? retryAfter,
        DateTimeOffset nowUtc,
        TimeZoneInfo zone)
    {
        if (failure != PeldedexCaProbeFailure.RateLimited ||
            retryAfter is not { } wait ||
            wait < PeldedexCaUsedUpThreshold)
        {
            return DescribePeldedexCaFailure(failure);
        }
        var localNow = TimeZoneInfo.ConvertTime(nowUtc, zone);
        var localReturn = TimeZoneInfo.ConvertTime(nowUtc + wait, zone);
        var returnTime = localReturn.ToString("HH:mm", CultureInfo.InvariantCulture);
        return string.Format(
            CultureInfo.InvariantCulture,
            localReturn.Date == localNow.Date ? PeldedexCaUsedUpTodayFormat : PeldedexCaUsedUpTomorrowFormat,
            returnTime);
    }

    internal static string DescribePeldedexCaFailure(PeldedexCaProbeFailure failure)
    {
        // Any failure value not listed, including values added later, maps to the unreachable
        // message.
        return failure switch
        {
            PeldedexCaProbeFailure.RateLimited => PeldedexCaRateLimitedMessage,
            PeldedexCaProbeFailure.Busy => PeldedexCaBusyMessage,
            PeldedexCaProbeFailure.Disabled => PeldedexCaDisabledMessage,
            PeldedexCaProbeFailure.AddressNotUsable => PeldedexCaAddressMessage,
            PeldedexCaProbeFailure.PortRefused => PeldedexCaPortRefusedMessage,
            PeldedexCaProbeFailure.Refused => PeldedexCaRefusedMessage,
            PeldedexCaProbeFailure.InvalidResponse => PeldedexCaInvalidMessage,
            _ => PeldedexCaUnreachableMessage
        };
    }

    /// <summary>
    /// Throws InvalidDataException when the resolver or the compiled V2 package is missing. After
    /// resolution, the resolved profile replaces the argument, so settings, ports and ids come from
    /// it.
    /// </summary>
    internal async Task<IReadOnlyList<ExternalCheckDefinition>> ResolveLiveExternalChecksAsync(
        ServerProfile profile,
        bool online,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var resolver = runtimeProfileResolver
                       ?? throw new InvalidDataException("Signed live external checks require the exact runtime package resolver.");
        var resolved = await resolver.ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
        var package = resolved.CompiledPackageV2
                      ?? throw new InvalidDataException("Signed live external checks require an exact compiled package.");
        profile = resolved.Profile;
        if (!package.Capabilities.SupportsExternalAccessTest)
        {
            // Packages without the external-test capability produce no live checks at all.
            return [];
        }
        // Compatibility boundary only: signed V2 packages that predate external-test support do not know this
        // newer, explicit projection surface.
        if (Version.Parse(package.Manifest.MinimumPeldedexVersion) < new Version(0, 9, 106))
        {
            return HistoricalLiveExternalChecks(package.Manifest.PackageId, profile, online);
        }
        var definitions = new List<ExternalCheckDefinition>();
        // Entries are walked in ordinal key order, so the definitions come out in a stable order
        // for a given package.
        foreach (var (firewallId, entry) in package.FirewallById.OrderBy(
                     pair => pair.Key, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!entry.LiveExternalCheck)
            {
                continue;
            }
            var condition = entry.When;
            // A missing setting compares as null against the expected value, so a conditional
            // entry is skipped unless the setting matches exactly.
            if (condition is not null &&
                !string.Equals(
                    profile.GameSettings.GetValueOrDefault(condition.SettingId),
                    condition.EqualsValue,
                    StringComparison.Ordinal))
            {
                continue;
            }
            var requirement = entry.Requirement;
            // Only inbound single-offset requirements that resolve to exactly one port are
            // accepted. One malformed flagged entry makes the whole resolution throw rather than
            // skipping it.
            if (requirement.Direction != FirewallDirection.Inbound ||
                requirement.StartOffset != requirement.EndOffset)
            {
                throw InvalidLiveExternalDeclaration();
            }
            var range = requirement.ResolvePortRange(profile.Network);
            if (range.StartPort != range.EndPort)
            {
                throw InvalidLiveExternalDeclaration();
            }
            // Port 8080 is skipped without error, even when the entry is otherwise valid.
            if (range.StartPort == 8080)
            {
                continue;
            }
            // TCP connect probes need a TCP requirement. A2S probes need a UDP requirement plus a
            // package probe with an A2S source and a responding match kind on the same port name
            // and offset. Any other pairing throws.
            var protocol = entry.ExternalProbe switch
            {
                GameAdapterExternalProbeKind.TcpConnect when requirement.Protocol == NetworkProtocol.Tcp =>
                    "tcp-connect",
                GameAdapterExternalProbeKind.SteamA2s when requirement.Protocol == NetworkProtocol.Udp &&
                package.ProbesById.Values.Any(probe =>
                    probe.SourceKind == GameAdapterProbeSourceKind.SteamA2s &&
                    probe.MatchKind is GameAdapterProbeMatchKind.SteamA2sResponding
                        or GameAdapterProbeMatchKind.SteamA2sInfoResponding &&
                    probe.PortId == requirement.PortName &&
                    probe.PortOffset == requirement.StartOffset) =>
                    "steam-a2s-udp",
                _ => throw InvalidLiveExternalDeclaration()
            };
            // The qualifier is the first 24 lowercase hex characters of SHA-256 over "archive
            // hash:firewall id". It stays the same for the same archive and entry, and the check
            // id then appends the profile id without hyphens.
            var qualifier = Convert.ToHexStringLower(
                SHA256.HashData(Encoding.UTF8.GetBytes(package.ArchiveSha256 + ":" + firewallId)))[..24];
            definitions.Add(new ExternalCheckDefinition
            {
                CheckId = $"v2-live-{qualifier}-{profile.Id:N}",
                ServerId = profile.Id.ToString("D"),
                ServerName = profile.DisplayName,
                DisplayName = requirement.DisplayName,
                Protocol = protocol,
                Port = range.StartPort,
                Online = online,
                Description = protocol == "steam-a2s-udp"
                    ? "Steam A2S query evidence for the exact declared endpoint; this does not prove gameplay joins."
                    : "TCP acceptance for the exact declared endpoint; this does not prove gameplay joins or any UDP path."
            });
        }
        return definitions;
    }

    /// <summary>
    /// Compatibility only for signed V2 packages predating external-test support. Only the legacy Icarus query
    /// and the WindRose direct endpoint may use this boundary; every other package uses the signed projection
    /// path above.
    /// </summary>
    private static IReadOnlyList<ExternalCheckDefinition> HistoricalLiveExternalChecks(
        string signedPackageId,
        ServerProfile profile,
        bool online)
    {
        // Icarus gets a single A2S definition on the profile's required "query" port.
        if (string.Equals(signedPackageId, "icarus", StringComparison.Ordinal))
        {
            return [CreateA2s(profile, "icarus-query", profile.Network.GetRequiredPort("query"), online,
                "Steam A2S query evidence; this does not prove Icarus gameplay joins.")];
        }
        // WindRose gets a check only when its profile has a "direct-connection" port. Without one,
        // or for any other package id, the list is empty.
        if (string.Equals(signedPackageId, "windrose", StringComparison.Ordinal) &&
            profile.Network.Ports.TryGetValue("direct-connection", out var windRosePort))
        {
            return
            [
                new ExternalCheckDefinition
                {
                    // This id omits the package hash, unlike the projected "v2-live-" ids.
                    CheckId = $"windrose-direct-tcp-{profile.Id:N}",
                    ServerId = profile.Id.ToString("D"),
                    ServerName = "WindRose",
                    DisplayName = "WindRose direct connection TCP",
                    Protocol = "tcp-connect",
                    Port = windRosePort,
                    Online = online,
                    Description = "TCP acceptance on WindRose's configured direct port. The same UDP port is proven separately by the one-use Peldedex nonce echo during a compatible native manual test, or by a real outside join test."
                }
            ];
        }
        return [];
    }

    /// <summary>
    /// Echo-protocol rows go to the legacy check. Every other row is current only if some live
    /// definition matches its server id (ignoring case), check id, protocol and port.
    /// </summary>
    private static bool IsCurrentExternalCheck(
        ServerProfile profile,
        ExternalCheckResult check,
        IReadOnlyList<ExternalCheckDefinition> liveChecks)
    {
        if (check.Protocol is "peldedex-tcp-echo" or "peldedex-udp-echo")
        {
            return IsCurrentLegacyExternalCheck(profile, check);
        }
        return liveChecks.Any(definition =>
            string.Equals(check.ServerId, definition.ServerId, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(check.CheckId, definition.CheckId, StringComparison.Ordinal) &&
            string.Equals(check.Protocol, definition.Protocol, StringComparison.Ordinal) &&
            check.Port == definition.Port);
    }

    /// <summary>
    /// Every rejected declaration throws this same exception type and message.
    /// </summary>
    private static InvalidDataException InvalidLiveExternalDeclaration()
    {
        return new InvalidDataException("The live external-check declaration does not match an exact reviewed endpoint.");
    }
}
