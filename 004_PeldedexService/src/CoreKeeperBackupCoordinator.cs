/*
 * Serves backup catalog, create, restore, download and world-export requests for server profiles
 * by routing each request to a per-game save store. The catalog, create, path-lookup and restore
 * dispatchers all use one branch order: a schema-v2 named binding first, then the StarRupture
 * provider, the portable provider and Conan support, and then four named provider kinds; a profile
 * matching none of them gets NotSupportedException. Mutating calls take a single-slot semaphore,
 * run inside the supervisor's stopped-server callback, re-check that no matching game process
 * runs, and apply retention after success. Catalog reads and download preparation skip the
 * semaphore.
 */
using System.IO;
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Migration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Process;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

/// <summary>Coordinates retained world backups with the offline-only shared-world migration gate.</summary>
internal sealed class CoreKeeperBackupCoordinator : IAsyncDisposable {
    /// <summary>
    /// Single-slot gate shared by CreateAsync, RestoreAsync and ExportWorldsAsync, so only one of
    /// them changes or exports save data at a time, across all profiles. GetCatalogAsync and
    /// PrepareDownloadAsync do not take it.
    /// </summary>
    private readonly SemaphoreSlim _operations = new(1, 1);
    private readonly PeldedexPaths _paths;
    private readonly ServerProfileStore _profileStore;
    private readonly CoreKeeperSupervisor _supervisor;
    private readonly CoreKeeperWorldBackupStore _backupStore;
    /// <summary>
    /// Used only by the CoreKeeper restore path, to read the backup manifest and extract the
    /// archive into staging.
    /// </summary>
    private readonly CoreKeeperWorldArchive _archive = new();
    private readonly CoreKeeperWorldMigration _migration;
    private readonly ICoreKeeperProcessQuery _processQuery;
    private readonly ILogger<CoreKeeperBackupCoordinator> _logger;
    /// <summary>
    /// The optional stores and process queries below stay null when the host does not supply them.
    /// A branch that needs one throws InvalidOperationException through its Require or EnsureNo
    /// helper, and only when that branch is reached.
    /// </summary>
    private readonly WindRoseSaveBackupStore? _windRoseBackupStore;
    private readonly IWindRoseProcessQuery? _windRoseProcessQuery;
    private readonly ValheimSaveBackupStore? _valheimBackupStore;
    private readonly IValheimProcessQuery? _valheimProcessQuery;
    private readonly IcarusSaveBackupStore? _icarusBackupStore;
    private readonly IIcarusProcessQuery? _icarusProcessQuery;
    private readonly WindRoseWorldDocumentCoordinator? _windRoseWorldCoordinator;
    private readonly GameAdapterRuntimeProfileResolver? _runtimeProfileResolver;
    private readonly GamePackageInstallationStatusStore _installationStore;
    private readonly IUntrackedGameProcessQuery? _portableSaveProcessQuery;
    /// <summary>
    /// Built in the constructor from the same paths, resolver and untracked-process query. Each
    /// dispatcher probes these two providers before the Conan and named-kind branches.
    /// </summary>
    private readonly StarRuptureSaveProvider _starRupture;
    private readonly PortableSaveProvider _portable;
    /// <summary>
    /// When present, this is checked before every create and restore and is handed to the
    /// StarRupture and portable Mutate calls. When null, those checks are skipped.
    /// </summary>
    private readonly SavePublicationRecoveryState? _saveRecoveryState;

    public CoreKeeperBackupCoordinator(
        PeldedexPaths paths,
        ServerProfileStore profileStore,
        CoreKeeperSupervisor supervisor,
        CoreKeeperWorldBackupStore backupStore,
        CoreKeeperWorldMigration migration,
        ICoreKeeperProcessQuery processQuery,
        ILogger<CoreKeeperBackupCoordinator> logger,
        WindRoseSaveBackupStore? windRoseBackupStore = null,
        IWindRoseProcessQuery? windRoseProcessQuery = null,
        ValheimSaveBackupStore? valheimBackupStore = null,
        IValheimProcessQuery? valheimProcessQuery = null,
        IcarusSaveBackupStore? icarusBackupStore = null,
        IIcarusProcessQuery? icarusProcessQuery = null,
        WindRoseWorldDocumentCoordinator? windRoseWorldCoordinator = null,
        GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null,
        IUntrackedGameProcessQuery? portableSaveProcessQuery = null,
        SavePublicationRecoveryState? saveRecoveryState = null) {
        _paths = paths;
        _profileStore = profileStore;
        _supervisor = supervisor;
        _backupStore = backupStore;
        _migration = migration;
        _processQuery = processQuery;
        _logger = logger;
        _windRoseBackupStore = windRoseBackupStore;
        _windRoseProcessQuery = windRoseProcessQuery;
        _valheimBackupStore = valheimBackupStore;
        _valheimProcessQuery = valheimProcessQuery;
        _icarusBackupStore = icarusBackupStore;
        _icarusProcessQuery = icarusProcessQuery;
        _windRoseWorldCoordinator = windRoseWorldCoordinator;
        _runtimeProfileResolver = runtimeProfileResolver;
        _portableSaveProcessQuery = portableSaveProcessQuery;
        _saveRecoveryState = saveRecoveryState;
        // Built here rather than injected, over the same paths. EnsurePackageNotInstallingAsync
        // reads it.
        _installationStore = new GamePackageInstallationStatusStore(_paths);
        _starRupture = new StarRuptureSaveProvider(_paths, _runtimeProfileResolver, _portableSaveProcessQuery);
        _portable = new PortableSaveProvider(_paths, _runtimeProfileResolver, _portableSaveProcessQuery);
    }

