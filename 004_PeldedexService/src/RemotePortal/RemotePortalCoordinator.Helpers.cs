using System.Diagnostics.CodeAnalysis;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.RemotePortal;
using Peldedex.Service.ManagedPorts;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.RemotePortal;

internal sealed partial class RemotePortalCoordinator
{
    /// <summary>1 while an automatic external test cycle runs; changed only through Interlocked.</summary>
    private int _automaticExternalCycleRunning;

    /// <summary>
    /// The same rule the portal client applies before signing: a key that is blank, longer than
    /// 512 characters or holds control characters is refused.
    /// </summary>
    private static void ValidateApiKey([NotNull] string? apiKey)
    {
        if (string.IsNullOrWhiteSpace(apiKey) || apiKey.Length > 512 || apiKey.Any(char.IsControl))
            throw new InvalidOperationException("A Remote Portal API key is required before the bridge can connect.");
    }

    /// <summary>A stored key counts only when it can be read and passes <see cref="ValidateApiKey"/>.</summary>
    private async Task<bool> HasUsableApiKeyAsync(CancellationToken cancellationToken)
    {
        try
        {
            ValidateApiKey(await secretStore.GetApiKeyAsync(cancellationToken).ConfigureAwait(false));
            return true;
        }
        catch (Exception exception) when (exception is System.Security.Cryptography.CryptographicException or InvalidOperationException)
        {
            return false;
        }
    }

    /// <summary>Cuts a value the Portal sent to at most <paramref name="maximumLength"/> characters.</summary>
    private static string? Bound(string? value, int maximumLength) =>
        value is null || value.Length <= maximumLength ? value : value[..maximumLength];

    /// <summary>
    /// The stored detail names only the kind of transport failure, never the Portal's own text or
    /// anything from the request.
    /// </summary>
    private static string SanitizeFailure(Exception exception) =>
        exception switch
        {
            OperationCanceledException or TimeoutException => "The Remote Portal did not answer in time.",
            HttpRequestException => $"The Remote Portal could not be reached ({RemotePortalTransportDiagnostics.Classify(exception)}).",
            InvalidDataException => "The Remote Portal sent an answer Peldedex could not accept.",
            _ => $"The Remote Portal bridge failed ({exception.GetType().Name}).",
        };

    /// <summary>Without an installation status store every server counts as installed.</summary>
    private Task<bool> IsInstalledAsync(ServerProfile profile, CancellationToken cancellationToken)
        => installationStatusStore is null
            ? Task.FromResult(true)
            : InstalledGamePackageEligibility.IsInstalledAsync(installationStatusStore, profile, cancellationToken);

