/*
 * Installs game server files for one profile by one of three routes: a portable SteamCMD download,
 * a shared-files copy that links another server's game files instead of downloading, or a verified
 * official HTTPS ZIP that is staged first and then published while the server is stopped.
 * StartAsync runs inside the supervisor's stopped-lifecycle hold. It checks disk space and running
 * SteamCMD processes, saves a durable Installing record and registers one background job per
 * profile. GetAsync later reconciles stored records with the files on disk and with jobs that
 * ended with an earlier process. One semaphore serializes the job and pause bookkeeping, and a
 * second lets only one standalone Steam update check use SteamCMD at a time. Shutdown combines a
 * cancellation source shared by jobs and checks with a flag that refuses new installs, and the
 * shutdown methods require that no portable SteamCMD process remains.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net.NetworkInformation;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Service.Diagnostics;
using Peldedex.Service.Firewall;
using Peldedex.Service.Supervisor;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.SteamCmd;

internal sealed partial class SteamCmdInstallationCoordinator : IAsyncDisposable
{
    /// <summary>
    /// A snapshot of where and how one profile installs, built only by ResolveInstallMetadataAsync
    /// from the resolved adapter runtime profile. Paths are absolute except
    /// InstallDirectoryRelativePath. AppId is 0 when the distribution carries no Steam app id.
    /// </summary>
    private sealed record PhysicalInstallMetadata(
        Peldedex.Service.GameAdapters.ResolvedGameAdapterRuntimeProfile RuntimeProfile,
        string InstallDirectoryRelativePath,
        string InstallDirectory,
        string ExpectedExecutable,
        uint AppId,
        bool Validate,
        long EstimatedRequiredDiskBytes)
    {
        /// <summary>
        /// The profile comes from the resolved runtime profile, not from the caller, which is why
        /// callers reassign their own profile variable from it.
        /// </summary>
        internal ServerProfile Profile => RuntimeProfile.Profile;

        /// <summary>
        /// True only when a compiled v2 adapter exists and declares an HttpsZip distribution. A
        /// missing adapter counts as not HTTPS ZIP, so that profile must then pass the SteamCMD
        /// checks in ResolveInstallMetadataAsync.
        /// </summary>
        internal bool IsHttpsZip => RuntimeProfile.CompiledPackageV2?.Manifest.Distribution.Kind ==
            GameAdapterDistributionKind.HttpsZip;
    }
    /// <summary>
    /// A two-second interval exposed to other code; the HTTPS ZIP staging sampler in this class
    /// runs on its own 750 ms timer instead.
    /// </summary>
    internal static readonly TimeSpan EthernetSampleInterval = TimeSpan.FromSeconds(2);

    private readonly PeldedexPaths paths;
    private readonly ServerProfileStore profileStore;
    private readonly GamePackageInstallationStatusStore installationStore;
    private readonly GameServerSupervisor supervisor;
    private readonly ISteamCmdProcessRunner runner;
    private readonly ILogger<SteamCmdInstallationCoordinator> logger;
    private readonly Peldedex.Service.GameAdapters.PackageSettingsMaterializer? settingsMaterializer;
    private readonly SteamCmdBootstrapper? bootstrapper;
    private readonly Peldedex.Service.GameAdapters.GameAdapterRuntimeProfileResolver? runtimeProfileResolver;
    private readonly Peldedex.Service.Packages.HttpsZipArchiveStager? httpsZipStager;
    private readonly Peldedex.Service.Packages.HttpsZipBinaryPublicationCoordinator? httpsZipPublication;
    private readonly Peldedex.Service.Activity.InstallationActivityTracker? activityTracker;
    private readonly SteamConsoleStore? consoleStore;
    /// <summary>
    /// Guards the jobs and pauseRequests dictionaries and the check-then-write steps on
    /// installation records that must not interleave with a start, a pause or a job's cleanup.
    /// </summary>
    private readonly SemaphoreSlim stateGate = new(1, 1);
    /// <summary>
    /// A standalone update check takes this without waiting and holds it for its SteamCMD query.
    /// The shutdown and abort paths only wait for it and release it at once, as proof that no check
    /// is still running.
    /// </summary>
    private readonly SemaphoreSlim steamCmdGate = new(1, 1);
    private readonly Peldedex.Service.Packages.SharedGameFilesStore sharedFiles;
    /// <summary>
    /// The last failure message per profile from a shared-files job. It is set when that job throws
    /// one of its expected exception types and cleared when the next shared-files job for the
    /// profile begins.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> sharedFilesFailures = new();
    internal const string SharedFilesQueuedMessage =
        "Queued. This server shares the first server's game files, so nothing is downloaded.";
    internal const string PausedMessage =
        "Paused. Resume continues where it stopped; the files downloaded so far are kept.";
    /// <summary>
    /// The longest time the shutdown and abort paths wait for a running update check to release
    /// steamCmdGate.
    /// </summary>
    internal static readonly TimeSpan SteamUpdateCheckCancelGrace = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The upper bound on one update check's SteamCMD query, applied with CancelAfter on the
    /// check's linked token.
    /// </summary>
    internal static readonly TimeSpan SteamUpdateCheckTimeout = TimeSpan.FromMinutes(3);
    private readonly IPortableSteamCmdProcessQuery portableSteamCmdProcessQuery;
    private readonly Peldedex.Service.Packages.InstalledGamePackageSizeScanner packageSizeScanner;
    private readonly Func<string, long> availableDiskBytes;
    /// <summary>
    /// One background task per profile, kept after completion until ForgetJobAsync removes it. It
    /// is read and written only while stateGate is held.
    /// </summary>
    private readonly Dictionary<Guid, Task> jobs = [];
    /// <summary>
    /// The pause source per profile, held only for pausable jobs. PauseAsync cancels it, and
    /// ForgetJobAsync removes it only while it is still the instance the finishing job owned.
    /// </summary>
    private readonly Dictionary<Guid, CancellationTokenSource> pauseRequests = [];
    // Whether the job currently running for a profile can be paused. Shared-files
    // and official ZIP jobs cannot.
    private readonly ConcurrentDictionary<Guid, bool> runningJobPausable = new();
    /// <summary>
    /// Cancelled by DisposeAsync and by service shutdown. Both job cores and every update check
    /// link it into their tokens, so one cancel reaches all of them.
    /// </summary>
    private readonly CancellationTokenSource shutdown = new();
    /// <summary>
    /// Profiles whose installed size has been measured since this coordinator was created. GetAsync
    /// measures each Installed profile once, a new start clears the entry, and a finished
    /// shared-files job sets it because that job has already measured.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, byte> startupSizeReconciled = new();
    /// <summary>
    /// The reason, per profile, why an update left the game files unchanged.
    /// StartWhileLifecycleHeldAsync clears it, and TakeUpdateNotApplied hands it out at most once.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, string> updatesNotApplied = new();
    /// <summary>
    /// Set by service shutdown and by a committed safe shutdown, and cleared by CancelSafeShutdown.
    /// It is volatile because CheckForSteamUpdateAsync reads it without holding the state gate.
    /// </summary>
    private volatile bool serviceShutdownRequested;
    /// <summary>
    /// AbortRunningUpdateCheckAsync swaps this source out and then cancels the old one. A check
    /// links whichever source it reads when its query begins, so checks started after an abort are
    /// not born cancelled.
    /// </summary>
    private CancellationTokenSource checkAbort;
    internal const string RedactedSteamCmdLine = "[Peldedex redacted a SteamCMD line containing credential material]";

    /// <summary>
    /// Only the first six dependencies are required. The process query, size scanner and free-space
    /// probe fall back to built-in defaults, while the other optional services stay null when not
    /// supplied; the members that need them then skip that work or throw.
    /// </summary>
    public SteamCmdInstallationCoordinator(
        PeldedexPaths paths,
        ServerProfileStore profileStore,
        GamePackageInstallationStatusStore installationStore,
        GameServerSupervisor supervisor,
        ISteamCmdProcessRunner runner,
        ILogger<SteamCmdInstallationCoordinator> logger,
        Peldedex.Service.GameAdapters.PackageSettingsMaterializer? settingsMaterializer = null,
        SteamCmdBootstrapper? bootstrapper = null,
        IPortableSteamCmdProcessQuery? portableSteamCmdProcessQuery = null,
        Peldedex.Service.Packages.InstalledGamePackageSizeScanner? packageSizeScanner = null,
        Peldedex.Service.GameAdapters.GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null,
        Peldedex.Service.Packages.HttpsZipArchiveStager? httpsZipStager = null,
        Peldedex.Service.Packages.HttpsZipBinaryPublicationCoordinator? httpsZipPublication = null,
        Func<string, long>? availableDiskBytes = null,
        Peldedex.Service.Activity.InstallationActivityTracker? activityTracker = null,
        SteamConsoleStore? consoleStore = null)
    {
        this.paths = paths;
        this.profileStore = profileStore;
        this.installationStore = installationStore;
        this.supervisor = supervisor;
        this.runner = runner;
        this.logger = logger;
        this.settingsMaterializer = settingsMaterializer;
        this.bootstrapper = bootstrapper;
        this.runtimeProfileResolver = runtimeProfileResolver;
        this.httpsZipStager = httpsZipStager;
        this.httpsZipPublication = httpsZipPublication;
        this.activityTracker = activityTracker;
        this.consoleStore = consoleStore;
        this.portableSteamCmdProcessQuery = portableSteamCmdProcessQuery ??
                                           new WindowsPortableSteamCmdProcessQuery();
        this.packageSizeScanner = packageSizeScanner ?? new Peldedex.Service.Packages.InstalledGamePackageSizeScanner(this.paths);
        this.availableDiskBytes = availableDiskBytes ?? GetAvailableDiskBytes;
        this.checkAbort = new CancellationTokenSource();
        sharedFiles = new Peldedex.Service.Packages.SharedGameFilesStore(this.paths);
    }

    /// <summary>
    /// Returns true when there is no previous reading, or when the change reaches 5% of the
    /// previous reading with a floor of 0.1. Example: from 10 to 10.4 the threshold is max(0.1,
    /// 0.5) = 0.5, so the result is false; from 1 to 1.2 the threshold is 0.1, so the result is
    /// true.
    /// </summary>
    internal static bool IsMeaningfulEthernetChange(double? previous, double current) =>
        previous is not { } reading ||
        Math.Abs(current - reading) >= Math.Max(0.1, Math.Abs(reading) * 0.05);

    /// <summary>
    /// Returns null when no running-job entry exists for the profile; otherwise it returns whether
    /// that job registered a pause source. The entry is set at start and removed by ForgetJobAsync.
    /// </summary>
    internal bool? RunningJobCanPause(Guid profileId) =>
        runningJobPausable.TryGetValue(profileId, out var pausable) ? pausable : null;

    /// <summary>
    /// Returns the stored installation record after repairing it. This covers a record left
    /// Installing by an ended process, a record that contradicts the executable on disk, and a
    /// first size measurement for an installed game.
    /// </summary>
    public async Task<GamePackageInstallationResult> GetAsync(
        Guid profileId,
        CancellationToken cancellationToken)
    {
        // Resolving the metadata first means a profile whose package no longer resolves throws
        // here instead of returning a stale record.
        var metadata = await LoadInstallMetadataAsync(profileId, cancellationToken).ConfigureAwait(false);
        _ = metadata.Profile;
        // HTTPS ZIP profiles take their status from the publication receipt and journal rather
        // than from the executable, so they leave this method early.
        if (metadata.IsHttpsZip)
        {
            return await GetHttpsZipAsync(metadata, cancellationToken).ConfigureAwait(false);
        }
        var status = await installationStore.GetAsync(profileId, cancellationToken);
        // An Installing record with no job in this coordinator is left over from an earlier
        // process. It is only rewritten under the state gate, so a start cannot register a job
        // between the check and the rewrite.
        if (status?.State == GamePackageInstallationState.Installing)
        {
            await stateGate.WaitAsync(cancellationToken);
            try
            {
                if (!jobs.ContainsKey(profileId))
                {
                    // A live portable SteamCMD may still belong to that earlier job, so the record
                    // stays Installing. When the process list cannot be inspected, the method
                    // throws rather than guess.
                    var processState = GetPortableSteamCmdProcessState();
                    if (processState == PortableSteamCmdProcessState.Running)
                    {
                        return new GamePackageInstallationResult(status);
                    }
                    if (processState == PortableSteamCmdProcessState.InspectionFailed)
                    {
                        throw new InvalidOperationException(
                            "Peldedex could not safely inspect a live SteamCMD process, so it preserved the active installation record.");
                    }
                    // The record is read again under the gate because a job may have rewritten it
                    // after the first unlocked read.
                    status = await installationStore.GetAsync(profileId, cancellationToken);
                    if (status?.State == GamePackageInstallationState.Installing)
                    {
                        // The interrupted job becomes a terminal Failed record with a message that
                        // asks the user to check for SteamCMD before retrying.
                        var now = DateTimeOffset.UtcNow;
                        status = status with
                        {
                            State = GamePackageInstallationState.Failed,
                            UpdatedAtUtc = now,
                            CompletedAtUtc = now,
                            Phase = GamePackageInstallationPhase.Failed,
                            PhaseStartedAtUtc = now,
                            Message = "The prior SteamCMD job was interrupted when Peldedex.Service stopped. Verify no SteamCMD process is active, then retry the explicit installation."
                        };
                        await installationStore.SaveAsync(status, cancellationToken);
                    }
                }
            }
            finally
            {
                stateGate.Release();
            }
        }

        // With no stored record, the status is built from disk. Such a freshly built status
        // already agrees with the executable, so it is normally returned without being saved.
        status ??= CreatePhysicalStatus(metadata);
        // Only NotInstalled and Installed records are corrected against the executable; Installing
        // and Failed records keep their state. Example: a record says Installed but the executable
        // was deleted, so it is rebuilt as NotInstalled and saved.
        var installedExecutableExists = File.Exists(metadata.ExpectedExecutable);
        if ((status.State == GamePackageInstallationState.NotInstalled && installedExecutableExists) ||
            (status.State == GamePackageInstallationState.Installed && !installedExecutableExists))
        {
            status = CreatePhysicalStatus(metadata);
            await installationStore.SaveAsync(status, cancellationToken);
        }
        // TryAdd succeeds only for the first call per profile, which keeps the directory scan to
        // once per coordinator lifetime or per finished start.
        if (status.State == GamePackageInstallationState.Installed &&
            startupSizeReconciled.TryAdd(profileId, 0))
        {
            try
            {
                status = await RecalculateInstalledSizeAsync(status, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // A cancelled measurement removes the marker, so the next call measures again.
                startupSizeReconciled.TryRemove(profileId, out _);
                throw;
            }
        }

        return new GamePackageInstallationResult(status);
    }

    // Moves the profile's install console into the activity's history.
    internal void LinkConsoleToActivity(Guid profileId, Guid activityId)
    {
        // Does nothing when no console store is configured or the profile has no console session.
        var session = consoleStore?.FindForProfile(profileId);
        if (session != null)
        {
            consoleStore!.Link(session, activityId);
        }
    }

    /// <summary>
    /// Runs the start inside the supervisor's stopped-lifecycle hold. The callback receives the
    /// supervisor's copy of the profile, not one loaded here.
    /// </summary>
    public async Task<GamePackageInstallationResult> StartAsync(
        Guid profileId,
        CancellationToken cancellationToken,
        Peldedex.Service.Activity.InstallationActivityContext? activity = null) =>
        await supervisor.ExecuteWhileStoppedAsync(
            profileId,
            (profile, token) => StartWhileLifecycleHeldAsync(profile, token, activity),
            cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Expects the caller to hold the profile's stopped lifecycle. It validates the package,
    /// stops-checks sharing servers, checks disk space, then under the state gate saves an
    /// Installing record and registers the job. It returns that Installing record, or the current
    /// record of a job already running for the profile.
    /// </summary>
    internal async Task<GamePackageInstallationResult> StartWhileLifecycleHeldAsync(
        ServerProfile profile,
        CancellationToken cancellationToken,
        Peldedex.Service.Activity.InstallationActivityContext? activity = null)
    {
            // The trusted adapter package is authoritative; saved Steam identifiers,
            // executable paths, and install paths are never substituted.
            var metadata = await ResolveInstallMetadataAsync(profile, cancellationToken).ConfigureAwait(false);
            // From here on the resolved profile replaces the caller's, so every later step uses
            // the package's own identifiers and paths.
            profile = metadata.Profile;
            if (metadata.IsHttpsZip)
            {
                // This check runs before any state is written, so a refusal from the publication
                // coordinator leaves the stored record untouched.
                await httpsZipPublication!.EnsureCanStageAsync(profile, cancellationToken).ConfigureAwait(false);
            }
            var steamCmd = paths.ResolveRootRelative("Runtime/SteamCMD/steamcmd.exe");
            // This runs before any job state exists, so a failure aborts the start with nothing
            // recorded.
            FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, metadata.InstallDirectory);
            // Only SteamCMD-route profiles can be shared-files servers; their job links and copies
            // another server's files instead of downloading.
            var sharesGameFiles = !metadata.IsHttpsZip && sharedFiles.IsShared(profile.Id);
            if (!metadata.IsHttpsZip && !sharesGameFiles)
            {
                // A SteamCMD install changes the game files other servers share; they
                // must be stopped first.
                await EnsureSharingServersStoppedAsync(profile, cancellationToken).ConfigureAwait(false);
            }
            // Free space is probed on the install directory's drive outside the gate. The default
            // probe throws IOException when the drive root cannot be determined.
            var availableBytes = availableDiskBytes(metadata.InstallDirectory);
            var executableAlreadyExists = File.Exists(metadata.ExpectedExecutable);
            // Example: a Steam update with the executable present and a 10 GiB estimate needs only
            // 2 GiB plus the 1 GiB reserve. HTTPS ZIP starts always pass false here, so they need
            // their full estimate.
            var preflightRequirement = EnsureDiskPreflight(
                availableBytes,
                metadata.EstimatedRequiredDiskBytes,
                // Shared-files servers borrow most of it from the first server's files.
                !metadata.IsHttpsZip && (executableAlreadyExists || sharesGameFiles));

            GamePackageInstallationResult result;
            Task jobTask;
            await stateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Checked under the gate, so once service shutdown sets the flag inside the same
                // gate, no start can slip past it.
                if (serviceShutdownRequested)
                {
                    throw new InvalidOperationException(
                        "Peldedex.Service is shutting down and cannot begin another SteamCMD installation.");
                }
                // A second start while the job runs returns the job's current durable record. A
                // missing record at that point is treated as corrupt state rather than rebuilt.
                if (jobs.TryGetValue(profile.Id, out var active) && !active.IsCompleted)
                {
                    var current = await installationStore.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false) ??
                                  throw new InvalidDataException("The active SteamCMD job has no durable installation status.");
                    return new GamePackageInstallationResult(current);
                }

                // The process check runs only for downloading starts and only when no job in this
                // coordinator is active, since an active job may own the running SteamCMD process.
                if (!metadata.IsHttpsZip && !sharesGameFiles)
                {
                    if (!jobs.Values.Any(job => !job.IsCompleted))
                    {
                        EnsurePortableSteamCmdNotRunning();
                    }
                }
                // A reason left by an earlier update would be misleading for this run, so it is
                // dropped.
                updatesNotApplied.TryRemove(profile.Id, out _);
                // This is kept only for plain Steam starts without an activity context when the
                // profile was already Installed; it gives the job the pre-update record.
                var installedBefore = activity == null && !metadata.IsHttpsZip && !sharesGameFiles &&
                                      (await installationStore.GetAsync(profile.Id, cancellationToken)) is
                                          { State: GamePackageInstallationState.Installed } installed
                    ? installed
                    : null;

                var now = DateTimeOffset.UtcNow;
                var installing = new GamePackageInstallationStatus
                {
                    ProfileId = profile.Id,
                    PackageId = profile.Package.PackageId,
                    State = GamePackageInstallationState.Installing,
                    InstallationRelativePath = metadata.InstallDirectoryRelativePath,
                    UpdatedAtUtc = now,
                    StartedAtUtc = now,
                    Phase = GamePackageInstallationPhase.Queued,
                    PhaseStartedAtUtc = now,
                    InstalledPackageVersion = profile.Package.PackageVersion,
                    Message = metadata.IsHttpsZip
                        ? "Queued for the verified official HTTPS ZIP worker. The game download has not started yet."
                        : sharesGameFiles
                            ? SharedFilesQueuedMessage
                            : "Queued for Peldedex's portable SteamCMD worker. The game download has not started yet.",
                    EstimatedRequiredDiskBytes = preflightRequirement,
                    AvailableDiskBytesAtPreflight = availableBytes
                };

                // Clearing the marker makes the next GetAsync remeasure the installed size, unless
                // the job sets the marker itself.
                startupSizeReconciled.TryRemove(profile.Id, out _);
                // The Installing record is saved before the job is registered, so anyone who finds
                // the job also finds its durable record.
                await installationStore.SaveAsync(installing, cancellationToken).ConfigureAwait(false);
                // A pause source is created for every job so ForgetJobAsync can always dispose it,
                // but it is registered only for pausable jobs.
                var pause = new CancellationTokenSource();
                var pausable = !metadata.IsHttpsZip && !sharesGameFiles;
                if (pausable)
                {
                    pauseRequests[profile.Id] = pause;
                }
                runningJobPausable[profile.Id] = pausable;
                // Only pausable SteamCMD jobs get a console session; shared-files and HTTPS ZIP
                // jobs run with a null console.
                var console = pausable
                    ? consoleStore?.Begin(profile.Id, SteamConsoleKind.GameInstall, SteamConsoleText.SecretsOf(profile))
                    : null;
                console?.AppendHeader(profile.DisplayName, metadata.AppId);
                console?.AppendPeldedex(
                    $"Queued {profile.Package.DisplayName} (Steam app {metadata.AppId}). One game downloads at a time.");
                // The job is created and stored before the gate is released, so a concurrent start
                // or GetAsync already sees it as active.
                jobTask = RunJobAsync(
                    metadata,
                    steamCmd,
                    installing,
                    pause,
                    console,
                    installedBefore);
                jobs[profile.Id] = jobTask;
                result = new GamePackageInstallationResult(installing);
            }
            finally
            {
                stateGate.Release();
            }
            // Tracking begins after the gate is released and with CancellationToken.None, so a
            // caller cancelling now cannot leave a running job untracked. The pause delegate
            // routes to PauseAsync.
            if (activityTracker != null && activity != null)
            {
                await activityTracker.BeginAsync(
                        profile,
                        result.Status,
                        jobTask,
                        activity,
                        CancellationToken.None,
                        token => PauseAsync(profile.Id, token),
                        !metadata.IsHttpsZip)
                    .ConfigureAwait(false);
            }
            return result;
    }

    /// <summary>
    /// Cancels the shared shutdown token first so running jobs stop, snapshots the jobs under the
    /// gate, and waits for all of them before disposing the semaphores and token source. The gate
    /// wait takes no token.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        shutdown.Cancel();
        await stateGate.WaitAsync();
        Task[] active;
        try
        {
            active = [.. jobs.Values];
        }
        finally
        {
            stateGate.Release();
        }
        if (active.Length != 0)
        {
            await Task.WhenAll(active);
        }
        stateGate.Dispose();
        steamCmdGate.Dispose();
        shutdown.Dispose();
    }

    /// <summary>
    /// A check only: it throws if a job is active or a portable SteamCMD process is running or
    /// cannot be inspected. Unlike CommitSafeShutdownAsync, it does not refuse later installs.
    /// </summary>
    internal async Task EnsureSafeToShutdownAsync(CancellationToken cancellationToken)
    {
        await stateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (jobs.Values.Any(job => !job.IsCompleted))
            {
                throw new InvalidOperationException(
                    "Peldedex's portable SteamCMD installation is still running. Wait for it to finish, or stop it from the Operations Center, before exiting Peldedex.");
            }
            EnsurePortableSteamCmdStoppedForShutdown();
        }
        finally
        {
            stateGate.Release();
        }
    }

    // Refuses further installs, cancels every running job and waits for it to
    // drain, gives a standalone update check its grace to release the SteamCMD
    // lock, and finally proves no portable SteamCMD process remains.
    internal async Task CancelAndDrainForServiceShutdownAsync(CancellationToken cancellationToken)
    {
        await stateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        Task[] active;
        try
        {
            // The flag and the cancel are both set inside the gate, so no start can pass its
            // shutdown check after the active jobs are snapshotted.
            serviceShutdownRequested = true;
            shutdown.Cancel();
            active = jobs.Values.Where(job => !job.IsCompleted).ToArray();
        }
        finally
        {
            stateGate.Release();
        }
        if (active.Length != 0)
        {
            await Task.WhenAll(active).ConfigureAwait(false);
        }
        // A standalone update check holds no job, so the drain above would not see it.
        if (await steamCmdGate.WaitAsync(SteamUpdateCheckCancelGrace, cancellationToken).ConfigureAwait(false))
        {
            steamCmdGate.Release();
        }
        // Whether or not the gate wait succeeded, this final process check decides. A SteamCMD
        // still running after the grace makes the method throw.
        EnsurePortableSteamCmdStoppedForShutdown();
    }

    // Cancels a running standalone update check and waits, within its grace,
    // for it to release the SteamCMD lock.
    internal async Task AbortRunningUpdateCheckAsync(CancellationToken cancellationToken)
    {
        // A fresh source is swapped in before the old one is cancelled, so a check that starts now
        // links the new, uncancelled source.
        var previous = Interlocked.Exchange(ref checkAbort, new CancellationTokenSource());
        previous.Cancel();
        // Acquiring the gate within the grace shows that no check is still querying, and it is
        // released at once; a timed-out wait is not treated as an error.
        if (await steamCmdGate.WaitAsync(SteamUpdateCheckCancelGrace, cancellationToken).ConfigureAwait(false))
        {
            steamCmdGate.Release();
        }
    }

    // Ends any update check, then under the state gate proves no install was
    // admitted and no process remains before refusing further installs.
    internal async Task CommitSafeShutdownAsync(CancellationToken cancellationToken)
    {
        // Aborting first ends a check that would otherwise keep SteamCMD busy and fail the process
        // check below.
        await AbortRunningUpdateCheckAsync(cancellationToken).ConfigureAwait(false);
        await stateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (jobs.Values.Any(job => !job.IsCompleted))
            {
                throw new InvalidOperationException(
                    "Peldedex's portable SteamCMD installation started before shutdown could be committed. Wait for it to finish, then close Peldedex again.");
            }
            EnsurePortableSteamCmdStoppedForShutdown();
            // The flag is set only after both checks pass; a throw leaves the service accepting
            // installs.
            serviceShutdownRequested = true;
        }
        finally
        {
            stateGate.Release();
        }
    }

    // Withdraws a committed shutdown so the service accepts installs again.
    internal void CancelSafeShutdown()
    {
        // Only clears the flag; a shutdown token already cancelled by service shutdown stays
        // cancelled.
        serviceShutdownRequested = false;
    }

    // Pausing is only possible while a pausable SteamCMD job is running and has not
    // yet reached its finalizing or completed phase.
    public async Task<GamePackageInstallationResult> PauseAsync(
        Guid profileId,
        CancellationToken cancellationToken)
    {
        await stateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // All conditions are checked together: a registered pause source, an unfinished job,
            // and a stored Installing record. Shared-files and HTTPS ZIP jobs never register a
            // pause source, which is why the message mentions ZIP downloads.
            var status = await installationStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
            if (!pauseRequests.TryGetValue(profileId, out var pause) ||
                !jobs.TryGetValue(profileId, out var job) ||
                job.IsCompleted ||
                status is not { State: GamePackageInstallationState.Installing })
            {
                throw new InvalidOperationException(
                    "This server has no SteamCMD download running, so there is nothing to pause. " +
                    "Official ZIP downloads cannot be paused.");
            }
            if (status.Phase is GamePackageInstallationPhase.Finalizing
                or GamePackageInstallationPhase.Completed)
            {
                throw new InvalidOperationException(
                    "SteamCMD has finished and Peldedex is completing the install, which cannot be paused. It will finish shortly.");
            }
            // Cancelling only signals the job. The returned record still shows Installing, and
            // this method writes no Paused state.
            pause.Cancel();
            return new GamePackageInstallationResult(status);
        }
        finally
        {
            stateGate.Release();
        }
    }

    // A paused update of an installed game gets its installed record back.
    internal async Task RestoreStatusAfterStoppedUpdateAsync(
        GamePackageInstallationStatus before,
        CancellationToken cancellationToken)
    {
        // Restores the record only when the stored record has the paused form that SavePausedAsync
        // writes (Failed state, Paused phase) and the earlier record was Installed. Any other
        // combination, including a record already rewritten by a newer start, is left alone.
        await stateGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = await installationStore.GetAsync(before.ProfileId, cancellationToken).ConfigureAwait(false);
            if (current is not { State: GamePackageInstallationState.Failed } ||
                current.Phase != GamePackageInstallationPhase.Paused ||
                before.State != GamePackageInstallationState.Installed)
            {
                return;
            }
            // The timestamp is refreshed so the restored record is not older than the paused
            // record it replaces.
            await installationStore.SaveAsync(before with { UpdatedAtUtc = DateTimeOffset.UtcNow }, cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            stateGate.Release();
        }
    }

    // A failure counts as a pause only when the pause token was cancelled, SteamCMD
    // had not completed, and the failure is a cancellation.
    internal static bool IsPauseOutcome(
        Exception exception,
        CancellationToken pauseToken,
        bool steamCmdCompleted) =>
        pauseToken.IsCancellationRequested &&
        !steamCmdCompleted &&
        exception is OperationCanceledException;

    // An installed game whose executable still exists counts as unchanged unless both
    // build ids are known and differ.
    internal static bool InstallUnchanged(
        GamePackageInstallationStatus before,
        bool executableExists,
        string? buildIdNow) =>
        before.State == GamePackageInstallationState.Installed &&
        executableExists &&
        (string.IsNullOrWhiteSpace(before.SteamBuildId) ||
         string.IsNullOrWhiteSpace(buildIdNow) ||
         string.Equals(before.SteamBuildId.Trim(), buildIdNow.Trim(), StringComparison.Ordinal));

    // Explains, from SteamCMD's output and Steam's content log, why an update
    // changed no game files.
    internal static string DescribeUpdateNotApplied(
        int? exitCode,
        IEnumerable<string> output,
        IEnumerable<string> steamContentLog)
    {
        // Both sources are searched as one set, so the two phrases of the disk-space test may come
        // from different lines.
        var lines = output.Concat(steamContentLog).ToArray();
        bool Contains(string text) => lines.Any(line => line.Contains(text, StringComparison.OrdinalIgnoreCase));
        // The tests run in order and the first match wins: Access Denied outranks disk space,
        // which outranks connection failures.
        if (Contains("Access Denied"))
        {
            return "Steam refused to send the update (Access Denied).";
        }
        // && binds tighter than ||, so the second alternative needs both phrases somewhere in the
        // lines.
        if (Contains("Not enough disk space") || Contains("disk space") && Contains("not enough"))
        {
            return "There was not enough free disk space for the update.";
        }
        if (Contains("No connection") || Contains("Connecting anonymously to Steam Public...FAILED"))
        {
            return "Peldedex could not reach Steam.";
        }
        // With no recognized phrase, a null exit code means the process never started. Example:
        // exit code 8 gives "SteamCMD stopped with exit code 8 before changing any game files."
        return exitCode is { } code
            ? "SteamCMD stopped with exit code " + code.ToString(CultureInfo.InvariantCulture) +
              " before changing any game files."
            : "SteamCMD could not be started.";
    }

    /// <summary>
    /// Returns the lines of content_log.txt in the logs folder beside the given steamcmd.exe whose
    /// leading stamp is no earlier than two seconds before sinceUtc. A missing folder or log, or an
    /// IO or access error, yields an empty list.
    /// </summary>
    internal static IReadOnlyList<string> ReadSteamContentLogSince(string steamCmdExecutable, DateTimeOffset sinceUtc)
    {
        try
        {
            var directory = Path.GetDirectoryName(steamCmdExecutable);
            if (directory == null)
            {
                return Array.Empty<string>();
            }
            var logPath = Path.Combine(directory, "logs", "content_log.txt");
            if (!File.Exists(logPath))
            {
                return Array.Empty<string>();
            }
            // The log is opened with read, write and delete sharing so SteamCMD can keep writing
            // to it or delete it while it is read here.
            using var stream = new FileStream(
                logPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // Only the log's tail is read; its lines carry local timestamps.
            if (stream.Length > 256 * 1024)
            {
                // After the seek the first line is usually cut mid-way; it then fails the stamp
                // test below and is dropped.
                stream.Seek(-256 * 1024, SeekOrigin.End);
            }
            using var reader = new StreamReader(stream);
            // Log stamps are local times without a zone, so the bound is converted to local time
            // and widened by two seconds to cover the stamps' whole-second resolution.
            var since = sinceUtc.ToLocalTime().DateTime.AddSeconds(-2);
            return reader.ReadToEnd()
                .Split('\n')
                .Select(line => line.TrimEnd('\r'))
                .Where(line =>
                    line.Length > 21 &&
                    line[0] == '[' &&
                    DateTime.TryParseExact(
                        line.AsSpan(1, 19),
                        "yyyy-MM-dd HH:mm:ss".AsSpan(),
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.None,
                        out var stamp) &&
                    stamp >= since)
                .ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// A case-insensitive substring match anywhere in the line.
    /// </summary>
    internal static bool IsSelfUpdateRelaunch(string line) =>
        line.Contains("Update complete, launching", StringComparison.OrdinalIgnoreCase);

    // Exit 7 after a missing-configuration message, or any failed exit after
    // SteamCMD relaunched itself following a self-update, is retried once.
    internal static bool ShouldRetryAfterFirstRun(
        int exitCode,
        bool sawMissingConfiguration,
        bool sawSelfUpdateRelaunch) =>
        exitCode != 0 &&
        ((exitCode == 7 && sawMissingConfiguration) || sawSelfUpdateRelaunch);

    /// <summary>
    /// Parses an "Update state (0x..) phase, progress: n" line. Example: "Update state (0x5)
    /// downloading, progress: 45.67 (100 / 200)" gives phase "downloading" and 45.7. Progress
    /// outside 0–100 or an unparsable number returns false with an empty phase and 0.
    /// </summary>
    internal static bool TryParseSteamCmdProgress(string line, out string phase, out double progressPercent)
    {
        ArgumentNullException.ThrowIfNull(line);
        var match = SteamCmdProgressRegex().Match(line);
        if (!match.Success ||
            !double.TryParse(match.Groups["progress"].Value,
                NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out progressPercent) ||
            progressPercent is < 0 or > 100)
        {
            phase = string.Empty;
            progressPercent = 0;
            return false;
        }

        // The phase is lower-cased, and "verifying update" is folded into "verifying" so callers
        // compare against one name.
        var parsedPhase = match.Groups["phase"].Value.Trim().ToLowerInvariant();
        phase = parsedPhase == "verifying update" ? "verifying" : parsedPhase;
        // Rounded to one decimal with midpoint away from zero: 12.25 becomes 12.3.
        progressPercent = Math.Round(progressPercent, 1, MidpointRounding.AwayFromZero);
        // Any other phase returns false even though phase and progressPercent keep the parsed
        // values.
        return phase is "downloading" or "verifying" or "committing";
    }

    /// <summary>
    /// Takes the first number of the "(done / total)" pair on a downloading line. For "...
    /// downloading, progress: 45.67 (100 / 200)" it returns 100. NumberStyles.None rejects signs
    /// and separators, and a value too large for long fails the parse.
    /// </summary>
    internal static bool TryParseSteamCmdDownloadedBytes(string line, out long downloadedBytes)
    {
        ArgumentNullException.ThrowIfNull(line);
        var match = SteamCmdDownloadedBytesRegex().Match(line);
        if (!match.Success ||
            !long.TryParse(match.Groups["downloaded"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out downloadedBytes) ||
            downloadedBytes < 0)
        {
            downloadedBytes = 0;
            return false;
        }
        return true;
    }

    // Steam downloading real bytes or committing counts as work on the game files.
    internal static bool ShowsGameFileWork(string line)
    {
        // Example: "downloading, progress: 0.00 (0 / 500)" shows no work, any committing line
        // does, and a verifying line never does.
        if (TryParseSteamCmdDownloadedBytes(line, out var downloaded) && downloaded > 0)
        {
            return true;
        }
        return TryParseSteamCmdProgress(line, out var phase, out var progress) &&
               (phase == "committing" || (phase == "downloading" && progress > 0));
    }

    /// <summary>
    /// The phase text is captured lazily up to the first comma, so "verifying update" is kept
    /// whole. Progress allows at most three integer digits; the 0–100 range is enforced by the
    /// caller.
    /// </summary>
    [GeneratedRegex(
        @"Update state \(0x[0-9a-f]+\)\s+(?<phase>[a-z][a-z -]*?),\s*progress:\s*(?<progress>\d{1,3}(?:\.\d+)?)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex SteamCmdProgressRegex();

    /// <summary>
    /// Matches only downloading lines that carry a "(done / total)" byte pair after the percentage,
    /// and captures only the first number.
    /// </summary>
    [GeneratedRegex(
        @"Update state \(0x[0-9a-f]+\)\s+downloading,\s*progress:\s*\d{1,3}(?:\.\d+)?\s*\(\s*(?<downloaded>\d+)\s*/\s*\d+\s*\)",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex SteamCmdDownloadedBytesRegex();

    /// <summary>
    /// Records a paused job as a Failed record in the Paused phase, keeping its progress and
    /// clearing the network rate. It writes with CancellationToken.None so the save is not
    /// cancelled along with the job, and a save error is only logged so the caller's cleanup
    /// continues.
    /// </summary>
    private async Task SavePausedAsync(GamePackageInstallationStatus installing, Guid profileId)
    {
        var now = DateTimeOffset.UtcNow;
        try
        {
            await installationStore.SaveAsync(
                installing with
                {
                    State = GamePackageInstallationState.Failed,
                    UpdatedAtUtc = now,
                    CompletedAtUtc = now,
                    Phase = GamePackageInstallationPhase.Paused,
                    PhaseStartedAtUtc = now,
                    ProgressPercent = installing.ProgressPercent,
                    EthernetReceiveMegabitsPerSecond = null,
                    Message = PausedMessage
                },
                CancellationToken.None).ConfigureAwait(false);
            logger.LogInformation("Paused the game install for profile {ProfileId}", profileId);
        }
        catch (Exception save)
        {
            logger.LogError(save, "Could not persist paused installation status for profile {ProfileId}", profileId);
        }
    }

    /// <summary>
    /// Removes the finished job's entries under the gate. The pause entry is removed only if it is
    /// this job's own source, so a source registered by a newer start survives. The gate wait has
    /// no token so cleanup cannot be skipped, and the source is disposed after the gate is
    /// released.
    /// </summary>
    private async Task ForgetJobAsync(Guid profileId, CancellationTokenSource pause)
    {
        await stateGate.WaitAsync().ConfigureAwait(false);
        try
        {
            jobs.Remove(profileId);
            runningJobPausable.TryRemove(profileId, out _);
            if (pauseRequests.TryGetValue(profileId, out var registeredPause) && ReferenceEquals(registeredPause, pause))
            {
                pauseRequests.Remove(profileId);
            }
        }
        finally
        {
            stateGate.Release();
        }
        pause.Dispose();
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown profile before any resolution is attempted.
    /// </summary>
    private async Task<PhysicalInstallMetadata> LoadInstallMetadataAsync(Guid profileId, CancellationToken cancellationToken)
    {
        var profile = await profileStore.GetAsync(profileId, cancellationToken) ??
                      throw new KeyNotFoundException("The requested server profile was not found.");
        return await ResolveInstallMetadataAsync(profile, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves the profile through the signed adapter resolver, which must be configured. It
    /// accepts either an HTTPS ZIP adapter, when both ZIP services are present, or a SteamCmd
    /// distribution with a nonzero app id, and derives the disk estimate and absolute paths.
    /// </summary>
    private async Task<PhysicalInstallMetadata> ResolveInstallMetadataAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        var resolved = await (runtimeProfileResolver ?? throw new InvalidOperationException(
                "SteamCMD installation requires the signed adapter runtime resolver."))
            .ResolveAsync(profile, cancellationToken)
            .ConfigureAwait(false);
        profile = resolved.Profile;
        var adapter = resolved.CompiledPackageV2;
        // The adapter's distribution kind decides the route; a profile without a compiled adapter
        // is judged by its saved distribution settings instead.
        if (adapter?.Manifest.Distribution.Kind == GameAdapterDistributionKind.HttpsZip)
        {
            if (httpsZipStager == null || httpsZipPublication == null)
            {
                throw new InvalidOperationException(
                    "Verified HTTPS ZIP installation is unavailable in this Service composition.");
            }
        }
        else if (profile.Package.Distribution is not
                 { Provider: DistributionProvider.SteamCmd, SteamAppId: not null and not 0 })
        {
            throw new InvalidOperationException(
                "The selected signed adapter package is not installable through SteamCMD.");
        }

        // The base estimate comes from the compiled adapter manifest's presentation data.
        var estimatedRequiredDiskBytes = resolved.CompiledPackageV2!.Manifest.Presentation.EstimatedRequiredDiskBytes;
        if (adapter?.Manifest.Distribution.Kind == GameAdapterDistributionKind.HttpsZip)
        {
            // The HTTPS path needs room for its installed files plus the transient archive.
            var httpsZip = resolved.CompiledPackageV2!.Manifest.Distribution.HttpsZip!;
            // Example: a 3 GB manifest estimate, a 1 GB archive and 2.5 GB of installed files give
            // max(3, 3.5) = 3.5 GB. checked makes an overflowing sum throw OverflowException
            // instead of wrapping.
            estimatedRequiredDiskBytes = Math.Max(
                estimatedRequiredDiskBytes,
                checked(httpsZip.ArchiveLength + GameAdapterHttpsZipInventory.GetInstalledBytes(httpsZip)));
        }
        var installDirectory = profile.Package.Distribution.InstallDirectoryRelativePath;
        // The Steam app id defaults to 0 when the distribution has none; later code treats 0 as
        // "not a Steam game".
        return new PhysicalInstallMetadata(
            resolved,
            installDirectory,
            paths.ResolveRootRelative(installDirectory),
            paths.ResolveRootRelative(profile.Launch.ExecutableRelativePath),
            profile.Package.Distribution.SteamAppId.GetValueOrDefault(),
            profile.Package.Distribution.ValidateBeforeLaunch,
            estimatedRequiredDiskBytes);
    }

    /// <summary>
    /// Returns a download percentage only in the Downloading stage with a nonnegative byte count
    /// and a positive total. Example: 512 of 2048 bytes gives 25.0; any other stage, or missing
    /// numbers, gives null.
    /// </summary>
    private static double? CalculateBootstrapProgress(SteamCmdBootstrapProgress progress)
    {
        if (progress.Stage != SteamCmdBootstrapStage.Downloading ||
            progress.BytesDownloaded is not { } downloaded ||
            downloaded < 0 ||
            progress.TotalBytes is not { } total ||
            total <= 0)
        {
            return null;
        }
        return Math.Round(Math.Clamp(100.0 * downloaded / total, 0, 100), 1, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// The query receives the full path of the portable runtime's steamcmd.exe, so it is asked
    /// about that copy.
    /// </summary>
    private PortableSteamCmdProcessState GetPortableSteamCmdProcessState()
    {
        var executable = Path.GetFullPath(paths.ResolveRootRelative("Runtime/SteamCMD/steamcmd.exe"));
        return portableSteamCmdProcessQuery.GetState(executable);
    }

    /// <summary>
    /// Stricter than EnsurePortableSteamCmdNotRunning: every state other than NotRunning fails,
    /// with a message for Running and one for the remaining states.
    /// </summary>
    private void EnsurePortableSteamCmdStoppedForShutdown()
    {
        var state = GetPortableSteamCmdProcessState();
        if (state == PortableSteamCmdProcessState.NotRunning)
        {
            return;
        }

        throw new InvalidOperationException(state == PortableSteamCmdProcessState.Running
            ? "A portable SteamCMD process outside Peldedex's active installation jobs is still running. Peldedex cannot safely shut down until that process exits."
            : "Peldedex could not safely inspect a live SteamCMD process, so shutdown was refused while it may still be modifying the portable runtime.");
    }

    /// <summary>
    /// Throws for Running and InspectionFailed; every other state lets the start proceed.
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
    /// Builds a record purely from disk: Installed with a completion time and a manifest build id
    /// when the executable exists, otherwise NotInstalled. HTTPS ZIP profiles always come out
    /// NotInstalled here because their state depends on the receipt, not the executable.
    /// </summary>
    private GamePackageInstallationStatus CreatePhysicalStatus(PhysicalInstallMetadata metadata)
    {
        var profile = metadata.Profile;
        var executableExists = !metadata.IsHttpsZip && File.Exists(metadata.ExpectedExecutable);
        return new GamePackageInstallationStatus
        {
            ProfileId = profile.Id,
            PackageId = profile.Package.PackageId,
            State = executableExists
                ? GamePackageInstallationState.Installed
                : GamePackageInstallationState.NotInstalled,
            InstallationRelativePath = metadata.InstallDirectoryRelativePath,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            CompletedAtUtc = executableExists ? DateTimeOffset.UtcNow : null,
            SteamBuildId = executableExists ? TryReadBuildId(metadata.AppId, metadata.InstallDirectoryRelativePath) : null,
            InstalledPackageVersion = profile.Package.PackageVersion,
            EstimatedRequiredDiskBytes = metadata.EstimatedRequiredDiskBytes,
            Message = executableExists
                ? "The trusted package executable is present at its portable path."
                : "The package has not been installed at its portable path."
        };
    }

    /// <summary>
    /// Measures only the server's own bytes for a shared-files server and the whole install tree
    /// otherwise. A measurement error stores a null size. The record is saved only when the size
    /// actually changed.
    /// </summary>
    private async Task<GamePackageInstallationStatus> RecalculateInstalledSizeAsync(
        GamePackageInstallationStatus status,
        CancellationToken cancellationToken)
    {
        long? size;
        try
        {
            size = sharedFiles.IsShared(status.ProfileId)
                ? Peldedex.Service.Packages.SharedGameFilesEngine.MeasureOwnBytes(
                    paths.ResolveRootRelative(status.InstallationRelativePath))
                : packageSizeScanner.Calculate(status.InstallationRelativePath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException or OverflowException)
        {
            logger.LogWarning(exception,
                "Could not safely measure installed package {PackageId} for profile {ProfileId}", status.PackageId, status.ProfileId);
            size = null;
        }
        if (status.InstalledSizeBytes == size)
        {
            return status;
        }

        var measured = status with { InstalledSizeBytes = size };
        await installationStore.SaveAsync(measured, cancellationToken).ConfigureAwait(false);
        return measured;
    }

    /// <summary>
    /// Free space of the drive that holds the fully resolved target path.
    /// </summary>
    private static long GetAvailableDiskBytes(string target) =>
        new DriveInfo(Path.GetPathRoot(Path.GetFullPath(target)) ??
                      throw new IOException("Peldedex could not identify the portable installation drive.")).AvailableFreeSpace;

    /// <summary>
    /// Uses binary gigabytes: 1610612736 bytes prints as "1.5 GB".
    /// </summary>
    private static string FormatBytes(long bytes) => $"{bytes / (1024d * 1024 * 1024):0.0} GB";

    /// <summary>
    /// Throws IOException when free space is below the requirement plus the reserve, and otherwise
    /// returns the requirement it applied. With an existing executable the requirement is capped at
    /// 2 GiB. Example: 10 GiB estimated and the executable present needs 2 + 1 = 3 GiB free;
    /// without it, 11 GiB.
    /// </summary>
    internal static long EnsureDiskPreflight(
        long availableBytes,
        long requiredBytes,
        bool executableAlreadyExists,
        long portableReserveBytes = 1024L * 1024 * 1024)
    {
        var extractionRequirement = executableAlreadyExists
            ? Math.Min(requiredBytes, 2147483648L)
            : requiredBytes;
        if (availableBytes < extractionRequirement + portableReserveBytes)
        {
            throw new IOException(
                $"The portable Peldedex drive has {FormatBytes(availableBytes)} free, but this package needs an estimated {FormatBytes(extractionRequirement)} plus a 1 GB working reserve. Move the portable Peldedex root to a larger drive or add storage before installing.");
        }
        return extractionRequirement;
    }

    // Every place a tree's steamapps/appmanifest_<id>.acf can be: the install directory
    // first, then the primary runtime root unless the directory is an install copy.
    internal static IReadOnlyList<string> SteamAppManifestCandidates(
        PeldedexPaths paths,
        string installDirectoryRelativePath,
        uint appId)
    {
        // Example: install path "Servers/A" with app 10 gives
        // root/Servers/A/steamapps/appmanifest_10.acf first, then
        // root/Runtime/SteamCMD/steamapps/appmanifest_10.acf.
        var fileName = $"appmanifest_{appId}.acf";
        var candidates = new List<string>(2);
        if (!string.IsNullOrWhiteSpace(installDirectoryRelativePath))
        {
            try
            {
                candidates.Add(Path.Combine(
                    paths.ResolveRootRelative(installDirectoryRelativePath),
                    "steamapps",
                    fileName));
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidDataException)
            {
                // A malformed stored path simply contributes no candidate.
            }
        }
        // The runtime-wide manifest is added whenever GameAdapterInstallCopy.TryParse rejects the
        // path, so an install copy is read only from its own tree.
        if (!GameAdapterInstallCopy.TryParse(installDirectoryRelativePath, out _, out _))
        {
            candidates.Add(paths.ResolveRootRelative("Runtime/SteamCMD/steamapps/" + fileName));
        }
        return candidates;
    }

    /// <summary>
    /// Returns the first buildid found across the manifest candidates, in their order. Missing,
    /// oversized or unreadable files are skipped, and null means no candidate yielded an id.
    /// </summary>
    internal string? TryReadBuildId(uint appId, string installDirectoryRelativePath)
    {
        foreach (var candidate in SteamAppManifestCandidates(paths, installDirectoryRelativePath, appId))
        {
            try
            {
                var file = new FileInfo(candidate);
                // ACF files are a few hundred bytes; the cap rejects a replaced absurdly large file.
                if (!file.Exists || file.Length > 2 * 1024 * 1024)
                {
                    continue;
                }
                var content = File.ReadAllText(candidate);
                var match = SteamBuildIdRegex().Match(content);
                if (match.Success)
                {
                    return match.Groups["id"].Value;
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // A manifest can be temporarily unavailable; the build ID is optional.
            }
        }
        return null;
    }

    /// <summary>
    /// Any line containing "password", "token" or "secret" in any case is replaced whole, so even a
    /// harmless word such as "tokenized" triggers redaction. Other lines are cut to 4096
    /// characters.
    /// </summary>
    internal static string SanitizeSteamCmdLine(string line)
    {
        ArgumentNullException.ThrowIfNull(line);
        if (line.Contains("password", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("token", StringComparison.OrdinalIgnoreCase) ||
            line.Contains("secret", StringComparison.OrdinalIgnoreCase))
        {
            return RedactedSteamCmdLine;
        }
        return line.Length > 4096 ? line.Substring(0, 4096) : line;
    }

    /// <summary>
    /// Matches the first quoted buildid key anywhere in the ACF text and accepts digits only.
    /// </summary>
    [GeneratedRegex(@"""buildid""\s+""(?<id>[0-9]+)""", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex SteamBuildIdRegex();

    /// <summary>
    /// Derives an HTTPS ZIP profile's status from its job, its publication journal and its receipt,
    /// in that order of precedence, and saves the record only when the derived one differs from the
    /// stored one.
    /// </summary>
    private async Task<GamePackageInstallationResult> GetHttpsZipAsync(
        PhysicalInstallMetadata metadata,
        CancellationToken token)
    {
        var profile = metadata.Profile;
        // The record is read before the gate; it is returned as-is only when an unfinished job
        // exists and a record was found.
        var installing = await installationStore.GetAsync(profile.Id, token).ConfigureAwait(false);
        await stateGate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // A running staging job owns its own status.
            if (jobs.TryGetValue(profile.Id, out var job) && !job.IsCompleted && installing is not null)
            {
                return new GamePackageInstallationResult(installing);
            }
        }
        finally
        {
            stateGate.Release();
        }
        var receipt = await httpsZipPublication!.ReadReceiptAsync(profile, token).ConfigureAwait(false);
        // A leftover publication journal overrides everything else. The Failed result returned
        // here is not saved, so the stored record stays as it was.
        if (System.IO.Path.Exists(httpsZipPublication.JournalPath(profile.Id)))
        {
            return new GamePackageInstallationResult((installing ?? CreatePhysicalStatus(metadata)) with
            {
                State = GamePackageInstallationState.Failed,
                Message =
                    "Game installation recovery needs attention. This server's start and mutations are blocked until its interrupted binary publication can be recovered safely. Existing data and transaction generations were retained."
            });
        }
        // A stored Failed record is kept until the next start replaces it, so its message is not
        // overwritten by a later read.
        if (installing?.State == GamePackageInstallationState.Failed)
        {
            return new GamePackageInstallationResult(installing);
        }
        // An installing record without a running job and without a matching receipt
        // is an interrupted install or update.
        var interrupted = installing?.State == GamePackageInstallationState.Installing &&
            (receipt is null || !object.Equals(receipt.Identity, profile.AdapterPackageV2));
        var now = DateTimeOffset.UtcNow;
        // With a receipt, an earlier completion time is kept and a missing one becomes now;
        // without a receipt there is none.
        DateTimeOffset? completedAt = receipt is not null
            ? installing?.CompletedAtUtc ?? now
            : null;
        // The phase start is kept only when the stored record was already Completed; otherwise it
        // becomes the completion time.
        DateTimeOffset? phaseStartedAt = receipt is null
            ? null
            : installing?.Phase == GamePackageInstallationPhase.Completed
                ? installing!.PhaseStartedAtUtc ?? completedAt
                : completedAt;
        var state = interrupted
            ? GamePackageInstallationState.Failed
            : receipt is null
                ? GamePackageInstallationState.NotInstalled
                : GamePackageInstallationState.Installed;
        // When the state did not change, the stored UpdatedAtUtc is kept so repeated reads do not
        // make the record look new and force a save.
        var stateUnchanged = installing is not null && installing.State == state;
        var status = (installing ?? CreatePhysicalStatus(metadata)) with
        {
            State = state,
            UpdatedAtUtc = stateUnchanged ? installing!.UpdatedAtUtc : now,
            CompletedAtUtc = completedAt,
            Phase = receipt is null ? null : GamePackageInstallationPhase.Completed,
            PhaseStartedAtUtc = phaseStartedAt,
            SteamBuildId = null,
            ProgressPercent = null,
            EthernetReceiveMegabitsPerSecond = null,
            InstalledPackageVersion = profile.Package.PackageVersion,
            InstalledSizeBytes = receipt is null
                ? null
                : receipt.Files.Sum(file => file.Length),
            Message = interrupted
                ? "The last install or update was interrupted before it finished. Your data was kept. Run the install again."
                : receipt is null
                    ? "Peldedex has not installed this game's files yet."
                : "The game files Peldedex installed are in place."
        };
        // Record equality decides whether to write, so unchanged status reads cost no disk write.
        if (!object.Equals(status, installing))
        {
            await installationStore.SaveAsync(status, token).ConfigureAwait(false);
        }
        return new GamePackageInstallationResult(status);
    }

    /// <summary>
    /// Stages the signed archive under a 20-minute deadline linked to shutdown while a sampler
    /// reports network speed, then publishes the staged files while the supervisor holds the server
    /// stopped. The staged payload is disposed on every path.
    /// </summary>
    private async Task RunHttpsZipJobCoreAsync(
        PhysicalInstallMetadata metadata,
        GamePackageInstallationStatus installing)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(20));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token, shutdown.Token);
        var token = linked.Token;
        var package = metadata.RuntimeProfile.CompiledPackageV2;
        // A separate source lets the sampler be stopped as soon as staging ends without cancelling
        // the job's own token.
        using var telemetryCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The sampler and the progress callback both replace the captured installing record; this
        // semaphore keeps their read-modify-save steps from interleaving.
        using var telemetryGate = new SemaphoreSlim(1, 1);
        Peldedex.Service.Packages.HttpsZipStagedPayload? staged = null;

        async Task SampleEthernetAsync()
        {
            // The first sample only sets the counter's starting point.
            var tracker = new EthernetReceiveRateTracker();
            // The first sample only establishes the counter baseline, so only the following
            // samples produce rates.
            tracker.SampleMegabitsPerSecond();
            using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(750));
            try
            {
                while (await timer.WaitForNextTickAsync(telemetryCancellation.Token).ConfigureAwait(false))
                {
                    // A sample without a rate is skipped rather than saved as zero.
                    if (tracker.SampleMegabitsPerSecond() is not { } rate)
                    {
                        continue;
                    }
                    await telemetryGate.WaitAsync(telemetryCancellation.Token).ConfigureAwait(false);
                    try
                    {
                        // The peak never falls: a 40 Mb/s sample after a 55 Mb/s peak leaves the
                        // peak at 55.
                        installing = installing with
                        {
                            UpdatedAtUtc = DateTimeOffset.UtcNow,
                            EthernetReceiveMegabitsPerSecond = rate,
                            PeakEthernetReceiveMegabitsPerSecond =
                                Math.Max(installing.PeakEthernetReceiveMegabitsPerSecond ?? 0, rate)
                        };
                        await installationStore.SaveAsync(installing, telemetryCancellation.Token).ConfigureAwait(false);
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
            catch (Exception exception) when (exception is NetworkInformationException or PlatformNotSupportedException or OverflowException)
            {
                // Unavailable host counters end sampling without failing the install.
                logger.LogDebug("Host Ethernet counters became unavailable during official distribution staging");
            }
        }

        async Task ReportStagingAsync(Peldedex.Service.Packages.HttpsZipStagingProgress progress, CancellationToken ct)
        {
            await telemetryGate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // The ZIP stages map onto the shared phases: downloading to Downloading, archive
                // verification to Validating, and extraction or any other stage to Finalizing.
                var phase = progress.Phase switch
                {
                    Peldedex.Service.Packages.HttpsZipStagingPhase.Downloading => GamePackageInstallationPhase.Downloading,
                    Peldedex.Service.Packages.HttpsZipStagingPhase.VerifyingArchive => GamePackageInstallationPhase.Validating,
                    Peldedex.Service.Packages.HttpsZipStagingPhase.Extracting => GamePackageInstallationPhase.Finalizing,
                    _ => GamePackageInstallationPhase.Finalizing
                };
                var now = DateTimeOffset.UtcNow;
                // The phase start and first download time are kept across repeated reports of the
                // same phase. Progress is CompletedBytes over TotalBytes, clamped to 0–100: 300 of
                // 1200 gives 25; a nonpositive total gives null.
                installing = installing with
                {
                    UpdatedAtUtc = now,
                    Phase = phase,
                    PhaseStartedAtUtc = installing.Phase == phase ? installing.PhaseStartedAtUtc : now,
                    DownloadStartedAtUtc = phase == GamePackageInstallationPhase.Downloading
                        ? installing.DownloadStartedAtUtc ?? now
                        : installing.DownloadStartedAtUtc,
                    ProgressPercent = progress.TotalBytes <= 0
                        ? (double?)null
                        : Math.Clamp(100d * progress.CompletedBytes / progress.TotalBytes, 0, 100),
                    Message = phase switch
                    {
                        GamePackageInstallationPhase.Downloading =>
                            "Downloading the exact signed official game distribution.",
                        GamePackageInstallationPhase.Validating =>
                            "Verifying the official archive identity and bounded ZIP structure.",
                        GamePackageInstallationPhase.Finalizing =>
                            "Checking every archive entry and staging only the exact signed binary inventory.",
                        _ => "Verified staging is complete; waiting for stopped binary publication."
                    }
                };
                await installationStore.SaveAsync(installing, ct).ConfigureAwait(false);
            }
            finally
            {
                telemetryGate.Release();
            }
        }

        // Runs while the server is stopped. It re-resolves the profile and requires it to equal
        // the start-time snapshot before publishing, so a package changed during staging is not
        // published under the old snapshot.
        async Task<GamePackageInstallationStatus> PublishStoppedAsync(ServerProfile current, CancellationToken ct)
        {
            var refreshed = await ResolveInstallMetadataAsync(current, ct).ConfigureAwait(false);
            Peldedex.Service.GameAdapters.TrustedProfileEquality.Ensure(
                refreshed.Profile, metadata.Profile, "official distribution installation snapshot");
            await httpsZipPublication!.PublishAsync(refreshed.Profile, staged!, ct).ConfigureAwait(false);
            var adapter = refreshed.RuntimeProfile.CompiledPackageV2;
            // For adapters that build a server folder, the shared game files are synced after
            // publication; a missing shared-files record is created as incomplete first.
            if (adapter != null &&
                Peldedex.Core.Packages.GameAdapterBuiltServerFolder.IsBuilt(adapter.Manifest))
            {
                var plan = Peldedex.Service.Packages.SharedGameFilesPlan.For(paths, adapter.Manifest);
                var record = sharedFiles.Read(refreshed.Profile.Id) ?? new Peldedex.Service.Packages.SharedGameFilesRecord
                {
                    ProfileId = refreshed.Profile.Id,
                    PackageId = adapter.Manifest.PackageId,
                    BaseRelativePath = plan.BaseRelativePath,
                    ServerRelativePath = plan.ServerRelativePath,
                    Complete = false,
                    UpdatedAtUtc = DateTimeOffset.UtcNow
                };
                Peldedex.Service.Packages.SharedGameFilesEngine.Sync(paths, plan, record, sharedFiles, null, ct);
            }
            var completedAt = DateTimeOffset.UtcNow;
            // The Installed record is passed to the completion helper together with a prerequisite
            // step that runs through the supervisor's WithoutLifecycleGateForSystemLibraryAsync.
            return await Peldedex.Service.Packages.GameLibraryBinaryInstallationCompletion.CompleteAsync(
                installing with
                {
                    State = GamePackageInstallationState.Installed,
                    UpdatedAtUtc = completedAt,
                    CompletedAtUtc = completedAt,
                    Phase = GamePackageInstallationPhase.Completed,
                    PhaseStartedAtUtc = completedAt,
                    InstalledPackageVersion = current.Package.PackageVersion,
                    InstalledSizeBytes = staged!.InstalledBytes,
                    SteamBuildId = null,
                    ProgressPercent = null,
                    EthernetReceiveMegabitsPerSecond = null,
                    Message = "The official game distribution was installed and validated successfully."
                },
                installationStore,
                prerequisiteToken => supervisor.WithoutLifecycleGateForSystemLibraryAsync(
                    () => new Peldedex.Service.GameAdapters.GameAdapterV2PrerequisiteInstaller(paths)
                        .EnsureAsync(refreshed.RuntimeProfile, prerequisiteToken)),
                ct).ConfigureAwait(false);
        }

        // Sampling starts before staging so the first download seconds are measured too.
        var telemetry = SampleEthernetAsync();
        Peldedex.Service.Packages.HttpsZipStagedPayload? payload = null;
        try
        {
            payload = await httpsZipStager!.StageAsync(package!, ReportStagingAsync, token).ConfigureAwait(false);
        }
        finally
        {
            // The sampler is stopped and awaited whether staging succeeded or not, so no telemetry
            // save can follow the job's later writes.
            await telemetryCancellation.CancelAsync().ConfigureAwait(false);
            try
            {
                await telemetry.ConfigureAwait(false);
            }
            catch
            {
                // If the sampler itself failed, an already staged payload is disposed here because
                // the code that would own it is never reached.
                if (payload != null)
                {
                    await payload.DisposeAsync().ConfigureAwait(false);
                }
                throw;
            }
        }
        // A null payload is treated as a broken stager contract, not as an empty install.
        staged = payload ?? throw new InvalidOperationException(
            "Official distribution staging did not return an owned payload.");
        try
        {
            // Publication waits for the supervisor's stopped hold using the job's token, so the
            // deadline and shutdown also bound that wait.
            await supervisor.ExecuteWhileStoppedAsync<GamePackageInstallationStatus>(
                metadata.Profile.Id,
                PublishStoppedAsync,
                token).ConfigureAwait(false);
        }
        finally
        {
            // The staged payload is disposed whether publication succeeded, failed or was
            // cancelled.
            if (staged != null)
            {
                await staged.DisposeAsync();
            }
        }
    }

    internal bool IsSharedFilesServer(Guid profileId) => sharedFiles.IsShared(profileId);

    /// <summary>
    /// Refuses a Steam download while another server sharing this profile's game files is not
    /// authoritatively stopped. An install copy has no sharers and is skipped.
    /// </summary>
    private async Task EnsureSharingServersStoppedAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        if (profile.InstallCopy is not null)
        {
            return;
        }
        var raw = await profileStore.ListAsync(cancellationToken).ConfigureAwait(false);
        var servers = Peldedex.Service.Packages.SharedGameFilesServers.SharingWith(sharedFiles, raw, profile);
        foreach (var other in servers)
        {
            var status = await supervisor.GetPersistedStatusAsync(other.Id, cancellationToken).ConfigureAwait(false);
            if (!GameServerSupervisor.IsAuthoritativelyStopped(status))
            {
                throw new InvalidOperationException(
                    $"Stop {other.DisplayName} first. It shares {profile.DisplayName}'s game files, which Steam is about to change.");
            }
        }
    }

    /// <summary>
    /// Builds a shared-files server from the first server's files under a 30-minute deadline linked
    /// to shutdown: it links and copies files while reporting progress, copies the Steam manifest,
    /// writes settings, then completes through the shared completion helper. Expected failures are
    /// remembered in sharedFilesFailures before being rethrown.
    /// </summary>
    private async Task RunSharedFilesJobCoreAsync(
        PhysicalInstallMetadata metadata,
        GamePackageInstallationStatus installing)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(30));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token, shutdown.Token);
        var token = linked.Token;
        var profile = metadata.Profile;
        // An older failure is cleared first, so the dictionary only ever describes this profile's
        // latest run.
        sharedFilesFailures.TryRemove(profile.Id, out _);
        try
        {
            await supervisor.ExecuteWhileStoppedAsync<GamePackageInstallationStatus>(
                profile.Id,
                async (current, ct) =>
                {
                    // The profile is re-resolved inside the stopped hold and must equal the
                    // start-time snapshot, so a package changed while queued aborts the job.
                    var refreshed = await ResolveInstallMetadataAsync(current, ct).ConfigureAwait(false);
                    Peldedex.Service.GameAdapters.TrustedProfileEquality.Ensure(
                        refreshed.Profile, profile, "shared game files installation snapshot");
                    var adapter = refreshed.RuntimeProfile.CompiledPackageV2;
                    var plan = Peldedex.Service.Packages.SharedGameFilesPlan.For(paths, adapter!.Manifest);
                    var record = sharedFiles.Read(profile.Id) ??
                                 throw new InvalidOperationException("This server's shared game files record is missing.");
                    // The executable's path relative to this server is checked under the base
                    // directory. Example: install directory root/S2 and executable
                    // root/S2/bin/server.exe require base/bin/server.exe to exist.
                    var executable = Path.GetRelativePath(refreshed.InstallDirectory, refreshed.ExpectedExecutable);
                    if (!File.Exists(Path.Combine(plan.BaseDirectory, executable)))
                    {
                        throw new InvalidOperationException(
                            "The first server of this game is not installed yet, so there are no game files to share. Install it first, then choose Retry Install here.");
                    }
                    var now = DateTimeOffset.UtcNow;
                    installing = installing with
                    {
                        UpdatedAtUtc = now,
                        Phase = GamePackageInstallationPhase.Finalizing,
                        PhaseStartedAtUtc = now,
                        ProgressPercent = 0,
                        Message = "Linking the shared game files and copying this server's own files."
                    };
                    await installationStore.SaveAsync(installing, ct).ConfigureAwait(false);
                    var percent = 0;
                    // The synchronous copy runs on the thread pool; its progress callback only
                    // publishes a percentage through Volatile.Write.
                    var copy = Task.Run(
                        () => Peldedex.Service.Packages.SharedGameFilesEngine.Sync(
                            paths, plan, record, sharedFiles, value => Volatile.Write(ref percent, value), ct),
                        ct);
                    var saved = 0;
                    // Every 500 ms the latest percentage is read, and the record is saved only
                    // when it changed, so a stalled copy causes no repeated writes.
                    while (await Task.WhenAny(copy, Task.Delay(TimeSpan.FromMilliseconds(500), ct)).ConfigureAwait(false) != copy)
                    {
                        var value = Volatile.Read(ref percent);
                        if (value != saved)
                        {
                            saved = value;
                            installing = installing with
                            {
                                UpdatedAtUtc = DateTimeOffset.UtcNow,
                                ProgressPercent = value,
                                Message = $"Copying this server's own game files · {value}%"
                            };
                            await installationStore.SaveAsync(installing, ct).ConfigureAwait(false);
                        }
                    }
                    // Awaiting the finished task rethrows any copy failure here, before anything
                    // after the copy runs.
                    var (_, result) = await copy.ConfigureAwait(false);
                    // The Steam manifest is copied so build ids can later be read from this
                    // server's own tree.
                    CopySteamManifest(plan, refreshed.AppId);
                    // The copy is verified by the executable itself, not only by the sync result.
                    if (!File.Exists(refreshed.ExpectedExecutable))
                    {
                        throw new InvalidOperationException(
                            "The game's executable is missing from this server's own files after copying.");
                    }
                    installing = installing with
                    {
                        UpdatedAtUtc = DateTimeOffset.UtcNow,
                        Phase = GamePackageInstallationPhase.Finalizing,
                        PhaseStartedAtUtc = DateTimeOffset.UtcNow,
                        ProgressPercent = null,
                        Message = "Writing this server's settings."
                    };
                    await installationStore.SaveAsync(installing, ct).ConfigureAwait(false);
                    // Settings are written only for schema-version-2 profiles and only when a
                    // materializer is configured.
                    if (settingsMaterializer != null && refreshed.Profile.SchemaVersion == 2)
                    {
                        await settingsMaterializer.MaterializeAsync(refreshed.Profile, ct).ConfigureAwait(false);
                    }
                    var completedAt = DateTimeOffset.UtcNow;
                    var completed = installing with
                    {
                        State = GamePackageInstallationState.Installed,
                        UpdatedAtUtc = completedAt,
                        CompletedAtUtc = completedAt,
                        Phase = GamePackageInstallationPhase.Completed,
                        PhaseStartedAtUtc = completedAt,
                        SteamBuildId = TryReadBuildId(refreshed.AppId, refreshed.InstallDirectoryRelativePath),
                        InstalledPackageVersion = refreshed.Profile.Package.PackageVersion,
                        InstalledSizeBytes = MeasureSharedFilesServer(refreshed.InstallDirectory),
                        ProgressPercent = null,
                        EthernetReceiveMegabitsPerSecond = null,
                        Message = DescribeSharedFilesResult(refreshed.Profile.Package.DisplayName, result)
                    };
                    completed = await Peldedex.Service.Packages.GameLibraryBinaryInstallationCompletion.CompleteAsync(
                        completed,
                        installationStore,
                        prerequisiteToken => supervisor.WithoutLifecycleGateForSystemLibraryAsync(
                            () => new Peldedex.Service.GameAdapters.GameAdapterV2PrerequisiteInstaller(paths)
                                .EnsureAsync(refreshed.RuntimeProfile, prerequisiteToken)),
                        ct).ConfigureAwait(false);
                    // The size was just measured for the completed record, so the next GetAsync
                    // does not scan again.
                    startupSizeReconciled[profile.Id] = 0;
                    logger.LogInformation(
                        "Shared game files for profile {ProfileId}: {LinksMade} links made, {FilesCopied} files copied, {FilesRemoved} removed, {FilesKept} kept",
                        profile.Id, result.LinksMade, result.FilesCopied, result.FilesRemoved, result.FilesKept);
                    return completed;
                },
                token).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or IOException or UnauthorizedAccessException)
        {
            // Only these exception types are remembered; any other failure propagates without a
            // stored message.
            sharedFilesFailures[profile.Id] = exception.Message;
            throw;
        }
    }

    /// <summary>
    /// Example: with Changed true, FilesCopied 3 and FilesKept 2 the message ends "3 of its own
    /// files were copied, and 2 it had changed itself were kept."
    /// </summary>
    internal static string DescribeSharedFilesResult(
        string gameName,
        Peldedex.Service.Packages.SharedGameFilesSyncResult result) =>
        !result.Changed
            ? gameName + " is ready. It shares the first server's game files and its own files were already up to date."
            : $"{gameName} is ready. It shares the first server's game files; {result.FilesCopied} of its own files were copied" +
              (result.FilesKept > 0 ? $", and {result.FilesKept} it had changed itself were kept." : ".");

    /// <summary>
    /// App id 0 copies nothing. Otherwise the first existing manifest candidate under the base tree
    /// is handed over, which is null when none exists.
    /// </summary>
    private void CopySteamManifest(Peldedex.Service.Packages.SharedGameFilesPlan plan, uint appId)
    {
        if (appId == 0)
        {
            return;
        }
        Peldedex.Service.Packages.SharedGameFilesEngine.CopySteamManifest(
            plan,
            SteamAppManifestCandidates(paths, plan.BaseRelativePath, appId).FirstOrDefault(File.Exists));
    }

    /// <summary>
    /// Returns null instead of throwing when the server's own files cannot be measured.
    /// </summary>
    private long? MeasureSharedFilesServer(string installDirectory)
    {
        try
        {
            return Peldedex.Service.Packages.SharedGameFilesEngine.MeasureOwnBytes(installDirectory);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or OverflowException)
        {
            logger.LogWarning(exception, "Could not measure a shared-files server's own files");
            return null;
        }
    }

    /// <summary>
    /// Compares the installed Steam build with the latest public build. Cheap skips come first (not
    /// installed, not a Steam game, SteamCMD missing, no build id); then it takes steamCmdGate
    /// without waiting and queries Steam under a three-minute limit. Caller cancellation
    /// propagates; shutdown, abort and timeout are reported as results.
    /// </summary>
    internal async Task<SteamUpdateCheckAttempt> CheckForSteamUpdateAsync(
        Guid profileId,
        ISteamAppInfoReader reader,
        CancellationToken cancellationToken,
        Func<CancellationToken, Task>? beforeQuery = null,
        Action<string>? console = null)
    {
        ArgumentNullException.ThrowIfNull(reader);
        var profile = await profileStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
        var status = await installationStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
        // An unknown profile and any non-Installed record both report NotInstalled.
        if (profile is null || status is not { State: GamePackageInstallationState.Installed })
        {
            return SteamUpdateCheckAttempt.Skipped(SteamUpdateCheckSkip.NotInstalled);
        }
        var metadata = await ResolveInstallMetadataAsync(profile, cancellationToken).ConfigureAwait(false);
        if (metadata.IsHttpsZip || metadata.AppId == 0)
        {
            return SteamUpdateCheckAttempt.Skipped(SteamUpdateCheckSkip.NotSteamGame);
        }
        var steamCmd = paths.ResolveRootRelative("Runtime/SteamCMD/steamcmd.exe");
        if (!File.Exists(steamCmd))
        {
            return SteamUpdateCheckAttempt.Skipped(SteamUpdateCheckSkip.SteamCmdMissing);
        }
        // A stored build id wins; only a blank one falls back to reading the manifests.
        var installedBuildId = string.IsNullOrWhiteSpace(status.SteamBuildId)
            ? TryReadBuildId(metadata.AppId, metadata.InstallDirectoryRelativePath)
            : status.SteamBuildId;
        if (string.IsNullOrWhiteSpace(installedBuildId))
        {
            return SteamUpdateCheckAttempt.Skipped(SteamUpdateCheckSkip.NoBuildId);
        }
        // A build id found only in a manifest is written back so later checks need not read the
        // files.
        if (string.IsNullOrWhiteSpace(status.SteamBuildId))
        {
            await TryRecordInstalledBuildIdAsync(profileId, installedBuildId, cancellationToken).ConfigureAwait(false);
        }
        // A zero wait means a busy gate reports SteamCmdBusy instead of queueing behind another
        // check.
        if (!await steamCmdGate.WaitAsync(TimeSpan.Zero, cancellationToken).ConfigureAwait(false))
        {
            return SteamUpdateCheckAttempt.Skipped(SteamUpdateCheckSkip.SteamCmdBusy);
        }
        try
        {
            // Checked after the gate is taken, so a shutdown that waited for the gate sees this
            // check refuse.
            if (serviceShutdownRequested)
            {
                return SteamUpdateCheckAttempt.Skipped(SteamUpdateCheckSkip.ServiceStopping);
            }
            // A SteamCMD process from an install, or one whose state cannot be read, also counts
            // as busy.
            if (GetPortableSteamCmdProcessState() != PortableSteamCmdProcessState.NotRunning)
            {
                return SteamUpdateCheckAttempt.Skipped(SteamUpdateCheckSkip.SteamCmdBusy);
            }
            // The optional hook runs while the gate is held and before any token linking, so its
            // own time does not count toward the three-minute limit.
            if (beforeQuery != null)
            {
                await beforeQuery(cancellationToken).ConfigureAwait(false);
            }
            // The abort source is read once; a later abort still reaches this check because it
            // cancels this same source.
            var abort = Volatile.Read(ref checkAbort).Token;
            using var check = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, shutdown.Token, abort);
            check.CancelAfter(SteamUpdateCheckTimeout);
            string? failure = null;
            // The filter is created only with a console, and is completed after the query whether
            // it succeeds or times out.
            var filter = console == null ? null : new SteamAppInfoConsoleFilter(console);
            console?.Invoke(SteamConsoleText.Header(profile.DisplayName, metadata.AppId, DateTimeOffset.Now));
            // The echoed command line is display text only; the query itself is whatever
            // reader.ReadAppInfoAsync runs.
            console?.Invoke(
                $"[Peldedex] {profile.DisplayName}: steamcmd +login anonymous +app_info_update 1 +app_info_print {metadata.AppId} +quit");
            string? latestBuildId;
            try
            {
                var appInfo = await reader.ReadAppInfoAsync(
                        steamCmd,
                        Path.GetDirectoryName(steamCmd),
                        metadata.AppId,
                        filter == null ? null : new Action<string>(filter.Line),
                        check.Token)
                    .ConfigureAwait(false);
                filter?.Complete();
                // A reply without a public build id is reported as a failure, not as an update.
                latestBuildId = ParsePublicBuildId(appInfo);
                if (latestBuildId == null)
                {
                    failure = "Steam did not report a public build for this app.";
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested &&
                                                     (shutdown.IsCancellationRequested || abort.IsCancellationRequested))
            {
                // The caller did not cancel but shutdown or abort did, so the check is reported as
                // skipped for stopping, even if the timeout also fired.
                console?.Invoke("[Peldedex] The check was ended because Peldedex.Service is stopping.");
                return SteamUpdateCheckAttempt.Skipped(SteamUpdateCheckSkip.ServiceStopping);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                // Any remaining cancellation not caused by the caller is the three-minute timeout,
                // recorded as a failed check.
                filter?.Complete();
                latestBuildId = null;
                failure = "SteamCMD did not answer within three minutes.";
            }
            console?.Invoke("[Peldedex] " + (failure != null
                ? profile.DisplayName + ": not checked. " + failure
                : string.Equals(latestBuildId, installedBuildId, StringComparison.Ordinal)
                    ? profile.DisplayName + ": build " + installedBuildId + " is the latest public build."
                    : $"{profile.DisplayName}: installed build {installedBuildId}, latest public build {latestBuildId}."));
            // A completed check carries both build ids and any failure text; callers compare the
            // ids themselves.
            return new SteamUpdateCheckAttempt(
                new SteamUpdateCheck
                {
                    ProfileId = profileId,
                    SteamAppId = metadata.AppId,
                    InstalledBuildId = installedBuildId,
                    LatestBuildId = latestBuildId,
                    CheckedAtUtc = DateTimeOffset.UtcNow,
                    Failure = failure
                },
                SteamUpdateCheckSkip.None);
        }
        finally
        {
            steamCmdGate.Release();
        }
    }

    /// <summary>
    /// Fills in a missing build id without blocking a check for long. It waits at most five seconds
    /// for the gate and writes only when the record is still Installed with a blank id. Storage
    /// errors are swallowed.
    /// </summary>
    private async Task TryRecordInstalledBuildIdAsync(Guid profileId, string buildId, CancellationToken cancellationToken)
    {
        if (!await stateGate.WaitAsync(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(false))
        {
            return;
        }
        try
        {
            try
            {
                var status = await installationStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
                if (status is not { State: GamePackageInstallationState.Installed } ||
                    !string.IsNullOrWhiteSpace(status.SteamBuildId))
                {
                    return;
                }
                await installationStore.SaveAsync(status with { SteamBuildId = buildId }, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Recording the build ID is optional.
            }
        }
        finally
        {
            stateGate.Release();
        }
    }

    /// <summary>
    /// Searches from the "branches" key for the public branch's buildid. Example: ..."branches" {
    /// "public" { "buildid" "123" ... returns "123". Missing text, a missing "branches" key or no
    /// match gives null.
    /// </summary>
    internal static string? ParsePublicBuildId(string? appInfo)
    {
        if (string.IsNullOrEmpty(appInfo))
        {
            return null;
        }
        var branches = appInfo.IndexOf("\"branches\"", StringComparison.OrdinalIgnoreCase);
        if (branches < 0)
        {
            return null;
        }
        var match = PublicBranchBuildIdRegex().Match(appInfo, branches);
        return match.Success ? match.Groups["id"].Value : null;
    }

    /// <summary>
    /// No braces may appear between "public" { and the buildid, so an id inside a nested block of
    /// the public branch is not matched.
    /// </summary>
    [GeneratedRegex(@"""public""\s*\{[^{}]*?""buildid""\s+""(?<id>[0-9]+)""", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex PublicBranchBuildIdRegex();

    /// <summary>
    /// Removes and returns the reason, so each one is handed out at most once.
    /// </summary>
    internal string? TakeUpdateNotApplied(Guid profileId) =>
        updatesNotApplied.TryRemove(profileId, out var reason) ? reason : null;
}
