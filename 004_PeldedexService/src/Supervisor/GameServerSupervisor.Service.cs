/*
 * Builds the supervisor, replacing several missing optional dependencies with defaults and
 * creating the gates and in-memory maps the other partial files share. The read views come in two
 * kinds. ListForPresentationAsync and GetTelemetrySnapshotAsync read persisted status without
 * _lifecycle. ListAsync and GetTelemetryAsync hold _lifecycle and read the live inventory, so they
 * wait behind a start or stop in progress. A save-recovery hold replaces a tile's status, and
 * PresentCrashRecovery adds the crash detection time until a Ready telemetry reading ends it.
 * GetLogAsync reads the tail of the display log the output pump appends to, and
 * CreateDiagnosticBundleAsync builds, reuses and prunes zip archives under its own gate.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Service.Activity;
using Peldedex.Service.Backups;
using Peldedex.Service.ConsoleOwnerGame;
using Peldedex.Service.Firewall;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Games;
using Peldedex.Service.Packages;
using Peldedex.Service.RemotePortal;
using Microsoft.Extensions.Logging;
using Peldedex.Service.Updates;

namespace Peldedex.Service.Supervisor;

/// <summary>
/// The supervisor's construction and the read-only views the pipe handlers and the management
/// coordinator call: the tile list, a log tail, telemetry, crash-recovery presentation and the
/// diagnostic bundle.
/// </summary>
internal sealed partial class GameServerSupervisor
{
    /// <summary>
    /// Only paths, both stores and the logger have no default. Some null arguments are replaced
    /// below, while others, such as saveRecoveryState and consoleOwnerLifecycle, are stored as
    /// null, and their users must test for it, as the ?. on _savePublicationRecovery does.
    /// </summary>
    public GameServerSupervisor(
        PeldedexPaths paths,
        ServerProfileStore profileStore,
        ServerRuntimeStateStore runtimeStore,
        ILogger<GameServerSupervisor> logger,
        IRemoteStartPasswordCleaner remoteStartPasswordCleaner = null,
        PackageSettingsMaterializer settingsMaterializer = null,
        ISteamA2sInfoQuery steamA2sInfoQuery = null,
        TemporaryExternalEndpointManager temporaryExternalEndpointManager = null,
        IServerFirewallRemovalPrerequisite firewallRemovalPrerequisite = null,
        IPermanentGameRemovalCheckpoint permanentRemovalCheckpoint = null,
        ServerFirewallMutationGate firewallMutationGate = null,
        PlayerActivityMutationGate playerActivityMutationGate = null,
        IGameProcessStopper gameProcessStopper = null,
        RunningGameProcessIdentityVerifier runningProcessVerifier = null,
        IServiceUpdateHandoffStore updateHandoffStore = null,
        IGameProcessLauncher gameProcessLauncher = null,
        IPartialStartProcessCleanup partialStartProcessCleanup = null,
        IUntrackedGameProcessQuery untrackedGameProcessQuery = null,
        IServerStartFirewallPrerequisite firewallStartPrerequisite = null,
        IcarusSteamRegistrationSnapshotCache icarusRegistrationSnapshotCache = null,
        IcarusSteamRegistrationStateStore icarusRegistrationStateStore = null,
        IcarusSteamRegistrationMutationGate icarusRegistrationMutationGate = null,
        WindRoseWorldDocumentCoordinator windRoseWorldCoordinator = null,
        WindRoseSettingsTransactionCoordinator windRoseSettingsTransactionCoordinator = null,
        IEnumerable<IDiagnosticSecretProvider> diagnosticSecretProviders = null,
        PeldedexActivityRecorder activityRecorder = null,
        GameAdapterRuntimeProfileResolver runtimeProfileResolver = null,
        SavePublicationRecoveryState saveRecoveryState = null,
        HttpsZipBinaryPublicationCoordinator httpsZipPublication = null,
        ConsoleOwnerGameLifecycleCoordinator consoleOwnerLifecycle = null,
        ICrashRecoveryExternalCheck crashRecoveryExternalCheck = null,
        ServerHistoryRecorder historyRecorder = null,
        TimeProvider timeProvider = null)
    {
        _paths = paths;
        _profiles = profileStore;
        _runtimeStates = runtimeStore;
        _logger = logger;
        _remoteStartPasswordCleaner = remoteStartPasswordCleaner;
        _packageSettingsMaterializer = settingsMaterializer;
        _temporaryExternalEndpoints = temporaryExternalEndpointManager;
        _firewallRemovalPrerequisite = firewallRemovalPrerequisite;
        _startFirewallPrerequisite = firewallStartPrerequisite;
        _windRoseWorldDocuments = windRoseWorldCoordinator;
        _windRoseSettingsTransactions = windRoseSettingsTransactionCoordinator;
        _diagnosticSecretProviders = diagnosticSecretProviders;
        _activityRecorder = activityRecorder;
        _runtimeProfileResolver = runtimeProfileResolver;
        _savePublicationRecovery = saveRecoveryState;
        _officialDistribution = httpsZipPublication;
        _consoleOwnerLifecycle = consoleOwnerLifecycle;
        _crashRecoveryExternalCheck = crashRecoveryExternalCheck;
        _historyRecorder = historyRecorder;
        // Every timestamp in the supervisor comes from _time, so an injected TimeProvider controls
        // record times, the bundle reuse window and pruning ages.
        _time = timeProvider ?? TimeProvider.System;
        _crashRecoveryRestarts = new();
        _readinessNeverConfirmed = new();
        // _commands, _lifecycle and _diagnosticBundleGate each admit one holder at a time.
        // _lifecycle is the gate held by ListAsync, GetTelemetryAsync and the start and stop
        // operations.
        _commands = new SemaphoreSlim(1, 1);
        _profileCommands = new();
        _lifecycle = new SemaphoreSlim(1, 1);
        _serverOnlyOperations = new();
        _diagnosticBundleGate = new SemaphoreSlim(1, 1);
        _ownedProcesses = new Dictionary<Guid, Process>();
        _outputPumps = new Dictionary<Guid, Task>();
        _exitObservers = new();
        // Unexpected exits are throttled within UnexpectedExitRecoveryWindow.
        _unexpectedExitRecovery = new UnexpectedExitRecoveryThrottle(UnexpectedExitRecoveryWindow);
        // _observerShutdown is a single token source created here for the exit observers.
        _observerShutdown = new CancellationTokenSource();
        _icarusPlayerActivityLogs = new();
        _cpuSampler = new GameProcessCpuSampler();
        _stableTelemetry = new StableServerTelemetryCache();
        _onlineSince = new PlayerOnlineSinceTracker();
        _stableWorldNames = new();
        // The catalog and installation stores are built from paths rather than injected.
        _catalogStore = new ServerCatalogStore(paths);
        _installationStore = new GamePackageInstallationStatusStore(paths);
        // The removal transaction gets its own ServerCatalogStore over the same paths.
        _removalTransaction = new PermanentGameRemovalTransaction(
            paths, new ServerCatalogStore(paths), remoteStartPasswordCleaner, logger, permanentRemovalCheckpoint);
        // Without injected gates the process-wide ones are used, so separate supervisors
        // serialise firewall and player-activity changes.
        _firewallMutationGate = firewallMutationGate ?? ServerFirewallMutationGate.ProcessWide;
        _playerActivityMutationGate = playerActivityMutationGate ?? PlayerActivityMutationGate.ProcessWide;
        // The process runtime is created before the stopper default, because
        // WindowsGameProcessStopper is given it; reordering these lines would pass a null runtime.
        _packageV2ProcessRuntime = new GameAdapterV2ProcessRuntime(paths);
        _gameProcessStopper = gameProcessStopper
            ?? new WindowsGameProcessStopper(paths, logger, runtimeProfileResolver, _packageV2ProcessRuntime);
        _runningProcessVerifier = runningProcessVerifier
            ?? new RunningGameProcessIdentityVerifier(paths, runtimeProfileResolver);
        _packageV2ProbeBoundaries = new Dictionary<Guid, GameAdapterV2RunProbeBoundary>();
        _updateHandoffStore = updateHandoffStore ?? new ServiceUpdateHandoffStore(paths);
        _gameProcessLauncher = gameProcessLauncher ?? new SystemGameProcessLauncher();
        _partialStartProcessCleanup = partialStartProcessCleanup ?? new WindowsPartialStartProcessCleanup();
        _untrackedGameProcessQuery = untrackedGameProcessQuery ?? new WindowsUntrackedGameProcessQuery();
        // Built at first use: it reads the Windows system directory, which a start elsewhere lacks.
        _prerequisiteEvaluator = new(() => new GameAdapterV2PrerequisiteEvaluator(paths));
        _icarusRegistrationSnapshotCache = icarusRegistrationSnapshotCache ?? new IcarusSteamRegistrationSnapshotCache();
        _icarusRegistrationStateStore = icarusRegistrationStateStore ?? new IcarusSteamRegistrationStateStore(paths);
        _icarusRegistrationMutationGate = icarusRegistrationMutationGate ?? new IcarusSteamRegistrationMutationGate();
        _maintenanceGate = new GameServerMaintenanceGate();
        // Without an injected query, a new SteamA2sInfoQuery is used for advertised player limits,
        // with its results kept in the two maps below.
        _advertisedLimitQuery = steamA2sInfoQuery ?? new SteamA2sInfoQuery();
        _advertisedMaximumPlayers = new();
        _advertisedMaximumPlayersAttemptAt = new();
        _rememberedSaveRoots = new();
    }

    /// <summary>
    /// The server tiles in tile order. A profile whose package cannot be resolved shows as
    /// unavailable on its own row; a save-recovery hold shows its held state.
    /// </summary>
    public async Task<IReadOnlyList<ServerListItem>> ListForPresentationAsync(CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        var ordered = await ListProfilesInTileOrderAsync(cancellationToken).ConfigureAwait(false);
        var result = new List<ServerListItem>(ordered.Count);
        foreach (var profile in ordered)
        {
            // The hold is checked first, so a held profile never reads persisted status. The `==
            // true` test treats a missing recovery state as not held.
            if (_savePublicationRecovery?.IsHeld(profile.Id) == true)
            {
                var held = await _savePublicationRecovery.PresentAsync(_runtimeStates, profile.Id, cancellationToken).ConfigureAwait(false);
                result.Add(new ServerListItem(profile.Id, profile.DisplayName, held.State, held.DesiredState));
                continue;
            }
            ServerStatus status;
            try
            {
                // Only an InvalidDataException turns a row into an unavailable package; any other
                // exception fails the whole list.
                status = await GetPersistedStatusAsync(profile.Id, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is InvalidDataException)
            {
                result.Add(PresentUnavailablePackage(profile));
                continue;
            }
            // The crash detection time comes from PresentCrashRecovery, so it appears only while
            // that presentation lasts.
            result.Add(new ServerListItem(profile.Id, profile.DisplayName, status.State, status.DesiredState,
                PresentCrashRecovery(status).CrashRecoveryDetectedAtUtc));
        }
        return result;
    }

    /// <summary>
    /// The server tiles in tile order with each live inventory status, read under the lifecycle
    /// gate; a save-recovery hold shows its held state.
    /// </summary>
    public async Task<IReadOnlyList<ServerListItem>> ListAsync(CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        var ordered = await ListProfilesInTileOrderAsync(cancellationToken).ConfigureAwait(false);
        // The gate is taken after the profiles are listed and held through the whole loop, so a
        // slow start delays the entire list. A cancelled wait throws before the try block, so it
        // never releases a gate it did not take.
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var result = new List<ServerListItem>(ordered.Count);
            foreach (var profile in ordered)
            {
                if (_savePublicationRecovery?.IsHeld(profile.Id) == true)
                {
                    var held = await _savePublicationRecovery.PresentAsync(_runtimeStates, profile.Id, cancellationToken).ConfigureAwait(false);
                    result.Add(new ServerListItem(profile.Id, profile.DisplayName, held.State, held.DesiredState));
                    continue;
                }
                var status = await GetSchemaV2InventoryUnderLifecycleAsync(profile, cancellationToken).ConfigureAwait(false);
                result.Add(new ServerListItem(profile.Id, profile.DisplayName, status.State, status.DesiredState,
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
    /// This is the same status GetStatusAsync returns, passed through PresentCrashRecovery.
    /// </summary>
    public async Task<ServerStatus> GetStatusForPresentationAsync(Guid profileId, CancellationToken cancellationToken)
        => PresentCrashRecovery(await GetStatusAsync(profileId, cancellationToken).ConfigureAwait(false));

    /// <summary>
    /// Live telemetry: the inventory is read under the lifecycle gate before sampling. Readiness
    /// ends the crash-recovery presentation.
    /// </summary>
    public async Task<ServerTelemetryResult> GetTelemetryAsync(Guid profileId, CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        ServerTelemetryResult telemetry;
        // Profile lookup, resolution, inventory and telemetry all run under the gate; the crash
        // presentation ends only after the gate is released.
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var profile = await _profiles.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
                ?? throw new KeyNotFoundException("The requested server profile was not found.");
            var resolved = await ResolveSchemaV2RuntimeAsync(profile, cancellationToken).ConfigureAwait(false);
            var status = await GetSchemaV2InventoryUnderLifecycleAsync(resolved, cancellationToken).ConfigureAwait(false);
            telemetry = await GetSchemaV2TelemetryAsync(resolved, status, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
        if (telemetry.Readiness == ServerReadinessState.Ready) EndCrashRecoveryPresentation(profileId);
        return telemetry;
    }

    /// <summary>
    /// While an automatic crash restart is within its presentation window, the status carries the
    /// time the crash was detected.
    /// </summary>
    public ServerStatus PresentCrashRecovery(ServerStatus status)
    {
        // A null status throws. The result is a copy in which only CrashRecoveryDetectedAtUtc is
        // replaced by the value for that profile.
        ArgumentNullException.ThrowIfNull(status);
        return status with { CrashRecoveryDetectedAtUtc = GetCrashRecoveryDetectedAt(status.ProfileId) };
    }

    /// <summary>
    /// Unlike GetTelemetryAsync, this takes no gate and reads persisted status, so during a start
    /// or stop it can show the last saved state.
    /// </summary>
    public async Task<ServerTelemetryResult> GetTelemetrySnapshotAsync(Guid profileId, CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        var profile = await _profiles.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The requested server profile was not found.");
        var resolved = await ResolveSchemaV2RuntimeAsync(profile, cancellationToken).ConfigureAwait(false);
        var status = await GetPersistedStatusAsync(profileId, cancellationToken).ConfigureAwait(false);
        var telemetry = await GetSchemaV2TelemetryAsync(resolved, status, cancellationToken).ConfigureAwait(false);
        // Readiness ends the crash-recovery presentation.
        if (telemetry.Readiness == ServerReadinessState.Ready) EndCrashRecoveryPresentation(profileId);
        return telemetry;
    }

    /// <summary>
    /// Reads at most MaximumLogTailBytes from the end of the server's display log. Lines holding a
    /// profile password are redacted.
    /// </summary>
    public async Task<ServerLogResult> GetLogAsync(Guid profileId, CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        var profile = await _profiles.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The requested server profile was not found.");
        var path = await GetSchemaV2DisplayLogPathAsync(profile, cancellationToken).ConfigureAwait(false);
        // A log that does not exist yet gives an empty result instead of an error.
        if (!File.Exists(path)) return new ServerLogResult([]);
        await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.Asynchronous);
        // If the file is longer than MaximumLogTailBytes, reading starts that many bytes before
        // the end; otherwise the whole file is read from offset zero. start > 0 tells Parse the
        // buffer does not begin at the file start.
        var start = Math.Max(0, input.Length - MaximumLogTailBytes);
        input.Seek(start, SeekOrigin.Begin);
        var buffer = new byte[input.Length - start];
        // With throwOnEndOfStream false, a file that shrinks after Length was read gives fewer
        // bytes, and only the bytes actually read are parsed. The profile's game secrets are
        // passed for redaction.
        var read = await input.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, cancellationToken).ConfigureAwait(false);
        return GameServerLogTail.Parse(buffer.AsSpan(0, read), start > 0, GetProfileGameSecrets(profile));
    }

    /// <summary>
    /// A bundle made in the last 30 seconds is handed out again while its file exists, so repeated
    /// clicks do not build new archives.
    /// </summary>
    public async Task<CreateDiagnosticBundleResult> CreateDiagnosticBundleAsync(CancellationToken cancellationToken, IOperationSteps steps = null)
    {
        // The maintenance operation begins before initialisation and is disposed on every return
        // path, including a reused bundle.
        using var maintenance = BeginMaintenanceOperation();
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        await _diagnosticBundleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var now = _time.GetUtcNow();
            // A bundle is reused only if it is under 30 seconds old and its file still exists. One
            // made at time t is handed out for a request at t+25 s, but a request at t+31 s builds
            // a new one.
            if (_recentDiagnosticBundle is not null &&
                _recentDiagnosticBundleCreatedAtUtc >= now - TimeSpan.FromSeconds(30) &&
                File.Exists(_paths.ResolveRootRelative(_recentDiagnosticBundle.PortableRelativePath)))
                return new(_recentDiagnosticBundle);

            steps?.Report(1, DownloadOperationProgress.DiagnosticSteps[0]);
            var profiles = await _profiles.ListAsync(cancellationToken).ConfigureAwait(false);
            var fullDebugLogs = (await new FullDebugLogsSettingsStore(_paths).GetAsync(cancellationToken).ConfigureAwait(false)).Enabled;
            var secrets = await GetDiagnosticSecretsAsync(profiles, cancellationToken).ConfigureAwait(false);
            const string relativeDirectory = "Data/Exports/Diagnostics";
            var outputDirectory = _paths.ResolveRootRelative(relativeDirectory);
            Directory.CreateDirectory(outputDirectory);
            // The output folder is checked for reparse-point traversal from the root before
            // anything in it is pruned or written.
            FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, outputDirectory);
            // Bundles older than seven days before now are pruned before a new one is written.
            PruneDiagnosticBundles(outputDirectory, now - TimeSpan.FromDays(7));

            steps?.Report(2, DownloadOperationProgress.DiagnosticSteps[1]);
            // The UTC timestamp plus a 32-digit hex GUID keeps two bundles made in the same second
            // apart. CreateNew on the temporary file fails rather than overwrite one.
            var fileName = $"Peldedex-diagnostics-{now:yyyyMMddTHHmmssZ}-{Guid.NewGuid():N}.zip";
            var outputPath = Path.Combine(outputDirectory, fileName);
            // Built under a .tmp name and renamed once complete, so pruning and downloads never
            // see a half-written archive.
            var temporaryPath = outputPath + ".tmp";
            try
            {
                // With full debug logs on, the two limits passed to WriteDiagnosticBundleAsync are
                // their type maxima; otherwise they are 32 and 8 MiB (8,388,608 bytes). The stream
                // is closed before File.Move renames the file.
                await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous | FileOptions.WriteThrough))
                    await WriteDiagnosticBundleAsync(stream, now.UtcDateTime, profiles, secrets,
                        fullDebugLogs ? int.MaxValue : 32, fullDebugLogs ? long.MaxValue : 8 * 1024 * 1024, fullDebugLogs, cancellationToken).ConfigureAwait(false);
                File.Move(temporaryPath, outputPath);
            }
            catch
            {
                // Any failure removes the temporary file, and File.Delete does nothing if it was
                // never created, so the original exception is rethrown.
                File.Delete(temporaryPath);
                throw;
            }

            steps?.Report(3, DownloadOperationProgress.DiagnosticSteps[2]);
            var download = await DescribeDownloadAsync(outputPath, relativeDirectory + "/" + fileName, "application/zip", cancellationToken).ConfigureAwait(false);
            // The reuse cache is set only after the archive is complete and described, so a failed
            // build never becomes the recent bundle.
            _recentDiagnosticBundle = download;
            _recentDiagnosticBundleCreatedAtUtc = now;
            return new(download);
        }
        finally
        {
            _diagnosticBundleGate.Release();
        }
    }
}
