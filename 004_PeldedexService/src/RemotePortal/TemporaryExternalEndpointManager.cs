/*
 * Publishes short-lived external test endpoints for stopped managed servers through an elevated
 * helper, and keeps those publications from overlapping server starts and profile changes. Every
 * path takes the single host semaphore first, then per-profile semaphores (in Guid order when
 * several are needed), and releases them in reverse. RunAsync builds one batch over every eligible
 * stopped profile plus the conventional Steam UDP ports, and RunForProfileAsync does the same for
 * one profile. Both hand nonce-bearing check definitions to a caller operation while the helper is
 * open. When the helper reports unconfirmed firewall cleanup, the affected profiles, or the
 * reserved Steam identity host-wide, are flagged, and AcquireForProfileMutationAsync refuses
 * leases until a later clean run clears the flag.
 */
namespace Peldedex.Service.RemotePortal;

using Peldedex.Core.Persistence;
using Peldedex.Core.RemotePortal;
using Peldedex.Core.Configuration;
using Peldedex.Core.Runtime;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Packages;
using Peldedex.Service.Supervisor;

using System.Collections.Concurrent;
using System.Security.Cryptography;

/// <summary>
/// Coordinates one elevated helper per host-local temporary-endpoint publication batch.
/// </summary>
internal sealed class TemporaryExternalEndpointManager
{
    /// <summary>
    /// Lifetime in seconds written into every helper manifest, into each definition's LeaseSeconds
    /// and FailureConfirmationSeconds, and into each unavailable result's
    /// FailureConfirmationSeconds.
    /// </summary>
    internal const int LeaseSeconds = 30;
    private readonly ServerProfileStore _profileStore;
    private readonly ServerRuntimeStateStore _runtimeStore;
    /// <summary>
    /// Null only when an internal constructor is used; IsInstalledAsync then treats every profile
    /// as installed.
    /// </summary>
    private readonly GamePackageInstallationStatusStore? _installationStatusStore;
    private readonly ITemporaryEndpointHelperRunner _helperRunner;
    private readonly ITemporaryEndpointAvailabilityProbe _availabilityProbe;
    /// <summary>
    /// Optional at construction, but ResolveProfileAsync throws when it is null, so every run path
    /// and recovery needs it.
    /// </summary>
    private readonly GameAdapterRuntimeProfileResolver? _runtimeProfileResolver;
    /// <summary>
    /// Holds 0 or 1 through Volatile.Read and Interlocked.Exchange. It is set when cleanup for the
    /// reserved Steam readiness identity is unconfirmed, and cleared only after a batch containing
    /// a Steam challenge disposes its helper cleanly. While it is 1, every mutation lease is
    /// refused and per-profile recovery is not attempted.
    /// </summary>
    private int _cleanupUnconfirmedHost;
    /// <summary>
    /// Outermost lock: taken before any profile gate and held for the full duration of a run or a
    /// mutation lease.
    /// </summary>
    private readonly SemaphoreSlim _hostGate = new(1, 1);
    /// <summary>
    /// One gate per profile ID, created on first use and never removed from the dictionary.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _profileGates = new();
    /// <summary>
    /// Used as a concurrent set of profile IDs whose helper cleanup is unconfirmed; the byte values
    /// are ignored.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> _cleanupUnconfirmedProfiles = new();

    /// <summary>
    /// Requires an installation status store, so installation eligibility is checked for every
    /// profile.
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
    /// Leaves _installationStatusStore null, so installation checks always pass.
    /// </summary>
    internal TemporaryExternalEndpointManager(
        ServerProfileStore profileStore,
        ServerRuntimeStateStore runtimeStore,
        ITemporaryEndpointHelperRunner helperRunner,
        ITemporaryEndpointAvailabilityProbe availabilityProbe,
        GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null)
    {
        _profileStore = profileStore ?? throw new ArgumentNullException(nameof(profileStore));
        _runtimeStore = runtimeStore ?? throw new ArgumentNullException(nameof(runtimeStore));
        _helperRunner = helperRunner ?? throw new ArgumentNullException(nameof(helperRunner));
        _availabilityProbe = availabilityProbe ?? throw new ArgumentNullException(nameof(availabilityProbe));
        _runtimeProfileResolver = runtimeProfileResolver;
    }

