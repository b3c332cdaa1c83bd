/*
 * The schema-v2 start resolves a profile's runtime and sends console-owner games to their own
 * coordinator. For any other game it checks the current state, runs every prerequisite, saves a
 * Starting record, launches the planned process and records its identity before tracking its exit.
 * Stop follows the same split: it saves a Stopping state, asks the stopper to end the owned
 * process, then waits for the exit observer with _lifecycle released. Both paths read the current
 * state through GetSchemaV2SafeInventoryStatusAsync. _ownedProcesses, _exitObservers and
 * _runtimeStates are shared with the exit observer and recovery, and an entry in _ownedProcesses
 * is the only way stop can reach a process. Rearming registration state and reading retired
 * settings are separate helpers.
 */
using System.Diagnostics;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Service.ConsoleOwnerGame;
using Peldedex.Service.GameAdapters;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Supervisor;

/// <summary>
/// The signed (schema-v2) start and stop a lifecycle command runs under _lifecycle, the safe
/// inventory status of a resolved profile, the Icarus registration rearm of an operator action
/// and the retired settings of a server whose package is missing.
/// </summary>
internal sealed partial class GameServerSupervisor
{
    /// <summary>
    /// The live answer comes from RecoverAsync. Only an InvalidDataException falls back to the
    /// stored record, and any other exception reaches the caller. With no stored record, a fresh
    /// Stopped status for the profile is used.
    /// </summary>
    private async Task<ServerStatus> GetSchemaV2SafeInventoryStatusAsync(
        ResolvedGameAdapterRuntimeProfile selected,
        CancellationToken cancellationToken)
    {
        try
        {
            return await RecoverAsync(selected, cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidDataException exception)
        {
            // An identity that cannot be trusted is presented as stored, with the refusal as its
            // error; nothing is cleared.
            ServerStatus stored = await _runtimeStates.GetAsync(selected.Profile.Id, cancellationToken).ConfigureAwait(false)
                ?? ServerStatus.Stopped(selected.Profile.Id);
            // The with expression copies the stored status and replaces only LastError, so state,
            // desired state and process identity stay as saved.
            return stored with { LastError = exception.Message };
        }
    }

    /// <summary>
    /// The order matters. Files, save folders, starter world, save provider and mod admission all
    /// finish before any launch record exists, so a failure among them leaves the stored state
    /// untouched. allowDesktopFirewallMutation only reaches the prerequisite check.
    /// </summary>
    private async Task<ServerStatus> StartSchemaV2OperationAsync(
        ServerProfile profile,
        bool allowDesktopFirewallMutation,
        CancellationToken cancellationToken)
    {
        ResolvedGameAdapterRuntimeProfile selected = await ResolveSchemaV2RuntimeAsync(profile, cancellationToken).ConfigureAwait(false);
        // A console-owner game skips the inventory check and the launch below. Its start is passed
        // to WithoutLifecycleGateAsync, the same wrapper the stop path uses to await the exit
        // observer without _lifecycle.
        if (ConsoleOwnerGameProfileHoldGuard.RequireSelectedDeclaration(selected))
        {
            await EnsureConsoleOwnerStartPrerequisitesAsync(profile, selected, allowDesktopFirewallMutation, cancellationToken).ConfigureAwait(false);
            return await WithoutLifecycleGateAsync(() => RequireConsoleOwnerLifecycle().StartAsync(profile.Id, cancellationToken)).ConfigureAwait(false);
        }

        ServerStatus current = await GetSchemaV2SafeInventoryStatusAsync(selected, cancellationToken).ConfigureAwait(false);
        // A server already starting or running is returned as it is.
        if (!IsAuthoritativelyStopped(current))
        {
            return current;
        }

        // Prerequisites run after the already-running check, so repeating a start on a running
        // server touches neither the firewall nor any files.
        await EnsureConsoleOwnerStartPrerequisitesAsync(profile, selected, allowDesktopFirewallMutation, cancellationToken).ConfigureAwait(false);
        // A profile that is not console-owned must carry the compiled v2 package. Without it the
        // start fails before anything is saved.
        CompiledGameAdapterPackageV2 package = selected.CompiledPackageV2
            ?? throw new InvalidDataException("The signed process declaration is absent.");
        await EnsureSharedGameFilesReadyForStartAsync(profile, package, cancellationToken).ConfigureAwait(false);
        EnsureSaveFoldersLinked(profile, package, cancellationToken);
        await PlaceStarterWorldAsync(profile, package, cancellationToken).ConfigureAwait(false);
        await EnsureReviewedSaveProviderReadyForStartAsync(profile, selected, cancellationToken).ConfigureAwait(false);
        // The hook is read once into a local, so clearing it concurrently cannot null it between
        // the test and the call. With no hook set, admission is skipped. A throwing hook ends the
        // start before the launch record is saved.
        var modAdmission = Volatile.Read(ref _modStartAdmission);
        if (modAdmission is not null)
        {
            await modAdmission(selected, cancellationToken).ConfigureAwait(false);
        }

        GameAdapterV2ProcessLaunchPlan plan = _packageV2ProcessRuntime.PrepareLaunch(selected);
        // The duplicate refusal comes before the provisioning record, so a refused start leaves
        // the stored status as it was.
        RefuseSchemaV2UntrackedDuplicate(plan);

        // The provisioning record is saved before the launch, so an interrupted start is found
        // and recovered by RecoverAsync.
        DateTimeOffset launchIntentAtUtc = _time.GetUtcNow();
        // This record has a start time but no process identity; PID, start time and executable
        // path are added in `started` once they are known.
        var provisioning = new ServerStatus
        {
            ProfileId = profile.Id,
            State = ServerState.Starting,
            DesiredState = DesiredServerState.Running,
            UpdatedAtUtc = launchIntentAtUtc,
            ProvisioningKind = ServerProvisioningKind.SchemaV2Package,
            ProvisioningStartedAtUtc = launchIntentAtUtc,
            PortableRootPath = _paths.RootDirectory
        };
        await _runtimeStates.SaveAsync(provisioning, cancellationToken).ConfigureAwait(false);

        // Null until Launch returns, so the catch block can tell whether there is any process to
        // clean up.
        Process process = null;
        try
        {
            process = Launch(plan);
            // A zero handoff timeout means the launched process is the server itself. Otherwise it
            // is a launcher, and the wait returns the managed server process or null, which fails
            // the start. If the wait fails, `process` still holds the launcher, so the catch block
            // stops it. The launcher is disposed only after a successful handoff.
            if (plan.LauncherHandoffTimeout != TimeSpan.Zero)
            {
                Process launcher = process;
                process = await WaitForSchemaV2LauncherHandoffAsync(launcher, _packageV2ProcessRuntime, plan, launchIntentAtUtc, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidOperationException($"{profile.Package.DisplayName} did not hand off to its managed server process.");
                launcher.Dispose();
            }

            // Both stdin-stopped kinds get their executable path from
            // ReadTerrariaStartedExecutableAsync; every other stop kind uses the signed adapter
            // lookup.
            string executablePath = plan.StopKind is GameAdapterStopKind.TerrariaStdinSaveExit or GameAdapterStopKind.StdinCommandSaveExit
                ? await ReadTerrariaStartedExecutableAsync(process, plan, cancellationToken).ConfigureAwait(false)
                : await GetSignedAdapterProcessExecutablePathAsync(process, plan, cancellationToken).ConfigureAwait(false);
            // StartTime is local time and is converted to UTC. With the PID and executable path it
            // identifies this process instance in the saved record.
            ServerStatus started = provisioning with
            {
                ProcessId = process.Id,
                ProcessStartedAtUtc = new DateTimeOffset(process.StartTime.ToUniversalTime()),
                ExecutablePath = executablePath,
                UpdatedAtUtc = _time.GetUtcNow(),
                LastError = null
            };
            await _runtimeStates.SaveAsync(started, cancellationToken).ConfigureAwait(false);
            // The process is registered as owned only after its identity is saved. The stop path
            // refuses any profile without this entry.
            _ownedProcesses[profile.Id] = process;
            // Output is pumped only when the plan captures it; otherwise the exit observer
            // receives an already completed task.
            Task outputPump = plan.OutputCapture is null
                ? Task.CompletedTask
                : PumpSchemaV2OutputAsync(profile, process);
            TrackExitObserver(profile, process, started, outputPump);
            RememberSaveAccess(selected);
            _logger.LogInformation(
                "Started {PackageId} profile {ProfileId} as PID {ProcessId}",
                profile.Package.PackageId,
                profile.Id,
                process.Id);
            return started;
        }
        catch (Exception exception)
        {
            // Cleanup uses CancellationToken.None, so a cancelled start still tries to stop its
            // half-launched process; a null process counts as exited. The failure record below is
            // saved the same way. The catch also covers failures after registration, which is why
            // the entry is removed. `throw;` rethrows the original exception.
            bool exited = process is null
                || await _partialStartProcessCleanup.TryStopAndConfirmExitedAsync(process, PartialStartCleanupTimeout, CancellationToken.None).ConfigureAwait(false);
            _ownedProcesses.Remove(profile.Id);
            process?.Dispose();
            // Only a confirmed exit clears the launch record; otherwise it stays for RecoverAsync.
            if (exited)
            {
                await _runtimeStates.SaveAsync(
                    ServerStatus.Stopped(profile.Id) with
                    {
                        State = ServerState.Failed,
                        UpdatedAtUtc = _time.GetUtcNow(),
                        LastError = exception.Message
                    },
                    CancellationToken.None).ConfigureAwait(false);
            }
            throw;
        }
    }

    /// <summary>
    /// There are three launch shapes: a plain start, native file output, and native file output
    /// that keeps the input stream for the StdinCommandSaveExit stop kind.
    /// </summary>
    private Process Launch(GameAdapterV2ProcessLaunchPlan plan)
    {
        ProcessStartInfo startInfo = plan.CreateStartInfo();
        if (plan.NativeFileOutput is not { } nativeOutput)
        {
            return _gameProcessLauncher.Start(startInfo);
        }

        // "{profile-id}" is replaced by the profile GUID in "D" form. For example,
        // "Logs/{profile-id}/out.log" becomes "Logs/" followed by the 36-character hyphenated GUID
        // and "/out.log", so profiles never share files. Both parent directories are created
        // before the launcher writes to them.
        string outputPath = _paths.ResolveRootRelative(nativeOutput.OutputRelativePath.Replace("{profile-id}", plan.ProfileId.ToString("D"), StringComparison.Ordinal));
        string errorPath = _paths.ResolveRootRelative(nativeOutput.ErrorRelativePath.Replace("{profile-id}", plan.ProfileId.ToString("D"), StringComparison.Ordinal));
        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        Directory.CreateDirectory(Path.GetDirectoryName(errorPath)!);
        if (plan.StopKind != GameAdapterStopKind.StdinCommandSaveExit)
        {
            return _gameProcessLauncher.StartWithNativeFileOutput(startInfo, outputPath, errorPath, _paths.RootDirectory).Process;
        }

        // The stdin stop channel stays with this Service for the stopper to take.
        NativeFileOutputLaunchResult launched = _gameProcessLauncher.StartWithNativeFileOutputAndInput(startInfo, outputPath, errorPath, _paths.RootDirectory);
        GameStdinStopChannels.Register(launched.Process, launched.Input);
        return launched.Process;
    }

    /// <summary>
    /// Both redirected streams go, line by line and sanitized, to the server's display log.
    /// </summary>
    private async Task PumpSchemaV2OutputAsync(ServerProfile profile, Process process)
    {
        // The log path is resolved with CancellationToken.None because the pump lives as long as
        // the process, not the start request. The file is opened for append with ReadWrite and
        // Delete sharing, so GetLogAsync can read it during writing.
        string logPath = await GetSchemaV2DisplayLogPathAsync(profile, CancellationToken.None).ConfigureAwait(false);
        Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
        await using var writer = new StreamWriter(
            new FileStream(logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete));
        // Both streams share one writer. The semaphore keeps their lines whole and unmixed, and
        // each line is flushed so the log tail sees it straight away.
        var gate = new SemaphoreSlim(1, 1);
        async Task CopyAsync(StreamReader reader)
        {
            while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                // A line for which SanitizeLogLine returns null is dropped rather than written.
                if (SanitizeLogLine(line) is not { } safe) continue;
                await gate.WaitAsync().ConfigureAwait(false);
                try
                {
                    await writer.WriteLineAsync(safe).ConfigureAwait(false);
                    await writer.FlushAsync().ConfigureAwait(false);
                }
                finally
                {
                    gate.Release();
                }
            }
        }

        // The pump ends only when both streams reach end of stream.
        await Task.WhenAll(CopyAsync(process.StandardOutput), CopyAsync(process.StandardError)).ConfigureAwait(false);
    }

    private async Task<ServerStatus> StopSchemaV2OperationAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        // The stop path resolves the runtime the same way as the start path, and console-owner
        // games go to their coordinator outside _lifecycle.
        ResolvedGameAdapterRuntimeProfile selected = await ResolveSchemaV2RuntimeAsync(profile, cancellationToken).ConfigureAwait(false);
        if (ConsoleOwnerGameProfileHoldGuard.RequireSelectedDeclaration(selected))
        {
            return await WithoutLifecycleGateAsync(() => RequireConsoleOwnerLifecycle().StopAsync(profile.Id, cancellationToken)).ConfigureAwait(false);
        }

        ServerStatus current = await GetSchemaV2SafeInventoryStatusAsync(selected, cancellationToken).ConfigureAwait(false);
        // A server that is already stopped is returned as it is, and no stop is attempted.
        if (IsAuthoritativelyStopped(current))
        {
            return current;
        }
        // A status without a PID, or a process this Service did not launch and register, is
        // refused before anything is saved, so the stored identity stays as it is.
        if (current.ProcessId is null || !_ownedProcesses.TryGetValue(profile.Id, out Process process))
        {
            throw new InvalidOperationException(
                $"Peldedex does not hold {profile.DisplayName}'s process, so it cannot stop it safely. Its process identity is preserved.");
        }

        // The desired state is saved first, so the exit observer records a clean stop.
        ServerStatus stopping = current with
        {
            State = ServerState.Stopping,
            DesiredState = DesiredServerState.Stopped,
            UpdatedAtUtc = _time.GetUtcNow()
        };
        await _runtimeStates.SaveAsync(stopping, cancellationToken).ConfigureAwait(false);
        await _gameProcessStopper.StopAsync(profile, process, cancellationToken).ConfigureAwait(false);
        // For a matching launcher identity, leftover processes are stopped as well. The recorded
        // start time is passed so the search can be limited to this run.
        if (IsWindRoseLauncherIdentity(profile, current))
        {
            await StopWindRoseRemaindersAsync(profile, cancellationToken, current.ProcessStartedAtUtc).ConfigureAwait(false);
        }

        // The exit observer takes _lifecycle to record the stop, so it is awaited without it.
        if (_exitObservers.TryGetValue(profile.Id, out Task observer))
        {
            // The wait honours cancellationToken. A cancelled wait throws after the stop was
            // requested, leaving the Stopping record for the observer to finish.
            await WithoutLifecycleGateAsync(async () =>
            {
                await observer.WaitAsync(cancellationToken).ConfigureAwait(false);
                return true;
            }).ConfigureAwait(false);
        }

        // The result is read again from the store, so it reflects what the exit observer recorded.
        // If no record exists, a Stopped status is returned.
        return await _runtimeStates.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false)
            ?? ServerStatus.Stopped(profile.Id);
    }

    /// <summary>
    /// An operator start or restart rearms the Icarus registration watchdog; a stored state that
    /// cannot be read is deleted for the operator action, or the action fails.
    /// </summary>
    private async Task RearmIcarusRegistrationForOperatorActionAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        try
        {
            // A null result means no state remains, so the cache entry is dropped; otherwise the
            // cache takes the rearmed snapshot. Either way the cache matches the store.
            var rearmed = await _icarusRegistrationStateStore
                .RearmForOperatorActionAsync(profile.Id, _time.GetUtcNow(), cancellationToken)
                .ConfigureAwait(false);
            if (rearmed is null)
            {
                _icarusRegistrationSnapshotCache.Remove(profile.Id);
            }
            else
            {
                _icarusRegistrationSnapshotCache.Set(rearmed);
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or System.Text.Json.JsonException)
        {
            // If the unreadable state cannot be deleted, the original parse error propagates and
            // the operator action fails.
            if (!_icarusRegistrationStateStore.TryDeleteInvalidStateForOperatorAction(profile.Id))
            {
                throw;
            }
            _icarusRegistrationSnapshotCache.Remove(profile.Id);
            _logger.LogWarning(exception, "Deleted the unreadable Icarus registration state of profile {ProfileId} for an operator action", profile.Id);
        }
    }

    /// <summary>
    /// The settings of a server whose package is missing, read from its saved profile file, with
    /// secret values left out.
    /// </summary>
    private IReadOnlyList<RetiredServerSetting> RetiredSettingsFor((Guid Id, string DisplayName) server) =>
        RetiredServerProfileRecord.Read(_paths, server.Id, server.DisplayName).ForDisplay();
}
