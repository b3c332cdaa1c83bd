/*
 * Runs short-lived external reachability tests: it opens a helper that briefly exposes the fixed
 * endpoints of stopped servers, each guarded by a fresh random nonce, runs a caller-supplied check
 * while that helper is open, then disposes it. One host semaphore plus one semaphore per profile
 * order these tests against server starts, removals and changes, which take the same gates through
 * the mutation lease. When the helper reports unconfirmed firewall cleanup, the affected profiles,
 * or the whole host for the conventional Steam UDP checks, are recorded. Mutation leases for them
 * are then refused until a later test run that challenges them succeeds. Endpoints already held by
 * a running managed server or another process are reported as unavailable results instead of being
 * challenged.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Peldedex.Core.Configuration;
using Peldedex.Core.Persistence;
using Peldedex.Core.RemotePortal;
using Peldedex.Core.Runtime;

namespace Peldedex.Service;

internal sealed class TemporaryExternalEndpointManager
{
    /// <summary>
    /// Lease length passed to each helper manifest. Definitions reuse it as both their lease length
    /// and their failure confirmation window, and unavailable results reuse it as their failure
    /// confirmation window.
    /// </summary>
    internal const int LeaseSeconds = 30;
    private readonly ServerProfileStore _profileStore;
    private readonly ServerRuntimeStateStore _runtimeStore;
    private readonly GamePackageInstallationStatusStore _installationStatusStore;
    private readonly ITemporaryEndpointHelperRunner _helperRunner;
    private readonly ITemporaryEndpointAvailabilityProbe _availabilityProbe;
    private readonly GameAdapterRuntimeProfileResolver? _runtimeProfileResolver;
    /// <summary>
    /// Host-wide gate, always taken before any per-profile gate, so every path acquires locks in
    /// the same host-then-profile order.
    /// </summary>
    private readonly SemaphoreSlim _hostGate = new(1, 1);
    /// <summary>
    /// One gate per profile ID, created on first use by GetOrAdd and not removed by this class.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _profileGates = new();
    /// <summary>
    /// Used as a set: only key presence matters and the byte value is ignored. A profile listed
    /// here has its mutation leases refused.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _cleanupUnconfirmedProfiles = new();
    /// <summary>
    /// 1 when cleanup for the conventional Steam UDP identity was not confirmed, otherwise 0. It is
    /// written with Interlocked.Exchange and read with Volatile.Read, and while it is 1 every
    /// profile's mutation lease is refused.
    /// </summary>
    private int _cleanupUnconfirmedHost;

    /// <summary>
    /// The only constructor that sets the installation store and the optional runtime profile
    /// resolver. Every other dependency is required, and null throws ArgumentNullException.
    /// </summary>
    public TemporaryExternalEndpointManager(
        ServerProfileStore profileStore,
        ServerRuntimeStateStore runtimeStore,
        GamePackageInstallationStatusStore installationStatusStore,
        ITemporaryEndpointHelperRunner helperRunner,
        ITemporaryEndpointAvailabilityProbe availabilityProbe,
        GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null)
    {
        _profileStore = profileStore ?? throw new ArgumentNullException(nameof(profileStore));
        _runtimeStore = runtimeStore ?? throw new ArgumentNullException(nameof(runtimeStore));
        _installationStatusStore = installationStatusStore ?? throw new ArgumentNullException(nameof(installationStatusStore));
        _helperRunner = helperRunner ?? throw new ArgumentNullException(nameof(helperRunner));
        _availabilityProbe = availabilityProbe ?? throw new ArgumentNullException(nameof(availabilityProbe));
        _runtimeProfileResolver = runtimeProfileResolver;
    }

    /// <summary>
    /// Leaves the installation status store and the resolver unset. IsInstalledAsync therefore
    /// treats every profile as installed, and any schema version 2 profile fails in
    /// ResolveProfileAsync.
    /// </summary>
    internal TemporaryExternalEndpointManager(
        ServerProfileStore profileStore,
        ServerRuntimeStateStore runtimeStore,
        ITemporaryEndpointHelperRunner helperRunner,
        ITemporaryEndpointAvailabilityProbe availabilityProbe)
    {
        _profileStore = profileStore ?? throw new ArgumentNullException(nameof(profileStore));
        _runtimeStore = runtimeStore ?? throw new ArgumentNullException(nameof(runtimeStore));
        _helperRunner = helperRunner ?? throw new ArgumentNullException(nameof(helperRunner));
        _availabilityProbe = availabilityProbe ?? throw new ArgumentNullException(nameof(availabilityProbe));
    }

    /// <summary>
    /// Same as the four-argument constructor, but supplies a new
    /// AssumedAvailableTemporaryEndpointProbe as the availability probe.
    /// </summary>
    internal TemporaryExternalEndpointManager(
        ServerProfileStore profileStore,
        ServerRuntimeStateStore runtimeStore,
        ITemporaryEndpointHelperRunner helperRunner)
        : this(profileStore, runtimeStore, helperRunner, new AssumedAvailableTemporaryEndpointProbe())
    {
    }

    /// <summary>
    /// Returns a lease that holds both the host gate and this profile's gate until it is disposed,
    /// so a start or change cannot overlap an external test of any profile. If the host flag or
    /// this profile's unconfirmed-cleanup entry is set, it throws InvalidOperationException
    /// instead.
    /// </summary>
    public async Task<IAsyncDisposable> AcquireForProfileMutationAsync(Guid profileId, CancellationToken cancellationToken)
    {
        await _hostGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var gate = _profileGates.GetOrAdd(profileId, _ => new SemaphoreSlim(1, 1));
        try
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            // Checked only after both gates are held, so any test run that sets or clears these
            // flags has already finished and released its gates.
            if (Volatile.Read(ref _cleanupUnconfirmedHost) != 0 || _cleanupUnconfirmedProfiles.ContainsKey(profileId))
            {
                // Released here by hand because the catch below returns only the host gate. If the
                // profile wait itself was cancelled, that gate was never taken and must not be
                // released.
                gate.Release();
                throw new InvalidOperationException(
                    "A prior temporary external-access helper did not confirm removal of its exact firewall rules. Run the external access test again to perform elevated recovery before starting, removing, or changing a server.");
            }

            // Ownership of both gates passes to the lease; this method does not release them on
            // success.
            return new MutationGateLease(_hostGate, gate);
        }
        catch
        {
            // Covers a cancelled profile-gate wait and the refusal above, so the host gate is
            // never left held when no lease is returned.
            _hostGate.Release();
            throw;
        }
    }

    /// <summary>
    /// Starts use the same gating and cleanup check as any other profile mutation.
    /// </summary>
    public Task<IAsyncDisposable> AcquireForServerStartAsync(Guid profileId, CancellationToken cancellationToken)
        => AcquireForProfileMutationAsync(profileId, cancellationToken);

    /// <summary>
    /// Adapter for callers that do not need the unavailable results: it forwards to the
    /// three-argument overload and drops that list.
    /// </summary>
    public async Task<T> RunAsync<T>(
        Func<IReadOnlyList<ExternalCheckDefinition>, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
        => await RunAsync(
            (definitions, _, token) => operation(definitions, token),
            cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Tests every installed, stopped profile that has fixed endpoints, plus each conventional
    /// Steam UDP port, under one helper lease. It gathers candidates under the host gate and takes
    /// their gates in ID order. It then rereads all profiles to find running endpoints, rebuilds
    /// challenges from fresh data, and opens the helper around the operation.
    /// </summary>
    public async Task<T> RunAsync<T>(
        Func<IReadOnlyList<ExternalCheckDefinition>, IReadOnlyList<ExternalCheckResult>, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);

        // Stable ordering prevents an all-profile request from deadlocking with a single-profile
        // request, and no profile can become permanently unresettable by other profiles.
        await _hostGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // Candidate IDs from the first pass. A profile that stops later is not tested in this run,
        // and one that starts is dropped in the final pass.
        var candidates = new List<Guid>();
        var gates = new List<SemaphoreSlim>(candidates.Count);
        try
        {
            var profiles = await _profileStore.ListAsync(cancellationToken).ConfigureAwait(false);
            foreach (var rawProfile in profiles)
            {
                var profile = await ResolveProfileAsync(rawProfile, cancellationToken).ConfigureAwait(false);
                EnsureProfileDoesNotUseReservedIdentity(profile);
                // Profiles with no code-owned endpoints, such as relay or NAT traversal modes,
                // never have a gate taken here.
                if (await IsInstalledAsync(profile, cancellationToken).ConfigureAwait(false) &&
                    TemporaryEndpointHelperCommand.GetCodeOwnedEndpoints(profile).Count > 0)
                {
                    var status = await _runtimeStore.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false) ??
                        ServerStatus.Stopped(profile.Id);
                    if (CoreKeeperSupervisor.IsAuthoritativelyStopped(status))
                    {
                        candidates.Add(profile.Id);
                    }
                }
            }
            // Sorting by Guid makes every run acquire profile gates in the same order.
            candidates.Sort();
            foreach (var id in candidates)
            {
                var gate = _profileGates.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
                // If this wait is cancelled, the list holds only the gates already taken, and the
                // finally block releases exactly those.
                await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                gates.Add(gate);
            }

            // Recompute after every per-profile gate is held. If a concurrent start/install/uninstall
            // wins, this run fails closed before opening a helper. Retaining per-profile gates then
            // walking the snapshot in ID order gives the all-profile path a deterministic total lock
            // ordering and serializes competing reset attempts.
            profiles = await _profileStore.ListAsync(cancellationToken).ConfigureAwait(false);
            // Every running profile's exact endpoints are known before any physical bind/release.
            // This blocks a prior containing lease or sibling profile mismatch after the small release
            // window and also prevents a concurrent start while a prior owned UDP release is pending.
            var runningEndpoints = new HashSet<(NetworkProtocol Protocol, int Port)>();
            // Every profile is scanned, not only candidates, because any running server's
            // endpoints must be kept out of probing, including a profile that started after the
            // first pass.
            foreach (var rawProfile in profiles)
            {
                var running = await ResolveProfileAsync(rawProfile, cancellationToken).ConfigureAwait(false);
                EnsureProfileDoesNotUseReservedIdentity(running);
                var status = await _runtimeStore.GetAsync(running.Id, cancellationToken).ConfigureAwait(false) ??
                    ServerStatus.Stopped(running.Id);
                if (!CoreKeeperSupervisor.IsAuthoritativelyStopped(status))
                {
                    runningEndpoints.UnionWith(TemporaryEndpointHelperCommand.GetCodeOwnedEndpoints(running));
                }
            }

            var physicalAvailability = new Dictionary<(NetworkProtocol Protocol, int Port), bool>();

            // Endpoints owned by a running profile are refused without probing. Other endpoints
            // are probed once and cached, so a profile endpoint and a Steam port on the same
            // endpoint share one CanBind result.
            bool IsPhysicallyAvailable(NetworkProtocol protocol, int port)
            {
                var endpoint = (protocol, port);
                if (runningEndpoints.Contains(endpoint))
                {
                    return false;
                }
                if (!physicalAvailability.TryGetValue(endpoint, out var available))
                {
                    available = _availabilityProbe.CanBind(protocol, port);
                    physicalAvailability.Add(endpoint, available);
                }
                return available;
            }

            var challenges = new List<TemporaryEndpointChallenge>();
            var definitions = new List<ExternalCheckDefinition>();
            var unavailable = new List<ExternalCheckResult>();
            // Each candidate is fetched and checked again, and one that was deleted, uninstalled
            // or started since the first pass is skipped.
            foreach (var candidateId in candidates)
            {
                var rawProfile = await _profileStore.GetAsync(candidateId, cancellationToken).ConfigureAwait(false);
                if (rawProfile is null)
                {
                    continue;
                }
                var profile = await ResolveProfileAsync(rawProfile, cancellationToken).ConfigureAwait(false);
                if (!await IsInstalledAsync(profile, cancellationToken).ConfigureAwait(false))
                {
                    continue;
                }
                var status = await _runtimeStore.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false) ??
                    ServerStatus.Stopped(profile.Id);
                if (!CoreKeeperSupervisor.IsAuthoritativelyStopped(status))
                {
                    continue;
                }

                // Ordering by protocol and then port keeps each profile's challenges and
                // definitions in a stable order.
                foreach (var endpoint in TemporaryEndpointHelperCommand.GetCodeOwnedEndpoints(profile)
                         .OrderBy(value => value.Protocol)
                         .ThenBy(value => value.Port))
                {
                    // Unlike RunForProfileAsync, a blocked profile endpoint produces no
                    // unavailable result here; it is simply left out.
                    if (!IsPhysicallyAvailable(endpoint.Protocol, endpoint.Port))
                    {
                        continue;
                    }

                    // 32 random bytes become a 64-character lowercase hex nonce, shared by the
                    // challenge given to the helper and the definition given to the operation.
                    var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                    challenges.Add(new TemporaryEndpointChallenge(profile.Id, endpoint.Protocol, endpoint.Port, nonce));
                    definitions.Add(CreateDefinition(profile, endpoint.Protocol, endpoint.Port, nonce));
                }
            }

            // Steam UDP ports are tested whatever profiles exist, under the reserved ServerId. A
            // blocked port is reported with a message that tells a running managed server apart
            // from another process.
            foreach (var port in ConventionalSteamUdpReadiness.Ports)
            {
                if (!IsPhysicallyAvailable(NetworkProtocol.Udp, port))
                {
                    unavailable.Add(CreateConventionalSteamUnavailableResult(
                        port,
                        runningEndpoints.Contains((NetworkProtocol.Udp, port))
                            ? "A running managed server currently owns this endpoint. Peldedex did not bind or test it, and no router failure is inferred."
                            : "Another host process currently owns this endpoint. Peldedex did not bind or test it, and no router failure is inferred."));
                    continue;
                }

                var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                challenges.Add(new TemporaryEndpointChallenge(ConventionalSteamUdpReadiness.ServerId, NetworkProtocol.Udp, port, nonce));
                definitions.Add(CreateConventionalSteamDefinition(port, nonce));
            }

            // With nothing to challenge, no helper is opened and the cleanup flags stay as they
            // were, so such a run never lifts a block.
            if (challenges.Count == 0)
            {
                return await operation(Array.Empty<ExternalCheckDefinition>(), unavailable, cancellationToken).ConfigureAwait(false);
            }

            // A fresh Guid identifies each lease, and the manifest carries every challenge from
            // this run.
            var manifest = new TemporaryEndpointLeaseManifest(Guid.NewGuid(), LeaseSeconds, challenges);
            try
            {
                T result;
                // The operation runs only while the helper is open. Its result is kept and
                // returned only after disposal, so a failure during disposal replaces it with that
                // exception.
                await using (var helper = await _helperRunner.OpenAsync(manifest, cancellationToken).ConfigureAwait(false))
                {
                    result = await operation(definitions, unavailable, cancellationToken).ConfigureAwait(false);
                }
                // Reached only when opening, the operation and disposal all succeed. It clears the
                // flag of each identity that had a challenge, and the Steam identity maps to the
                // host flag.
                foreach (var profileId in challenges.Select(challenge => challenge.ProfileId))
                {
                    if (profileId == ConventionalSteamUdpReadiness.ServerId)
                    {
                        Interlocked.Exchange(ref _cleanupUnconfirmedHost, 0);
                    }
                    else
                    {
                        _cleanupUnconfirmedProfiles.TryRemove(profileId, out _);
                    }
                }
                return result;
            }
            catch (TemporaryEndpointCleanupUnconfirmedException ex)
            {
                // The exception names the affected identities, and only those are flagged; other
                // identities keep their current state. Other exception types change no flags.
                foreach (var profileId in ex.ProfileIds)
                {
                    if (profileId == ConventionalSteamUdpReadiness.ServerId)
                    {
                        Interlocked.Exchange(ref _cleanupUnconfirmedHost, 1);
                    }
                    else
                    {
                        _cleanupUnconfirmedProfiles[profileId] = 0;
                    }
                }
                throw;
            }
        }
        finally
        {
            // Profile gates are released in reverse order of acquisition, and the host gate last.
            foreach (var gate in gates.AsEnumerable().Reverse())
            {
                gate.Release();
            }
            _hostGate.Release();
        }
    }

    /// <summary>
    /// Single-profile form of RunAsync. Unlike RunAsync, a missing, uninstalled, running or
    /// endpoint-less profile throws, blocked endpoints become unavailable results, and no Steam
    /// ports are tested.
    /// </summary>
    public async Task<T> RunForProfileAsync<T>(
        Guid profileId,
        Func<IReadOnlyList<ExternalCheckDefinition>, IReadOnlyList<ExternalCheckResult>, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
    {
        if (profileId == Guid.Empty)
        {
            throw new ArgumentException("A non-empty profile ID is required.", nameof(profileId));
        }

        ArgumentNullException.ThrowIfNull(operation);

        await _hostGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var profileLockScope = _profileGates.GetOrAdd(profileId, _ => new SemaphoreSlim(1, 1));
        // Lets the finally block know whether the profile gate wait completed, since it can be
        // cancelled while the host gate is already held.
        var profileGateAcquired = false;
        try
        {
            await profileLockScope.WaitAsync(cancellationToken).ConfigureAwait(false);
            profileGateAcquired = true;

            var profile = await _profileStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
                ?? throw new KeyNotFoundException("The requested server profile was not found.");
            profile = await ResolveProfileAsync(profile, cancellationToken).ConfigureAwait(false);
            EnsureProfileDoesNotUseReservedIdentity(profile);
            if (!await IsInstalledAsync(profile, cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidOperationException("Install and validate this game package before testing its external ports.");
            }

            var candidateStatus = await _runtimeStore.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false) ??
                ServerStatus.Stopped(profile.Id);
            if (!CoreKeeperSupervisor.IsAuthoritativelyStopped(candidateStatus))
            {
                throw new InvalidOperationException("Temporary external endpoints are available only while the managed server is stopped.");
            }

            // Sorted by protocol and then port, matching the per-profile order used in RunAsync.
            var requested = TemporaryEndpointHelperCommand.GetCodeOwnedEndpoints(profile)
                .OrderBy(endpoint => endpoint.Protocol)
                .ThenBy(endpoint => endpoint.Port)
                .ToArray();
            if (requested.Length == 0)
            {
                throw new InvalidOperationException("This server mode uses relay or invite/NAT traversal and has no fixed external port to test.");
            }

            // Guard against a broad stale lease or sibling profile already containing this endpoint.
            // Subtract exactly this candidate's endpoints so a healthy candidate cannot mask another.
            var runningEndpoints = new HashSet<(NetworkProtocol Protocol, int Port)>();
            var profiles = await _profileStore.ListAsync(cancellationToken).ConfigureAwait(false);
            foreach (var rawCandidate in profiles)
            {
                var candidate = await ResolveProfileAsync(rawCandidate, cancellationToken).ConfigureAwait(false);
                EnsureProfileDoesNotUseReservedIdentity(candidate);
                // The profile under test is stopped, so its own endpoints are left out, and only
                // other running profiles can block it.
                if (candidate.Id == profile.Id)
                {
                    continue;
                }

                var status = await _runtimeStore.GetAsync(candidate.Id, cancellationToken).ConfigureAwait(false) ??
                    ServerStatus.Stopped(candidate.Id);
                if (!CoreKeeperSupervisor.IsAuthoritativelyStopped(status))
                {
                    runningEndpoints.UnionWith(TemporaryEndpointHelperCommand.GetCodeOwnedEndpoints(candidate));
                }
            }

            var challenges = new List<TemporaryEndpointChallenge>();
            var definitions = new List<ExternalCheckDefinition>();
            var unavailable = new List<ExternalCheckResult>();
            foreach (var endpoint in requested)
            {
                var runningContainsEndpoint = runningEndpoints.Contains(endpoint);
                // Each endpoint is probed directly, with no result cache on this path. The message
                // depends on whether a running managed server owns the endpoint.
                if (runningContainsEndpoint || !_availabilityProbe.CanBind(endpoint.Protocol, endpoint.Port))
                {
                    unavailable.Add(CreateProfileUnavailableResult(
                        profile,
                        endpoint.Protocol,
                        endpoint.Port,
                        runningContainsEndpoint
                            ? "Another running managed server owns this exact host endpoint. Peldedex did not bind or test it, and no router failure is inferred."
                            : "Another host process owns this exact endpoint. Peldedex did not bind or test it, and no router failure is inferred."));
                    continue;
                }

                var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                challenges.Add(new TemporaryEndpointChallenge(profile.Id, endpoint.Protocol, endpoint.Port, nonce));
                definitions.Add(CreateDefinition(profile, endpoint.Protocol, endpoint.Port, nonce));
            }

            // As in RunAsync, when every endpoint is blocked the operation still runs with an
            // empty definition list, no helper opens and the cleanup flag is untouched.
            if (challenges.Count == 0)
            {
                return await operation(Array.Empty<ExternalCheckDefinition>(), unavailable, cancellationToken).ConfigureAwait(false);
            }

            var manifest = new TemporaryEndpointLeaseManifest(Guid.NewGuid(), LeaseSeconds, challenges);

            try
            {
                T result;
                await using (var helper = await _helperRunner.OpenAsync(manifest, cancellationToken).ConfigureAwait(false))
                {
                    result = await operation(definitions, unavailable, cancellationToken).ConfigureAwait(false);
                }
                // Only this profile's entry is cleared. The Steam host flag is left as it is
                // because this path never challenges Steam ports.
                _cleanupUnconfirmedProfiles.TryRemove(profile.Id, out _);
                return result;
            }
            catch (TemporaryEndpointCleanupUnconfirmedException)
            {
                // This profile is flagged whatever IDs the exception carries.
                _cleanupUnconfirmedProfiles[profile.Id] = 0;
                throw;
            }
        }
        finally
        {
            if (profileGateAcquired)
            {
                profileLockScope.Release();
            }
            _hostGate.Release();
        }
    }

    /// <summary>
    /// A profile with any schema version other than 2 is validated and returned unchanged. A
    /// version 2 profile needs the runtime resolver and is replaced by its resolved profile, which
    /// every later check and endpoint lookup then uses.
    /// </summary>
    private async Task<ServerProfile> ResolveProfileAsync(ServerProfile profile, CancellationToken cancellationToken)
    {
        if (profile.SchemaVersion != 2)
        {
            TrustedServerProfile.Validate(profile);
            return profile;
        }

        // The internal constructors never set a resolver, so on those instances this throws
        // InvalidDataException.
        var runtimeProfileResolver = _runtimeProfileResolver ?? throw new InvalidDataException(
            "Signed Game Gallery external tests require the active package resolver.");
        return (await runtimeProfileResolver.ResolveAsync(profile, cancellationToken).ConfigureAwait(false)).Profile;
    }

    /// <summary>
    /// Returns true without checking when no installation store is set.
    /// </summary>
    private Task<bool> IsInstalledAsync(ServerProfile profile, CancellationToken cancellationToken)
    {
        return _installationStatusStore is null
            ? Task.FromResult(true)
            : InstalledGamePackageEligibility.IsInstalledAsync(_installationStatusStore, profile, cancellationToken);
    }

    /// <summary>
    /// Builds a not-checked result for a blocked Steam UDP port. Its check ID and server fields
    /// match what CreateConventionalSteamDefinition builds for the same port, so the blocked port
    /// keeps the same identity.
    /// </summary>
    internal static ExternalCheckResult CreateConventionalSteamUnavailableResult(int port, string message) => new()
    {
        CheckId = ConventionalSteamUdpReadiness.GetCheckId(port),
        ServerId = ConventionalSteamUdpReadiness.ServerId.ToString("D"),
        ServerName = "Steam UDP readiness",
        DisplayName = ConventionalSteamUdpReadiness.GetDisplayName(port),
        Protocol = "peldedex-udp-echo",
        Port = port,
        Online = false,
        RequiredWhenOnline = true,
        Description = "A profile-independent, one-use Peldedex UDP readiness check for a conventional Steam port. Success proves only that the public IPv4 router path reached Peldedex on this exact port; it does not prove Steam A2S, any game protocol, or a gameplay join.",
        CheckIntervalSeconds = 300,
        FailureConfirmationSeconds = LeaseSeconds,
        FailureThreshold = 1,
        TimeoutMilliseconds = 1500,
        Status = ExternalCheckStatus.NotCheckedInternal,
        Flagged = false,
        Message = message
    };

    /// <summary>
    /// Builds a not-checked result for one blocked profile endpoint, with a CheckId in the same
    /// format as CreateDefinition. For TCP port 8080 it is "echo-", then the 32-digit profile ID,
    /// then "-tcp-8080".
    /// </summary>
    internal static ExternalCheckResult CreateProfileUnavailableResult(
        ServerProfile profile,
        NetworkProtocol protocol,
        int port,
        string message) => new()
    {
        CheckId = $"echo-{profile.Id:N}-{protocol.ToString().ToLowerInvariant()}-{port}",
        ServerId = profile.Id.ToString("D"),
        ServerName = profile.DisplayName,
        DisplayName = $"{profile.DisplayName} — router path {protocol.ToString().ToUpperInvariant()} {port}",
        Protocol = protocol == NetworkProtocol.Udp ? "peldedex-udp-echo" : "peldedex-tcp-echo",
        Port = port,
        Online = false,
        RequiredWhenOnline = true,
        Description = "A stopped-server, one-use Peldedex endpoint test. Success proves only that the public IPv4 router path reached Peldedex on this exact port; it does not prove the game protocol or a gameplay join.",
        CheckIntervalSeconds = 300,
        FailureConfirmationSeconds = LeaseSeconds,
        FailureThreshold = 1,
        TimeoutMilliseconds = 1500,
        Status = ExternalCheckStatus.NotCheckedInternal,
        Flagged = false,
        Message = message
    };

    /// <summary>
    /// Builds the definition for one challenged profile endpoint: UDP maps to the UDP echo protocol
    /// and any other protocol to the TCP echo protocol. The nonce must be the one placed in the
    /// matching challenge.
    /// </summary>
    private static ExternalCheckDefinition CreateDefinition(
        ServerProfile profile,
        NetworkProtocol protocol,
        int port,
        string nonce) => new()
    {
        CheckId = $"echo-{profile.Id:N}-{protocol.ToString().ToLowerInvariant()}-{port}",
        ServerId = profile.Id.ToString("D"),
        ServerName = profile.DisplayName,
        DisplayName = $"{profile.DisplayName} — router path {protocol.ToString().ToUpperInvariant()} {port}",
        Protocol = protocol == NetworkProtocol.Udp ? "peldedex-udp-echo" : "peldedex-tcp-echo",
        Port = port,
        Online = false,
        RequiredWhenOnline = true,
        Description = "A stopped-server, one-use Peldedex endpoint test. Success proves only that the public IPv4 router path reached Peldedex on this exact port; it does not prove the game protocol or a gameplay join.",
        CheckIntervalSeconds = 300,
        FailureConfirmationSeconds = LeaseSeconds,
        FailureThreshold = 1,
        TimeoutMilliseconds = 1500,
        ChallengeNonce = nonce,
        TemporaryEndpointReady = true,
        LeaseSeconds = LeaseSeconds
    };

    /// <summary>
    /// Builds the definition for one conventional Steam UDP port. It always uses the UDP echo
    /// protocol and the reserved ServerId that the matching challenge also uses.
    /// </summary>
    private static ExternalCheckDefinition CreateConventionalSteamDefinition(int port, string nonce) => new()
    {
        CheckId = ConventionalSteamUdpReadiness.GetCheckId(port),
        ServerId = ConventionalSteamUdpReadiness.ServerId.ToString("D"),
        ServerName = "Steam UDP readiness",
        DisplayName = ConventionalSteamUdpReadiness.GetDisplayName(port),
        Protocol = "peldedex-udp-echo",
        Port = port,
        Online = false,
        RequiredWhenOnline = true,
        Description = "A profile-independent, one-use Peldedex UDP readiness check for a conventional Steam port. Success proves only that the public IPv4 router path reached Peldedex on this exact port; it does not prove Steam A2S, any game protocol, or a gameplay join.",
        CheckIntervalSeconds = 300,
        FailureConfirmationSeconds = LeaseSeconds,
        FailureThreshold = 1,
        TimeoutMilliseconds = 1500,
        ChallengeNonce = nonce,
        TemporaryEndpointReady = true,
        LeaseSeconds = LeaseSeconds
    };

    /// <summary>
    /// A profile with the reserved ID would share the Steam identity and its host-wide cleanup
    /// flag, so it is rejected.
    /// </summary>
    private static void EnsureProfileDoesNotUseReservedIdentity(ServerProfile profile)
    {
        if (profile.Id == ConventionalSteamUdpReadiness.ServerId)
        {
            throw new InvalidDataException("A managed server profile uses Peldedex's reserved conventional Steam UDP readiness identity.");
        }
    }

    /// <summary>
    /// Returned by AcquireForProfileMutationAsync; it holds both gates until it is disposed.
    /// </summary>
    private sealed class MutationGateLease(SemaphoreSlim hostGate, SemaphoreSlim profileGate) : IAsyncDisposable
    {
        private int _disposed;

        public ValueTask DisposeAsync()
        {
            // The Interlocked exchange makes disposal idempotent: only the first call releases the
            // profile gate and then the host gate, and later calls do nothing.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                profileGate.Release();
                hostGate.Release();
            }
            return ValueTask.CompletedTask;
        }
    }
}
