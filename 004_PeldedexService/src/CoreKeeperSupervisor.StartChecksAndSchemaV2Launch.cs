/*
 * Prepares, checks and restarts managed game server processes for one supervisor. A guarded
 * restart path re-checks a running process's identity, then stops and starts it. Start-time
 * helpers check installation files, port conflicts and save providers, verify a launched process
 * by PID and start time, and wait for a launcher to hand off to its managed process. Other helpers
 * run a package's first-run step and publish its state marker, rotate native output files, create
 * runtime directories and archive the previous game log. The `_commands` and `_lifecycle`
 * semaphores are shared state: `WithoutLifecycleGateAsync` must be called while `_lifecycle` is
 * held, because it releases it and then takes it back.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Peldedex.Core;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Core.Security;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service;

internal sealed partial class CoreKeeperSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Restarts a profile's process only while the caller's observed run is still the one running.
    /// Eligibility is checked twice under `_lifecycle`, with the caller's confirmation in between.
    /// The attempt is persisted before anything is stopped. Every check that fails before the stop
    /// returns NotEligible. After the stop, the result says whether cancellation or shutdown, a
    /// queued operator command, or nothing cut the restart short.
    /// </summary>
    internal async Task<IcarusRegistrationRestartResult> TryRestartIcarusForRegistrationAsync(
        Guid profileId,
        IcarusProcessRunIdentity expectedIdentity,
        Func<CancellationToken, Task<bool>> confirmFailureImmediatelyBeforeMutation,
        Func<CancellationToken, Task> persistAttemptBeforeMutation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(expectedIdentity);
        ArgumentNullException.ThrowIfNull(confirmFailureImmediatelyBeforeMutation);
        ArgumentNullException.ThrowIfNull(persistAttemptBeforeMutation);

        // The maintenance scope is disposed only when the method returns or throws, so it covers
        // both the stop and the start.
        using var maintenance = BeginMaintenanceOperation();
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        // `_commands` is awaited outside the try block: if the wait is cancelled, the semaphore
        // was never taken and the finally release is not reached.
        await _commands.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A nonzero `_pendingOperatorLifecycleCommands` means an operator command is queued,
            // so this path defers to it. `Volatile.Read` gets the current value written by other
            // threads. The same check is repeated before each later step.
            if (IsShutdownRequested() || Volatile.Read(in _pendingOperatorLifecycleCommands) != 0)
            {
                return IcarusRegistrationRestartResult.NotEligible;
            }

            // `_lifecycle` is held only for the profile, status and preflight reads. It is
            // released before the caller's callback runs, so that callback never runs under this
            // gate.
            await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // The profile is read again from `civ` on each check, so a profile deleted in the
                // meantime, or no longer accepted by `IsIcarus`, ends the attempt.
                var profile = await civ.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
                if (profile is null || !TrustedServerProfile.IsIcarus(profile))
                {
                    return IcarusRegistrationRestartResult.NotEligible;
                }

                var status = await GetStatusCoreAsync(profile, cancellationToken).ConfigureAwait(false);
                // Only the run described by `expectedIdentity` may be restarted. If no identity
                // can be built from the current status, or `Matches` rejects it, nothing is
                // touched.
                if (!IcarusProcessRunIdentity.TryCreate(profile, status, ciu, out var current) ||
                    !expectedIdentity.Matches(current))
                {
                    return IcarusRegistrationRestartResult.NotEligible;
                }

                // The preflight throws rather than returning NotEligible. Nothing has been stopped
                // yet, so a failed check surfaces as an exception while the process keeps running.
                await EnsureIcarusAutomaticRecoveryPreflightAsync(profile, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _lifecycle.Release();
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (IsShutdownRequested() || Volatile.Read(in _pendingOperatorLifecycleCommands) != 0)
            {
                return IcarusRegistrationRestartResult.NotEligible;
            }

            // The caller's confirmation runs with neither gate but `_commands` held. A false
            // result ends the attempt before any mutation.
            if (!await confirmFailureImmediatelyBeforeMutation(cancellationToken).ConfigureAwait(false))
            {
                return IcarusRegistrationRestartResult.NotEligible;
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (IsShutdownRequested() || Volatile.Read(in _pendingOperatorLifecycleCommands) != 0)
            {
                return IcarusRegistrationRestartResult.NotEligible;
            }

            // The same checks run again because the profile, the process or the installation may
            // have changed while `_lifecycle` was released and the callback ran.
            await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var profile = await civ.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
                if (profile is null || !TrustedServerProfile.IsIcarus(profile))
                {
                    return IcarusRegistrationRestartResult.NotEligible;
                }

                var status = await GetStatusCoreAsync(profile, cancellationToken).ConfigureAwait(false);
                if (!IcarusProcessRunIdentity.TryCreate(profile, status, ciu, out var current) ||
                    !expectedIdentity.Matches(current))
                {
                    return IcarusRegistrationRestartResult.NotEligible;
                }

                await EnsureIcarusAutomaticRecoveryPreflightAsync(profile, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _lifecycle.Release();
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (IsShutdownRequested() || Volatile.Read(in _pendingOperatorLifecycleCommands) != 0)
            {
                return IcarusRegistrationRestartResult.NotEligible;
            }

            // The attempt is persisted before `StopOperationAsync`, so a record exists before the
            // process is touched. If persisting throws, the exception propagates and the process
            // is not stopped.
            await persistAttemptBeforeMutation(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (IsShutdownRequested() || Volatile.Read(in _pendingOperatorLifecycleCommands) != 0)
            {
                return IcarusRegistrationRestartResult.NotEligible;
            }

            // From here on, any return leaves the server stopped. The two distinct results tell
            // the caller why it was not started again.
            await StopOperationAsync(profileId, cancellationToken).ConfigureAwait(false);
            if (cancellationToken.IsCancellationRequested || IsShutdownRequested())
            {
                return IcarusRegistrationRestartResult.StoppedForCancellation;
            }
            if (Volatile.Read(in _pendingOperatorLifecycleCommands) != 0)
            {
                return IcarusRegistrationRestartResult.StoppedForOperatorCommand;
            }

            // The restart passes no transient password and does not allow desktop firewall
            // mutation. If `StartOperationAsync` throws, the exception propagates after the stop
            // has already happened.
            await StartOperationAsync(profileId, transientPassword: null, allowDesktopFirewallMutation: false, cancellationToken)
                .ConfigureAwait(false);
            return IcarusRegistrationRestartResult.Restarted;
        }
        finally
        {
            _commands.Release();
        }
    }

    /// <summary>
    /// Runs, without starting anything, the checks that a later start of this profile needs:
    /// profile validation, the firewall gate, the start secret, installation status, the runtime
    /// prerequisite and optional readiness through `cje`. It then checks the launcher file and
    /// working directory, and, when `ciz` is set, that the settings file can be opened for writing.
    /// Each failure is thrown, so the caller stops nothing.
    /// </summary>
    private async Task EnsureIcarusAutomaticRecoveryPreflightAsync(ServerProfile profile, CancellationToken cancellationToken)
    {
        TrustedServerProfile.Validate(profile);
        if (!TrustedServerProfile.IsIcarus(profile))
        {
            throw new ArgumentException("Automatic Icarus recovery requires the exact trusted Icarus profile.", nameof(profile));
        }

        // Throws here when `_firewallMutationGate` reports itself poisoned, before any file or
        // store is read.
        _firewallMutationGate.ThrowIfPoisoned();
        var transientStartSecret = ResolveStartPassword(profile);
        ValidateTransientStartSecret(profile, transientStartSecret);

        var installationStatus = await _installationStore
            .GetAsync(profile.Id, cancellationToken)
            .ConfigureAwait(false);
        EnsureInstallationReadyForStart(installationStatus);
        EnsureIcarusRuntimePrerequisite(profile);
        // Readiness through `cje` is checked only when `cje` is set; with null this step is
        // skipped.
        if (cje is not null)
        {
            await cje
                .EnsureReadyAsync(profile, false, cancellationToken)
                .ConfigureAwait(false);
        }

        // Both paths are made absolute first, so the reparse-point checks and the existence checks
        // see resolved paths with no relative segments.
        var launcherPath = Path.GetFullPath(ProfileResolution.ResolveExecutable(profile, ciu));
        var workingDirectory = Path.GetFullPath(ProfileResolution.ResolveWorkingDirectory(profile, ciu));
        // `EnsureNoReparsePointTraversal` is applied to each path against `ciu.RootDirectory`
        // before either path is tested for existence.
        FirewallCommand.EnsureNoReparsePointTraversal(ciu.RootDirectory, launcherPath);
        FirewallCommand.EnsureNoReparsePointTraversal(ciu.RootDirectory, workingDirectory);
        if (!File.Exists(launcherPath))
        {
            throw new FileNotFoundException(
                "Icarus is not installed at Peldedex's exact portable launcher path; automatic recovery left the current process running.",
                launcherPath);
        }
        if (!Directory.Exists(workingDirectory))
        {
            throw new DirectoryNotFoundException("The Icarus managed working directory is unavailable; automatic recovery left the current process running.");
        }

        // The settings-file check below runs only when `ciz` is set; otherwise the preflight ends
        // here.
        if (ciz is null)
        {
            return;
        }

        const string settingsPath =
            "Runtime/SteamCMD/steamapps/common/Icarus Dedicated Server/Icarus/Saved/Config/WindowsServer/ServerSettings.ini";
        var targetPath = ciu.ResolveRootRelative(settingsPath);
        FirewallCommand.EnsureNoReparsePointTraversal(ciu.RootDirectory, targetPath);
        var info = new FileInfo(targetPath);
        // Rejects a settings file that is missing, read-only, a reparse point, or larger than
        // 1048576 bytes (1024 × 1024, one MiB).
        if (!info.Exists ||
            (info.Attributes & (FileAttributes.ReadOnly | FileAttributes.ReparsePoint)) != 0 ||
            info.Length > 1048576L)
        {
            throw new InvalidOperationException(
                "Icarus's exact portable settings file is unavailable or not safely writable; automatic recovery left the current process running.");
        }

        // Opening the file for ReadWrite is the actual writability probe; nothing is written. The
        // share flags let other holders keep reading, writing or deleting it. A buffer size of 1
        // disables FileStream buffering, and the stream is disposed when the method returns.
        await using var target = new FileStream(
            targetPath,
            FileMode.Open,
            FileAccess.ReadWrite,
            FileShare.ReadWrite | FileShare.Delete,
            1,
            FileOptions.Asynchronous);
        if (!target.CanWrite)
        {
            throw new InvalidOperationException(
                "Icarus's exact portable settings file is not writable; automatic recovery left the current process running.");
        }
    }

    /// <summary>
    /// Loads every stored profile and lets `ServerPortConflictValidator` throw if this profile's
    /// ports clash with another's.
    /// </summary>
    private async Task EnsureNoManagedPortConflictAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        var profiles = await civ.ListAsync(cancellationToken).ConfigureAwait(false);
        ServerPortConflictValidator.ValidateOrThrow(profile, profiles);
    }

    /// <summary>
    /// Runs two independent checks driven by the manifest's save roots. When `CompiledPackageV2` is
    /// null, each `== true` comparison is false, so both checks are skipped.
    /// </summary>
    private async Task EnsureReviewedSaveProviderReadyForStartAsync(
        ServerProfile profile, ResolvedGameAdapterRuntimeProfile resolved, CancellationToken cancellationToken)
    {
        var definition = resolved.CompiledPackageV2;
        if (definition?.Manifest.SaveData.Roots.Any(root => root.SelectImportedSubdirectory) == true)
        {
            // Runs only when at least one save root selects an imported subdirectory, and requires
            // that a directory choice is configured for it.
            PortableSaveDirectoryChoices.RequireConfigured(ciu, resolved, cancellationToken);
        }

        if (definition?.Manifest.SaveData.Roots.Any(
                static root => root.Provider == GameAdapterSaveProviderKind.StarRuptureGeneratedSubdirectory) == true)
        {
            // Runs only when a save root uses the StarRuptureGeneratedSubdirectory provider. The
            // initializer is built here with null for its last four constructor arguments.
            await new StarRuptureStarterWorldInitializer(ciu, cjd, null, null, null, null)
                .EnsureReadyAsync(profile, definition, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns the verified executable path of a process just started from a schema-v2 plan.
    /// Reading `SafeHandle` opens and keeps a handle to the process, and on Windows a PID is not
    /// reused while a handle to it is open. Exit is checked both before and after the query, so the
    /// path returned belongs to a process that was still alive while it was measured.
    /// </summary>
    private static async Task<string> GetSignedAdapterProcessExecutablePathAsync(
        Process process, GameAdapterV2ProcessLaunchPlan plan, CancellationToken cancellationToken)
    {
        _ = process.SafeHandle;
        if (process.HasExited)
        {
            throw new InvalidOperationException("The signed game process exited before its launch identity was verified.");
        }

        // `Process.StartTime` is local time. Converting it to UTC gives offset zero, which
        // `RequireSignedAdapterStartedExecutable` demands.
        var expectedStarted = new DateTimeOffset(process.StartTime.ToUniversalTime());
        var queried = await new WindowsRunningGameProcessQuery()
            .QueryAsync(process.Id, cancellationToken).ConfigureAwait(false);
        var path = RequireSignedAdapterStartedExecutable(plan, process.Id, expectedStarted, queried);
        if (process.HasExited)
        {
            throw new InvalidOperationException("The signed game process exited while its launch identity was being verified.");
        }
        return path;
    }

    /// <summary>
    /// Throws unless every check passes. The PID must be positive, and the start time must be
    /// non-default with offset zero. The query must have found the process, and its snapshot must
    /// carry the same PID and the exact same start time. The path must be non-blank, fully
    /// qualified and accepted by `IsTrustedV2RuntimeExecutable`. For example, a snapshot whose
    /// start time differs by a single tick is rejected.
    /// </summary>
    internal static string RequireSignedAdapterStartedExecutable(
        GameAdapterV2ProcessLaunchPlan plan, int processId, DateTimeOffset started,
        RunningGameProcessQueryResult measured)
    {
        // Consume the exact measurement whose start time was compared. A later raw path read
        // could otherwise come from a reused PID.
        if (processId <= 0 || started == default || started.Offset != TimeSpan.Zero ||
            measured.Outcome != RunningGameProcessQueryOutcome.ProcessFound ||
            measured.Snapshot is not { } snapshot ||
            snapshot.ProcessId != processId ||
            snapshot.StartedAtUtc != started ||
            snapshot.StartedAtUtc.Offset != TimeSpan.Zero ||
            string.IsNullOrWhiteSpace(snapshot.ExecutablePath) ||
            !Path.IsPathFullyQualified(snapshot.ExecutablePath) ||
            !WindowsGameProcessStopper.IsTrustedV2RuntimeExecutable(plan, snapshot.ExecutablePath))
        {
            throw new InvalidDataException("The measured process identity does not match the retained PID, start time and signed executable set.");
        }

        // The same measured sample supplies the executable path, so no second result can be substituted.
        return Path.GetFullPath(snapshot.ExecutablePath);
    }

    /// <summary>
    /// Precondition: the caller holds `_lifecycle`. The gate is released for the duration of
    /// `operation` and is taken back in the finally block, even when `operation` throws.
    /// `CancellationToken.None` makes the re-acquire impossible to cancel, so the caller's own
    /// later release always matches a held gate.
    /// </summary>
    private async Task<T> WithoutLifecycleGateAsync<T>(Func<Task<T>> operation)
    {
        _lifecycle.Release();
        try
        {
            return await operation().ConfigureAwait(false);
        }
        finally
        {
            await _lifecycle.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Adapts a `Func&lt;Task&gt;` to the generic helper by returning a placeholder value that is
    /// then discarded. The same precondition applies: the caller must hold `_lifecycle`.
    /// </summary>
    internal async Task WithoutLifecycleGateForSystemLibraryAsync(Func<Task> operation)
        => await WithoutLifecycleGateAsync(async () =>
        {
            await operation().ConfigureAwait(false);
            return true;
        }).ConfigureAwait(false);

    /// <summary>
    /// Polls about every 250 ms for the managed process that the launcher hands off to. It returns
    /// null when the launcher exits or the deadline passes with no selection. Each pass enumerates
    /// all processes and disposes every `Process` object it creates. Only the process returned to
    /// the caller stays open and must be disposed by that caller.
    /// </summary>
    private static async Task<Process?> WaitForSchemaV2LauncherHandoffAsync(
        Process launcher, GameAdapterV2ProcessRuntime processRuntime, GameAdapterV2ProcessLaunchPlan plan,
        DateTimeOffset launchIntentAtUtc, CancellationToken cancellationToken)
    {
        // The deadline is measured from the launch intent, not from this call. For example, an
        // intent at time T with a 30 s timeout polls until T + 30 s, however late the wait
        // started.
        var deadline = launchIntentAtUtc + plan.LauncherHandoffTimeout;
        // Exactly the manifest identity basenames.
        var candidateNames = plan.ManagedExecutablePaths.Concat(plan.AuxiliaryExecutablePaths)
            .Select(Path.GetFileNameWithoutExtension).ToHashSet(StringComparer.OrdinalIgnoreCase);

        while (DateTimeOffset.UtcNow <= deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var candidates = new List<GameAdapterV2ProcessCandidate>();
            // Only processes with manifest-declared names become handoff candidates.
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    if (candidateNames.Contains(process.ProcessName))
                    {
                        // `MainModule` can be null, and an empty path is then recorded. Reading it
                        // can throw Win32Exception (for instance when access is denied), which the
                        // catch below skips.
                        candidates.Add(new(process.Id, new DateTimeOffset(process.StartTime.ToUniversalTime()),
                            process.MainModule?.FileName ?? string.Empty));
                    }
                }
                // A process may exit between enumeration and read.
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { continue; }
                finally { process.Dispose(); }
            }

            // Choosing among the candidates is left to `SelectManagedProcess`, which also receives
            // the launch intent time and the launcher's PID.
            var selected = processRuntime.SelectManagedProcess(
                plan, launchIntentAtUtc, launcher.Id, candidates);
            if (selected is not null)
            {
                // `GetProcessById` throws ArgumentException when the selected process has already
                // exited. The loop then keeps polling.
                try { return Process.GetProcessById(selected.ProcessId); }
                catch (ArgumentException) { }
            }

            // Launcher exit is checked only after a scan. A launcher that hands off and exits at
            // once still gets that scan before this method gives up.
            if (launcher.HasExited) { return null; }
            // Passing the token makes the delay throw when cancellation is requested, rather than
            // sleeping out the full interval.
            await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken).ConfigureAwait(false);
        }
        return null;
    }

    /// <summary>
    /// Refuses a start while a process named like one of the plan's managed executables is running
    /// outside the ownership record. Names are the distinct non-empty basenames, compared without
    /// case. A candidate is treated as trusted only when its full path is one of
    /// `plan.ManagedExecutablePaths`. Only the TrustedProcessFound and InspectionFailed states
    /// throw; every other state lets the start go on.
    /// </summary>
    private void RefuseSchemaV2UntrackedDuplicate(GameAdapterV2ProcessLaunchPlan plan)
    {
        var names = plan.ManagedExecutablePaths.Select(path => Path.GetFileNameWithoutExtension(path) ?? string.Empty)
            .Where(name => name.Length != 0).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var allowed = plan.ManagedExecutablePaths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var state = _untrackedGameProcessQuery.GetState(
            names,
            candidate => allowed.Contains(Path.GetFullPath(candidate)));
        if (state == UntrackedGameProcessState.TrustedProcessFound)
        {
            throw new InvalidOperationException(
                "A signed adapter process from this installation is already running outside Peldedex's ownership record.");
        }
        if (state == UntrackedGameProcessState.InspectionFailed)
        {
            throw new InvalidOperationException(
                "Peldedex could not safely inspect a signed adapter process before start, so it refused a possible duplicate server.");
        }
    }

    /// <summary>
    /// Runs a package's first-run step before launch and returns true only when the Native provider
    /// path ran. It returns false with no work when the manifest has no first-run section, no
    /// DownloadableDraftApply settings documents, or a preflight that is already complete. The
    /// first-run work and marker publication run with `_lifecycle` released, so the caller must
    /// hold it.
    /// </summary>
    private async Task<bool> EnsureSchemaV2NativeFirstRunAsync(
        ServerProfile profile, ResolvedGameAdapterRuntimeProfile resolved, GameAdapterV2ProcessLaunchPlan plan,
        CancellationToken cancellationToken)
    {
        var firstRun = resolved.CompiledPackageV2.Manifest.Process.FirstRun;
        var documents = resolved.CompiledPackageV2.Manifest.SettingsDocuments
            .Where(document => document.WriteMode == GameAdapterSettingsWriteMode.DownloadableDraftApply).ToArray();
        if (firstRun is null || documents.Length == 0) { return false; }
        // Resolves one runtime path per selected document, in the same order as `documents`. All
        // of them are checked for reparse-point traversal before any first-run work begins.
        var targets = documents.Select(document => GameAdapterV2SettingsDocumentWriter.ResolveRuntimePath(
            ciu, resolved, document.RelativePath)).ToArray();
        foreach (var target in targets)
        {
            FirewallCommand.EnsureNoReparsePointTraversal(ciu.RootDirectory, target);
        }

        // `nativeWorld` is bound only for the Native and WindRoseProbe providers; for every other
        // provider it is null.
        var nativeWorld = firstRun.Provider is GameAdapterFirstRunProviderKind.Native
                or GameAdapterFirstRunProviderKind.WindRoseProbe
            ? new WindRoseWorldDocumentCoordinator(ciu, null, null, null).BindToSignedProfile(resolved)
            : null;
        // A completion engine is used only by the PickedInitialSettingProbe provider, and a
        // missing `_packageV2ProbeEngine` throws. Its run boundary is captured here, before the
        // first run starts, so the later audit is tied to this moment.
        var completionEngine = firstRun.Provider is GameAdapterFirstRunProviderKind.PickedInitialSettingProbe
            ? _packageV2ProbeEngine ?? throw new InvalidDataException("The signed first-run probe engine is unavailable.")
            : null;
        var completionBoundary = completionEngine?.CaptureRunBoundary(resolved, cancellationToken);
        var nativePreflight = new GameAdapterV2SettingsDocumentWriter(ciu, cjj ??
            throw new InvalidDataException("The signed first-run settings resolver is unavailable."));
        // An already-completed preflight returns false while the caller still holds `_lifecycle`,
        // so no gate is released and no marker is published.
        if (await firstRun.TryResolveCompletedPreflightAsync(
                nativePreflight, resolved, cancellationToken).ConfigureAwait(false))
        {
            return false;
        }
        return await this.WithoutLifecycleGateAsync(async () =>
        {
            bool native;
            GameAdapterV2NativeFirstRunResult nativeResult;
            // Only the Native provider runs a native coordinator. Every other provider,
            // WindRoseProbe included, only settles the documents in the else branch.
            if (firstRun.Provider == GameAdapterFirstRunProviderKind.Native)
            {
                IGameAdapterV2NativeFirstRunCoordinator nativeCoordinator;
                if (nativeWorld is not null)
                {
                    nativeCoordinator = new WindRoseWorldDocumentCoordinator(ciu, null, null, null)
                        .BindToSignedProfile(resolved);
                    var reciprocalReadiness = nativeCoordinator
                        as IGameAdapterV2NativeFirstRunSettingsReadiness;
                    // True only when the coordinator implements the readiness interface and
                    // reports that it can defer the settings write for these targets.
                    var providerHandlesSettings = reciprocalReadiness?.CanDeferSettingsDocumentWrite(targets) == true;
                    string? deferredSettingsSha256 = null;
                    DateTimeOffset? deferredSettingsObservedAt = null;
                    if (providerHandlesSettings)
                    {
                        // `Single` throws unless exactly one target was resolved, so a deferred
                        // settings document must be the only one.
                        var targetPath = targets.Single();
                        await using var targetStream = new FileStream(
                            targetPath,
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.Read | FileShare.Write | FileShare.Delete,
                            GameAdapterV2SettingsDocumentWriter.MaximumSettingsFileBytes,
                            FileOptions.Asynchronous | FileOptions.SequentialScan);
                        // The buffer is one byte larger than the maximum, so a file that is too
                        // large is detected without reading the whole of it. For example, with a
                        // maximum of 4096 the buffer holds 4097 bytes, and reading all 4097
                        // throws.
                        var bytes = new byte[GameAdapterV2SettingsDocumentWriter.MaximumSettingsFileBytes + 1];
                        var total = 0;
                        while (total < bytes.Length)
                        {
                            var read = await targetStream.ReadAsync(
                                    bytes.AsMemory(total), cancellationToken).ConfigureAwait(false);
                            if (read == 0) { break; }
                            total += read;
                        }
                        if (total > GameAdapterV2SettingsDocumentWriter.MaximumSettingsFileBytes)
                        {
                            throw new InvalidDataException("Native-first settings completion accounting is too large.");
                        }
                        // The lowercase hex SHA-256 of the bytes read and the file's last-write
                        // time are recorded, and both are passed to the fingerprint source below.
                        // A zero-length stream throws instead.
                        deferredSettingsSha256 = Convert.ToHexString(SHA256.HashData(
                            new ReadOnlySpan<byte>(bytes, 0, total))).ToLowerInvariant();
                        deferredSettingsObservedAt = targetStream.Length == 0
                            ? throw new InvalidDataException("Native-first settings completion accounting is too large.")
                            : File.GetLastWriteTimeUtc(targetPath);
                    }
                    // The launch-URL coordinator replaces the default one in either of two cases.
                    // The readiness interface may declare the settings document. Otherwise the
                    // plan's transport must equal the launcher-URL transport ordinally and the
                    // two-step setup check must pass without a file write. If neither holds, the
                    // coordinator bound above is kept.
                    if (providerHandlesSettings
                        ? reciprocalReadiness!.TryDeclareSettingsDocument(
                            nativeWorld, resolved, plan, firstRun, firstRun.SuccessSemantics, targets)
                        : string.Equals(
                            plan.ApplicationTransport,
                            WindRoseLauncherUrlApplicationTransport.Transport,
                            StringComparison.Ordinal)
                            && WindRoseWorldDocumentCoordinator.CurrentSettingsCanApplyTwoStepSetupWithoutFileWrite(
                                plan, targets))
                    {
                        // Both marker paths come from `nativeWorld` only when it implements
                        // `IWindRoseLaunchUrlReadyMarkerProvider`; otherwise each is null.
                        var historicalSettingsDeferralPath = nativeWorld is IWindRoseLaunchUrlReadyMarkerProvider readyMarkerProvider
                            ? readyMarkerProvider.HistoricalSettingsDeferralPath
                            : null;
                        var historicalLauncherReadyPath = nativeWorld is IWindRoseLaunchUrlReadyMarkerProvider readyMarkerProvider2
                            ? readyMarkerProvider2.LauncherReadyPath
                            : null;
                        // When nothing was deferred, the fingerprint source receives a null hash
                        // and a default timestamp. Its last flag is true only when a deferral path
                        // exists and exactly two targets were resolved. `File.Exists(null)`
                        // returns false, so a missing ready path makes the ready check false.
                        nativeCoordinator = new WindRoseLaunchUrlNativeFirstRunCoordinator(
                            nativeWorld,
                            new WrittenSettingsFingerprintSource(
                                targets, GameAdapterV2SettingsDocumentWriter.MaximumSettingsFileBytes,
                                new WindRoseSettingsFileProbe(ciu, WindRoseLaunchUrlActivationScope.WorldName),
                                deferredSettingsSha256,
                                deferredSettingsObservedAt ?? default,
                                historicalSettingsDeferralPath,
                                historicalSettingsDeferralPath is not null && targets.Length == 2),
                            () => File.Exists(historicalLauncherReadyPath),
                            firstRun.SuccessSemantics);
                    }
                }
                else
                {
                    nativeCoordinator = new ProviderBackedNativeFirstRunCoordinator(nativeWorld!, firstRun.SuccessSemantics);
                }
                // The coordinator's result is kept because the catch audit below reads its proof
                // fields.
                nativeResult = await nativeCoordinator.EnsureCompletedAsync(
                    nativePreflight, resolved, targets, completionBoundary, cancellationToken).ConfigureAwait(false);
                native = true;
            }
            else
            {
                nativeResult = default;
                native = false;
                // Non-native providers only settle their documents, passed by relative path in
                // manifest order, and `nativeResult` stays default.
                await nativePreflight.SettleDocumentsAsync(
                    resolved, documents.Select(document => document.RelativePath).ToArray(), cancellationToken)
                    .ConfigureAwait(false);
            }

            // The native path uses `EffectiveInitialiser`; every other path uses `Initialiser`.
            var initialiser = native ? firstRun.EffectiveInitialiser : firstRun.Initialiser;
            // The audit runs only when a completion engine and its boundary both exist, which
            // happens only for the PickedInitialSettingProbe provider, and only when the
            // initialiser's catch mode is RealChange.
            if (completionEngine is not null && completionBoundary is not null &&
                initialiser.CatchMode == GameAdapterFirstRunCatchMode.RealChange)
            {
                GameAdapterFirstRunCatchEquivalenceEvidence streamEvidence;
                if (native)
                {
                    var initialiserWorldSafe = nativeWorld is WorldSafeGameAdapterV2NativeFirstRunCoordinator;
                    if (!nativeResult.HasAuditedPostCloseCatchProof
                        || nativeResult.ProcessRootStreamFingerprint is not (RootOwned or RootAndWorldOwned)
                        || !string.Equals(
                            plan.ProcessRootPath,
                            nativeResult.PostCloseCatchProofRootPath,
                            StringComparison.OrdinalIgnoreCase)
                        || initialiserWorldSafe
                            && nativeResult.PostCloseCatchProofTargetIdentity != plan.RootTargetIdentity)
                    {
                        throw new InvalidDataException(
                            "A native initialiser without one exact session-root proof cannot satisfy its post-close safe catch.");
                    }
                    var proof = nativeResult.PostCloseCatchProof;
                    var bootstrap = proof.Bootstrap;
                    streamEvidence = new GameAdapterFirstRunCatchEquivalenceEvidence(
                        initialiserWorldSafe
                            ? GameAdapterFirstRunCatchProofDescriptor.AuditWorldSafeRootAndWorldStream(
                                WindRoseWorldDocumentCoordinator.GetCurrentProviderIndependentWorldStreamFingerprint(
                                    proof.PostCloseWorldBeginPosition, nativeWorld,
                                    bootstrap.RootPath, bootstrap.WalStabilityBeginPosition, bootstrap.WalStabilityReadLength,
                                    bootstrap.DatabasePath, bootstrap.WorldViewPath,
                                    bootstrap.WorldChangesPath, bootstrap.ChangeWorldStatePath,
                                    bootstrap.DecisionSidecarPath, bootstrap.ClassificationSourcePath,
                                    bootstrap.PromotedBigWorldChangesPath,
                                    bootstrap.WorldFingerprintExcludedPaths,
                                    GameAdapterV2ActivityStreamProof.RequireWorldSafeInitialiserBeginProforma(
                                        proof.PostCloseBeginProforma),
                                    bootstrap.ObservedAt, firstRun.PreLaunchStateAt(resolved, null),
                                    native && firstRun.SuccessSemantics
                                        is GameAdapterFirstRunSuccessSemantics.EmptyWorldProvisioned
                                        or GameAdapterFirstRunSuccessSemantics.EmptyWorldAlreadyRegistered
                                        && bootstrap.ActiveWorldSelectorIsPresentAndEmpty,
                                    WindRoseWorldDocumentCoordinator.RequiresLegacyDecisionNoPromotionProof(
                                        nativeWorld,
                                        native && firstRun.SuccessSemantics
                                            is GameAdapterFirstRunSuccessSemantics.EmptyWorldProvisioned
                                            or GameAdapterFirstRunSuccessSemantics.EmptyWorldAlreadyRegistered),
                                    proof.MayUsePromotedCandidateConfirmation,
                                    nativeRequiredFullActivityStreamBeginBytes:
                                        proof.RequiredFullActivityStreamBeginBytes,
                                    nativeMaximumFullActivityStreamBeginBytes:
                                        proof.MaximumFullActivityStreamBeginBytes,
                                    stableNativeActivityFences:
                                        GameAdapterV2NativeFirstRunCoordinator.CreateProbeStableActivityFences(proof),
                                    requiredNativeWalStabilityRegionProof:
                                        proof.RequiredNativeWalStabilityRegionProof,
                                    nativeWalTruncationEligible:
                                        proof.NativeWalTruncationEligible,
                                    mayUseUnboundedNativePageConfirmation:
                                        proof.MayUseUnboundedNativePageConfirmation,
                                    nativeUnprovenBigChangeLedgerEvidence:
                                        proof.UnprovenBigChangeLedgerEvidence,
                                    nativeBigChangeLedgerAppendFloor:
                                        proof.BigChangeLedgerAppendFloor,
                                    mayUseReplacementAsFundamentalChange:
                                        proof.MayUseReplacementAsFundamentalChange,
                                    mayUseUppercaseDatabasePathSuffix:
                                        proof.MayUseCoalescableNativeFencesAsBigChange,
                                    allowBigChangeWalCheckpointTruncation:
                                        proof.AllowWalCheckpointTruncationProofExcludedBigChange)
                                .RootHandleTargetIdentity)
                            : GameAdapterFirstRunCatchProofDescriptor.AuditProcessRootStream(
                                nativeResult.PostCloseCatchProofRootPath)
                    );
                }
                else
                {
                    // Passes only when catch equivalence is declared and does not need
                    // provider-specific freshness. The provider must be WriteDocuments or
                    // PickedInitialSettingProbe. The resolved targets must equal those from
                    // `ResolveTargets` in the same order, compared without case.
                    if (initialiser.CatchEquivalence is null
                        || !initialiser.CatchEquivalence.DoesNotRequireProviderSpecificFreshness
                        || firstRun.Provider is not GameAdapterFirstRunProviderKind.WriteDocuments
                            and not GameAdapterFirstRunProviderKind.PickedInitialSettingProbe
                        || !targets.SequenceEqual(
                            GameAdapterV2NativeFirstRunCoordinator.ResolveTargets(ciu, resolved, firstRun),
                            StringComparer.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException(
                            "Only one exact provider-independent process-root handle identity can prove a non-native initialiser's correlation authority.");
                    }
                    // The evidence names the plan's process root path, so the audit is bound to
                    // that root.
                    streamEvidence = new GameAdapterFirstRunCatchEquivalenceEvidence(
                        GameAdapterFirstRunCatchProofDescriptor.AuditProcessRootStream(plan.ProcessRootPath));
                }
                // The engine is handed the boundary captured before the run together with the
                // evidence built above.
                completionEngine.AssertCatchBoundCorrelationAuthority(
                    resolved, completionBoundary, streamEvidence);
            }
            // The expected state marker is built only after the first-run work and any audit
            // finish. If any earlier step throws, `PublishAsync` is never reached and no marker is
            // written.
            var marker = await GameAdapterV2NativeStateWriter.BuildExpectedStateAsync(
                resolved, completionBoundary, ciu, cancellationToken).ConfigureAwait(false);
            LogCompletedDocumentsBeforePublication(profile);
            await GameAdapterV2NativeStateWriter.PublishAsync(ciu, plan, marker, cancellationToken).ConfigureAwait(false);
            return native;
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// Copies the volume serial number, file index and creation time halves field by field into the
    /// probe's identity type.
    /// </summary>
    private static NativeProbeFileIdentity ConvertNativeFileIdentity(NativeFileOutputIdentity identity)
        => new(identity.VolumeSerialNumber, identity.FileIndexHigh, identity.FileIndexLow,
            identity.CreationTimeHigh, identity.CreationTimeLow);

    /// <summary>
    /// Rotates a plan's native output and error files before launch and returns their paths, or
    /// null when the plan has none. With `RetainedFileCount` 3: files .9 down to .3 are deleted, .1
    /// moves to .2, and the live file moves to .1. With a count of 1, .9 to .1 and the live file
    /// are all deleted. Each file touched must be absent or not a directory.
    /// </summary>
    private (string OutputPath, string ErrorPath)? PrepareNativeFileOutput(
        ServerProfile profile, GameAdapterV2ProcessLaunchPlan plan)
    {
        // The placeholder is replaced with the profile GUID in "D" form (hyphenated, no braces)
        // before resolving the path against `ciu`.
        string Resolve(string template) => ciu.ResolveRootRelative(
            template.Replace("{profile-id}", profile.Id.ToString("D"), StringComparison.Ordinal));
        void RequireRegularOrAbsent(string path)
        {
            FirewallCommand.EnsureNoReparsePointTraversal(ciu.RootDirectory, path);
            if (Directory.Exists(path)) { throw new InvalidDataException("A native output filename is a directory."); }
        }
        var native = plan.NativeFileOutput;
        if (native is null) { return null; }
        var outputPath = Resolve(native.OutputRelativePath);
        var errorPath = Resolve(native.ErrorRelativePath);
        foreach (var path in new[] { outputPath, errorPath })
        {
            // The parent directory is checked both before and after `CreateDirectory`, so the
            // checked path is the one that now exists.
            var directory = Path.GetDirectoryName(path)!;
            FirewallCommand.EnsureNoReparsePointTraversal(ciu.RootDirectory, directory);
            Directory.CreateDirectory(directory);
            FirewallCommand.EnsureNoReparsePointTraversal(ciu.RootDirectory, directory);
            for (var index = 9; index >= native.RetainedFileCount; index--)
            {
                var stale = path + "." + index.ToString(CultureInfo.InvariantCulture);
                RequireRegularOrAbsent(stale);
                if (File.Exists(stale)) { File.Delete(stale); }
            }
            // Files shift from the highest index to the lowest, so each destination has already
            // moved on before anything overwrites it.
            for (var index = native.RetainedFileCount - 1; index >= 1; index--)
            {
                var source = index == 1 ? path : path + "." + (index - 1).ToString(CultureInfo.InvariantCulture);
                var destination = path + "." + index.ToString(CultureInfo.InvariantCulture);
                RequireRegularOrAbsent(source);
                RequireRegularOrAbsent(destination);
                if (File.Exists(source)) { File.Move(source, destination, overwrite: true); }
            }
            RequireRegularOrAbsent(path);
            if (native.RetainedFileCount == 1 && File.Exists(path)) { File.Delete(path); }
        }
        return (outputPath, errorPath);
    }

    /// <summary>
    /// Creates the directories a schema-v2 launch writes into: the per-profile log folder, each
    /// manifest save root with its profile placeholder filled in, and the parent of any fully
    /// qualified `-logfile` argument. `CreateDirectory` does nothing for a directory that already
    /// exists. A relative `-logfile` value is ignored.
    /// </summary>
    private void EnsureSchemaV2RuntimeDirectories(
        ServerProfile profile, ResolvedGameAdapterRuntimeProfile resolved, GameAdapterV2ProcessLaunchPlan plan)
    {
        Directory.CreateDirectory(ciu.ResolveRootRelative(
            $"Logs/Servers/{profile.Id:D}"));
        foreach (var root in resolved.CompiledPackageV2.Manifest.SaveData.Roots)
        {
            var relative = root.RelativePath.Replace(
                "{profile-id}", profile.Id.ToString("D"), StringComparison.Ordinal);
            Directory.CreateDirectory(ciu.ResolveRootRelative(relative));
        }

        // A signed launch may name its vendor log path. Create only that parent.
        for (var i = 0; i < plan.ArgumentList.Count - 1; i++)
        {
            if (string.Equals(plan.ArgumentList[i], "-logfile", StringComparison.OrdinalIgnoreCase)
                || string.Equals(plan.ArgumentList[i], "-logFile", StringComparison.OrdinalIgnoreCase))
            {
                var path = plan.ArgumentList[i + 1];
                if (Path.IsPathFullyQualified(path))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                }
            }
        }
    }

    /// <summary>
    /// Archives the previous run's primary log, if there is one. The source file is deleted only
    /// when archiving reports success and the file is an unconditional FileOutput launch argument.
    /// A failed delete is logged as a warning and the start goes on.
    /// </summary>
    private async Task ArchiveSchemaV2PreviousGameLogAsync(
        ServerProfile profile, ResolvedGameAdapterRuntimeProfile resolved, CancellationToken cancellationToken)
    {
        var log = ResolveSchemaV2PrimaryLogPath(profile, resolved);
        if (log is null || !File.Exists(log))
        {
            return;
        }

        if (await ArchivePreviousGameLogAsync(profile, cancellationToken, log).ConfigureAwait(false) &&
            IsLaunchArgumentLogTarget(resolved, log))
        {
            try
            {
                // The file is already archived.
                File.Delete(log);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Only IOException and UnauthorizedAccessException are caught here; the warning is
                // logged with the package and profile IDs.
                Microsoft.Extensions.Logging.LoggerExtensions.LogWarning((Microsoft.Extensions.Logging.ILogger)cix,(Exception)ex, "Could not clear the previous game log for package {PackageId}, profile {ProfileId}; current-run log evidence may be unavailable", new object[2] { profile.Package.PackageId, profile.Id });
            }
        }
    }

    /// <summary>
    /// Returns true when `logPath` is the target of any manifest launch argument of kind FileOutput
    /// with no `When` condition. Full paths are compared without case. For example, an argument
    /// value "Logs/{profile-id}/game.log" is filled with the profile GUID, resolved against `ciu`
    /// and compared with the full form of `logPath`.
    /// </summary>
    internal bool IsLaunchArgumentLogTarget(ResolvedGameAdapterRuntimeProfile resolved, string logPath)
    {
        // Deleting the log is safe only when that file is the exact file
        // owned by a signed argv instruction.
        var full = Path.GetFullPath(logPath);
        return resolved.CompiledPackageV2.Manifest.Launch.Arguments.Any(argument =>
            argument.Kind == GameAdapterValueKind.FileOutput && argument.When is null &&
            string.Equals(
                Path.GetFullPath(ciu.ResolveRootRelative(
                    argument.Value.Replace("{profile-id}", resolved.Profile.Id.ToString("D"),
                        StringComparison.Ordinal))),
                full,
                StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Prefers the manifest's `PrimaryLogRelativePath` and falls back to the first File-kind
    /// probe's source path. Blank or missing values give null, so the caller archives nothing.
    /// </summary>
    private string? ResolveSchemaV2PrimaryLogPath(ServerProfile profile, ResolvedGameAdapterRuntimeProfile resolved)
    {
        var presentation = resolved.CompiledPackageV2.Manifest.Presentation;
        var logProbe = resolved.CompiledPackageV2.Manifest.Probes.FirstOrDefault(probe =>
            probe.SourceKind == GameAdapterProbeSourceKind.File);
        var relative = presentation.PrimaryLogRelativePath ?? logProbe?.SourceRelativePath;
        if (string.IsNullOrWhiteSpace(relative))
        {
            return null;
        }

        return ciu.ResolveRootRelative(
            relative.Replace("{profile-id}", profile.Id.ToString("D"), StringComparison.Ordinal));
    }
}