    /// <summary>The outside port tester is used whenever this Service was given one.</summary>
    private Task<bool> UsesPeldedexCaAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(peldedexCaClient is not null);
    }

    /// <summary>
    /// peldedex.ca first; otherwise the Remote Portal, only while it is on, connected and holds a
    /// usable key; otherwise no route.
    /// </summary>
    private static ExternalPortTestRoute ResolveExternalTestRoute(
        bool usesPeldedexCa,
        RemotePortalConfiguration configuration,
        RemotePortalConnectionState connectionState,
        bool usableApiKey) =>
        usesPeldedexCa
            ? ExternalPortTestRoute.PeldedexCa
            : configuration.Enabled && usableApiKey && connectionState == RemotePortalConnectionState.Connected
                ? ExternalPortTestRoute.RemotePortal
                : ExternalPortTestRoute.None;

    /// <summary>
    /// A stored echo row is current only while its id is the exact one for a code-owned endpoint
    /// of the profile.
    /// </summary>
    private static bool IsCurrentLegacyExternalCheck(ServerProfile profile, ExternalCheckResult check)
    {
        var protocol = check.Protocol == "peldedex-udp-echo" ? NetworkProtocol.Udp : NetworkProtocol.Tcp;
        return string.Equals(check.ServerId, profile.Id.ToString("D"), StringComparison.OrdinalIgnoreCase)
            && string.Equals(check.CheckId, EchoCheckId(profile, protocol, check.Port), StringComparison.Ordinal)
            && TemporaryEndpointHelperCommand.GetCodeOwnedEndpoints(profile).Contains((protocol, check.Port));
    }

    /// <summary>
    /// A running server whose ports were verified before this run keeps that result: its echo rows
    /// read as open with <see cref="VerifiedBeforeRunMessage"/>. Returns the servers so covered.
    /// </summary>
    private async Task<(ExternalConnectivityState Connectivity, IReadOnlySet<Guid> Covered)> ApplyProcessBoundVerificationAsync(
        ExternalConnectivityState connectivity,
        CancellationToken cancellationToken)
    {
        var covered = new HashSet<Guid>();
        var checks = connectivity.Checks.ToList();
        foreach (var server in await supervisor.ListAsync(cancellationToken).ConfigureAwait(false))
        {
            ServerProfile profile;
            ExternalVerificationStore.Verification? verification;
            try
            {
                profile = await supervisor.GetProfileAsync(server.ProfileId, cancellationToken).ConfigureAwait(false);
                var persisted = await supervisor.GetPersistedStatusAsync(server.ProfileId, cancellationToken).ConfigureAwait(false);
                verification = await ObserveExternalVerificationAsync(profile, persisted, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogDebug("Verification for profile {ProfileId} skipped ({ExceptionType})", server.ProfileId, exception.GetType().Name);
                continue;
            }
            if (verification is null)
            {
                continue;
            }

            covered.Add(profile.Id);
            foreach (var (protocol, port) in TemporaryEndpointHelperCommand.GetCodeOwnedEndpoints(profile))
            {
                if (!verification.Endpoints.Contains(ExternalVerificationStore.EndpointKey(protocol, port), StringComparer.Ordinal))
                {
                    continue;
                }
                var id = EchoCheckId(profile, protocol, port);
                var index = checks.FindIndex(check => string.Equals(check.CheckId, id, StringComparison.Ordinal));
                if (index >= 0)
                {
                    checks[index] = checks[index] with
                    {
                        Status = ExternalCheckStatus.Open,
                        Flagged = false,
                        IsStale = false,
                        Message = VerifiedBeforeRunMessage,
                    };
                }
            }
        }

        return (connectivity with { Checks = checks }, covered);
    }

    /// <summary>
    /// With the outside port tester, every installed server's fixed port that has no row yet gets a
    /// pending "not tested yet" row, and a state with no rows at all says how the tests run.
    /// </summary>
    private async Task<ExternalConnectivityState> AugmentExternalConnectivityAsync(
        ExternalConnectivityState connectivity,
        bool usesPeldedexCa,
        CancellationToken cancellationToken)
    {
        if (!usesPeldedexCa)
        {
            return connectivity;
        }

        var checks = connectivity.Checks.ToList();
        foreach (var server in await supervisor.ListAsync(cancellationToken).ConfigureAwait(false))
        {
            ServerProfile profile;
            try
            {
                profile = await supervisor.GetProfileAsync(server.ProfileId, cancellationToken).ConfigureAwait(false);
                if (!await IsInstalledAsync(profile, cancellationToken).ConfigureAwait(false))
                {
                    continue;
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogDebug("Profile {ProfileId} left out of the port test rows ({ExceptionType})", server.ProfileId, exception.GetType().Name);
                continue;
            }

            foreach (var (protocol, port) in TemporaryEndpointHelperCommand.GetCodeOwnedEndpoints(profile)
                         .OrderBy(endpoint => endpoint.Protocol)
                         .ThenBy(endpoint => endpoint.Port))
            {
                var id = EchoCheckId(profile, protocol, port);
                if (checks.Any(check => string.Equals(check.CheckId, id, StringComparison.Ordinal)))
                {
                    continue;
                }
                checks.Add(TemporaryExternalEndpointManager.CreateProfileUnavailableResult(profile, protocol, port, PeldedexCaNotTestedMessage) with
                {
                    Status = ExternalCheckStatus.Pending,
                    Flagged = false,
                    EvidenceRoute = ExternalEvidenceRoutes.PeldedexCa,
                });
            }
        }

        return checks.Count == 0
            ? connectivity with { Message = PeldedexCaNoChecksMessage }
            : connectivity with { Checks = checks };
    }

    /// <summary>
    /// Before the supervisor restarts a crashed server, tests its fixed ports from outside while
    /// they are free, within <paramref name="budget"/>. Returns a one-line summary, or null when no
    /// route or port can be tested or the test did not finish in time.
    /// </summary>
    internal async Task<string?> TryRunCrashRecoveryExternalCheckAsync(Guid profileId, TimeSpan budget, CancellationToken cancellationToken)
    {
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        bounded.CancelAfter(budget);
        try
        {
            var usesPeldedexCa = await UsesPeldedexCaAsync(bounded.Token).ConfigureAwait(false);
            if (!usesPeldedexCa && !(await configurationStore.GetAsync(bounded.Token).ConfigureAwait(false)).Enabled)
            {
                return null;
            }

            var profile = await supervisor.GetProfileAsync(profileId, bounded.Token).ConfigureAwait(false);
            var endpoints = TemporaryEndpointHelperCommand.GetCodeOwnedEndpoints(profile)
                .OrderBy(endpoint => endpoint.Protocol)
                .ThenBy(endpoint => endpoint.Port)
                .ToArray();
            if (endpoints.Length == 0)
            {
                return null;
            }

            var connectivity = usesPeldedexCa
                ? (await TestExternalAccessViaPeldedexCaAsync(profile, endpoints, recordManualAttempt: false, bounded.Token).ConfigureAwait(false)).ExternalConnectivity
                : (await ProbeServerExternalPortAsync(profileId, profile, budget, bounded.Token).ConfigureAwait(false)).ExternalConnectivity;
            var open = endpoints.Count(endpoint => connectivity?.Checks.Any(check =>
                string.Equals(check.CheckId, EchoCheckId(profile, endpoint.Protocol, endpoint.Port), StringComparison.Ordinal) &&
                check.Status == ExternalCheckStatus.Open) == true);
            return $"{open} of {endpoints.Length} fixed port(s) answered from outside";
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            logger.LogWarning(
                "The external port check before restarting {ProfileId} did not complete ({ExceptionType})",
                profileId,
                exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Retests, in the background, the fixed ports of each stopped, installed server that is due:
    /// a passed server again after the refresh interval, a failed one after a retry interval that
    /// doubles with each failure up to its maximum. The outside port tester takes one server a
    /// cycle and keeps its minimum gap and holdoff; the Remote Portal runs only while it is on.
    /// </summary>
    internal async Task RunAutomaticExternalTestCycleAsync(CancellationToken cancellationToken)
    {
        // The Remote Portal loop and the outside tester's loop both drive this cycle; one runs at a
        // time and the other skips its turn.
        if (Interlocked.Exchange(ref _automaticExternalCycleRunning, 1) != 0)
        {
            return;
        }
        try
        {
            await RunAutomaticExternalTestCycleCoreAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            Interlocked.Exchange(ref _automaticExternalCycleRunning, 0);
        }
    }

    private async Task RunAutomaticExternalTestCycleCoreAsync(CancellationToken cancellationToken)
    {
        var usesPeldedexCa = await UsesPeldedexCaAsync(cancellationToken).ConfigureAwait(false);
        if (!usesPeldedexCa && !(await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false)).Enabled)
        {
            return;
        }

        var now = timeProvider.GetUtcNow();
        if (usesPeldedexCa && now.UtcTicks < Interlocked.Read(ref _peldedexCaNotBeforeUtcTicks))
        {
            return;
        }
        if (usesPeldedexCa && !_automaticExternalAttempts.IsEmpty &&
            now - _automaticExternalAttempts.Values.Max() < PeldedexCaMinimumAutomaticGap)
        {
            return;
        }

        foreach (var server in await supervisor.ListAsync(cancellationToken).ConfigureAwait(false))
        {
            if (_manualExternalProfiles.ContainsKey(server.ProfileId))
            {
                continue;
            }

            try
            {
                var profile = await supervisor.GetProfileAsync(server.ProfileId, cancellationToken).ConfigureAwait(false);
                var persisted = await supervisor.GetPersistedStatusAsync(server.ProfileId, cancellationToken).ConfigureAwait(false);
                var endpoints = TemporaryEndpointHelperCommand.GetCodeOwnedEndpoints(profile)
                    .OrderBy(endpoint => endpoint.Protocol)
                    .ThenBy(endpoint => endpoint.Port)
                    .ToArray();
                if (endpoints.Length == 0 ||
                    !Supervisor.GameServerSupervisor.IsAuthoritativelyStopped(persisted) ||
                    !await IsInstalledAsync(profile, cancellationToken).ConfigureAwait(false))
                {
                    continue;
                }

                var failures = _automaticExternalFailures.GetValueOrDefault(profile.Id);
                var interval = failures == 0
                    ? usesPeldedexCa ? PeldedexCaRefreshInterval : AutomaticExternalRefreshInterval
                    : RetryInterval(
                        usesPeldedexCa ? PeldedexCaRetryInterval : AutomaticExternalRetryInterval,
                        usesPeldedexCa ? PeldedexCaMaximumRetryInterval : MaximumAutomaticExternalRetryInterval,
                        failures);
                if (_automaticExternalAttempts.TryGetValue(profile.Id, out var lastAttempt) && now - lastAttempt < interval)
                {
                    continue;
                }

                _automaticExternalAttempts[profile.Id] = now;
                var connectivity = usesPeldedexCa
                    ? (await TestExternalAccessViaPeldedexCaAsync(profile, endpoints, recordManualAttempt: false, cancellationToken).ConfigureAwait(false)).ExternalConnectivity
                    : (await ProbeServerExternalPortAsync(profile.Id, profile, PreStartExternalTestTimeout, cancellationToken).ConfigureAwait(false)).ExternalConnectivity;
                var passed = connectivity is not null && endpoints.All(endpoint => connectivity.Checks.Any(check =>
                    string.Equals(check.CheckId, EchoCheckId(profile, endpoint.Protocol, endpoint.Port), StringComparison.Ordinal) &&
                    check.Status == ExternalCheckStatus.Open));
                if (passed)
                {
                    _automaticExternalFailures.TryRemove(profile.Id, out _);
                }
                else
                {
                    _automaticExternalFailures[profile.Id] = failures + 1;
                }
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _automaticExternalFailures.AddOrUpdate(server.ProfileId, 1, (_, count) => count + 1);
                logger.LogWarning(
                    "The automatic external port test for profile {ProfileId} failed ({ExceptionType})",
                    server.ProfileId,
                    exception.GetType().Name);
            }

            if (usesPeldedexCa && _automaticExternalAttempts.TryGetValue(server.ProfileId, out var attempted) && attempted == now)
            {
                return;
            }
        }
    }

    /// <summary>The first retry waits <paramref name="first"/>; each further failure doubles it, up to <paramref name="maximum"/>.</summary>
    private static TimeSpan RetryInterval(TimeSpan first, TimeSpan maximum, int failures)
    {
        var interval = first;
        for (var count = 1; count < failures && interval < maximum; count++)
        {
            interval += interval;
        }
        return interval < maximum ? interval : maximum;
    }
}
