/*
 * Runs the outbound Remote Portal bridge. It reads the stored configuration and the protected API
 * key, posts sync, probe or ping requests through the portal client, and saves the resulting
 * connection and external-connectivity state. RunBridgeCycleAsync, SaveAsync and TestAsync all
 * wait on one semaphore, so exchanges, configuration saves and key replacement never overlap;
 * GetStatusAsync reads without it. Each operation loads state from the state store, changes it
 * through record `with` copies, and saves the copy, except TestAsync, which only returns it. The
 * public constructor also registers the pre-start external test hook on the supervisor, which ties
 * server starts to this coordinator.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.IO.Pipes;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using Peldedex.Core.Ipc;
using Peldedex.Core.Persistence;
using Peldedex.Core.RemotePortal;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.RemotePortal;

/// <summary>
/// Owns the single Manager-initiated HTTPS bridge for the optional Remote Portal.
/// The API key persists only in the Service's protected secret store; every exchange is stateless.
/// </summary>
internal sealed partial class RemotePortalCoordinator
{
    private readonly IRemotePortalConfigurationStore configurationStore;
    private readonly RemotePortalStateStore stateStore;
    /// <summary>
    /// Built from the state store's Paths rather than injected, so verification records live
    /// wherever that store keeps its files.
    /// </summary>
    private readonly ManagedPorts.ExternalVerificationStore verificationStore;
    private readonly RemotePortalSecretStore secretStore;
    private readonly IRemotePortalClient client;
    private readonly Supervisor.GameServerSupervisor supervisor;
    private readonly GamePackageInstallationStatusStore installationStatusStore;
    private readonly TimeProvider timeProvider;
    private readonly Microsoft.Extensions.Logging.ILogger<RemotePortalCoordinator> logger;
    /// <summary>
    /// One-slot semaphore taken by RunBridgeCycleAsync, SaveAsync and TestAsync, so at most one of
    /// them touches the key, configuration or saved state at a time.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SemaphoreSlim _manualExternalGate = new(1, 1);
    private readonly ConcurrentDictionary<Guid, byte> _manualExternalProfiles = [];
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _automaticExternalAttempts = [];
    private readonly ConcurrentDictionary<Guid, int> _automaticExternalFailures = [];
    private readonly TemporaryExternalEndpointManager temporaryEndpointManager;
    private readonly IRemotePortalUpdateCoordinator portalUpdater;
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _lastObservedRunningAtUtc = [];
    private readonly ConcurrentDictionary<Guid, (int Pid, DateTimeOffset Started, DateTimeOffset ObservedAt)> _lastObservedProcess = [];
    internal const string SecurityNotice =
        "Public IPv4 discovery is evidence only because the Portal's wire-compatible bridge " +
        "trusts CF-Connecting-IP; keep the PHP origin restricted to Cloudflare. Package checks " +
        "are code-owned. A positive Steam A2S check proves only its query endpoint. Peldedex's " +
        "pre-start TCP/UDP nonce-echo runs only after a compatible Peldedex Portal advertises both " +
        "protocols, never shares a running game's socket, and proves only that the router path reached Peldedex.";
    /// <summary>
    /// Read with Volatile.Read in RunBridgeCycleAsync; any nonzero value makes the heartbeat send
    /// no external checks.
    /// </summary>
    private int _manualExternalInProgress;
    private long _portalUpdaterGeneration;
    private DateTimeOffset? _sessionStartedAtUtc;
    /// <summary>
    /// SaveAsync clears this after every successful save, so the next exchange does not reuse an
    /// address cached under the previous settings.
    /// </summary>
    private CachedIpv4? _cachedIpv4;
    internal const string VerifiedBeforeRunMessage =
        "Verified before this server started. The exact port test cannot run while the game owns this port, " +
        "so Peldedex keeps that result, including across a Peldedex update or restart; it tests again as soon as the server stops.";
    private readonly RemotePortalBridgeSessionMeter bridgeSession;
    private readonly ManagedPorts.ManagedPortsCoordinator? managedPorts;
    private readonly GameAdapters.GameAdapterRuntimeProfileResolver? runtimeProfileResolver;
    private readonly Firewall.ExternalTestElevationGate elevationGate;
    private readonly Firewall.IElevatedBrokerWarmup? brokerWarmup;

    // Operational copy that leads each check's actionable message. Wording is
    // deliberately shared across games and protocols - never name a game.
    internal const string PeldedexCaOpenMessageFormat =
        "This PC was reached from the internet on {0} port {1}. " +
        "This proves the router and Windows Firewall path only, not the game itself or a gameplay join.";
    internal const string PeldedexCaFailedMessageFormat =
        "The outside test got no answer from this PC on {0} port {1}. " +
        "The port is not reachable from the internet: check the port forward on your router.";
    internal const string PeldedexCaUnreachableMessage =
        "The outside port tester could not be reached, so this port was not tested. " +
        "This says nothing about your router or the game.";
    internal const string PeldedexCaRateLimitedMessage =
        "The outside port tester asked Peldedex to wait before testing again, so this port was not tested. " +
        "This says nothing about your router or the game.";
    /// <summary>
    /// Both used-up formats below are built from this prefix by constant concatenation, so editing
    /// it changes both messages.
    /// </summary>
    internal const string PeldedexCaUsedUpPrefix =
        "Today's outside port tests for this PC are used up.";
    internal const string PeldedexCaUsedUpTodayFormat =
        PeldedexCaUsedUpPrefix + " They come back at {0}.";
    internal const string PeldedexCaUsedUpTomorrowFormat =
        PeldedexCaUsedUpPrefix + " They come back tomorrow at {0}.";
    internal const string PeldedexCaBusyMessage =
        "The outside port tester is busy right now, so this port was not tested. " +
        "This says nothing about your router or the game.";
    internal const string PeldedexCaDisabledMessage =
        "Outside port testing is switched off for now, so this port was not tested. " +
        "This says nothing about your router or the game.";
    internal const string PeldedexCaAddressMessage =
        "The outside port tester could not tell this PC's public IPv4 address " +
        "(a proxy, a VPN or an IPv6-only connection is in the way), so this port was not tested. " +
        "This says nothing about your router or the game.";
    internal const string PeldedexCaPortRefusedMessage =
        "The outside port tester does not test this port number, so this port was not tested. " +
        "This says nothing about your router or the game.";
    internal const string PeldedexCaRefusedMessage =
        "The outside port tester did not accept this test, so this port was not tested. " +
        "This says nothing about your router or the game.";
    internal const string PeldedexCaInvalidMessage =
        "The outside port tester returned an answer Peldedex could not verify, " +
        "so this port was not tested. This says nothing about your router or the game.";

    /// <summary>
    /// Not readonly, unlike most dependencies here; the constructors store whatever was passed,
    /// including null.
    /// </summary>
    private IPeldedexCaPortTestClient? peldedexCaClient;
    private (string Address, DateTimeOffset ObservedAtUtc)? _peldedexCaIpv4;
    private long _peldedexCaNotBeforeUtcTicks;

    internal const string PeldedexCaNotTestedMessage =
        "Not tested yet. Use Retry External Ports on this server's tile.";
    internal const string PeldedexCaNoChecksMessage =
        "No external port checks have run yet. Peldedex tests each stopped game server's ports from outside your network.";

    private const int MaximumWireCompatibleExternalChecks = 10;

    /// <summary>
    /// Required dependencies throw ArgumentNullException when null. The optional ones may remain
    /// null, because the `!` operator only silences the nullable warning and does not change the
    /// value at runtime. elevationGate falls back to a new instance. Registering the pre-start hook
    /// is the final step, after every field is assigned.
    /// </summary>
    public RemotePortalCoordinator(
        IRemotePortalConfigurationStore configurationStore,
        RemotePortalStateStore stateStore,
        RemotePortalSecretStore secretStore,
        IRemotePortalClient client,
        Supervisor.GameServerSupervisor supervisor,
        GamePackageInstallationStatusStore installationStatusStore,
        TimeProvider timeProvider,
        Microsoft.Extensions.Logging.ILogger<RemotePortalCoordinator> logger,
        IRemotePortalUpdateCoordinator? portalUpdater = null,
        TemporaryExternalEndpointManager? temporaryEndpointManager = null,
        ManagedPorts.ManagedPortsCoordinator? managedPorts = null,
        GameAdapters.GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null,
        Firewall.ExternalTestElevationGate? elevationGate = null,
        Firewall.IElevatedBrokerWarmup? brokerWarmup = null,
        IPeldedexCaPortTestClient? peldedexCaClient = null)
    {
        this.configurationStore = configurationStore ?? throw new ArgumentNullException(nameof(configurationStore));
        this.stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        this.verificationStore = new(this.stateStore.Paths);
        this.secretStore = secretStore ?? throw new ArgumentNullException(nameof(secretStore));
        this.client = client ?? throw new ArgumentNullException(nameof(client));
        this.supervisor = supervisor ?? throw new ArgumentNullException(nameof(supervisor));
        this.installationStatusStore = installationStatusStore ?? throw new ArgumentNullException(nameof(installationStatusStore));
        this.timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        // Must follow the timeProvider assignment, because the meter is built from the field and
        // not the parameter.
        bridgeSession = new(this.timeProvider);
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.temporaryEndpointManager = temporaryEndpointManager!;
        this.portalUpdater = portalUpdater!;
        this.managedPorts = managedPorts!;
        this.runtimeProfileResolver = runtimeProfileResolver!;
        this.elevationGate = elevationGate ?? new();
        this.brokerWarmup = brokerWarmup;
        this.peldedexCaClient = peldedexCaClient;
        supervisor.SetPreStartHook(RunPreStartExternalTestAsync);
    }

    /// <summary>
    /// Unlike the public constructor, this one takes no installation status store, which leaves
    /// that readonly field null. It orders the trailing optional parameters differently and never
    /// calls SetPreStartHook, so servers started through the supervisor do not reach
    /// RunPreStartExternalTestAsync from this instance.
    /// </summary>
    internal RemotePortalCoordinator(
        IRemotePortalConfigurationStore configurationStore,
        RemotePortalStateStore stateStore,
        RemotePortalSecretStore secretStore,
        IRemotePortalClient client,
        Supervisor.GameServerSupervisor supervisor,
        TimeProvider timeProvider,
        Microsoft.Extensions.Logging.ILogger<RemotePortalCoordinator> logger,
        TemporaryExternalEndpointManager? temporaryEndpointManager = null,
        IRemotePortalUpdateCoordinator? portalUpdater = null,
        ManagedPorts.ManagedPortsCoordinator? managedPorts = null,
        GameAdapters.GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null,
        Firewall.ExternalTestElevationGate? elevationGate = null,
        IPeldedexCaPortTestClient? peldedexCaClient = null,
        Firewall.IElevatedBrokerWarmup? brokerWarmup = null)
    {
        this.configurationStore = configurationStore ?? throw new ArgumentNullException(nameof(configurationStore));
        this.stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        this.verificationStore = new(this.stateStore.Paths);
        this.secretStore = secretStore ?? throw new ArgumentNullException(nameof(secretStore));
        this.client = client ?? throw new ArgumentNullException(nameof(client));
        this.supervisor = supervisor ?? throw new ArgumentNullException(nameof(supervisor));
        this.timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        bridgeSession = new(this.timeProvider);
        this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        this.temporaryEndpointManager = temporaryEndpointManager!;
        this.portalUpdater = portalUpdater!;
        this.managedPorts = managedPorts!;
        this.runtimeProfileResolver = runtimeProfileResolver!;
        this.elevationGate = elevationGate ?? new();
        this.brokerWarmup = brokerWarmup;
        this.peldedexCaClient = peldedexCaClient;
    }

    /// <summary>
    /// Reads the configuration store on every call without taking _gate, so the answer can change
    /// between this check and a later exchange.
    /// </summary>
    public async Task<bool> IsEnabledAsync(CancellationToken cancellationToken) =>
        (await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false)).Enabled;

    /// <summary>
    /// One heartbeat exchange. It checks that the bridge is enabled, loads the key, decides whether
    /// to attach external checks, posts, merges the response into saved state and returns what the
    /// caller needs: success, sync requested, viewer count, commands, and whether pending results
    /// were carried.
    /// </summary>
    public async Task<RemotePortalBridgeCycleResult> RunBridgeCycleAsync(
        bool sendFullSnapshot,
        RemotePortalSnapshot snapshot,
        IReadOnlyList<RemotePortalCommandResult> pendingResults,
        CancellationToken cancellationToken)
    {
        // Read before waiting on _gate, so a disabled bridge returns at once without queuing
        // behind a save or test.
        var configuration = await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
        if (!configuration.Enabled)
        {
            // Disabled case: nothing is saved and no request is made; the result reports failure,
            // zero viewers and no commands.
            return new(
                false,
                false,
                0,
                Array.Empty<RemotePortalCommand>(),
                false);
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Taken once. It becomes LastAttemptAtUtc on every path and is the base for the
            // recent-success comparison in the failure handler.
            var nowUtc = timeProvider.GetUtcNow();
            var state = await stateStore.GetAsync(nowUtc, cancellationToken).ConfigureAwait(false);
            string apiKey;
            try
            {
                // Only CryptographicException and InvalidOperationException from loading or
                // validating the key are handled here. Any other exception escapes the method, and
                // the finally block still releases _gate.
                apiKey = await secretStore.GetApiKeyAsync(cancellationToken).ConfigureAwait(false);
                ValidateApiKey(apiKey);
            }
            catch (Exception exception) when (exception is CryptographicException or InvalidOperationException)
            {
                // Saves Unavailable with a detail chosen by exception type: a key that cannot be
                // decrypted for this account, or a missing key. The method then returns without
                // contacting the portal.
                await stateStore.SaveAsync(state with
                {
                    ConnectionState = RemotePortalConnectionState.Unavailable,
                    ConnectionDetail = exception is CryptographicException
                        ? "The protected Remote Portal API key is unavailable to this Windows account. Replace it in Peldedex Desktop."
                        : "A Remote Portal API key is required before the bridge can connect.",
                    LastAttemptAtUtc = nowUtc
                }, nowUtc, cancellationToken).ConfigureAwait(false);
                return new(false, false, 0, Array.Empty<RemotePortalCommand>(), false);
            }

            try
            {
                // Inside the exchange try, so a failed address lookup is treated like any failed
                // exchange.
                var publicIpv4 = await GetPublicIpv4Async(configuration, cancellationToken).ConfigureAwait(false);
                var type = sendFullSnapshot ? "sync" : "probe";
                // Stays null, so the request carries no checks, both during a manual retry and
                // while saved state holds a non-stale pending TCP or UDP echo check that is not a
                // reserved identity. In every other case the heartbeat builds its checks.
                IReadOnlyList<ExternalCheckDefinition>? externalChecks = null;
                // A manual retry already owns this evidence, so an older queued
                // heartbeat must not replace its result with a stale proof or
                // consume the active run's attempt under the normal schedule.
                if (Volatile.Read(ref _manualExternalInProgress) != 0 ||
                    state.ExternalConnectivity.Checks.Any(check =>
                        check.Protocol is "peldedex-tcp-echo" or "peldedex-udp-echo" &&
                        !ConventionalSteamUdpReadiness.IsReservedIdentity(check.ServerId, check.CheckId) &&
                        check.Status is ExternalCheckStatus.Pending &&
                        !check.IsStale))
                    externalChecks = null;
                else
                    externalChecks = await BuildHeartbeatExternalChecksAsync(cancellationToken)
                        .ConfigureAwait(false);
                // The manager version is the first three version parts, or "unknown" when the
                // assembly has no version.
                var response = await client.PostAsync(
                    configuration,
                    apiKey,
                    new RemotePortalBridgeRequest
                    {
                        Type = type,
                        ManagerVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown",
                        BridgeVersion = "Peldedex-1",
                        PublicIpv4 = publicIpv4,
                        ExternalChecks = externalChecks,
                        // The normal heartbeat always lets the Portal run only
                        // checks that are due. It must never promote every
                        // enabled game into an expensive probe.
                        ForceExternalCheck = false,
                        Results = pendingResults,
                        Snapshot = sendFullSnapshot ? snapshot : null
                    },
                    cancellationToken).ConfigureAwait(false);
                // Reached only after a successful post, so the meter counts bytes only for
                // exchanges that completed.
                bridgeSession.Record(type, response.SerializedRequestBytes, response.SerializedResponseBytes);
                // Runs while _gate is still held, so updater observation cannot interleave with a
                // save or a test.
                await ObservePortalUpdaterLockedAsync(configuration, response, cancellationToken).ConfigureAwait(false);
                // With no checks sent, the saved connectivity is kept unchanged. Otherwise the
                // response is normalized against the checks actually sent and merged with saved
                // state. A response without connectivity becomes NotConfigured for the address
                // just discovered.
                var ordinaryConnectivity = externalChecks is null
                    ? state.ExternalConnectivity
                    : await MergeOrdinaryExternalConnectivityAsync(
                        state.ExternalConnectivity,
                        NormalizeManualProbeResponse(
                            response,
                            externalChecks,
                            publicIpv4).ExternalConnectivity
                            ?? ExternalConnectivityState.NotConfigured(publicIpv4),
                        cancellationToken).ConfigureAwait(false);

                // Taken after the round trip. LastSuccessAtUtc marks when the response arrived,
                // while LastAttemptAtUtc keeps the start time.
                var observedAtUtc = timeProvider.GetUtcNow();
                var connectivity = ordinaryConnectivity;
                // Portal-supplied values are bounded before saving: the version to 64 characters
                // and viewers to 0 to 10000, so -3 becomes 0 and 25000 becomes 10000. Connectivity
                // passes through SanitizeAndProject at the observation time.
                var connected = state with
                {
                    ConnectionState = RemotePortalConnectionState.Connected,
                    ConnectionDetail = "The outbound Remote Portal bridge is connected.",
                    LastAttemptAtUtc = nowUtc,
                    LastSuccessAtUtc = observedAtUtc,
                    PortalVersion = Bound(response.PortalVersion, 64),
                    ActiveViewers = Math.Clamp(response.ActiveViewers, 0, 10000),
                    SyncRequested = response.SyncRequested,
                    ExternalConnectivity = RemotePortalStateStore.SanitizeAndProject(
                        state with { ExternalConnectivity = connectivity }, observedAtUtc).ExternalConnectivity
                };
                await stateStore.SaveAsync(connected, observedAtUtc, cancellationToken).ConfigureAwait(false);

                // The last flag is true only when this exchange carried at least one pending
                // command result.
                return new(
                    true,
                    response.SyncRequested,
                    response.ActiveViewers,
                    response.Commands,
                    pendingResults.Count != 0);
            }
            catch (Exception exception) when (!(exception is OperationCanceledException oce && cancellationToken.IsCancellationRequested))
            {
        // Cancellation requested through the caller's token propagates. Every other exception,
        // including an OperationCanceledException raised without that token being cancelled, lands
        // here. Only the exception type and a transport category are logged, never the message.
        logger.LogWarning(
                    "Remote Portal bridge exchange failed with {ExceptionType}; transport {TransportCategory}",
                    exception.GetType().Name,
                RemotePortalTransportDiagnostics.Classify(exception));
                // A short failure right after a success keeps Connected. When the last success is
                // less than BlipGrace before nowUtc, only LastAttemptAtUtc is saved and the
                // previous viewer count is returned. Once the gap reaches BlipGrace, the full
                // failure path below applies.
                if (state.ConnectionState == RemotePortalConnectionState.Connected &&
                    state.LastSuccessAtUtc is { } lastSuccess &&
                    nowUtc - lastSuccess < BlipGrace)
                {
                    await stateStore.SaveAsync(
                        state with { LastAttemptAtUtc = nowUtc },
                        nowUtc,
                        cancellationToken).ConfigureAwait(false);
                    return new(false, false, state.ActiveViewers, [], false);
                }

                // A real outage: Unavailable with a sanitized detail, viewers reset to zero and
                // any requested sync cleared, so no stale request survives a reconnect.
                var failed = state with
                {
                    ConnectionState = RemotePortalConnectionState.Unavailable,
                    ConnectionDetail = SanitizeFailure(exception),
                    LastAttemptAtUtc = nowUtc,
                    ActiveViewers = 0,
                    SyncRequested = false
                };
                await stateStore.SaveAsync(failed, nowUtc, cancellationToken).ConfigureAwait(false);
                return new(false, false, 0, [], false);
            }
        }
        finally
        {
            // Released in finally, so a failure or cancellation anywhere after the wait still
            // frees the gate for the next exchange or save.
            _gate.Release();
        }
    }

    /// <summary>
    /// Lock-free read. The Disabled override applies only to the returned copy and is never saved.
    /// </summary>
    public async Task<RemotePortalStatusResult> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        var configuration = await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
        var nowUtc = timeProvider.GetUtcNow();
        var state = await stateStore.GetAsync(nowUtc, cancellationToken).ConfigureAwait(false);
        if (!configuration.Enabled)
            state = state with
            {
                ConnectionState = RemotePortalConnectionState.Disabled,
                ConnectionDetail = "The outbound remote portal bridge is disabled."
            };
        return await BuildStatusAsync(configuration, state, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Saves configuration and, optionally, the API key as one unit. Prior configuration, state and
    /// key receipt are captured first, so a failure after key replacement begins can restore all
    /// three.
    /// </summary>
    public async Task<RemotePortalStatusResult> SaveAsync(
        SaveRemotePortalConfigurationPayload payload,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payload);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Captured before any write, together with the prior configuration and state below, so
            // a rollback restores exactly what existed when the save began.
            var rollbackNow = timeProvider.GetUtcNow();
            var priorConfiguration = await configurationStore.GetAsync(cancellationToken).ConfigureAwait(false);
            var priorState = await stateStore.GetAsync(rollbackNow, cancellationToken).ConfigureAwait(false);
            // Validation runs before any write, so an invalid configuration throws with nothing
            // changed.
            var normalized = RemotePortalConfigurationValidator.NormalizeAndValidate(payload.Configuration);
            // The settings page intentionally sends a null key when the user
            // did not enter a new one. `null` must never erase a stored key.
            if (payload.ClearApiKey)
                normalized = normalized with { Enabled = false };
            RemotePortalConfiguration? saved = null;
            RemotePortalApiKeyReceipt? priorApiKey = null;
            var replacingApiKey = false;
            try
            {
                // ClearApiKey takes precedence over a supplied ApiKey. The disabled configuration
                // is saved before the key is cleared, and setting `saved` here prevents a second
                // save below.
                if (payload.ClearApiKey)
                {
                    saved = await configurationStore.SaveAsync(normalized, cancellationToken).ConfigureAwait(false);
                    await secretStore.ClearApiKeyAsync(cancellationToken).ConfigureAwait(false);
                }
                else if (payload.ApiKey is not null)
                {
                    // Validated before anything is captured or written, so a malformed key throws
                    // with the stored key untouched.
                    ValidateApiKey(payload.ApiKey);
                    // replacingApiKey is set before SetApiKeyAsync, so a failure inside that call
                    // already triggers the rollback below.
                    priorApiKey = await secretStore.CaptureApiKeyAsync(cancellationToken).ConfigureAwait(false);
                    replacingApiKey = true;
                    await secretStore.SetApiKeyAsync(payload.ApiKey, cancellationToken).ConfigureAwait(false);
                }

                // Example: ApiKey is null, ClearApiKey is false, no key is stored and Enabled is
                // true. This throws before any write, and because no replacement began, the
                // exception reaches the caller without a rollback.
                if (normalized.Enabled && !await HasUsableApiKeyAsync(cancellationToken).ConfigureAwait(false))
                    throw new InvalidOperationException("Enter the Remote Portal API key before enabling the bridge.");

                // `??=` saves here only when the clear path has not already saved.
                saved ??= await configurationStore.SaveAsync(normalized, cancellationToken).ConfigureAwait(false);
                _cachedIpv4 = null;
                var state = await stateStore.GetAsync(timeProvider.GetUtcNow(), cancellationToken).ConfigureAwait(false);
                // A disabled bridge is saved as Disabled at once, instead of keeping its last
                // connected or unavailable state.
                if (!saved.Enabled)
                {
                    state = state with
                    {
                        ConnectionState = RemotePortalConnectionState.Disabled,
                        ConnectionDetail = "The outbound remote portal bridge is disabled."
                    };
                    await stateStore.SaveAsync(
                        state,
                        timeProvider.GetUtcNow(),
                        cancellationToken).ConfigureAwait(false);
                }
                // The session meter restarts after every successful save, so traffic counts never
                // span two configurations.
                bridgeSession.Reset();
                return await BuildStatusAsync(saved, state, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception original) when (replacingApiKey)
            {
                // Runs only once a key replacement has begun. Configuration, key and state are
                // each restored in their own try, with CancellationToken.None, so one failed step
                // or a cancelled caller does not skip the others. When no receipt was captured,
                // the empty receipt is restored.
                var rollbackFailures = new List<Exception>();
                try
                {
                    await configurationStore.SaveAsync(priorConfiguration, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception failure)
                {
                    rollbackFailures.Add(failure);
                }
                try
                {
                    await secretStore.RestoreApiKeyAsync(
                        priorApiKey ?? RemotePortalApiKeyReceipt.Empty,
                        CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception failure)
                {
                    rollbackFailures.Add(failure);
                }
                try
                {
                    await stateStore.SaveAsync(priorState, rollbackNow, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception failure)
                {
                    rollbackFailures.Add(failure);
                }

                // If any restore failed, the AggregateException lists the original error first and
                // then each rollback failure. Otherwise `throw` rethrows the original exception
                // with its stack intact.
                if (rollbackFailures.Count != 0)
                    throw new AggregateException(
                        "Saving the Remote Portal configuration failed, and its protected API-key transaction could not be fully rolled back.",
                        new[] { original }.Concat(rollbackFailures));
                throw;
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Authenticates a candidate configuration with a ping. Enabled is forced false before
    /// validation, and a Site ID is required. Neither the configuration nor the key is saved, and
    /// the resulting state is only returned, never written to the state store.
    /// </summary>
    public async Task<RemotePortalStatusResult> TestAsync(
        TestRemotePortalConnectionPayload payload,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payload);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var configuration = RemotePortalConfigurationValidator.NormalizeAndValidate(
                payload.Configuration with { Enabled = false });
            if (string.IsNullOrWhiteSpace(configuration.SiteId))
                throw new InvalidDataException("A Remote Portal Site ID is required before testing the bridge.");
            // A key in the payload is used as given; the stored key is read only when none is
            // supplied. Validation and key-loading errors are outside the inner try, so they reach
            // the caller rather than becoming an Unavailable status.
            var apiKey = payload.ApiKey ?? await secretStore.GetApiKeyAsync(cancellationToken).ConfigureAwait(false);
            ValidateApiKey(apiKey);
            var nowUtc = timeProvider.GetUtcNow();
            var state = await stateStore.GetAsync(nowUtc, cancellationToken).ConfigureAwait(false);
            // Starts as Unavailable, so the failure path only needs to replace the detail.
            var testing = state with
            {
                ConnectionState = RemotePortalConnectionState.Unavailable,
                ConnectionDetail = "Testing the authenticated Remote Portal bridge.",
                LastAttemptAtUtc = nowUtc
            };
            try
            {
                // The ping carries the public address and versions but no checks, results or
                // snapshot.
                var publicIpv4 = await GetPublicIpv4Async(configuration, cancellationToken).ConfigureAwait(false);
                var response = await client.PostAsync(configuration, apiKey, new RemotePortalBridgeRequest
                {
                    Type = "ping",
                    ManagerVersion = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "unknown",
                    BridgeVersion = "Peldedex-1",
                    PublicIpv4 = publicIpv4
                }, cancellationToken).ConfigureAwait(false);
                // Called for the test configuration too, while _gate is held.
                await ObservePortalUpdaterLockedAsync(configuration, response, cancellationToken).ConfigureAwait(false);
                var observedAtUtc = timeProvider.GetUtcNow();
                // Applies the same 64-character version bound and 0 to 10000 viewer clamp as the
                // heartbeat, but uses the response's connectivity directly, with no merge against
                // saved checks.
                testing = testing with
                {
                    ConnectionState = RemotePortalConnectionState.Connected,
                    ConnectionDetail = "Remote Portal bridge authentication succeeded.",
                    LastSuccessAtUtc = observedAtUtc,
                    PortalVersion = Bound(response.PortalVersion, 64),
                    ActiveViewers = Math.Clamp(response.ActiveViewers, 0, 10000),
                    SyncRequested = response.SyncRequested,
                    ExternalConnectivity = RemotePortalStateStore.SanitizeAndProject(
                        testing with { ExternalConnectivity = response.ExternalConnectivity
                            ?? ExternalConnectivityState.NotConfigured(publicIpv4) }, observedAtUtc)
                        .ExternalConnectivity
                };
            }
            catch (Exception exception) when (!(exception is OperationCanceledException oce && cancellationToken.IsCancellationRequested))
            {
                // Follows the same cancellation rule as the heartbeat: only cancellation of the
                // caller's token propagates, and only the type and transport category are logged.
                logger.LogWarning(
                    "Remote Portal test failed: {ExceptionType}; transport {TransportCategory}",
                    exception.GetType().Name,
                    RemotePortalTransportDiagnostics.Classify(exception));
                testing = testing with
                {
                    ConnectionState = RemotePortalConnectionState.Unavailable,
                    ConnectionDetail = SanitizeFailure(exception)
                };
            }

            // Status is built from the tested configuration, whose Enabled is false, rather than
            // from the stored configuration.
            return await BuildStatusAsync(configuration, testing, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Released in finally, so validation failures after the wait also free the gate.
            _gate.Release();
        }
    }
}