    /// <summary>
    /// Returns the backup list for a profile from whichever store the dispatch picks. A named
    /// binding that resolves must allow backups, and its resolved profile replaces the loaded one
    /// before the StarRupture and portable probes run. StarRupture and portable catalogs are copied
    /// with their presentation attached. Keep this branch order the same as in
    /// ResolveBackupPathAsync and CreateSupportedAsync: PrepareDownloadAsync finds a path through
    /// one dispatcher and then looks the backup up in this catalog.
    /// </summary>
    public async Task<ServerBackupCatalogResult> GetCatalogAsync(Guid profileId, CancellationToken cancellationToken) {
        ServerProfile profile = await LoadTrustedProfileAsync(profileId, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        NamedSaveProviderBinding? named = await NamedSaveProviderBinding.ResolveAsync(
                _paths, _runtimeProfileResolver, profile, _portableSaveProcessQuery, cancellationToken)
            .ConfigureAwait(false);
        named?.RequireBackup();
        // Later probes in this method see the binding's resolved profile, not the one loaded from
        // the store.
        profile = named?.ResolvedProfile.Profile ?? profile;

        StarRuptureSaveOperation? starRupture = await _starRupture
            .ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
        if (starRupture is not null) {
            starRupture.RequireBackup();
            return starRupture.Store.GetCatalog(profile.Id) with { SavePresentation = starRupture.Presentation };
        }
        PortableSaveOperation? portable = await _portable.ResolveAsync(profile, cancellationToken)
            .ConfigureAwait(false);
        if (portable is not null) {
            portable.RequireBackup();
            return portable.Store.GetCatalog(profile.Id) with { SavePresentation = portable.Presentation };
        }
        // Conan gets a fresh ConanSaveBackupStore built from the paths on each call instead of a
        // held field.
        if (ConanSaveSupport.Applies(profile)) {
            return new ConanSaveBackupStore(_paths).GetCatalog(profileId);
        }
        // Each Selects call tests the profile and the optional binding against one provider kind.
        // The first kind that matches wins, and a profile matching none falls through to the
        // NotSupportedException below.
        if (NamedSaveProviderBinding.Selects(
            profile,
            named,
            GameAdapterSaveProviderKind.CoreKeeperWorldTransaction)) {
            return _backupStore.GetCatalog(profileId);
        }
        if (NamedSaveProviderBinding.Selects(
            profile,
            named,
            GameAdapterSaveProviderKind.WindRoseSaveProfiles)) {
            return RequireWindRoseStore().GetCatalog(profileId);
        }
        if (NamedSaveProviderBinding.Selects(
            profile,
            named,
            GameAdapterSaveProviderKind.ValheimWorldsLocal)) {
            return RequireValheimStore().GetCatalog(profileId);
        }
        if (NamedSaveProviderBinding.Selects(
            profile,
            named,
            GameAdapterSaveProviderKind.IcarusProspects)) {
            return RequireIcarusStore().GetCatalog(profileId);
        }
        throw UnsupportedBackupProvider(profile);
    }

    /// <summary>
    /// Takes the operations gate, then lets the supervisor run the create while the profile's
    /// server is stopped. WaitAsync sits outside the try, so a cancelled wait throws without
    /// releasing a slot it never took. Retention runs inside the same callback and receives the new
    /// backup id as the newest, so it cannot overlap another create, restore or export.
    /// </summary>
    public async Task<CreateServerBackupResult> CreateAsync(Guid profileId, CancellationToken cancellationToken) {
        await _operations.WaitAsync(cancellationToken);
        try {
            return await _supervisor.ExecuteWhileStoppedAsync(
                profileId,
                async (profile, token) => {
                    CreateServerBackupResult result = await CreateSupportedAsync(profile, token).ConfigureAwait(false);
                    await PruneAfterSuccessAsync(profile.Id, result.Backup.BackupId).ConfigureAwait(false);
                    return result;
                },
                cancellationToken);
        } finally {
            _operations.Release();
        }
    }

    /// <summary>
    /// Uses the same gate and stopped-server pattern as CreateAsync. The payload's SelectedWorldId
    /// is used only by the WindRose branch; every other branch rejects a non-null value. Retention
    /// receives the safety backup id, which is null when the branch made no pre-restore safety
    /// copy.
    /// </summary>
    public async Task<RestoreServerBackupResult> RestoreAsync(
        RestoreServerBackupPayload payload,
        CancellationToken cancellationToken) {
        await _operations.WaitAsync(cancellationToken);
        try {
            return await _supervisor.ExecuteWhileStoppedAsync(
                payload.ProfileId,
                async (profile, token) => {
                    RestoreServerBackupResult result = await RestoreSupportedAsync(
                        profile,
                        payload.BackupId,
                        payload.SelectedWorldId,
                        token).ConfigureAwait(false);
                    await PruneAfterSuccessAsync(profile.Id, result.SafetyBackupId).ConfigureAwait(false);
                    return result;
                },
                cancellationToken);
        } finally {
            _operations.Release();
        }
    }

    /// <summary>
    /// Builds a download descriptor for an existing backup without taking the operations gate. The
    /// archive path is resolved first. The backup must then appear exactly once in the current
    /// catalog: a missing id throws FileNotFoundException, and a duplicated id makes
    /// SingleOrDefault throw InvalidOperationException.
    /// </summary>
    public async Task<PrepareBackupDownloadResult> PrepareDownloadAsync(
        PrepareBackupDownloadPayload payload,
        CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(payload);
        ServerProfile profile = await LoadTrustedProfileAsync(payload.ProfileId, cancellationToken);
        string backupPath = await ResolveBackupPathAsync(profile, payload.BackupId, cancellationToken).ConfigureAwait(false);
        ServerBackupCatalogResult catalog = await GetCatalogAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        ServerBackupItem backup = catalog.Backups.SingleOrDefault(candidate =>
                string.Equals(candidate.BackupId, payload.BackupId, StringComparison.Ordinal))
            ?? throw new FileNotFoundException("The selected backup was not found in Peldedex's trusted catalog.");
        // GetRelativePath yields a path starting with .. when the archive lies outside the root.
        // When no relative path exists, as with another drive, it returns the target path.
        // Backslashes are turned into forward slashes first so the ../ test matches. Example with
        // root C:\P: C:\P\Data\a.zip gives Data/a.zip and passes; C:\Other\a.zip gives
        // ../Other/a.zip and is rejected; D:\a.zip gives D:/a.zip, which is fully qualified and
        // also rejected.
        string relativePath = Path.GetRelativePath(_paths.RootDirectory, backupPath).Replace('\\', '/');
        if (relativePath.StartsWith("../", StringComparison.Ordinal) || Path.IsPathFullyQualified(relativePath))
            throw new InvalidDataException("The selected backup escaped Peldedex's portable root.");
        // The with expression replaces only FileName, so the path, content type and other fields
        // set by the supervisor are kept.
        FileDownloadDescriptor descriptor = await CoreKeeperSupervisor.DescribeDownloadAsync(
                backupPath,
                relativePath,
                "application/zip",
                cancellationToken) with {
            FileName = await CreateDownloadNameAsync(profile, backup, catalog, cancellationToken)
                .ConfigureAwait(false)
        };
        return new PrepareBackupDownloadResult(descriptor);
    }

    /// <summary>
    /// Creates a fresh backup and returns it as a download within one gated, stopped-server
    /// callback. The new archive therefore passes through the same root-containment test, naming
    /// and retention as any download, with no other mutation in between.
    /// </summary>
    public async Task<ExportWorldsResult> ExportWorldsAsync(ExportWorldsPayload payload, CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(payload);
        await _operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            return await _supervisor.ExecuteWhileStoppedAsync(
                payload.ProfileId,
                async (profile, token) => {
                    // Validation and export happen in one world-mutation gate.
                    CreateServerBackupResult created = await CreateSupportedAsync(profile, token).ConfigureAwait(false);
                    string backupPath = await ResolveBackupPathAsync(profile, created.Backup.BackupId, token).ConfigureAwait(false);
                    // Same containment test as in PrepareDownloadAsync, applied to the archive
                    // that was just created.
                    string relativePath = Path.GetRelativePath(_paths.RootDirectory, backupPath).Replace('\\', '/');
                    if (relativePath.StartsWith("../", StringComparison.Ordinal) || Path.IsPathFullyQualified(relativePath))
                        throw new InvalidDataException("The reviewed world export escaped Peldedex's portable root.");
                    FileDownloadDescriptor descriptor = await CoreKeeperSupervisor.DescribeDownloadAsync(
                            backupPath,
                            relativePath,
                            "application/zip",
                            token)
                        .ConfigureAwait(false);
                    // Read after the create, so the new backup is already among catalog.Backups
                    // when the download name is chosen.
                    ServerBackupCatalogResult catalog = await GetCatalogAsync(profile.Id, token).ConfigureAwait(false);
                    descriptor = descriptor with {
                        FileName = await CreateDownloadNameAsync(profile, created.Backup, catalog, token).ConfigureAwait(false)
                    };
                    // Retention runs last and receives the exported backup's id as the newest.
                    await PruneAfterSuccessAsync(profile.Id, created.Backup.BackupId).ConfigureAwait(false);
                    return new ExportWorldsResult(descriptor, created.Backup);
                },
                cancellationToken).ConfigureAwait(false);
        } finally {
            _operations.Release();
        }
    }

