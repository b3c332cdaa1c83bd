/*
 * Installs a server profile's game package in the background, either with the portable SteamCMD
 * runtime or through a verified HTTPS ZIP stager followed by a publication step, and keeps a
 * durable status record in GamePackageInstallationStatusStore. StartWhileLifecycleHeldAsync runs a
 * disk preflight, saves an InProgress Queued status, registers a job task and, for SteamCMD only,
 * a pause token, then returns without waiting for the download. GetAsync reconciles the stored
 * status with what it can observe: the expected executable on disk, whether a tracked job or a
 * portable SteamCMD process is still alive, and, for ZIP packages, the publication receipt and
 * journal. The _stateGate semaphore serialises every read or write of _jobs and _pauseRequests and
 * most status transitions. The shutdown methods set _serviceShutdownRequested, which makes later
 * installs and update checks refuse to begin. Static helpers parse SteamCMD progress lines,
 * downloaded byte counts and build ids.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

internal sealed partial class SteamCmdInstallationCoordinator : IAsyncDisposable
{
    /// <summary>
    /// Stored as the status message by SavePausedAsync, so the user sees it on the paused record.
    /// </summary>
    internal const string PausedMessage = "Paused. Resume continues where it stopped; the files downloaded so far are kept.";

    private readonly PeldedexPaths _paths;
    private readonly ServerProfileStore _profileStore;
    private readonly GamePackageInstallationStatusStore _installationStore;
    private readonly CoreKeeperSupervisor _supervisor;
    private readonly ISteamCmdProcessRunner _processRunner;
    private readonly ILogger<SteamCmdInstallationCoordinator> _logger;
    /// <summary>
    /// Optional dependencies stay null when the caller does not supply them; the HTTPS ZIP pair
    /// below is checked in ResolveInstallMetadataAsync before any ZIP profile is used.
    /// </summary>
    private readonly PackageSettingsMaterializer? _settingsMaterializer;
    private readonly SteamCmdBootstrapper? _bootstrapper;
    private readonly IPortableSteamCmdProcessQuery _portableSteamCmdProcessQuery;
    private readonly InstalledGamePackageSizeScanner _packageSizeScanner;
    /// <summary>
    /// Takes a directory path and returns the free bytes on its drive; replaceable so the disk
    /// preflight can be driven without a real drive.
    /// </summary>
    private readonly Func<string, long> _availableDiskBytes;
    private readonly GameAdapterRuntimeProfileResolver? _runtimeProfileResolver;
    /// <summary>
    /// Both this and _httpsZipPublication must be present for any compiled HTTPS ZIP profile,
    /// otherwise metadata resolution throws InvalidOperationException.
    /// </summary>
    private readonly HttpsZipArchiveStager? _httpsZipStager;
    private readonly HttpsZipBinaryPublicationCoordinator? _httpsZipPublication;
    internal static readonly TimeSpan EthernetSampleInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Bounds each app info query in CheckForSteamUpdateAsync; the timeout failure message there
    /// says three minutes, so the two must change together.
    /// </summary>
    internal static readonly TimeSpan SteamUpdateCheckTimeout = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Used as a concurrent set (the byte value is ignored) of profiles whose installed size has
    /// already been re-measured by GetAsync during this instance's lifetime.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, byte> _startupSizeReconciled;
    /// <summary>
    /// Guards _jobs, _pauseRequests and the check-then-act status updates; always released in
    /// finally blocks, and waits on it are never nested.
    /// </summary>
    private readonly SemaphoreSlim _stateGate = new(1, 1);
    /// <summary>
    /// CheckForSteamUpdateAsync tries it with a zero timeout, so a held gate makes an update check
    /// skip instead of queueing.
    /// </summary>
    private readonly SemaphoreSlim _steamCmdGate = new(1, 1);
    /// <summary>
    /// One job task per profile; entries may remain after their task completes, which is why
    /// callers test IsCompleted rather than mere presence.
    /// </summary>
    private readonly Dictionary<Guid, Task> _jobs = [];
    /// <summary>
    /// Only SteamCMD jobs get an entry, so PauseAsync finds nothing to cancel for ZIP jobs.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> _pauseRequests = [];
    /// <summary>
    /// Cancelled by DisposeAsync and CancelAndDrainForServiceShutdownAsync; ZIP jobs and update
    /// queries link their tokens to it so shutdown cuts them short.
    /// </summary>
    private readonly CancellationTokenSource _shutdown = new();
    /// <summary>
    /// Volatile because CancelSafeShutdown writes it and CheckForSteamUpdateAsync reads it without
    /// holding _stateGate.
    /// </summary>
    private volatile bool _serviceShutdownRequested;

    public SteamCmdInstallationCoordinator(PeldedexPaths paths, ServerProfileStore profileStore,
        GamePackageInstallationStatusStore installationStore, CoreKeeperSupervisor supervisor,
        ISteamCmdProcessRunner runner, ILogger<SteamCmdInstallationCoordinator> logger,
        PackageSettingsMaterializer? settingsMaterializer = null, SteamCmdBootstrapper? bootstrapper = null,
        IPortableSteamCmdProcessQuery? portableSteamCmdProcessQuery = null,
        InstalledGamePackageSizeScanner? packageSizeScanner = null,
        GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null,
        HttpsZipArchiveStager? httpsZipStager = null,
        HttpsZipBinaryPublicationCoordinator? httpsZipPublication = null,
        Func<string, long>? availableDiskBytes = null)
    {
        _paths = paths;
        _profileStore = profileStore;
        _installationStore = installationStore;
        _supervisor = supervisor;
        _processRunner = runner;
        _logger = logger;
        _settingsMaterializer = settingsMaterializer;
        _bootstrapper = bootstrapper;
        _runtimeProfileResolver = runtimeProfileResolver;
        _httpsZipStager = httpsZipStager;
        _httpsZipPublication = httpsZipPublication;
        // When no process query is supplied, the Windows implementation is used.
        _portableSteamCmdProcessQuery = portableSteamCmdProcessQuery ?? new WindowsPortableSteamCmdProcessQuery();
        _packageSizeScanner = packageSizeScanner ?? new InstalledGamePackageSizeScanner(_paths);
        // Defaults to the drive-based free space lookup defined below.
        _availableDiskBytes = availableDiskBytes ?? GetAvailableDiskBytes;
        _startupSizeReconciled = new();
    }
    /// <summary>
    /// Returns true for the first sample and otherwise when the change reaches 5% of the previous
    /// rate, with a floor of 0.1. Example: previous 10 gives a threshold of 0.5, so 10.4 is not
    /// meaningful but 10.5 is; previous 1 gives max(0.1, 0.05) = 0.1.
    /// </summary>
    internal static bool IsMeaningfulEthernetChange(double? previous, double current)
        => previous is null || Math.Abs(current - previous.Value) >= Math.Max(0.1, Math.Abs(previous.Value) * 0.05);

    /// <summary>
    /// Returns the current installation status for a profile, correcting stale records as a side
    /// effect; it may save to the status store and may throw when a live SteamCMD cannot be
    /// inspected.
    /// </summary>
    public async Task<Peldedex.Core.Ipc.GamePackageInstallationResult> GetAsync(Guid profileId,
        CancellationToken cancellationToken)
    {
        var metadata = await LoadInstallMetadataAsync(profileId, cancellationToken).ConfigureAwait(false);
        var profile = metadata.Profile;
        // ZIP packages are reconciled against the publication receipt and journal instead of the
        // executable check below.
        if (metadata.IsHttpsZip)
            return await GetHttpsZipAsync(metadata, cancellationToken).ConfigureAwait(false);
        var status = await _installationStore.GetAsync(profileId, cancellationToken);
        // An InProgress record with no job tracked by this instance is left over from an earlier
        // service process, unless its SteamCMD is still running.
        if (status?.State == GamePackageInstallationState.InProgress)
        {
            await _stateGate.WaitAsync(cancellationToken);
            try
            {
                if (!_jobs.ContainsKey(profileId))
                {
                    // A portable SteamCMD that is still alive means the old job may still be
                    // writing, so the record is reported unchanged rather than failed.
                    var portableState = GetPortableSteamCmdProcessState();
                    if (portableState == PortableSteamCmdProcessState.Running)
                        return new Peldedex.Core.Ipc.GamePackageInstallationResult(status);
                    // Throwing leaves the InProgress record untouched instead of guessing that the
                    // old process is gone.
                    if (portableState == PortableSteamCmdProcessState.InspectionFailed)
                        throw new InvalidOperationException(
                            "Peldedex could not safely inspect a live SteamCMD process, so it preserved the active installation record.");

                    // Re-read under the gate because the record may have changed between the
                    // unlocked read above and acquiring _stateGate.
                    status = await _installationStore.GetAsync(profileId, cancellationToken);
                    if (status?.State == GamePackageInstallationState.InProgress)
                    {
                        // The orphaned job is recorded as Failed with one timestamp used for
                        // update, completion and phase start.
                        var finishedTime = DateTimeOffset.UtcNow;
                        status = status with
                        {
                            State = GamePackageInstallationState.Failed,
                            UpdatedAtUtc = finishedTime,
                            CompletedAtUtc = finishedTime,
                            Phase = GamePackageInstallationPhase.Failed,
                            PhaseStartedAtUtc = finishedTime,
                            Message = "The prior SteamCMD job was interrupted when Peldedex.Service stopped. Verify no SteamCMD process is active, then retry the explicit installation."
                        };

                        await _installationStore.SaveAsync(status, cancellationToken);
                    }
                }
            }
            finally
            {
                _stateGate.Release();
            }
        }

        // With no stored record, the status is derived from whether the executable exists.
        status ??= CreatePhysicalStatus(metadata);
        var actual = File.Exists(metadata.ExpectedExecutable);
        // Only the two physical states are corrected: NotInstalled with the executable present, or
        // Installed with it missing. Failed and InProgress records are left as they are even if
        // the file exists.
        if (status.State == GamePackageInstallationState.NotInstalled && actual ||
            status.State == GamePackageInstallationState.Installed && !actual)
        {
            status = CreatePhysicalStatus(metadata);
            await _installationStore.SaveAsync(status, cancellationToken);
        }

        // TryAdd makes the size scan run once per profile per instance;
        // StartWhileLifecycleHeldAsync clears the marker so the size is measured again after a new
        // install.
        if (status.State == GamePackageInstallationState.Installed && _startupSizeReconciled.TryAdd(profileId, 0))
        {
            try
            {
                status = await RecalculateInstalledSizeAsync(status, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Removing the marker on cancellation lets the next GetAsync retry the
                // measurement.
                _startupSizeReconciled.TryRemove(profileId, out _);
                throw;
            }
        }

        return new Peldedex.Core.Ipc.GamePackageInstallationResult(status);
    }

    /// <summary>
    /// Hands the profile id and StartWhileLifecycleHeldAsync to the supervisor's
    /// ExecuteWhileStoppedAsync, which supplies the ServerProfile the callback works on; its result
    /// is returned unchanged.
    /// </summary>
    public async Task<Peldedex.Core.Ipc.GamePackageInstallationResult> StartAsync(Guid profileId,
        CancellationToken cancellationToken)
        => await _supervisor.ExecuteWhileStoppedAsync(profileId, StartWhileLifecycleHeldAsync, cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// Returns as soon as the Queued status is saved and the job task is registered; the actual
    /// download runs in the background task.
    /// </summary>
    internal async Task<Peldedex.Core.Ipc.GamePackageInstallationResult> StartWhileLifecycleHeldAsync(
        ServerProfile profile, CancellationToken cancellationToken)
    {
        // The profile is replaced by the resolved one because schema-2 resolution returns its own
        // profile.
        var metadata = await ResolveInstallMetadataAsync(profile, cancellationToken).ConfigureAwait(false);
        profile = metadata.Profile;
        if (metadata.IsHttpsZip)
            await _httpsZipPublication!.EnsureCanStageAsync(profile, cancellationToken).ConfigureAwait(false);
        var steamCmd = _paths.ResolveRootRelative("Runtime/SteamCMD/steamcmd.exe");
        // Checked before the free-space query so the install directory path is not followed
        // through a reparse point under the root.
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, metadata.InstallDirectory);
        var availableBytes = _availableDiskBytes(metadata.InstallDirectory);
        var replacementExists = File.Exists(metadata.ExpectedExecutable);
        // Only a SteamCMD install over an existing executable gets the capped requirement; a ZIP
        // install always needs its full estimate.
        var requiredBytes = EnsureDiskPreflight(
            availableBytes,
            metadata.EstimatedRequiredDiskBytes,
            !metadata.IsHttpsZip && replacementExists);
        await _stateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Once shutdown has been committed or started, new installs are refused under the same
            // gate the shutdown methods use, so none can slip in between.
            if (_serviceShutdownRequested)
                throw new InvalidOperationException("Peldedex.Service is shutting down and cannot begin another SteamCMD installation.");

            // A repeated start while a job is running returns that job's stored status instead of
            // starting a second job for the profile.
            if (_jobs.TryGetValue(profile.Id, out var active) && !active.IsCompleted)
            {
                var current = await _installationStore.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false)
                              ?? throw new InvalidDataException("The active SteamCMD job has no durable installation status.");
                return new Peldedex.Core.Ipc.GamePackageInstallationResult(current);
            }

            // Only checked for a SteamCMD start when no job tracked here is incomplete; while any
            // tracked job runs, a live portable SteamCMD does not block starting another profile's
            // job.
            if (!metadata.IsHttpsZip &&
                !_jobs.Values.Any(job => !job.IsCompleted))
            {
                EnsurePortableSteamCmdNotRunning();
            }

            var now = DateTimeOffset.UtcNow;
            var installing = new GamePackageInstallationStatus
            {
                ProfileId = profile.Id,
                PackageId = profile.Package.PackageId,
                State = GamePackageInstallationState.InProgress,
                InstallationRelativePath = metadata.InstallDirectoryRelativePath,
                UpdatedAtUtc = now,
                StartedAtUtc = now,
                Phase = GamePackageInstallationPhase.Queued,
                PhaseStartedAtUtc = now,
                InstalledPackageVersion = profile.Package.PackageVersion,
                Message = metadata.IsHttpsZip
                    ? "Queued for the verified official HTTPS ZIP worker. The game download has not started yet."
                    : "Queued for Peldedex's portable SteamCMD worker. The game download has not started yet.",
                EstimatedRequiredDiskBytes = requiredBytes,
                AvailableDiskBytesAtPreflight = availableBytes
            };
            // Clearing the marker makes the next GetAsync re-measure the installed size once the
            // new install finishes.
            _startupSizeReconciled.TryRemove(profile.Id, out _);
            // Saved before the job starts so a concurrent GetAsync already sees InProgress and
            // does not treat the profile as idle.
            await _installationStore.SaveAsync(installing, cancellationToken).ConfigureAwait(false);
            var pause = new CancellationTokenSource();
            // ZIP jobs still get a token source, but it is not registered, so it can never be
            // cancelled through PauseAsync.
            if (!metadata.IsHttpsZip) _pauseRequests[profile.Id] = pause;
            // The job task is not awaited here; storing it in _jobs while the gate is held makes a
            // concurrent start see it as active.
            var job = RunJobAsync(metadata, steamCmd, installing, pause);
            _jobs[profile.Id] = job;
            return new Peldedex.Core.Ipc.GamePackageInstallationResult(installing);
        }
        finally
        {
            _stateGate.Release();
        }
    }

    /// <summary>
    /// Cancels outstanding work, waits for every job task, then disposes the semaphores and the
    /// shutdown source.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _shutdown.Cancel();
        // The job list is copied under the gate and awaited outside it, since waiting while
        // holding the gate would block any job that calls ForgetJobAsync.
        await _stateGate.WaitAsync();
        Task[] jobs;
        try
        {
            jobs = [.. _jobs.Values];
        }
        finally
        {
            _stateGate.Release();
        }

        if (jobs.Length != 0)
            await Task.WhenAll(jobs);
        // Disposed only after the jobs finish, because jobs may still be using these gates until
        // then.
        _stateGate.Dispose();
        _steamCmdGate.Dispose();
        _shutdown.Dispose();
    }

    /// <summary>
    /// Removes a finished job's entries; the pause source is removed only if it is the same
    /// instance, so a newer entry for the same profile is kept.
    /// </summary>
    private async Task ForgetJobAsync(Guid profileId, CancellationTokenSource pause)
    {
        await _stateGate.WaitAsync().ConfigureAwait(false);
        try
        {
            _jobs.Remove(profileId);
            if (_pauseRequests.TryGetValue(profileId, out var current) && ReferenceEquals(current, pause))
                _pauseRequests.Remove(profileId);
        }
        finally
        {
            _stateGate.Release();
        }

        // Disposed after the gate is released; the source is no longer reachable from
        // _pauseRequests at this point.
        pause.Dispose();
    }

    private async Task<PhysicalInstallMetadata> LoadInstallMetadataAsync(Guid profileId,
        CancellationToken cancellationToken)
    {
        // A missing profile surfaces as KeyNotFoundException before any metadata is resolved.
        var profile = await _profileStore.GetAsync(profileId, cancellationToken)
                      ?? throw new KeyNotFoundException("The requested server profile was not found.");
        return await ResolveInstallMetadataAsync(profile, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the install metadata for a profile: schema 1 uses the built-in registry, schema 2
    /// goes through the signed runtime resolver, and any other schema always throws.
    /// </summary>
    private async Task<PhysicalInstallMetadata> ResolveInstallMetadataAsync(ServerProfile profile,
        CancellationToken cancellationToken)
    {
        ResolvedGameAdapterRuntimeProfile runtime;
        if (profile.SchemaVersion == 1)
        {
            var legacyPackage = TrustedServerProfile.Validate(profile);
            runtime = ResolvedGameAdapterRuntimeProfile.BuiltIn(profile, legacyPackage);
        }
        else if (profile.SchemaVersion == 2)
        {
            // Schema 2 cannot proceed without the resolver; the resolved runtime also supplies the
            // profile used from here on.
            runtime = await (_runtimeProfileResolver ?? throw new InvalidOperationException(
                    "Schema-v2 SteamCMD installation requires the signed adapter runtime resolver."))
                .ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
            profile = runtime.Profile;
        }
        else
        {
            // Validation runs first so that a validation error is reported if there is one;
            // otherwise the unsupported schema error is thrown.
            ServerProfileValidator.ValidateAndThrow(profile);
            throw new InvalidDataException("The selected package has an unsupported server profile schema.");
        }
        var compiledHttpsZip = runtime.CompiledPackageV2?.Manifest.Distribution.Kind ==
                               GameAdapterDistributionKind.HttpsZip;
        if (compiledHttpsZip &&
            (_httpsZipStager is null || _httpsZipPublication is null))
            throw new InvalidOperationException("Verified HTTPS ZIP installation is unavailable in this Service composition.");
        // Non-ZIP packages must be Steam-distributed with a positive app id; a null or zero id
        // fails the pattern and throws.
        if (!(compiledHttpsZip) && (profile.Package.Distribution.Provider != DistributionProvider.Steam ||
                                    profile.Package.Distribution.SteamAppId is not > 0))
        {
            throw new InvalidOperationException(profile.SchemaVersion == 1
                ? "The selected built-in package is not installable through SteamCMD."
                : "The selected signed adapter package is not installable through SteamCMD.");
        }

        // The manifest estimate wins when a compiled package exists; otherwise the built-in
        // registry supplies the size for the package id.
        var requiredBytes = runtime.CompiledPackageV2?.Manifest.Presentation.EstimatedRequiredDiskBytes
                            ?? BuiltInGamePackageRegistry.GetRequiredInstallBytes(profile.Package.PackageId);
        if (compiledHttpsZip)
        {
            var distribution = runtime.CompiledPackageV2!.Manifest.Distribution.HttpsZip!;
            // ZIP needs room for both the archive and its extracted files; checked arithmetic
            // turns an overflowing sum into OverflowException. Example: archive 1 GB plus 3 GB of
            // files gives 4 GB, which replaces a 2 GB manifest estimate.
            requiredBytes = Math.Max(requiredBytes,
                checked(distribution.ArchiveLength +
                        GameAdapterHttpsZipInventory.GetInstalledFiles(distribution).Sum(file => file.Length)));
        }
        var installDirectoryRelativePath = profile.Package.Distribution.InstallDirectoryRelativePath;
        // An absent Steam app id becomes 0, which CheckForSteamUpdateAsync treats as a non-Steam
        // game.
        return new PhysicalInstallMetadata(
            runtime,
            installDirectoryRelativePath,
            _paths.ResolveRootRelative(installDirectoryRelativePath),
            _paths.ResolveRootRelative(profile.Launch.ExecutableRelativePath),
            profile.Package.Distribution.SteamAppId ?? 0,
            profile.Package.Distribution.ValidateBeforeLaunch,
            requiredBytes);
    }


    /// <summary>
    /// Only a downloading stage with a known positive total yields a percentage. Example: 512 of
    /// 2048 bytes gives 25.0; any other stage or an unknown total gives null.
    /// </summary>
    private static double? CalculateBootstrapProgress(SteamCmdBootstrapProgress progress)
        => progress is
           {
               Stage: SteamCmdBootstrapStage.Downloading,
               BytesDownloaded: >= 0, TotalBytes: > 0
           } &&
           progress.BytesDownloaded is { } downloaded && progress.TotalBytes is { } total
            ? Math.Round(Math.Clamp(downloaded * 100d / total, 0, 100), 1, MidpointRounding.AwayFromZero)
            : null;

    /// <summary>
    /// Parses a SteamCMD update-state line into a phase and a percentage. Example: "Update state
    /// (0x5) downloading, progress: 42.57 (…)" gives phase "downloading" and 42.6.
    /// </summary>
    internal static bool TryParseSteamCmdProgress(
        string line, out string phase, out double progressPercent)
    {
        ArgumentNullException.ThrowIfNull(line);
        var match = SteamCmdProgressRegex().Match(line);
        // A non-match, an unparsable number or a value outside 0–100 clears both outputs and
        // returns false.
        if (!match.Success || !double.TryParse(
                match.Groups["progress"].Value, System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out progressPercent) ||
            progressPercent is < 0 or > 100)
        {
            phase = string.Empty;
            progressPercent = 0;
            return false;
        }

        // Lower-cased because the pattern matches case-insensitively; "verifying update" is folded
        // into "verifying".
        var rawPhase = match.Groups["phase"].Value.Trim().ToLowerInvariant();
        phase = rawPhase == "verifying update" ? "verifying" : rawPhase;
        progressPercent = Math.Round(progressPercent, 1, MidpointRounding.AwayFromZero);
        // Other phase names still leave phase and progressPercent set, but return false, so
        // callers must check the result before using them.
        return phase is "downloading" or "verifying" or "committing";
    }

    /// <summary>
    /// Extracts the explicit network-byte count from SteamCMD's own download phase line.
    /// </summary>
    internal static bool TryParseSteamCmdDownloadedBytes(string line, out long downloadedBytes)
    {
        ArgumentNullException.ThrowIfNull(line);
        // NumberStyles.None accepts digits only, so a count too large for long fails TryParse and
        // the method returns false.
        var match = SteamCmdDownloadedBytesRegex().Match(line);
        if (!match.Success || !long.TryParse(
                match.Groups["downloaded"].Value,
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out downloadedBytes) || downloadedBytes < 0)
        {
            downloadedBytes = 0;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Converts bytes per second to megabits per second. Example: 1,250,000 B/s gives "10.0 Mb/s";
    /// NaN, infinity or a negative rate gives an empty string. The decimal separator follows the
    /// current culture.
    /// </summary>
    private static string FormatDownloadRate(double bytesPerSecond)
        => double.IsFinite(bytesPerSecond) && bytesPerSecond >= 0
            ? $"{bytesPerSecond * 8 / 1_000_000:0.0} Mb/s"
            : string.Empty;

    /// <summary>
    /// The phase is matched lazily up to the first comma, and the progress allows up to three
    /// integer digits with an optional fraction, so values like 100.00 still match.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"Update state \(0x[0-9a-f]+\)\s+(?<phase>[a-z][a-z -]*?),\s*progress:\s*(?<progress>\d{1,3}(?:\.\d+)?)",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant |
        System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex SteamCmdProgressRegex();

    /// <summary>
    /// Matches only downloading lines that carry a "(downloaded / total)" pair and captures the
    /// first number.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"Update state \(0x[0-9a-f]+\)\s+downloading,\s*progress:\s*\d{1,3}(?:\.\d+)?\s*\(\s*(?<downloaded>\d+)\s*/\s*\d+\s*\)",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant |
        System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex SteamCmdDownloadedBytesRegex();
    /// <summary>
    /// The state is always queried for the steamcmd.exe under the portable root, resolved to a full
    /// path.
    /// </summary>
    private PortableSteamCmdProcessState GetPortableSteamCmdProcessState()
        => _portableSteamCmdProcessQuery.GetState(Path.GetFullPath(
            _paths.ResolveRootRelative("Runtime/SteamCMD/steamcmd.exe")));

    /// <summary>
    /// Passes only for NotRunning; both Running and InspectionFailed throw, each with its own
    /// message.
    /// </summary>
    private void EnsurePortableSteamCmdStoppedForShutdown()
    {
        var state = GetPortableSteamCmdProcessState();
        if (state == PortableSteamCmdProcessState.NotRunning)
            return;

        throw new InvalidOperationException(state == PortableSteamCmdProcessState.Running
            ? "A portable SteamCMD process outside Peldedex's active installation jobs is still running. Peldedex cannot safely shut down until that process exits."
            : "Peldedex could not safely inspect a live SteamCMD process, so shutdown was refused while it may still be modifying the portable runtime.");
    }

    /// <summary>
    /// Same refusal rule as the shutdown check, worded for an install attempt.
    /// </summary>
    private void EnsurePortableSteamCmdNotRunning()
    {
        var state = GetPortableSteamCmdProcessState();
        if (state == PortableSteamCmdProcessState.Running)
        {
            throw new InvalidOperationException(
                "Peldedex's portable SteamCMD is already running. Wait for that process to finish before installing or retrying a package.");
        }
        if (state == PortableSteamCmdProcessState.InspectionFailed)
        {
            throw new InvalidOperationException(
                "Peldedex could not safely inspect a live SteamCMD process, so package installation was refused.");
        }
    }

    /// <summary>
    /// Read-only check: it throws if a tracked job is incomplete or a portable SteamCMD is alive,
    /// but sets no flag.
    /// </summary>
    internal async Task EnsureSafeToShutdownAsync(CancellationToken cancellationToken)
    {
        await _stateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_jobs.Values.Any(job => !job.IsCompleted))
            {
                throw new InvalidOperationException(
                    "Peldedex's portable SteamCMD installation is still running. Wait for every package installation to finish before exiting Peldedex.");
            }

            EnsurePortableSteamCmdStoppedForShutdown();
        }
        finally
        {
            _stateGate.Release();
        }
    }

    /// <summary>
    /// The flag is set and the token cancelled under the gate so no new start can register between
    /// them; the jobs are awaited outside the gate, then the final process check may still throw.
    /// </summary>
    internal async Task CancelAndDrainForServiceShutdownAsync(CancellationToken cancellationToken)
    {
        Task[] activeJobs;
        await _stateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _serviceShutdownRequested = true;
            _shutdown.Cancel();
            activeJobs = [.. _jobs.Values.Where(job => !job.IsCompleted)];
        }
        finally
        {
            _stateGate.Release();
        }

        if (activeJobs.Length > 0)
            await Task.WhenAll(activeJobs).ConfigureAwait(false);
        EnsurePortableSteamCmdStoppedForShutdown();
    }

    /// <summary>
    /// The job check and the flag are done inside one hold of the gate, so a start that raced in
    /// before the commit is detected here and one arriving later is refused.
    /// </summary>
    internal async Task CommitSafeShutdownAsync(CancellationToken cancellationToken)
    {
        await _stateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_jobs.Values.Any(job => !job.IsCompleted))
            {
                throw new InvalidOperationException(
                    "Peldedex's portable SteamCMD installation started before shutdown could be committed. Wait for it to finish, then close Peldedex again.");
            }

            EnsurePortableSteamCmdStoppedForShutdown();
            _serviceShutdownRequested = true;
        }
        finally
        {
            _stateGate.Release();
        }
    }

    /// <summary>
    /// Only the flag is cleared here; the _shutdown token source is not touched.
    /// </summary>
    internal void CancelSafeShutdown() => _serviceShutdownRequested = false;

    /// <summary>
    /// Requests a pause by cancelling the profile's pause token; the returned status is the stored
    /// record as it was before the pause is recorded.
    /// </summary>
    public async Task<Peldedex.Core.Ipc.GamePackageInstallationResult> PauseAsync(Guid profileId,
        CancellationToken cancellationToken)
    {
        await _stateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var status = await _installationStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
            // All of these must hold: a registered pause source, an incomplete job and an
            // InProgress record. A ZIP job never has a pause source, so it always fails here.
            if (!_pauseRequests.TryGetValue(profileId, out var pause) ||
                !_jobs.TryGetValue(profileId, out var job) || job.IsCompleted ||
                status?.State != GamePackageInstallationState.InProgress)
            {
                throw new InvalidOperationException(
                    "This server has no SteamCMD download running, so there is nothing to pause. Official ZIP downloads cannot be paused.");
            }

            // Once SteamCMD has exited successfully, the remaining work is Peldedex's
            // own bounded validation/publication and is intentionally not interrupted.
            if (status.Phase is GamePackageInstallationPhase.Finalizing
                or GamePackageInstallationPhase.Completed)
                throw new InvalidOperationException(
                    "SteamCMD has finished and Peldedex is completing the install, which cannot be paused. It will finish shortly.");

            // Cancellation only signals the job; recording the paused state is left to the job.
            pause.Cancel();
            return new Peldedex.Core.Ipc.GamePackageInstallationResult(status);
        }
        finally
        {
            _stateGate.Release();
        }
    }

    /// <summary>
    /// All three conditions are required: the pause token was cancelled, SteamCMD had not
    /// completed, and the failure is a cancellation. Any other failure, or a cancellation after
    /// SteamCMD completed, is not treated as a pause.
    /// </summary>
    internal static bool IsPauseOutcome(Exception exception, CancellationToken pauseToken,
        bool steamCmdCompleted)
        => pauseToken.IsCancellationRequested &&
           !steamCmdCompleted &&
           exception is OperationCanceledException;

    /// <summary>
    /// Stores the paused state as Failed with phase Paused, keeping the last progress and clearing
    /// the live rate.
    /// </summary>
    private async Task SavePausedAsync(GamePackageInstallationStatus installing, Guid profileId)
    {
        var ended = DateTimeOffset.UtcNow;
        try
        {
            // CancellationToken.None lets the paused record be written even though the job's own
            // tokens are already cancelled.
            await _installationStore.SaveAsync(installing with
            {
                State = GamePackageInstallationState.Failed,
                UpdatedAtUtc = ended,
                CompletedAtUtc = ended,
                Phase = GamePackageInstallationPhase.Paused,
                PhaseStartedAtUtc = ended,
                ProgressPercent = installing.ProgressPercent,
                EthernetReceiveMegabitsPerSecond = null,
                Message = PausedMessage
            }, CancellationToken.None).ConfigureAwait(false);
            _logger.LogInformation("Paused the game install for profile {ProfileId}", profileId);
        }
        catch (Exception error)
        {
            // A storage failure is only logged, so the caller's pause handling continues.
            _logger.LogError(error, "Could not persist paused installation status for profile {ProfileId}", profileId);
        }
    }

    /// <summary>
    /// Builds a status purely from the disk: a ZIP package is never reported Installed here, and an
    /// installed SteamCMD package gets its build id from the app manifest.
    /// </summary>
    private GamePackageInstallationStatus CreatePhysicalStatus(PhysicalInstallMetadata metadata)
    {
        var profile = metadata.Profile;
        var installed = !metadata.IsHttpsZip && File.Exists(metadata.ExpectedExecutable);
        var status = new GamePackageInstallationStatus
        {
            ProfileId = profile.Id,
            PackageId = profile.Package.PackageId,
            State = installed ? GamePackageInstallationState.Installed : GamePackageInstallationState.NotInstalled,
            InstallationRelativePath = metadata.InstallDirectoryRelativePath,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            CompletedAtUtc = installed ? DateTimeOffset.UtcNow : null,
            SteamBuildId = installed ? TryReadBuildId(metadata.AppId, metadata.InstallDirectoryRelativePath) : null,
            InstalledPackageVersion = profile.Package.PackageVersion,
            EstimatedRequiredDiskBytes = metadata.EstimatedRequiredDiskBytes,
            Message = installed
                ? "The trusted package executable is present at its portable path."
                : "The package has not been installed at its portable path."
        };
        return status;
    }

    /// <summary>
    /// Re-measures the install directory and saves only when the size changed; on a measurement
    /// failure the size becomes null, which is also saved if a size was stored before.
    /// </summary>
    private async Task<GamePackageInstallationStatus> RecalculateInstalledSizeAsync(
        GamePackageInstallationStatus status, CancellationToken cancellationToken)
    {
        long? measured;
        try
        {
            measured = _packageSizeScanner.Calculate(status.InstallationRelativePath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
                                   InvalidDataException or OverflowException)
        {
            // Keep installed status usable and refresh on the next startup if the
            // external program owns, removes or transiently locks its directory.
            _logger.LogWarning(ex, "Could not safely measure installed package {PackageId} for profile {ProfileId}",
                status.PackageId, status.ProfileId);
            measured = null;
        }

        // Unchanged sizes skip the store write. Example: stored 5,000 and measured 5,000 returns
        // the same record.
        if (status.InstalledSizeBytes == measured) return status;
        var updated = status with { InstalledSizeBytes = measured };
        await _installationStore.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
        return updated;
    }

    /// <summary>
    /// Free space is read for the drive root of the full target path; a path with no root throws
    /// IOException.
    /// </summary>
    private static long GetAvailableDiskBytes(string target)
        => new DriveInfo(Path.GetPathRoot(Path.GetFullPath(target)) ?? throw new IOException(
                "Peldedex could not identify the portable installation drive."))
            .AvailableFreeSpace;

    /// <summary>
    /// Divides by 2^30, so 1,610,612,736 bytes prints as "1.5 GB".
    /// </summary>
    private static string FormatBytes(long bytes)
        => $"{bytes / 1_073_741_824.0:0.0} GB";

    /// <summary>
    /// Requires the estimate plus a 1 GiB reserve to be free, and returns the estimate that was
    /// applied. When the executable already exists, the estimate is capped at 2 GiB. Example: 30
    /// GiB required with an existing executable needs 3 GiB free and returns 2 GiB.
    /// </summary>
    internal static long EnsureDiskPreflight(
        long availableBytes,
        long requiredBytes,
        bool executableAlreadyExists,
        long portableReserveBytes = 1_073_741_824)
    {
        var preflightRequirement = executableAlreadyExists
            ? Math.Min(requiredBytes, 2_147_483_648)
            : requiredBytes;
        if (availableBytes < preflightRequirement + portableReserveBytes)
        {
            throw new IOException(
                $"The portable Peldedex drive has {FormatBytes(availableBytes)} free, but this package needs an estimated {FormatBytes(preflightRequirement)} plus a 1 GB working reserve. Move the portable Peldedex root to a larger drive or add storage before installing.");
        }

        return preflightRequirement;
    }

    /// <summary>
    /// Lists the app manifest paths in lookup order: the install directory's steamapps first, then
    /// the portable SteamCMD runtime's steamapps.
    /// </summary>
    internal static IReadOnlyList<string> SteamAppManifestCandidates(
        PeldedexPaths paths, string? installDirectoryRelativePath, uint appId)
    {
        var file = $"appmanifest_{appId}.acf";
        var paths_out = new List<string>(2);
        if (!string.IsNullOrWhiteSpace(installDirectoryRelativePath))
        {
            try
            {
                // An install path the resolver rejects is skipped silently, leaving only the
                // runtime candidate.
                paths_out.Add(Path.Combine(
                    paths.ResolveRootRelative(installDirectoryRelativePath), "steamapps", file));
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidDataException)
            {
            }
        }

        paths_out.Add(paths.ResolveRootRelative("Runtime/SteamCMD/steamapps/" + file));
        return paths_out;
    }

    /// <summary>
    /// Returns the first build id found among the candidates, or null when none is readable.
    /// </summary>
    internal string? TryReadBuildId(uint appId, string? installDirectoryRelativePath)
    {
        foreach (var path in SteamAppManifestCandidates(_paths, installDirectoryRelativePath, appId))
        {
            try
            {
                var info = new FileInfo(path);
                // Missing files and files over 2 MiB are skipped without reading them.
                if (!info.Exists || info.Length > 2 * 1024 * 1024)
                    continue;

                var content = File.ReadAllText(path);
                var match = SteamBuildIdRegex().Match(content);
                if (match.Success)
                    return match.Groups["id"].Value;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Unreadable manifests simply provide no build id; the next candidate is tried.
            }
        }
        return null;
    }

    /// <summary>
    /// Any line mentioning password, token or secret, in any letter case, is replaced whole; other
    /// lines are cut to 4096 characters.
    /// </summary>
    internal static string SanitizeSteamCmdLine(string line)
    {
        ArgumentNullException.ThrowIfNull(line);
        if (line.Contains("password", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("token", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("secret", StringComparison.OrdinalIgnoreCase))
        {
            return "[Peldedex redacted a SteamCMD line containing credential material]";
        }

        return line.Length <= 4096 ? line : line[..4096];
    }

    /// <summary>
    /// Matches the first quoted buildid key with a numeric value anywhere in the manifest text.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"""buildid""\s+""(?<id>[0-9]+)""",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant |
        System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex SteamBuildIdRegex();

    /// <summary>
    /// Resolved install details for one profile; InstallDirectory and ExpectedExecutable are
    /// absolute paths resolved from the root-relative ones.
    /// </summary>
    private sealed record PhysicalInstallMetadata(
        ResolvedGameAdapterRuntimeProfile RuntimeProfile,
        string InstallDirectoryRelativePath,
        string InstallDirectory,
        string ExpectedExecutable,
        uint AppId,
        bool Validate,
        long EstimatedRequiredDiskBytes)
    {
        internal ServerProfile Profile => RuntimeProfile.Profile;

        /// <summary>
        /// The same test ResolveInstallMetadataAsync uses, so a ZIP record here always had both ZIP
        /// dependencies present when it was built.
        /// </summary>
        internal bool IsHttpsZip =>
            RuntimeProfile.CompiledPackageV2?.Manifest.Distribution.Kind ==
            GameAdapterDistributionKind.HttpsZip;
    }

}

internal partial class SteamCmdInstallationCoordinator
{
    /// <summary>
    /// Status for ZIP profiles, ordered as: a running job's stored record, a pending publication
    /// journal, a stored Failed record, then reconciliation against the receipt.
    /// </summary>
    private async Task<Peldedex.Core.Ipc.GamePackageInstallationResult> GetHttpsZipAsync(
        PhysicalInstallMetadata metadata, CancellationToken token)
    {
        var profile = metadata.Profile;
        // Read before taking the gate; a running job with no stored record falls through to
        // reconciliation.
        var status = await _installationStore.GetAsync(profile.Id, token).ConfigureAwait(false);
        await _stateGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (_jobs.TryGetValue(profile.Id, out var running) && !running.IsCompleted &&
                status is not null)
            {
                return new Peldedex.Core.Ipc.GamePackageInstallationResult(status);
            }
        }
        finally
        {
            _stateGate.Release();
        }

        // The receipt is read before the journal check, so it is read even when a journal exists.
        var journal = await _httpsZipPublication!.ReadReceiptAsync(profile, token).ConfigureAwait(false);
        // A journal file means a publication did not finish; the Failed result is returned without
        // being saved.
        if (Path.Exists(_httpsZipPublication.JournalPath(profile.Id)))
        {
            return new Peldedex.Core.Ipc.GamePackageInstallationResult((status ?? CreatePhysicalStatus(metadata)) with
            {
                State = GamePackageInstallationState.Failed,
                Message = "Game installation recovery needs attention. This server's start and mutations are blocked until its interrupted binary publication can be recovered safely. Existing data and transaction generations were retained."
            });
        }

        // A stored Failed record is returned as it is and not overwritten by receipt
        // reconciliation.
        if (status?.State == GamePackageInstallationState.Failed)
            return new Peldedex.Core.Ipc.GamePackageInstallationResult(status);
        // Reaching here with InProgress means no job of this instance is running for the profile.
        var thisProcessActiveJob = status?.State == GamePackageInstallationState.InProgress;
        // The operation counts as interrupted when no receipt exists, or the receipt belongs to a
        // different package identity than the profile's.
        var interruptedOfficialOperation = thisProcessActiveJob &&
                                           (journal is null ||
                                            !object.Equals(journal.Identity, profile.AdapterPackageV2));
        var now = DateTimeOffset.UtcNow;
        // With a receipt, the stored completion time is kept, or now is used; without one it is
        // cleared.
        DateTimeOffset? completedAt = journal is null ? null : status?.CompletedAtUtc ?? now;
        // A record already in Completed keeps its phase start; otherwise the completion time is
        // used.
        DateTimeOffset? phaseStartedAt = journal is null
            ? null
            : status?.Phase == GamePackageInstallationPhase.Completed
                ? status!.PhaseStartedAtUtc ?? completedAt
                : completedAt;
        // Reconcile persisted status with the one cross-process filesystem authority if the
        // Service restarted or became disconnected mid-stage.
        var reconciled = (status ?? CreatePhysicalStatus(metadata)) with
        {
            State = interruptedOfficialOperation
                ? GamePackageInstallationState.Failed
                : journal is null ? GamePackageInstallationState.NotInstalled : GamePackageInstallationState.Installed,
            UpdatedAtUtc = now,
            CompletedAtUtc = completedAt,
            Phase = journal is null ? null : GamePackageInstallationPhase.Completed,
            PhaseStartedAtUtc = phaseStartedAt,
            SteamBuildId = null,
            ProgressPercent = null,
            EthernetReceiveMegabitsPerSecond = null,
            InstalledPackageVersion = profile.Package.PackageVersion,
            InstalledSizeBytes = journal?.Files.Sum(file => file.Length),
            Message = interruptedOfficialOperation
                ? "The previous official distribution operation was interrupted before committing. Existing data was preserved; retry the explicit installation."
                : journal is null
                    ? "The official distribution has not been installed by Peldedex."
                    : "The owned official distribution installation is recorded and signature-bound."
        };
        // Saved on every call that gets this far, so UpdatedAtUtc moves forward on each status
        // read.
        await _installationStore.SaveAsync(reconciled, token).ConfigureAwait(false);
        return new Peldedex.Core.Ipc.GamePackageInstallationResult(reconciled);
    }

    /// <summary>
    /// Runs one ZIP install: stages the archive with a 20-minute deadline linked to service
    /// shutdown, sampling Ethernet telemetry meanwhile, then publishes through the supervisor and
    /// disposes the staged payload.
    /// </summary>
    private async Task RunHttpsZipJobCoreAsync(PhysicalInstallMetadata metadata,
        GamePackageInstallationStatus installing)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(20));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token, _shutdown.Token);
        var token = linked.Token;
        var compiled = metadata.RuntimeProfile.CompiledPackageV2!;
        using var telemetryCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Serialises the telemetry loop and the progress callback, which both replace the captured
        // installing record and save it.
        using var telemetryGate = new SemaphoreSlim(1, 1);
        HttpsZipStagedPayload? staged = null;

        // Saves the receive rate about every 750 ms until staging ends; the first sample only
        // primes the tracker, and ticks without a rate are skipped.
        async Task SampleTelemetryAsync()
        {
            var tracker = new EthernetReceiveRateTracker();
            tracker.SampleMegabitsPerSecond();
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(750));
            try
            {
                while (await timer.WaitForNextTickAsync(telemetryCancellation.Token).ConfigureAwait(false))
                {
                    if (tracker.SampleMegabitsPerSecond() is not { } rate)
                        continue;

                    await telemetryGate.WaitAsync(telemetryCancellation.Token).ConfigureAwait(false);
                    try
                    {
                        // The peak treats a missing previous peak as 0, so the first rate becomes
                        // the peak.
                        installing = installing with
                        {
                            UpdatedAtUtc = DateTimeOffset.UtcNow,
                            EthernetReceiveMegabitsPerSecond = rate,
                            PeakEthernetReceiveMegabitsPerSecond =
                                Math.Max(installing.PeakEthernetReceiveMegabitsPerSecond ?? 0, rate)
                        };
                        await _installationStore.SaveAsync(installing, telemetryCancellation.Token).ConfigureAwait(false);
                    }
                    finally
                    {
                        telemetryGate.Release();
                    }
                }
            }
            catch (OperationCanceledException) when (telemetryCancellation.IsCancellationRequested)
            {
            }
            catch (Exception ex) when (ex is System.Net.NetworkInformation.NetworkInformationException or
                                           PlatformNotSupportedException or OverflowException)
            {
                _logger.LogDebug("Host Ethernet counters became unavailable during official distribution staging");
            }
        }

        // Maps the stager's phase to an installation phase and saves progress. Example: 250 of
        // 1000 bytes gives 25; a non-positive total gives null.
        async Task HandleStagingProgressAsync(HttpsZipStagingProgress progress, CancellationToken ct)
        {
            await telemetryGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                var phase = progress.Phase switch
                {
                    HttpsZipStagingPhase.Downloading => GamePackageInstallationPhase.Downloading,
                    HttpsZipStagingPhase.VerifyingArchive => GamePackageInstallationPhase.Verifying,
                    HttpsZipStagingPhase.Extracting => GamePackageInstallationPhase.Committing,
                    _ => GamePackageInstallationPhase.Finalizing
                };
                var now = DateTimeOffset.UtcNow;
                installing = installing with
                {
                    UpdatedAtUtc = now,
                    Phase = phase,
                    PhaseStartedAtUtc = installing.Phase == phase ? installing.PhaseStartedAtUtc : now,
                    DownloadStartedAtUtc = phase == GamePackageInstallationPhase.Downloading
                        ? installing.DownloadStartedAtUtc ?? now : installing.DownloadStartedAtUtc,
                    ProgressPercent = progress.TotalBytes <= 0 ? null
                        : Math.Clamp(100.0 * progress.CompletedBytes / progress.TotalBytes, 0, 100),
                    Message = phase switch
                    {
                        GamePackageInstallationPhase.Downloading => "Downloading the exact signed official game distribution.",
                        GamePackageInstallationPhase.Verifying => "Verifying the official archive identity and bounded ZIP structure.",
                        GamePackageInstallationPhase.Committing => "Checking every archive entry and staging only the exact signed binary inventory.",
                        _ => "Verified staging is complete; waiting for stopped binary publication."
                    }
                };
                await _installationStore.SaveAsync(installing, ct).ConfigureAwait(false);
            }
            finally
            {
                telemetryGate.Release();
            }
        }

        // Runs inside the supervisor's ExecuteWhileStoppedAsync: it re-resolves the profile,
        // requires it to match the snapshot taken at start, publishes the staged files, then hands
        // the completed status to the completion step along with the prerequisite installer.
        async Task<GamePackageInstallationStatus> PublishWhileStoppedAsync(ServerProfile current, CancellationToken ct)
        {
            var refreshed = await ResolveInstallMetadataAsync(current, ct).ConfigureAwait(false);
            TrustedProfileEquality.Ensure(refreshed.Profile, metadata.Profile, "official distribution installation snapshot");
            await _httpsZipPublication!.PublishAsync(refreshed.Profile, staged!, ct).ConfigureAwait(false);
            var finishedAt = DateTimeOffset.UtcNow;
            var completed = installing with
            {
                State = GamePackageInstallationState.Installed,
                UpdatedAtUtc = finishedAt,
                CompletedAtUtc = finishedAt,
                Phase = GamePackageInstallationPhase.Completed,
                PhaseStartedAtUtc = finishedAt,
                InstalledPackageVersion = current.Package.PackageVersion,
                InstalledSizeBytes = staged!.InstalledBytes,
                SteamBuildId = null,
                ProgressPercent = null,
                EthernetReceiveMegabitsPerSecond = null,
                Message = "The official game distribution was installed and validated successfully."
            };
            return await GameLibraryBinaryInstallationCompletion.CompleteAsync(
                completed, _installationStore,
                prerequisiteToken => _supervisor.WithoutLifecycleGateForSystemLibraryAsync(
                    () => new GameAdapterV2PrerequisiteInstaller(_paths).EnsureAsync(
                        refreshed.RuntimeProfile, prerequisiteToken)),
                ct).ConfigureAwait(false);
        }

        // Telemetry starts before staging so the rate is sampled throughout the download.
        var telemetry = SampleTelemetryAsync();
        HttpsZipStagedPayload? payload = null;
        try
        {
            payload = await _httpsZipStager!.StageAsync(compiled, HandleStagingProgressAsync, token).ConfigureAwait(false);
        }
        finally
        {
            // Telemetry is always stopped and awaited before staging's outcome is used; if it
            // throws, a payload already produced is disposed and the telemetry error propagates.
            await telemetryCancellation.CancelAsync().ConfigureAwait(false);
            try
            {
                await telemetry.ConfigureAwait(false);
            }
            catch
            {
                if (payload is not null)
                    await payload.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }

        // A null payload is treated as a failed staging.
        staged = payload ?? throw new InvalidOperationException("Official distribution staging did not return an owned payload.");
        try
        {
            await _supervisor.ExecuteWhileStoppedAsync(metadata.Profile.Id, PublishWhileStoppedAsync, token)
                .ConfigureAwait(false);
        }
        finally
        {
            // The staged payload is disposed whether publication succeeds, fails or is cancelled.
            if (staged is not null)
                await staged.DisposeAsync();
        }
    }
}

