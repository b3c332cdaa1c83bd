/*
 * Watches a supervised server process until it exits, then updates the stored status, the
 * ownership maps and crash recovery. ObserveExitAsync waits for the exit, which _observerShutdown
 * can cancel. For a cleanup provisioning run it confirms the first-run processes stopped. For a
 * launcher-handoff package it searches for a successor process. Under the _lifecycle semaphore it
 * checks that the stored status still describes the process it was given: it either hands
 * ownership to the successor or writes a Faulted or Stopped record. Recovery runs after the lock
 * is released, and the finally block clears the pending-handoff entry and disposes what was not
 * handed on.
 */
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Text.Encodings.Web;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Installation;
using Peldedex.Core.Manifests;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;
using Peldedex.Core.Diagnostics;

namespace Peldedex.Service;

internal sealed partial class CoreKeeperSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Called once per launched process. identity is the status snapshot of that launch and
    /// outputPump the task reading its output. Failures other than shutdown cancellation are logged
    /// and not rethrown.
    /// </summary>
    private async Task ObserveExitAsync(
        ServerProfile profile,
        System.Diagnostics.Process process,
        ServerStatus identity,
        Task outputPump)
    {
        // Successor found after a launcher handoff. It is set back to null once adopted so the
        // finally block does not dispose it.
        System.Diagnostics.Process? handoffProcess = null;
        // When true, the finally block neither removes nor disposes process, because it was passed
        // to DisposeProcessAfterOutputCompletesAsync.
        var updateHandoffRecordCommitted = false;
        // Set only when recovery should run. It is read after _lifecycle is released.
        int? unexpectedExitCode = null;

        var cleanupProvisioningRequired =
            identity.ProvisioningKind == ServerProvisioningKind.Cleanup;
        var isHandoffExit =
            IsLauncherHandoffPackage(profile) &&
            IsWindRoseLauncherIdentity(profile, identity);
        // A handoff is awaited only while the stored launch wants Running and is not a cleanup
        // run. The profile stays in _pendingWindRoseHandoffs until the finally block removes it
        // under _lifecycle.
        var observesPendingHandoff =
            isHandoffExit &&
            identity.DesiredState == DesiredServerState.Running &&
            !cleanupProvisioningRequired;
        if (observesPendingHandoff)
            _pendingWindRoseHandoffs.Add(profile.Id);

        try
        {
            try
            {
                await process.WaitForExitAsync(_observerShutdown.Token);

                if (cleanupProvisioningRequired)
                {
                    // A cleanup kind is expected to carry ProvisioningStartedAtUtc. If the stop
                    // cannot be confirmed, the throw skips every status write below, so the stored
                    // record is left as it was.
                    if (!await TryStopAndConfirmWindRoseProvisioningAsync(
                            profile,
                            process,
                            identity.ProvisioningStartedAtUtc!.Value,
                            CancellationToken.None).ConfigureAwait(false))
                        throw new InvalidOperationException(
                            $"Peldedex could not prove every {profile.Package.DisplayName} " +
                            "first-run process stopped; its durable provisioning marker remains authoritative.");
                }

                // The exited process is not the launcher here. Leftover processes are stopped only
                // while the stored desired state is still Running.
                if (IsLauncherHandoffPackage(profile) && !isHandoffExit)
                {
                    var currentStatus = await _statusStore.GetAsync(profile.Id);
                    if (currentStatus?.DesiredState == DesiredServerState.Running)
                    {
                        await StopWindRoseRemaindersAsync(
                            profile, CancellationToken.None,
                            cancellationProvisioningStartedAtUtc: null,
                            preCallerCancellationProvisioningStartedAtUtc: null);
                    }
                }

                if (observesPendingHandoff)
                {
                    // The search window opens at the provisioning or process start. With a start T
                    // and a 30-second timeout, only processes started from T to before T+30s
                    // qualify. If both start times are null, no window is set.
                    var handoffStartedAt =
                        identity.ProvisioningStartedAtUtc ?? identity.ProcessStartedAtUtc;
                    handoffProcess = await FindWindRoseProcessAsync(
                        profile,
                        processId: 0,
                        cancellationToken: _observerShutdown.Token,
                        minimumStartedAtUtc: handoffStartedAt,
                        startedBeforeUtc: handoffStartedAt is { } confirmed
                            ? confirmed + WindRoseHandoffTimeout
                            : null);
                }

                // All status writes and map changes below happen under _lifecycle. Cancellation
                // while waiting ends quietly like the exit wait.
                await _lifecycle.WaitAsync(_observerShutdown.Token);
                try
                {
                    // Once an update handoff is committed, this observer returns without touching
                    // status or maps. The finally block still runs.
                    if (!_updateHandoffCommitted)
                    {
                        var currentStatus = await _statusStore.GetAsync(profile.Id);
                        // Matching PID, start time and case-insensitive path shows the stored
                        // record still belongs to this process. A newer record written by a
                        // restart is left alone.
                        if (currentStatus is not null &&
                            currentStatus.ProcessId == identity.ProcessId &&
                            currentStatus.ProcessStartedAtUtc == identity.ProcessStartedAtUtc &&
                            string.Equals(
                                currentStatus.ExecutablePath,
                                identity.ExecutablePath,
                                StringComparison.OrdinalIgnoreCase))
                        {
                            if (handoffProcess is not null &&
                                currentStatus.DesiredState == DesiredServerState.Running)
                            {
                                // An unreadable module path throws into the general handler, and
                                // the record stays unchanged.
                                var handoffExecutable = Path.GetFullPath(
                                    handoffProcess.MainModule?.FileName
                                    ?? throw new InvalidOperationException(
                                        $"The {profile.Package.DisplayName} handoff executable is unavailable."));
                                // Rebinds the record to the successor in Starting state and clears
                                // provisioning fields and the last error.
                                var continued = currentStatus with
                                {
                                    State = ServerState.Starting,
                                    UpdatedAtUtc = DateTimeOffset.UtcNow,
                                    ProcessId = handoffProcess.Id,
                                    ProcessStartedAtUtc = handoffProcess.StartTime.ToUniversalTime(),
                                    ExecutablePath = handoffExecutable,
                                    PortableRootPath = _installation.RootDirectory,
                                    ProvisioningKind = ServerProvisioningKind.None,
                                    ProvisioningStartedAtUtc = null,
                                    LastError = null
                                };
                                await _statusStore.SaveAsync(continued);
                                // The status is saved first, then the successor is owned and its
                                // observer is tracked, so the new observer starts from the saved
                                // record.
                                _ownedProcesses[profile.Id] =
                                    handoffProcess;
                                // The old output pump is chained to disposal of the exited
                                // process. The chained task is stored as the profile's pump and
                                // passed as the successor's outputPump.
                                var continuation =
                                    DisposeProcessAfterOutputCompletesAsync(
                                        outputPump,
                                        process);
                                _outputPumps[profile.Id] = continuation;
                                TrackExitObserver(
                                    profile,
                                    handoffProcess,
                                    continued,
                                    continuation);
                                updateHandoffRecordCommitted = true;
                                handoffProcess = null;
                            }
                            else
                            {
                                // Output is drained before the final status is written.
                                await AwaitOutputPumpAsync(
                                    outputPump,
                                    profile.Id);

                                // Any desired state except Stopped yields a Faulted record with
                                // DesiredState Running and no process fields. For example, exit
                                // code 1 gives the message "… exited unexpectedly with code 1."
                                var status = currentStatus.DesiredState !=
                                    DesiredServerState.Stopped
                                        ? new ServerStatus
                                        {
                                            ProfileId = profile.Id,
                                            State = ServerState.Faulted,
                                            DesiredState = DesiredServerState.Running,
                                            UpdatedAtUtc = DateTimeOffset.UtcNow,
                                            LastError =
                                                $"{profile.Package.DisplayName} exited unexpectedly with code " +
                                                $"{process.ExitCode}."
                                        }
                                        : ServerStatus.Stopped(
                                            profile.Id,
                                            null);
                                await _statusStore.SaveAsync(status);

                                // Only a Running desired state triggers recovery. Other
                                // non-Stopped states are recorded as Faulted without recovery.
                                if (currentStatus.DesiredState == DesiredServerState.Running)
                                    unexpectedExitCode = process.ExitCode;
                            }
                        }
                        else if (currentStatus is not null &&
                                 IsStatusPollReconciledUnexpectedExit(
                                     identity,
                                     currentStatus))
                        {
                            unexpectedExitCode = process.ExitCode;
                            _logger.LogWarning(
                                "Recovering {PackageId} profile {ProfileId} after a status poll reconciled its unexpected process exit before the exit observer",
                                profile.Package.PackageId,
                                profile.Id);
                        }
                    }
                    else
                    {
                        return;
                    }

                    // Entries are removed only if they still point at this process and pump. After
                    // a handoff they hold the successor and the continuation, so nothing is
                    // removed.
                    if (_ownedProcesses.TryGetValue(profile.Id, out var current) &&
                        ReferenceEquals(current, process))
                        _ownedProcesses.Remove(profile.Id);
                    if (_outputPumps.TryGetValue(profile.Id, out var currentPump) &&
                        ReferenceEquals(currentPump, outputPump))
                        _outputPumps.Remove(profile.Id);
                }
                finally
                {
                    _lifecycle.Release();
                }

                // Recovery runs after _lifecycle is released.
                if (unexpectedExitCode is { } unexpectedExit)
                {
                    EndCrashRecoveryPresentation(profile.Id);
                    _logger.LogWarning(
                        "{PackageId} profile {ProfileId} exited unexpectedly with code {ExitCode} (PID {ProcessId})",
                        profile.Package.PackageId,
                        profile.Id,
                        unexpectedExit,
                        identity.ProcessId);
                    await TryRecoverUnexpectedExitAsync(profile, unexpectedExit).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
                when (_observerShutdown.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // Preserve installer/runtime failures as well as lifecycle-store
                // failures; a discarded unobserved observer must not erase them.
                _logger.LogError(
                    exception,
                    "Failed while observing {PackageId} profile {ProfileId}",
                    profile.Package.PackageId,
                    profile.Id);
            }
        }
        finally
        {
            // The waits in this block take no token, so cleanup still happens during shutdown.
            if (observesPendingHandoff)
            {
                await _lifecycle.WaitAsync();
                try
                {
                    _pendingWindRoseHandoffs.Remove(profile.Id);
                }
                finally
                {
                    _lifecycle.Release();
                }
            }

            // Disposes a successor that was found but not adopted, for example after a record
            // mismatch or a changed desired state.
            handoffProcess?.Dispose();

            // This second removal covers paths where the early return or an exception skipped the
            // locked removal above.
            if (!updateHandoffRecordCommitted)
            {
                await _lifecycle.WaitAsync();
                try
                {
                    if (_ownedProcesses.TryGetValue(
                            profile.Id,
                            out var current) &&
                        ReferenceEquals(current, process))
                    {
                        _ownedProcesses.Remove(profile.Id);
                    }
                }
                finally
                {
                    _lifecycle.Release();
                }

                process.Dispose();
            }
        }
    }
}