    /// <summary>
    /// Picks the naming source for a download. StarRupture wins outright. Otherwise a named
    /// binding, which must allow backups, takes priority over the portable provider, even though
    /// the portable probe runs first. With neither, the name is built from the profile's own
    /// package id. Unlike the other dispatchers, this one probes StarRupture before resolving the
    /// binding and works with the unresolved profile.
    /// </summary>
    private async Task<string> CreateDownloadNameAsync(
        ServerProfile profile,
        ServerBackupItem backup,
        ServerBackupCatalogResult catalog,
        CancellationToken token) {
        StarRuptureSaveOperation? starRupture = await _starRupture
            .ResolveAsync(profile, token).ConfigureAwait(false);
        if (starRupture is not null) {
            return ServerBackupDownloadName.CreateForVerifiedAdapter(
                starRupture.Package, backup, catalog.Backups);
        }
        PortableSaveOperation? portable = await _portable.ResolveAsync(profile, token).ConfigureAwait(false);
        NamedSaveProviderBinding? named = await NamedSaveProviderBinding.ResolveAsync(
                _paths, _runtimeProfileResolver, profile, _portableSaveProcessQuery, token)
            .ConfigureAwait(false);
        if (named is not null) {
            named.RequireBackup();
            return ServerBackupDownloadName.CreateForVerifiedAdapter(named.Package, backup, catalog.Backups);
        }
        return portable is null
            ? ServerBackupDownloadName.Create(profile.Package.PackageId, backup, catalog.Backups)
            : ServerBackupDownloadName.CreateForVerifiedAdapter(portable.Package, backup, catalog.Backups);
    }