internal sealed partial class SteamCmdInstallationCoordinator
{
    /// <summary>Checks Steam for a newer public build without touching the server.
    /// Every expected failure is returned as a status instead of being thrown.</summary>
    internal async Task<SteamUpdateCheckAttempt> CheckForSteamUpdateAsync(
        Guid profileId, ISteamAppInfoReader reader, CancellationToken cancellationToken,
        Func<CancellationToken, Task>? beforeQuery = null)
    {
        // The skip checks run in a fixed order: not installed, not a Steam game, SteamCMD missing,
        // no build id, SteamCMD busy, service stopping.
        ArgumentNullException.ThrowIfNull(reader);
        var profile = await _profileStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
        var status = await _installationStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
        if (profile is null || status?.State != GamePackageInstallationState.Installed)
            return SteamUpdateCheckAttempt.Skipped(SteamUpdateCheckSkip.NotInstalled);

        var metadata = await ResolveInstallMetadataAsync(profile, cancellationToken).ConfigureAwait(false);
        if (metadata.IsHttpsZip || metadata.AppId == 0)
            return SteamUpdateCheckAttempt.Skipped(SteamUpdateCheckSkip.NotSteamGame);

        var steamCmd = _paths.ResolveRootRelative("Runtime/SteamCMD/steamcmd.exe");
        if (!File.Exists(steamCmd))
            return SteamUpdateCheckAttempt.Skipped(SteamUpdateCheckSkip.SteamCmdMissing);

        // The stored build id is preferred; the app manifest is only read when none is stored.
        var installedBuildId = string.IsNullOrWhiteSpace(status.SteamBuildId)
            ? TryReadBuildId(metadata.AppId, metadata.InstallDirectoryRelativePath)
            : status.SteamBuildId;
        if (string.IsNullOrWhiteSpace(installedBuildId))
            return SteamUpdateCheckAttempt.Skipped(SteamUpdateCheckSkip.NoBuildId);

        // Backfill of installs that completed before their build id was recorded: the first
        // check adopts the current manifest buildid as the baseline without requiring a reinstall.
        if (string.IsNullOrWhiteSpace(status.SteamBuildId))
        {
            await TryRecordInstalledBuildIdAsync(profileId, installedBuildId, cancellationToken).ConfigureAwait(false);
        }

        // Do not wait behind another SteamCMD owner; skip the check while it is busy.
        if (!await _steamCmdGate.WaitAsync(TimeSpan.Zero, cancellationToken).ConfigureAwait(false))
            return SteamUpdateCheckAttempt.Skipped(SteamUpdateCheckSkip.SteamCmdBusy);
        try
        {
            // Checked after the gate is taken, so a shutdown that began while the earlier checks
            // ran is still seen.
            if (_serviceShutdownRequested)
                return SteamUpdateCheckAttempt.Skipped(SteamUpdateCheckSkip.ServiceStopping);
            // Any state other than NotRunning, including a failed inspection, counts as busy.
            if (GetPortableSteamCmdProcessState() != PortableSteamCmdProcessState.NotRunning)
                return SteamUpdateCheckAttempt.Skipped(SteamUpdateCheckSkip.SteamCmdBusy);
            // Optional hook that runs after all skip checks, while _steamCmdGate is still held.
            if (beforeQuery is not null) await beforeQuery(cancellationToken).ConfigureAwait(false);

            // Linking the server-wide token lets shutdown cut an in-flight query.
            using var query = CancellationTokenSource.CreateLinkedTokenSource(
                cancellationToken, _shutdown.Token);
            // The timeout applies only to this query; the caller's token and shutdown also cancel
            // it through the link.
            query.CancelAfter(SteamUpdateCheckTimeout);
            string? failure = null;
            string? latestBuildId;
            try
            {
                // A reply without a public branch build id becomes a reported failure rather than
                // an exception.
                latestBuildId = ParsePublicBuildId(await reader.ReadAppInfoAsync(
                    steamCmd, Path.GetDirectoryName(steamCmd), metadata.AppId, query.Token).ConfigureAwait(false));
                if (latestBuildId is null)
                    failure = "Steam did not report a public build for this app.";
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // The bounded local query timed out or shutdown began: fold into an
                // honest status so the check never throws for a blocked query.
                latestBuildId = null;
                failure = "SteamCMD did not answer within three minutes.";
            }

            // A completed query, including a folded failure, is returned with
            // SteamUpdateCheckSkip.None.
            return new SteamUpdateCheckAttempt(new Peldedex.Core.Packages.SteamUpdateCheck
            {
                ProfileId = profileId,
                SteamAppId = metadata.AppId,
                InstalledBuildId = installedBuildId,
                LatestBuildId = latestBuildId,
                CheckedAtUtc = DateTimeOffset.UtcNow,
                Failure = failure,
            }, SteamUpdateCheckSkip.None);
        }
        finally
        {
            _steamCmdGate.Release();
        }
    }

