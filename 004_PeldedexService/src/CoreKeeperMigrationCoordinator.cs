/*
 * Routes world discovery, preview and import requests for one server profile to the save handler
 * that matches that profile's game. Each public entry point takes the instance-wide semaphore and
 * loads the profile. It then passes a callback to the supervisor, which runs it while the server
 * is stopped. Each callback checks the install state and recovery availability, then resolves an
 * optional signed-adapter binding. It tries StarRupture, portable, Conan, Core Keeper, WindRose,
 * Valheim and Icarus in that order, and throws when none matches. Imports repeat the process
 * checks just before writing. WindRose imports verify the chosen settings before the world is
 * written and verify them again before applying them.
 */
using Microsoft.Extensions.Logging;
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Migration;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Packages;
using Peldedex.Service.Activity;
using Peldedex.Service.Backups;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Games;
using Peldedex.Service.Supervisor;
using WindRoseSaveImportResult = Peldedex.Core.Backup.WindRoseSaveImportResult;
using WindRoseSavePreview = Peldedex.Core.Backup.WindRoseSavePreview;

namespace Peldedex.Service;

/// <summary>
/// Discovers and imports Core Keeper SaveManager source directories for one registered profile.
/// </summary>
internal sealed class CoreKeeperMigrationCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Resolves root-relative locations: legacy save folders, the archive staging area and the
    /// stores built in the constructor.
    /// </summary>
    private readonly PeldedexPaths _paths;
    private readonly ServerProfileStore _profileStore;
    /// <summary>
    /// Runs the discovery, preview and import callbacks for a profile while that profile's server
    /// is stopped, and hands each callback its own profile and token.
    /// </summary>
    private readonly GameServerSupervisor _supervisor;
    /// <summary>
    /// Does the Core Keeper work for both directory and staged-archive sources: find sources,
    /// inspect, preview and migrate.
    /// </summary>
    private readonly CoreKeeperWorldMigration _migration;
    /// <summary>
    /// Host-wide query for running Core Keeper servers. It is checked before any Core Keeper read
    /// and again just before migration writes.
    /// </summary>
    private readonly ICoreKeeperProcessQuery _processQuery;
    private readonly ILogger<CoreKeeperMigrationCoordinator> _logger;
    /// <summary>
    /// Optional. When it is null, RequireWindRoseStore throws, so every WindRose path fails before
    /// it touches any data.
    /// </summary>
    private readonly WindRoseSaveBackupStore? _windRoseSaveStore;
    /// <summary>
    /// Optional. When it is null, EnsureNoWindRoseProcessRunning throws instead of skipping the
    /// check, so WindRose work cannot go ahead without a process check.
    /// </summary>
    private readonly IWindRoseProcessQuery? _windRoseProcessQuery;
    /// <summary>
    /// Optional, like the Icarus store below. The matching Require method throws when it is absent
    /// and that game's world kind is selected.
    /// </summary>
    private readonly ValheimSaveBackupStore? _valheimSaveStore;
    /// <summary>
    /// Optional, like the Icarus query below. The matching EnsureNo check throws when it is absent,
    /// before it asks whether a server is running.
    /// </summary>
    private readonly IValheimProcessQuery? _valheimProcessQuery;
    private readonly IcarusSaveBackupStore? _icarusSaveStore;
    private readonly IIcarusProcessQuery? _icarusProcessQuery;
    /// <summary>
    /// Optional. WindRose paths fall back to a coordinator built from the shared paths when none
    /// was supplied.
    /// </summary>
    private readonly WindRoseWorldDocumentCoordinator? _windRoseWorldCoordinator;
    /// <summary>
    /// Optional. When it is null, a WindRose import with selected settings is refused before any
    /// world data is written, and the Valheim world-name sync returns null.
    /// </summary>
    private readonly IImportedWorldSettingsApplier? _importedWorldSettingsApplier;
    /// <summary>
    /// Needed for schema-v2 profiles: LoadTrustedProfileAsync throws when such a profile arrives
    /// and this is null. It is also passed to the binding, Conan and provider resolution.
    /// </summary>
    private readonly GameAdapterRuntimeProfileResolver? _runtimeProfileResolver;
    /// <summary>
    /// Optional. When present, the public import methods prune the backup catalog after the import
    /// callback has returned without an exception.
    /// </summary>
    private readonly CoreKeeperBackupCoordinator? _backupCoordinator;
    /// <summary>
    /// Passed to the binding resolver and to both built-in providers, so they can check for
    /// untracked game processes.
    /// </summary>
    private readonly IUntrackedGameProcessQuery? _portableSaveProcessQuery;
    /// <summary>
    /// Optional. When present, every operation first calls EnsureAvailable for the profile, and
    /// StarRupture and portable imports pass it to Mutate.
    /// </summary>
    private readonly SavePublicationRecoveryState? _saveRecoveryState;
    /// <summary>
    /// Starts with one free slot out of one, so at most one discover, preview or import runs on
    /// this instance at a time.
    /// </summary>
    private readonly SemaphoreSlim _operations = new(1, 1);
    /// <summary>
    /// Extracts a Core Keeper world ZIP into a staging folder and returns the manifest counts used
    /// in the results.
    /// </summary>
    private readonly CoreKeeperWorldArchive _worldArchive = new();
    /// <summary>
    /// Read before each operation, so no save data is touched while a package install for the
    /// profile is still in progress.
    /// </summary>
    private readonly GamePackageInstallationStatusStore _installationStore;
    /// <summary>
    /// Built in the constructor from the shared paths, resolver and untracked-process query, like
    /// the portable provider below. ResolveAsync returns null when a profile does not use that
    /// provider.
    /// </summary>
    private readonly StarRuptureSaveProvider _starRupture;
    private readonly PortableSaveProvider _portable;

    /// <summary>
    /// Steps are reported 1-based: ImportSteps[i] is reported as step i + 1.
    /// </summary>
    internal static readonly IReadOnlyList<string> ImportSteps =
    [
        "Wait for import access",
        "Check server stopped",
        "Check and import worlds",
        "Update backup catalog"
    ];

    /// <summary>
    /// Only the first six parameters are required. Each optional dependency is either skipped when
    /// null (backup pruning, recovery state) or causes a throw on the game path that needs it.
    /// </summary>
    public CoreKeeperMigrationCoordinator(
        PeldedexPaths paths,
        ServerProfileStore profileStore,
        GameServerSupervisor supervisor,
        CoreKeeperWorldMigration migration,
        ICoreKeeperProcessQuery processQuery,
        ILogger<CoreKeeperMigrationCoordinator> logger,
        WindRoseSaveBackupStore? windRoseSaveStore = null,
        IWindRoseProcessQuery? windRoseProcessQuery = null,
        ValheimSaveBackupStore? valheimSaveStore = null,
        IValheimProcessQuery? valheimProcessQuery = null,
        IcarusSaveBackupStore? icarusSaveStore = null,
        IIcarusProcessQuery? icarusProcessQuery = null,
        WindRoseWorldDocumentCoordinator? windRoseWorldCoordinator = null,
        IImportedWorldSettingsApplier? importedWorldSettingsApplier = null,
        GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null,
        CoreKeeperBackupCoordinator? backupCoordinator = null,
        IUntrackedGameProcessQuery? portableSaveProcessQuery = null,
        SavePublicationRecoveryState? saveRecoveryState = null
    )
    {
        _paths = paths;
        _profileStore = profileStore;
        _supervisor = supervisor;
        _migration = migration;
        _processQuery = processQuery;
        _logger = logger;
        _windRoseSaveStore = windRoseSaveStore;
        _windRoseProcessQuery = windRoseProcessQuery;
        _valheimSaveStore = valheimSaveStore;
        _valheimProcessQuery = valheimProcessQuery;
        _icarusSaveStore = icarusSaveStore;
        _icarusProcessQuery = icarusProcessQuery;
        _windRoseWorldCoordinator = windRoseWorldCoordinator;
        _importedWorldSettingsApplier = importedWorldSettingsApplier;
        _runtimeProfileResolver = runtimeProfileResolver;
        _backupCoordinator = backupCoordinator;
        _portableSaveProcessQuery = portableSaveProcessQuery;
        _saveRecoveryState = saveRecoveryState;
        // Built here rather than injected, so the installation store and both providers use the
        // same paths and optional helpers as this instance.
        _installationStore = new GamePackageInstallationStatusStore(paths);
        _starRupture = new(paths, runtimeProfileResolver, portableSaveProcessQuery);
        _portable = new(paths, runtimeProfileResolver, portableSaveProcessQuery);
    }

    /// <summary>Inspects supported source evidence without mutating the profile's game data.</summary>
    public async Task<WorldMigrationDiscoveryResult> DiscoverAsync(
        DiscoverWorldSourcesPayload payload,
        CancellationToken cancellationToken
    )
    {
        // Waits before the try, so a cancellation while queued throws without calling Release for
        // a slot that was never taken.
        await _operations.WaitAsync(cancellationToken);
        try
        {
            // Rejects missing or unsupported profiles before the supervisor is involved. The
            // returned profile is discarded; the supervisor supplies the one the callback sees.
            await LoadTrustedProfileAsync(payload.ProfileId, cancellationToken);
            // Discovery only needs read access, so it uses the plain stopped-server call rather
            // than the import variant.
            return await _supervisor.ExecuteWhileStoppedAsync(
                payload.ProfileId,
                (profile, token) =>
                    DiscoverSupportedAsync(profile, payload.SearchDirectory, token),
                cancellationToken
            );
        }
        finally
        {
            // Released in finally, so a failed or cancelled discovery still frees the slot for the
            // next caller.
            _operations.Release();
        }
    }

    /// <summary>
    /// Imports one supported directory after a stopped-server profile operation and safety backup.
    /// </summary>
    public async Task<WorldMigrationImportResult> ImportAsync(
        ImportWorldsPayload payload,
        CancellationToken cancellationToken,
        IOperationSteps? steps = null
    )
    {
        // Step 1 is reported before waiting, so a caller queued behind another operation sees the
        // access wait as the current step.
        steps?.Report(1, ImportSteps[0]);
        await _operations.WaitAsync(cancellationToken);
        try
        {
            // An unknown profile or an unsupported game fails here, before step 2 is reported.
            await LoadTrustedProfileAsync(payload.ProfileId, cancellationToken);
            // Step numbers follow the 1-based rule of ImportSteps: index 1 is reported as step 2.
            steps?.Report(2, ImportSteps[1]);
            // Uses the supervisor's import variant. The callback runs with the profile and token
            // the supervisor provides, not with the profile loaded above.
            return await _supervisor.ExecuteImportWhileStoppedAsync(
                payload.ProfileId,
                async (profile, token) =>
                {
                    // Step 3 covers both the provider checks and the actual copy, since
                    // ImportSupportedAsync does both.
                    steps?.Report(3, ImportSteps[2]);
                    var result = await ImportSupportedAsync(
                        profile,
                        payload.SourceDataDirectory,
                        payload.SettingsSuggestionToken,
                        payload.ApplySettingIds,
                        token
                    ).ConfigureAwait(false);
                    // Reached only when the import returned normally. An exception skips step 4
                    // and the pruning, so a failed import leaves the backup catalog unpruned.
                    steps?.Report(4, ImportSteps[3]);
                    if (_backupCoordinator is not null)
                    {
                        // Pruning is awaited inside the stopped callback, so it ends before the
                        // supervisor's stopped scope ends.
                        await _backupCoordinator.PruneAfterSuccessAsync(
                            profile.Id, null
                        ).ConfigureAwait(false);
                    }
                    // The import result is returned unchanged. Pruning adds nothing to it and
                    // cannot change it.
                    return result;
                },
                cancellationToken
            );
        }
        finally
        {
            _operations.Release();
        }
    }

    /// <summary>Validates and extracts a source ZIP without changing the selected profile.</summary>
    public async Task<WorldArchivePreviewResult> PreviewArchiveAsync(
        PreviewWorldArchivePayload payload,
        CancellationToken cancellationToken
    )
    {
        // Serialized with imports through the same semaphore, because archive preview may extract
        // files into the shared staging area.
        await _operations.WaitAsync(cancellationToken);
        try
        {
            await LoadTrustedProfileAsync(payload.ProfileId, cancellationToken);
            // Preview writes only to staging or reads the archive, so the plain stopped-server
            // call is used, as in discovery.
            return await _supervisor.ExecuteWhileStoppedAsync(
                payload.ProfileId,
                (profile, token) =>
                    PreviewArchiveSupportedAsync(profile, payload.ArchivePath, token),
                cancellationToken
            );
        }
        finally
        {
            _operations.Release();
        }
    }

    /// <summary>Imports one supported ZIP after a stopped-server profile operation and safety backup.</summary>
    public async Task<WorldArchiveImportResult> ImportArchiveAsync(
        ImportWorldArchivePayload payload,
        CancellationToken cancellationToken,
        IOperationSteps? steps = null
    )
    {
        // Mirrors ImportAsync step for step. Only the source (a ZIP path) and the result type
        // differ.
        steps?.Report(1, ImportSteps[0]);
        await _operations.WaitAsync(cancellationToken);
        try
        {
            await LoadTrustedProfileAsync(payload.ProfileId, cancellationToken);
            steps?.Report(2, ImportSteps[1]);
            // The callback again gets its profile from the supervisor. Settings fields from the
            // payload are passed through for WindRose and rejected by the other providers.
            return await _supervisor.ExecuteImportWhileStoppedAsync(
                payload.ProfileId,
                async (profile, token) =>
                {
                    steps?.Report(3, ImportSteps[2]);
                    var result = await ImportArchiveSupportedAsync(
                        profile,
                        payload.ArchivePath,
                        payload.SettingsSuggestionToken,
                        payload.ApplySettingIds,
                        token
                    ).ConfigureAwait(false);
                    // As with directory imports, pruning runs only after
                    // ImportArchiveSupportedAsync has returned without throwing.
                    steps?.Report(4, ImportSteps[3]);
                    if (_backupCoordinator is not null)
                    {
                        await _backupCoordinator.PruneAfterSuccessAsync(
                            profile.Id, null
                        ).ConfigureAwait(false);
                    }
                    return result;
                },
                cancellationToken
            );
        }
        finally
        {
            _operations.Release();
        }
    }

    /// <summary>
    /// Disposes the semaphore. Any call still queued or arriving afterwards gets
    /// ObjectDisposedException, so dispose only after all operations have ended.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _operations.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Picks the first handler that claims the profile and returns its discovery summaries. If none
    /// claims it, NotSupportedException is thrown.
    /// </summary>
    private async Task<WorldMigrationDiscoveryResult> DiscoverSupportedAsync(
        ServerProfile profile,
        string searchDirectory,
        CancellationToken cancellationToken
    )
    {
        // Checked inside the stopped callback, close to the file access, rather than only when the
        // profile is loaded.
        await EnsurePackageNotInstallingAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        // Lets the recovery state refuse this profile before anything is read. The check is
        // skipped when no recovery state was supplied.
        _saveRecoveryState?.EnsureAvailable(profile.Id);
        // Returns null when the profile has no signed-adapter save binding. Later Selects calls
        // then decide from the profile alone.
        var named = await NamedSaveProviderBinding.ResolveAsync(
            _paths,
            _runtimeProfileResolver,
            profile,
            _portableSaveProcessQuery,
            cancellationToken
        ).ConfigureAwait(false);
        // A binding that does not allow import throws here, before any handler is tried.
        named?.RequireImport();
        // When a binding exists, its resolved profile replaces the supervisor's profile for every
        // later check and for logging.
        profile = named?.ResolvedProfile.Profile ?? profile;
        var starRupture = await _starRupture.ResolveAsync(
            profile, cancellationToken
        ).ConfigureAwait(false);
        // StarRupture accepts ZIPs only. RequireImport runs first, so a binding that refuses
        // import reports that instead of the ZIP-only message.
        if (starRupture is not null)
        {
            starRupture.RequireImport();
            throw new NotSupportedException(
                "The reviewed StarRupture save provider supports ZIP import only; select one session/save-slot ZIP instead of a directory.");
        }
        var portable = await _portable.ResolveAsync(
            profile,
            cancellationToken
        ).ConfigureAwait(false);
        // Portable saves are checked after StarRupture. A match ends the selection and the later
        // kinds are never tried.
        if (portable is not null)
        {
            portable.RequireImport();
            // The portable handler's own stop check runs before its store reads the search
            // directory.
            portable.EnsureStopped();
            var preview = portable.Store.PreviewImportDirectory(
                profile.Id, searchDirectory, cancellationToken);
            // The portable preview becomes a single summary with the default layout and zero
            // active worlds, paired with the destination from the preview.
            return new(
                [new(preview.SourcePath,
                    default, 0,
                    preview.FileCount, preview.TotalBytes,
                    preview.WillCreateSafetyBackup,
                    preview.ExistingDestinationFileCount, null,
                    preview.SelectedWorldName)],
                preview.DestinationPath);
        }
        // Conan is matched by the profile itself rather than by a binding kind. Its destination is
        // resolved asynchronously and paired with its static stop check.
        if (ConanSaveSupport.Applies(profile))
        {
            return await DiscoverReviewedAsync(
                profile,
                searchDirectory,
                new ConanSaveBackupStore(_paths),
                await ConanSaveSupport.ResolveAsync(_paths, _runtimeProfileResolver, profile, cancellationToken).ConfigureAwait(false),
                CoreKeeperMigrationSourceLayout.ConanSaved,
                ConanSaveSupport.EnsureStopped,
                cancellationToken).ConfigureAwait(false);
        }
        // The remaining kinds are matched through the binding, or through the profile when there
        // is none, in this order: Core Keeper, WindRose, Valheim, Icarus.
        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.CoreKeeperCompressedWorld))
        {
            return await DiscoverCoreAsync(profile, searchDirectory, cancellationToken, named).ConfigureAwait(false);
        }
        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.WindRoseRocksDb))
        {
            return await DiscoverWindRoseAsync(profile, searchDirectory, cancellationToken, named).ConfigureAwait(false);
        }
        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.ValheimWorldSet))
        {
            // For Valheim, the binding's destination wins. Without a binding, the path comes from
            // the profile's -savedir launch argument.
            return await DiscoverReviewedAsync(
                profile,
                searchDirectory,
                RequireValheimStore(),
                named?.Destination ?? ResolveValheimWorldsPath(profile),
                CoreKeeperMigrationSourceLayout.ValheimWorldsLocal,
                () =>
                {
                    // Checks for host-wide Valheim processes first, then for the binding's own
                    // processes when there is a binding.
                    EnsureNoValheimProcessRunning();
                    named?.EnsureStopped();
                },
                cancellationToken,
                named).ConfigureAwait(false);
        }
        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.IcarusProspects))
        {
            // Icarus uses a fixed root-relative Prospects path when there is no binding
            // destination.
            return await DiscoverReviewedAsync(
                profile,
                searchDirectory,
                RequireIcarusStore(),
                named?.Destination ?? ResolveIcarusProspectsPath(),
                CoreKeeperMigrationSourceLayout.IcarusDedicatedServerProspects,
                () =>
                {
                    EnsureNoIcarusProcessRunning();
                    named?.EnsureStopped();
                },
                cancellationToken,
                named).ConfigureAwait(false);
        }
        // Reached when the profile passed loading but no handler matched the profile as resolved
        // here.
        throw UnsupportedWorldProvider(profile);
    }

    /// <summary>
    /// Follows the same selection order as discovery but writes data. Every handler except WindRose
    /// rejects a settings token or a non-empty setting list.
    /// </summary>
    private async Task<WorldMigrationImportResult> ImportSupportedAsync(
        ServerProfile profile,
        string sourceDataDirectory,
        string? settingsSuggestionToken,
        IReadOnlyList<string>? applySettingIds,
        CancellationToken cancellationToken
    )
    {
        // The install and recovery checks repeat here, inside the import callback, so they sit
        // right before the write path.
        await EnsurePackageNotInstallingAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        _saveRecoveryState?.EnsureAvailable(profile.Id);
        var named = await NamedSaveProviderBinding.ResolveAsync(
            _paths,
            _runtimeProfileResolver,
            profile,
            _portableSaveProcessQuery,
            cancellationToken
        ).ConfigureAwait(false);
        named?.RequireImport();
        profile = named?.ResolvedProfile.Profile ?? profile;
        var starRupture = await _starRupture.ResolveAsync(
            profile, cancellationToken
        ).ConfigureAwait(false);
        if (starRupture is not null)
        {
            // Settings are rejected before RequireImport. A request with both a settings choice
            // and a refused binding fails on the settings choice.
            RejectUnsupportedSettingsSelection(settingsSuggestionToken, applySettingIds);
            starRupture.RequireImport();
            throw new NotSupportedException(
                "The reviewed StarRupture save provider supports ZIP import only; select one session/save-slot ZIP instead of a directory.");
        }
        var portable = await _portable.ResolveAsync(
            profile,
            cancellationToken
        ).ConfigureAwait(false);
        if (portable is not null)
        {
            RejectUnsupportedSettingsSelection(
                settingsSuggestionToken, applySettingIds);
            portable.RequireImport();
            portable.EnsureStopped();
            // Mutate wraps the directory import together with the recovery state. The store also
            // receives EnsureStopped, so it can recheck the processes during its own work.
            var imported = portable.Mutate(
                profile.Id,
                _saveRecoveryState,
                () => portable.Store.ImportDirectory(
                    profile.Id,
                    sourceDataDirectory,
                    portable.EnsureStopped,
                    cancellationToken));
            // Retention runs after the import has been written. Its listed failures are only
            // logged, because the new world data is already in place and the import still counts
            // as a success.
            try
            {
                // The new safety backup id is passed to the prune along with the current catalog.
                BackupCatalogRetention.Prune(
                    _paths,
                    portable.Store.GetCatalog(profile.Id),
                    imported.SafetyBackupId);
            }
            catch (Exception exception) when (
                exception is InvalidDataException or IOException
                    or UnauthorizedAccessException or InvalidOperationException)
            {
                _logger.LogWarning(exception,
                    "Portable import completed but retention needs attention for profile "
                        + "{ProfileId}", profile.Id);
            }
            // Portable results report zero active worlds and a null safety backup directory. The
            // safety backup is identified only by its id.
            return new(imported.SourcePath, imported.DestinationPath,
                0, imported.FilesCopied, imported.BytesCopied, null,
                imported.SafetyBackupId, imported.SelectedWorldName);
        }
        if (ConanSaveSupport.Applies(profile))
        {
            RejectUnsupportedSettingsSelection(settingsSuggestionToken, applySettingIds);
            // Conan imports use the same reviewed directory path as Valheim and Icarus, but never
            // get the Valheim world-name sync.
            return await ImportReviewedAsync(
                profile,
                sourceDataDirectory,
                new ConanSaveBackupStore(_paths),
                await ConanSaveSupport.ResolveAsync(_paths, _runtimeProfileResolver, profile, cancellationToken).ConfigureAwait(false),
                ConanSaveSupport.EnsureStopped,
                cancellationToken).ConfigureAwait(false);
        }
        // WindRose alone consumes settings. For example, a Valheim import with a token throws
        // InvalidDataException here, before any process check or copy.
        if (!NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.WindRoseRocksDb))
        {
            RejectUnsupportedSettingsSelection(settingsSuggestionToken, applySettingIds);
        }
        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.CoreKeeperCompressedWorld))
        {
            return await ImportCoreAsync(profile, sourceDataDirectory, cancellationToken, named).ConfigureAwait(false);
        }
        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.WindRoseRocksDb))
        {
            // WindRose gets the token and setting ids because it verifies them against the
            // source's settings document before and after the world is written.
            return await ImportWindRoseAsync(
                profile,
                sourceDataDirectory,
                settingsSuggestionToken,
                applySettingIds,
                cancellationToken,
                named).ConfigureAwait(false);
        }
        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.ValheimWorldSet))
        {
            // The stop action is passed on to the store, so it runs both before the import and
            // during it.
            return await ImportReviewedAsync(
                profile,
                sourceDataDirectory,
                RequireValheimStore(),
                named?.Destination ?? ResolveValheimWorldsPath(profile),
                () =>
                {
                    EnsureNoValheimProcessRunning();
                    named?.EnsureStopped();
                },
                cancellationToken,
                named).ConfigureAwait(false);
        }
        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.IcarusProspects))
        {
            return await ImportReviewedAsync(
                profile,
                sourceDataDirectory,
                RequireIcarusStore(),
                named?.Destination ?? ResolveIcarusProspectsPath(),
                () =>
                {
                    EnsureNoIcarusProcessRunning();
                    named?.EnsureStopped();
                },
                cancellationToken,
                named).ConfigureAwait(false);
        }
        // As in discovery, this covers a profile that passed loading but that no handler here
        // accepts.
        throw UnsupportedWorldProvider(profile);
    }

    /// <summary>
    /// The same handler order as the directory paths, except that StarRupture can preview a ZIP
    /// here instead of being refused.
    /// </summary>
    private async Task<WorldArchivePreviewResult> PreviewArchiveSupportedAsync(
        ServerProfile profile,
        string archivePath,
        CancellationToken cancellationToken
    )
    {
        await EnsurePackageNotInstallingAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        _saveRecoveryState?.EnsureAvailable(profile.Id);
        var named = await NamedSaveProviderBinding.ResolveAsync(
            _paths,
            _runtimeProfileResolver,
            profile,
            _portableSaveProcessQuery,
            cancellationToken
        ).ConfigureAwait(false);
        named?.RequireImport();
        profile = named?.ResolvedProfile.Profile ?? profile;
        var starRupture = await _starRupture.ResolveAsync(
            profile, cancellationToken
        ).ConfigureAwait(false);
        if (starRupture is not null)
        {
            // RequireImport and EnsureStopped run before the archive is opened, so a running
            // server or a refused binding fails without reading the ZIP.
            starRupture.RequireImport();
            starRupture.EnsureStopped();
            var preview = starRupture.Store.PreviewImportArchive(
                profile.Id, archivePath, cancellationToken);
            // StarRupture previews carry their own active world count and the provider's
            // presentation data. The settings preview slot is always null.
            return new(preview.SourcePath, preview.DestinationPath,
                preview.ActiveWorldCount, preview.FileCount,
                preview.TotalBytes, preview.WillCreateSafetyBackup,
                preview.ExistingDestinationFileCount, null,
                preview.SelectedWorldName, starRupture.Presentation);
        }
        var portable = await _portable.ResolveAsync(
            profile,
            cancellationToken
        ).ConfigureAwait(false);
        if (portable is not null)
        {
            portable.RequireImport();
            portable.EnsureStopped();
            var preview = portable.Store.PreviewImportArchive(
                profile.Id, archivePath, cancellationToken);
            // Portable archive previews report zero active worlds, like portable directory
            // previews, and add the provider's presentation data.
            return new(preview.SourcePath, preview.DestinationPath,
                0, preview.FileCount, preview.TotalBytes,
                preview.WillCreateSafetyBackup,
                preview.ExistingDestinationFileCount, null,
                preview.SelectedWorldName, portable.Presentation);
        }
        if (ConanSaveSupport.Applies(profile))
        {
            // The reviewed archive preview gets the Conan store and destination, with Conan's
            // static stop check.
            return await PreviewArchiveReviewedAsync(
                profile,
                archivePath,
                new ConanSaveBackupStore(_paths),
                await ConanSaveSupport.ResolveAsync(_paths, _runtimeProfileResolver, profile, cancellationToken).ConfigureAwait(false),
                ConanSaveSupport.EnsureStopped,
                cancellationToken).ConfigureAwait(false);
        }
        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.CoreKeeperCompressedWorld))
        {
            // Core Keeper archive preview extracts into a staging folder that is deleted before
            // the method returns.
            return await PreviewArchiveCoreAsync(
                profile,
                archivePath,
                cancellationToken,
                named).ConfigureAwait(false);
        }
        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.WindRoseRocksDb))
        {
            // WindRose archive preview also inspects the archive for settings suggestions, without
            // applying anything.
            return await PreviewArchiveWindRoseAsync(
                profile, archivePath, cancellationToken, named).ConfigureAwait(false);
        }
        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.ValheimWorldSet))
        {
            // Valheim and Icarus archive previews use the same destination and stop rules as their
            // directory paths.
            return await PreviewArchiveReviewedAsync(
                profile,
                archivePath,
                RequireValheimStore(),
                named?.Destination ?? ResolveValheimWorldsPath(profile),
                () =>
                {
                    EnsureNoValheimProcessRunning();
                    named?.EnsureStopped();
                },
                cancellationToken,
                named).ConfigureAwait(false);
        }
        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.IcarusProspects))
        {
            return await PreviewArchiveReviewedAsync(
                profile,
                archivePath,
                RequireIcarusStore(),
                named?.Destination ?? ResolveIcarusProspectsPath(),
                () =>
                {
                    EnsureNoIcarusProcessRunning();
                    named?.EnsureStopped();
                },
                cancellationToken,
                named).ConfigureAwait(false);
        }
        throw UnsupportedWorldProvider(profile);
    }

    /// <summary>
    /// The archive counterpart of ImportSupportedAsync. StarRupture and portable imports go through
    /// Mutate and then prune retention here. Other handlers leave pruning to the public method.
    /// </summary>
    private async Task<WorldArchiveImportResult> ImportArchiveSupportedAsync(
        ServerProfile profile,
        string archivePath,
        string? settingsSuggestionToken,
        IReadOnlyList<string>? applySettingIds,
        CancellationToken cancellationToken
    )
    {
        await EnsurePackageNotInstallingAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        _saveRecoveryState?.EnsureAvailable(profile.Id);
        var named = await NamedSaveProviderBinding.ResolveAsync(
            _paths,
            _runtimeProfileResolver,
            profile,
            _portableSaveProcessQuery,
            cancellationToken
        ).ConfigureAwait(false);
        named?.RequireImport();
        profile = named?.ResolvedProfile.Profile ?? profile;
        // The pattern match binds the resolved provider only when it is non-null, which replaces
        // the separate null check used in the directory path.
        if (await _starRupture.ResolveAsync(
            profile, cancellationToken)
            .ConfigureAwait(false) is {} starRupture)
        {
            RejectUnsupportedSettingsSelection(
                settingsSuggestionToken, applySettingIds);
            starRupture.RequireImport();
            starRupture.EnsureStopped();
            // EnsureStopped is checked once here and passed to the store, so the store can recheck
            // it during extraction and publication.
            var imported = starRupture.Mutate(
                profile.Id,
                _saveRecoveryState,
                () => starRupture.Store.ImportArchive(
                    profile.Id, archivePath,
                    starRupture.EnsureStopped, cancellationToken));
            // A listed retention failure is logged and does not undo the import. Any other
            // exception type from pruning propagates.
            try
            {
                BackupCatalogRetention.Prune(
                    _paths,
                    starRupture.Store.GetCatalog(profile.Id),
                    imported.SafetyBackupId);
            }
            catch (Exception exception) when (
                exception is InvalidDataException or IOException
                    or UnauthorizedAccessException or InvalidOperationException)
            {
                _logger.LogWarning(exception,
                    "StarRupture import completed but retention needs attention for profile "
                        + "{ProfileId}", profile.Id);
            }
            // The ninth result slot (settings outcome) is null, because StarRupture rejects
            // settings selection earlier.
            return new(imported.SourcePath, imported.DestinationPath,
                imported.ActiveWorldCount, imported.FilesCopied,
                imported.BytesCopied,
                null,
                imported.SafetyBackupId, imported.SelectedWorldName, null,
                starRupture.Presentation);
        }
        if (await _portable.ResolveAsync(
            profile,
            cancellationToken
        ).ConfigureAwait(false) is {} portable)
        {
            RejectUnsupportedSettingsSelection(
                settingsSuggestionToken, applySettingIds);
            portable.RequireImport();
            portable.EnsureStopped();
            // Same flow as the StarRupture archive import: Mutate with the recovery state, then a
            // retention prune keyed by the new safety backup id.
            var imported = portable.Mutate(
                profile.Id,
                _saveRecoveryState,
                () => portable.Store.ImportArchive(
                    profile.Id,
                    archivePath,
                    portable.EnsureStopped,
                    cancellationToken));
            try
            {
                BackupCatalogRetention.Prune(
                    _paths,
                    portable.Store.GetCatalog(profile.Id),
                    imported.SafetyBackupId);
            }
            catch (Exception exception) when (
                exception is InvalidDataException or IOException
                    or UnauthorizedAccessException or InvalidOperationException)
            {
                _logger.LogWarning(exception,
                    "Portable import completed but retention needs attention for profile "
                        + "{ProfileId}", profile.Id);
            }
            // Portable archive results report zero active worlds and carry the provider's
            // presentation data.
            return new(imported.SourcePath, imported.DestinationPath,
                0, imported.FilesCopied, imported.BytesCopied, null,
                imported.SafetyBackupId, imported.SelectedWorldName, null,
                portable.Presentation);
        }
        if (ConanSaveSupport.Applies(profile))
        {
            RejectUnsupportedSettingsSelection(settingsSuggestionToken, applySettingIds);
            return await ImportArchiveReviewedAsync(
                profile,
                archivePath,
                new ConanSaveBackupStore(_paths),
                await ConanSaveSupport.ResolveAsync(_paths, _runtimeProfileResolver, profile, cancellationToken).ConfigureAwait(false),
                ConanSaveSupport.EnsureStopped,
                cancellationToken).ConfigureAwait(false);
        }
        // Same settings gate as the directory import. A token or a non-empty list is refused for
        // everything except a WindRose selection.
        if (!NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.WindRoseRocksDb))
        {
            RejectUnsupportedSettingsSelection(settingsSuggestionToken, applySettingIds);
        }
        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.CoreKeeperCompressedWorld))
        {
            // The Core Keeper archive import ignores the settings fields, which are guaranteed to
            // be empty by the gate above.
            return await ImportArchiveCoreAsync(profile, archivePath, cancellationToken, named).ConfigureAwait(false);
        }
        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.WindRoseRocksDb))
        {
            return await ImportArchiveWindRoseAsync(
                profile,
                archivePath,
                settingsSuggestionToken,
                applySettingIds,
                cancellationToken,
                named).ConfigureAwait(false);
        }
        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.ValheimWorldSet))
        {
            return await ImportArchiveReviewedAsync(
                profile,
                archivePath,
                RequireValheimStore(),
                named?.Destination ?? ResolveValheimWorldsPath(profile),
                () =>
                {
                    EnsureNoValheimProcessRunning();
                    named?.EnsureStopped();
                },
                cancellationToken,
                named).ConfigureAwait(false);
        }
        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.IcarusProspects))
        {
            return await ImportArchiveReviewedAsync(
                profile,
                archivePath,
                RequireIcarusStore(),
                named?.Destination ?? ResolveIcarusProspectsPath(),
                () =>
                {
                    EnsureNoIcarusProcessRunning();
                    named?.EnsureStopped();
                },
                cancellationToken,
                named).ConfigureAwait(false);
        }
        throw UnsupportedWorldProvider(profile);
    }

    /// <summary>
    /// Guards against reading or writing saves while SteamCMD is still installing the package. A
    /// missing status record (null) counts as not installing.
    /// </summary>
    private async Task EnsurePackageNotInstallingAsync(Guid profileId, CancellationToken cancellationToken)
    {
        var status = await _installationStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
        // Only the Installing state blocks. Any other state passes.
        if (status?.State == GamePackageInstallationState.Installing)
        {
            throw new InvalidOperationException(
                "Wait for the SteamCMD package installation to finish before accessing managed save data.");
        }
    }

    /// <summary>
    /// Lists the Core Keeper world sources under the search directory and previews each one against
    /// the same destination, without writing.
    /// </summary>
    private async Task<WorldMigrationDiscoveryResult> DiscoverCoreAsync(
        ServerProfile profile,
        string searchDirectory,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null
    )
    {
        // Checks every Core Keeper server on the host, not only this profile's, before reading any
        // source.
        EnsureNoCoreKeeperProcessRunning();
        named?.EnsureStopped();
        cancellationToken.ThrowIfCancellationRequested();

        // The binding's destination takes priority. Otherwise ResolveDataPath reads -datapath from
        // a schema-v1 profile and throws for schema v2.
        var destination = named?.Destination ?? ResolveDataPath(profile);
        IReadOnlyList<CoreKeeperMigrationSource> sources;
        try
        {
            // Bad input from the search directory becomes a CoreKeeperMigrationException.
            // Exception types outside IsInvalidMigrationInput propagate unchanged.
            sources = _migration.DiscoverSources(searchDirectory);
        }
        catch (Exception exception) when (IsInvalidMigrationInput(exception))
        {
            throw new CoreKeeperMigrationException(
                "The selected migration search directory could not be inspected safely.", exception);
        }

        var summaries = new List<WorldMigrationSourceSummary>(sources.Count);
        // An empty source list gives an empty summary list, still paired with the destination.
        foreach (var source in sources)
        {
            // Cancellation is checked per source, so a long list stops between previews.
            cancellationToken.ThrowIfCancellationRequested();
            CoreKeeperMigrationPreview preview;
            try
            {
                // A failing preview is reported as an InvalidOperationException about the
                // destination, not as bad source input.
                preview = _migration.Preview(source.DataDirectory, destination);
            }
            catch (Exception exception) when (IsInvalidMigrationInput(exception))
            {
                throw new InvalidOperationException(
                    "Peldedex cannot safely preview migration into the selected profile's data directory.", exception);
            }

            // Counts come from the source manifest. Safety-backup and existing-file data come from
            // the destination preview.
            summaries.Add(new WorldMigrationSourceSummary(
                source.DataDirectory,
                source.Layout,
                source.Manifest.ActiveWorldCount,
                source.Manifest.FileCount,
                source.Manifest.TotalBytes,
                preview.WillCreateSafetyBackup,
                preview.ExistingDestinationManifest.FileCount));
        }

        _logger.LogInformation(
            "Discovered {SourceCount} Core Keeper world source(s) for profile {ProfileId}",
            summaries.Count,
            profile.Id);
        // The destination is returned with the summaries, so the caller can show where an import
        // would write.
        return new WorldMigrationDiscoveryResult(summaries, destination);
    }

    /// <summary>
    /// Finds WindRose SaveProfiles sources and adds, for each one, the settings suggestions its
    /// reviewed settings document offers.
    /// </summary>
    private async Task<WorldMigrationDiscoveryResult> DiscoverWindRoseAsync(
        ServerProfile profile,
        string searchDirectory,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null
    )
    {
        // Without a binding, the profile must pass the built-in WindRose validation. With a
        // binding, this is skipped and the binding's stop check runs below.
        if (named is null)
        {
            TrustedWindRoseProfile.Validate(profile);
        }
        EnsureNoWindRoseProcessRunning();
        named?.EnsureStopped();
        try
        {
            // All listed input errors inside this try, including those from the settings
            // inspection, become one CoreKeeperMigrationException about the directory.
            var destination = named?.Destination ?? ResolveWindRoseSaveProfilesPath();
            var previews = RequireWindRoseStore().DiscoverImportSources(
                searchDirectory,
                destination,
                cancellationToken);
            // Uses the injected coordinator when there is one. Otherwise it builds one from the
            // shared paths. A binding rebinds it to the signed adapter's profile.
            var worldCoordinator = _windRoseWorldCoordinator ?? new(_paths);
            if (named is not null)
            {
                worldCoordinator = worldCoordinator.BindToSignedProfile(
                    named.ResolvedProfile);
            }
            // The current selected world is read once. Its name is given to every source's
            // inspection for comparison.
            var selectedWorld = await worldCoordinator.TryReadSelectedAsync(
                cancellationToken).ConfigureAwait(false);
            var summaries = new List<WorldMigrationSourceSummary>(previews.Count);
            foreach (var preview in previews)
            {
                // With a binding, only setting ids declared by the adapter package may be
                // suggested. Without one the allowed set is null.
                var inspection = await WorldImportSettingsInspector.InspectAsync(
                    profile,
                    WorldImportSourceFormat.Directory,
                    preview.SourcePath,
                    preview.SelectedWorldId,
                    preview.SelectedWorldName,
                    preview.SelectedWorldNameAvailable,
                    selectedWorld?.WorldName,
                    preview.FileCount,
                    preview.TotalBytes,
                    cancellationToken,
                    named?.Package.SettingsById.Keys.ToHashSet(StringComparer.Ordinal)
                ).ConfigureAwait(false);
                // The inspection is converted to a contract preview. It becomes null when there is
                // no token or no suggestions.
                summaries.Add(new(
                    preview.SourcePath,
                    CoreKeeperMigrationSourceLayout.WindRoseSaveProfiles,
                    preview.ActiveWorldCount,
                    preview.FileCount,
                    preview.TotalBytes,
                    preview.WillCreateSafetyBackup,
                    preview.ExistingDestinationFileCount,
                    ToContract(inspection)));
            }
            _logger.LogInformation(
                "Discovered {SourceCount} WindRose SaveProfiles source(s) for profile {ProfileId}",
                summaries.Count,
                profile.Id);
            return new WorldMigrationDiscoveryResult(summaries, destination);
        }
        catch (Exception exception) when (IsInvalidMigrationInput(exception))
        {
            throw new CoreKeeperMigrationException(
                "The selected directory could not be inspected safely for WindRose SaveProfiles world data.",
                exception);
        }
    }

    /// <summary>
    /// Replaces the destination's Core Keeper data with one source directory. Every step runs
    /// synchronously, and the result is wrapped in a completed task.
    /// </summary>
    private Task<WorldMigrationImportResult> ImportCoreAsync(
        ServerProfile profile,
        string sourceDataDirectory,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null
    )
    {
        // Cancellation is checked only here, at the start. After that, the token goes to Migrate
        // alone.
        EnsureNoCoreKeeperProcessRunning();
        named?.EnsureStopped();
        cancellationToken.ThrowIfCancellationRequested();

        var destination = named?.Destination ?? ResolveDataPath(profile);
        CoreKeeperMigrationSource source;
        try
        {
            // The source must be an inspectable Core Keeper data directory. Failures become a
            // CoreKeeperMigrationException about the source.
            source = _migration.InspectSource(sourceDataDirectory);
        }
        catch (Exception exception) when (IsInvalidMigrationInput(exception))
        {
            throw new CoreKeeperMigrationException(
                "The selected Core Keeper world source is not valid migration data.", exception);
        }

        try
        {
            // The preview result is discarded. It runs only to fail early, with a
            // destination-specific message, before the second process check and the write.
            _ = _migration.Preview(source.DataDirectory, destination);
        }
        catch (Exception exception) when (IsInvalidMigrationInput(exception))
        {
            throw new InvalidOperationException(
                "Peldedex cannot safely replace the destination world data in its current state.", exception);
        }

        CoreKeeperMigrationResult result;
        try
        {
            // Recheck immediately before mutating
            EnsureNoCoreKeeperProcessRunning();
            named?.EnsureStopped();
            // Migrate uses the inspected source's own data directory path rather than the raw
            // argument.
            result = _migration.Migrate(source.DataDirectory, destination, cancellationToken);
        }
        catch (Exception exception) when (IsInvalidMigrationInput(exception))
        {
            // Input errors during migration are reported as a change while it was in progress, as
            // an InvalidOperationException, and not as bad source data.
            throw new InvalidOperationException(
                "The world source or destination changed while migration was in progress; no unsafe replacement was accepted.",
                exception);
        }

        _logger.LogInformation(
            "Imported {ActiveWorldCount} Core Keeper world(s), {FileCount} file(s), and {ByteCount} byte(s) for profile {ProfileId}; safety backup created: {SafetyBackupCreated}",
            source.Manifest.ActiveWorldCount,
            result.FilesCopied,
            result.BytesCopied,
            profile.Id,
            result.SafetyBackupDirectory is not null);
        // Here the sixth result slot holds the safety backup directory. Providers that identify
        // backups by id pass null in this slot and use a later slot instead.
        return Task.FromResult(new WorldMigrationImportResult(
            source.DataDirectory,
            destination,
            source.Manifest.ActiveWorldCount,
            result.FilesCopied,
            result.BytesCopied,
            result.SafetyBackupDirectory));
    }

    /// <summary>
    /// Imports a WindRose SaveProfiles directory. It validates the server document, inspects and
    /// verifies the selected settings, copies the world, confirms the selected world, then checks
    /// the settings again and applies them.
    /// </summary>
    private async Task<WorldMigrationImportResult> ImportWindRoseAsync(
        ServerProfile profile,
        string sourceSaveProfilesDirectory,
        string? settingsSuggestionToken,
        IReadOnlyList<string>? applySettingIds,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null
    )
    {
        if (named is null)
        {
            TrustedWindRoseProfile.Validate(profile);
        }
        // This check runs before the server document or the source is read. The check and the
        // binding's check repeat just before the copy and again inside the store's callback.
        EnsureNoWindRoseProcessRunning();
        named?.EnsureStopped();
        try
        {
            var worldCoordinator = _windRoseWorldCoordinator ?? new(_paths);
            if (named is not null)
            {
                worldCoordinator = worldCoordinator.BindToSignedProfile(
                    named.ResolvedProfile);
            }
            // The server document must validate before any preview, so a broken document stops the
            // import with no world data changed.
            await worldCoordinator.ValidateServerDocumentAsync(
                cancellationToken).ConfigureAwait(false);
            var preview = RequireWindRoseStore().PreviewImportDirectory(
                sourceSaveProfilesDirectory,
                named?.Destination ?? ResolveWindRoseSaveProfilesPath(),
                cancellationToken);
            // This selected world is used only for the inspection's name comparison. It is cleared
            // before the copy.
            var selectedWorld = await worldCoordinator.TryReadSelectedAsync(
                cancellationToken).ConfigureAwait(false);
            var inspection = await WorldImportSettingsInspector.InspectAsync(
                profile,
                WorldImportSourceFormat.Directory,
                preview.SourcePath,
                preview.SelectedWorldId,
                preview.SelectedWorldName,
                preview.SelectedWorldNameAvailable,
                selectedWorld?.WorldName,
                preview.FileCount,
                preview.TotalBytes,
                cancellationToken,
                named?.Package.SettingsById.Keys.ToHashSet(StringComparer.Ordinal)
            ).ConfigureAwait(false);
            // Turns the token and the chosen ids into setting-id to value pairs, checked against
            // this inspection. No token and no ids give an empty dictionary.
            var selectedSettings = WorldImportSettingsSelectionVerifier.VerifyAndMaterialize(
                inspection, settingsSuggestionToken, applySettingIds);
            // With a binding, every chosen setting must be one the adapter package declares.
            // Otherwise NotSupportedException is thrown before anything is copied.
            RequireDeclaredImportedSettings(named, selectedSettings);
            // The world-name entry is added here too, so an adapter that declares world-name needs
            // an applier even when the user chose no settings.
            EnsureSettingsApplyAvailableBeforeImport(
                WithImportedWorldName(
                    named,
                    selectedSettings,
                    preview.SelectedWorldName));
            EnsureNoWindRoseProcessRunning();
            named?.EnsureStopped();
            // Cleared so that the check below only sees a world that the selection callback
            // recorded during this import.
            selectedWorld = null;
            var destination = named?.Destination ?? ResolveWindRoseSaveProfilesPath();
            // The first callback repeats the process checks inside the store. The second records
            // the coordinator's selection of the imported world.
            var imported = RequireWindRoseStore().ImportDirectory(
                profile.Id,
                sourceSaveProfilesDirectory,
                destination,
                () =>
                {
                    EnsureNoWindRoseProcessRunning();
                    named?.EnsureStopped();
                },
                selected => selectedWorld = worldCoordinator
                    .SelectAsync(selected, CancellationToken.None)
                    .GetAwaiter().GetResult(),
                cancellationToken);
            // A missing or mismatched selection throws IOException. IsInvalidMigrationInput
            // matches it, so it is rethrown as a CoreKeeperMigrationException even though the
            // files were already copied.
            if (selectedWorld is null
                || !selectedWorld.WorldIslandId.Equals(
                    imported.SelectedWorldId, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(
                    "WindRose's authoritative selected world was not available after the directory import publication.");
            }
            _logger.LogInformation(
                "Imported {WorldCount} WindRose world(s), {FileCount} file(s), and {ByteCount} byte(s) for profile {ProfileId}; safety backup created: {SafetyBackupCreated}",
                imported.ActiveWorldCount,
                imported.FilesCopied,
                imported.BytesCopied,
                profile.Id,
                imported.SafetyBackupId is not null);
            // The world is already written at this point. Settings problems after this return a
            // status in the result instead of throwing.
            var settingsApplyResult = await ReverifyAndApplyImportedDirectorySettingsAsync(
                profile,
                preview,
                imported,
                selectedWorld?.WorldName,
                settingsSuggestionToken,
                applySettingIds,
                selectedSettings,
                named).ConfigureAwait(false);
            // The result uses the coordinator's world name, not the store's, as the selected world
            // name.
            return new WorldMigrationImportResult(
                imported.SourcePath,
                imported.DestinationPath,
                imported.ActiveWorldCount,
                imported.FilesCopied,
                imported.BytesCopied,
                null,
                imported.SafetyBackupId,
                selectedWorld.WorldName,
                settingsApplyResult);
        }
        catch (Exception exception) when (IsInvalidMigrationInput(exception))
        {
            throw new CoreKeeperMigrationException(
                "The selected WindRose SaveProfiles directory could not be imported safely.", exception);
        }
    }

    /// <summary>
    /// Extracts the ZIP into a fresh staging folder, previews the staged data against the
    /// destination, and deletes the staging folder in finally whether or not the preview succeeded.
    /// </summary>
    private async Task<WorldArchivePreviewResult> PreviewArchiveCoreAsync(
        ServerProfile profile,
        string archivePath,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null
    )
    {
        EnsureNoCoreKeeperProcessRunning();
        named?.EnsureStopped();
        var staging = GetArchiveStagingDirectory();
        try
        {
            // The manifest counts come from the extracted archive. The safety-backup and
            // existing-file values come from the destination preview.
            var manifest = await _worldArchive.ExtractAsync(archivePath, staging, cancellationToken);
            var destination = named?.Destination ?? ResolveDataPath(profile);
            var migration = _migration.Preview(staging, destination);
            return new WorldArchivePreviewResult(
                Path.GetFullPath(archivePath),
                destination,
                manifest.ActiveWorldCount,
                manifest.FileCount,
                manifest.TotalBytes,
                migration.WillCreateSafetyBackup,
                migration.ExistingDestinationManifest.FileCount);
        }
        catch (Exception exception) when (IsInvalidMigrationInput(exception))
        {
            throw new CoreKeeperMigrationException(
                "The selected ZIP is not a safe Core Keeper dedicated-server world archive.", exception);
        }
        finally
        {
            TryDeleteArchiveStaging(staging);
        }
    }

    /// <summary>
    /// Unlike the WindRose imports, this preview does not validate the server document. It only
    /// previews the archive and inspects its settings.
    /// </summary>
    private async Task<WorldArchivePreviewResult> PreviewArchiveWindRoseAsync(
        ServerProfile profile,
        string archivePath,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null
    )
    {
        if (named is null)
        {
            TrustedWindRoseProfile.Validate(profile);
        }
        EnsureNoWindRoseProcessRunning();
        named?.EnsureStopped();
        try
        {
            // The archive is previewed before the selected world is read, so a bad ZIP fails
            // before the coordinator is touched.
            var preview = RequireWindRoseStore().PreviewImportArchive(
                archivePath,
                named?.Destination ?? ResolveWindRoseSaveProfilesPath(),
                cancellationToken);
            var worldCoordinator = _windRoseWorldCoordinator ?? new(_paths);
            if (named is not null)
            {
                worldCoordinator = worldCoordinator.BindToSignedProfile(
                    named.ResolvedProfile);
            }
            var selectedWorld = await worldCoordinator.TryReadSelectedAsync(
                cancellationToken).ConfigureAwait(false);
            // The inspection uses the Archive source format, so the settings check reads the
            // document from the ZIP and not from a directory.
            var inspection = await WorldImportSettingsInspector.InspectAsync(
                profile,
                WorldImportSourceFormat.Archive,
                preview.SourcePath,
                preview.SelectedWorldId,
                preview.SelectedWorldName,
                preview.SelectedWorldNameAvailable,
                selectedWorld?.WorldName,
                preview.FileCount,
                preview.TotalBytes,
                cancellationToken,
                named?.Package.SettingsById.Keys.ToHashSet(StringComparer.Ordinal)
            ).ConfigureAwait(false);
            return new(
                preview.SourcePath,
                preview.DestinationPath,
                preview.ActiveWorldCount,
                preview.FileCount,
                preview.TotalBytes,
                preview.WillCreateSafetyBackup,
                preview.ExistingDestinationFileCount,
                ToContract(inspection));
        }
        catch (Exception exception) when (IsInvalidMigrationInput(exception))
        {
            throw new CoreKeeperMigrationException(
                "The selected ZIP is not a safe WindRose SaveProfiles archive.", exception);
        }
    }

    /// <summary>
    /// Extracts to staging, previews, checks the processes again, then migrates from staging. The
    /// staging folder is deleted in finally whatever the outcome.
    /// </summary>
    private async Task<WorldArchiveImportResult> ImportArchiveCoreAsync(
        ServerProfile profile,
        string archivePath,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null
    )
    {
        EnsureNoCoreKeeperProcessRunning();
        named?.EnsureStopped();
        var staging = GetArchiveStagingDirectory();
        try
        {
            var manifest = await _worldArchive.ExtractAsync(archivePath, staging, cancellationToken);
            var destination = named?.Destination ?? ResolveDataPath(profile);
            // The preview result is discarded. It runs only to fail before the second process
            // check and the migration write.
            _ = _migration.Preview(staging, destination);
            EnsureNoCoreKeeperProcessRunning();
            named?.EnsureStopped();
            var migration = _migration.Migrate(staging, destination, cancellationToken);
            _logger.LogInformation(
                "Imported Core Keeper world archive containing {WorldCount} active world(s) and {FileCount} file(s) for profile {ProfileId}",
                manifest.ActiveWorldCount,
                manifest.FileCount,
                profile.Id);
            // The result pairs the archive's manifest world count with the copy counts and safety
            // backup directory from the migration.
            return new WorldArchiveImportResult(
                Path.GetFullPath(archivePath),
                destination,
                manifest.ActiveWorldCount,
                migration.FilesCopied,
                migration.BytesCopied,
                migration.SafetyBackupDirectory);
        }
        catch (Exception exception) when (IsInvalidMigrationInput(exception))
        {
            throw new CoreKeeperMigrationException(
                "The Core Keeper world ZIP could not be imported safely.", exception);
        }
        finally
        {
            TryDeleteArchiveStaging(staging);
        }
    }

    /// <summary>
    /// The archive counterpart of ImportWindRoseAsync. After the world is written, the settings are
    /// checked again by previewing the same archive once more.
    /// </summary>
    private async Task<WorldArchiveImportResult> ImportArchiveWindRoseAsync(
        ServerProfile profile,
        string archivePath,
        string? settingsSuggestionToken,
        IReadOnlyList<string>? applySettingIds,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null
    )
    {
        if (named is null)
        {
            TrustedWindRoseProfile.Validate(profile);
        }
        EnsureNoWindRoseProcessRunning();
        named?.EnsureStopped();
        try
        {
            var worldCoordinator = _windRoseWorldCoordinator ?? new(_paths);
            if (named is not null)
            {
                worldCoordinator = worldCoordinator.BindToSignedProfile(
                    named.ResolvedProfile);
            }
            // A server document that fails validation stops the import before the archive is
            // opened.
            await worldCoordinator.ValidateServerDocumentAsync(
                cancellationToken).ConfigureAwait(false);
            var preview = RequireWindRoseStore().PreviewImportArchive(
                archivePath,
                named?.Destination ?? ResolveWindRoseSaveProfilesPath(),
                cancellationToken);
            var selectedWorld = await worldCoordinator.TryReadSelectedAsync(
                cancellationToken).ConfigureAwait(false);
            var inspection = await WorldImportSettingsInspector.InspectAsync(
                profile,
                WorldImportSourceFormat.Archive,
                preview.SourcePath,
                preview.SelectedWorldId,
                preview.SelectedWorldName,
                preview.SelectedWorldNameAvailable,
                selectedWorld?.WorldName,
                preview.FileCount,
                preview.TotalBytes,
                cancellationToken,
                named?.Package.SettingsById.Keys.ToHashSet(StringComparer.Ordinal)
            ).ConfigureAwait(false);
            var selectedSettings = WorldImportSettingsSelectionVerifier.VerifyAndMaterialize(
                inspection, settingsSuggestionToken, applySettingIds);
            // Settings outside the binding's declared ids fail here, before any world data
            // changes.
            RequireDeclaredImportedSettings(named, selectedSettings);
            EnsureSettingsApplyAvailableBeforeImport(
                WithImportedWorldName(
                    named,
                    selectedSettings,
                    preview.SelectedWorldName));
            EnsureNoWindRoseProcessRunning();
            named?.EnsureStopped();
            // Cleared so the check after the copy depends only on what the selection callback
            // records.
            selectedWorld = null;
            var imported = RequireWindRoseStore().ImportArchive(
                profile.Id,
                archivePath,
                named?.Destination ?? ResolveWindRoseSaveProfilesPath(),
                () =>
                {
                    EnsureNoWindRoseProcessRunning();
                    named?.EnsureStopped();
                },
                selected => selectedWorld = worldCoordinator
                    .SelectAsync(selected, CancellationToken.None)
                    .GetAwaiter().GetResult(),
                cancellationToken);
            // Same post-publication check as the directory import. The world ids must match
            // without regard to case, or the import is reported as failed.
            if (selectedWorld is null
                || !selectedWorld.WorldIslandId.Equals(
                    imported.SelectedWorldId, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(
                    "WindRose's authoritative selected world was not available "
                    + "after the archive import publication.");
            }
            _logger.LogInformation(
                "Imported WindRose SaveProfiles archive containing {WorldCount} world(s) and {FileCount} file(s) for profile {ProfileId}",
                imported.ActiveWorldCount,
                imported.FilesCopied,
                profile.Id);
            // Gets both the original preview and the world snapshot, so the archive can be
            // compared again after the copy.
            var settingsApplyResult = await ApplyFrozenArchiveSettingsAfterWorldCommitAsync(
                profile,
                archivePath,
                preview,
                imported,
                selectedWorld,
                selectedWorld?.WorldName,
                settingsSuggestionToken,
                applySettingIds,
                selectedSettings,
                cancellationToken,
                named).ConfigureAwait(false);
            return new WorldArchiveImportResult(
                imported.SourcePath,
                imported.DestinationPath,
                imported.ActiveWorldCount,
                imported.FilesCopied,
                imported.BytesCopied,
                null,
                imported.SafetyBackupId,
                selectedWorld.WorldName,
                settingsApplyResult);
        }
        catch (Exception exception) when (IsInvalidMigrationInput(exception))
        {
            throw new CoreKeeperMigrationException(
                "The WindRose SaveProfiles ZIP could not be imported safely.", exception);
        }
    }

    /// <summary>
    /// Applies the chosen settings after an archive import only if a fresh preview of the same
    /// archive still matches the copy that was made. Otherwise it returns a Failed status.
    /// </summary>
    private async Task<WorldImportSettingsApplyResult> ApplyFrozenArchiveSettingsAfterWorldCommitAsync(
        ServerProfile profile,
        string archivePath,
        WindRoseSavePreview sourcePreview,
        WindRoseSaveImportResult imported,
        WindRoseWorldSnapshot? selectedWorld,
        string? currentWorldName,
        string? settingsSuggestionToken,
        IReadOnlyList<string>? applySettingIds,
        IReadOnlyDictionary<string, string> initiallySelectedSettings,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null
    )
    {
        // With no chosen settings, no new preview is needed. The world-name entry may still be
        // added, and that alone would make the apply step run.
        if (initiallySelectedSettings.Count == 0)
        {
            return await ApplyImportedSettingsAfterWorldCommitAsync(
                profile,
                WithImportedWorldName(
                    named,
                    initiallySelectedSettings,
                    selectedWorld?.WorldName))
                .ConfigureAwait(false);
        }
        try
        {
            // The archive is previewed again after the copy, so any change to the ZIP since the
            // first preview can be detected.
            var frozenPreview = RequireWindRoseStore()
                .PreviewImportArchive(
                    archivePath,
                    named?.Destination ?? ResolveWindRoseSaveProfilesPath(),
                    cancellationToken);
            // Both the first preview and the fresh one must match the copy: id, world count, file
            // count, byte count and, when available, the name.
            if (!FrozenWindRoseImportMatchesPreview(sourcePreview, imported)
                || !FrozenWindRoseImportMatchesPreview(frozenPreview, imported))
            {
                return SettingsSourceChangedAfterWorldCommit(
                    profile.Id,
                    initiallySelectedSettings.Count);
            }
            // The inspection uses the copied id and counts and marks the world name as available,
            // since the copy has already confirmed it.
            var currentInspection =
                await WorldImportSettingsInspector.InspectAsync(
                    profile,
                    WorldImportSourceFormat.Archive,
                    frozenPreview.SourcePath,
                    imported.SelectedWorldId,
                    selectedWorld.WorldName,
                    true,
                    currentWorldName,
                    imported.FilesCopied,
                    imported.BytesCopied,
                    cancellationToken,
                    named?.Package.SettingsById.Keys.ToHashSet(StringComparer.Ordinal)
                ).ConfigureAwait(false);
            // Verifying the original token against the new inspection fails when the settings
            // document in the ZIP no longer matches the token.
            var currentSettings =
                WorldImportSettingsSelectionVerifier.VerifyAndMaterialize(
                    currentInspection,
                    settingsSuggestionToken,
                    applySettingIds);
            // The imported world name, not the coordinator's, is used for the added world-name
            // entry.
            return await ApplyImportedSettingsAfterWorldCommitAsync(
                profile,
                WithImportedWorldName(
                    named,
                    currentSettings,
                    imported.SelectedWorldName))
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (
            exception is InvalidDataException or IOException
                or UnauthorizedAccessException)
        {
            // These listed failures are logged and turned into a Failed status. Other exception
            // types propagate to the caller.
            _logger.LogWarning(
                exception,
                "WindRose archive settings evidence changed after world publication "
                    + "for profile {ProfileId}; saved settings were not applied",
                profile.Id);
            return SettingsSourceChangedAfterWorldCommit(
                profile.Id,
                initiallySelectedSettings.Count);
        }
    }

    /// <summary>
    /// Does nothing without a binding. With one, a single undeclared key makes the whole selection
    /// fail.
    /// </summary>
    private static void RequireDeclaredImportedSettings(
        NamedSaveProviderBinding? named,
        IReadOnlyDictionary<string, string> settings
    )
    {
        if (named is not null
            && settings.Keys.Any(key => !named.Package.SettingsById.ContainsKey(key)))
        {
            throw new NotSupportedException(
                "The selected import setting is not declared by the installed signed adapter.");
        }
    }

    /// <summary>
    /// Adds a world-name entry only when the adapter declares that id. For example, with the choice
    /// {"difficulty"="hard"} and a declared world-name, the result also holds "world-name" mapped
    /// to the imported name.
    /// </summary>
    private static IReadOnlyDictionary<string, string> WithImportedWorldName(
        NamedSaveProviderBinding? named,
        IReadOnlyDictionary<string, string> settings,
        string? worldName
    )
    {
        if (named?.Package.SettingsById.ContainsKey("world-name") != true)
        {
            return settings;
        }
        // A copy is made with ordinal keys, so the caller's dictionary is left unchanged. An
        // existing world-name entry is overwritten by the imported name.
        return new Dictionary<string, string>(
            settings,
            StringComparer.Ordinal)
        {
            ["world-name"] = worldName!,
        };
    }

    /// <summary>
    /// Previews a ZIP for Conan, Valheim or Icarus through the store that was passed in. These
    /// handlers offer no settings, so the settings slot is always null.
    /// </summary>
    private async Task<WorldArchivePreviewResult> PreviewArchiveReviewedAsync(
        ServerProfile profile,
        string archivePath,
        ReviewedGameSaveBackupStore store,
        string destination,
        Action ensureStopped,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null
    )
    {
        // Profiles without a binding must pass the built-in validator for their game. With a
        // binding, only the stop action is checked.
        if (named is null)
        {
            ValidateReviewedProfile(profile);
        }
        ensureStopped();
        try
        {
            // The stop action runs before this call, so a running server is reported before the
            // archive is opened.
            var preview = store.PreviewImportArchive(
                archivePath,
                destination,
                cancellationToken);
            return new(
                preview.SourcePath,
                preview.DestinationPath,
                preview.ActiveWorldCount,
                preview.FileCount,
                preview.TotalBytes,
                preview.WillCreateSafetyBackup,
                preview.ExistingDestinationFileCount,
                null,
                preview.SelectedWorldName);
        }
        catch (Exception exception) when (IsInvalidMigrationInput(exception))
        {
            throw new CoreKeeperMigrationException(
                $"The selected ZIP is not a safe {profile.Package.DisplayName} world archive.",
                exception);
        }
    }

    /// <summary>
    /// Maps each reviewed store preview to a summary with the given layout and a null settings
    /// preview, then logs the count along with the package id.
    /// </summary>
    private async Task<WorldMigrationDiscoveryResult> DiscoverReviewedAsync(
        ServerProfile profile,
        string searchDirectory,
        ReviewedGameSaveBackupStore store,
        string destination,
        CoreKeeperMigrationSourceLayout layout,
        Action ensureStopped,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null
    )
    {
        if (named is null)
        {
            ValidateReviewedProfile(profile);
        }
        ensureStopped();
        try
        {
            // ToArray runs the mapping here, inside the try, so errors from the store are caught
            // and wrapped by the handler below.
            var summaries = store.DiscoverImportSources(
                searchDirectory,
                destination,
                cancellationToken).Select(preview => new WorldMigrationSourceSummary(
                preview.SourcePath,
                layout,
                preview.ActiveWorldCount,
                preview.FileCount,
                preview.TotalBytes,
                preview.WillCreateSafetyBackup,
                preview.ExistingDestinationFileCount,
                null,
                preview.SelectedWorldName)).ToArray();
            _logger.LogInformation(
                "Discovered {SourceCount} reviewed {PackageId} save source(s) for profile {ProfileId}",
                summaries.Length,
                profile.Package.PackageId,
                profile.Id);
            return new(summaries, destination);
        }
        catch (Exception exception) when (IsInvalidMigrationInput(exception))
        {
            throw new CoreKeeperMigrationException(
                $"The selected directory could not be inspected safely for {profile.Package.DisplayName} world data.",
                exception);
        }
    }

    /// <summary>
    /// Copies a reviewed directory. For Valheim it then syncs the world-name setting to the
    /// imported world.
    /// </summary>
    private async Task<WorldMigrationImportResult> ImportReviewedAsync(
        ServerProfile profile,
        string sourceDirectory,
        ReviewedGameSaveBackupStore store,
        string destination,
        Action ensureStopped,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null
    )
    {
        if (named is null)
        {
            ValidateReviewedProfile(profile);
        }
        // Runs once up front. The same action is also passed to the store, so the store can run it
        // again before it publishes the copy.
        ensureStopped();
        try
        {
            var imported = store.ImportDirectory(
                profile.Id,
                sourceDirectory,
                destination,
                ensureStopped,
                cancellationToken);
            _logger.LogInformation(
                "Imported {WorldCount} reviewed {PackageId} world(s), {FileCount} file(s), and {ByteCount} byte(s) for profile {ProfileId}; safety backup created: {SafetyBackupCreated}",
                imported.ActiveWorldCount,
                profile.Package.PackageId,
                imported.FilesCopied,
                imported.BytesCopied,
                profile.Id,
                imported.SafetyBackupId is not null);
            // Stays null for Conan and Icarus, so their results report no settings outcome.
            WorldImportSettingsApplyResult? settingsApplyResult = null;
            if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.ValheimWorldSet))
            {
                // The physical filename is the authoritative source for Valheim's server world
                // name. Do not leave a reviewed world-name setting pointing at the old world.
                settingsApplyResult = await ApplyImportedValheimWorldNameAsync(
                    profile,
                    imported.SelectedWorldName,
                    cancellationToken,
                    named).ConfigureAwait(false);
            }
            // The sixth slot is null because reviewed stores identify the safety backup by id.
            return new(
                imported.SourcePath,
                imported.DestinationPath,
                imported.ActiveWorldCount,
                imported.FilesCopied,
                imported.BytesCopied,
                null,
                imported.SafetyBackupId,
                imported.SelectedWorldName,
                settingsApplyResult);
        }
        catch (Exception exception) when (IsInvalidMigrationInput(exception))
        {
            throw new CoreKeeperMigrationException(
                $"The selected {profile.Package.DisplayName} world directory could not be imported safely.",
                exception);
        }
    }

    /// <summary>
    /// The archive counterpart of ImportReviewedAsync, with the same stop checks and the same
    /// Valheim world-name sync.
    /// </summary>
    private async Task<WorldArchiveImportResult> ImportArchiveReviewedAsync(
        ServerProfile profile,
        string archivePath,
        ReviewedGameSaveBackupStore store,
        string destination,
        Action ensureStopped,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null
    )
    {
        if (named is null)
        {
            ValidateReviewedProfile(profile);
        }
        ensureStopped();
        try
        {
            var imported = store.ImportArchive(
                profile.Id,
                archivePath,
                destination,
                ensureStopped,
                cancellationToken);
            _logger.LogInformation(
                "Imported reviewed {PackageId} archive containing {WorldCount} world(s) and {FileCount} files for profile {ProfileId}",
                profile.Package.PackageId,
                imported.ActiveWorldCount,
                imported.FilesCopied,
                profile.Id);
            WorldImportSettingsApplyResult? settingsApplyResult = null;
            // Only a Valheim selection syncs the world name after an archive import.
            if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.ValheimWorldSet))
            {
                settingsApplyResult = await ApplyImportedValheimWorldNameAsync(
                    profile,
                    imported.SelectedWorldName,
                    cancellationToken,
                    named).ConfigureAwait(false);
            }
            return new(
                imported.SourcePath,
                imported.DestinationPath,
                imported.ActiveWorldCount,
                imported.FilesCopied,
                imported.BytesCopied,
                null,
                imported.SafetyBackupId,
                imported.SelectedWorldName,
                settingsApplyResult);
        }
        catch (Exception exception) when (IsInvalidMigrationInput(exception))
        {
            throw new CoreKeeperMigrationException(
                $"The {profile.Package.DisplayName} world ZIP could not be imported safely.",
                exception);
        }
    }

    /// <summary>
    /// Syncs the profile's world-name setting to the imported Valheim world. It returns null when
    /// the selection is not Valheim, the name is blank, there is no applier, or the binding does
    /// not declare world-name.
    /// </summary>
    private async Task<WorldImportSettingsApplyResult?> ApplyImportedValheimWorldNameAsync(
        ServerProfile profile,
        string? selectedWorldName,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null
    )
    {
        if (!NamedSaveProviderBinding.Selects(
                profile,
                named,
                GameAdapterSaveProviderKind.ValheimWorldSet)
            || string.IsNullOrWhiteSpace(selectedWorldName)
            || _importedWorldSettingsApplier is null
            || (named is not null
                && !named.Package.SettingsById.ContainsKey("world-name")))
        {
            return null;
        }
        try
        {
            await _importedWorldSettingsApplier
                .ApplyImportedValheimWorldNameWhileStoppedAsync(
                    profile,
                    selectedWorldName,
                    cancellationToken).ConfigureAwait(false);
            // Reports one applied setting, since only the world name is written.
            return new(WorldImportSettingsApplyStatus.Applied, 1);
        }
        catch (OperationCanceledException)
            when (cancellationToken.IsCancellationRequested)
        {
            // A cancellation is rethrown only when this call's own token asked for it. Other
            // cancellations fall through to the handlers below.
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException
                or InvalidOperationException or IOException)
        {
            // Logs only the exception type name. The world data stays imported and the result
            // reports one failed setting.
            _logger.LogWarning(
                "Valheim world data was imported, but the reviewed filename could "
                + "not be synchronized to profile {ProfileId} ({FailureType}).",
                profile.Id,
                exception.GetType().Name);
            return new(WorldImportSettingsApplyStatus.Failed, 1);
        }
    }

    /// <summary>
    /// Checks profiles in this order: Conan, then Valheim, then Icarus. Anything else is rejected,
    /// since the reviewed paths serve only those three.
    /// </summary>
    private static void ValidateReviewedProfile(ServerProfile profile)
    {
        if (ConanSaveSupport.Applies(profile))
        {
            ServerProfileValidator.ValidateAndThrow(profile);
            return;
        }
        if (TrustedServerProfile.IsValheim(profile))
        {
            ReviewedGameProfileValidator.ValidateValheim(profile);
            return;
        }
        if (TrustedServerProfile.IsIcarus(profile))
        {
            ReviewedGameProfileValidator.ValidateIcarus(profile);
            return;
        }
        throw new InvalidDataException(
            "The reviewed save provider received the wrong package profile.");
    }

    /// <summary>
    /// Returns null when there is no token or no suggestions. A token with zero suggestions
    /// therefore offers no settings to the client.
    /// </summary>
    private static WorldImportSettingsPreview? ToContract(
        ReviewedWorldImportSettingsInspection inspection
    ) => inspection.Token is null || inspection.Suggestions.Count == 0
        ? null
        : new(inspection.Token, inspection.Suggestions.Select(
            suggestion => new WorldImportSettingSuggestion(
                suggestion.SettingId,
                suggestion.DisplayName,
                suggestion.Value,
                suggestion.IsSensitive,
                suggestion.EmptyValueDescription)).ToArray());

    /// <summary>
    /// A null token with an empty or null list passes. Any token, even with an empty list, is
    /// refused.
    /// </summary>
    private static void RejectUnsupportedSettingsSelection(
        string? settingsSuggestionToken,
        IReadOnlyList<string>? applySettingIds
    )
    {
        if (settingsSuggestionToken is not null
            || applySettingIds is {Count: > 0})
        {
            throw new InvalidDataException(
                "The selected game world format does not carry a reviewed server-settings document.");
        }
    }

    /// <summary>
    /// Runs before the copy, so a host without an applier refuses the request while the world is
    /// still unchanged.
    /// </summary>
    private void EnsureSettingsApplyAvailableBeforeImport(
        IReadOnlyDictionary<string, string> selectedSettings
    )
    {
        if (selectedSettings.Count > 0 && _importedWorldSettingsApplier is null)
        {
            throw new InvalidOperationException(
                "Imported settings cannot be applied by this service host. No world data was changed; retry without selecting settings.");
        }
    }

    /// <summary>
    /// Applies the chosen WindRose settings after the world is written and turns every outcome into
    /// a status instead of an exception.
    /// </summary>
    private async Task<WorldImportSettingsApplyResult> ApplyImportedSettingsAfterWorldCommitAsync(
        ServerProfile profile,
        IReadOnlyDictionary<string, string> selectedSettings
    )
    {
        // An empty selection reports NotRequested with zero settings and never touches the
        // applier.
        if (selectedSettings.Count == 0)
        {
            return new(WorldImportSettingsApplyStatus.NotRequested, 0);
        }
        try
        {
            // A non-empty selection gets here only after EnsureSettingsApplyAvailableBeforeImport
            // passed for a non-empty selection, which guarantees an applier.
            // CancellationToken.None keeps the settings transaction from being cut short after the
            // world has been written.
            await _importedWorldSettingsApplier!
                .ApplyImportedWindRoseSettingsWhileStoppedAsync(
                    profile,
                    selectedSettings,
                    CancellationToken.None)
                .ConfigureAwait(false);
            return new(WorldImportSettingsApplyStatus.Applied, selectedSettings.Count);
        }
        catch (WindRoseSettingsRecoveryRequiredException exception)
        {
            // A failure that needs recovery gets its own status, so the caller can tell it apart
            // from a plain failed apply.
            _logger.LogError(
                "WindRose world import completed, but the selected settings outcome requires local recovery for profile {ProfileId} ({ExceptionType})",
                profile.Id,
                exception.GetType().Name);
            return new(
                WorldImportSettingsApplyStatus.RecoveryRequired,
                selectedSettings.Count);
        }
        catch (Exception exception)
        {
            // Every other exception, including cancellation, becomes Failed. Only the type name is
            // logged.
            _logger.LogWarning(
                "WindRose world import completed, but the selected settings transaction was rolled back for profile {ProfileId} ({ExceptionType})",
                profile.Id,
                exception.GetType().Name);
            return new(WorldImportSettingsApplyStatus.Failed, selectedSettings.Count);
        }
    }

    /// <summary>
    /// The directory counterpart of the archive check: the source must still match the copy, the
    /// settings are checked again, and only then are they applied.
    /// </summary>
    private async Task<WorldImportSettingsApplyResult>
        ReverifyAndApplyImportedDirectorySettingsAsync(
            ServerProfile profile,
            WindRoseSavePreview initialPreview,
            WindRoseSaveImportResult imported,
            string? currentWorldName,
            string? settingsSuggestionToken,
            IReadOnlyList<string>? applySettingIds,
            IReadOnlyDictionary<string, string> initiallySelectedSettings,
            NamedSaveProviderBinding? named = null
        )
    {
        // With no chosen settings there is nothing to check again. Only a declared world-name
        // entry may be added and applied.
        if (initiallySelectedSettings.Count == 0)
        {
            return await ApplyImportedSettingsAfterWorldCommitAsync(
                profile,
                WithImportedWorldName(
                    named,
                    initiallySelectedSettings,
                    imported.SelectedWorldName))
                .ConfigureAwait(false);
        }
        try
        {
            // The first preview must already match the copy before the source is read again.
            if (!FrozenWindRoseImportMatchesPreview(initialPreview, imported))
            {
                return SettingsSourceChangedAfterWorldCommit(
                    profile.Id,
                    initiallySelectedSettings.Count);
            }
            // The source directory is previewed again against the same destination, without a
            // token, so the check runs to completion.
            var frozenPreview = RequireWindRoseStore().PreviewImportDirectory(
                initialPreview.SourcePath,
                initialPreview.DestinationPath,
                CancellationToken.None);
            if (!FrozenWindRoseImportMatchesPreview(frozenPreview, imported))
            {
                return SettingsSourceChangedAfterWorldCommit(
                    profile.Id,
                    initiallySelectedSettings.Count);
            }
            // The inspection uses the fresh preview's name and counts and the copied world id.
            var currentInspection =
                await WorldImportSettingsInspector.InspectAsync(
                    profile,
                    WorldImportSourceFormat.Directory,
                    frozenPreview.SourcePath,
                    imported.SelectedWorldId,
                    frozenPreview.SelectedWorldName,
                    frozenPreview.SelectedWorldNameAvailable,
                    currentWorldName,
                    frozenPreview.FileCount,
                    frozenPreview.TotalBytes,
                    CancellationToken.None,
                    named?.Package.SettingsById.Keys.ToHashSet(StringComparer.Ordinal)
                )
                    .ConfigureAwait(false);
            var currentSettings =
                WorldImportSettingsSelectionVerifier.VerifyAndMaterialize(
                    currentInspection,
                    settingsSuggestionToken,
                    applySettingIds);
            // A verified selection with a different number of settings counts as a changed source.
            // For example, 3 chosen settings against 2 still offered means nothing is applied.
            if (currentSettings.Count != initiallySelectedSettings.Count)
            {
                return SettingsSourceChangedAfterWorldCommit(
                    profile.Id,
                    initiallySelectedSettings.Count);
            }
            return await ApplyImportedSettingsAfterWorldCommitAsync(
                profile,
                WithImportedWorldName(
                    named,
                    currentSettings,
                    imported.SelectedWorldName))
                .ConfigureAwait(false);
        }
        catch (Exception exception)
            when (exception is InvalidDataException or IOException
                or UnauthorizedAccessException
                or ArgumentException)
        {
            // Logs only the type name and returns Failed with the original selection count.
            _logger.LogWarning(
                "WindRose world import completed, but its reviewed settings source changed before the frozen import could be reverified for profile {ProfileId} ({ExceptionType}); selected settings were not applied",
                profile.Id,
                exception.GetType().Name);
            return new(
                WorldImportSettingsApplyStatus.Failed,
                initiallySelectedSettings.Count);
        }
    }

    /// <summary>
    /// Logs the mismatch and returns Failed with the number of settings that were chosen, so the
    /// result shows how many were left unapplied.
    /// </summary>
    private WorldImportSettingsApplyResult SettingsSourceChangedAfterWorldCommit(
        Guid profileId,
        int selectedSettingCount
    )
    {
        _logger.LogWarning(
            "WindRose world import completed, but its reviewed settings source no longer matched the frozen imported selection for profile {ProfileId}; selected settings were not applied",
            profileId);
        return new(WorldImportSettingsApplyStatus.Failed, selectedSettingCount);
    }

    /// <summary>
    /// Compares the world id without regard to case ("ABC" equals "abc") and checks the world, file
    /// and byte counts. The name is compared exactly, with case, and only when the preview says it
    /// is available.
    /// </summary>
    private static bool FrozenWindRoseImportMatchesPreview(
        WindRoseSavePreview preview,
        WindRoseSaveImportResult imported
    ) => string.Equals(
            preview.SelectedWorldId,
            imported.SelectedWorldId,
            StringComparison.OrdinalIgnoreCase)
        && preview.ActiveWorldCount == imported.ActiveWorldCount
        && preview.FileCount == imported.FilesCopied
        && preview.TotalBytes == imported.BytesCopied
        && (!preview.SelectedWorldNameAvailable
            || string.Equals(
                preview.SelectedWorldName,
                imported.SelectedWorldName,
                StringComparison.Ordinal));

    /// <summary>
    /// Creates the shared staging parent, confirms that its path stays under the root without
    /// passing through reparse points, and returns a new GUID-named child path. That child folder
    /// is not created here.
    /// </summary>
    private string GetArchiveStagingDirectory()
    {
        var uploads = _paths.ResolveRootRelative("Data/Uploads/WorldArchiveStaging");
        Directory.CreateDirectory(uploads);
        EnsureNoReparseTraversal(_paths.RootDirectory, uploads);
        return Path.Combine(uploads, Guid.NewGuid().ToString("N"));
    }

    /// <summary>
    /// The target must lie under the root. The root and each path part below it are then checked in
    /// turn for the reparse-point attribute.
    /// </summary>
    private static void EnsureNoReparseTraversal(string rootDirectory, string targetDirectory)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDirectory));
        var target = Path.TrimEndingDirectorySeparator(Path.GetFullPath(targetDirectory));
        var relative = Path.GetRelativePath(root, target);
        // A target on another volume gives a fully qualified relative path, and a target above the
        // root gives ".." or a path starting with "..\". Both throw. A directory named "..foo" is
        // not caught by this test.
        if (Path.IsPathFullyQualified(relative)
            || relative.Equals("..", StringComparison.Ordinal)
            || relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
        {
            throw new CoreKeeperMigrationException(
                "Peldedex's archive staging path escaped the portable root.");
        }

        var current = root;
        if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
        {
            throw new CoreKeeperMigrationException(
                "Peldedex's archive staging path cannot traverse a reparse point.");
        }
        // Example: root C:\P and target C:\P\Data\Uploads\WorldArchiveStaging are checked at
        // C:\P\Data, then C:\P\Data\Uploads, then the staging folder. GetAttributes relies on the
        // parent having been created first.
        foreach (var component in relative.Split(
            [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar],
            StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, component);
            if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new CoreKeeperMigrationException(
                    "Peldedex's archive staging path cannot traverse a reparse point.");
            }
        }
    }

    /// <summary>
    /// Deletes only when the folder exists and is not itself a reparse point. IO and access errors
    /// are swallowed, so a cleanup failure does not replace the operation's result or its original
    /// exception.
    /// </summary>
    private static void TryDeleteArchiveStaging(string staging)
    {
        try
        {
            if (Directory.Exists(staging)
                && (File.GetAttributes(staging) & FileAttributes.ReparsePoint) == 0)
            {
                Directory.Delete(staging, recursive: true);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Loads the profile and checks that some handler supports it before any stopped-server work
    /// starts. An unknown id throws KeyNotFoundException.
    /// </summary>
    private async Task<ServerProfile> LoadTrustedProfileAsync(Guid profileId, CancellationToken cancellationToken)
    {
        var profile = await _profileStore.GetAsync(profileId, cancellationToken)
            ?? throw new KeyNotFoundException("The requested server profile was not found.");
        // A schema-v2 profile returns the resolver's profile without the supported-game test
        // below. Without a resolver it throws InvalidOperationException.
        if (profile.SchemaVersion == 2)
        {
            return (await (_runtimeProfileResolver
                ?? throw new InvalidOperationException(
                    "Schema-v2 world import requires the signed adapter runtime resolver."))
                .ResolveAsync(profile, cancellationToken)
                .ConfigureAwait(false)).Profile;
        }
        // Other schema versions must pass the built-in validation. After that, any one match among
        // the game tests and the two provider resolutions is enough.
        TrustedServerProfile.Validate(profile);
        if (!TrustedServerProfile.IsCoreKeeper(profile)
            && !TrustedServerProfile.IsWindRose(profile)
            && !TrustedServerProfile.IsValheim(profile)
            && !TrustedServerProfile.IsIcarus(profile)
            && !ConanSaveSupport.Applies(profile)
            && await _starRupture.ResolveAsync(profile, cancellationToken)
                .ConfigureAwait(false) is null
            && await _portable.ResolveAsync(profile, cancellationToken)
                .ConfigureAwait(false) is null)
        {
            throw UnsupportedWorldProvider(profile);
        }
        return profile;
    }

    /// <summary>
    /// Creates the exception without throwing it. Callers write the throw themselves, so the error
    /// text stays the same on every path.
    /// </summary>
    private static NotSupportedException UnsupportedWorldProvider(ServerProfile profile) =>
        new(
            $"World import is not enabled until {profile.Package.DisplayName} has a reviewed package-specific world provider.");

    /// <summary>
    /// Used for Core Keeper paths without a binding destination. A schema-v1 profile must pass Core
    /// Keeper validation, and any other schema throws before the arguments are read.
    /// </summary>
    internal string ResolveDataPath(ServerProfile profile)
    {
        if (profile.SchemaVersion == 1)
        {
            TrustedCoreKeeperProfile.ValidateAndRead(profile);
        }
        else
        {
            throw new InvalidDataException(
                "Legacy save-root lookup cannot accept a schema-v2 profile.");
        }
        // Walks adjacent pairs and stops one short of the end, so the last argument can only be a
        // value. For example, [-batchmode, -datapath, Data/CK] matches the pair at indexes 1 and
        // 2. The first match wins.
        for (var index = 0; index < profile.Launch.Arguments.Count - 1; index++)
        {
            var key = profile.Launch.Arguments[index];
            var value = profile.Launch.Arguments[index + 1];
            // The key must be a literal "-datapath" in exact case, and the value must be a
            // root-relative path. "-DataPath" would not match.
            if (key.Kind == LaunchArgumentKind.Literal
                && string.Equals(key.Value, "-datapath", StringComparison.Ordinal)
                && value.Kind == LaunchArgumentKind.PeldedexRootRelativePath)
            {
                return _paths.ResolveRootRelative(value.Value);
            }
        }

        // Thrown when no pair matched, including for an argument list with fewer than two entries.
        throw new InvalidDataException("The trusted Core Keeper profile has no root-relative data path.");
    }

    /// <summary>
    /// Checks every Core Keeper server process on the host, so another profile's running server
    /// also blocks the import.
    /// </summary>
    private void EnsureNoCoreKeeperProcessRunning()
    {
        if (_processQuery.IsAnyServerRunning())
        {
            throw new InvalidOperationException(
                "Stop every CoreKeeperServer process on this Windows host before discovering or importing worlds.");
        }
    }

    /// <summary>
    /// The fixed SaveProfiles location under the root, used when a WindRose call has no binding
    /// destination.
    /// </summary>
    private string ResolveWindRoseSaveProfilesPath() => _paths.ResolveRootRelative(
        "Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/Saved/SaveProfiles");

    private WindRoseSaveBackupStore RequireWindRoseStore() =>
        _windRoseSaveStore
        ?? throw new InvalidOperationException(
            "WindRose world import support is unavailable in this service host.");

    /// <summary>
    /// A missing query throws, rather than assuming nothing is running, before the host-wide
    /// running check.
    /// </summary>
    private void EnsureNoWindRoseProcessRunning()
    {
        if (_windRoseProcessQuery is null)
        {
            throw new InvalidOperationException(
                "WindRose process verification is unavailable in this service host.");
        }
        if (_windRoseProcessQuery.IsAnyServerRunning())
        {
            throw new InvalidOperationException(
                "Stop every WindRose server process on this Windows host before discovering or importing SaveProfiles world data.");
        }
    }

    /// <summary>
    /// Valheim's legacy destination is the -savedir value resolved under the root, with
    /// worlds_local added. Schema v2 is refused, and the profile must pass Valheim validation
    /// first.
    /// </summary>
    private string ResolveValheimWorldsPath(ServerProfile profile)
    {
        if (profile.SchemaVersion != 1)
        {
            throw new InvalidDataException(
                "Legacy save-root lookup cannot accept a schema-v2 profile.");
        }
        ReviewedGameProfileValidator.ValidateValheim(profile);
        for (var index = 0; index < profile.Launch.Arguments.Count - 1; index++)
        {
            var key = profile.Launch.Arguments[index];
            var value = profile.Launch.Arguments[index + 1];
            // Uses null-conditional access on both the key and the value, and an ordinary ==
            // comparison, which is ordinal and case-sensitive for strings.
            if (key?.Kind == LaunchArgumentKind.Literal
                && key.Value == "-savedir"
                && value?.Kind == LaunchArgumentKind.PeldedexRootRelativePath)
            {
                return Path.Combine(
                    _paths.ResolveRootRelative(value.Value),
                    "worlds_local");
            }
        }
        throw new InvalidDataException(
            "The trusted Valheim profile has no root-relative save directory.");
    }

    /// <summary>
    /// The fixed Prospects folder under the root, used for Icarus when there is no binding
    /// destination.
    /// </summary>
    private string ResolveIcarusProspectsPath() => _paths.ResolveRootRelative(
        "Runtime/SteamCMD/steamapps/common/Icarus Dedicated Server/Icarus/Saved/PlayerData/DedicatedServer/Prospects");

    private ValheimSaveBackupStore RequireValheimStore() =>
        _valheimSaveStore
        ?? throw new InvalidOperationException(
            "Valheim world import support is unavailable in this service host.");

    private IcarusSaveBackupStore RequireIcarusStore() =>
        _icarusSaveStore
        ?? throw new InvalidOperationException(
            "Icarus world import support is unavailable in this service host.");

    /// <summary>
    /// Same pattern as the WindRose check: a missing query throws, then any running Valheim server
    /// on the host blocks the work.
    /// </summary>
    private void EnsureNoValheimProcessRunning()
    {
        if (_valheimProcessQuery is null)
        {
            throw new InvalidOperationException(
                "Valheim process verification is unavailable in this service host.");
        }
        if (_valheimProcessQuery.IsAnyServerRunning())
        {
            throw new InvalidOperationException(
                "Stop every valheim_server process on this Windows host before discovering or importing worlds_local data.");
        }
    }

    /// <summary>
    /// Icarus follows the same rule: a missing query or any running Icarus server stops discovery
    /// or import.
    /// </summary>
    private void EnsureNoIcarusProcessRunning()
    {
        if (_icarusProcessQuery is null)
        {
            throw new InvalidOperationException(
                "Icarus process verification is unavailable in this service host.");
        }
        if (_icarusProcessQuery.IsAnyServerRunning())
        {
            throw new InvalidOperationException(
                "Stop every Icarus server process on this Windows host before discovering or importing Prospects data.");
        }
    }

    /// <summary>
    /// Decides which exceptions the handlers rewrap as migration errors. IOException also covers
    /// its subclasses, such as DirectoryNotFoundException, FileNotFoundException and
    /// EndOfStreamException. InvalidOperationException is not in the list, so the process-check
    /// errors pass through unwrapped.
    /// </summary>
    private static bool IsInvalidMigrationInput(Exception exception) =>
        exception is CoreKeeperMigrationException or ArgumentException or DirectoryNotFoundException or
            FileNotFoundException or UnauthorizedAccessException or IOException;
}
