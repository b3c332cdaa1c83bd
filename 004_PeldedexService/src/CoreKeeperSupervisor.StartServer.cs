/*
 * Starts one managed game-server profile under a per-profile mutation lock and the supervisor-wide
 * lifecycle semaphore, and records each stage of the start in the runtime state store. Before
 * launching anything it checks that the profile is valid, installed, free of port conflicts and
 * confirmed stopped, then prepares credentials and log cursors. Schema-2 profiles are handed off
 * to a separate operation. WindRose may first run a bootstrap process, and launcher-handoff
 * packages may have their real server process adopted after the launcher exits. On failure, the
 * catch block either confirms the partial process is gone and records a Failed status, or
 * preserves the surviving process identity instead.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;
using Peldedex.Core.Processes;
using Peldedex.Core.Runtime;
using Peldedex.Core.Trading;
using Peldedex.Service.Discord;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Peldedex.Service;

internal sealed partial class CoreKeeperSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Returns the status that was last persisted for the start. This is Running when the process
    /// survives its first 750 ms, Failed when it exits early and is not adopted, or the adopted
    /// status. Any other failure is rethrown after cleanup.
    /// </summary>
    public async Task<ServerStatus> StartServerAsync(
        Guid profileId,
        CancellationToken cancellationToken,
        bool allowDesktopFirewallMutation = true)
    {
        // Runs before initialization and before any lock is taken, so an unavailable profile is
        // rejected without waiting on the lifecycle semaphore.
        _gameWriteResourceAuthorizer?.EnsureAvailable(profileId);
        await EnsureInitializedAsync(cancellationToken);
        // The profile mutation lock is taken before the lifecycle semaphore. It is released last,
        // by the await using below, after the finally block has already released the semaphore.
        IAsyncDisposable? profileMutation = _credentialProjectionCoordinator is null
            ? null
            : await _credentialProjectionCoordinator
                .AcquireForProfileMutationAsync(profileId, cancellationToken)
                .ConfigureAwait(false);
        await using IAsyncDisposable? ownedProfileMutation = profileMutation;

        // Awaited outside the try block. A cancelled wait therefore never reaches the finally
        // block, which would otherwise release a semaphore that was never acquired.
        await _lifecycle.WaitAsync(cancellationToken);
        // These locals describe how far the start got. The catch block relies on them to decide
        // what it must stop, adopt, preserve or record.
        Process? process = null;
        Task? outputPump = null;
        ServerProfile? persistedProfile = null;
        string? transientStartSecret = null;
        ServerStatus? starting = null;
        DateTimeOffset? provisioningStartedAtUtc = null;
        string? executablePath = null;
        string? workingDirectory = null;
        // Set only after the profile is confirmed stopped. Without it, an early failure could
        // overwrite some other live status with Failed.
        bool lifecycleConfirmed = false;
        // True while a launched process, or a pending launch, may need stopping. A throw from the
        // launcher while this is true and a provisioning status exists leaves that provisioning
        // status in place.
        bool cleanupRequired = false;
        try
        {
            ServerProfile profile = await _profileCatalog.GetAsync(profileId, cancellationToken)
                                   ?? throw new KeyNotFoundException("The requested server profile was not found.");
            profile = await ResolveRuntimeProfileAsync(profile, cancellationToken).ConfigureAwait(false);
            // A schema-2 failure reaches the catch block with no process and lifecycleConfirmed
            // still false, so it is only logged and rethrown.
            if (profile.SchemaVersion == 2)
            {
                return await StartSchemaV2OperationAsync(
                        profile,
                        allowDesktopFirewallMutation,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            TrustedServerProfile.Validate(profile);
            await EnsureNoManagedPortConflictAsync(profile, cancellationToken).ConfigureAwait(false);
            _firewallMutationGate.ThrowIfPoisoned();
            GamePackageInstallationStatus installationStatus =
                await _installationStore.GetAsync(profile.Id, cancellationToken);
            EnsureInstallationReadyForStart(installationStatus);
            ServerStatus current = await GetStatusCoreAsync(profile, cancellationToken);
            // Starting is refused unless the current status proves the server is stopped and no
            // process identity is recorded.
            if (!IsAuthoritativelyStopped(current))
            {
                throw new InvalidOperationException(
                    "Stop the managed game server and clear its recorded process identity before starting it again.");
            }
            lifecycleConfirmed = true;

            if (TrustedServerProfile.IsWindRose(profile))
            {
                // WindRose settings and world-rename recovery may rewrite the stored profile. The
                // profile is therefore reloaded and validated again before it is used.
                await GetWindRoseSettingsTransactionCoordinator()
                    .RecoverOrThrowAsync(profile.Id, cancellationToken)
                    .ConfigureAwait(false);
                await GetWindRoseWorldCoordinator()
                    .RecoverPendingRenameAsync(profile.Id, cancellationToken)
                    .ConfigureAwait(false);
                ServerProfile? recoveredProfile = await _profileCatalog
                    .GetAsync(profile.Id, cancellationToken)
                    .ConfigureAwait(false);
                profile = recoveredProfile ??
                          throw new InvalidDataException("WindRose's profile disappeared during start recovery.");
                TrustedServerProfile.Validate(profile);
            }

            // From here the catch block can reason about package-specific handoff and bootstrap
            // cleanup for this profile.
            persistedProfile = profile;
            transientStartSecret = ResolveStartPassword(profile);
            ValidateTransientStartSecret(profile, transientStartSecret);

            EnsureIcarusRuntimePrerequisite(profile);
            if (_icarusRuntime is not null)
            {
                await _icarusRuntime.EnsureReadyAsync(
                        profile,
                        allowDesktopFirewallMutation,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            // Both paths are made absolute before the existence checks. The same executable path
            // is later used for duplicate detection and is stored in the status record.
            executablePath = Path.GetFullPath(
                ProfileResolution.ResolveExecutable(profile, _portableRuntime));
            workingDirectory = Path.GetFullPath(
                ProfileResolution.ResolveWorkingDirectory(profile, _portableRuntime));
            if (!File.Exists(executablePath))
            {
                throw new FileNotFoundException(
                    $"{profile.Package.DisplayName} is not installed at Peldedex's portable runtime path.",
                    executablePath);
            }
            if (!Directory.Exists(workingDirectory))
            {
                throw new DirectoryNotFoundException(
                    "The managed game-server working directory does not exist.");
            }

            RefuseUntrackedDuplicate(profile, executablePath);
            EnsureProfileRuntimeDirectories(profile);
            // The first-run bootstrap runs only when a credentials materializer is configured and
            // the WindRose server has not yet produced its ServerDescription.json.
            if (TrustedServerProfile.IsWindRose(profile)
                && _credentialsMaterializer is not null
                && !File.Exists(_portableRuntime.ResolveRootRelative(
                    "Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/ServerDescription.json")))
            {
                DateTimeOffset bootstrapTimestamp = DateTimeOffset.UtcNow;
                var bootstrapProvisioning = new ServerStatus
                {
                    ProfileId = profile.Id,
                    State = ServerState.Starting,
                    DesiredState = DesiredServerState.Running,
                    UpdatedAtUtc = bootstrapTimestamp,
                    ProvisioningKind = ServerProvisioningKind.WindRoseFirstRunBootstrap,
                    ProvisioningStartedAtUtc = bootstrapTimestamp,
                    PortableRootPath = _portableRuntime.RootDirectory
                };
                // The provisioning status is saved before launch, and cancellation is checked only
                // after it is saved. A cancelled start therefore never leaves a launched process
                // without a record.
                starting = bootstrapProvisioning;
                await _runtimeState.SaveAsync(bootstrapProvisioning, cancellationToken).ConfigureAwait(false);
                cancellationToken.ThrowIfCancellationRequested();
                var bootstrapStartInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    WorkingDirectory = workingDirectory,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = false,
                    RedirectStandardError = false
                };
                // Set before Start. If the launcher throws, the catch block sees an interrupted
                // provisioning state (no process, non-None provisioning kind), so it neither
                // confirms cleanup nor writes Failed.
                cleanupRequired = true;
                var bootstrapProcess = _gameProcessLauncher.Start(bootstrapStartInfo);
                process = bootstrapProcess;
                // Output is not redirected, so the bootstrap process has no real pump and a
                // completed task fills the slot.
                Task bootstrapOutputPump = Task.CompletedTask;
                outputPump = bootstrapOutputPump;
                var bootstrapStarting = new ServerStatus
                {
                    ProfileId = profile.Id,
                    State = ServerState.Starting,
                    DesiredState = DesiredServerState.Running,
                    UpdatedAtUtc = bootstrapTimestamp,
                    ProcessId = bootstrapProcess.Id,
                    ProcessStartedAtUtc = bootstrapProcess.StartTime.ToUniversalTime(),
                    ProvisioningKind = ServerProvisioningKind.WindRoseFirstRunBootstrap,
                    ProvisioningStartedAtUtc = bootstrapTimestamp,
                    ExecutablePath = executablePath,
                    PortableRootPath = _portableRuntime.RootDirectory
                };
                starting = bootstrapStarting;
                // Saved with CancellationToken.None so that the process identity is persisted even
                // if the caller has already cancelled.
                await _runtimeState.SaveAsync(bootstrapStarting, CancellationToken.None).ConfigureAwait(false);
                // Registering in the owned maps lets other supervisor code see this bootstrap
                // process while the bootstrap completes.
                _ownedProcesses[profile.Id] = bootstrapProcess;
                _outputPumps[profile.Id] = bootstrapOutputPump;
                await CompleteWindRoseFirstRunBootstrapAsync(
                        profile,
                        bootstrapProcess,
                        bootstrapTimestamp,
                        cancellationToken)
                    .ConfigureAwait(false);
                // After the bootstrap completes, its tracking is torn down and the locals are
                // cleared. Because the locals are cleared, the catch block no longer treats the
                // bootstrap process as live.
                RemoveExactOwnedProcess(profile.Id, bootstrapProcess);
                _outputPumps.Remove(profile.Id);
                bootstrapProcess.Dispose();
                process = null;
                outputPump = null;
                starting = null;
                // Saving Stopped marks the end of the bootstrap before the ordinary launch begins.
                // cleanupRequired stays true until the next assignment, but with no process and no
                // starting status that leaves cleanup confirmed.
                await _runtimeState.SaveAsync(
                        ServerStatus.Stopped(profile.Id),
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            if (_credentialsMaterializer is not null)
            {
                await _credentialsMaterializer
                    .MaterializeAsync(profile, cancellationToken)
                    .ConfigureAwait(false);
            }
            // The previous log is archived and a fresh read cursor is captured per game. Packages
            // other than these four get no cursor here.
            await ArchivePreviousGameLogAsync(profile, cancellationToken).ConfigureAwait(false);
            if (TrustedServerProfile.IsCoreKeeper(profile))
            {
                CaptureCoreKeeperLogCursor(profile.Id, initializeActiveOffset: true, allowBootTruncation: false);
            }
            else if (TrustedServerProfile.IsWindRose(profile))
            {
                CaptureWindRoseLogCursor(profile.Id, initializeActiveOffset: true, allowBootTruncation: false);
            }
            else if (TrustedServerProfile.IsValheim(profile))
            {
                CaptureValheimLogCursor(profile.Id, initializeActiveOffset: true, allowBootTruncation: false);
            }
            else if (TrustedServerProfile.IsIcarus(profile))
            {
                CaptureIcarusLogCursor(profile.Id, initializeActiveOffset: true);
            }

            // Cleared before the ordinary provisioning save. A failure from here up to the launch
            // is treated as fully cleaned up, so the catch block writes Failed.
            cleanupRequired = false;
            DateTimeOffset provisioningTimestamp = DateTimeOffset.UtcNow;
            // Kept outside the status record so the catch block can rebuild a handoff status with
            // the original provisioning start time.
            provisioningStartedAtUtc = provisioningTimestamp;
            var provisioning = new ServerStatus
            {
                ProfileId = profile.Id,
                State = ServerState.Starting,
                DesiredState = DesiredServerState.Running,
                UpdatedAtUtc = provisioningTimestamp,
                ProvisioningKind = ServerProvisioningKind.Ordinary,
                ProvisioningStartedAtUtc = provisioningTimestamp,
                PortableRootPath = _portableRuntime.RootDirectory
            };
            starting = provisioning;
            await _runtimeState.SaveAsync(provisioning, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();

            var startInfo = new ProcessStartInfo
            {
                FileName = executablePath,
                WorkingDirectory = workingDirectory,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = false,
                RedirectStandardError = false
            };
            // ArgumentList passes each element as a separate argument without shell parsing. The
            // game arguments may be rewritten to point native logging at the capture log path.
            IEnumerable<string> nativeArguments = ResolveNativeLogArguments(
                profile,
                ProfileResolution.ResolveArguments(profile, _portableRuntime),
                GetCaptureLogPath(profile));
            foreach (string argument in nativeArguments)
            {
                startInfo.ArgumentList.Add(argument);
            }
            if (TrustedServerProfile.IsCoreKeeper(profile))
            {
                // For Core Keeper, the start password is added after all other arguments and
                // exists only in the process arguments.
                startInfo.ArgumentList.Add("-password");
                startInfo.ArgumentList.Add(transientStartSecret!);
            }
            // The launch is the point where a partially started process may need stopping.
            cleanupRequired = true;
            process = _gameProcessLauncher.Start(startInfo);
            outputPump = Task.CompletedTask;
            // Process raises its Exited event only when this is set, so exit can be observed
            // later.
            process.EnableRaisingEvents = true;
            DateTime startTimeUtc = process.StartTime.ToUniversalTime();

            // Two saves follow. The first records the PID, start time and path while provisioning
            // is still Ordinary. The second flips the status to Running and clears provisioning.
            // Both ignore cancellation so the identity is never lost.
            var waitingForPida = provisioning with
            {
                UpdatedAtUtc = DateTimeOffset.UtcNow,
                ProcessId = process.Id,
                ProcessStartedAtUtc = startTimeUtc,
                ExecutablePath = executablePath
            };
            starting = waitingForPida;
            await _runtimeState.SaveAsync(waitingForPida, CancellationToken.None);
            var ordinaryStarting = waitingForPida with
            {
                State = ServerState.Running,
                UpdatedAtUtc = DateTimeOffset.UtcNow,
                ProvisioningKind = ServerProvisioningKind.None,
                ProvisioningStartedAtUtc = null
            };
            starting = ordinaryStarting;
            await _runtimeState.SaveAsync(ordinaryStarting, CancellationToken.None);
            // The process and its placeholder pump become owned by the supervisor only after the
            // Running status is stored.
            _ownedProcesses[profile.Id] = process;
            _outputPumps[profile.Id] = outputPump;

            // A cancellable grace period before checking for early exit. Cancellation here reaches
            // the catch block with a live process.
            await Task.Delay(TimeSpan.FromMilliseconds(750), cancellationToken);
            bool hasWindRoseAdoptionContract = IsLauncherHandoffPackage(profile);
            if (hasWindRoseAdoptionContract)
            {
                // A launcher-handoff package may already have spawned the real server. A non-null
                // result means the adopted process now represents the profile, so the launcher
                // handle is dropped.
                ServerStatus? adopted = await TryAdoptWindRoseProcessCoreAsync(
                        profile,
                        ordinaryStarting,
                        process.Id,
                        cancellationToken,
                        externalExitForegroundObserved: false,
                        outputPumpTask: outputPump,
                        exitedLauncherHandle: process);
                if (adopted is not null)
                {
                    process = null;
                    return adopted;
                }
            }

            // An exit within the grace period is either a launcher exiting after handing off, or a
            // genuine startup failure.
            if (process.HasExited)
            {
                int exitCode = process.ExitCode;
                if (hasWindRoseAdoptionContract)
                {
                    // On the second adoption attempt no PID is passed (0) and the launcher exit is
                    // reported as observed, so adoption must find the server without the
                    // launcher's PID.
                    ServerStatus? adopted = await TryAdoptWindRoseProcessCoreAsync(
                            profile,
                            ordinaryStarting,
                            processId: 0,
                            cancellationToken,
                            externalExitForegroundObserved: true,
                            outputPumpTask: outputPump,
                            exitedLauncherHandle: process);
                    if (adopted is not null)
                    {
                        process = null;
                        return adopted;
                    }
                }

                // The pump is awaited and both maps are cleared before the Failed status is
                // written, so no stale ownership survives the failure.
                await AwaitOutputPumpAsync(outputPump, profile.Id);
                _outputPumps.Remove(profile.Id);
                _ownedProcesses.Remove(profile.Id);
                process.Dispose();
                process = null;
                // Process identity and paths are cleared so the profile is not recorded as owning
                // a process. For example, exit code 1 yields "<DisplayName> exited during startup
                // with code 1."
                var failed = ordinaryStarting with
                {
                    State = ServerState.Failed,
                    UpdatedAtUtc = DateTimeOffset.UtcNow,
                    ProcessId = null,
                    ProcessStartedAtUtc = null,
                    ExecutablePath = null,
                    PortableRootPath = null,
                    LastError =
                        $"{profile.Package.DisplayName} exited during startup with code {exitCode}."
                };
                await _runtimeState.SaveAsync(failed, cancellationToken);
                return failed;
            }

            // Exit tracking is attached only after the early-exit check, so later exits are
            // handled by the observer rather than here.
            TrackExitObserver(profile, process, ordinaryStarting, outputPump);
            _logger.LogInformation(
                "Started {PackageId} profile {ProfileId} as PID {ProcessId}",
                profile.Package.PackageId,
                profile.Id,
                process.Id);
            return ordinaryStarting;
        }
        catch (Exception exception)
        {
            // This applies to a launcher-handoff failure after ordinary provisioning began while a
            // process still exists. The status is rewritten back to Starting/Ordinary so that the
            // adoption and cleanup below work from a provisioning record.
            if (process is not null && persistedProfile is not null
                && IsLauncherHandoffPackage(persistedProfile)
                && starting is not { ProvisioningKind: ServerProvisioningKind.WindRoseFirstRunBootstrap }
                && provisioningStartedAtUtc.HasValue)
            {
                DateTimeOffset failureTimestamp = DateTimeOffset.UtcNow;
                // Clamps the timestamp so it never precedes the provisioning start. For example,
                // if the clock reads 10:00:01 while provisioning began at 10:00:03, 10:00:03 is
                // stored.
                if (failureTimestamp < provisioningStartedAtUtc.GetValueOrDefault())
                {
                    failureTimestamp = provisioningStartedAtUtc.GetValueOrDefault();
                }

                ServerStatus failedHandoff = (starting ?? new ServerStatus { ProfileId = profileId }) with
                {
                    State = ServerState.Starting,
                    DesiredState = DesiredServerState.Running,
                    UpdatedAtUtc = failureTimestamp,
                    PortableRootPath = _portableRuntime.RootDirectory,
                    ProvisioningKind = ServerProvisioningKind.Ordinary,
                    ProvisioningStartedAtUtc =
                        provisioningStartedAtUtc.GetValueOrDefault(),
                    LastError = null
                };
                await _runtimeState.SaveAsync(failedHandoff, CancellationToken.None)
                    .ConfigureAwait(false);
                starting = failedHandoff;
            }

            // An interrupted provisioning means a launch was pending but no process handle exists.
            // In that case cleanup cannot be confirmed and the provisioning record is left in
            // place.
            bool provisioningInterrupted = cleanupRequired && process is null &&
                                           starting is not null &&
                                           starting.ProvisioningKind != ServerProvisioningKind.None;
            bool cleanupConfirmed = process is null && !provisioningInterrupted;
            if (process is not null)
            {
                try
                {
                    // An already-exited process needs no stop. Otherwise the stop result counts
                    // only if the process is also seen to have exited afterwards.
                    if (HasProcessDefinitelyExited(process))
                    {
                        cleanupConfirmed = true;
                    }
                    else
                    {
                        cleanupConfirmed = await _partialStartProcessCleanup
                            .TryStopAndConfirmExitedAsync(
                                process,
                                PartialStartCleanupTimeout,
                                CancellationToken.None)
                            .ConfigureAwait(false);
                        cleanupConfirmed = cleanupConfirmed && HasProcessDefinitelyExited(process);
                    }

                    // During the WindRose bootstrap, the generic result is replaced by a
                    // provisioning-specific stop that uses the bootstrap start time.
                    if (persistedProfile is not null &&
                        starting is { ProvisioningKind: ServerProvisioningKind.WindRoseFirstRunBootstrap })
                    {
                        cleanupConfirmed = await TryStopAndConfirmWindRoseProvisioningAsync(
                                persistedProfile,
                                process,
                                starting.ProvisioningStartedAtUtc!.Value,
                                CancellationToken.None)
                            .ConfigureAwait(false);
                    }

                    // For a handoff package whose launcher is confirmed gone, the real server may
                    // still be running. Adoption is tried once more, bounded by the cleanup
                    // timeout, and falls back from the in-memory status to the stored one, then to
                    // a synthesized Running status.
                    if (cleanupConfirmed && persistedProfile is not null
                        && IsLauncherHandoffPackage(persistedProfile)
                        && starting is not { ProvisioningKind: ServerProvisioningKind.WindRoseFirstRunBootstrap })
                    {
                        ServerStatus failed = starting ?? await _runtimeState.GetAsync(profileId, CancellationToken.None).ConfigureAwait(false) ?? new ServerStatus { ProfileId = profileId, State = ServerState.Running, DesiredState = DesiredServerState.Running, UpdatedAtUtc = DateTimeOffset.UtcNow };
                        using var adoptionCleanupCancellation = new CancellationTokenSource(
                            PartialStartCleanupTimeout);
                        try
                        {
                            if (await TryAdoptWindRoseProcessCoreAsync(
                                        persistedProfile,
                                        failed,
                                        0,
                                        adoptionCleanupCancellation.Token,
                                        externalExitForegroundObserved: true,
                                        outputPumpTask: outputPump,
                                        exitedLauncherHandle: process) is not null)
                            {
                                // Adoption succeeded, so the adopted process now owns the profile.
                                // Clearing these prevents disposal and prevents a Failed record
                                // from overwriting the adopted status.
                                cleanupConfirmed = false;
                                process = null;
                                outputPump = null;
                            }
                            else
                            {
                                cleanupConfirmed = true;
                            }
                        }
                        catch (OperationCanceledException)
                            when (adoptionCleanupCancellation.IsCancellationRequested)
                        {
                            cleanupConfirmed = false;
                        }
                        catch (Exception adoptionException)
                        {
                            cleanupConfirmed = false;
                            _logger.LogError(
                                adoptionException,
                                "Could not safely resolve the failed {PackageId} launcher handoff for profile {ProfileId}; preserving its durable identity",
                                persistedProfile.Package.PackageId,
                                profileId);
                        }
                    }
                }
                catch (Exception cleanupException)
                {
                    // Any failure while stopping leaves cleanup unconfirmed, so the process
                    // identity is preserved rather than forgotten.
                    cleanupConfirmed = false;
                    _logger.LogError(
                        cleanupException,
                        "Failed to clean up a partially started game process for profile {ProfileId}",
                        profileId);
                }

                if (process is not null)
                {
                    // A confirmed-exited process is removed from ownership only if it is the exact
                    // tracked instance, and is then disposed. An unconfirmed process is handed to
                    // PreserveFailedStartProcessAsync together with its pump, which returns the
                    // status to keep.
                    if (cleanupConfirmed)
                    {
                        RemoveExactOwnedProcess(profileId, process);
                        process.Dispose();
                        process = null;
                    }
                    else if (persistedProfile is not null)
                    {
                        starting = await PreserveFailedStartProcessAsync(
                                persistedProfile,
                                process,
                                starting,
                                outputPump,
                                exception)
                            .ConfigureAwait(false);
                        process = null;
                        outputPump = null;
                    }
                }
            }

            // The pump is awaited only when the process is known to be gone, so a surviving
            // process's pump is left running.
            if (cleanupConfirmed && outputPump is not null)
            {
                await AwaitOutputPumpAsync(outputPump, profileId);
                _outputPumps.Remove(profileId);
            }
            // Failed is recorded only when the server was confirmed stopped before the start and
            // everything launched is confirmed gone. DesiredState Stopped means nothing restarts
            // it automatically.
            if (lifecycleConfirmed && cleanupConfirmed)
            {
                try
                {
                    var failed = new ServerStatus
                    {
                        ProfileId = profileId,
                        State = ServerState.Failed,
                        DesiredState = DesiredServerState.Stopped,
                        UpdatedAtUtc = DateTimeOffset.UtcNow,
                        LastError = exception is IcarusRuntimePrerequisiteException
                            ? exception.Message
                            : "The managed game server failed to start. See the local Peldedex service log."
                    };
                    await _runtimeState.SaveAsync(failed, CancellationToken.None);
                }
                catch (Exception persistenceException)
                {
                    _logger.LogError(
                        persistenceException,
                        "Failed to persist Core Keeper startup failure for profile {ProfileId}",
                        profileId);
                }
            }
            _logger.LogError(exception, "Game-server start failed for profile {ProfileId}", profileId);
            // Rethrows with the original stack trace after cleanup and any status update.
            throw;
        }
        finally
        {
            // Released on every path that acquired the semaphore, including the early schema-2 and
            // adoption returns.
            _lifecycle.Release();
        }
    }


}
