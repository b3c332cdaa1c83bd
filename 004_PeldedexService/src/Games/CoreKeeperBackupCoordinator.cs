/*
 * Coordinates the listing, creation, restore, download preparation and export of server save
 * backups for one profile, with one save-format store chosen per request. The profile is first
 * checked through the runtime resolver. Then each dispatcher tries the same order: the named
 * binding, the StarRupture provider, the portable provider, Conan support, and finally the four
 * named provider kinds, throwing NotSupportedException when nothing matches. Operations that write
 * data wait on one shared semaphore and run inside the supervisor's stopped-server callback, so
 * they never overlap each other. After each successful create or restore, PruneAfterSuccessAsync
 * saves a settings snapshot, trims the catalog and signals offsite sync.
 */
using System.Globalization;
using System.Text.Json;
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Migration;
using Peldedex.Core.Notifications;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Service.Activity;
using Peldedex.Service.Backups;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Firewall;
using Peldedex.Service.Hosting;
using Peldedex.Service.Supervisor;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Games;

/// <summary>
/// The nullable constructor parameters default to null, which means that feature is unavailable in
/// this host. A missing store or process query makes the matching Require or EnsureNo helper throw
/// InvalidOperationException, so nothing fails at construction. runtimeProfileResolver is required
/// by ValidateSupportedProfileAsync, so without it every create, restore and catalog load throws.
/// </summary>
internal sealed class CoreKeeperBackupCoordinator(
    PeldedexPaths paths,
    ServerProfileStore profileStore,
    GameServerSupervisor supervisor,
    CoreKeeperWorldBackupStore backupStore,
    CoreKeeperWorldMigration migration,
    ICoreKeeperProcessQuery processQuery,
    ILogger<CoreKeeperBackupCoordinator> logger,
    TimeProvider time,
    WindRoseSaveBackupStore? windRoseBackupStore = null,
    IWindRoseProcessQuery? windRoseProcessQuery = null,
    ValheimSaveBackupStore? valheimBackupStore = null,
    IValheimProcessQuery? valheimProcessQuery = null,
    IcarusSaveBackupStore? icarusBackupStore = null,
    IIcarusProcessQuery? icarusProcessQuery = null,
    WindRoseWorldDocumentCoordinator? windRoseWorldCoordinator = null,
    GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null,
    IUntrackedGameProcessQuery? portableSaveProcessQuery = null,
    SavePublicationRecoveryState? saveRecoveryState = null,
    OffsiteBackupSignal? offsiteSignal = null,
    ServerHistoryRecorder? serverHistory = null) : IAsyncDisposable
{
    /// <summary>
    /// Progress labels for CreateAsync, which reports them by 1-based step number (1 reports index
    /// 0, and so on). Adding, removing or reordering entries must match the Report calls in
    /// CreateAsync.
    /// </summary>
    internal static readonly IReadOnlyList<string> CreateSteps =
    [
        "Wait for backup access",
        "Check server stopped",
        "Check and zip world",
        "Update backup catalog"
    ];

    /// <summary>
    /// Progress labels for restore. RestoreAsync reports entries 1 to 4 with 1-based numbers. Keep
    /// the order matched to those Report calls.
    /// </summary>
    internal static readonly IReadOnlyList<string> RestoreSteps =
    [
        "Wait for backup access",
        "Check server stopped",
        "Check and restore backup",
        "Update backup catalog",
        "Check settings choice"
    ];

    /// <summary>
    /// Shares its list with the download progress type. Index 0 and 1 are reported by
    /// PrepareDownloadAsync and index 2 by CreateDownloadNameAsync, so the shared list must hold at
    /// least three entries.
    /// </summary>
    internal static readonly IReadOnlyList<string> DownloadSteps =
        DownloadOperationProgress.BackupSteps;

    /// <summary>
    /// One-permit gate that serialises CreateAsync, RestoreAsync, ExportWorldsAsync,
    /// RestoreRollbackPointAsync and TryRunExclusiveAsync within this coordinator. GetCatalogAsync
    /// and PrepareDownloadAsync do not take it. Every holder releases it in a finally block, and
    /// DisposeAsync disposes it.
    /// </summary>
    private readonly SemaphoreSlim _operations = new(1, 1);
    private readonly CoreKeeperWorldArchive _archive = new();
    private readonly GamePackageInstallationStatusStore _installationStore = new(paths);
    /// <summary>
    /// Both providers share the resolver and process query. Their ResolveAsync returns null when a
    /// profile is not theirs, which lets the dispatchers fall through to the next branch.
    /// </summary>
    private readonly StarRuptureSaveProvider _starRupture = new(paths, runtimeProfileResolver, portableSaveProcessQuery);
    private readonly PortableSaveProvider _portable = new(paths, runtimeProfileResolver, portableSaveProcessQuery);
    /// <summary>
    /// Per-backup settings snapshots keyed by profile and backup id. GetCatalogAsync reads them to
    /// set HasSettings, PruneAfterSuccessAsync writes one for the newest backup, and Prune drops
    /// entries whose backup left the catalog.
    /// </summary>
    private readonly ServerBackupSettingsStore _settings = new(paths);
    internal ServerBackupSettingsStore Settings => _settings;

    /// <summary>
    /// Composite format string whose {0} receives the profile display name. CreateAsync formats it
    /// with the invariant culture when the save directory is missing or empty.
    /// </summary>
    internal const string NoSavedWorldYetMessage =
        "{0} has no saved world yet. Start the server and let it create or load a world, then back up again.";

    /// <summary>
    /// Gets the store's catalog, then rebuilds the Backups list so each item the settings store
    /// knows for this profile carries HasSettings = true. Items without a snapshot pass through
    /// unchanged. The with expression yields a new result, so the core catalog object is not
    /// modified.
    /// </summary>
    public async Task<ServerBackupCatalogResult> GetCatalogAsync(
        Guid profileId,
        CancellationToken cancellationToken)
    {
        var catalog = await GetCatalogCoreAsync(profileId, cancellationToken).ConfigureAwait(false);
        return catalog with
        {
            Backups = [.. catalog.Backups.Select(item =>
                _settings.Has(profileId, item.BackupId)
                    ? item with { HasSettings = true }
                    : item)]
        };
    }

    /// <summary>
    /// Picks the store that owns this profile's saves and returns its catalog. StarRupture and
    /// portable catalogs also get the provider's SavePresentation attached. The branch order
    /// matches CreateSupportedAsync and ResolveBackupPathAsync, so a profile lists, creates and
    /// resolves backups from the same store.
    /// </summary>
    private async Task<ServerBackupCatalogResult> GetCatalogCoreAsync(
        Guid profileId,
        CancellationToken cancellationToken)
    {
        // Throws KeyNotFoundException for an unknown id and validates the profile against the
        // runtime resolver before any store is touched.
        var profile = await LoadTrustedProfileAsync(profileId, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        var named = await NamedSaveProviderBinding.ResolveAsync(
            paths, runtimeProfileResolver, profile, portableSaveProcessQuery, cancellationToken).ConfigureAwait(false);
        // When a named binding exists it must permit backup. Its resolved profile then replaces
        // the loaded one, so the provider checks below see the resolved form.
        named?.RequireBackup();
        profile = named?.ResolvedProfile.Profile ?? profile;
        var starRupture = await _starRupture.ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
        if (starRupture is not null)
        {
            starRupture.RequireBackup();
            return starRupture.Store.GetCatalog(profile.Id) with { SavePresentation = starRupture.Presentation };
        }

        var portable = await _portable.ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
        if (portable is not null)
        {
            portable.RequireBackup();
            return portable.Store.GetCatalog(profile.Id) with { SavePresentation = portable.Presentation };
        }

        // Conan support is tested before the named kinds, so a profile it applies to never reaches
        // them here. Its store is constructed per call over the shared paths.
        if (ConanSaveSupport.Applies(profile))
            return new ConanSaveBackupStore(paths).GetCatalog(profileId);

        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.CoreKeeperCompressedWorld))
            return backupStore.GetCatalog(profileId);

        // This store needs the binding's destination, so RequireNamed throws InvalidDataException
        // when no named binding was resolved.
        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.WindRoseRocksDb))
            return RequireWindRoseStore().GetCatalog(profileId, RequireNamed(named).Destination);

        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.ValheimWorldSet))
            return RequireValheimStore().GetCatalog(profileId);

        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.IcarusProspects))
            return RequireIcarusStore().GetCatalog(profileId);

        // Reached when no provider claimed the profile.
        throw UnsupportedBackupProvider(profile);
    }

    /// <summary>
    /// Step 1 is reported before waiting on the gate, so a caller sees progress while queued behind
    /// another operation.
    /// </summary>
    public async Task<CreateServerBackupResult> CreateAsync(
        Guid profileId,
        CancellationToken cancellationToken,
        IOperationSteps? steps = null)
    {
        steps?.Report(1, CreateSteps[0]);
        await _operations.WaitAsync(cancellationToken);
        // Set only once the supervisor actually invokes the callback. A failure before that, such
        // as an unknown profile or a running server, is rethrown without any history entry.
        ServerProfile? attempted = null;
        try
        {
            steps?.Report(2, CreateSteps[1]);
            var created = await supervisor.ExecuteServerOnlyWhileStoppedAsync(
                profileId,
                async (profile, token) =>
                {
                    // Captured first so that any later failure inside the callback is recorded as
                    // BackupFailed for this profile.
                    attempted = profile;
                    CreateServerBackupResult result;
                    try
                    {
                        steps?.Report(3, CreateSteps[2]);
                        result = await CreateSupportedAsync(profile, token).ConfigureAwait(false);
                    }
                    catch (Exception exception) when (exception is DirectoryNotFoundException || EmptySaveData.Is(exception))
                    {
                        throw new NoSavedWorldException(
                            string.Format(CultureInfo.InvariantCulture, NoSavedWorldYetMessage, profile.DisplayName), exception);
                    }
                    steps?.Report(4, CreateSteps[3]);
                    // Retention runs inside the stopped-server callback and while the gate is
                    // held, so no other backup operation can change the catalog in the meantime.
                    await PruneAfterSuccessAsync(profile.Id, result.Backup.BackupId).ConfigureAwait(false);
                    return result;
                },
                cancellationToken);
            // A Backup history entry is written only after the supervisor call returns
            // successfully.
            await RecordBackupHistoryAsync(attempted, ServerHistoryEventKind.Backup).ConfigureAwait(false);
            return created;
        }
        catch (Exception exception) when (attempted is not null && exception is not OperationCanceledException)
        {
            await RecordBackupHistoryAsync(attempted, ServerHistoryEventKind.BackupFailed).ConfigureAwait(false);
            throw;
        }
        finally
        {
            // Released on every path, including failures before the supervisor call.
            _operations.Release();
        }
    }

    /// <summary>
    /// Non-blocking variant of the gate. WaitAsync with TimeSpan.Zero returns false right away when
    /// another operation holds the permit, and the caller's busy value is returned without running
    /// the operation. The permit is released only when it was acquired.
    /// </summary>
    internal async Task<T> TryRunExclusiveAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        T busy,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        if (!await _operations.WaitAsync(TimeSpan.Zero, cancellationToken).ConfigureAwait(false))
            return busy;
        try
        {
            return await operation(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _operations.Release();
        }
    }

    /// <summary>
    /// Holds the server-only gate while capturing a safety backup and while applying.
    /// </summary>
    internal async Task<string> RestoreRollbackPointAsync(
        Guid profileId,
        Func<ServerProfile, CancellationToken, Task> apply,
        CancellationToken cancellationToken,
        Action? beforeSafetyBackup = null,
        Action? beforeApply = null)
    {
        // The gate is held across the whole sequence, so no other create, restore or export can
        // run between the safety backup and apply.
        ArgumentNullException.ThrowIfNull(apply);
        await _operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await supervisor.ExecuteServerOnlyWhileStoppedAsync(
                profileId,
                async (profile, token) =>
                {
                    // Caller hooks run right before the safety backup and right before apply, for
                    // example to report progress stages.
                    beforeSafetyBackup?.Invoke();
                    var safety = await CreateSupportedAsync(profile, token).ConfigureAwait(false);
                    // Retention runs before apply with the safety backup as the newest id, so the
                    // backup store and settings already cover it when apply starts. If apply
                    // throws, the safety backup stays in the catalog and the exception propagates.
                    await PruneAfterSuccessAsync(profile.Id, safety.Backup.BackupId).ConfigureAwait(false);
                    beforeApply?.Invoke();
                    await apply(profile, token).ConfigureAwait(false);
                    // The returned id is the safety backup, which is the point a caller can
                    // restore to.
                    return safety.Backup.BackupId;
                },
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _operations.Release();
        }
    }

    /// <summary>
    /// Does nothing when no profile was captured or no history recorder was supplied. Otherwise it
    /// records the event with the current UTC time from the injected TimeProvider.
    /// </summary>
    private Task RecordBackupHistoryAsync(ServerProfile? profile, ServerHistoryEventKind kind) =>
        profile is null || serverHistory is null
            ? Task.CompletedTask
            : serverHistory.RecordEventAsync(
                profile.Id, profile.DisplayName, profile.Package.PackageId, kind, time.GetUtcNow(), null);

    /// <summary>
    /// Restores one backup into the profile's save location while the server is held stopped. The
    /// gate is held throughout.
    /// </summary>
    public async Task<RestoreServerBackupResult> RestoreAsync(
        RestoreServerBackupPayload payload,
        CancellationToken cancellationToken,
        IOperationSteps? steps = null)
    {
        steps?.Report(1, RestoreSteps[0]);
        await _operations.WaitAsync(cancellationToken);
        try
        {
            steps?.Report(2, RestoreSteps[1]);
            return await supervisor.ExecuteServerOnlyWhileStoppedAsync(
                payload.ProfileId,
                async (profile, token) =>
                {
                    steps?.Report(3, RestoreSteps[2]);
                    var result = await RestoreSupportedAsync(
                        profile,
                        payload.BackupId,
                        payload.SelectedWorldId,
                        token).ConfigureAwait(false);
                    steps?.Report(4, RestoreSteps[3]);
                    // The safety backup id, which may be null when the store created none, is
                    // passed as newest, so settings are saved only when one exists. The restored
                    // id is also passed so retention can keep the backup that was just restored.
                    await PruneAfterSuccessAsync(
                        profile.Id, result.SafetyBackupId, payload.BackupId).ConfigureAwait(false);
                    return result;
                },
                cancellationToken);
        }
        finally
        {
            _operations.Release();
        }
    }

    /// <summary>
    /// Runs without the gate: it only reads the catalog and the archive path.
    /// </summary>
    public async Task<PrepareBackupDownloadResult> PrepareDownloadAsync(
        PrepareBackupDownloadPayload payload,
        CancellationToken cancellationToken,
        IOperationSteps? steps = null)
    {
        ArgumentNullException.ThrowIfNull(payload);

        steps?.Report(1, DownloadSteps[0]);
        var profile = await LoadTrustedProfileAsync(payload.ProfileId, cancellationToken);
        // The path is resolved through the same store dispatch as the catalog. The catalog lookup
        // then confirms the id is listed: SingleOrDefault uses ordinal comparison and throws
        // FileNotFoundException when the id is absent.
        var path = await ResolveBackupPathAsync(profile, payload.BackupId, cancellationToken).ConfigureAwait(false);
        var catalog = await GetCatalogAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        var backup = catalog.Backups.SingleOrDefault(candidate =>
            string.Equals(candidate.BackupId, payload.BackupId, StringComparison.Ordinal))
            ?? throw new FileNotFoundException("The selected backup was not found in Peldedex's trusted catalog.");
        // Converts the archive path to a root-relative form with forward slashes. Example: root
        // C:\R and path C:\R\Data\b.zip give "Data/b.zip". A path outside the root gives a "../"
        // prefix. A path on another drive gives back a fully qualified path. Both of those cases
        // are rejected.
        var root = Path.GetRelativePath(paths.RootDirectory, path).Replace('\\', '/');
        if (root.StartsWith("../", StringComparison.Ordinal) || Path.IsPathFullyQualified(root))
            throw new InvalidDataException("The selected backup escaped Peldedex's portable root.");
        steps?.Report(2, DownloadSteps[1]);
        var descriptor = await GameServerSupervisor.DescribeDownloadAsync(
            path, root, "application/zip", cancellationToken);
        // The descriptor's file name is replaced with a catalog-aware name, and every other field
        // comes from DescribeDownloadAsync.
        descriptor = descriptor with
        {
            FileName = await CreateDownloadNameAsync(profile, backup, catalog, cancellationToken, steps).ConfigureAwait(false)
        };
        return new PrepareBackupDownloadResult(descriptor);
    }

    /// <summary>
    /// Creates a fresh backup while the server is stopped and returns it as a download descriptor.
    /// The gate is held from creation through naming and retention.
    /// </summary>
    public async Task<ExportWorldsResult> ExportWorldsAsync(
        ExportWorldsPayload payload,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(payload);

        await _operations.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Only creation and path resolution happen inside the stopped-server window.
            // Describing and naming the archive run after the supervisor returns, but still under
            // the gate.
            var (profile, created, path) = await supervisor.ExecuteServerOnlyWhileStoppedAsync(
                payload.ProfileId,
                async (profile, token) =>
                {
                    var created = await CreateSupportedAsync(profile, token).ConfigureAwait(false);
                    var path = await ResolveBackupPathAsync(profile, created.Backup.BackupId, token).ConfigureAwait(false);
                    return (profile, created, path);
                },
                cancellationToken).ConfigureAwait(false);
            // Same root-containment check as PrepareDownloadAsync. If it throws, the backup
            // already exists but retention for it is skipped.
            var root = Path.GetRelativePath(paths.RootDirectory, path).Replace('\\', '/');
            if (root.StartsWith("../", StringComparison.Ordinal) || Path.IsPathFullyQualified(root))
                throw new InvalidDataException("The reviewed world export escaped Peldedex's portable root.");

            var archive = await GameServerSupervisor.DescribeDownloadAsync(
                path,
                root,
                "application/zip",
                cancellationToken).ConfigureAwait(false);
            // The catalog is read after creation, so the new backup is in the list passed to the
            // download name builder.
            var catalog = await GetCatalogAsync(profile.Id, cancellationToken).ConfigureAwait(false);
            archive = archive with
            {
                FileName = await CreateDownloadNameAsync(
                    profile, created.Backup, catalog, cancellationToken).ConfigureAwait(false)
            };
            // Retention runs after naming, so the name was derived from the catalog before any
            // older backups were removed.
            await PruneAfterSuccessAsync(profile.Id, created.Backup.BackupId).ConfigureAwait(false);
            return new ExportWorldsResult(archive, created.Backup);
        }
        finally
        {
            _operations.Release();
        }
    }

    /// <summary>
    /// Post-success bookkeeping. It uses CancellationToken.None throughout, so a cancelled request
    /// cannot stop it halfway after the backup work has finished. Failures in the settings and
    /// retention stages are logged rather than thrown, so the caller's result stands.
    /// </summary>
    internal async Task PruneAfterSuccessAsync(
        Guid profileId,
        string? newestBackupId,
        string? restoredBackupId = null)
    {
        // A settings snapshot is taken only when there is a newest backup id. A restore that made
        // no safety backup passes null and skips this stage.
        if (newestBackupId is not null)
        {
            try
            {
                // The profile is reloaded from the store. A missing profile skips the snapshot
                // without an error.
                var profile = await profileStore.GetAsync(profileId, CancellationToken.None).ConfigureAwait(false);
                if (profile is not null)
                {
                    await _settings.SaveAsync(
                        profile, newestBackupId, time.GetUtcNow(), CancellationToken.None).ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (
                exception is InvalidDataException or IOException or UnauthorizedAccessException or JsonException)
            {
                // Only the exception type name is logged, not the exception itself. Exception
                // types not listed in the filter propagate to the caller.
                logger.LogWarning(
                    "The server settings for backup of profile {ProfileId} could not be saved ({FailureType})",
                    profileId,
                    exception.GetType().Name);
            }
        }

        try
        {
            var catalog = await GetCatalogAsync(profileId, CancellationToken.None).ConfigureAwait(false);
            // Prune receives the newest and restored ids alongside the catalog and returns how
            // many archives it removed. Zero suppresses the log entry.
            var removed = BackupCatalogRetention.Prune(paths, catalog, newestBackupId, restoredBackupId);
            if (removed != 0)
            {
                logger.LogInformation(
                    "Backup retention removed {Count} older archives for profile {ProfileId}; kept ten newest backups",
                    removed,
                    profileId);
            }

            // The catalog is read again after pruning, so settings entries for removed backups are
            // dropped and entries for kept backups are preserved.
            var remaining = await GetCatalogAsync(profileId, CancellationToken.None).ConfigureAwait(false);
            _settings.Prune(profileId, remaining.Backups.Select(item => item.BackupId).ToArray());
        }
        catch (Exception exception) when (
            exception is InvalidDataException or IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            logger.LogWarning(
                exception,
                "Backup retention could not finish for profile {ProfileId}; existing backups were retained where possible",
                profileId);
        }

        // Runs even when both stages above failed and logged, as long as their exceptions matched
        // the filters.
        offsiteSignal?.Notify();
    }

    /// <summary>
    /// Loads and validates the profile, then resolves the archive path through the same store
    /// dispatch used for catalogs.
    /// </summary>
    internal async Task<string> ResolveCatalogBackupPathAsync(
        Guid profileId,
        string backupId,
        CancellationToken cancellationToken)
    {
        var profile = await LoadTrustedProfileAsync(profileId, cancellationToken).ConfigureAwait(false);
        return await ResolveBackupPathAsync(profile, backupId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The StarRupture provider is checked before the named binding here, unlike the other
    /// dispatchers. The portable provider is resolved up front but used only when no named binding
    /// exists. Without any verified adapter, the name is built from the profile's package id.
    /// </summary>
    private async Task<string> CreateDownloadNameAsync(
        ServerProfile profile,
        ServerBackupItem backup,
        ServerBackupCatalogResult catalog,
        CancellationToken cancellationToken,
        IOperationSteps? steps = null)
    {
        // Reports step 3 for PrepareDownloadAsync. ExportWorldsAsync passes no steps, so nothing
        // is reported there.
        steps?.Report(3, DownloadSteps[2]);
        var star = await _starRupture.ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
        if (star is not null)
            return ServerBackupDownloadName.CreateForVerifiedAdapter(star.Package, backup, catalog.Backups);
        var portable = await _portable.ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
        var named = await NamedSaveProviderBinding.ResolveAsync(
            paths, runtimeProfileResolver, profile, portableSaveProcessQuery, cancellationToken).ConfigureAwait(false);
        if (named is not null)
        {
            named.RequireBackup();
            return ServerBackupDownloadName.CreateForVerifiedAdapter(
                named.Package, backup, catalog.Backups, named.ResolvedProfile.Profile);
        }
        return portable is null
            ? ServerBackupDownloadName.Create(profile.Package.PackageId, backup, catalog.Backups)
            : ServerBackupDownloadName.CreateForVerifiedAdapter(portable.Package, backup, catalog.Backups, profile);
    }

    /// <summary>
    /// Create dispatcher for callers already inside the stopped-server callback. It rechecks the
    /// profile and refuses while a package installation is in progress. When the optional recovery
    /// state is supplied, that state is also asked to confirm the profile is available before any
    /// save data is read.
    /// </summary>
    private async Task<CreateServerBackupResult> CreateSupportedAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        await ValidateSupportedProfileAsync(profile, cancellationToken).ConfigureAwait(false);
        await EnsurePackageNotInstallingAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        saveRecoveryState?.EnsureAvailable(profile.Id);
        var named = await NamedSaveProviderBinding.ResolveAsync(
            paths, runtimeProfileResolver, profile, portableSaveProcessQuery, cancellationToken).ConfigureAwait(false);
        named?.RequireBackup();
        profile = named?.ResolvedProfile.Profile ?? profile;
        var starRupture = await _starRupture.ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
        if (starRupture is not null)
        {
            // Each branch confirms the server is stopped through its own provider check, because a
            // provider may track processes differently from the supervisor.
            starRupture.RequireBackup();
            starRupture.EnsureStopped();
            return starRupture.Store.Create(profile.Id, ServerBackupKind.Manual, cancellationToken);
        }

        var portable = await _portable.ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
        if (portable is not null)
        {
            portable.RequireBackup();
            portable.EnsureStopped();
            return portable.Store.Create(profile.Id, ServerBackupKind.Manual, cancellationToken);
        }

        // The Conan branch applies only when a concrete target resolves. If ResolveTargetAsync
        // returns null, the dispatch falls through to the named provider kinds.
        if (ConanSaveSupport.Applies(profile) &&
            await ConanSaveSupport.ResolveTargetAsync(
                paths, runtimeProfileResolver, profile, portableSaveProcessQuery, cancellationToken).ConfigureAwait(false) is { } conan)
        {
            var destination = conan.Destination;
            conan.EnsureStopped();
            return new ConanSaveBackupStore(paths).Create(
                profile.Id, destination, ServerBackupKind.Manual, cancellationToken);
        }

        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.CoreKeeperCompressedWorld))
            return await CreateCoreAsync(profile, cancellationToken, named).ConfigureAwait(false);

        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.WindRoseRocksDb))
            return await CreateWindRoseAsync(profile, cancellationToken, named).ConfigureAwait(false);

        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.ValheimWorldSet))
            return await CreateValheimAsync(profile, cancellationToken, named).ConfigureAwait(false);

        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.IcarusProspects))
            return await CreateIcarusAsync(profile, cancellationToken, named).ConfigureAwait(false);

        throw UnsupportedBackupProvider(profile);
    }

    /// <summary>
    /// Maps a backup id to its archive path through the same provider order as GetCatalogCoreAsync.
    /// For Conan it only requires that ConanSaveSupport applies, not that a target resolves.
    /// </summary>
    private async Task<string> ResolveBackupPathAsync(
        ServerProfile profile,
        string backupId,
        CancellationToken cancellationToken)
    {
        var named = await NamedSaveProviderBinding.ResolveAsync(
            paths, runtimeProfileResolver, profile, portableSaveProcessQuery, cancellationToken).ConfigureAwait(false);
        named?.RequireBackup();
        profile = named?.ResolvedProfile.Profile ?? profile;
        var star = await _starRupture.ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
        if (star is not null)
        {
            star.RequireBackup();
            return star.Store.ResolveBackupPath(profile.Id, backupId);
        }

        var portable = await _portable.ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
        if (portable is not null)
        {
            portable.RequireBackup();
            return portable.Store.ResolveBackupPath(profile.Id, backupId);
        }

        if (ConanSaveSupport.Applies(profile))
            return new ConanSaveBackupStore(paths).ResolveBackupPath(profile.Id, backupId);

        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.CoreKeeperCompressedWorld))
            return backupStore.ResolveBackupPath(profile.Id, backupId);

        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.WindRoseRocksDb))
            return RequireWindRoseStore().ResolveBackupPath(profile.Id, backupId);

        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.ValheimWorldSet))
            return RequireValheimStore().ResolveBackupPath(profile.Id, backupId);

        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.IcarusProspects))
            return RequireIcarusStore().ResolveBackupPath(profile.Id, backupId);

        throw UnsupportedBackupProvider(profile);
    }

    /// <summary>
    /// Restore dispatcher run inside the stopped-server callback. Only the WindRoseRocksDb branch
    /// accepts a selected world id; every other branch rejects a non-null one before touching data.
    /// </summary>
    private async Task<RestoreServerBackupResult> RestoreSupportedAsync(
        ServerProfile profile,
        string backupId,
        string? selectedWorldId,
        CancellationToken cancellationToken)
    {
        await ValidateSupportedProfileAsync(profile, cancellationToken).ConfigureAwait(false);
        await EnsurePackageNotInstallingAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        saveRecoveryState?.EnsureAvailable(profile.Id);
        var named = await NamedSaveProviderBinding.ResolveAsync(
            paths, runtimeProfileResolver, profile, portableSaveProcessQuery, cancellationToken).ConfigureAwait(false);
        named?.RequireBackup();
        profile = named?.ResolvedProfile.Profile ?? profile;
        var starRupture = await _starRupture.ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
        if (starRupture is not null)
        {
            RejectUnexpectedWorldSelection(selectedWorldId);
            starRupture.RequireBackup();
            starRupture.EnsureStopped();
            // Mutate wraps the store restore with the recovery state. EnsureStopped is handed to
            // the store so it can recheck the server just before publishing files.
            return starRupture.Mutate(profile.Id, saveRecoveryState, () =>
                starRupture.Store.Restore(
                    profile.Id, backupId, starRupture.EnsureStopped, cancellationToken));
        }

        var portable = await _portable.ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
        if (portable is not null)
        {
            RejectUnexpectedWorldSelection(selectedWorldId);
            portable.RequireBackup();
            portable.EnsureStopped();
            return portable.Mutate(profile.Id, saveRecoveryState, () =>
                portable.Store.Restore(
                    profile.Id, backupId, portable.EnsureStopped, cancellationToken));
        }

        if (ConanSaveSupport.Applies(profile) &&
            await ConanSaveSupport.ResolveTargetAsync(
                paths, runtimeProfileResolver, profile, portableSaveProcessQuery, cancellationToken).ConfigureAwait(false) is { } conan)
        {
            RejectUnexpectedWorldSelection(selectedWorldId);
            var destination = conan.Destination;
            conan.EnsureStopped();
            // The stop check is passed as a callback so the store can verify the server again at
            // the point of overwrite.
            return new ConanSaveBackupStore(paths).Restore(
                profile.Id, backupId, destination, conan.EnsureStopped, cancellationToken);
        }

        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.CoreKeeperCompressedWorld))
        {
            RejectUnexpectedWorldSelection(selectedWorldId);
            return await RestoreCoreAsync(profile, backupId, cancellationToken, named).ConfigureAwait(false);
        }

        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.WindRoseRocksDb))
        {
            return await RestoreWindRoseAsync(
                profile, backupId, selectedWorldId, cancellationToken, named).ConfigureAwait(false);
        }

        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.ValheimWorldSet))
        {
            RejectUnexpectedWorldSelection(selectedWorldId);
            return await RestoreValheimAsync(profile, backupId, cancellationToken, named).ConfigureAwait(false);
        }

        if (NamedSaveProviderBinding.Selects(profile, named, GameAdapterSaveProviderKind.IcarusProspects))
        {
            RejectUnexpectedWorldSelection(selectedWorldId);
            return await RestoreIcarusAsync(profile, backupId, cancellationToken, named).ConfigureAwait(false);
        }

        throw UnsupportedBackupProvider(profile);
    }

    /// <summary>
    /// A missing record counts as not installing. Only the Installing state blocks changes to save
    /// data.
    /// </summary>
    private async Task EnsurePackageNotInstallingAsync(
        Guid profileId,
        CancellationToken cancellationToken)
    {
        var installation = await _installationStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
        if (installation is not null && installation.State == GamePackageInstallationState.Installing)
            throw new InvalidOperationException("Wait for the SteamCMD package installation to finish before changing managed save data.");
    }

    /// <summary>
    /// Checks host processes and then the binding's own stop check, and requires a named binding
    /// for the data directory. The store call is synchronous, so the result is wrapped with
    /// Task.FromResult.
    /// </summary>
    private Task<CreateServerBackupResult> CreateCoreAsync(
        ServerProfile profile,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null)
    {
        EnsureNoCoreKeeperProcessRunning(named);
        named?.EnsureStopped.Invoke();
        var dataDirectory = RequireNamed(named).Destination;
        var result = backupStore.Create(
            profile.Id,
            dataDirectory,
            ServerBackupKind.Manual,
            cancellationToken);
        logger.LogInformation(
            "Created a manual Core Keeper world backup for profile {ProfileId} containing {FileCount} files and {ByteCount} expanded bytes",
            profile.Id,
            result.Backup.FileCount,
            result.Backup.ExpandedBytes);
        return Task.FromResult(result);
    }

    /// <summary>
    /// Order matters here. The archive is inspected and extracted to a private staging directory,
    /// and the migration is previewed against the live data before anything live changes. A
    /// pre-restore safety backup is taken only when the live directory holds an active world. The
    /// server is checked again just before migrating. Staging is removed in finally whether the
    /// restore succeeds or fails.
    /// </summary>
    private async Task<RestoreServerBackupResult> RestoreCoreAsync(
        ServerProfile profile,
        string backupId,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null)
    {
        EnsureNoCoreKeeperProcessRunning(named);
        named?.EnsureStopped.Invoke();
        var archivePath = backupStore.ResolveBackupPath(profile.Id, backupId);
        var backupManifest = _archive.Inspect(archivePath);
        var dataDirectory = RequireNamed(named).Destination;
        var staging = GetRestoreStagingDirectory(profile.Id);

        try
        {
            // Extraction writes only into the new staging subdirectory, never the live data
            // directory.
            await _archive.ExtractAsync(archivePath, staging, cancellationToken);
            migration.Preview(staging, dataDirectory);

            // Stays null when there was no active world to protect. The result and the log entry
            // report that case.
            string? safetyBackupId = null;
            if (backupStore.HasActiveWorld(dataDirectory))
            {
                safetyBackupId = backupStore.Create(
                    profile.Id,
                    dataDirectory,
                    ServerBackupKind.PreRestoreSafety,
                    cancellationToken).Backup.BackupId;
            }

            // Rechecked because extraction and the safety backup take time during which a server
            // could have started.
            EnsureNoCoreKeeperProcessRunning(named);
            named?.EnsureStopped.Invoke();
            var migrationResult = migration.Migrate(staging, dataDirectory, cancellationToken);

            logger.LogInformation(
                "Restored Core Keeper world backup {BackupId} for profile {ProfileId}; files: {FileCount}; safety backup created: {SafetyBackupCreated}",
                backupId,
                profile.Id,
                migrationResult.FilesCopied,
                safetyBackupId is not null);

            // File count and bytes come from the inspected archive manifest, while the log entry
            // uses the migration's copied-file count.
            return new RestoreServerBackupResult(
                backupId,
                safetyBackupId,
                backupManifest.FileCount,
                backupManifest.TotalBytes);
        }
        finally
        {
            TryDeleteStaging(staging);
        }
    }

    /// <summary>
    /// Same pattern as CreateCoreAsync, using the WindRose store with the binding's destination.
    /// </summary>
    private Task<CreateServerBackupResult> CreateWindRoseAsync(
        ServerProfile profile,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null)
    {
        EnsureNoWindRoseProcessRunning(named);
        named?.EnsureStopped.Invoke();
        var result = RequireWindRoseStore().Create(
            profile.Id, RequireNamed(named).Destination, ServerBackupKind.Manual, cancellationToken);
        logger.LogInformation(
            "Created a manual WindRose SaveProfiles backup for profile {ProfileId} containing {FileCount} files and {ByteCount} expanded bytes",
            profile.Id,
            result.Backup.FileCount,
            result.Backup.ExpandedBytes);
        return Task.FromResult(result);
    }

    /// <summary>
    /// Restores the save set and then confirms which world ended up selected. The world coordinator
    /// is the injected one or a new one over paths, bound to the signed profile when a binding
    /// exists. Its server document is validated before any files change.
    /// </summary>
    private async Task<RestoreServerBackupResult> RestoreWindRoseAsync(
        ServerProfile profile,
        string backupId,
        string? selectedWorldId,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null)
    {
        EnsureNoWindRoseProcessRunning(named);
        named?.EnsureStopped.Invoke();
        var worldCoordinator = windRoseWorldCoordinator ?? new WindRoseWorldDocumentCoordinator(paths);
        if (named is not null)
            worldCoordinator = worldCoordinator.BindToSignedProfile(named.ResolvedProfile);
        await worldCoordinator.ValidateServerDocumentAsync(cancellationToken).ConfigureAwait(false);
        WindRoseWorldSnapshot? selectedWorld = null;
        // The store calls the stop-check callback before it publishes files. It calls the
        // selection callback with the chosen world id, and the callback blocks on SelectAsync to
        // record the snapshot.
        var result = RequireWindRoseStore().Restore(
            profile.Id, backupId, RequireNamed(named).Destination, () =>
            {
                EnsureNoWindRoseProcessRunning(named);
                named?.EnsureStopped.Invoke();
            }, selectedWorldId,
            worldId => selectedWorld = worldCoordinator.SelectAsync(worldId, CancellationToken.None).GetAwaiter().GetResult(),
            cancellationToken);
        // The selection callback must have run, and its world id must match the store's reported
        // selection ignoring case. Otherwise the restore is reported as failed with IOException
        // even though files were already published.
        if (selectedWorld is null ||
            !selectedWorld.WorldIslandId.Equals(result.SelectedWorldId, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("WindRose's authoritative selected world was not available after the restore publication.");
        }
        logger.LogInformation(
            "Restored WindRose SaveProfiles backup {BackupId} for profile {ProfileId}; files: {FileCount}; safety backup created: {SafetyBackupCreated}",
            backupId,
            profile.Id,
            result.FilesRestored,
            result.SafetyBackupId is not null);
        // The fifth argument carries the selected world's name back to the caller.
        return new RestoreServerBackupResult(
            result.BackupId, result.SafetyBackupId, result.FilesRestored, result.BytesRestored,
            selectedWorld.WorldName);
    }

    /// <summary>
    /// Any non-null selection throws, including an empty string.
    /// </summary>
    private static void RejectUnexpectedWorldSelection(string? selectedWorldId)
    {
        if (selectedWorldId is not null)
            throw new InvalidOperationException("An explicit world choice is supported only for a legacy multi-world WindRose backup.");
    }

    /// <summary>
    /// Same pattern as CreateCoreAsync, using the Valheim store with the binding's destination.
    /// </summary>
    private Task<CreateServerBackupResult> CreateValheimAsync(
        ServerProfile profile,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null)
    {
        EnsureNoValheimProcessRunning(named);
        named?.EnsureStopped.Invoke();
        var result = RequireValheimStore().Create(
            profile.Id, RequireNamed(named).Destination, ServerBackupKind.Manual, cancellationToken);
        logger.LogInformation(
            "Created a manual Valheim worlds_local backup for profile {ProfileId} containing {FileCount} files and {ByteCount} bytes",
            profile.Id,
            result.Backup.FileCount,
            result.Backup.ExpandedBytes);
        return Task.FromResult(result);
    }

    /// <summary>
    /// The stop check runs before the call and again through the callback that the store invokes
    /// before overwriting.
    /// </summary>
    private Task<RestoreServerBackupResult> RestoreValheimAsync(
        ServerProfile profile,
        string backupId,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null)
    {
        EnsureNoValheimProcessRunning(named);
        named?.EnsureStopped.Invoke();
        var result = RequireValheimStore().Restore(
            profile.Id,
            backupId,
            RequireNamed(named).Destination,
            () =>
            {
                EnsureNoValheimProcessRunning(named);
                named?.EnsureStopped.Invoke();
            },
            cancellationToken);
        logger.LogInformation(
            "Restored Valheim worlds_local backup {BackupId} for profile {ProfileId}; files: {FileCount}; safety backup created: {SafetyBackupCreated}",
            backupId,
            profile.Id,
            result.FilesRestored,
            result.SafetyBackupId is not null);
        return Task.FromResult(result);
    }

    /// <summary>
    /// Same pattern as CreateCoreAsync, using the Icarus store with the binding's destination.
    /// </summary>
    private Task<CreateServerBackupResult> CreateIcarusAsync(
        ServerProfile profile,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null)
    {
        EnsureNoIcarusProcessRunning(named);
        named?.EnsureStopped.Invoke();
        var result = RequireIcarusStore().Create(
            profile.Id, RequireNamed(named).Destination, ServerBackupKind.Manual, cancellationToken);
        logger.LogInformation(
            "Created a manual Icarus Prospects backup for profile {ProfileId} containing {FileCount} files and {ByteCount} bytes",
            profile.Id,
            result.Backup.FileCount,
            result.Backup.ExpandedBytes);
        return Task.FromResult(result);
    }

    /// <summary>
    /// Same two-stage stop check as RestoreValheimAsync, using the Icarus store.
    /// </summary>
    private Task<RestoreServerBackupResult> RestoreIcarusAsync(
        ServerProfile profile,
        string backupId,
        CancellationToken cancellationToken,
        NamedSaveProviderBinding? named = null)
    {
        EnsureNoIcarusProcessRunning(named);
        named?.EnsureStopped.Invoke();
        var result = RequireIcarusStore().Restore(
            profile.Id,
            backupId,
            RequireNamed(named).Destination,
            () =>
            {
                EnsureNoIcarusProcessRunning(named);
                named?.EnsureStopped.Invoke();
            },
            cancellationToken);
        logger.LogInformation(
            "Restored Icarus Prospects backup {BackupId} for profile {ProfileId}; files: {FileCount}; safety backup created: {SafetyBackupCreated}",
            backupId,
            profile.Id,
            result.FilesRestored,
            result.SafetyBackupId is not null);
        return Task.FromResult(result);
    }

    /// <summary>
    /// Staging lives under the profile's backup directory. The base directory is created and
    /// checked against reparse-point traversal relative to the root. Stale scratch directories are
    /// then removed using the current UTC time. The returned subdirectory name is a fresh
    /// 32-hex-digit Guid and is not created here.
    /// </summary>
    private string GetRestoreStagingDirectory(Guid profileId)
    {
        var root = paths.ResolveRootRelative($"Data/Backups/Servers/{profileId:D}/RestoreStaging");
        Directory.CreateDirectory(root);
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, root);
        StaleStagingDirectories.Remove(root, time.GetUtcNow().UtcDateTime);
        return Path.Combine(root, Guid.NewGuid().ToString("N"));
    }

    /// <summary>
    /// A reparse point is never deleted recursively, so the delete cannot follow a link out of
    /// staging. IO and access errors are swallowed so cleanup never hides the restore's own
    /// outcome.
    /// </summary>
    private static void TryDeleteStaging(string staging)
    {
        try
        {
            if (Directory.Exists(staging) &&
                (File.GetAttributes(staging) & FileAttributes.ReparsePoint) == 0)
            {
                Directory.Delete(staging, recursive: true);
            }
        }
        catch (IOException)
        {
            // The staging directory is outside the live world. Leaving it does not affect
            // the restore result; the next platform cleanup can remove unreferenced scratch data.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Returns the stored profile, not the resolver's result, after confirming it resolves.
    /// </summary>
    private async Task<ServerProfile> LoadTrustedProfileAsync(
        Guid profileId,
        CancellationToken cancellationToken)
    {
        var profile = await profileStore.GetAsync(profileId, cancellationToken)
            ?? throw new KeyNotFoundException("The requested server profile was not found.");
        await ValidateSupportedProfileAsync(profile, cancellationToken).ConfigureAwait(false);
        return profile;
    }

    /// <summary>
    /// The resolver's return value is discarded. The call is made only so an invalid or unsupported
    /// profile throws before any store is used.
    /// </summary>
    private async Task ValidateSupportedProfileAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        var resolver = runtimeProfileResolver
            ?? throw new InvalidOperationException("Backup operations require the signed adapter runtime resolver.");
        await resolver.ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Used by every named provider branch. A missing binding means the signed plan selected no
    /// format.
    /// </summary>
    private static NamedSaveProviderBinding RequireNamed(NamedSaveProviderBinding? named) =>
        named ?? throw new InvalidDataException("The signed save plan does not select this save format.");

    /// <summary>
    /// Returned rather than thrown, so callers can write throw UnsupportedBackupProvider(profile)
    /// at the end of a dispatch.
    /// </summary>
    private static NotSupportedException UnsupportedBackupProvider(ServerProfile profile) =>
        new(
            "Backup/restore is not enabled until " + profile.Package.DisplayName +
            " has a reviewed package-specific save provider.");

    private void EnsureNoCoreKeeperProcessRunning(NamedSaveProviderBinding? named)
    {
        // A reviewed layout is checked against an explicit locator when that
        // package deliberately permits more than one server per host.
        if (named?.AllowsMoreThanOneServer == true)
        {
            named.EnsureStopped();
            return;
        }

        // Without a multi-server binding, any matching server process on the host blocks the
        // operation, even one belonging to another profile.
        if (processQuery.IsAnyServerRunning())
        {
            throw new InvalidOperationException(
                "Stop every CoreKeeperServer process on this Windows host before creating or restoring world backups.");
        }
    }

    /// <summary>
    /// Throws when the host was built without the optional WindRose store.
    /// </summary>
    private WindRoseSaveBackupStore RequireWindRoseStore() =>
        windRoseBackupStore ??
        throw new InvalidOperationException("WindRose backup support is unavailable in this service host.");

    private void EnsureNoWindRoseProcessRunning(NamedSaveProviderBinding? named)
    {
        if (named?.AllowsMoreThanOneServer == true)
        {
            named.EnsureStopped();
            return;
        }

        // A missing process query is treated as an error rather than as no server running.
        if (windRoseProcessQuery is null)
        {
            throw new InvalidOperationException(
                "WindRose process verification is unavailable in this service host.");
        }

        if (windRoseProcessQuery.IsAnyServerRunning())
        {
            throw new InvalidOperationException(
                "Stop every WindRose server process on this Windows host before creating or restoring SaveProfiles backups.");
        }
    }

    /// <summary>
    /// Throws when the host was built without the optional Valheim store.
    /// </summary>
    private ValheimSaveBackupStore RequireValheimStore() =>
        valheimBackupStore ??
        throw new InvalidOperationException("Valheim backup support is unavailable in this service host.");

    /// <summary>
    /// Throws when the host was built without the optional Icarus store.
    /// </summary>
    private IcarusSaveBackupStore RequireIcarusStore() =>
        icarusBackupStore ??
        throw new InvalidOperationException("Icarus backup support is unavailable in this service host.");

    /// <summary>
    /// Same rule as the other process checks: a multi-server binding uses its own stop check;
    /// otherwise any host-wide server process blocks.
    /// </summary>
    private void EnsureNoValheimProcessRunning(NamedSaveProviderBinding? named)
    {
        if (named?.AllowsMoreThanOneServer == true)
        {
            named.EnsureStopped();
            return;
        }

        if (valheimProcessQuery is null)
        {
            throw new InvalidOperationException(
                "Valheim process verification is unavailable in this service host.");
        }

        if (valheimProcessQuery.IsAnyServerRunning())
        {
            throw new InvalidOperationException(
                "Stop every valheim_server process on this Windows host before changing worlds_local backups.");
        }
    }

    /// <summary>
    /// Same rule as EnsureNoValheimProcessRunning, for the Icarus process query.
    /// </summary>
    private void EnsureNoIcarusProcessRunning(NamedSaveProviderBinding? named)
    {
        if (named?.AllowsMoreThanOneServer == true)
        {
            named.EnsureStopped();
            return;
        }

        if (icarusProcessQuery is null)
        {
            throw new InvalidOperationException(
                "Icarus process verification is unavailable in this service host.");
        }

        if (icarusProcessQuery.IsAnyServerRunning())
        {
            throw new InvalidOperationException(
                "Stop every Icarus server process on this Windows host before changing Prospects backups.");
        }
    }

    /// <summary>
    /// Disposes the gate without waiting for operations in progress, so call it only after all
    /// operations on this coordinator have finished.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _operations.Dispose();
        return ValueTask.CompletedTask;
    }
}