    /// <summary>Records the verified SteamCMD build id as the baseline for later update checks.
    /// Best effort: it skips when the state gate stays busy and ignores storage failures.</summary>
    private async Task TryRecordInstalledBuildIdAsync(Guid profileId, string buildId,
        CancellationToken cancellationToken)
    {
        // Waits up to five seconds for the gate and gives up silently if it stays busy.
        if (!await _stateGate.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false))
            return;
        try
        {
            // Re-read under the gate so a build id recorded in the meantime, or a state change
            // away from Installed, is not overwritten.
            var status = await _installationStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
            if (status is { State: GamePackageInstallationState.Installed } &&
                string.IsNullOrWhiteSpace(status.SteamBuildId))
            {
                await _installationStore.SaveAsync(status with { SteamBuildId = buildId }, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            // Best effort only; the next check retries.
        }
        finally
        {
            _stateGate.Release();
        }
    }

    /// <summary>
    /// [^{}]* keeps the match inside the public block, so a buildid nested in a deeper block of
    /// that branch is not taken.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"""public""\s*\{[^{}]*?""buildid""\s+""(?<id>[0-9]+)""",
        System.Text.RegularExpressions.RegexOptions.CultureInvariant |
        System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
    private static partial System.Text.RegularExpressions.Regex PublicBranchBuildIdRegex();

    /// <summary>Extracts the buildid of Steam's public branch from app info output.</summary>
    internal static string? ParsePublicBuildId(string appInfo)
    {
        if (string.IsNullOrEmpty(appInfo)) return null;
        var branches = appInfo.IndexOf("\"branches\"", StringComparison.OrdinalIgnoreCase);
        if (branches < 0) return null;
        // The search starts at the branches key, so any public block earlier in the text is
        // ignored.
        var match = PublicBranchBuildIdRegex().Match(appInfo, branches);
        return match.Success ? match.Groups["id"].Value : null;
    }
}
