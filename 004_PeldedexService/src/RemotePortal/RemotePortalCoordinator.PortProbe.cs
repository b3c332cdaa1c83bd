/*
 * Runs a manual external-port test for one server profile and stores its outcome. The profile is
 * resolved, the Portal must be enabled and an API key validated, and the public IPv4 is looked up
 * before any test starts. Under a one-at-a-time gate, the postProbeAsync callback is run either by
 * the temporary endpoint manager or directly with pre-built unavailable results. The callback
 * builds this server's checks, posts one probe request to the Portal and merges in the unavailable
 * results. Afterwards the connectivity is merged into stored state under _gate, and verification
 * is recorded with the same completion time.
 */
using System.Net.Http.Json;
using System.Reflection;
using Peldedex.Core;
using Peldedex.Core.Configuration;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.RemotePortal;
using Peldedex.Service.ManagedPorts;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Peldedex.Service.RemotePortal;

internal sealed partial class RemotePortalCoordinator
{
    public async Task<RemotePortalBridgeResponse> ProbeServerExternalPortAsync(
        Guid profileId,
        ServerProfile? candidateProfile,
        TimeSpan probeBudget,
        CancellationToken cancellationToken)
    {
        // The caller's profile is used only when its Id matches; otherwise the supervisor's profile
        // is read, and a missing profile throws before any network work.
        var targetProfile = candidateProfile?.Id == profileId
            ? candidateProfile
            : await supervisor.GetProfileAsync(profileId, cancellationToken).ConfigureAwait(false);
        // True when the profile has at least one code-owned endpoint; this decides whether the
        // endpoint manager runs and whether offline server checks are dropped.
        var supportsTemporaryEcho = TemporaryEndpointHelperCommand.GetCodeOwnedEndpoints(targetProfile).Count > 0;
        var configuration = await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
        // Checked after the profile is resolved, so an unknown profile fails before a disabled
        // Portal is reported.
        if (!configuration.Enabled)
        {
            throw new InvalidOperationException("The Remote Portal is off, so it cannot test this server's external ports.");
        }

        var apiKey = await secretStore.GetApiKeyAsync(cancellationToken).ConfigureAwait(false);
        // The key is validated before the public address lookup and before either gate is taken.
        ValidateApiKey(apiKey);
        var publicIpv4 = await GetPublicIpv4Async(configuration, cancellationToken).ConfigureAwait(false);

        // The callback receives temporary checks and unavailable results from whichever path runs
        // it, and uses its own token so the probe budget applies inside it.
        Func<IReadOnlyList<ExternalCheckDefinition>, IReadOnlyList<ExternalCheckResult>, CancellationToken, Task<RemotePortalBridgeResponse>> postProbeAsync =
            async (temporaryChecks, unavailableChecks, callbackCancellationToken) =>
            {
                // ServerId must equal the profile Id in "D" form (hyphenated, no braces) under
                // ordinal comparison, or the check is not this server's.
                var serverChecks = (await BuildExternalChecksAsync(callbackCancellationToken).ConfigureAwait(false))
                    .Where(check => string.Equals(check.ServerId, targetProfile.Id.ToString("D"), StringComparison.Ordinal))
                    .ToArray();
                // For example, 3 server checks with 1 online plus 2 temporary checks give 3 checks
                // with echo support, or 5 without it.
                var checks = supportsTemporaryEcho
                    ? serverChecks.Where(check => check.Online).Concat(temporaryChecks).ToArray()
                    : serverChecks.Concat(temporaryChecks).ToArray();
                // The bound is applied to the combined set before any request is sent.
                if (checks.Length > MaximumWireCompatibleExternalChecks)
                {
                    throw new InvalidDataException("The exact external-check set exceeds the compatible Portal bound.");
                }

                // An empty set skips the Portal call entirely but still yields a successful
                // response.
                var response = checks.Length == 0
                    ? new RemotePortalBridgeResponse { Success = true, Message = string.Empty, ExternalConnectivity = ExternalConnectivityState.NotConfigured(publicIpv4) }
                    : NormalizeManualProbeResponse(
                        await client.PostAsync(configuration, apiKey!, new RemotePortalBridgeRequest
                        {
                            Type = "probe",
                            ManagerVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown",
                            BridgeVersion = "Peldedex-2",
                            PublicIpv4 = publicIpv4,
                            ExternalChecks = checks,
                            ForceExternalCheck = true
                        }, callbackCancellationToken).ConfigureAwait(false),
                        checks,
                        publicIpv4);
                // Unavailable results are merged whether the response came from the Portal or from
                // the empty-set shortcut.
                return MergeUnavailableManualChecks(response, unavailableChecks, publicIpv4);
            };

        // The probe budget bounds the listener lease and the Portal request together.
        using var callbackTimeoutCts = new CancellationTokenSource(probeBudget);
        // Either the caller's cancellation or expiry of the budget cancels the callback's token.
        using var callbackLinkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, callbackTimeoutCts.Token);
        // One manual test runs at a time; while it runs, the heartbeat leaves the echo evidence
        // alone and the server's row reports the test as in progress.
        RemotePortalBridgeResponse response;
        // Only the caller's token applies here, so time spent waiting for another test does not
        // use up this probe's budget.
        await _manualExternalGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        Interlocked.Exchange(ref _manualExternalInProgress, 1);
        // Only the key's presence matters here; the stored value is always 0.
        _manualExternalProfiles[profileId] = 0;
        try
        {
            // The reason is null only when the manager exists and the profile has code-owned
            // endpoints; the manager's absence takes precedence.
            var reason = temporaryEndpointManager is null
                ? "Peldedex's local temporary endpoint manager is unavailable, so this exact router path was not tested. No router or game failure is inferred."
                : supportsTemporaryEcho
                    ? null
                    : "This server has no fixed external port for Temporary External Port Testing.";
            // Without the endpoint manager, the server's endpoints are marked unavailable with the
            // reason and only its live checks are sent.
            response = reason is null
                ? await temporaryEndpointManager!.RunForProfileAsync(profileId, postProbeAsync, callbackLinkedCts.Token).ConfigureAwait(false)
                : await postProbeAsync(
                    [],
                    TemporaryEndpointHelperCommand.GetCodeOwnedEndpoints(targetProfile)
                        .Select(endpoint => TemporaryExternalEndpointManager.CreateProfileUnavailableResult(
                            targetProfile,
                            endpoint.Protocol,
                            endpoint.Port,
                            reason))
                        .ToArray(),
                    callbackLinkedCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // After logging, the cancellation is rethrown, so nothing is saved; the finally block
            // still releases the gate.
            logger.LogWarning("The bounded server external connectivity probe for {ProfileId} stopped before the Portal acknowledged it.", profileId);
            throw;
        }
        finally
        {
            // Teardown runs in reverse of setup, and the gate is released last.
            _manualExternalProfiles.TryRemove(profileId, out _);
            Interlocked.Exchange(ref _manualExternalInProgress, 0);
            _manualExternalGate.Release();
        }

        // This server's rows replace its earlier ones in the stored state; other servers' rows
        // stay. Results that already came back are saved even if the caller has gone.
        var completedAtUtc = timeProvider.GetUtcNow();
        // A response without connectivity is stored as NotConfigured for the current public
        // address.
        var connectivity = response.ExternalConnectivity ?? ExternalConnectivityState.NotConfigured(publicIpv4);
        // _gate guards the read-modify-write of stored state and is separate from the manual-test
        // gate.
        await _gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            var state = await stateStore.GetAsync(completedAtUtc, CancellationToken.None).ConfigureAwait(false);
            await stateStore.SaveAsync(
                state with
                {
                    ExternalConnectivity = MergeProfileExternalConnectivity(state.ExternalConnectivity, connectivity, profileId, publicIpv4 ?? string.Empty),
                    LastManualExternalTestAtUtc = completedAtUtc
                },
                completedAtUtc,
                CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }

        // Runs after _gate is released and reuses the timestamp saved in state.
        await RecordVerificationAtTestTimeAsync(
            targetProfile,
            TemporaryEndpointHelperCommand.GetCodeOwnedEndpoints(targetProfile).ToArray(),
            connectivity,
            completedAtUtc).ConfigureAwait(false);
        // The caller gets the response itself, not the merged stored state.
        return response;
    }
}
