/*
 * Recovers a managed server start that was interrupted after its durable start intent was saved,
 * and finishes pending WindRose settings and world-rename transactions before a runtime profile is
 * used. The first method checks the saved intent and tries to re-authenticate the recorded
 * process. Failing that, it searches for a candidate started inside the intent's time window. It
 * then either records a Faulted status when no process remains, or binds the process into the
 * shared `_ownedProcesses`, `_outputPumps` and `_exitObservers` maps and marks it Running. Every
 * status save in this file passes `CancellationToken.None`, so a cancelled caller cannot interrupt
 * a durable write partway. The second method runs settings recovery before rename recovery, then
 * re-reads the profile and resolves its runtime again.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.GameAdapters;
using Peldedex.Core.Jobs;
using Peldedex.Core.Packages;
using Peldedex.Core.Rcon;
using Peldedex.Core.Runtime;
using Peldedex.Core.Settings;
using Peldedex.Core.Updates;
using Peldedex.Core.Valheim;
using Peldedex.Core.WindRose;
using Peldedex.Discord;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using ProcessStartInfo = System.Diagnostics.ProcessStartInfo;

namespace Peldedex.Service;

internal sealed partial class CoreKeeperSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Any failure to prove which process owns the intent ends in an InvalidDataException, which
    /// leaves the intent in place and keeps mutating operations blocked. Only the proven-absent
    /// case and the fully verified case return a status.
    /// </summary>
    private async Task<ServerStatus> ReconcileNonReexecutableStartIntentAsync(
        ServerProfile profile,
        ServerStatus status,
        CancellationToken cancellationToken)
    {
        // The intent must be the non-reexecutable kind, carry a start timestamp, and name this
        // installation's root. The path is made full and its trailing separator trimmed before a
        // case-insensitive comparison, so "C:\Root\" and "c:\root" both match a root of "C:\Root".
        if (status.ProvisioningKind != ServerProvisioningKind.NonReexecutableStart
            || status.ProvisioningStartedAtUtc is not { } startedAt
            || String.IsNullOrWhiteSpace(status.PortableRootPath)
            || !String.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(status.PortableRootPath)),
                _installation.RootDirectory,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"Peldedex preserved an unauthenticated managed-start intent for {profile.DisplayName}; mutating operations remain blocked.");
        }

        // The timestamp must have a zero offset and must not lie in the future. A value stored at
        // +02:00 is rejected even when it denotes a valid past instant.
        if (startedAt.Offset != TimeSpan.Zero || startedAt > DateTimeOffset.UtcNow)
        {
            throw new InvalidDataException(
                $"Peldedex preserved an invalid managed-start timestamp for {profile.DisplayName}; mutating operations remain blocked.");
        }

        // The recorded identity counts only when PID, process start time and executable path are
        // all present. The same flag later decides whether the saved identity already matches the
        // recovered process.
        var hasOwnedProcess = status.ProcessId is not null
            && status.ProcessStartedAtUtc is not null
            && !String.IsNullOrWhiteSpace(status.ExecutablePath);
        Process? recoveredProcess = null;
        // Tracks whether this method holds a Process handle it must dispose in the finally block.
        // It is cleared once the handle is handed to `_ownedProcesses`.
        var recoveredProcessWasOpened = false;
        if (hasOwnedProcess)
        {
            // The record copy lets State and DesiredState be changed for the verifier's
            // expectations without altering `status`.
            var expectedStatus = status with { };
            expectedStatus.State = ServerState.Running;
            expectedStatus.DesiredState = DesiredServerState.Running;
            var identity = await _runningProcessVerifier.VerifyAsync(
                    profile,
                    expectedStatus,
                    cancellationToken)
                .ConfigureAwait(false);
            if (identity.IsVerified)
            {
                if (TryOpenOwnedProcess(
                        status,
                        out recoveredProcess,
                        out recoveredProcessWasOpened))
                {
                    // Reattach to the reviewed wrapper before touching durable status.
                    // A cancellation during this metadata flush must not lose ownership of
                    // a live service-owned process and allow a later launch to overlap it.
                }
                else
                {
                    // If the handle cannot be opened, the process is verified again. Recovery
                    // falls through to the search only when the process has since become
                    // unavailable; any other outcome means a live process this method could not
                    // attach to.
                    var observedAfterOpenFailure = await _runningProcessVerifier.VerifyAsync(
                            profile,
                            expectedStatus,
                            cancellationToken)
                        .ConfigureAwait(false);
                    if (observedAfterOpenFailure.Failure != RunningGameProcessIdentityFailure.ProcessUnavailable)
                    {
                        throw new InvalidDataException(
                            $"Peldedex could not attach to {profile.DisplayName}'s authenticated managed-start process ({observedAfterOpenFailure.Failure}).");
                    }
                }
            }
            else if (identity.Failure != RunningGameProcessIdentityFailure.ProcessUnavailable)
            {
                // ProcessUnavailable is the one identity failure allowed to continue, because it
                // means the recorded process is gone and a fresh search is meaningful.
                throw new InvalidDataException(
                    $"Peldedex preserved {profile.DisplayName}'s managed-start identity because it could not be authenticated ({identity.Failure}).");
            }
        }

        if (recoveredProcess is null)
        {
            // A wrapper still held in memory may belong to a start whose durable identity was
            // never written. It blocks recovery until it has definitely exited; only then is it
            // removed and disposed, so the search cannot claim or overlap it.
            if (_ownedProcesses.TryGetValue(profile.Id, out var liveOwnedWrapper))
            {
                if (!HasProcessDefinitelyExited(liveOwnedWrapper))
                {
                    // This first failed identity observation may simply precede the durable
                    // status flush. Keep the reviewed wrapper bound and hidden from untracked
                    // discovery while retaining the uncertainty guard. A later flush failure
                    // can therefore retry the existing wrapper instead of searching again.
                    throw new InvalidDataException(
                        $"Peldedex retained a live managed-start wrapper for {profile.DisplayName} after its durable identity became unavailable; mutating operations remain blocked.");
                }

                RemoveExactOwnedProcess(profile.Id, liveOwnedWrapper);
                liveOwnedWrapper.Dispose();
            }

            // Reached both when no identity was recorded and when the recorded process proved
            // unavailable.
            var recoveredCandidate = await FindManagedStartRecoveryProcessAsync(
                    profile,
                    0,
                    startedAt,
                    cancellationToken)
                .ConfigureAwait(false);
            recoveredProcess = recoveredCandidate;
            // A candidate returned by the search is owned by this method, so the finally block
            // disposes it unless it is claimed.
            recoveredProcessWasOpened = recoveredProcess is not null;
        }

        if (recoveredProcess is null)
        {
            // A new status object carries no process fields and no provisioning intent, so saving
            // it clears the intent. DesiredState stays Running while State shows Faulted.
            ServerStatus confirmed = new()
            {
                ProfileId = profile.Id,
                State = ServerState.Faulted,
                DesiredState = DesiredServerState.Running,
                UpdatedAtUtc = DateTimeOffset.UtcNow,
                LastError = "Peldedex recovered an interrupted managed server start after proving that no reviewed process remains. The server can be started again."
            };
            await _statusStore.SaveAsync(confirmed, CancellationToken.None).ConfigureAwait(false);
            return confirmed;
        }

        try
        {
            // Process.StartTime is local time, so it is converted to UTC before being compared
            // with the UTC intent timestamp.
            var processStartedAt = recoveredProcess.StartTime.ToUniversalTime();
            // The accepted window runs from the intent time minus the tolerance to the intent time
            // plus the profile's start window. For example, with a 2 s tolerance and an intent at
            // 12:00:00, a process started at 11:59:59 passes and one started at 11:59:57 is
            // refused.
            if (processStartedAt < startedAt - WindRoseProvisioningProcessStartTolerance)
            {
                throw new InvalidDataException(
                    $"Peldedex found a reviewed {profile.Package.DisplayName} process that predates its durable managed-start intent and refused to claim it.");
            }

            if (processStartedAt > startedAt + GetManagedServerStartProcessWindow(profile))
            {
                throw new InvalidDataException(
                    $"Peldedex found a reviewed {profile.Package.DisplayName} process that started after its bounded managed-start intent and refused to claim it.");
            }

            // Looks for a second managed-start process other than the recovered PID, so that a
            // duplicate is never silently ignored.
            var existingProcess = await FindExistingManagedStartProcessAsync(
                    profile,
                    recoveredProcess.Id,
                    startedAt,
                    cancellationToken)
                .ConfigureAwait(false);

            try
            {
                if (existingProcess is not null)
                {
                    // Two processes are tolerated only for launcher-handoff packages.
                    if (!CoreKeeperSupervisor.IsLauncherHandoffPackage(profile))
                    {
                        throw new InvalidDataException(
                            $"Peldedex found multiple reviewed {profile.Package.DisplayName} managed-start processes and refused to guess which one belongs to the durable intent.");
                    }

                    // Both executables are classified as WindRose launcher or not. The pair is
                    // accepted only when exactly one of them is the launcher, so the roles are
                    // distinct.
                    var recordedWindRoseLauncher = IsWindRoseLauncherIdentity(
                        profile,
                        new ServerStatus { ExecutablePath = Path.GetFullPath(recoveredProcess.MainModule?.FileName ?? String.Empty) });
                    var candidateWindRoseLauncher = IsWindRoseLauncherIdentity(
                        profile,
                        new ServerStatus { ExecutablePath = Path.GetFullPath(existingProcess.MainModule?.FileName ?? String.Empty) });
                    if (recordedWindRoseLauncher == candidateWindRoseLauncher)
                    {
                        throw new InvalidDataException(
                            $"Peldedex found multiple reviewed {profile.Package.DisplayName} managed-start processes in the same role and refused to guess which one to manage.");
                    }
                }
            }
            finally
            {
                // The other process is only inspected, so its handle is disposed on every path.
                existingProcess?.Dispose();
            }

            // If MainModule is null, this throws; the finally block still disposes an opened
            // handle.
            var executablePath = recoveredProcess.MainModule?.FileName
                ?? throw new InvalidOperationException("The managed-start process executable is unavailable.");

            var confirmedExecutablePath = Path.GetFullPath(executablePath);

            // The metadata is rewritten only when the recorded PID, start time or full executable
            // path differs from the recovered process. An already matching record skips this save.
            if (!hasOwnedProcess
                || recoveredProcess.Id != status.ProcessId!.Value
                || processStartedAt != status.ProcessStartedAtUtc!.Value
                || !String.Equals(
                    confirmedExecutablePath,
                    Path.GetFullPath(status.ExecutablePath!),
                    StringComparison.OrdinalIgnoreCase))
            {
                var processMetadataObservedAt = DateTimeOffset.UtcNow;
                if (processMetadataObservedAt < startedAt)
                {
                    // Local monotonic clock corrections must not invalidate a
                    // durable start transaction or wedge startup.
                    processMetadataObservedAt = startedAt;
                }

                // State becomes Starting while ProvisioningKind and its timestamp stay set. A
                // crash after this save therefore re-enters this recovery with the new identity on
                // record.
                status = status with
                {
                    State = ServerState.Starting,
                    UpdatedAtUtc = processMetadataObservedAt,
                    ProcessId = recoveredProcess.Id,
                    ProcessStartedAtUtc = processStartedAt,
                    ExecutablePath = confirmedExecutablePath,
                    PortableRootPath = _installation.RootDirectory,
                    LastError = null
                };
                await _statusStore.SaveAsync(status, CancellationToken.None).ConfigureAwait(false);
            }

            // Final authentication runs against the updated identity, with Running expectations as
            // in the first check.
            var startupIdentity = await _runningProcessVerifier.VerifyAsync(
                    profile,
                    status with
                    {
                        State = ServerState.Running,
                        DesiredState = DesiredServerState.Running
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            if (!startupIdentity.IsVerified)
            {
                throw new InvalidDataException(
                    $"Peldedex preserved {profile.DisplayName}'s exact managed-start identity because final authentication failed ({startupIdentity.Failure}).");
            }

            // Clearing ProvisioningKind and its timestamp ends the start transaction. This happens
            // only after final verification succeeds.
            ServerStatus runningStatus = status with
            {
                State = ServerState.Running,
                UpdatedAtUtc = DateTimeOffset.UtcNow,
                ProvisioningKind = ServerProvisioningKind.None,
                ProvisioningStartedAtUtc = null,
                LastError = null
            };
            await _statusStore.SaveAsync(runningStatus, CancellationToken.None).ConfigureAwait(false);
            // The maps are updated after the Running save, so the in-memory owner matches durable
            // status.
            _ownedProcesses[profile.Id] = recoveredProcess;
            // An existing output pump is kept. Otherwise a completed task stands in, so every
            // owned process has a pump entry for the exit observer.
            var recoveredOutputPump = _outputPumps.GetValueOrDefault(profile.Id)
                ?? Task.CompletedTask;
            _outputPumps[profile.Id] = recoveredOutputPump;
            // Checking first prevents a second exit observer for the same profile.
            if (!_exitObservers.ContainsKey(profile.Id))
            {
                TrackExitObserver(
                    profile,
                    recoveredProcess,
                    runningStatus,
                    recoveredOutputPump);
            }
            // Each known game gets its own log cursor; any other package gets none.
            if (TrustedServerProfile.IsCoreKeeper(profile))
            {
                EnsureCoreKeeperLogCursor(profile.Id);
            }
            else if (TrustedServerProfile.IsWindRose(profile))
            {
                EnsureWindRoseLogCursor(profile.Id);
            }
            else if (TrustedServerProfile.IsValheim(profile))
            {
                EnsureValheimLogCursor(profile.Id);
            }
            // The handle now belongs to `_ownedProcesses`, so the finally block must not dispose
            // it.
            recoveredProcessWasOpened = false;
            _logger.LogInformation(
                "Recovered interrupted managed start for {PackageId} profile {ProfileId} as PID {ProcessId}",
                profile.Package.PackageId,
                profile.Id,
                runningStatus.ProcessId);
            return runningStatus;
        }
        finally
        {
            if (recoveredProcessWasOpened)
            {
                recoveredProcess.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns the input unchanged for packages without a WindRose named-save root. Otherwise it
    /// recovers, re-reads the profile and returns a freshly resolved runtime.
    /// </summary>
    private async Task<ResolvedGameAdapterRuntimeProfile> RecoverPendingWindRoseSettingsAsync(
        ResolvedGameAdapterRuntimeProfile selected,
        CancellationToken cancellationToken)
    {
        // Only packages that declare a WindRoseNamedSave root can have these transactions, so all
        // others skip recovery.
        if (selected.CompiledPackageV2 is null
            || !selected.CompiledPackageV2.Manifest.SaveData.Roots.Any(static root =>
                root.Provider == GameAdapterSaveProviderKind.WindRoseNamedSave))
        {
            return selected;
        }

        // Both coordinators are bound to the same signed profile before either journal is read.
        WindRoseSettingsTransactionCoordinator transaction = GetWindRoseSettingsTransactionCoordinator()
            .BindToSignedProfile(selected);
        WindRoseWorldDocumentCoordinator worldCoordinator = GetWindRoseWorldCoordinator()
            .BindToSignedProfile(selected);

        // Settings must recover first: its committed-active proof runs a
        // bulletproof occupancy barrier and can also roll forward a prepared
        // document rename. A pending rename is recovered under that same
        // witness afterwards, before this instance reads name.json. Conversely,
        // a committed rename intent must be recovered even when the settings
        // journal has already been removed.
        if (transaction.DiscoverPendingProfileIds().Contains(selected.Profile.Id)
            || await worldCoordinator
                .ReadPendingRenameProfileIdAsync(cancellationToken)
                .ConfigureAwait(false) == selected.Profile.Id)
        {
            // When either journal names this profile, no WindRose process may be running and the
            // named-save writer binding must be stopped. A missing binding is treated as an error,
            // not as proof that the writer is stopped.
            transaction.EnsureNoWindRoseProcessRunning();
            (await NamedSaveProviderBinding.ResolveAsync(
                _installation,
                _gameApplicationInstances,
                selected.Profile,
                _untrackedGameProcessQuery,
                cancellationToken)
                .ConfigureAwait(false)
                ?? throw new InvalidDataException(
                    "The signed recovery writer binding is unavailable."))
                .EnsureStopped();
        }

        // Both recovery calls run whether or not the check above matched. The existing ordering
        // comment depends on settings recovery finishing before the rename recovery.
        await transaction.RecoverOrThrowAsync(selected.Profile.Id, cancellationToken)
            .ConfigureAwait(false);
        await worldCoordinator.RecoverPendingRenameAsync(selected.Profile.Id, cancellationToken)
            .ConfigureAwait(false);
        // The profile is loaded again because recovery may have changed it. A profile that
        // vanished during recovery fails rather than resolving stale data.
        var current = await _profiles.GetAsync(selected.Profile.Id, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The signed profile disappeared during settings recovery.");
        return await ResolveSchemaV2RuntimeAsync(current, cancellationToken).ConfigureAwait(false);
    }
}
