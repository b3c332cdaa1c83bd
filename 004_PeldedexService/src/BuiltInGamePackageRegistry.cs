/*
 * Serves the game package catalog and creates, installs and updates game server profiles from it.
 * It works in one of two modes: when a signed adapter repository is supplied it uses that
 * repository's Gallery, and otherwise it uses the online catalog together with four built-in
 * definitions written into the code. Every catalog answer passes through PrepareSetupPortsAsync,
 * which adds the port ranges already reserved by existing profiles and suggests free port
 * defaults. AddAsync and UpdateServerAdapterPackageAsync run one at a time behind a single-slot
 * semaphore. AddAsync does its work inside the supervisor's profile publication: it validates the
 * settings and ports, saves the runtime, installation and profile records in that order, then
 * notifies the publication checkpoint and queues a SteamCMD install. Installation status comes
 * from the installation coordinator when there is one; otherwise it comes from the stored status,
 * checked against whether the executable exists on disk.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Persistence;
using Peldedex.Core.Activity;
using Peldedex.Core.Packages;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Runtime;
using Peldedex.Service.Activity;
using Peldedex.Service.Backups;
using Peldedex.Service.ConsoleOwnerGame;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Packages;
using Peldedex.Service.SteamCmd;
using Peldedex.Service.Supervisor;

namespace Peldedex.Service;

/// <summary>
/// Exposes official package profiles through bundled verified package
/// definitions. No script, shell command or remote executable is used.
/// </summary>
internal sealed partial class BuiltInGamePackageRegistry
{
    /// <summary>
    /// Required collaborators. The paths object turns portable root-relative paths into real files,
    /// the three stores keep records keyed by profile id, and the supervisor applies adapter
    /// updates and hosts profile publication.
    /// </summary>
    private Peldedex.Core.Paths.PeldedexPaths _paths; private ServerProfileStore _profileStore;
    private ServerRuntimeStateStore _runtimeStore; private GamePackageInstallationStatusStore _installationStore;
    private Supervisor.GameServerSupervisor _supervisor; private IOnlineGamePackageCatalog _onlineCatalog;
    /// <summary>
    /// When the installation coordinator is null, AddAsync queues no install, and
    /// GetInstallationStatusAsync works out status from the stored record and the executable on
    /// disk.
    /// </summary>
    private SteamCmdInstallationCoordinator? _installationCoordinator;
    private PackageSettingsMaterializer? _settingsMaterializer; private IAddGamePublicationCheckpoint? _publicationCheckpoint;
    /// <summary>
    /// Whether the repository is null selects the mode used by every public method. When it is
    /// null, catalog reads use the online catalog and the built-in definitions, and the signed-only
    /// operations throw InvalidOperationException.
    /// </summary>
    private GameAdapterGalleryRepositoryV2Orchestrator? _adapterRepositoryV2;
    private GameAdapterRuntimeProfileResolver? _runtimeProfileResolver; private GameAdapterProfileV2Updater? _adapterProfileUpdater;
    private PeldedexActivityRecorder? _activityRecorder;

    /// <summary>
    /// Built-in packages allow one profile per package id. The catalog's CanAdd and AddAsync's
    /// capacity check both use this value; signed packages use their manifest's MaximumInstances
    /// instead.
    /// </summary>
    private const int MaximumInstancesPerBuiltInPackage = 1;
    /// <summary>
    /// Lets only one of AddAsync or UpdateServerAdapterPackageAsync run at a time on this instance.
    /// Catalog reads and status queries do not take this gate.
    /// </summary>
    private readonly SemaphoreSlim _mutationGate = new(1, 1);
    private readonly IGamePasswordGenerator _passwordGenerator;

    public BuiltInGamePackageRegistry(Peldedex.Core.Paths.PeldedexPaths paths, ServerProfileStore profileStore,
        ServerRuntimeStateStore runtimeStore, GamePackageInstallationStatusStore installationStore,
        Supervisor.GameServerSupervisor supervisor, IOnlineGamePackageCatalog onlineCatalog,
        SteamCmdInstallationCoordinator? installationCoordinator = null,
        PackageSettingsMaterializer? settingsMaterializer = null,
        IAddGamePublicationCheckpoint? publicationCheckpoint = null,
        IGamePasswordGenerator? passwordGenerator = null,
        GameAdapterGalleryRepositoryV2Orchestrator? adapterRepositoryV2 = null,
        GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null,
        GameAdapterProfileV2Updater? adapterProfileUpdater = null,
        PeldedexActivityRecorder? activityRecorder = null)
    {
        _paths = paths;
        _profileStore = profileStore;
        _runtimeStore = runtimeStore;
        _installationStore = installationStore;
        _supervisor = supervisor;
        _onlineCatalog = onlineCatalog;
        _installationCoordinator = installationCoordinator;
        _settingsMaterializer = settingsMaterializer;
        _publicationCheckpoint = publicationCheckpoint;
        _adapterRepositoryV2 = adapterRepositoryV2;
        _runtimeProfileResolver = runtimeProfileResolver;
        _adapterProfileUpdater = adapterProfileUpdater;
        _activityRecorder = activityRecorder;
        // Without an injected generator a CsprngGamePasswordGenerator is used. This means a
        // generator is always available for password defaults in setup fields and for password
        // settings the caller leaves out.
        _passwordGenerator = passwordGenerator ?? new CsprngGamePasswordGenerator();
    }


    /// <summary>
    /// Applies one signed component-adapter package update from the active
    /// repository without changing Steam's installed game build.
    /// </summary>
    public async Task<ServerAdapterPackageUpdateResult> UpdateServerAdapterPackageAsync(
        Guid profileId, CancellationToken cancellationToken)
    {
        // The wait comes before the try, so a wait cancelled by the token never reaches the
        // finally and never releases a slot it did not take.
        await _mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // These checks run while the gate is held, so a failure here still releases the gate
            // through the outer finally.
            if (_adapterRepositoryV2 is null) throw new InvalidOperationException("Signed adapter package updates are unavailable.");
            var profile = await _profileStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidOperationException("The server profile no longer exists.");
            // Only profiles in schema version 1 or 2 are accepted; any other version stops here
            // before the repository is contacted.
            if (profile.SchemaVersion is not (1 or 2))
                throw new InvalidOperationException("This server profile format is not supported by the signed adapter updater.");
            // The repository is checked first, and a Failed check aborts with the repository's own
            // status message. When the check returns an update token, that update is applied
            // before the package lookup, so the profile moves to the newest signed plan rather
            // than the one held before.
            var repository = await _adapterRepositoryV2.CheckAsync(cancellationToken).ConfigureAwait(false);
            if (repository.RepositoryCheckState == GamePackageRepositoryCheckState.Failed)
                throw new InvalidOperationException(repository.RepositoryStatusMessage);
            var loaded = repository.ExpectedUpdateToken is null ? repository
                : await _adapterRepositoryV2.ApplyAsync(repository.ExpectedUpdateToken, cancellationToken).ConfigureAwait(false);
            // Looks up the profile's package id in the Gallery just loaded. A package that the
            // Gallery no longer lists cannot be updated here.
            if (!loaded.Gallery.GalleryPlansByPackageId.TryGetValue(profile.Package.PackageId, out var package))
                throw new InvalidOperationException("No compatible signed package is available for this server.");

            // Activity recording is optional. When a recorder is present, the activity message
            // names both the profile's current package version and the version of the plan about
            // to be applied.
            var activity = _activityRecorder is null ? null : await _activityRecorder.BeginAsync(profile,
                PeldedexActivityOperation.Update, cancellationToken,
                title: profile.DisplayName + " game package update",
                message: $"Updating {profile.DisplayName}'s signed game package from {profile.Package.PackageVersion} to {package.Manifest.PackageVersion}.")
                .ConfigureAwait(false);
            try
            {
                // The supervisor performs the actual update. Its result message closes the
                // activity, and the result goes back to the caller unchanged.
                var result = await _supervisor.ApplyAdapterPackageUpdateAsync(profileId, package, cancellationToken).ConfigureAwait(false);
                if (activity is not null) await _activityRecorder!.CompleteOperationAsync(activity, result.Message).ConfigureAwait(false);
                return result;
            }
            catch (Exception exception) when (activity is not null)
            {
                await _activityRecorder!.CompleteExceptionAsync(activity, exception).ConfigureAwait(false);
                throw;
            }
        }
        finally
        {
            _mutationGate.Release();
        }
    }


    /// <summary>
    /// Reads without contacting the repository: the signed mode loads the state already held, and
    /// the built-in mode reads the cached online snapshot. Passing false for refreshed means a
    /// verified Gallery reports VerifiedCache as its source.
    /// </summary>
    public async Task<GamePackageCatalogResult> GetCatalogAsync(CancellationToken cancellationToken)
    {
        if (_adapterRepositoryV2 is not null)
        {
            var state = await _adapterRepositoryV2.LoadAsync(cancellationToken).ConfigureAwait(false);
            return await PrepareSetupPortsAsync(CreateV2CatalogResult(state, false), cancellationToken).ConfigureAwait(false);
        }
        var snapshot = await _onlineCatalog.GetCachedAsync(cancellationToken).ConfigureAwait(false);
        var catalog = await BuildCatalogAsync(snapshot, cancellationToken).ConfigureAwait(false);
        return await PrepareSetupPortsAsync(catalog, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Checks the source now. Passing true for refreshed reports an Online source unless the check
    /// failed, in which case a verified Gallery is reported as a stale cache.
    /// </summary>
    public async Task<GamePackageCatalogResult> RefreshCatalogAsync(CancellationToken cancellationToken)
    {
        if (_adapterRepositoryV2 is not null)
        {
            var state = await _adapterRepositoryV2.CheckAsync(cancellationToken).ConfigureAwait(false);
            return await PrepareSetupPortsAsync(CreateV2CatalogResult(state, true), cancellationToken).ConfigureAwait(false);
        }
        var snapshot = await _onlineCatalog.RefreshAsync(cancellationToken).ConfigureAwait(false);
        var catalog = await BuildCatalogAsync(snapshot, cancellationToken).ConfigureAwait(false);
        return await PrepareSetupPortsAsync(catalog, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The token should come from an earlier catalog answer's ExpectedUpdateToken. In signed mode,
    /// once the update is applied, the profile updater moves existing profiles to compatible
    /// packages in the new Gallery, and that happens before the catalog answer is built.
    /// </summary>
    public async Task<GamePackageCatalogResult> ApplyCatalogUpdateAsync(string expectedUpdateToken,
        CancellationToken cancellationToken)
    {
        if (_adapterRepositoryV2 is not null)
        {
            var result = await _adapterRepositoryV2.ApplyAsync(expectedUpdateToken, cancellationToken).ConfigureAwait(false);
            if (_adapterProfileUpdater is not null)
                await _adapterProfileUpdater.ApplyCompatibleCurrentPackagesAsync(result.Gallery.GalleryPlansByPackageId, cancellationToken, _supervisor).ConfigureAwait(false);
            return await PrepareSetupPortsAsync(CreateV2CatalogResult(result, true), cancellationToken).ConfigureAwait(false);
        }
        var snapshot = await _onlineCatalog.ApplyPendingAsync(expectedUpdateToken, cancellationToken).ConfigureAwait(false);
        var catalog = await BuildCatalogAsync(snapshot, cancellationToken).ConfigureAwait(false);
        return await PrepareSetupPortsAsync(catalog, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Artwork of the asked-for Gallery packages, in the order asked, cut to the reply budget.
    /// Packages with no artwork, or a host without the signed Gallery, answer with no image.
    /// </summary>
    public async Task<GamePackageArtworkResult> GetGalleryArtworkAsync(IReadOnlyList<string> packageIds,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(packageIds);
        // Starts as an empty ordinal map so the built-in mode still calls SelectReply. In signed
        // mode the artwork is copied with nullable values to match that map's value type.
        IReadOnlyDictionary<string, string?> artwork = new Dictionary<string, string?>(StringComparer.Ordinal);
        if (_adapterRepositoryV2 is not null)
        {
            var state = await _adapterRepositoryV2.LoadAsync(cancellationToken).ConfigureAwait(false);
            artwork = state.Gallery.GalleryArtworkByPackageId.ToDictionary(
                static pair => pair.Key, static pair => (string?)pair.Value, StringComparer.Ordinal);
        }
        return GameAdapterArtworkProjection.SelectReply(packageIds, artwork);
    }

    /// <summary>
    /// Downloads and checks one signed game package so the Gallery can add it, and answers with
    /// the catalog that now holds it.
    /// </summary>
    public async Task<GamePackageCatalogResult> PrepareGamePackageAsync(string packageId,
        CancellationToken cancellationToken, IOperationSteps? steps = null)
    {
        // This method has no built-in fallback. Without the signed repository it throws before any
        // download starts.
        var repository = _adapterRepositoryV2 ?? throw new InvalidOperationException("Signed game packages are unavailable.");
        var result = await repository.PrepareAsync(packageId, cancellationToken, steps).ConfigureAwait(false);
        // The answer is built as refreshed, so a verified Gallery reports Online as long as the
        // preparation's repository state is not Failed.
        return await PrepareSetupPortsAsync(CreateV2CatalogResult(result, true), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the built-in catalog by joining the verified online snapshot, which supplies
    /// visibility, order, name and description, with the local definitions, which supply versions,
    /// paths, sizes and setup fields. It then adds install state and capacity from the existing
    /// profiles and works out the repository check state from the snapshot.
    /// </summary>
    private async Task<GamePackageCatalogResult> BuildCatalogAsync(OnlineGamePackageCatalogSnapshot snapshot,
        CancellationToken cancellationToken)
    {
        var profiles = await _profileStore.ListAsync(cancellationToken).ConfigureAwait(false);
        // Definitions are keyed by package id with ordinal comparison, so catalog ids must match
        // them exactly, including letter case.
        var definitions = GetDefinitions().ToDictionary(
            static definition => definition.PackageId,
            StringComparer.Ordinal);

        var items = new List<GamePackageCatalogItem>(definitions.Count);
        // Counts every verified catalog entry that has no local definition, visible or not. For
        // example, six catalog entries of which four are known give a count of 2. An unverified
        // snapshot counts 0.
        var unsupportedCatalogCount = snapshot.IsVerified
            ? snapshot.Packages.Count(package => !definitions.ContainsKey(package.PackageId))
            : 0;
        // An unverified snapshot produces no items at all. Otherwise only visible entries with a
        // local definition appear, ordered by catalog Order with ties broken by package id.
        foreach (var package in (snapshot.IsVerified ? snapshot.Packages : [])
            .Where(static package => package.Visible)
            .Where(package => definitions.ContainsKey(package.PackageId))
            .OrderBy(static package => package.Order)
            .ThenBy(static package => package.PackageId, StringComparer.Ordinal))
        {
            var definition = definitions[package.PackageId];

            var currentInstances = profiles
                .Where(profile => string.Equals(
                    profile.Package.PackageId, definition.PackageId, StringComparison.Ordinal))
                .ToArray();
            // With no profile for the package, install state is simply whether the definition's
            // executable exists under the root. Otherwise it is the first profile's full
            // installation status, which can also report Installing or Failed.
            var installationState = currentInstances.Length == 0
                ? GetPhysicalInstallationState(definition.ExecutableRelativePath)
                : (await GetInstallationStatusAsync(currentInstances[0], cancellationToken).ConfigureAwait(false)).State;
            // With a cap of 1, any existing profile for the package sets CanAdd to false and
            // supplies the reason text.
            var canAdd = currentInstances.Length < MaximumInstancesPerBuiltInPackage;
            var cannotAddReason = canAdd ? null
                : $"This revision supports one {definition.DisplayName} server instance.";

            items.Add(new GamePackageCatalogItem
            {
                PackageId = definition.PackageId,
                StoreUrl = GameAdapterStoreUrlProjection.FromTrustedApplicationResource(definition.PackageId),
                AccentColor = TrustedPackageColors.GetOrNeutral(definition.PackageId).CssHex,
                DisplayName = package.DisplayName,
                Description = package.Description,
                PackageVersion = definition.PackageVersion,
                PackageSchemaVersion = 1,
                InstalledPackageVersion = currentInstances.FirstOrDefault()?.Package.PackageVersion,
                AvailablePackageVersion = definition.PackageVersion,
                MinimumPeldedexVersion = "0.8.0",
                MaximumPeldedexVersion = null,
                PackageUpdateProvider = "Peldedex",
                PackageManifestUri = BuiltInPackageVersioning.Update(definition.PackageId).ManifestUri,
                PackageRemoteUpdatesEnabled = false,
                ProviderDisplayName = "SteamCMD",
                SteamAppId = definition.SteamAppId,
                InstallationRelativePath = definition.InstallDirectoryRelativePath,
                IsInstalled = installationState == GamePackageInstallationState.Installed,
                InstallationState = installationState,
                InstallationRequired = installationState != GamePackageInstallationState.Installed,
                SteamCmdInstallAvailable = true,
                EstimatedRequiredDiskBytes = definition.MinimumInstallBytes,
                AvailableDiskBytes = GetAvailableDiskBytes(_paths.RootDirectory),
                MaximumInstances = MaximumInstancesPerBuiltInPackage,
                CurrentInstances = currentInstances.Length,
                CanAdd = canAdd,
                CannotAddReason = cannotAddReason,
                ConnectionSummary = definition.ConnectionSummary,
                Capabilities = definition.Capabilities,
                SetupFields = CreateSetupFields(definition.SetupFields)
            });
        }

        // The omitted-count note is appended to the snapshot message with singular or plural
        // wording. A count of 1 adds "1 unsupported catalog entry was omitted…", and a count of 3
        // adds "3 unsupported catalog entries were omitted…".
        var statusMessage = unsupportedCatalogCount == 0
            ? snapshot.StatusMessage
            : $"{snapshot.StatusMessage} {unsupportedCatalogCount} unsupported catalog " +
              $"entr{(unsupportedCatalogCount == 1 ? "y was" : "ies were")} omitted because no reviewed local adapter exists.";
        // Candidate changes are counted only when the repository check succeeded and the snapshot
        // carries a candidate list; otherwise the count is 0.
        var candidateChangeCount = snapshot.RepositoryCheckSucceeded && snapshot.CandidatePackages is { } candidates
            ? CountPresentationChanges(snapshot.Packages, candidates, definitions.Keys)
            : 0;
        // A failed check becomes NotChecked when its message starts with the "has not been
        // checked" text and Failed otherwise. A successful check becomes UpdateAvailable only when
        // there is at least one change and an update token; changes without a token report
        // UpToDate.
        var state = !snapshot.RepositoryCheckSucceeded
            ? snapshot.RepositoryStatusMessage.StartsWith("The signed package repository has not been checked", StringComparison.Ordinal)
                ? GamePackageRepositoryCheckState.NotChecked
                : GamePackageRepositoryCheckState.Failed
            : candidateChangeCount > 0 && snapshot.ExpectedUpdateToken is not null
                ? GamePackageRepositoryCheckState.UpdateAvailable
                : GamePackageRepositoryCheckState.UpToDate;
        // The fixed wording for UpToDate and UpdateAvailable replaces the snapshot's repository
        // message. NotChecked and Failed pass the snapshot's message through, for example "2
        // signed package changes are available." versus the raw failure text.
        var repositoryStatus = state switch
        {
            GamePackageRepositoryCheckState.UpToDate => "All packages are up to date.",
            GamePackageRepositoryCheckState.UpdateAvailable =>
                $"{candidateChangeCount} signed package change{(candidateChangeCount == 1 ? " is" : "s are")} available.",
            _ => snapshot.RepositoryStatusMessage
        };
        return new GamePackageCatalogResult
        {
            Packages = items,
            SourceKind = snapshot.SourceKind,
            IsVerified = snapshot.IsVerified,
            Sequence = snapshot.Sequence,
            PublishedAtUtc = snapshot.PublishedAtUtc,
            VerifiedAtUtc = snapshot.VerifiedAtUtc,
            IsStaleCache = snapshot.IsStaleCache,
            OmittedUnsupportedPackageCount = unsupportedCatalogCount,
            StatusMessage = statusMessage,
            RepositoryCheckState = state,
            AvailableChangeCount = candidateChangeCount,
            ExpectedUpdateToken = state == GamePackageRepositoryCheckState.UpdateAvailable
                ? snapshot.ExpectedUpdateToken
                : null,
            RepositoryStatusMessage = repositoryStatus
        };
    }

    /// <summary>
    /// Counts supported packages whose presentation differs between the active and candidate
    /// catalogs. Changes to packages with no local definition are never counted. A package missing
    /// from one list is treated as invisible there. ToDictionary throws if either list repeats a
    /// package id.
    /// </summary>
    private static int CountPresentationChanges(IReadOnlyList<OnlineGamePackageDescription> active,
        IReadOnlyList<OnlineGamePackageDescription> candidate, IEnumerable<string> supportedPackageIds)
    {
        var activeById = active.ToDictionary(static package => package.PackageId, StringComparer.Ordinal);
        var candidateById = candidate.ToDictionary(static package => package.PackageId, StringComparer.Ordinal);
        var count = 0;
        foreach (var packageId in supportedPackageIds)
        {
            activeById.TryGetValue(packageId, out var current);
            candidateById.TryGetValue(packageId, out var proposed);
            // For example, a package visible at order 2 in the active list but missing from the
            // candidate list counts as one change, while a package missing from both lists counts
            // as none.
            if (!PresentationEquals(current, proposed)) count++;
        }
        return count;
    }

    /// <summary>
    /// Compares only what the catalog shows. Different visibility means a change, and two invisible
    /// entries are always equal. Two visible entries must match in Order, DisplayName and
    /// Description, compared ordinally; no other field is compared.
    /// </summary>
    private static bool PresentationEquals(OnlineGamePackageDescription? current,
        OnlineGamePackageDescription? available)
    {
        var currentVisible = current?.Visible == true;
        var availableVisible = available?.Visible == true;
        if (currentVisible != availableVisible) return false;
        if (!currentVisible) return true;
        return current!.Order == available!.Order &&
               string.Equals(current.DisplayName, available!.DisplayName, StringComparison.Ordinal) &&
               string.Equals(current.Description, available.Description, StringComparison.Ordinal);
    }

    public async Task<AddGameServerResult> AddAsync(
        AddGameServerPayload payload,
        CancellationToken cancellationToken,
        InstallationActivityContext? activity = null)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // The gate is taken before the supervisor's publication call, so the gate and the
        // publication are always acquired in the same order.
        await _mutationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Everything inside this delegate runs under the supervisor's profile publication and
            // uses its token. The comment further down notes that this pipeline holds the profile
            // lifecycle gate.
            var publication = await _supervisor.ExecuteProfilePublicationAsync(async token =>
            {
                // The profile list is read once inside the publication and then used for both the
                // capacity check and the port-overlap checks.
                var profiles = await _profileStore.ListAsync(token).ConfigureAwait(false);
                Peldedex.Core.Packages.CompiledGameAdapterPackageV2? adapterPlan = null;
                ResolvedGameAdapterRuntimeProfile? resolvedForNativeSettings = null;
                ServerProfile profile;
                if (_adapterRepositoryV2 is not null)
                {
                    var state = await _adapterRepositoryV2.LoadAsync(token).ConfigureAwait(false);
                    // The package must be in the active signed Gallery. It is not refreshed here,
                    // so a package that appears only after a check needs an apply first.
                    if (!state.Gallery.GalleryPlansByPackageId.TryGetValue(payload.PackageId, out adapterPlan))
                        throw new InvalidOperationException("The requested game is not visible in the active signed package Gallery.");
                    // Capacity counts existing profiles with the manifest's package id against the
                    // manifest's MaximumInstances; the built-in cap does not apply in signed mode.
                    if (profiles.Count(candidate => string.Equals(
                        candidate.Package.PackageId, adapterPlan.Manifest.PackageId, StringComparison.Ordinal)) >=
                        adapterPlan.Manifest.Presentation.MaximumInstances)
                        throw new InvalidOperationException("This signed package already has its supported " +
                            adapterPlan.Manifest.Presentation.DisplayName + " server capacity.");
                    // The profile built from the payload is resolved, and the resolved profile
                    // must pass TrustedProfileEquality against the one just built. After that, the
                    // resolved profile and its compiled plan replace the local values for every
                    // later step.
                    profile = GameAdapterV2ProfileFactory.Create(adapterPlan, payload);
                    var resolver = _runtimeProfileResolver ?? throw new InvalidOperationException("The signed package runtime resolver is unavailable.");
                    var resolved = await resolver.ResolveAsync(profile, token).ConfigureAwait(false);
                    if (resolved.CompiledPackageV2 is null)
                        throw new InvalidDataException("The selected signed package did not resolve to a declarative adapter plan.");
                    TrustedProfileEquality.Ensure(resolved.Profile, profile, "new signed adapter profile");
                    profile = resolved.Profile;
                    adapterPlan = resolved.CompiledPackageV2;
                    // Signed profiles must have a configured portable save directory before they
                    // are saved; this runs after resolution so it sees the resolved profile.
                    PortableSaveDirectoryChoices.RequireConfigured(_paths, resolved, token);
                    resolvedForNativeSettings = resolved;
                }
                else
                {
                    // Throws KeyNotFoundException for an id that is not among the four built-in
                    // definitions.
                    var definition = GetRequiredDefinition(payload.PackageId);
                    var activeCatalog = await _onlineCatalog.GetCachedAsync(token).ConfigureAwait(false);
                    // Only the cached catalog is read, and it must be verified and list the
                    // package as visible; no network refresh happens during an add.
                    if (!activeCatalog.IsVerified || !activeCatalog.Packages.Any(package =>
                        package.Visible && string.Equals(package.PackageId, definition.PackageId, StringComparison.Ordinal)))
                        throw new InvalidOperationException("The requested game is not visible in the current verified online or cached package catalog.");
                    if (profiles.Count(candidate => string.Equals(
                        candidate.Package.PackageId, definition.PackageId, StringComparison.Ordinal)) >=
                        MaximumInstancesPerBuiltInPackage)
                        throw new InvalidOperationException("This revision already has its supported " +
                            definition.DisplayName + " server instance.");

                    // Copies the payload settings with case-insensitive keys, so "Game-Port" reads
                    // as "game-port". Null settings become empty, so every default applies. Two
                    // keys that differ only in letter case make this constructor throw
                    // ArgumentException.
                    var settings = new Dictionary<string, string>(payload.Settings ?? new Dictionary<string, string>(),
                        StringComparer.OrdinalIgnoreCase);

                    // Matches the package id ordinally; each of the four built-in ids has a
                    // factory, and the default arm covers any other id.
                    profile = definition.PackageId switch
                    {
                        "core-keeper" => CreateCoreKeeperProfile(settings),
                        "windrose" => CreateWindRoseProfile(settings),
                        "valheim" => CreateValheimProfile(settings),
                        "icarus" => CreateIcarusProfile(settings),
                        _ => throw new InvalidOperationException("The built-in package has no profile factory.")
                    };
                    TrustedServerProfile.Validate(profile);
                }

                // Both modes then share the same checks. First the general profile validation,
                // then the setup-port overlap check against every other profile, then the port
                // conflict validator.
                ServerProfileValidator.ValidateAndThrow(profile);
                await ValidateSetupPortReservationsAsync(profile, adapterPlan, profiles, token).ConfigureAwait(false);
                ServerPortConflictValidator.ValidateOrThrow(profile, profiles);

                // This is only possible in signed mode. When the console-owner guard reports a
                // selected declaration, settings materialization below is skipped.
                var ownerPreparedSettings = resolvedForNativeSettings is not null
                    && ConsoleOwnerGameProfileHoldGuard.RequireSelectedDeclaration(resolvedForNativeSettings);
                // Records are written in a fixed order: a Stopped runtime status, then the
                // physical installation status, then the profile.
                await _runtimeStore.SaveAsync(ServerStatus.Stopped(profile.Id), token).ConfigureAwait(false);
                // The disk estimate comes from the signed manifest when there is a plan, and
                // otherwise from the built-in definition's MinimumInstallBytes.
                var installation = CreatePhysicalInstallationStatus(profile,
                    adapterPlan?.Manifest.Presentation.EstimatedRequiredDiskBytes
                    ?? GetRequiredInstallBytes(profile.Package.PackageId));
                await _installationStore.SaveAsync(installation, token).ConfigureAwait(false);
                try
                {
                    await _profileStore.SaveAsync(profile, token).ConfigureAwait(false);
                    // Game settings are written only when the executable is already present and
                    // the guard did not claim them; a not-yet-installed profile gets no
                    // materialized settings here.
                    if (_settingsMaterializer is not null && installation.State == GamePackageInstallationState.Installed && !ownerPreparedSettings)
                        await _settingsMaterializer.MaterializeAsync(profile, token).ConfigureAwait(false);
                }
                catch
                {
                    // If saving the profile or materializing its settings fails, the three record
                    // files are removed. TryDelete ignores I/O and access errors, so the rethrown
                    // exception is the original one.
                    TryDelete(_paths.GetProfilePath(profile.Id));
                    TryDelete(_paths.GetServerRuntimeStatePath(profile.Id));
                    TryDelete(_paths.GetGamePackageInstallationStatePath(profile.Id));
                    throw;
                }

                // Defaults to the physical installation status with nothing queued. Without a
                // coordinator the add returns these unchanged.
                var queuedStatus = installation;
                var queued = false;
                try
                {
                    // The checkpoint is notified only after the profile file is saved.
                    if (_publicationCheckpoint is not null)
                        await _publicationCheckpoint.ProfilePublishedAsync(profile, token).ConfigureAwait(false);
                    if (_installationCoordinator is not null)
                    {
                        // The creation pipeline still owns the profile lifecycle gate.
                        // Queue the wrapper directly; calling the public or service
                        // install facade here would re-enter that same gate and
                        // cancel an otherwise valid download.
                        try
                        {
                            // Counts as queued only when the coordinator returns the Installing
                            // state; other states are returned as they are, with Queued false.
                            var start = await _installationCoordinator.StartWhileLifecycleHeldAsync(profile, token, activity).ConfigureAwait(false);
                            queuedStatus = start.Status;
                            queued = start.Status.State == GamePackageInstallationState.Installing;
                        }
                        catch (Exception exception) when (exception is not OperationCanceledException)
                        {
                            queuedStatus = installation with
                            {
                                State = GamePackageInstallationState.Failed,
                                UpdatedAtUtc = DateTimeOffset.UtcNow,
                                CompletedAtUtc = DateTimeOffset.UtcNow,
                                Message = BoundInstallFailure(exception)
                            };
                            await _installationStore.SaveAsync(queuedStatus, token).ConfigureAwait(false);
                        }
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    queuedStatus = installation with
                    {
                        State = GamePackageInstallationState.Failed,
                        UpdatedAtUtc = DateTimeOffset.UtcNow,
                        CompletedAtUtc = DateTimeOffset.UtcNow,
                        Message = "Automatic package installation was interrupted after the profile was added. " +
                            "Choose Retry Install when Peldedex Service is ready."
                    };
                    // Uses CancellationToken.None because the publication token is already
                    // cancelled, and passing it would stop the interrupted-status record from
                    // being written.
                    await _installationStore.SaveAsync(queuedStatus, CancellationToken.None).ConfigureAwait(false);
                }
                // AddPublication carries the outcome out of the publication delegate so that it
                // can be turned into the public result below.
                return new AddPublication(profile, queuedStatus, queued);
            }, cancellationToken).ConfigureAwait(false);
            return new AddGameServerResult(publication.Profile, publication.Installation, publication.Queued);
        }
        finally
        {
            _mutationGate.Release();
        }
    }


    /// <summary>
    /// Works out the status a profile should show. The coordinator's answer wins when there is a
    /// coordinator; otherwise the stored record is checked against whether the executable is on
    /// disk.
    /// </summary>
    public async Task<GamePackageInstallationStatus> GetInstallationStatusAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        ServerProfileValidator.ValidateAndThrow(profile);
        if (_installationCoordinator is not null)
        {
            var coordinatedStatus = await _installationCoordinator.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false);
            return coordinatedStatus.Status;
        }
        long requiredBytes;
        // Schema 2 profiles are resolved to get the manifest's disk estimate and the resolved
        // profile, whose launch path is then used for the file check below.
        if (profile.SchemaVersion == 2)
        {
            var resolver = _runtimeProfileResolver ?? throw new InvalidOperationException("The signed package runtime resolver is unavailable.");
            var resolved = await resolver.ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
            var plan = resolved.CompiledPackageV2 ?? throw new InvalidDataException("The signed package profile has no resolved declarative adapter plan.");
            requiredBytes = plan.Manifest.Presentation.EstimatedRequiredDiskBytes;
            profile = resolved.Profile;
        }
        else
        {
            TrustedServerProfile.Validate(profile);
            requiredBytes = GetRequiredInstallBytes(profile.Package.PackageId);
        }
        var status = await _installationStore.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        // A stored Installing status is returned as it is, even when the executable does not exist
        // yet.
        if (status is not null && status.State == GamePackageInstallationState.Installing)
        {
            return status;
        }

        // With the executable present, a stored Installed record is kept with its timestamps and
        // message, and any other record is replaced by a fresh Installed status. Without it, a
        // stored Failed record is kept so its failure message survives, and anything else becomes
        // NotInstalled; for example, a stored Installed record whose executable was deleted
        // becomes NotInstalled.
        if (File.Exists(_paths.ResolveRootRelative(profile.Launch.ExecutableRelativePath)))
        {
            return status?.State == GamePackageInstallationState.Installed
                ? status
                : CreatePhysicalInstallationStatus(profile, requiredBytes);
        }
        return status?.State == GamePackageInstallationState.Failed
            ? status
            : CreatePhysicalInstallationStatus(profile, requiredBytes);
    }

    /// <summary>
    /// Matches ordinally against the four built-in definitions, which are rebuilt on every call.
    /// </summary>
    public static bool IsKnownPackageId(string packageId) => GetDefinitions().Any(definition =>
        string.Equals(definition.PackageId, packageId, StringComparison.Ordinal));

    /// <summary>
    /// Both lookups throw KeyNotFoundException for an id that is not built in.
    /// </summary>
    internal static long GetRequiredInstallBytes(string packageId) => GetRequiredDefinition(packageId).MinimumInstallBytes;
    internal static string GetAvailablePackageVersion(string packageId) => GetRequiredDefinition(packageId).PackageVersion;
    internal static GamePackageCapabilities GetCapabilities(string packageId)
        => BuiltInGamePackageFacts.GetCapabilities(packageId);

    /// <summary>
    /// Returns the free space of the drive holding the path, or null when the root cannot be
    /// resolved or the drive cannot be read.
    /// </summary>
    private static long? GetAvailableDiskBytes(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            return new DriveInfo(root!).AvailableFreeSpace;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds a status from the disk alone: Installed exactly when the executable exists, with the
    /// profile's own package version and a fresh free-space reading.
    /// </summary>
    private GamePackageInstallationStatus CreatePhysicalInstallationStatus(
        ServerProfile profile,
        long estimatedRequiredDiskBytes)
    {
        var executablePath = _paths.ResolveRootRelative(profile.Launch.ExecutableRelativePath);
        var installed = File.Exists(executablePath);
        return new GamePackageInstallationStatus
        {
            ProfileId = profile.Id,
            PackageId = profile.Package.PackageId,
            State = installed ? GamePackageInstallationState.Installed : GamePackageInstallationState.NotInstalled,
            InstallationRelativePath = profile.Package.Distribution.InstallDirectoryRelativePath,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            CompletedAtUtc = installed ? DateTimeOffset.UtcNow : null,
            Message = installed
                ? "The trusted package executable is present at its portable path."
                : "The package has not been installed at its portable path.",
            InstalledPackageVersion = profile.Package.PackageVersion,
            EstimatedRequiredDiskBytes = estimatedRequiredDiskBytes,
            AvailableDiskBytesAtPreflight = GetAvailableDiskBytes(_paths.RootDirectory)
        };
    }

    private GamePackageInstallationState GetPhysicalInstallationState(string executableRelativePath)
    {
        return File.Exists(_paths.ResolveRootRelative(executableRelativePath))
            ? GamePackageInstallationState.Installed
            : GamePackageInstallationState.NotInstalled;
    }

    /// <summary>
    /// Unknown keys are rejected first. Absent values fall back to a generated world name, 8
    /// players, game port 27015 and no Public firewall, and a missing password is generated. The
    /// port limit is 65534 because the next port up is also used.
    /// </summary>
    private ServerProfile CreateCoreKeeperProfile(
        IReadOnlyDictionary<string, string> settings)
    {
        RejectUnknownSettings(settings, new[]
        {
            "world-name",
            "max-players",
            "password",
            "game-port",
            "allow-public-firewall"
        });

        var worldName = GetSetting(settings, "world-name", DefaultGameName.Create());
        var maxPlayers = ParseIntegerSetting(settings, "max-players", 8, 1, 100);
        var gamePort = ParseIntegerSetting(settings, "game-port", 27015, 1, 65534);
        var allowPublicFirewall = ParseBooleanSetting(settings, "allow-public-firewall", false);

        return CoreKeeperProfileFactory.Create(
            displayName: "Core Keeper",
            worldName: worldName,
            maxPlayers: maxPlayers,
            gamePort: gamePort,
            password: GetPasswordSetting(settings, "password"),
            profileId: Guid.NewGuid(),
            allowPublicFirewallProfile: allowPublicFirewall);
    }

    /// <summary>
    /// The direct-connection port is read and checked, default 7777, even when direct connection
    /// stays off. Its limit is 65535 because it reserves a single port.
    /// </summary>
    private ServerProfile CreateWindRoseProfile(
        IReadOnlyDictionary<string, string> settings)
    {
        RejectUnknownSettings(settings, new[]
        {
            "server-name",
            "password",
            "max-players",
            "use-direct-connection",
            "direct-connection-port",
            "allow-public-firewall"
        });

        var useDirectConnection = ParseBooleanSetting(settings, "use-direct-connection", false);
        var directPort = ParseIntegerSetting(settings, "direct-connection-port", 7777, 1, 65535);
        return WindRoseProfileFactory.Create(
            displayName: "WindRose",
            useDirectConnection: useDirectConnection,
            directConnectionPort: directPort,
            serverName: GetSetting(settings, "server-name", DefaultGameName.Create()),
            password: GetPasswordSetting(settings, "password"),
            maximumPlayers: ParseIntegerSetting(settings, "max-players", 10, 1, 100),
            allowPublicFirewallProfile: ParseBooleanSetting(settings, "allow-public-firewall", false));
    }

    /// <summary>
    /// Valheim rejects an empty password; whatever password is used, given or generated, must be 5
    /// to 64 non-control characters. The port limit of 65534 leaves room for the second UDP port.
    /// </summary>
    private ServerProfile CreateValheimProfile(
        IReadOnlyDictionary<string, string> settings)
    {
        RejectUnknownSettings(settings, new[]
        {
            "server-name",
            "world-name",
            "password",
            "game-port",
            "crossplay",
            "allow-public-firewall"
        });
        var password = GetPasswordSetting(settings, "password");
        ValidateGamePassword(password, "Valheim", minimumLength: 5, maximumLength: 64, allowEmpty: false);
        return ValheimProfileFactory.Create(
            serverName: GetSetting(settings, "server-name", DefaultGameName.Create()),
            worldName: GetSetting(settings, "world-name", DefaultGameName.Create()),
            password: password,
            gamePort: ParseIntegerSetting(settings, "game-port", 2456, 1, 65534),
            crossplay: ParseBooleanSetting(settings, "crossplay", false),
            allowPublicFirewallProfile: ParseBooleanSetting(settings, "allow-public-firewall", false));
    }

    /// <summary>
    /// Both Icarus passwords may be empty but cannot exceed 64 characters. Maximum players is
    /// limited to 1 through 8, and the game and query ports default to 17777 and 27015.
    /// </summary>
    private ServerProfile CreateIcarusProfile(
        IReadOnlyDictionary<string, string> settings)
    {
        RejectUnknownSettings(settings, new[]
        {
            "server-name",
            "password",
            "admin-password",
            "max-players",
            "game-port",
            "query-port",
            "stay-on-loaded-map",
            "allow-public-firewall"
        });
        var password = GetPasswordSetting(settings, "password");
        var adminPassword = GetPasswordSetting(settings, "admin-password");
        ValidateGamePassword(password, "Icarus", minimumLength: 0, maximumLength: 64, allowEmpty: true);
        ValidateGamePassword(adminPassword, "Icarus admin", minimumLength: 0, maximumLength: 64, allowEmpty: true);
        var maxPlayers = ParseIntegerSetting(settings, "max-players", 8, 1, 8);
        return IcarusProfileFactory.Create(
            serverName: GetSetting(settings, "server-name", DefaultGameName.Create()),
            gamePort: ParseIntegerSetting(settings, "game-port", 17777, 1, 65535),
            queryPort: ParseIntegerSetting(settings, "query-port", 27015, 1, 65535),
            joinPassword: password,
            adminPassword: adminPassword,
            maximumPlayers: maxPlayers,
            allowPublicFirewallProfile: ParseBooleanSetting(settings, "allow-public-firewall", false),
            stayOnLoadedMap: ParseBooleanSetting(settings, "stay-on-loaded-map", false));
    }

    /// <summary>
    /// The &amp;&amp; binds tighter than ||, so a password passes when it is empty and empty is
    /// allowed, or when its length is within range and it has no control characters. For Valheim,
    /// "abcd" fails at length 4, and an empty value fails because 0 is below 5.
    /// </summary>
    private static void ValidateGamePassword(string value, string game, int minimumLength, int maximumLength, bool allowEmpty)
    {
        if ((value.Length == 0 && allowEmpty) || value.Length >= minimumLength &&
            value.Length <= maximumLength && !value.Any(char.IsControl))
            return;
        throw new ArgumentException($"{game} password must contain {minimumLength}-{maximumLength} non-control characters.");
    }

    /// <summary>
    /// A present key is returned as it is, including an empty string; the default is used only when
    /// the key is absent.
    /// </summary>
    private static string GetSetting(
        IReadOnlyDictionary<string, string> settings,
        string key,
        string defaultValue)
    {
        return settings.TryGetValue(key, out var value) ? value : defaultValue;
    }

    /// <summary>
    /// A missing key gets a generated temporary password, but a key present with an empty value
    /// keeps the empty value.
    /// </summary>
    private string GetPasswordSetting(
        IReadOnlyDictionary<string, string> settings,
        string key)
    {
        return settings.TryGetValue(key, out var value)
            ? value
            : _passwordGenerator.CreateTemporaryPassword();
    }

    /// <summary>
    /// Replaces each password field's default with a new generated password on every call, so two
    /// catalog reads suggest different passwords.
    /// </summary>
    private IReadOnlyList<GamePackageSetupField> CreateSetupFields(
        IReadOnlyList<GamePackageSetupField> fields)
    {
        return fields.Select(field => field.IsPassword
            ? field with { DefaultValue = _passwordGenerator.CreateTemporaryPassword() }
            : field).ToArray();
    }

    /// <summary>
    /// An absent key returns the default without a range check. NumberStyles.None accepts only
    /// digits, so "-1", "+5" and " 5" are rejected while "08" parses as 8. The range includes both
    /// ends; for example, 65535 passes against a maximum of 65535.
    /// </summary>
    private static int ParseIntegerSetting(
        IReadOnlyDictionary<string, string> settings,
        string key,
        int defaultValue,
        int minimum,
        int maximum)
    {
        if (!settings.TryGetValue(key, out var rawValue))
        {
            return defaultValue;
        }

        if (!int.TryParse(
                rawValue,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var value) || value < minimum || value > maximum)
        {
            throw new ArgumentException(
                $"Setup value '{key}' must be an integer from {minimum} through {maximum}.");
        }

        return value;
    }

    /// <summary>
    /// An absent key returns the default. A present value must parse with bool.TryParse, so "True"
    /// and "false" are accepted while "1" and "yes" are rejected.
    /// </summary>
    private static bool ParseBooleanSetting(
        IReadOnlyDictionary<string, string> settings,
        string key,
        bool defaultValue)
    {
        if (!settings.TryGetValue(key, out var rawValue))
        {
            return defaultValue;
        }

        if (!bool.TryParse(rawValue, out var value))
        {
            throw new ArgumentException($"Setup value '{key}' must be true or false.");
        }

        return value;
    }

    /// <summary>
    /// Keys are compared ignoring letter case, and the first unsupported key throws. Each profile
    /// factory's allowed list names exactly the keys it reads.
    /// </summary>
    private static void RejectUnknownSettings(
        IReadOnlyDictionary<string, string> settings,
        IReadOnlyCollection<string> allowed)
    {
        foreach (var key in settings.Keys)
        {
            if (!allowed.Contains(key, StringComparer.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    $"Setup value '{key}' is not supported by the selected built-in package.");
            }
        }
    }

    /// <summary>
    /// SingleOrDefault with ordinal matching; the four ids are distinct, so at most one definition
    /// matches.
    /// </summary>
    private static BuiltInDefinition GetRequiredDefinition(string packageId)
    {
        return GetDefinitions()
            .SingleOrDefault(definition => string.Equals(
                definition.PackageId,
                packageId,
                StringComparison.Ordinal)) ?? throw new KeyNotFoundException(
                "The requested built-in game package was not found.");
    }

    /// <summary>
    /// Builds a new list on every call, so DefaultGameName.Create() and the field records are
    /// evaluated again each time.
    /// </summary>
    private static IReadOnlyList<BuiltInDefinition> GetDefinitions()
    {
        // Minimum install sizes are 1 GiB (1024³ = 1,073,741,824 bytes) for Core Keeper, 4 GiB for
        // WindRose, 2 GiB for Valheim and 12 GiB for Icarus. Each install directory and executable
        // path is relative to the portable root.
        var baseDefinitions = new[]
        {
            new BuiltInDefinition(
                "core-keeper",
                "Core Keeper",
                "Official Core Keeper dedicated server with direct-connect UDP, safe world import, and world backup/restore.",
                "1.0.0",
                1963720,
                "Runtime/SteamCMD/steamapps/common/Core Keeper Dedicated Server",
                "Runtime/SteamCMD/steamapps/common/Core Keeper Dedicated Server/CoreKeeperServer.exe",
                1024L * 1024L * 1024L,
                "Direct connection on the configured UDP game port and its adjacent Steam query port.",
                BuiltInGamePackageFacts.GetCapabilities("core-keeper"),
                new[]
                {
                    new GamePackageSetupField
                    {
                        // Core Keeper's fields are written out in full. Its password field is
                        // limited to 1 to 28 characters, rather than the 0 to 64 that
                        // PasswordField uses. A port span of 2 on the game port means 27015
                        // reserves 27015 and 27016.
                        Id = "world-name",
                        DisplayName = "World name",
                        HelpText = "The Core Keeper world name passed to the dedicated server.",
                        Kind = GamePackageSetupFieldKind.Text,
                        DefaultValue = DefaultGameName.Create(),
                        Minimum = 1,
                        Maximum = 64
                    },
                    new GamePackageSetupField
                    {
                        Id = "max-players",
                        DisplayName = "Maximum players",
                        HelpText = "The maximum number of simultaneous Core Keeper players.",
                        Kind = GamePackageSetupFieldKind.Integer,
                        DefaultValue = "8",
                        Minimum = 1,
                        Maximum = 100
                    },
                    new GamePackageSetupField
                    {
                        Id = "password",
                        DisplayName = "Password",
                        HelpText = "Temporary two-word plus two-digit direct-connect password; change it after setup (1-28 characters).",
                        Kind = GamePackageSetupFieldKind.Text,
                        DefaultValue = string.Empty,
                        Minimum = 1,
                        Maximum = 28,
                        IsPassword = true
                    },
                    new GamePackageSetupField
                    {
                        Id = "game-port",
                        DisplayName = "Direct-connect port",
                        HelpText = "The base UDP game port. The adjacent UDP port is also used.",
                        Kind = GamePackageSetupFieldKind.Integer,
                        DefaultValue = "27015",
                        Minimum = 1,
                        Maximum = 65534,
                        PortSpan = 2
                    },
                    new GamePackageSetupField
                    {
                        Id = "allow-public-firewall",
                        DisplayName = "Allow Public firewall profile",
                        HelpText = "Requests Public-profile rules only after separate explicit UAC confirmation.",
                        Kind = GamePackageSetupFieldKind.Boolean,
                        DefaultValue = "false"
                    }
                }),
            new BuiltInDefinition(
                "windrose",
                "WindRose",
                "Official Windows Windrose dedicated-server tool using generated invite-code and world metadata.",
                "1.0.0",
                4129620,
                "Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server",
                "Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/WindroseServer.exe",
                4L * 1024L * 1024L * 1024L,
                "Invite-code/NAT traversal is used by default, so no fixed local firewall port is declared.",
                BuiltInGamePackageFacts.GetCapabilities("windrose"),
                new[]
                {
                    TextField("server-name", "Server name", "Name stored in ServerDescription.json.", DefaultGameName.Create(), 1, 128),
                    PasswordField("password", "Password", "Temporary two-word plus two-digit game join password stored by WindRose; change it after setup.", string.Empty),
                    IntegerField("max-players", "Maximum players", "Maximum simultaneous players.", "10", 1, 100),
                    BooleanField("use-direct-connection", "Use direct connection", "Otherwise WindRose uses invite/NAT traversal.", "false"),
                    IntegerField("direct-connection-port", "Direct connection port", "Used for both TCP and UDP in direct mode.", "7777", 1, 65535, portSpan: 1),
                    BooleanField("allow-public-firewall", "Allow Public firewall profile", "Requires explicit UAC approval.", "false")
                }),
            new BuiltInDefinition(
                "valheim",
                "Valheim",
                "Official Valheim dedicated server with portable world storage and Steam/Crossplay backends.",
                "1.0.3",
                896660,
                "Runtime/SteamCMD/steamapps/common/Valheim Dedicated Server",
                "Runtime/SteamCMD/steamapps/common/Valheim Dedicated Server/valheim_server.exe",
                2L * 1024L * 1024L * 1024L,
                "Steam backend uses UDP 2456-2457; Crossplay uses a relay and needs no forwarding.",
                BuiltInGamePackageFacts.GetCapabilities("valheim"),
                new[]
                {
                    TextField("server-name", "Server name", "Name shown in the Valheim server list.", DefaultGameName.Create(), 1, 64),
                    TextField("world-name", "World name", "Existing or new Valheim world name.", DefaultGameName.Create(), 1, 64),
                    PasswordField("password", "Password", "Temporary two-word plus two-digit password; change it after setup.", string.Empty),
                    IntegerField("game-port", "Game port", "Steam backend uses this UDP port and the next.", "2456", 1, 65534, portSpan: 2),
                    BooleanField("crossplay", "Crossplay relay", "Uses PlayFab relay and does not need router forwarding.", "false"),
                    BooleanField("allow-public-firewall", "Allow Public firewall profile", "Requires explicit UAC approval.", "false")
                }),
            new BuiltInDefinition(
                "icarus",
                "Icarus",
                "Official Icarus dedicated server with package-owned settings, game and Steam query ports.",
                "1.8.4",
                2089300,
                "Runtime/SteamCMD/steamapps/common/Icarus Dedicated Server",
                "Runtime/SteamCMD/steamapps/common/Icarus Dedicated Server/IcarusServer.exe",
                12L * 1024L * 1024L * 1024L,
                "Direct UDP game port 17777 and Steam A2S query port 27015 by default.",
                BuiltInGamePackageFacts.GetCapabilities("icarus"),
                new[]
                {
                    TextField("server-name", "Server name", "Name shown in the Steam server browser.", DefaultGameName.Create(), 1, 64),
                    PasswordField("password", "Join password", "Temporary two-word plus two-digit Icarus join password; change it after setup.", string.Empty),
                    PasswordField("admin-password", "Admin password", "Temporary two-word plus two-digit Icarus administration password; change it after setup.", string.Empty),
                    IntegerField("max-players", "Maximum players", "Icarus supports 1-8 players.", "8", 1, 8),
                    IntegerField("game-port", "Game port", "Icarus UDP gameplay port.", "17777", 1, 65535, portSpan: 1),
                    IntegerField("query-port", "Query port", "Steam A2S UDP server-list port.", "27015", 1, 65535, portSpan: 1),
                    BooleanField("stay-on-loaded-map", "Empty-server behavior", "Keep the current prospect loaded after the last player leaves. Turn this off to return to the Icarus lobby.", "false"),
                    BooleanField("allow-public-firewall", "Allow Public firewall profile", "Requires explicit UAC approval.", "false")
                })
        };
        // The empty password defaults in these definitions are replaced by CreateSetupFields
        // before any catalog is returned.
        return baseDefinitions;
    }

    /// <summary>
    /// TextField sets the Text kind with the given length limits. PasswordField is also Text, but
    /// fixed at 0 to 64 characters and marked IsPassword so a generated default replaces its value.
    /// </summary>
    private static GamePackageSetupField TextField(string id, string name, string help, string value, int min, int max)
        => new() { Id = id, DisplayName = name, HelpText = help, Kind = GamePackageSetupFieldKind.Text, DefaultValue = value, Minimum = min, Maximum = max };
    private static GamePackageSetupField PasswordField(string id, string name, string help, string value)
        => new() { Id = id, DisplayName = name, HelpText = help, Kind = GamePackageSetupFieldKind.Text, DefaultValue = value, Minimum = 0, Maximum = 64, IsPassword = true };
    /// <summary>
    /// A port span is set only for port fields. It lets the setup port policy reserve that many
    /// consecutive ports from the chosen value.
    /// </summary>
    private static GamePackageSetupField IntegerField(string id, string name, string help, string value, int min, int max, int? portSpan = null)
        => new() { Id = id, DisplayName = name, HelpText = help, Kind = GamePackageSetupFieldKind.Integer, DefaultValue = value, Minimum = min, Maximum = max, PortSpan = portSpan };
    private static GamePackageSetupField BooleanField(string id, string name, string help, string value)
        => new() { Id = id, DisplayName = name, HelpText = help, Kind = GamePackageSetupFieldKind.Boolean, DefaultValue = value };

    /// <summary>
    /// Deleting a file that does not exist does nothing, and I/O or access errors are swallowed so
    /// that rollback cannot hide the error that started it.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Turns an install-queueing failure into fixed text. The FileNotFoundException arm must come
    /// before the IOException arm because it is an IOException subtype. Only an IOException whose
    /// message mentions the portable drive passes its own text through.
    /// </summary>
    private static string BoundInstallFailure(Exception exception)
    {
        var message = exception switch
        {
            FileNotFoundException => "The profile was added, but Peldedex could not prepare its portable SteamCMD runtime. Retry the package installation.",
            InvalidDataException => "The profile was added, but Peldedex rejected the portable SteamCMD bootstrap response as unsafe or invalid. Retry later or review Peldedex's local service log.",
            IOException ex when ex.Message.Contains("portable Peldedex drive", StringComparison.Ordinal) => ex.Message,
            _ => "The profile was added, but SteamCMD installation could not be queued. Review Peldedex's local service log and retry."
        };
        // The message is cut to at most 1024 characters.
        return message.Length <= 1024 ? message : message[..1024];
    }

    /// <summary>
    /// The catalog answer for the signed Gallery: its packages as the active snapshot lists them,
    /// and the repository state of the last check. refreshed marks an answer from a check made
    /// now rather than from the held state.
    /// </summary>
    private static GamePackageCatalogResult CreateV2CatalogResult(GameAdapterGalleryRepositoryV2Result result,
        bool refreshed)
    {
        var gallery = result.Gallery;
        // The Gallery counts as verified when it has a catalog sequence. Without one the source is
        // Unavailable, whatever the refreshed flag says.
        var verified = gallery.CatalogSequence is not null;
        return new GamePackageCatalogResult
        {
            Packages = gallery.GalleryPackages,
            SourceKind = !verified ? GamePackageCatalogSourceKind.Unavailable
                : refreshed && result.RepositoryCheckState != GamePackageRepositoryCheckState.Failed
                    ? GamePackageCatalogSourceKind.Online
                    : GamePackageCatalogSourceKind.VerifiedCache,
            IsVerified = verified,
            Sequence = gallery.CatalogSequence,
            VerifiedAtUtc = gallery.ActivatedAtUtc,
            IsStaleCache = verified && result.RepositoryCheckState == GamePackageRepositoryCheckState.Failed,
            StatusMessage = verified
                ? "The signed game package Gallery is active."
                : "No signed game package Gallery is active yet.",
            RepositoryCheckState = result.RepositoryCheckState,
            AvailableChangeCount = result.AvailableChangeCount,
            AvailablePackageVersions = result.AvailablePackageVersions,
            ExpectedUpdateToken = result.ExpectedUpdateToken,
            RepositoryStatusMessage = result.RepositoryStatusMessage ?? "The signed game package repository has not been checked.",
            PackageRefusals = result.Refusals
        };
    }

    /// <summary>
    /// Adds the ranges already reserved, the server names in use and per-package port suggestions
    /// to a catalog answer. When the reservations cannot be read because of one of the listed
    /// errors, every package is instead blocked from being added. Other exceptions, including
    /// cancellation, propagate.
    /// </summary>
    private async Task<GamePackageCatalogResult> PrepareSetupPortsAsync(
        GamePackageCatalogResult catalog,
        CancellationToken token)
    {
        try
        {
            var profiles = await _profileStore.ListAsync(token).ConfigureAwait(false);
            var reservations = await ReadSetupPortReservationsAsync(profiles, token).ConfigureAwait(false);
            return catalog with
            {
                SetupPortReservations = reservations,
                ServerNamesInUse = profiles.Select(static profile => profile.DisplayName).ToArray(),
                Packages = catalog.Packages.Select(package => package with
                {
                    SetupFields = GameSetupPortPolicy.SuggestDefaults(package.SetupFields, reservations)
                }).ToArray()
            };
        }
        catch (Exception exception) when (exception is InvalidDataException or
            InvalidOperationException or IOException or UnauthorizedAccessException or
            ArgumentException or System.Security.Cryptography.CryptographicException)
        {
            // SetupPortReservations is cleared and every package has CanAdd set to false, so
            // nothing can be added until the profile or package error is resolved and the Gallery
            // is refreshed.
            return catalog with
            {
                SetupPortReservations = null,
                Packages = catalog.Packages.Select(package => package with
                {
                    CanAdd = false,
                    CannotAddReason = "Configured server ports could not be verified. Resolve the existing profile/package error, then refresh the Gallery."
                }).ToArray()
            };
        }
    }

    /// <summary>
    /// Throws if any port range of the candidate overlaps any range reserved by another profile.
    /// The candidate's own id is excluded, so a profile cannot conflict with itself.
    /// </summary>
    private async Task ValidateSetupPortReservationsAsync(
        ServerProfile candidate,
        Peldedex.Core.Packages.CompiledGameAdapterPackageV2? candidatePlan,
        IReadOnlyList<ServerProfile> profiles,
        CancellationToken token)
    {
        var reserved = await ReadSetupPortReservationsAsync(
            profiles.Where(profile => profile.Id != candidate.Id), token).ConfigureAwait(false);
        if (ProfileSetupPortRanges(candidate, candidatePlan).Any(range => reserved.Any(other =>
                GameSetupPortPolicy.Overlaps(range, other))))
            throw new InvalidOperationException(
                "The selected server/query port range overlaps a numeric port configured for another server, " +
                "including TCP/UDP reservations. No server was added. Choose different ports or refresh " +
                "the Gallery for new suggestions.");
    }

    /// <summary>
    /// Collects every profile's port ranges. A profile that cannot be resolved or validated aborts
    /// the whole read with its exception. The result has no duplicates and is sorted by start port,
    /// then end port.
    /// </summary>
    private async Task<IReadOnlyList<GameSetupPortRange>> ReadSetupPortReservationsAsync(
        IEnumerable<ServerProfile> profiles,
        CancellationToken token)
    {
        var ranges = new List<GameSetupPortRange>();
        foreach (var profile in profiles)
        {
            // Cancellation is checked before each profile, so a long list can stop between
            // resolutions.
            token.ThrowIfCancellationRequested();
            if (profile.SchemaVersion == 2)
            {
                // Schema 2 profiles need the runtime resolver, and their ranges come from the
                // resolved profile and its compiled plan.
                var resolver = _runtimeProfileResolver ?? throw new InvalidOperationException("Installed port verification is unavailable.");
                var resolved = await resolver.ResolveAsync(profile, token).ConfigureAwait(false);
                ranges.AddRange(ProfileSetupPortRanges(resolved.Profile,
                    resolved.CompiledPackageV2 ?? throw new InvalidDataException("Installed port plan missing.")));
            }
            else
            {
                // Other profiles are first upgraded through TryUpgradeReleasedProfile where
                // possible, then validated, then read without a plan.
                var trusted = TrustedServerProfile.TryUpgradeReleasedProfile(profile, out var upgraded) ? upgraded : profile;
                TrustedServerProfile.Validate(trusted);
                ranges.AddRange(ProfileSetupPortRanges(trusted, null));
            }
        }
        return ranges.Distinct().OrderBy(range => range.StartPort).ThenBy(range => range.EndPort).ToArray();
    }

    /// <summary>
    /// Without a plan, each configured network port becomes a one-port range, and each firewall
    /// requirement adds the range it resolves against the network. With a plan, each manifest port
    /// declaration adds one range, starting from the declared network port or from the game setting
    /// it names.
    /// </summary>
    internal static IReadOnlyList<GameSetupPortRange> ProfileSetupPortRanges(
        ServerProfile profile,
        Peldedex.Core.Packages.CompiledGameAdapterPackageV2? plan)
    {
        ServerProfileValidator.ValidateAndThrow(profile);
        var ranges = new List<GameSetupPortRange>();
        if (plan is null)
        {
            TrustedServerProfile.Validate(profile);
            ranges.AddRange(profile.Network.Ports.Values.Select(value => new GameSetupPortRange(value, value)));
            ranges.AddRange(profile.Package.FirewallRequirements
                .Select(requirement => requirement.ResolvePortRange(profile.Network))
                .Select(range => new GameSetupPortRange(range.StartPort, range.EndPort)));
        }
        else
        {
            foreach (var declaration in plan.Manifest.Ports)
            {
                int start;
                // A declaration with no network port falls back to its value setting parsed as
                // digits only. When it has neither, or the setting is not a plain integer, the
                // declaration is skipped and reserves nothing.
                if (!profile.Network.Ports.TryGetValue(declaration.Id, out start))
                {
                    if (declaration.ValueSettingId is not { } settingId ||
                        !profile.GameSettings.TryGetValue(settingId, out var rawPort) ||
                        !int.TryParse(rawPort, System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out start))
                        continue;
                }
                // The end is computed as a long so that a start near 65535 plus a large span
                // cannot overflow. For example, start 27015 with span 2 ends at 27016, while start
                // 65535 with span 2 ends at 65536 and is rejected.
                var end = (long)start + declaration.RequiredSpan - 1;
                if (start < declaration.MinimumPort || start > declaration.MaximumPort ||
                    end > ushort.MaxValue || declaration.RequiredSpan < 1)
                    throw new InvalidDataException("A configured numeric port range is invalid.");
                ranges.Add(new GameSetupPortRange(start, (int)end));
            }
        }
        return ranges.Distinct().ToArray();
    }

    /// <summary>
    /// A built-in package's fixed facts. ExecutableRelativePath drives the disk-based install
    /// checks, and SetupFields feeds the catalog after password defaults are filled in.
    /// </summary>
    private sealed record BuiltInDefinition(
        string PackageId,
        string DisplayName,
        string Description,
        string PackageVersion,
        uint SteamAppId,
        string InstallDirectoryRelativePath,
        string ExecutableRelativePath,
        long MinimumInstallBytes,
        string ConnectionSummary,
        GamePackageCapabilities Capabilities,
        IReadOnlyList<GamePackageSetupField> SetupFields);

    /// <summary>
    /// The profile, its installation status and whether an install was queued, carried out of the
    /// publication delegate.
    /// </summary>
    private sealed record AddPublication(
        ServerProfile Profile,
        GamePackageInstallationStatus Installation,
        bool Queued);
}