    /// <summary>
    /// Applies retention after a successful create, restore or export, passing the newest backup id
    /// through to BackupCatalogRetention.Prune. The three public callers here call it while holding
    /// the gate, and it does not take the gate itself. The catalog is re-read with
    /// CancellationToken.None, so the caller's cancellation does not stop cleanup midway.
    /// </summary>
    internal async Task PruneAfterSuccessAsync(Guid profileId, string? newestBackupId) {
        try {
            ServerBackupCatalogResult catalog = await GetCatalogAsync(profileId, CancellationToken.None)
                .ConfigureAwait(false);
            int removed = BackupCatalogRetention.Prune(_paths, catalog, newestBackupId);
            // A count of zero means nothing was removed, and nothing is logged.
            if (removed != 0)
                LoggerExtensions.LogInformation((ILogger)this._logger, "Backup retention removed {Count} older archives for profile {ProfileId}; kept ten newest backups", new object[2] { removed, profileId });
        } catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException or InvalidOperationException) {
            // A valid successful save/export must stay successful even if cleanup is temporarily blocked.
            LoggerExtensions.LogWarning((ILogger)this._logger, (Exception?)ex, "Backup retention could not finish for profile {ProfileId}; existing backups were retained where possible", new object[1] { profileId });
        }
    }

    /// <summary>
    /// Disposes only the gate. A later create, restore or export then fails when WaitAsync meets
    /// the disposed semaphore.
    /// </summary>
    public ValueTask DisposeAsync() {
        _operations.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Runs inside the supervisor callback with the operations gate held. The checks run in this
    /// order: profile validation, no package installation in progress, recovery state available,
    /// and the named binding allowing backups. The StarRupture, portable and Conan branches check
    /// their own stopped state right before creating. The named-kind branches call helpers that
    /// check the matching process query and the binding's stopped state.
    /// </summary>
    private async Task<CreateServerBackupResult> CreateSupportedAsync(
        ServerProfile profile,
        CancellationToken cancellationToken) {
        await ValidateSupportedProfileAsync(profile, cancellationToken).ConfigureAwait(false);
        await EnsurePackageNotInstallingAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        _saveRecoveryState?.EnsureAvailable(profile.Id);
        NamedSaveProviderBinding? named = await NamedSaveProviderBinding.ResolveAsync(
                _paths, _runtimeProfileResolver, profile, _portableSaveProcessQuery, cancellationToken)
            .ConfigureAwait(false);
        // RequireBackup runs before any provider probe or store call, so a binding without backup
        // support stops the create here.
        named?.RequireBackup();
        profile = named?.ResolvedProfile.Profile ?? profile;
        StarRuptureSaveOperation? starRupture = await _starRupture
            .ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
        if (starRupture is not null) {
            starRupture.RequireBackup();
            // The service supervisor has already stopped the managed view. Re-check the process state
            // while keeping Peldedex's single-world mutation gate.
            starRupture.EnsureStopped();
            return starRupture.Store.Create(
                profile.Id, ServerBackupKind.Manual, cancellationToken);
        }
        PortableSaveOperation? portable = await _portable.ResolveAsync(profile, cancellationToken)
            .ConfigureAwait(false);
        if (portable is not null) {
            portable.RequireBackup();
            portable.EnsureStopped();
            return portable.Store.Create(
                profile.Id, ServerBackupKind.Manual, cancellationToken);
        }
        if (ConanSaveSupport.Applies(profile)) {
            // The Conan save root is resolved before the stop check, which leaves that check
            // immediately before the create.
            string destinationRoot = await ConanSaveSupport.ResolveAsync(
                    _paths, _runtimeProfileResolver, profile, cancellationToken)
                .ConfigureAwait(false);
            ConanSaveSupport.EnsureStopped();
            return new ConanSaveBackupStore(_paths).Create(
                profile.Id, destinationRoot, ServerBackupKind.Manual, cancellationToken);
        }
        if (NamedSaveProviderBinding.Selects(
            profile,
            named,
            GameAdapterSaveProviderKind.CoreKeeperWorldTransaction)) {
            return await CreateCoreAsync(profile, cancellationToken, named).ConfigureAwait(false);
        }
        if (NamedSaveProviderBinding.Selects(
            profile,
            named,
            GameAdapterSaveProviderKind.WindRoseSaveProfiles)) {
            return await CreateWindRoseAsync(profile, cancellationToken, named).ConfigureAwait(false);
        }
        if (NamedSaveProviderBinding.Selects(
            profile,
            named,
            GameAdapterSaveProviderKind.ValheimWorldsLocal)) {
            return await CreateValheimAsync(profile, cancellationToken, named).ConfigureAwait(false);
        }
        if (NamedSaveProviderBinding.Selects(
            profile,
            named,
            GameAdapterSaveProviderKind.IcarusProspects)) {
            return await CreateIcarusAsync(profile, cancellationToken, named).ConfigureAwait(false);
        }
        throw UnsupportedBackupProvider(profile);
    }

    /// <summary>
    /// Maps a backup id to its archive path using the same branch order as GetCatalogAsync, so the
    /// branch that listed a backup is the one that locates it. Each store's ResolveBackupPath
    /// receives the profile id and the backup id exactly as given.
    /// </summary>
    private async Task<string> ResolveBackupPathAsync(
        ServerProfile profile,
        string backupId,
        CancellationToken cancellationToken) {
        NamedSaveProviderBinding? named = await NamedSaveProviderBinding.ResolveAsync(
                _paths, _runtimeProfileResolver, profile, _portableSaveProcessQuery, cancellationToken)
            .ConfigureAwait(false);
        named?.RequireBackup();
        profile = named?.ResolvedProfile.Profile ?? profile;
        StarRuptureSaveOperation? starRupture = await _starRupture
            .ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
        if (starRupture is not null) {
            starRupture.RequireBackup();
            return starRupture.Store.ResolveBackupPath(profile.Id, backupId);
        }
        PortableSaveOperation? portable = await _portable.ResolveAsync(profile, cancellationToken)
            .ConfigureAwait(false);
        if (portable is not null) {
            portable.RequireBackup();
            return portable.Store.ResolveBackupPath(profile.Id, backupId);
        }
        if (ConanSaveSupport.Applies(profile)) {
            return new ConanSaveBackupStore(_paths).ResolveBackupPath(profile.Id, backupId);
        }
        if (NamedSaveProviderBinding.Selects(
            profile,
            named,
            GameAdapterSaveProviderKind.CoreKeeperWorldTransaction)) {
            return _backupStore.ResolveBackupPath(profile.Id, backupId);
        }
        if (NamedSaveProviderBinding.Selects(
            profile,
            named,
            GameAdapterSaveProviderKind.WindRoseSaveProfiles)) {
            return RequireWindRoseStore().ResolveBackupPath(profile.Id, backupId);
        }
        if (NamedSaveProviderBinding.Selects(
            profile,
            named,
            GameAdapterSaveProviderKind.ValheimWorldsLocal)) {
            return RequireValheimStore().ResolveBackupPath(profile.Id, backupId);
        }
        if (NamedSaveProviderBinding.Selects(
            profile,
            named,
            GameAdapterSaveProviderKind.IcarusProspects)) {
            return RequireIcarusStore().ResolveBackupPath(profile.Id, backupId);
        }
        throw UnsupportedBackupProvider(profile);
    }

    /// <summary>
    /// Repeats CreateSupportedAsync's checks and branch order, then restores. Every branch except
    /// WindRose calls RejectUnexpectedWorldSelection before its store is touched. StarRupture,
    /// portable and Conan pass their EnsureStopped to the store as a callback, for re-checking the
    /// stopped state during the restore. StarRupture and portable also run the restore through
    /// Mutate together with the recovery state.
    /// </summary>
    private async Task<RestoreServerBackupResult> RestoreSupportedAsync(
        ServerProfile profile,
        string backupId,
        string? selectedWorldId,
        CancellationToken cancellationToken) {
        await ValidateSupportedProfileAsync(profile, cancellationToken).ConfigureAwait(false);
        await EnsurePackageNotInstallingAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        _saveRecoveryState?.EnsureAvailable(profile.Id);
        NamedSaveProviderBinding? named = await NamedSaveProviderBinding.ResolveAsync(
                _paths, _runtimeProfileResolver, profile, _portableSaveProcessQuery, cancellationToken)
            .ConfigureAwait(false);
        named?.RequireBackup();
        profile = named?.ResolvedProfile.Profile ?? profile;
        StarRuptureSaveOperation? starRupture = await _starRupture
            .ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
        if (starRupture is not null) {
            RejectUnexpectedWorldSelection(selectedWorldId);
            starRupture.RequireBackup();
            starRupture.EnsureStopped();
            return starRupture.Mutate(profile.Id, _saveRecoveryState, () => starRupture.Store
                .Restore(profile.Id, backupId, starRupture.EnsureStopped, cancellationToken));
        }
        PortableSaveOperation? portable = await _portable.ResolveAsync(profile, cancellationToken)
            .ConfigureAwait(false);
        if (portable is not null) {
            RejectUnexpectedWorldSelection(selectedWorldId);
            portable.RequireBackup();
            portable.EnsureStopped();
            return portable.Mutate(profile.Id, _saveRecoveryState, () => portable.Store
                .Restore(profile.Id, backupId, portable.EnsureStopped, cancellationToken));
        }
        if (ConanSaveSupport.Applies(profile)) {
            RejectUnexpectedWorldSelection(selectedWorldId);
            string destinationRoot = await ConanSaveSupport.ResolveAsync(
                    _paths, _runtimeProfileResolver, profile, cancellationToken)
                .ConfigureAwait(false);
            ConanSaveSupport.EnsureStopped();
            return new ConanSaveBackupStore(_paths).Restore(
                profile.Id,
                backupId,
                destinationRoot,
                ConanSaveSupport.EnsureStopped,
                cancellationToken);
        }
        if (NamedSaveProviderBinding.Selects(
            profile,
            named,
            GameAdapterSaveProviderKind.CoreKeeperWorldTransaction)) {
            RejectUnexpectedWorldSelection(selectedWorldId);
            return await RestoreCoreAsync(profile, backupId, cancellationToken, named).ConfigureAwait(false);
        }
        if (NamedSaveProviderBinding.Selects(
            profile,
            named,
            GameAdapterSaveProviderKind.WindRoseSaveProfiles)) {
            return await RestoreWindRoseAsync(
                profile,
                backupId,
                selectedWorldId,
                cancellationToken,
                named).ConfigureAwait(false);
        }
        if (NamedSaveProviderBinding.Selects(
            profile,
            named,
            GameAdapterSaveProviderKind.ValheimWorldsLocal)) {
            RejectUnexpectedWorldSelection(selectedWorldId);
            return await RestoreValheimAsync(profile, backupId, cancellationToken, named)
                .ConfigureAwait(false);
        }
        if (NamedSaveProviderBinding.Selects(
            profile,
            named,
            GameAdapterSaveProviderKind.IcarusProspects)) {
            RejectUnexpectedWorldSelection(selectedWorldId);
            return await RestoreIcarusAsync(profile, backupId, cancellationToken, named)
                .ConfigureAwait(false);
        }
        throw UnsupportedBackupProvider(profile);
    }

    /// <summary>
    /// Blocks save changes while the profile's package is being installed. A missing status record
    /// (null), or any state other than Installing, lets the operation go ahead.
    /// </summary>
    private async Task EnsurePackageNotInstallingAsync(Guid profileId, CancellationToken cancellationToken) {
        GamePackageInstallationStatus? installation = await _installationStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
        if (installation?.State == GamePackageInstallationState.Installing) {
            throw new InvalidOperationException("Wait for the SteamCMD package installation to finish before changing managed save data.");
        }
    }

    /// <summary>
    /// Does synchronous work and wraps the result in a completed task. The CoreKeeper process query
    /// and, when present, the binding's own stop check must both pass. The save directory comes
    /// from the binding's Destination when bound; otherwise it comes from the -datapath launch
    /// argument of a schema-1 profile.
    /// </summary>
    private Task<CreateServerBackupResult> CreateCoreAsync(
        ServerProfile profile,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null) {
        EnsureNoCoreKeeperProcessRunning();
        named?.EnsureStopped();
        string dataDirectory = named?.Destination ?? ResolveDataPath(profile);
        CreateServerBackupResult result = _backupStore.Create(
            profile.Id,
            dataDirectory,
            ServerBackupKind.Manual,
            cancellationToken);
        LoggerExtensions.LogInformation(
            (ILogger)this._logger,
            "Created a manual Core Keeper world backup for profile {ProfileId} containing {FileCount} files and {ByteCount} expanded bytes",
            profile.Id,
            result.Backup.FileCount,
            result.Backup.ExpandedBytes);
        return Task.FromResult(result);
    }

    /// <summary>
    /// Restores through a staging directory instead of extracting over the live data. The steps run
    /// in this order: stop checks, archive path and manifest, extraction to a fresh staging folder,
    /// a migration Preview against the data directory, a PreRestoreSafety backup when an active
    /// world exists, the stop checks again, then Migrate. The returned file and byte counts come
    /// from the manifest; the migration's FilesCopied only goes to the log.
    /// </summary>
    private async Task<RestoreServerBackupResult> RestoreCoreAsync(
        ServerProfile profile,
        string backupId,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null) {
        EnsureNoCoreKeeperProcessRunning();
        named?.EnsureStopped();
        string backupPath = _backupStore.ResolveBackupPath(profile.Id, backupId);
        // Inspect runs before staging is chosen or anything is copied, so a throw here leaves both
        // staging and the data directory untouched.
        CoreKeeperWorldArchiveManifest backupManifest = _archive.Inspect(backupPath);
        string dataDirectory = named?.Destination ?? ResolveDataPath(profile);
        string staging = GetRestoreStagingDirectory(profile.Id);

        try {
            await _archive.ExtractAsync(backupPath, staging, cancellationToken);
            // Preview runs before the safety backup and Migrate, so if it throws, no safety backup
            // is made and the data directory is not migrated.
            _migration.Preview(staging, dataDirectory);
            string? safetyBackupId = null;

            // When the data directory has no active world, this is skipped; safetyBackupId stays
            // null, and the result reports no safety backup.
            if (_backupStore.HasActiveWorld(dataDirectory))
                safetyBackupId = _backupStore.Create(profile.Id, dataDirectory, ServerBackupKind.PreRestoreSafety, cancellationToken).Backup.BackupId;

            // A profile could start while the safety backup above was being created. The final stop
            // guard prevents a restore from racing that newly started server's world lock.
            EnsureNoCoreKeeperProcessRunning();
            named?.EnsureStopped();
            CoreKeeperMigrationResult result = _migration.Migrate(staging, dataDirectory, cancellationToken);
            LoggerExtensions.LogInformation(
                (ILogger)this._logger,
                "Restored Core Keeper world backup {BackupId} for profile {ProfileId}; files: {FileCount}; safety backup created: {SafetyBackupCreated}",
                backupId,
                profile.Id,
                result.FilesCopied,
                safetyBackupId != null);

            return new RestoreServerBackupResult(
                backupId: backupId,
                safetyBackupId: safetyBackupId,
                filesRestored: backupManifest.FileCount,
                bytesRestored: backupManifest.TotalBytes,
                selectedWorldName: null);
        } finally {
            // Runs whether the restore succeeds or throws, removing only this attempt's staging
            // folder.
            TryDeleteStaging(staging);
        }
    }

    /// <summary>
    /// Makes a manual backup of the WindRose SaveProfiles directory. The legacy profile validation
    /// runs only when there is no binding. When a binding exists, its Destination replaces the
    /// fixed root-relative path.
    /// </summary>
    private Task<CreateServerBackupResult> CreateWindRoseAsync(
        ServerProfile profile,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null) {
        // A schema-v2 named binding has already fail-closed against its signed package and
        // process-creation descriptor above. The V1 exact adapter proof stays unchanged.
        if (named is null) TrustedWindRoseProfile.Validate(profile);
        EnsureNoWindRoseProcessRunning();
        named?.EnsureStopped();
        CreateServerBackupResult result = RequireWindRoseStore().Create(
            profile.Id,
            named?.Destination ?? ResolveWindRoseSaveProfilesPath(),
            ServerBackupKind.Manual,
            cancellationToken);
        LoggerExtensions.LogInformation(
            (ILogger)this._logger,
            "Created a manual WindRose SaveProfiles backup for profile {ProfileId} containing {FileCount} files and {ByteCount} expanded bytes",
            profile.Id,
            result.Backup.FileCount,
            result.Backup.ExpandedBytes);
        return Task.FromResult(result);
    }

    /// <summary>
    /// The only restore that accepts a selected world id. The world coordinator is the injected one
    /// or a new one over the paths, rebound to the signed profile when a binding exists. Its server
    /// document is validated before the store is touched. The store receives a stop re-check
    /// callback and a selection callback, which blocks on SelectAsync with CancellationToken.None
    /// and keeps the chosen snapshot in selectedWorld.
    /// </summary>
    private async Task<RestoreServerBackupResult> RestoreWindRoseAsync(
        ServerProfile profile,
        string backupId,
        string? selectedWorldId,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null) {
        if (named is null) TrustedWindRoseProfile.Validate(profile);
        EnsureNoWindRoseProcessRunning();
        named?.EnsureStopped();
        WindRoseWorldDocumentCoordinator worldCoordinator = _windRoseWorldCoordinator ?? new(_paths);
        if (named is not null)
            worldCoordinator = worldCoordinator.BindToSignedProfile(named.ResolvedProfile);
        await worldCoordinator.ValidateServerDocumentAsync(cancellationToken).ConfigureAwait(false);
        WindRoseWorldSnapshot? selectedWorld = null;
        WindRoseSaveRestoreResult result = RequireWindRoseStore().Restore(
            profile.Id,
            backupId,
            named?.Destination ?? ResolveWindRoseSaveProfilesPath(),
            () => { EnsureNoWindRoseProcessRunning(); named?.EnsureStopped(); },
            selectedWorldId,
            worldId => selectedWorld = worldCoordinator
                .SelectAsync(worldId, CancellationToken.None)
                .GetAwaiter()
                .GetResult(),
            cancellationToken);
        // After the store returns, the captured snapshot must exist, and its WorldIslandId must
        // equal the store's SelectedWorldId ignoring case; otherwise IOException is thrown.
        // Example: the store reports abc1 and the snapshot holds ABC1, which passes. A snapshot
        // left null fails.
        if (selectedWorld is null
            || !selectedWorld.WorldIslandId.Equals(result.SelectedWorldId, StringComparison.OrdinalIgnoreCase)) {
            throw new IOException("WindRose's authoritative selected world was not available after the restore publication.");
        }
        LoggerExtensions.LogInformation(
            (ILogger)this._logger,
            "Restored WindRose SaveProfiles backup {BackupId} for profile {ProfileId}; files: {FileCount}; safety backup created: {SafetyBackupCreated}",
            backupId,
            profile.Id,
            result.FilesRestored,
            result.SafetyBackupId is not null);

        // The world name comes from the captured snapshot; the counts and ids come from the store
        // result.
        return new RestoreServerBackupResult(
            result.BackupId,
            result.SafetyBackupId,
            result.FilesRestored,
            result.BytesRestored,
            selectedWorld.WorldName);
    }

    /// <summary>
    /// Guards every restore branch except WindRose. Any non-null world id is refused.
    /// </summary>
    private static void RejectUnexpectedWorldSelection(string? selectedWorldId) {
        if (selectedWorldId is not null) {
            throw new InvalidOperationException("An explicit world choice is supported only for a legacy multi-world WindRose backup.");
        }
    }

    /// <summary>
    /// Same shape as CreateWindRoseAsync, for the Valheim store: legacy validation only when there
    /// is no binding, then the Valheim process check and the binding's stop check, then a Manual
    /// backup of either the binding's Destination or the worlds_local folder under -savedir.
    /// </summary>
    private Task<CreateServerBackupResult> CreateValheimAsync(
        ServerProfile profile,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null) {
        // A schema-v2 named binding is already verified against its signed package and
        // process-creation descriptor; the V1 exact adapter proof remains the fallback.
        if (named is null) ReviewedGameProfileValidator.ValidateValheim(profile);
        EnsureNoValheimProcessRunning();
        named?.EnsureStopped();
        CreateServerBackupResult result = RequireValheimStore().Create(
            profile.Id,
            named?.Destination ?? ResolveValheimWorldsPath(profile),
            ServerBackupKind.Manual,
            cancellationToken);
        LoggerExtensions.LogInformation(
            (ILogger)this._logger,
            "Created a manual Valheim worlds_local backup for profile {ProfileId} containing {FileCount} files and {ByteCount} bytes",
            profile.Id,
            result.Backup.FileCount,
            result.Backup.ExpandedBytes);
        return Task.FromResult(result);
    }

    /// <summary>
    /// Gives the store a callback that repeats both stop checks, so the store can verify the
    /// stopped state again during the restore. The store's result, including any safety backup id,
    /// is returned unchanged.
    /// </summary>
    private Task<RestoreServerBackupResult> RestoreValheimAsync(
        ServerProfile profile,
        string backupId,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null) {
        if (named is null) ReviewedGameProfileValidator.ValidateValheim(profile);
        EnsureNoValheimProcessRunning();
        named?.EnsureStopped();
        RestoreServerBackupResult result = RequireValheimStore().Restore(
            profile.Id,
            backupId,
            named?.Destination ?? ResolveValheimWorldsPath(profile),
            () => { EnsureNoValheimProcessRunning(); named?.EnsureStopped(); },
            cancellationToken);
        LoggerExtensions.LogInformation(
            (ILogger)this._logger,
            "Restored Valheim worlds_local backup {BackupId} for profile {ProfileId}; files: {FileCount}; safety backup created: {SafetyBackupCreated}",
            backupId,
            profile.Id,
            result.FilesRestored,
            result.SafetyBackupId is not null);
        return Task.FromResult(result);
    }

    /// <summary>
    /// Follows the same pattern for Icarus. When there is no binding, the fixed Prospects path
    /// under the runtime directory is backed up.
    /// </summary>
    private Task<CreateServerBackupResult> CreateIcarusAsync(
        ServerProfile profile,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null) {
        if (named is null) ReviewedGameProfileValidator.ValidateIcarus(profile);
        EnsureNoIcarusProcessRunning();
        named?.EnsureStopped();
        CreateServerBackupResult result = RequireIcarusStore().Create(
            profile.Id,
            named?.Destination ?? ResolveIcarusProspectsPath(),
            ServerBackupKind.Manual,
            cancellationToken);
        LoggerExtensions.LogInformation(
            (ILogger)this._logger,
            "Created a manual Icarus Prospects backup for profile {ProfileId} containing {FileCount} files and {ByteCount} bytes",
            profile.Id,
            result.Backup.FileCount,
            result.Backup.ExpandedBytes);
        return Task.FromResult(result);
    }

    /// <summary>
    /// Like RestoreValheimAsync, but for the Icarus store and its Prospects path. The callback
    /// repeats the Icarus process check and the binding's stop check.
    /// </summary>
    private Task<RestoreServerBackupResult> RestoreIcarusAsync(
        ServerProfile profile,
        string backupId,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null) {
        if (named is null) ReviewedGameProfileValidator.ValidateIcarus(profile);
        EnsureNoIcarusProcessRunning();
        named?.EnsureStopped();
        RestoreServerBackupResult result = RequireIcarusStore().Restore(
            profile.Id,
            backupId,
            named?.Destination ?? ResolveIcarusProspectsPath(),
            () => { EnsureNoIcarusProcessRunning(); named?.EnsureStopped(); },
            cancellationToken);
        LoggerExtensions.LogInformation(
            (ILogger)this._logger,
            "Restored Icarus Prospects backup {BackupId} for profile {ProfileId}; files: {FileCount}; safety backup created: {SafetyBackupCreated}",
            backupId,
            profile.Id,
            result.FilesRestored,
            result.SafetyBackupId is not null);
        return Task.FromResult(result);
    }

    /// <summary>
    /// Creates the per-profile RestoreStaging parent and runs
    /// FirewallCommand.EnsureNoReparsePointTraversal from the root to that parent. It then returns
    /// a child path named by a new GUID in N format (32 hex digits, no hyphens). The child itself
    /// is not created here. A fresh name per call keeps each restore attempt apart from folders
    /// left by earlier attempts.
    /// </summary>
    private string GetRestoreStagingDirectory(Guid profileId) {
        string directory = _paths.ResolveRootRelative($"Data/Backups/Servers/{profileId:D}/RestoreStaging");
        Directory.CreateDirectory(directory);
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, directory);
        return Path.Combine(directory, Guid.NewGuid().ToString("N"));
    }

    private static void TryDeleteStaging(string staging) {
        // Only this attempt's staging directory is deleted; a failed cleanup does not fail the operation.
        try {
            // The attribute test skips deletion when the staging path is itself a reparse point,
            // so the recursive delete runs only on an ordinary directory. A missing directory does
            // nothing. Only IOException and UnauthorizedAccessException are swallowed.
            if (Directory.Exists(staging) && (File.GetAttributes(staging) & FileAttributes.ReparsePoint) == 0)
                Directory.Delete(staging, recursive: true);
        } catch (IOException) {
        } catch (UnauthorizedAccessException) {
        }
    }

    /// <summary>
    /// Loads a profile and requires that some backup provider could apply to it. A missing profile
    /// throws KeyNotFoundException. A schema-2 profile is returned once validation passes. Any
    /// other schema must match one of the game checks, Conan, or one of the two providers, or
    /// NotSupportedException is thrown. The provider probes are awaited last, so the synchronous
    /// checks short-circuit them.
    /// </summary>
    private async Task<ServerProfile> LoadTrustedProfileAsync(Guid profileId, CancellationToken cancellationToken) {
        ServerProfile profile = await _profileStore.GetAsync(profileId, cancellationToken)
            ?? throw new KeyNotFoundException("The requested server profile was not found.");
        await ValidateSupportedProfileAsync(profile, cancellationToken).ConfigureAwait(false);
        if (profile.SchemaVersion == 2)
            return profile;
        if (TrustedServerProfile.IsCoreKeeper(profile) || TrustedServerProfile.IsWindRose(profile)
            || TrustedServerProfile.IsValheim(profile) || TrustedServerProfile.IsIcarus(profile)
            || ConanSaveSupport.Applies(profile)
            || (await _starRupture.ResolveAsync(profile, cancellationToken).ConfigureAwait(false)) is not null
            || (await _portable.ResolveAsync(profile, cancellationToken).ConfigureAwait(false)) is not null)
            return profile;
        throw UnsupportedBackupProvider(profile);
    }

    /// <summary>
    /// Schema 2 requires the runtime resolver, and ResolveAsync only needs to finish without
    /// throwing; its result is discarded. Every other schema version goes through
    /// TrustedServerProfile.Validate.
    /// </summary>
    private async Task ValidateSupportedProfileAsync(ServerProfile profile, CancellationToken cancellationToken) {
        if (profile.SchemaVersion == 2) {
            // Schema-v2 profiles are proven through the signed adapter runtime resolver.
            GameAdapterRuntimeProfileResolver resolver = this._runtimeProfileResolver
                ?? throw new InvalidOperationException("Schema-v2 backup operations require the signed adapter runtime resolver.");
            await resolver.ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
            return;
        }
        TrustedServerProfile.Validate(profile);
    }

    /// <summary>
    /// Returned rather than thrown, so each call site writes throw and the compiler sees the branch
    /// end.
    /// </summary>
    private static NotSupportedException UnsupportedBackupProvider(ServerProfile profile) {
        return new NotSupportedException($"Backup/restore is not enabled until {profile.Package.DisplayName} has a reviewed package-specific save provider.");
    }

    /// <summary>
    /// Finds the CoreKeeper save directory: the first Fixed -datapath argument (ordinal,
    /// case-sensitive) directly followed by a RootRelativePath argument. Any version other than 1
    /// throws. The loop stops one short of the end so index+1 stays in range; a list with fewer
    /// than two arguments skips the loop and throws. Example: [-batchmode, -datapath, Data/World]
    /// matches at index 1 and returns Data/World resolved under the root.
    /// </summary>
    private string ResolveDataPath(ServerProfile profile) {
        // Preserve the historical V1 contract/error text. Schema-v2 named profiles enter through
        // the typed provider resolver and cannot infer a save root from V1 launch flags.
        if (profile.SchemaVersion == 1)
            TrustedCoreKeeperProfile.ValidateAndRead(profile);
        else throw new InvalidDataException("Legacy save-root lookup cannot accept a schema-v2 profile.");
        for (int index = 0; index < profile.Launch.Arguments.Count - 1; index++) {
            LaunchArgument current = profile.Launch.Arguments[index], next = profile.Launch.Arguments[index + 1];
            // A -datapath followed by some other kind of argument is passed over, and the scan
            // continues to later pairs.
            if (current.Kind == LaunchArgumentKind.Fixed && string.Equals(current.Value, "-datapath", StringComparison.Ordinal)
                && next.Kind == LaunchArgumentKind.RootRelativePath) {
                return _paths.ResolveRootRelative(next.Value);
            }
        }

        throw new InvalidDataException("The trusted Core Keeper profile has no root-relative data path.");
    }

    /// <summary>
    /// IsAnyServerRunning takes no profile, so any running CoreKeeper server blocks create and
    /// restore, whichever profile is being changed.
    /// </summary>
    private void EnsureNoCoreKeeperProcessRunning() {
        if (_processQuery.IsAnyServerRunning())
            throw new InvalidOperationException("Stop every CoreKeeperServer process on this Windows host before creating or restoring world backups.");
    }

    /// <summary>
    /// Fixed location under the runtime directory. It is used only when no named binding supplies a
    /// Destination.
    /// </summary>
    private string ResolveWindRoseSaveProfilesPath() {
        return _paths.ResolveRootRelative("Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/Saved/SaveProfiles");
    }

    private WindRoseSaveBackupStore RequireWindRoseStore() => _windRoseBackupStore
        ?? throw new InvalidOperationException("WindRose backup support is unavailable in this service host.");

    /// <summary>
    /// A missing process query throws rather than being treated as no running server, so WindRose
    /// create and restore cannot go ahead without the check.
    /// </summary>
    private void EnsureNoWindRoseProcessRunning() {
        if (_windRoseProcessQuery is null)
            throw new InvalidOperationException("WindRose process verification is unavailable in this service host.");
        if (_windRoseProcessQuery.IsAnyServerRunning())
            throw new InvalidOperationException("Stop every WindRose server process on this Windows host before creating or restoring SaveProfiles backups.");
    }

    /// <summary>
    /// Schema 1 only. Finds the first Fixed -savedir followed immediately by a RootRelativePath
    /// argument and appends worlds_local. Example: -savedir Data/Valheim resolves to that folder
    /// under the root plus worlds_local. A -savedir followed by another kind is skipped, and no
    /// match throws InvalidDataException.
    /// </summary>
    private string ResolveValheimWorldsPath(ServerProfile profile) {
        if (profile.SchemaVersion != 1) throw new InvalidDataException("Legacy save-root lookup cannot accept a schema-v2 profile.");
        ReviewedGameProfileValidator.ValidateValheim(profile);

        for (int index = 0; index < profile.Launch.Arguments.Count - 1; index++) {
            LaunchArgument current = profile.Launch.Arguments[index];
            if (current is { Kind: LaunchArgumentKind.Fixed, Value: "-savedir" }) {
                LaunchArgument next = profile.Launch.Arguments[index + 1];
                if (next is { Kind: LaunchArgumentKind.RootRelativePath }) {
                    return Path.Combine(_paths.ResolveRootRelative(next.Value), "worlds_local");
                }
            }
        }

        throw new InvalidDataException("The trusted Valheim profile has no root-relative save directory.");
    }

    /// <summary>
    /// Fixed Prospects location, used only when no named binding supplies a Destination.
    /// </summary>
    private string ResolveIcarusProspectsPath() {
        return _paths.ResolveRootRelative("Runtime/SteamCMD/steamapps/common/Icarus Dedicated Server/Icarus/Saved/PlayerData/DedicatedServer/Prospects");
    }

    /// <summary>
    /// Throws only when a Valheim branch is reached in a host that supplied no Valheim store.
    /// </summary>
    private ValheimSaveBackupStore RequireValheimStore() => _valheimBackupStore
        ?? throw new InvalidOperationException("Valheim backup support is unavailable in this service host.");

    private IcarusSaveBackupStore RequireIcarusStore() => _icarusBackupStore
        ?? throw new InvalidOperationException("Icarus backup support is unavailable in this service host.");

    /// <summary>
    /// As with WindRose, a missing query throws instead of counting as no running server.
    /// </summary>
    private void EnsureNoValheimProcessRunning() {
        if (_valheimProcessQuery is null)
            throw new InvalidOperationException("Valheim process verification is unavailable in this service host.");
        if (_valheimProcessQuery.IsAnyServerRunning())
            throw new InvalidOperationException("Stop every valheim_server process on this Windows host before changing worlds_local backups.");
    }

    /// <summary>
    /// Same rule for Icarus: without a process query, Icarus backups and restores are refused.
    /// </summary>
    private void EnsureNoIcarusProcessRunning() {
        if (_icarusProcessQuery is null)
            throw new InvalidOperationException("Icarus process verification is unavailable in this service host.");
        if (_icarusProcessQuery.IsAnyServerRunning())
            throw new InvalidOperationException("Stop every Icarus server process on this Windows host before changing Prospects backups.");
    }
}
