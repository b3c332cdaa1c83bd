/*
 * Loads, orders, reads and saves server profiles, and brings the service into a consistent state
 * at startup. The constructor uses injected collaborators where given and falls back to default
 * implementations for most of them. InitializeAsync runs once under the _lifecycle semaphore: it
 * finishes interrupted removals and WindRose settings transactions, upgrades released legacy
 * profiles, and adopts a pending update handoff. Only after it releases that lock does it start
 * crash recovery for the profiles it flagged. The public methods call EnsureInitializedAsync
 * first, and all but GetProfileAsync then take _lifecycle before touching the catalog or profile
 * status.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Peldedex.Core.Ipc;
using Peldedex.Core.Persistence;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;
using Peldedex.Core.Configuration;

namespace Peldedex.Service;

internal sealed partial class CoreKeeperSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Only paths, profileStore, runtimeStore and logger are required. A null optional dependency
    /// either gets a default built below or stays null. Fields that stay null are checked with ?.
    /// or an is null test where they are used, or replaced by a new instance at that point, as with
    /// the settings materializer.
    /// </summary>
    public CoreKeeperSupervisor(
        PeldedexPaths paths,
        ServerProfileStore profileStore,
        ServerRuntimeStateStore runtimeStore,
        ILogger<CoreKeeperSupervisor> logger,
        IRemoteStartPasswordCleaner? remoteStartPasswordCleaner = null,
        PackageSettingsMaterializer? settingsMaterializer = null,
        ISteamA2sPlayerQuery? steamA2sPlayerQuery = null,
        TemporaryExternalEndpointManager? temporaryExternalEndpointManager = null,
        IServerFirewallRemovalPrerequisite? firewallRemovalPrerequisite = null,
        IPermanentGameRemovalCheckpoint? permanentRemovalCheckpoint = null,
        ServerFirewallMutationGate? firewallMutationGate = null,
        PlayerActivityMutationGate? playerActivityMutationGate = null,
        IGameProcessStopper? gameProcessStopper = null,
        RunningGameProcessIdentityVerifier? runningProcessVerifier = null,
        IServiceUpdateHandoffStore? updateHandoffStore = null,
        IGameProcessLauncher? gameProcessLauncher = null,
        IPartialStartProcessCleanup? partialStartProcessCleanup = null,
        IUntrackedGameProcessQuery? untrackedGameProcessQuery = null,
        IServerStartFirewallPrerequisite? firewallStartPrerequisite = null,
        IIcarusRuntimePrerequisiteProbe? icarusRuntimePrerequisiteProbe = null,
        IcarusSteamRegistrationSnapshotCache? icarusRegistrationSnapshotCache = null,
        IcarusSteamRegistrationStateStore? icarusRegistrationStateStore = null,
        IcarusSteamRegistrationMutationGate? icarusRegistrationMutationGate = null,
        WindRoseWorldDocumentCoordinator? windRoseWorldCoordinator = null,
        WindRoseSettingsTransactionCoordinator? windRoseSettingsTransactionCoordinator = null,
        IEnumerable<IDiagnosticSecretProvider>? diagnosticSecretProviders = null,
        PeldedexActivityRecorder? activityRecorder = null,
        GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null,
        SavePublicationRecoveryState? saveRecoveryState = null,
        HttpsZipBinaryPublicationCoordinator? httpsZipPublication = null,
        ConsoleOwnerGameLifecycleCoordinator? consoleOwnerLifecycle = null,
        ISteamA2sInfoQuery? steamA2sInfoQuery = null,
        ICrashRecoveryExternalCheck? crashRecoveryExternalCheck = null)
    {
        _paths = paths;
        _profileStore = profileStore;
        _runtimeStore = runtimeStore;
        _logger = logger;
        _remoteStartPasswordCleaner = remoteStartPasswordCleaner;
        _settingsMaterializer = settingsMaterializer;
        _steamA2sPlayerQuery = steamA2sPlayerQuery;
        _temporaryExternalEndpointManager = temporaryExternalEndpointManager;
        _firewallRemovalPrerequisite = firewallRemovalPrerequisite;
        _untrackedGameProcessQuery = untrackedGameProcessQuery;
        _firewallStartPrerequisite = firewallStartPrerequisite;
        _windRoseWorldCoordinator = windRoseWorldCoordinator;
        _windRoseSettingsTransactionCoordinator = windRoseSettingsTransactionCoordinator;
        _diagnosticSecretProviders = diagnosticSecretProviders;
        _activityRecorder = activityRecorder;
        _runtimeProfileResolver = runtimeProfileResolver;
        _saveRecoveryState = saveRecoveryState;
        _httpsZipPublication = httpsZipPublication;
        _consoleOwnerLifecycle = consoleOwnerLifecycle;
        _crashRecoveryExternalCheck = crashRecoveryExternalCheck;
        // CrashRecoveryClock starts as the system clock. It is assigned here rather than taken as
        // a constructor parameter.
        _crashRecoveryRestarts = new();
        CrashRecoveryClock = TimeProvider.System;
        // _commands, _lifecycle and _diagnosticBundleGate each allow one holder at a time, so they
        // act as async mutexes. _profileCommands lazily gets one such semaphore per profile ID.
        _commands = new SemaphoreSlim(1, 1);
        _profileCommands = new ConcurrentDictionary<Guid, SemaphoreSlim>();
        _lifecycle = new SemaphoreSlim(1, 1);
        _diagnosticBundleGate = new SemaphoreSlim(1, 1);
        _shutdownSync = new object();
        // These plain Dictionary and HashSet fields have no locking of their own, unlike the
        // ConcurrentDictionary fields beside them. Every per-server map here is keyed by the
        // profile Guid.
        _ownedProcesses = new Dictionary<Guid, Process>();
        _outputPumps = new Dictionary<Guid, Task>();
        _exitObservers = new ConcurrentDictionary<Guid, Task>();
        _unexpectedExitRecoveryAttempts = new ConcurrentDictionary<Guid, byte>();
        _observerShutdown = new CancellationTokenSource();
        _pendingWindRoseHandoffs = new HashSet<Guid>();
        _coreKeeperLogCursors = new Dictionary<Guid, RunLogCursor>();
        _windRoseLogCursors = new Dictionary<Guid, RunLogCursor>();
        _valheimLogCursors = new Dictionary<Guid, RunLogCursor>();
        _icarusLogCursors = new Dictionary<Guid, RunLogCursor>();
        _icarusPlayerActivityLogs = new ConcurrentDictionary<Guid, IcarusPlayerActivityLogState>();
        _cpuSamples = new Dictionary<Guid, CpuSample>();
        _stableTelemetry = new StableServerTelemetryCache();
        _stableWorldNames = new ConcurrentDictionary<Guid, string>();
        _catalogStore = new ServerCatalogStore(paths);
        _installationStore = new GamePackageInstallationStatusStore(paths);
        // The removal transaction gets its own ServerCatalogStore over the same paths rather than
        // _catalogStore. Both stores read the same catalog location, but they are separate
        // objects.
        _removalTransaction = new PermanentGameRemovalTransaction(
            paths,
            new ServerCatalogStore(paths),
            remoteStartPasswordCleaner,
            logger,
            permanentRemovalCheckpoint);
        // When no gate is injected, the shared ProcessWide instances are used instead of a new
        // gate per supervisor.
        _firewallMutationGate = firewallMutationGate ?? ServerFirewallMutationGate.ProcessWide;
        _playerActivityMutationGate = playerActivityMutationGate ?? PlayerActivityMutationGate.ProcessWide;
        // The default stopper gets a V2 process runtime only when a runtime profile resolver
        // exists. That runtime is a separate GameAdapterV2ProcessRuntime instance from the one
        // stored in _packageV2ProcessRuntime just below.
        _gameProcessStopper = gameProcessStopper
            ?? new WindowsGameProcessStopper(
                paths,
                logger,
                runtimeProfileResolver,
                runtimeProfileResolver is null
                    ? null
                    : new GameAdapterV2ProcessRuntime(paths));
        _runningProcessVerifier = runningProcessVerifier
            ?? new RunningGameProcessIdentityVerifier(paths, runtimeProfileResolver);
        _packageV2ProcessRuntime = runtimeProfileResolver is null
            ? null
            : new GameAdapterV2ProcessRuntime(paths);
        // The V2 probe engine exists only alongside a runtime profile resolver. It falls back to
        // fresh A2S query objects, while _steamA2sPlayerQuery itself stays null when none was
        // injected.
        _packageV2ProbeEngine = runtimeProfileResolver is null
            ? null
            : new GameAdapterV2ProbeEngine(
                paths,
                steamA2sPlayerQuery ?? new SteamA2sPlayerQuery(),
                steamA2sInfoQuery ?? new SteamA2sInfoQuery());
        _packageV2ProbeBoundaries = new Dictionary<Guid, GameAdapterV2RunProbeBoundary>();
        _updateHandoffStore = updateHandoffStore ?? new ServiceUpdateHandoffStore(paths);
        _gameProcessLauncher = gameProcessLauncher ?? new SystemGameProcessLauncher();
        _partialStartProcessCleanup = partialStartProcessCleanup
            ?? new WindowsPartialStartProcessCleanup();
        // This replaces the value assigned from the same parameter above with a default when that
        // parameter was null.
        _untrackedGameProcessQuery = untrackedGameProcessQuery
            ?? new WindowsUntrackedGameProcessQuery();
        _icarusRuntimePrerequisiteProbe = icarusRuntimePrerequisiteProbe
            ?? new WindowsIcarusRuntimePrerequisiteProbe();
        _icarusRegistrationSnapshotCache = icarusRegistrationSnapshotCache
            ?? new IcarusSteamRegistrationSnapshotCache();
        _icarusRegistrationStateStore = icarusRegistrationStateStore
            ?? new IcarusSteamRegistrationStateStore(paths);
        _icarusRegistrationMutationGate = icarusRegistrationMutationGate
            ?? new IcarusSteamRegistrationMutationGate();
        // The drain signal starts from CompletedDrainSignal(), since no maintenance operation has
        // begun when the supervisor is built.
        _maintenanceDrained = CompletedDrainSignal();
    }

    /// <summary>
    /// Without an injected coordinator, each call builds a new one, so callers do not share
    /// coordinator instances between calls.
    /// </summary>
    private WindRoseWorldDocumentCoordinator GetWindRoseWorldCoordinator() =>
        _windRoseWorldCoordinator ?? new WindRoseWorldDocumentCoordinator(_paths);

    /// <summary>
    /// The fallback coordinator gets its own world coordinator from GetWindRoseWorldCoordinator,
    /// which is also freshly built when none was injected.
    /// </summary>
    private WindRoseSettingsTransactionCoordinator GetWindRoseSettingsTransactionCoordinator() =>
        _windRoseSettingsTransactionCoordinator ?? new WindRoseSettingsTransactionCoordinator(
            _paths,
            _profileStore,
            new SystemWindRoseProcessQuery(),
            GetWindRoseWorldCoordinator());

    /// <summary>
    /// Idempotent one-time startup. A failure at any step propagates after _lifecycle is released,
    /// leaving _initialized false so a later call repeats the whole sequence.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // Profiles needing crash recovery are only collected while the lock is held. Recovery is
        // started after the finally block releases _lifecycle.
        List<ServerProfile> pendingCrashRecoveries = [];
        // The wait sits outside the try block, so a cancelled wait never reaches the Release in
        // finally.
        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            // A second or concurrent caller blocks on the lock and then finds the flag set, so
            // recovery never runs twice.
            if (_initialized)
            {
                return;
            }

            _paths.EnsureDirectories();
            // Interrupted permanent removals are resolved before any profile is listed or
            // recovered.
            await _removalTransaction.RecoverAsync(cancellationToken);
            WindRoseSettingsTransactionCoordinator windRoseSettingsRecovery = GetWindRoseSettingsTransactionCoordinator();
            foreach (Guid pendingProfileId in windRoseSettingsRecovery.DiscoverPendingProfileIds())
            {
                // Profiles held by save publication recovery are skipped here, in the main loop
                // below, and in ListAsync's status lookup.
                if (_saveRecoveryState?.IsHeld(pendingProfileId) == true)
                {
                    continue;
                }

                ServerProfile? pending = await _profileStore
                    .GetAsync(pendingProfileId, cancellationToken)
                    .ConfigureAwait(false);
                // A missing profile gives null here, which is not 2, so its pending ID falls
                // through to RecoverOrThrowAsync instead of the signed schema 2 path.
                if (pending?.SchemaVersion == 2)
                {
                    await RecoverSignedWindRoseStateAsync(
                            await ResolveSchemaV2RuntimeAsync(pending, cancellationToken)
                                .ConfigureAwait(false),
                            cancellationToken)
                        .ConfigureAwait(false);
                    continue;
                }

                await windRoseSettingsRecovery
                    .RecoverOrThrowAsync(pendingProfileId, cancellationToken)
                    .ConfigureAwait(false);
            }
            // Profiles are listed only after the recoveries above, so the loop sees what those
            // recoveries wrote.
            IReadOnlyList<ServerProfile> profiles = await _profileStore.ListAsync(cancellationToken);
            List<ServerProfile> trustedCurrentProfiles = new(profiles.Count);
            // The handoff is read once. When one exists, no profile is queued for crash recovery,
            // and the trusted profile list is passed to handoff adoption instead.
            ServiceUpdateHandoffManifest? updateHandoff =
                await ReadCurrentRootUpdateHandoffAsync(cancellationToken);
            ServerCatalog? catalog = await _catalogStore.GetAsync(cancellationToken);
            // An empty store with no catalog gets a fresh provisioned catalog and a log line.
            // Profiles without a catalog get the same catalog silently. A catalog with no profiles
            // makes the loop below do nothing.
            if (profiles.Count == 0 && catalog is null)
            {
                await _catalogStore.SaveAsync(
                    new ServerCatalog { InitialProvisioningCompleted = true },
                    cancellationToken);
                _logger.LogInformation("Initialized an empty server gallery");
            }
            else
            {
                if (catalog is null)
                {
                    await _catalogStore.SaveAsync(
                        new ServerCatalog { InitialProvisioningCompleted = true },
                        cancellationToken);
                }

                foreach (ServerProfile storedProfile in profiles)
                {
                    if (_saveRecoveryState?.IsHeld(storedProfile.Id) == true)
                    {
                        continue;
                    }
                    ServerProfile profile = storedProfile;
                    if (profile.SchemaVersion == 2)
                    {
                        ResolvedGameAdapterRuntimeProfile selected = await ResolveSchemaV2RuntimeAsync(
                                profile,
                                cancellationToken)
                            .ConfigureAwait(false);
                        profile = selected.Profile;
                        // Console-owner profiles only have their status read. They are left out of
                        // trustedCurrentProfiles and of crash recovery, so handoff adoption never
                        // sees them.
                        if (await IsConsoleOwnerProfileAsync(profile, cancellationToken)
                            .ConfigureAwait(false))
                        {
                            await GetConsoleOwnerStatusAsync(
                                    profile,
                                    cancellationToken)
                                .ConfigureAwait(false);
                            continue;
                        }
                        // Signed WindRose state recovery can return a different resolved profile,
                        // so profile is reassigned from its result.
                        selected = await RecoverSignedWindRoseStateAsync(selected, cancellationToken)
                            .ConfigureAwait(false);
                        profile = selected.Profile;
                        trustedCurrentProfiles.Add(profile);
                        // For schema 2, the pending crash check reads the V2 inventory status.
                        // Legacy profiles use GetStatusCoreAsync further down.
                        if (updateHandoff is null
                            && IsPendingUnexpectedExitRecovery(
                                await GetSchemaV2InventoryUnderLifecycleAsync(
                                        profile,
                                        cancellationToken)
                                    .ConfigureAwait(false)))
                        {
                            pendingCrashRecoveries.Add(profile);
                        }
                        continue;
                    }
                    // For legacy WindRose, the settings transaction is recovered before the
                    // pending rename. The profile is then reread because either step may have
                    // rewritten it. A profile that vanished throws, which aborts startup with
                    // _initialized still false.
                    if (TrustedServerProfile.IsWindRose(profile))
                    {
                        await GetWindRoseSettingsTransactionCoordinator()
                            .RecoverOrThrowAsync(profile.Id, cancellationToken)
                            .ConfigureAwait(false);
                        await GetWindRoseWorldCoordinator()
                            .RecoverPendingRenameAsync(profile.Id, cancellationToken)
                            .ConfigureAwait(false);
                        profile = await _profileStore.GetAsync(
                                profile.Id,
                                cancellationToken)
                            .ConfigureAwait(false)
                            ?? throw new InvalidDataException(
                                "WindRose's profile disappeared during startup recovery.");
                    }

                    // The built-in check uses storedProfile, the profile as it was loaded, while
                    // the upgrade uses the copy reread after recovery. Legacy hydration applies
                    // only to WindRose package version "1.0", compared ordinally.
                    bool isBuiltInWindRose = TrustedServerProfile.IsWindRose(storedProfile)
                        && string.Equals(
                            storedProfile.Package.PackageVersion,
                            "1.0",
                            StringComparison.Ordinal);

                    // Only a successful upgrade is saved and logged. A profile that needs no
                    // upgrade is left as stored.
                    if (TrustedServerProfile.TryUpgradeReleasedProfile(profile, out ServerProfile upgraded))
                    {
                        if (isBuiltInWindRose)
                        {
                            // Without an injected materializer, a new one is built for this single
                            // hydration.
                            upgraded = await (_settingsMaterializer
                                ?? new PackageSettingsMaterializer(_paths))
                                .HydrateLegacyWindRoseProfileAsync(upgraded, cancellationToken)
                                .ConfigureAwait(false);
                        }

                        profile = upgraded;
                        await _profileStore.SaveAsync(profile, cancellationToken);
                        _logger.LogInformation(
                            "Upgraded released built-in profile {ProfileId} to the current trusted adapter definition",
                            profile.Id);
                    }

                    // Every legacy profile is validated, upgraded or not. A throw here stops
                    // startup before _initialized is set.
                    TrustedServerProfile.Validate(profile);
                    trustedCurrentProfiles.Add(profile);
                    if (updateHandoff is null
                        && IsPendingUnexpectedExitRecovery(
                            await GetStatusCoreAsync(profile, cancellationToken)))
                    {
                        pendingCrashRecoveries.Add(profile);
                    }
                }
            }

            // Adoption runs after every profile has been recovered and validated, using only the
            // profiles added to trustedCurrentProfiles.
            if (updateHandoff is not null)
            {
                await AdoptCompleteUpdateHandoffAsync(
                        updateHandoff,
                        trustedCurrentProfiles,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // Set last, so it is reached only when every step above completed without throwing.
            _initialized = true;
        }
        finally
        {
            _lifecycle.Release();
        }

        foreach (ServerProfile profile in pendingCrashRecoveries)
        {
            // Called without await and outside _lifecycle, so recovery runs after InitializeAsync
            // returns and can itself take the lock.
            TryRecoverUnexpectedExitAsync(
                profile,
                failedAttemptNumber: null);
        }
    }

    /// <summary>
    /// Returns one item per stored profile, in catalog order. Held profiles report the state given
    /// by save recovery and carry no crash recovery timestamp. The others report live status from
    /// the schema 2 inventory or the legacy status path.
    /// </summary>
    public async Task<IReadOnlyList<ServerListItem>> ListAsync(CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken);
        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            IReadOnlyList<ServerProfile> profiles = await _profileStore.ListAsync(cancellationToken);
            ServerCatalog? catalog = await _catalogStore.GetAsync(cancellationToken);
            IReadOnlyList<ServerProfile> ordered = ApplyProfileOrder(profiles, catalog);
            List<ServerListItem> result = new(ordered.Count);
            foreach (ServerProfile storedProfile in ordered)
            {
                if (_saveRecoveryState?.IsHeld(storedProfile.Id) == true)
                {
                    ServerStatus held = await _saveRecoveryState
                        .PresentAsync(_runtimeStore, storedProfile.Id, cancellationToken)
                        .ConfigureAwait(false);
                    // Held items use the stored display name, because no runtime profile is
                    // resolved for them.
                    result.Add(new ServerListItem(
                        storedProfile.Id,
                        storedProfile.DisplayName,
                        held.State,
                        held.DesiredState));
                    continue;
                }

                // A null selectedRuntime marks a legacy profile. That null chooses both the
                // profile resolution below and the status source.
                ResolvedGameAdapterRuntimeProfile? selectedRuntime =
                    storedProfile.SchemaVersion == 2
                        ? await ResolveSchemaV2RuntimeAsync(storedProfile, cancellationToken)
                            .ConfigureAwait(false)
                        : null;
                ServerProfile profile = selectedRuntime?.Profile
                    ?? await ResolveRuntimeProfileAsync(storedProfile, cancellationToken)
                        .ConfigureAwait(false);
                ServerStatus status = selectedRuntime is null
                    ? await GetStatusCoreAsync(profile, cancellationToken)
                        .ConfigureAwait(false)
                    : await GetSchemaV2InventoryUnderLifecycleAsync(
                            selectedRuntime,
                            cancellationToken)
                        .ConfigureAwait(false);
                // The display name here comes from the resolved runtime profile, which may differ
                // from the stored one.
                result.Add(new ServerListItem(
                    profile.Id,
                    profile.DisplayName,
                    status.State,
                    status.DesiredState,
                    PresentCrashRecovery(status).CrashRecoveryDetectedAtUtc));
            }

            return result;
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Resolves the schema 2 runtime and delegates to the overload that takes an already resolved
    /// runtime profile.
    /// </summary>
    private async Task<ServerStatus> GetSchemaV2SafeInventoryStatusAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        ResolvedGameAdapterRuntimeProfile selected =
            await ResolveSchemaV2RuntimeAsync(profile, cancellationToken)
                .ConfigureAwait(false);
        return await GetSchemaV2SafeInventoryStatusAsync(selected, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the saved order with a full permutation of the current profile IDs.
    /// </summary>
    public async Task<ReorderServersResult> ReorderAsync(
        ReorderServersPayload payload,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(payload);
        using IDisposable maintenance = BeginMaintenanceOperation();
        await EnsureInitializedAsync(cancellationToken);
        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            IReadOnlyList<ServerProfile> profiles = await _profileStore.ListAsync(cancellationToken);
            HashSet<Guid> actual = profiles.Select(static p => p.Id).ToHashSet();
            // With profiles A and B: [A, A] passes the count test but fails the distinct test; [A,
            // C] fails because C is unknown; [A] fails on count. Each of these throws
            // ArgumentException.
            if (payload.ProfileIds is null
                || payload.ProfileIds.Count != actual.Count
                || payload.ProfileIds.Count != payload.ProfileIds.Distinct().Count()
                || payload.ProfileIds.Any(id => !actual.Contains(id)))
            {
                throw new ArgumentException(
                    "Server order must contain every current profile ID exactly once.");
            }

            // The catalog is replaced by a new object with only these two properties set, so any
            // other catalog property is written with its default value.
            await _catalogStore.SaveAsync(
                new ServerCatalog
                {
                    InitialProvisioningCompleted = true,
                    ProfileOrder = [.. payload.ProfileIds]
                },
                cancellationToken);
            return new ReorderServersResult([.. payload.ProfileIds]);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Catalog order first, then leftovers by display name, ignoring case. With profiles A "beta",
    /// B "Alpha", C "gamma" and order [C, X, A], X is skipped as unknown, giving C, A and then B. A
    /// repeated ID in the order counts only once, because its second Remove fails.
    /// </summary>
    private static IReadOnlyList<ServerProfile> ApplyProfileOrder(
        IReadOnlyList<ServerProfile> profiles,
        ServerCatalog? catalog)
    {
        // ToDictionary throws if two profiles share an ID.
        Dictionary<Guid, ServerProfile> remaining = profiles.ToDictionary(static value => value.Id);
        List<ServerProfile> ordered = new(profiles.Count);
        foreach (Guid profileId in catalog?.ProfileOrder ?? [])
        {
            if (remaining.Remove(profileId, out ServerProfile? profile))
            {
                ordered.Add(profile);
            }
        }

        ordered.AddRange(remaining.Values.OrderBy(static profile => profile.DisplayName, StringComparer.OrdinalIgnoreCase));
        return ordered;
    }

    /// <summary>
    /// Unlike the other public methods, takes no _lifecycle lock. It reads the store directly and
    /// throws KeyNotFoundException for an unknown ID.
    /// </summary>
    public async Task<ServerProfile> GetProfileAsync(
        Guid profileId,
        CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken);
        ServerProfile profile = await _profileStore.GetAsync(profileId, cancellationToken)
            ?? throw new KeyNotFoundException("The requested server profile was not found.");
        return await ResolveRuntimeProfileAsync(profile, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Persists an edited profile only while its server is authoritatively stopped. Locks are taken
    /// in this order: the per-profile semaphore (schema 2 only), the temporary endpoint gate, then
    /// _lifecycle. They are released in reverse.
    /// </summary>
    public async Task SaveProfileAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        using IDisposable maintenance = BeginMaintenanceOperation();
        await EnsureInitializedAsync(cancellationToken);
        // The incoming profile is resolved before the stored copy is read. That stored copy only
        // decides whether the per-profile semaphore is needed.
        profile = await ResolveRuntimeProfileAsync(profile, cancellationToken).ConfigureAwait(false);

        ServerProfile mutationProfile = await _profileStore.GetAsync(
                profile.Id,
                cancellationToken)
            .ConfigureAwait(false)
            ?? throw new KeyNotFoundException(
                "The requested server profile was not found.");
        // The per-profile semaphore is taken when either the stored or the incoming profile is
        // schema 2. A profile moving to or from schema 2 is therefore serialized as well.
        SemaphoreSlim? v2MutationCommand = mutationProfile.SchemaVersion == 2
            || profile.SchemaVersion == 2
            ? _profileCommands.GetOrAdd(
                profile.Id,
                static _ => new SemaphoreSlim(1, 1))
            : null;
        if (v2MutationCommand is not null)
        {
            await v2MutationCommand.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        try
        {
        // Declared inside the outer try, so the endpoint gate is disposed before the per-profile
        // semaphore is released.
        await using IAsyncDisposable? temporaryEndpointGate = _temporaryExternalEndpointManager is null
            ? null
            : await _temporaryExternalEndpointManager
                .AcquireForProfileMutationAsync(profile.Id, cancellationToken)
                .ConfigureAwait(false);

        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            // The stored profile is read again under _lifecycle because it can change between the
            // earlier read and acquiring the lock.
            ServerProfile? existing = await _profileStore.GetAsync(profile.Id, cancellationToken);
            if (existing is null)
            {
                throw new KeyNotFoundException("The requested server profile was not found.");
            }

            existing = await ResolveRuntimeProfileAsync(existing, cancellationToken).ConfigureAwait(false);
            // Both the current and the incoming profile must pass the console-owner mutation
            // check.
            await RequireConsoleOwnerExternalMutationAsync(existing, cancellationToken).ConfigureAwait(false);
            await RequireConsoleOwnerExternalMutationAsync(profile, cancellationToken).ConfigureAwait(false);
            ServerStatus status = existing.SchemaVersion == 2
                ? await GetSchemaV2InventoryUnderLifecycleAsync(existing, cancellationToken)
                    .ConfigureAwait(false)
                : await GetStatusCoreAsync(existing, cancellationToken).ConfigureAwait(false);
            // Any status other than authoritatively stopped rejects the save, not only a running
            // one.
            if (!IsAuthoritativelyStopped(status))
            {
                throw new InvalidOperationException("Stop the server before changing its profile.");
            }

            await _profileStore.SaveAsync(profile, cancellationToken);
            _logger.LogInformation(
                "Saved trusted {PackageId} profile {ProfileId}",
                profile.Package.PackageId,
                profile.Id);
        }
        finally
        {
            _lifecycle.Release();
        }
        }
        finally
        {
            v2MutationCommand?.Release();
        }
    }

    /// <summary>
    /// Unlike SaveProfileAsync, takes no lock, checks no server status and skips
    /// EnsureInitializedAsync. Only the existence check and the two console-owner checks stand
    /// before the write.
    /// </summary>
    internal async Task SaveProfileWhileStoppedAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The incoming profile is resolved first, and its ID is then used to find the stored copy.
        profile = await ResolveRuntimeProfileAsync(profile, cancellationToken).ConfigureAwait(false);
        ServerProfile? existing = await _profileStore.GetAsync(profile.Id, cancellationToken)
            .ConfigureAwait(false);
        if (existing is null)
        {
            throw new KeyNotFoundException("The requested server profile was not found.");
        }

        existing = await ResolveRuntimeProfileAsync(existing, cancellationToken).ConfigureAwait(false);
        await RequireConsoleOwnerExternalMutationAsync(existing, cancellationToken).ConfigureAwait(false);
        await RequireConsoleOwnerExternalMutationAsync(profile, cancellationToken).ConfigureAwait(false);
        await _profileStore.SaveAsync(profile, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation(
            "Saved imported profile settings for {ProfileId}",
            profile.Id);
    }
}
