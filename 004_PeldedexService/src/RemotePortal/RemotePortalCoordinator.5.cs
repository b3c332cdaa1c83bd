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
        // The caller's profile is used only when its Id matches; otherwise the managed list is
        // searched, and a missing profile throws before any network work.
        var targetProfile = candidateProfile?.Id == profileId
            ? candidateProfile
            : _configurationProfileResolver.GetManagedServers().FirstOrDefault(item => item.Id == profileId)
              ?? throw new InvalidOperationException($"The requested Server profile does not exist: {profileId}");
        var supportsTemporaryEcho = TemporaryExternalEndpointManager.SupportsTemporaryEcho(targetProfile.Game);
        var capabilities = await GetCapabilitiesAsync(cancellationToken);
        if (capabilities.ManualProbeStartRequiresBlockedLocalTemporaryProbe)
        {
            throw new InvalidOperationException(
                "The certified Portal backend is paired with a running test listener that cannot prove remote reachability while blocked. Update and restart the Portal backend before starting an External Port Test.");
        }

        // The public IPv4 is looked up only when the capabilities omit it.
        var publicIpv4 = string.IsNullOrWhiteSpace(capabilities.PublicIpv4)
            ? await NetworkIdentityService.GetPublicIpv4Async(cancellationToken: cancellationToken)
            : capabilities.PublicIpv4;
        var configuration = RemotePortalConfiguration.Load(_configurationProvider.RemotePortalPath);
        var apiKey = RemotePortalBridgeRequestProtector.Protect(
            configuration,
            _apiCredentialStore.ReadApiKey(),
            _logger);

        Func<IReadOnlyList<ExternalCheckDefinition>, IReadOnlyList<ExternalCheckResult>, CancellationToken, Task<RemotePortalBridgeResponse>> postProbeAsync =
            async (temporaryChecks, unavailableChecks, callbackCancellationToken) =>
            {
                // Checks are rebuilt inside the callback and matched by the profile Id in "D"
                // format with ordinal comparison.
                var serverChecks = (await BuildExternalChecksAsync(callbackCancellationToken).ConfigureAwait(false))
                    .Where(check => string.Equals(check.ServerId, targetProfile.Id.ToString("D"), StringComparison.Ordinal))
                    .ToArray();
                // With temporary echo, offline server checks are dropped because temporary
                // listeners cover those ports instead.
                var checks = supportsTemporaryEcho
                    ? serverChecks.Where(check => check.Online).Concat(temporaryChecks).ToArray()
                    : serverChecks.Concat(temporaryChecks).ToArray();
                if (checks.Length > MaximumWireCompatibleExternalChecks)
                {
                    throw new InvalidDataException("The exact external-check set exceeds the compatible Portal bound.");
                }

                // With no checks, no request is sent and the result reports NotConfigured.
                var response = checks.Length == 0
                    ? capabilities with { ExternalConnectivity = ExternalConnectivityState.NotConfigured(publicIpv4) }
                    : NormalizeManualProbeResponse(
                        await client.PostAsync(configuration, apiKey, new RemotePortalBridgeRequest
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
                return MergeUnavailableManualChecks(response, unavailableChecks, publicIpv4);
            };

        // The probe budget bounds only the Portal request; starting the temporary listeners above
        // uses the caller's token alone.
        using var callbackTimeoutCts = new CancellationTokenSource(probeBudget);
        using var callbackLinkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, callbackTimeoutCts.Token);
        // Disposal of this `using` runs after the finally block below, so temporary listeners stay
        // up while the detached final merge is sent.
        using var temporaryProbe = new TemporaryExternalEndpointManager(_logger);
        var sendFinalMergeRequest = false;
        try
        {
            var temporaryChecks = supportsTemporaryEcho
                ? await temporaryProbe.StartProfileProbeAsync(targetProfile, configuration, publicIpv4, cancellationToken)
                : [];
            var reason = supportsTemporaryEcho
                ? null
                : $"Temporary External Port Testing is not available for this Game type: {targetProfile.Game.DisplayName}.";
            // Without echo support, TCP and UDP on the game port are marked unavailable with the
            // reason.
            var unavailableChecks = supportsTemporaryEcho
                ? temporaryProbe.CreateAllUnavailableResultsFor(targetProfile)
                : new[] { (NetworkProtocol.Tcp, targetProfile.GamePort), (NetworkProtocol.Udp, targetProfile.GamePort) }
                    .Select(endpoint => TemporaryExternalEndpointManager.CreateProfileUnavailableResult(
                        targetProfile,
                        endpoint.Item1,
                        endpoint.Item2,
                        reason!))
                    .ToArray();
            // A final merge is only needed when temporary listeners were actually started.
            sendFinalMergeRequest = temporaryChecks.Count > 0;

            _ipcHost.PublishServerExternalPortCheckpoint(supportsTemporaryEcho
                ? "The local Game port is blocked and temporary listeners are active; preparing the Portal verification request."
                : reason!);

            // Blocked-port verification can take longer than ordinary managed reads.
            // Pass a callback-scoped cancellation token into the bridge transport
            // rather than relying on its default request timeout.
            return await postProbeAsync(temporaryChecks, unavailableChecks, callbackLinkedCts.Token);
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("The bounded server external connectivity probe for {ProfileId} stopped before the Portal acknowledged it.", profileId);
            // After cancellation the final merge is skipped, even though listeners may have
            // started.
            sendFinalMergeRequest = false;
            throw;
        }
        finally
        {
            // This runs after success or a non-cancellation failure, and uses its own 10-second
            // token so the caller's cancellation cannot stop it.
            if (sendFinalMergeRequest)
            {
                using var finalMergeCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                try
                {
                    await temporaryProbe.SendDetachedFinalMergeAsync(
                        client,
                        configuration,
                        apiKey,
                        targetProfile,
                        capabilities,
                        publicIpv4,
                        finalMergeCts.Token);
                }
                catch (Exception exception) when (exception is HttpRequestException
                    or TimeoutException
                    or OperationCanceledException)
                {
                    _logger.LogWarning(exception, "The bounded final exact-result merge for profile {ProfileId} failed; the Portal retained service-state data plus honest inconclusive rows.", profileId);
                }
            }
        }
    }
}