    /// <summary>
    /// Supplies an AssumedAvailableTemporaryEndpointProbe as the availability probe; like the
    /// constructor it chains to, it leaves the installation store null.
    /// </summary>
    internal TemporaryExternalEndpointManager(
        ServerProfileStore profileStore,
        ServerRuntimeStateStore runtimeStore,
        ITemporaryEndpointHelperRunner helperRunner,
        GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null)
        : this(profileStore, runtimeStore, helperRunner, new AssumedAvailableTemporaryEndpointProbe(), runtimeProfileResolver)
    {
    }

    /// <summary>Serializes profile mutations and rejects a prior unresolved cleanup.</summary>
    public async Task<IAsyncDisposable> AcquireForProfileMutationAsync(Guid profileId, CancellationToken cancellationToken)
    {
        // Recovery runs before any gate is taken because RunForProfileAsync acquires the host and
        // profile gates itself, and SemaphoreSlim is not reentrant. It is skipped while the host
        // flag is set, since the lease would be refused anyway.
        if (Volatile.Read(in _cleanupUnconfirmedHost) == 0 && _cleanupUnconfirmedProfiles.ContainsKey(profileId))
        {
            // Any failure other than cancellation is swallowed inside the recovery; the recheck
            // below decides whether the lease is granted.
            await TryRecoverProfileCleanupAsync(profileId, cancellationToken).ConfigureAwait(false);
        }

        // Host gate before profile gate, the same order as both run methods, so these paths cannot
        // deadlock one another.
        await _hostGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        SemaphoreSlim gate = _profileGates.GetOrAdd(profileId, static _ => new SemaphoreSlim(1, 1));
        try
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            // Rechecked under both gates because a run that finished while this caller waited may
            // have set a flag.
            if (Volatile.Read(in _cleanupUnconfirmedHost) != 0 || _cleanupUnconfirmedProfiles.ContainsKey(profileId))
            {
                // Only the profile gate is released here; the catch below releases the host gate
                // for this throw as well as for a cancelled profile-gate wait.
                gate.Release();
                throw new InvalidOperationException("A prior temporary external-access helper did not confirm removal of its exact firewall rules. Run the external access test again to perform elevated recovery before starting, removing, or changing a server.");
            }

            // The lease owns both gates until it is disposed. While it is held, no batch or
            // single-profile run can start for any profile, because both wait on the host gate.
            return new MutationGateLease(_hostGate, gate);
        }
        catch
        {
            _hostGate.Release();
            throw;
        }
    }

    /// <summary>Cleans an unknown prior helper owner while this caller retains the mutation gate.</summary>
    internal async Task TryRecoverProfileCleanupAsync(Guid profileId, CancellationToken cancellationToken)
    {
        try
        {
            // The no-op operation makes opening and disposing the helper for this profile's
            // endpoints the whole recovery, and a clean disposal clears the profile's flag. If
            // every endpoint is now unavailable, no helper is opened and the flag stays set.
            await RunForProfileAsync(profileId,
                static (_, _, _) => Task.FromResult(true),
                cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
        }
    }

    /// <summary>Serializes server start and rejects a prior unresolved cleanup.</summary>
    public Task<IAsyncDisposable> AcquireForServerStartAsync(Guid profileId, CancellationToken cancellationToken)
        => AcquireForProfileMutationAsync(profileId, cancellationToken);

    /// <summary>
    /// Adapter for callers that do not need the list of endpoints reported as unavailable.
    /// </summary>
    public async Task<T> RunAsync<T>(
        Func<IReadOnlyList<ExternalCheckDefinition>, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
        => await RunAsync(
            (definitions, _, token) => operation(definitions, token),
            cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Tests every installed, authoritatively stopped profile with fixed endpoints, plus the
    /// conventional Steam UDP ports, in one helper manifest.
    /// </summary>
    public async Task<T> RunAsync<T>(
        Func<IReadOnlyList<ExternalCheckDefinition>, IReadOnlyList<ExternalCheckResult>, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // The host gate stays held through the caller's operation and helper disposal, so no lease
        // or single-profile run can interleave with the batch.
        await _hostGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        List<Guid> candidates = new();
        // Records each profile gate as it is taken, so the finally block releases exactly those
        // even when cancellation interrupts acquisition partway through.
        List<SemaphoreSlim> gates = new(candidates.Count);

        try
        {
            IReadOnlyList<ServerProfile> profiles = await _profileStore.ListAsync(cancellationToken).ConfigureAwait(false);
            foreach (ServerProfile candidate in profiles)
            {
                ServerProfile profile = await ResolveProfileAsync(candidate, cancellationToken).ConfigureAwait(false);
                // A single profile carrying the reserved identity aborts the whole batch with
                // InvalidDataException.
                EnsureProfileDoesNotUseReservedIdentity(profile);
                // Profiles that are not installed, or that use relay or NAT traversal with no
                // fixed endpoint, never become candidates and never have their gates taken.
                if (!await IsInstalledAsync(profile, cancellationToken).ConfigureAwait(false)
                    || TemporaryEndpointHelperCommand.GetCodeOwnedEndpoints(profile).Count == 0)
                {
                    continue;
                }

                // A profile with no stored runtime status is treated as stopped.
                ServerStatus status = await _runtimeStore.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false)
                    ?? ServerStatus.Stopped(profile.Id);
                if (GameServerSupervisor.IsAuthoritativelyStopped(status))
                {
                    candidates.Add(profile.Id);
                }
            }

            // Sorting by Guid gives every batch the same global acquisition order for multiple
            // profile gates.
            candidates.Sort();
            foreach (Guid profileId in candidates)
            {
                SemaphoreSlim gate = _profileGates.GetOrAdd(profileId, static _ => new SemaphoreSlim(1, 1));
                await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
                gates.Add(gate);
            }

            // A managed start can follow candidate discovery while this batch is
            // waiting for a profile gate. Re-read every profile after all candidate
            // gates are owned before inspecting runtime state or testing reachability.
            // That prevents a stale access test from claiming a live server's endpoint
            // and allows a profile that starts while another candidate is testing to
            // withdraw its endpoint from this batch.
            IReadOnlyList<ServerProfile> profilesUnderHostGate = await _profileStore.ListAsync(cancellationToken).ConfigureAwait(false);
            // Endpoints owned by any profile not authoritatively stopped after the re-read; these
            // are never probed or offered.
            HashSet<(NetworkProtocol Protocol, int Port)> runningEndpoints = new();
            foreach (ServerProfile candidate in profilesUnderHostGate)
            {
                ServerProfile profile = await ResolveProfileAsync(candidate, cancellationToken).ConfigureAwait(false);
                EnsureProfileDoesNotUseReservedIdentity(profile);
                ServerStatus status = await _runtimeStore.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false)
                    ?? ServerStatus.Stopped(profile.Id);
                if (!GameServerSupervisor.IsAuthoritativelyStopped(status))
                {
                    runningEndpoints.UnionWith(TemporaryEndpointHelperCommand.GetCodeOwnedEndpoints(profile));
                }
            }

            // Inspect each exact endpoint once while the host gate is held. Running
            // ownership is determined separately so an active server is not presented
            // as proof of a router-forwarding failure.
            Dictionary<(NetworkProtocol Protocol, int Port), bool> physicalAvailability = new();
            // Running-owned endpoints return false without probing. Other endpoints are probed
            // once and cached, so if two candidates both list UDP 7777, the second lookup returns
            // the first probe's answer.
            bool AvailableUnderHostGate(NetworkProtocol protocol, int port)
            {
                var key = (protocol, port);
                if (runningEndpoints.Contains(key))
                {
                    return false;
                }

                if (!physicalAvailability.TryGetValue(key, out var free))
                {
                    free = _availabilityProbe.CanBind(protocol, port);
                    physicalAvailability.Add(key, free);
                }

                return free;
            }

            List<TemporaryEndpointChallenge> challenges = new();
            List<ExternalCheckDefinition> definitions = new();
            List<ExternalCheckResult> unavailable = new();
            foreach (Guid profileId in candidates)
            {
                // Candidates are re-fetched by ID, so a profile deleted since discovery is
                // dropped.
                ServerProfile? candidate = await _profileStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
                if (candidate is null)
                {
                    continue;
                }

                ServerProfile profile = await ResolveProfileAsync(candidate, cancellationToken).ConfigureAwait(false);
                if (!await IsInstalledAsync(profile, cancellationToken).ConfigureAwait(false))
                {
                    continue;
                }

                ServerStatus status = await _runtimeStore.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false)
                    ?? ServerStatus.Stopped(profile.Id);
                // A candidate that started after discovery withdraws all of its endpoints from the
                // batch.
                if (!GameServerSupervisor.IsAuthoritativelyStopped(status))
                {
                    continue;
                }

                // Ordered by protocol, then port, so challenges and their matching definitions are
                // appended in a deterministic order and stay index-aligned.
                foreach (var (protocol, port) in TemporaryEndpointHelperCommand.GetCodeOwnedEndpoints(profile)
                    .OrderBy(static value => value.Protocol)
                    .ThenBy(static value => value.Port))
                {
                    // Unavailable profile endpoints are skipped silently in a batch; only the
                    // Steam ports below produce unavailable results.
                    if (!AvailableUnderHostGate(protocol, port))
                    {
                        continue;
                    }

                    // 32 random bytes give a 64-character lowercase hex nonce that is unique to
                    // this challenge.
                    var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                    challenges.Add(new TemporaryEndpointChallenge(profile.Id, protocol, port, nonce));
                    definitions.Add(CreateDefinition(profile, protocol, port, nonce));
                }
            }

            // The Steam ports are published under the reserved readiness identity, independent of
            // any profile.
            foreach (var port in ConventionalSteamUdpReadiness.Ports)
            {
                if (!AvailableUnderHostGate(NetworkProtocol.Udp, port))
                {
                    // The message distinguishes a running managed owner from another host process,
                    // using the same runningEndpoints set that made the probe return false.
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

            // No helper is opened when there is nothing to publish, and the cleanup flags are left
            // unchanged.
            if (challenges.Count == 0)
            {
                return await operation(Array.Empty<ExternalCheckDefinition>(), unavailable, cancellationToken).ConfigureAwait(false);
            }

            // Each batch gets a fresh manifest ID with the shared lease length.
            var manifest = new TemporaryEndpointLeaseManifest(Guid.NewGuid(), LeaseSeconds, challenges);
            try
            {
                T result;
                // The helper's endpoints exist only while the caller's operation runs; disposal
                // happens before the flags are touched.
                await using (var helper = await _helperRunner.OpenAsync(manifest, cancellationToken).ConfigureAwait(false))
                {
                    result = await operation(definitions, unavailable, cancellationToken).ConfigureAwait(false);
                }

                // Only after the helper has been disposed without an unconfirmed
                // cleanup do we trust that no unowned rule remains.
                foreach (var profileId in challenges.Select(challenge => challenge.ProfileId))
                {
                    // A Steam challenge clears the host flag; profile challenges clear their own
                    // flags. Repeated IDs from several endpoints of one profile are harmless.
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
            catch (TemporaryEndpointCleanupUnconfirmedException exception)
            {
                // The exception may come from opening the helper, from the operation, or from
                // disposal. Each reported ID is flagged, while other exception types leave all
                // flags unchanged.
                foreach (var profileId in exception.ProfileIds)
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
            // Profile gates are released in reverse acquisition order, then the host gate last.
            foreach (var gate in gates.AsEnumerable().Reverse())
            {
                gate.Release();
            }

            _hostGate.Release();
        }
    }

    /// <summary>Tests exactly the selected profile's stopped-mode single-port endpoints.</summary>
    public async Task<T> RunForProfileAsync<T>(
        Guid profileId,
        Func<IReadOnlyList<ExternalCheckDefinition>, IReadOnlyList<ExternalCheckResult>, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken,
        bool distinctReply = false)
    {
        // The empty Guid is rejected before any gate is taken.
        if (profileId == Guid.Empty)
        {
            throw new ArgumentException("A non-empty profile ID is required.", nameof(profileId));
        }

        ArgumentNullException.ThrowIfNull(operation);
        await _hostGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        SemaphoreSlim gate = _profileGates.GetOrAdd(profileId, static _ => new SemaphoreSlim(1, 1));
        // Tracks whether the profile gate was actually taken, so a cancelled wait releases only
        // the host gate.
        bool profileGateAcquired = false;
        try
        {
            await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
            profileGateAcquired = true;

            // A missing profile throws KeyNotFoundException; it is not treated as having nothing
            // to test.
            ServerProfile profile = await _profileStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
                ?? throw new KeyNotFoundException("The requested server profile was not found.");
            profile = await ResolveProfileAsync(profile, cancellationToken).ConfigureAwait(false);
            EnsureProfileDoesNotUseReservedIdentity(profile);

            // Checked under the profile gate so an uninstall/repair swap cannot pass
            // validation here and then expose an endpoint for the former installation.
            if (!await IsInstalledAsync(profile, cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidOperationException("Install and validate this game package before testing its external ports.");
            }

            ServerStatus status = await _runtimeStore.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false)
                ?? ServerStatus.Stopped(profile.Id);
            // Unlike a batch, which skips a running profile, this throws.
            if (!GameServerSupervisor.IsAuthoritativelyStopped(status))
            {
                throw new InvalidOperationException("Temporary external endpoints are available only while the managed server is stopped.");
            }

            var requested = TemporaryEndpointHelperCommand.GetCodeOwnedEndpoints(profile)
                .OrderBy(static value => value.Protocol)
                .ThenBy(static value => value.Port)
                .ToArray();
            // An empty endpoint set is reported as an error; the batch path would simply skip such
            // a profile.
            if (requested.Length == 0)
            {
                throw new InvalidOperationException("This server mode uses relay or invite/NAT traversal and has no fixed external port to test.");
            }

            // Keep the host gate held while inspecting runtime state and physical
            // ownership. A start request must wait until the endpoint decision has
            // completed rather than changing a profile before helper launch.
            var runningEndpoints = new HashSet<(NetworkProtocol Protocol, int Port)>();
            // The reserved-identity check covers every profile, so one misconfigured profile
            // blocks tests for all of them.
            IReadOnlyList<ServerProfile> profiles = await _profileStore.ListAsync(cancellationToken).ConfigureAwait(false);
            foreach (ServerProfile candidate in profiles)
            {
                ServerProfile other = await ResolveProfileAsync(candidate, cancellationToken).ConfigureAwait(false);
                EnsureProfileDoesNotUseReservedIdentity(other);
                // The target is already known to be stopped, so it is left out of the
                // running-owner set.
                if (other.Id == profile.Id)
                {
                    continue;
                }

                ServerStatus otherStatus = await _runtimeStore.GetAsync(other.Id, cancellationToken).ConfigureAwait(false)
                    ?? ServerStatus.Stopped(other.Id);
                if (!GameServerSupervisor.IsAuthoritativelyStopped(otherStatus))
                {
                    runningEndpoints.UnionWith(TemporaryEndpointHelperCommand.GetCodeOwnedEndpoints(other));
                }
            }

            var challenges = new List<TemporaryEndpointChallenge>();
            var definitions = new List<ExternalCheckDefinition>();
            var unavailable = new List<ExternalCheckResult>();
            foreach (var (protocol, port) in requested)
            {
                bool runningOwner = runningEndpoints.Contains((protocol, port));
                // Short-circuit evaluation means the probe is called only for endpoints that no
                // running managed server owns.
                if (runningOwner || !_availabilityProbe.CanBind(protocol, port))
                {
                    unavailable.Add(CreateProfileUnavailableResult(
                        profile,
                        protocol,
                        port,
                        runningOwner
                            ? "Another running managed server owns this exact host endpoint. Peldedex did not bind or test it, and no router failure is inferred."
                            : "Another host process owns this exact endpoint. Peldedex did not bind or test it, and no router failure is inferred."));
                    continue;
                }

                var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
                // With distinctReply, a second independent 64-character nonce becomes the expected
                // reply on both the challenge and the definition; otherwise both carry null.
                var expectedReply = distinctReply
                    ? Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant()
                    : null;
                challenges.Add(new TemporaryEndpointChallenge(profile.Id, protocol, port, nonce, expectedReply));
                // The with expression yields a copy of the standard definition carrying the reply
                // nonce.
                definitions.Add(CreateDefinition(profile, protocol, port, nonce) with { ExpectedReplyNonce = expectedReply });
            }

            // When every endpoint is unavailable, no helper runs and this profile's cleanup flag
            // is left as it was.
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

                // A clean disposal clears only this profile's flag.
                _cleanupUnconfirmedProfiles.TryRemove(profile.Id, out _);
                return result;
            }
            catch (TemporaryEndpointCleanupUnconfirmedException)
            {
                // The target profile is flagged regardless of which IDs the exception lists.
                _cleanupUnconfirmedProfiles[profile.Id] = 0;
                throw;
            }
        }
        finally
        {
            if (profileGateAcquired)
            {
                gate.Release();
            }

            _hostGate.Release();
        }
    }

    /// <summary>
    /// Endpoints are always computed from the resolver's Profile, not the stored one; without a
    /// resolver this throws InvalidDataException.
    /// </summary>
    private async Task<ServerProfile> ResolveProfileAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
        => (await (_runtimeProfileResolver ?? throw new InvalidDataException("Signed Game Gallery external tests require the active package resolver."))
           .ResolveAsync(profile, cancellationToken).ConfigureAwait(false)).Profile;

    /// <summary>
    /// With no installation store, every profile counts as installed.
    /// </summary>
    private Task<bool> IsInstalledAsync(ServerProfile profile, CancellationToken cancellationToken)
        => _installationStatusStore is null
            ? Task.FromResult(true)
            : InstalledGamePackageEligibility.IsInstalledAsync(_installationStatusStore, profile, cancellationToken);

    /// <summary>
    /// Builds a pending, offline result for a Steam port that could not be published. CheckId and
    /// ServerId come from the same sources as CreateConventionalSteamDefinition, so the result
    /// matches that port's definition.
    /// </summary>
    internal static ExternalCheckResult CreateConventionalSteamUnavailableResult(int port, string message)
        => new()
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
            Status = ExternalCheckStatus.Pending,
            Flagged = false,
            Message = message
        };

    /// <summary>
    /// Builds a pending, offline result for a profile endpoint that was not published. CheckId uses
    /// the same format as CreateDefinition: a profile ID in N format with UDP port 7777 yields
    /// "echo-" plus 32 hex digits plus "-udp-7777".
    /// </summary>
    internal static ExternalCheckResult CreateProfileUnavailableResult(
        ServerProfile profile,
        NetworkProtocol protocol,
        int port,
        string message)
        => new()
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
            Status = ExternalCheckStatus.Pending,
            Flagged = false,
            Message = message
        };

    /// <summary>
    /// Any protocol other than UDP maps to the TCP echo protocol. The nonce and
    /// TemporaryEndpointReady mark this definition as backed by a live helper challenge.
    /// </summary>
    private static ExternalCheckDefinition CreateDefinition(
        ServerProfile profile,
        NetworkProtocol protocol,
        int port,
        string nonce)
        => new()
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
    /// Same shape as CreateDefinition, but keyed by the reserved Steam readiness identity and
    /// always UDP.
    /// </summary>
    private static ExternalCheckDefinition CreateConventionalSteamDefinition(int port, string nonce)
        => new()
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
    /// A profile carrying this ID would be indistinguishable from the Steam challenges, and its
    /// cleanup outcome would set or clear the host flag instead of a profile flag.
    /// </summary>
    private static void EnsureProfileDoesNotUseReservedIdentity(ServerProfile profile)
    {
        if (profile.Id == ConventionalSteamUdpReadiness.ServerId)
        {
            throw new InvalidDataException("A managed server profile uses Peldedex's reserved conventional Steam UDP readiness identity.");
        }
    }

    /// <summary>
    /// Handed out by AcquireForProfileMutationAsync; owns one host-gate slot and one profile-gate
    /// slot until disposed.
    /// </summary>
    private sealed class MutationGateLease : IAsyncDisposable
    {
        private readonly SemaphoreSlim _hostGate;
        private readonly SemaphoreSlim _profileGate;
        private int _disposed;

        public MutationGateLease(SemaphoreSlim hostGate, SemaphoreSlim profileGate)
        {
            _hostGate = hostGate;
            _profileGate = profileGate;
        }

        public ValueTask DisposeAsync()
        {
            // Interlocked.Exchange lets only the first of repeated or concurrent disposals
            // release, so each gate is released exactly once.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                // Profile gate first, then host gate, reversing the acquisition order.
                _profileGate.Release();
                _hostGate.Release();
            }

            return ValueTask.CompletedTask;
        }
    }
}
