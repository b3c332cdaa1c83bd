/*
 * Waits for a launched game process to exit, then, under the shared lifecycle gate, checks that
 * the stored runtime status still describes that same process before recording a Crashed or
 * Stopped outcome. Entries in the owned-process and output-pump maps are removed only when they
 * hold this exact process or pump. Exits from a server meant to be running trigger crash recovery
 * after the gate is released. The other two helpers give a retired profile a crashed status with
 * an explanation, and replay pending WindRose settings or world-rename transactions before the
 * runtime profile is resolved again.
 */
using System.Diagnostics;
using System.IO;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Service.Backups;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Games;
using Microsoft.Extensions.Logging;

#pragma warning disable CA1506
namespace Peldedex.Service.Supervisor;

internal sealed partial class GameServerSupervisor : IAsyncDisposable
{
    private async Task ObserveExitAsync(
        ServerProfile profile,
        ServerStatus identity,
        Process process,
        Task outputPump)
    {
        // Stays null unless the exit should trigger crash recovery; only a non-null value reaches
        // the recovery step after the gate is released.
        int? unexpectedExitCode = null;
        try
        {
            try
            {
                // Cancelling the observer token surfaces here as OperationCanceledException, which
                // the shutdown filter below absorbs.
                await process.WaitForExitAsync(_observerShutdown.Token);
                // For launcher handoff packages whose desired state is still Running, leftover
                // processes are stopped with CancellationToken.None, so observer shutdown cannot
                // interrupt this cleanup.
                if (IsLauncherHandoffPackage(profile)
                    && await _runtimeStates.GetAsync(profile.Id) is { DesiredState: DesiredServerState.Running })
                    await StopWindRoseRemaindersAsync(profile, CancellationToken.None);
                await _lifecycle.WaitAsync(_observerShutdown.Token);
                try
                {
                    // A package update can exit the process normally or be killed after deadline expiry.
                    // The update itself still owns every disposition below; otherwise a stop that raced through
                    // the live update baseline replacement would be mistaken for an ordinary game clean stop.
                    if (!_updateHandoffCommitted)
                    {
                        var current = await _runtimeStates.GetAsync(profile.Id);
                        // Process ID, start time and executable path must all match, so a reused
                        // process ID or a newer launch's status is never overwritten by this older
                        // observer.
                        if (current is not null
                            && current.ProcessId == identity.ProcessId
                            && current.ProcessStartedAtUtc == identity.ProcessStartedAtUtc
                            && string.Equals(current.ExecutablePath, identity.ExecutablePath, StringComparison.OrdinalIgnoreCase))
                        {
                            // The output pump is awaited before the final status is saved.
                            await AwaitOutputPumpAsync(outputPump, profile.Id);
                            // Example: desired Running and exit code 3 gives Crashed with "…exited
                            // unexpectedly with code 3." and desired state kept Running; desired
                            // Stopped gives a plain Stopped status.
                            var stopped = current.DesiredState != DesiredServerState.Stopped
                                ? new ServerStatus
                                {
                                    ProfileId = profile.Id,
                                    State = ServerState.Crashed,
                                    DesiredState = DesiredServerState.Running,
                                    UpdatedAtUtc = _time.GetUtcNow(),
                                    LastError = $"{profile.Package.DisplayName} exited unexpectedly with code {process.ExitCode}."
                                }
                                : ServerStatus.Stopped(profile.Id);
                            await _runtimeStates.SaveAsync(stopped);
                            // Only a desired state of Running schedules recovery; any other
                            // non-Stopped value is saved as Crashed without a restart.
                            if (current.DesiredState == DesiredServerState.Running)
                            {
                                unexpectedExitCode = process.ExitCode;
                            }
                        }
                        else if (current is not null && IsStatusPollReconciledUnexpectedExit(identity, current))
                        {
                            unexpectedExitCode = process.ExitCode;
                            _logger.LogWarning(
                                "Recovering {PackageId} profile {ProfileId} after a status poll reconciled its unexpected process exit before the exit observer",
                                profile.Package.PackageId,
                                profile.Id);
                        }

                        // ReferenceEquals keeps a process started by a later launch from being
                        // removed by this observer.
                        if (_ownedProcesses.TryGetValue(profile.Id, out var exitingProcess)
                            && ReferenceEquals(exitingProcess, process))
                        {
                            _ownedProcesses.Remove(profile.Id);
                        }
                        if (_outputPumps.TryGetValue(profile.Id, out var exitingPump)
                            && ReferenceEquals(exitingPump, outputPump))
                        {
                            _outputPumps.Remove(profile.Id);
                        }
                    }
                }
                finally
                {
                    _lifecycle.Release();
                }

                // Recovery runs after the gate has been released, so it does not execute while
                // holding the lifecycle lock.
                if (unexpectedExitCode is { } exitCode)
                {
                    EndCrashRecoveryPresentation(profile.Id);
                    _logger.LogWarning(
                        "{PackageId} profile {ProfileId} exited unexpectedly with code {ExitCode} (PID {ProcessId})",
                        profile.Package.PackageId,
                        profile.Id,
                        exitCode,
                        identity.ProcessId);
                    await TryRecoverUnexpectedExitAsync(profile, exitCode).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (_observerShutdown.IsCancellationRequested)
            {
                // Service shutdown owns the final status; do not turn cancellation into a crash.
            }
            catch (Exception failure)
            {
                _logger.LogError(
                    failure,
                    "Failed while observing {PackageId} profile {ProfileId}",
                    profile.Package.PackageId,
                    profile.Id);
            }
        }
        finally
        {
            // Pair every WaitAsync with an unconditional Release on all paths; abandoning the wait would
            // permanently occupy this per-supervisor lifecycle gate and wedge ordinary stop, launch, and update work.
            await _lifecycle.WaitAsync();
            try
            {
                // Repeats the removal for paths that skipped the earlier block, such as a
                // committed update handoff or an exception.
                if (_ownedProcesses.TryGetValue(profile.Id, out var disposing)
                    && ReferenceEquals(disposing, process))
                {
                    _ownedProcesses.Remove(profile.Id);
                }
            }
            finally
            {
                _lifecycle.Release();
            }
            // The process is disposed only after its map entry has been removed under the gate.
            process.Dispose();
        }
    }

    private async Task<ServerStatus?> TryFinalizeRetiredProfileWithoutPackageAsync(
        Guid profileId,
        CancellationToken cancellationToken)
    {
        // A null return tells the caller that the profile is not retired and needs no special
        // status.
        if (!await _profiles.IsRetiredAsync(profileId, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        // A set-aside profile means its package is missing locally; otherwise the profile's setup
        // is no longer supported.
        var detail = SetAsideServerProfiles.Contains(_paths, profileId)
            ? "This server's game package is not on this PC. Peldedex downloads it again from packages.example when it can; until then the server cannot run here. Back up saves still works."
            : "Peldedex can no longer run this server's older setup. Back up its saves, then add the game again from the gallery and copy the saves into the new server.";
        // Starts from the Stopped template but reports Crashed, so the explanation shows as an
        // error state.
        return ServerStatus.Stopped(profileId) with
        {
            State = ServerState.Crashed,
            LastError = detail
        };
    }

    private async Task<ResolvedGameAdapterRuntimeProfile> RecoverSignedWindRoseStateAsync(
        ResolvedGameAdapterRuntimeProfile selected,
        CancellationToken cancellationToken)
    {
        var compiled = selected.CompiledPackageV2;
        // Only schema v2 packages with at least one named save-provider root need signed recovery;
        // all others pass through unchanged.
        if (compiled is null
            || !compiled.Manifest.SaveData.Roots.Any(root => NamedSaveProviderBinding.IsNamed(root.Provider)))
        {
            return selected;
        }

        var settings = GetWindRoseSettingsTransactionCoordinator().BindToSignedProfile(selected);
        var worlds = GetWindRoseWorldCoordinator().BindToSignedProfile(selected);
        // Recovery is pending if either a settings transaction or a world rename is recorded for
        // this profile.
        var pending = settings.DiscoverPendingProfileIds().Contains(selected.Profile.Id)
                      || await worlds.ReadPendingRenameProfileIdAsync(cancellationToken).ConfigureAwait(false) == selected.Profile.Id;
        if (pending)
        {
            // Before pending work is replayed, the game must not be running and the save writer
            // binding must resolve and be stopped; failures throw.
            settings.EnsureNoWindRoseProcessRunning();
            var binding = await NamedSaveProviderBinding.ResolveAsync(
                                  _paths,
                                  _runtimeProfileResolver,
                                  selected.Profile,
                                  _untrackedGameProcessQuery,
                                  cancellationToken).ConfigureAwait(false)
                          ?? throw new InvalidDataException("The signed recovery writer binding is unavailable.");
            binding.EnsureStopped();
        }

        // Both recovery calls run even when nothing was detected as pending, after the stop checks
        // above have run for pending work.
        await settings.RecoverOrThrowAsync(selected.Profile.Id, cancellationToken).ConfigureAwait(false);
        await worlds.RecoverPendingRenameAsync(selected.Profile.Id, cancellationToken).ConfigureAwait(false);
        // The profile is reloaded and resolved again because recovery may have rewritten it, so
        // the `selected` snapshot could be stale.
        var profile = await _profiles.GetAsync(selected.Profile.Id, cancellationToken).ConfigureAwait(false)
                      ?? throw new InvalidDataException("The signed profile disappeared during settings recovery.");
        return await ResolveSchemaV2RuntimeAsync(profile, cancellationToken).ConfigureAwait(false);
    }
}
#pragma warning restore CA1506
