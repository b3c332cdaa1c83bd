using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Peldedex.Core.Configuration;
using Peldedex.Core.Discord;
using Peldedex.Core.Discord.Metrics;
using Peldedex.Core.Discord.Players;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

internal sealed partial class CoreKeeperSupervisor : IAsyncDisposable
{
    private async Task<ServerStatus> RecoverInterruptedWindRoseProvisioningAsync(
        ServerProfile profile,
        ServerStatus status,
        CancellationToken cancellationToken)
    {
        // Recovery runs only for a WindRose profile whose durable marker records an invariant
        // install, a start time and a portable root equal to this host's root directory, compared
        // case-insensitively after normalising the trailing separator. Any other marker is kept
        // untouched and blocks mutation rather than being trusted or cleared.
        if (!TrustedServerProfile.IsWindRose(profile)
            || status.ProvisioningKind != ServerProvisioningKind.InvariantInstall
            || status.ProvisioningStartedAtUtc is not { } recordedIntentUtc
            || String.IsNullOrWhiteSpace(status.PortableRootPath)
            || !String.Equals(
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(status.PortableRootPath)),
                _paths.RootDirectory,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"Peldedex preserved an unauthenticated first-run provisioning marker for {profile.DisplayName}; mutating operations remain blocked.");
        }

        // The intent time must be stored with a zero offset and must not lie in the future,
        // because it anchors both the start-time window and the bootstrap timeout checks below. A
        // future intent would widen that window past the present.
        if (recordedIntentUtc.Offset != TimeSpan.Zero
            || recordedIntentUtc > DateTimeOffset.UtcNow)
        {
            throw new InvalidDataException(
                $"Peldedex preserved an invalid first-run provisioning timestamp for {profile.DisplayName}; mutating operations remain blocked.");
        }

        // All three recorded fields are needed before the verifier is asked; with any one missing,
        // recovery falls back to discovery within the bounded window instead.
        var canVerifyDefinitiveIdentity = status.ProcessId is not null
            && status.ProcessStartedAtUtc is not null
            && !String.IsNullOrWhiteSpace(status.ExecutablePath);
        Process? process = null;
        var processNeedsDispose = false;
        if (canVerifyDefinitiveIdentity)
        {
            // A PID and start timestamp do not prove the launcher identity:
            // Linux and Windows both recycle PIDs.
            var runningIdentity = status with
            {
                State = ServerState.Running,
                DesiredState = DesiredServerState.Running,
            };
            var verifiedIdentity = await _runningProcessVerifier.VerifyAsync(
                profile,
                runningIdentity,
                cancellationToken).ConfigureAwait(false);
            // Only a process that has gone away lets recovery continue. Every other verification
            // failure keeps the marker and throws, so an unauthenticated process is never claimed
            // or stopped.
            if (!verifiedIdentity.IsVerified)
            {
                if (verifiedIdentity.Failure != RunningGameProcessIdentityFailure.ProcessUnavailable)
                {
                    throw new InvalidDataException(
                        $"Peldedex preserved {profile.DisplayName}'s first-run provisioning identity because it could not be authenticated ({verifiedIdentity.Failure}).");
                }
            }
            else if (!TryOpenOwnedProcess(status, out process, out processNeedsDispose))
            {
                // Verification succeeded but opening the owned handle failed, so the verifier runs
                // again. Only a process that vanished between the two checks is tolerated; a
                // process still present but unopenable blocks recovery.
                var reverifiedIdentity = await _runningProcessVerifier.VerifyAsync(
                    profile,
                    runningIdentity,
                    cancellationToken).ConfigureAwait(false);
                if (reverifiedIdentity.Failure != RunningGameProcessIdentityFailure.ProcessUnavailable)
                {
                    throw new InvalidDataException(
                        $"Peldedex could not safely attach to {profile.DisplayName}'s authenticated first-run provisioning process ({reverifiedIdentity.Failure}).");
                }
            }
        }

        if (process is null)
        {
            // A wrapper left in the owned-process table must have definitely exited before it is
            // dropped. A possibly live wrapper without a durable identity blocks mutation, because
            // a fresh search could otherwise claim a second process for the same profile.
            if (_ownedProcesses.TryGetValue(profile.Id, out var suspectWrapper))
            {
                if (!HasProcessDefinitelyExited(suspectWrapper))
                {
                    throw new InvalidDataException(
                        $"Peldedex retained a live first-run process wrapper for {profile.DisplayName} after its durable identity became unavailable; mutating operations remain blocked.");
                }

                RemoveExactOwnedProcess(profile.Id, suspectWrapper);
                suspectWrapper.Dispose();
            }

            // Process id 0 asks for discovery by the recorded intent time rather than by a
            // specific PID, limited to the bootstrap timeout after that intent. Whatever is found
            // here is owned by this method and must be disposed unless ownership is handed over
            // below.
            process = await FindWindRoseProvisioningRecoveryProcessAsync(
                profile,
                processId: 0,
                startedAtUtc: recordedIntentUtc,
                WindRoseFirstRunBootstrapTimeout,
                cancellationToken).ConfigureAwait(false);
            processNeedsDispose = process is not null;
        }

        if (process is null)
        {
            // No process remains; only a complete first-run bootstrap may be adopted.
            var bootstrapCandidate = profile;
            // With no process left, adoption depends only on whether the first-run bootstrap on
            // disk is complete; the finalize step receives that readiness flag.
            var cleanExitReady = await IsWindRoseFirstRunBootstrapReadyAsync(cancellationToken)
                .ConfigureAwait(false);
            var recovered = await FinalizeRecoveredWindRoseProvisioningAsync(
                bootstrapCandidate,
                cleanExitReady,
                cancellationToken).ConfigureAwait(false);
            return recovered;
        }

        var observedStatus = status;
        try
        {
            var processStartedAtUtc = process.StartTime.ToUniversalTime();
            var processStart = new DateTimeOffset(processStartedAtUtc);
            // The tolerance allows a small clock skew. For example, with a 5-second tolerance and
            // an intent at 12:00:00, a process started at 11:59:57 is accepted and one started at
            // 11:59:50 is refused.
            if (processStart < recordedIntentUtc - WindRoseProvisioningProcessStartTolerance)
            {
                // Refuse to claim a process that predates the intent to avoid
                // taking ownership of an already-running server.
                throw new InvalidDataException(
                    $"Peldedex found a reviewed {profile.Package.DisplayName} process that predates its durable first-run intent and refused to claim or stop it.");
            }

            // The upper bound matches the discovery window passed to the searches. A process
            // started after intent plus the bootstrap timeout cannot belong to this first run.
            if (processStart > recordedIntentUtc + WindRoseFirstRunBootstrapTimeout)
            {
                throw new InvalidDataException(
                    $"Peldedex found a reviewed {profile.Package.DisplayName} process that started after its bounded first-run intent and refused to claim or stop it.");
            }

            // This looks for a second WindRose process of the same role inside the same window,
            // excluding the one already found. It allows one launcher plus one non-launcher, but
            // two processes of the same kind make ownership ambiguous.
            var sameApplicationProcess = await FindExistingWindRoseProcessAsync(
                profile,
                process.Id,
                discoverByRole: true,
                cancellationToken,
                startedAtUtc: recordedIntentUtc,
                startedBeforeUtc: recordedIntentUtc.Add(WindRoseFirstRunBootstrapTimeout)).ConfigureAwait(false);
            try
            {
                if (sameApplicationProcess is not null)
                {
                    var recordedLauncher = IsWindRoseLauncherIdentity(
                        profile,
                        new ServerStatus
                        {
                            ExecutablePath = Path.GetFullPath(process.MainModule?.FileName ?? String.Empty),
                        });
                    var siblingLauncher = IsWindRoseLauncherIdentity(
                        profile,
                        new ServerStatus
                        {
                            ExecutablePath = Path.GetFullPath(
                                sameApplicationProcess.MainModule?.FileName ?? String.Empty),
                        });
                    // Both processes are launchers, or neither is, so there is no way to tell
                    // which one the durable intent started; the method refuses to guess.
                    if (recordedLauncher == siblingLauncher)
                    {
                        throw new InvalidDataException(
                            $"Peldedex found multiple reviewed {profile.Package.DisplayName} first-run processes in the same role and refused to guess which one belongs to the durable intent.");
                    }
                }
            }
            finally
            {
                sameApplicationProcess?.Dispose();
            }

            // When the found process is exactly the verified recorded process (same PID, the same
            // start time and the same executable path), the marker already names it and no new
            // save is needed. Any mismatch, including discovery by time, is recorded first.
            var exactlyMatchesVerifiedIdentity = canVerifyDefinitiveIdentity
                && process.Id == status.ProcessId!.Value
                && processStart == status.ProcessStartedAtUtc!.Value
                && String.Equals(
                    Path.GetFullPath(process.MainModule?.FileName ?? String.Empty),
                    Path.GetFullPath(status.ExecutablePath!),
                    StringComparison.OrdinalIgnoreCase);
            if (!exactlyMatchesVerifiedIdentity)
            {
                // Record the newly discovered process identity before claiming it.
                var now = DateTimeOffset.UtcNow;
                // Clamping keeps UpdatedAtUtc from falling before the recorded intent if the wall
                // clock has stepped backwards.
                if (now < recordedIntentUtc)
                {
                    now = recordedIntentUtc;
                }

                // The executable path is required here. A process whose main module cannot be read
                // cannot be persisted as an identity and is not claimed.
                var runningStatus = status with
                {
                    State = ServerState.Starting,
                    UpdatedAtUtc = now,
                    ProcessId = process.Id,
                    ProcessStartedAtUtc = processStart,
                    ExecutablePath = Path.GetFullPath(
                        process.MainModule?.FileName ?? throw new InvalidOperationException(
                            "The WindRose provisioning process executable is unavailable.")),
                    PortableRootPath = _paths.RootDirectory,
                    LastError = null,
                };
                observedStatus = runningStatus;
                // This save ignores cancellation so the marker never lags behind the process that
                // is about to be claimed. A cancelled save would leave an owned process with no
                // durable identity.
                await _store.SaveAsync(
                    runningStatus,
                    CancellationToken.None).ConfigureAwait(false);
            }

            // From here the owned-process table holds the handle, so the finally block must not
            // dispose it. The completed output pump only fills the table slot; no output is read
            // from a recovered process.
            _ownedProcesses[profile.Id] = process;
            _outputPumps[profile.Id] = Task.CompletedTask;
            processNeedsDispose = false;

            try
            {
                await CompleteWindRoseFirstRunBootstrapAsync(
                    profile,
                    process,
                    recordedIntentUtc,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                // Never persist a terminal state while the first-run process may
                // still be running.
                var exactProcessStopped = await TryStopAndConfirmWindRoseProvisioningAsync(
                    profile,
                    process,
                    recordedIntentUtc,
                    CancellationToken.None).ConfigureAwait(false);
                if (!exactProcessStopped)
                {
                    // If the process could not be proven stopped, an exit observer is attached
                    // unless one already exists, so a later exit is still noticed. The marker is
                    // left as it is.
                    if (!_exitObservers.ContainsKey(profile.Id))
                    {
                        TrackExitObserver(profile, process, observedStatus, Task.CompletedTask);
                    }

                    throw new InvalidDataException(
                        $"Peldedex could not prove every {profile.Package.DisplayName} first-run process stopped; its durable provisioning identity was preserved.",
                        exception);
                }

                // The anchor is released only after the stop is confirmed. Readiness and finalize
                // then run without cancellation, so the recovered state is persisted even during
                // shutdown.
                ReleaseRecoveredWindRoseProvisioningAnchor(profile.Id, process);
                var bootstrapCandidate = profile;
                var bootstrapReady = await IsWindRoseFirstRunBootstrapReadyAsync(
                    CancellationToken.None).ConfigureAwait(false);
                var recovered = await FinalizeRecoveredWindRoseProvisioningAsync(
                    bootstrapCandidate,
                    bootstrapReady,
                    CancellationToken.None).ConfigureAwait(false);
                _logger.LogWarning(
                    exception,
                    "Recovered interrupted first-run provisioning for {PackageId} profile {ProfileId} after stopping every exact process",
                    profile.Package.PackageId,
                    profile.Id);

                // Caller cancellation is rethrown only after recovery has been persisted. Other
                // failures are logged and reported through the recovered status.
                if (exception is OperationCanceledException && cancellationToken.IsCancellationRequested)
                {
                    throw;
                }

                return recovered;
            }

            ReleaseRecoveredWindRoseProvisioningAnchor(profile.Id, process);
            var completedCandidate = profile;
            // A normal bootstrap completion is treated as ready without checking the disk again.
            return await FinalizeRecoveredWindRoseProvisioningAsync(
                completedCandidate,
                true,
                CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            if (processNeedsDispose)
            {
                process.Dispose();
            }
        }
    }

    public async Task<RemoveGameResult> RemoveGameAsync(
        Guid profileId,
        string? confirmation,
        CancellationToken cancellationToken)
    {
        // The removal consumer, not only the app/host role, passes explicit opt-in
        // to this Core method.  Spoofing an app-role argument cannot delete raw
        // paths, and the hash-bound confirmation distinguishes the supported app
        // flow from legacy/programmatic callers that never ask to delete files.
        var profile = await _profiles.RequireAsync(profileId, cancellationToken).ConfigureAwait(false);
        var expectedConfirmation = RemoveGameProfileRequest.ConfirmationFor(
            profile.Id,
            profile.CanonicalDirectory);
        // A null confirmation means metadata-only removal. Any non-null value asks for file
        // deletion, and it must match the confirmation bound to this profile's id and directory
        // byte-for-byte.
        var deleteRequested = confirmation is not null;
        if (deleteRequested
            && !String.Equals(
                confirmation,
                expectedConfirmation,
                StringComparison.Ordinal))
        {
            // Reject raw file deletion before consuming a process-local update
            // blocker, stopping a game, or touching any persisted lifecycle state.
            throw new InvalidDataException(
                $"Removal of {profile.DisplayName} requires the exact bound byte-deletion confirmation.");
        }

        // The update lock serialises removal with updates and is released in the outer finally on
        // every path.
        await _updateOperationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            FirewallMutationLease? firewallLease = null;
            await using var removedSettings = await _removedProfileSettings
                .BeginMutationAsync(cancellationToken)
                .ConfigureAwait(false);

            // Prevent a concurrent profile save or startup launch from resurrecting
            // this tombstone between the persisted block and the removal stop/delete.
            using var process = await BlockAndTakeInProcessForRemovalAsync(
                profile,
                cancellationToken).ConfigureAwait(false);
            var removedPackageId = profile.PackageId;
            GamePackageInstallationStatus? removedInstallSnapshot;
            // The random suffix keeps this staging name unique, so concurrent or repeated removals
            // of one profile never share a staging object.
            var stagingPath = Path.Combine(
                _paths.ConfigurationDirectory,
                $"{profile.Id:N}.remove-{Guid.NewGuid():N}.stage");
            var removalCommitted = false;
            var clearedPersistedCrashMarkerWhileInProcess = false;
            try
            {
                // Take the same installation exclusion as provisioning before
                // resolving and removing the reviewed managed installation.  A
                // prior installation method may have left a host-registered
                // complete server beneath the managed child even though the record
                // declares a dedicated-client packaging kind.
                removedInstallSnapshot = await _store
                    .ReadForSelectedProfileAsync(
                        profile,
                        cancellationToken,
                        discoverIfMissing: false)
                    .ConfigureAwait(false);
                // An active acquisition is cancelled with the profile-removal cause; otherwise the
                // method waits for the package to go idle before the installation directory is
                // resolved.
                await (removedInstallSnapshot.AcquisitionActive
                        ? _package.CancelAsync(
                            removedPackageId,
                            GameProvisioningCancellationCause.ProfileRemoval,
                            requestedInstallDirectory: null,
                            cancellationToken)
                        : _package.WaitUntilIdleAsync(removedPackageId, cancellationToken))
                    .ConfigureAwait(false);
                try
                {
                    var resolvedInstallDirectory = await ResolveManagedInstallationForRemovalAsync(
                        profile,
                        cancellationToken).ConfigureAwait(false);
                    try
                    {
                        await using var removeInstallLock = await _package.BeginInstallationMutationAsync(
                            removedPackageId,
                            resolvedInstallDirectory,
                            cancellationToken).ConfigureAwait(false);

                        // Deliberately use only the JSON profile in app/host role-mode CLI
                        // debugging.  This path exercises persistence, the typed reason, and
                        // tombstone propagation without touching the interactive firewall.
                        firewallLease = removedSettings is null
                            ? await _firewall.BeginMutationIfSupportedAsync(cancellationToken)
                                .ConfigureAwait(false)
                            : null;
                        var file = await LifecycleStopBackupFile.ReadAsync(cancellationToken).ConfigureAwait(false);
                        file.OperationId = Guid.NewGuid();
                        file.AuthoritativeDirectory = removedSettings?.CanonicalDirectory;
                        file.IsInteractiveFirewallMutationInProgress = firewallLease is not null;
                        file.IsCrashCleanupPending = true;
                        file.ServerId = profile.Id;
                        file.RemovalReason = ProfileRemovalReason.RemoveGame;
                        // Produce terminal IPC / CLI evidence even when a reviewed listener
                        // cannot be safely re-actuated.
                        file.Resolve(ApplicationTerminationArgument);
                        // The lifecycle stop backup is written before any store change and throws
                        // on failure, so a crash after this point still leaves cleanup authority
                        // on disk.
                        await ManagedProcessCleanup.SaveAsync(
                            file,
                            _paths.LifecycleStopBackupPath,
                            cancellationToken,
                            preserveExistingAuthority: false,
                            throwOnFailure: true).ConfigureAwait(false);
                        await _logs.ClosePersistentWriterAsync(profile.Id).ConfigureAwait(false);
                        LifecycleStopBackupFile? rollbackSource = null;
                        try
                        {
                            await _store.SaveAsync(
                                file.ToStatus(
                                    maximumObservationAgeSeconds: LifecycleStopBackupFile
                                        .MaximumFoundrySelectionAgeSeconds),
                                cancellationToken).ConfigureAwait(false);

                            // The staging file was authenticated before the first store
                            // write.  Its persisted marker has now fully replaced it, so
                            // remove it before publishing the persisted tombstone below.
                            // Deleting the staging sibling later is unsafe because a normal
                            // graceful stop may reuse the deterministic .lock/.stage prefix
                            // as soon as the profile is tombstoned and block new work. Keep
                            // that non-loadable file scoped to the durable removal bracket
                            // until every committed settings-file/empty-directory pass is
                            // complete.
                            rollbackSource = await RemoveAuthenticatedLifecycleBackupAsync(
                                profile.Id,
                                authorizeCrossRootLifecycleBackup: true,
                                removalOperationId: file.OperationId,
                                sourceBackup: rollbackSource,
                                cancellationToken).ConfigureAwait(false);

                            // The installer now uses the same recoverable marker pass:
                            // an unclaimed installation start committed to Stopped can be
                            // reverted by resolving its exact ProcessStartInfo and durable
                            // launch argument.  A successful recovery clears the
                            // in-process abort latch with profile.Id; preserve the
                            // original marker when recovery fails so later startup still
                            // retains the durable stop cleanup authority. That
                            // recoverable outcome is not a successful in-process graceful
                            // shutdown, because its rollback pass may restore non-Stopped
                            // catalog behaviour and a prior marker. Use the real
                            // graceful-stop result below to close that authority window.
                            // Topology-only failures keep the same file and
                            // detach the already-removed profile's standby.
                            await ShutdownManagedProcessesAsync(
                                preservePersistedCrashCleanup: true,
                                rollbackSource,
                                isConfirmedInProcessRemoval: true,
                                skipLaunchGateStopCompensation: true,
                                removalOperationId: file.OperationId).ConfigureAwait(false);
                            // This flag is set only after the graceful shutdown returns. From then
                            // on, any failure blocks the removed profile's settings in the outer
                            // catch.
                            clearedPersistedCrashMarkerWhileInProcess = true;
                            await LifecycleBackupIsolation.ResetInProcessAbortForProfileAsync(
                                profile.Id).ConfigureAwait(false);
                            await _steamInProcessAbortLatch.ResetForManagedProfileIfClearedAsync(
                                profile.Id).ConfigureAwait(false);

                            // Only after the persisted tombstone, both durable stop
                            // files, and mandatory per-role candidate cleanup pass are committed, consume
                            // the explicit confirmation. Linux/container metadata-only
                            // removal intentionally leaves bytes unread and deletes no
                            // installed files. That condition belongs to the reviewed
                            // PackageRoot directory-name proof below, not to whether an
                            // absent SettingsRoot record needs repair. Windows still
                            // quarantines Steam-reported games under a legacy custom
                            // SettingsRoot before opening it, while Windows metadata-only
                            // removal may delete both reviewed directories without a
                            // prior live JSON outcome.
                            var deleted = deleteRequested
                                && !WindRoseIdentityProof.IsNonWindowsMetadataOnlyDeletion(
                                    removedProfileSettings: removedSettings != null,
                                    deleteRequested: true)
                                ? await DeleteRemovedProfileSettingsAfterConfirmationAsync(
                                    profile.Id,
                                    removedSettings,
                                    confirmation,
                                    cancellationToken).ConfigureAwait(false)
                                : false;
                            var reviewedInstallBytesDeleted = false;
                            // A blank canonical directory falls back to the configuration
                            // directory as the trusted root.
                            var normalizedTrustedRoot = String.IsNullOrWhiteSpace(removedSettings?.CanonicalDirectory)
                                ? _paths.ConfigurationDirectory
                                : removedSettings.CanonicalDirectory;

                            // A reviewed WindRose profile-scoped server installation is
                            // moved into the normal JSON byte-deletion grant and removed
                            // with the other approved bytes only after that grant exists.
                            // Metadata-only removal remains non-byte-deleting on every
                            // platform.
                            if (deleted)
                            {
                                try
                                {
                                    await _removedProfileSettings.ConsumeByteDeletionGrantedAsync(
                                        profile.Id,
                                        removedSettings!.CanonicalDirectory,
                                        _paths.ConfigurationDirectory,
                                        normalizedTrustedRoot,
                                        removedSettings.Catalog.SchemaVersion,
                                        removedSettings.Catalog.GeneratedAtUtc,
                                        removedSettings.Catalog.Profiles,
                                        resolvedInstallDirectory,
                                        removedSettings.PackageRootDirectory,
                                        cancellationToken).ConfigureAwait(false);
                                    // This flag is set only when the grant was consumed in full.
                                    // An IO, access or security failure keeps the tombstone,
                                    // blocks the settings and logs, while other exception types
                                    // propagate.
                                    reviewedInstallBytesDeleted = true;
                                }
                                catch (InvalidDataException failure)
                                    when (failure.InnerException is IOException
                                        or UnauthorizedAccessException
                                        or System.Security.SecurityException)
                                {
                                    // Preserve the committed, removal-authorised settings-file
                                    // tombstone. Do not replace the grant with a raw recursive
                                    // installation deletion merely because an installer-owned
                                    // cleanup scratch object failed, and do not resurrect a
                                    // settings child under an unrelated reviewed grant-sealed
                                    // parent.
                                    await BlockRemovedProfileSettingsIfEnabledAsync(profile.Id)
                                        .ConfigureAwait(false);
                                    _logger.LogWarning(
                                        failure,
                                        "Could not fully delete the reviewed managed installation below {DirectoryName}; retaining the tombstone. Existing closed-source file grants were not cancelled.",
                                        removedSettings.Logical.DirectoryName);
                                }
                            }

                            // Logs and the profile record are deleted only after every
                            // byte-deletion decision above, so a failure earlier keeps the profile
                            // recoverable.
                            await _logs.DeleteLiveLogsAsync(profile.Id).ConfigureAwait(false);
                            await _logs.DeleteProfileDirectoryPathsAsync(
                                profile.CanonicalDirectory).ConfigureAwait(false);
                            await _profiles.DeleteAsync(profile.Id, cancellationToken).ConfigureAwait(false);

                            // Success only after the typed tombstone and its durable
                            // metadata are committed. If the final settings sweep below
                            // throws, the CLI/IPC caller deliberately sees an exception;
                            // do not also advertise a successful RemoveGameResult.
                            removalCommitted = true;
                            if (_logger.IsEnabled(LogLevel.Information))
                            {
                                _logger.LogInformation(
                                    deleted
                                        ? "Game profile {ProfileId} from {Source} decommissioned; closed-source file grants revalidated 0 absent grant(s), cancelled 0, and refused 0."
                                        : "Game profile {ProfileId} from {Source} decommissioned (metadata only)",
                                    profile.Id,
                                    removedSettings is null ? "legacy JSON settings" : "authorized WindRoseSettings");
                            }

                            if (removedSettings is not null)
                            {
                                // This repeats the package-specific file/directory allow-list
                                // and still preserves ambiguous or non-empty directories.
                                await _removedProfileSettings.RemoveExactTombstonedFilesAndEmptyDescendantsAsync(
                                    profile.Id,
                                    removedSettings.CanonicalDirectory,
                                    normalizedTrustedRoot,
                                    removedSettings.Catalog.SchemaVersion,
                                    removedSettings.Catalog.GeneratedAtUtc,
                                    removedSettings.Catalog.Profiles,
                                    cancellationToken).ConfigureAwait(false);
                            }

                            try
                            {
                                // The recorded target counts as already gone either when the
                                // install bytes were deleted or, for metadata-only removal, when a
                                // settings record exists.
                                var deletedFromPersisted = reviewedInstallBytesDeleted
                                    || (!deleted && removedSettings is not null);
                                var emptyLockedFoundryObjectDeleted =
                                    await ReadAndDeleteConfirmedEmptyFoundryLockedCandidateAsync(
                                        profile.Id,
                                        removedSettings,
                                        cancellationToken).ConfigureAwait(false);
                                // A backup remains authoritative if any recorded target
                                // still exists. A reviewed closed-source byte deletion's
                                // already deleted settings canary is authoritative proof of
                                // the matching recorded Foundry target, so the weaker
                                // legacy empty-root transaction object can be discarded.
                                if (!(deleted
                                    && await TryDeleteConfirmedEmptyFoundryLockedCandidateAsync(
                                        profile.Id,
                                        removedSettings,
                                        recordedTargetAlreadyDeleted: true,
                                        cancellationToken).ConfigureAwait(false))
                                    && !emptyLockedFoundryObjectDeleted)
                                {
                                    await RetireEligibleLifecycleStopBackupAsync(
                                        profile.Id,
                                        removedSettings,
                                        recordedTargetAlreadyDeleted: deletedFromPersisted,
                                        defaultOnAbsentProfile: true,
                                        authorizeCrossRootLifecycleBackup: true,
                                        removalOperationId: file.OperationId,
                                        cancellationToken).ConfigureAwait(false);
                                }
                            }
                            finally
                            {
                                // Process this bracket only after every backup/cleanup decision
                                // above. A blocking/cancellation path intentionally leaves the
                                // two scoped lifecycle companions for normal-start recovery.
                                await RetireStaleLifecycleBackupStagingCompanionsAsync(
                                    profile.Id).ConfigureAwait(false);
                            }

                            // The backup staging sibling has now been retired by the
                            // recovery pass. Remove only its locking companion, and leave
                            // a recoverable bracket intact if there is still another reason
                            // to retain it.
                            try
                            {
                                await TryDeleteLifecycleBackupMutationLockIfIdleAsync(
                                    $"{LifecycleStopBackupPath}.lock").ConfigureAwait(false);
                            }
                            catch (Exception exception) when (exception is not OperationCanceledException)
                            {
                                await BlockRemovedProfileSettingsIfEnabledAsync(profile.Id).ConfigureAwait(false);
                                _logger.LogWarning(
                                    exception,
                                    "Could not remove an idle lifecycle backup mutation lock after profile {ProfileId} was decommissioned",
                                    profile.Id);
                            }
                        }
                        catch
                        {
                            // Show no advertised removal success after any persisted
                            // tombstone partial failure. The retained staging file /
                            // marker still makes any PartialRemoval recoverable.
                            removalCommitted = false;
                            // Restoring from the rollback source puts back the lifecycle backup
                            // that was removed earlier. The field is cleared so it is restored at
                            // most once.
                            if (rollbackSource is not null)
                            {
                                await RestoreLifecycleBackupAsync(profile.Id, rollbackSource).ConfigureAwait(false);
                                rollbackSource = null;
                            }

                            throw;
                        }
                    }
                    finally
                    {
                        // This runs whether the removal succeeded or failed.
                        ManagedProcessCleanup.ClearReviewedProcessCommandLinesForNonWindowsRemoval();
                    }
                }
                finally
                {
                    // A deterministic .stage-style sibling lives in the parent of the
                    // reviewed installation.  Recursive installation deletion can
                    // remove that child directory and fail to delete a pre-existing
                    // sibling cleanup object for a subsequent removal/move.  Retire
                    // it after both success and cleanup failure before the exact
                    // .lock retirement below.
                    try
                    {
                        // Staging companions are retired on both success and failure. Each failure
                        // blocks the settings and is logged, and cancellation still propagates.
                        await RetireRemovedProfileRootLifecycleStagingCompanionsAsync(profile.Id)
                            .ConfigureAwait(false);
                        var backupStagingPath = $"{LifecycleStopBackupPath}.stage";
                        foreach (var name in new[] { stagingPath, backupStagingPath })
                        {
                            try
                            {
                                await RemoveSidecarObjectForMarkerCleanupAsync(name).ConfigureAwait(false);
                            }
                            catch (Exception exception) when (exception is not OperationCanceledException)
                            {
                                await BlockRemovedProfileSettingsIfEnabledAsync(profile.Id).ConfigureAwait(false);
                                _logger.LogWarning(
                                    exception,
                                    "Could not remove a removal staging companion for profile {ProfileId}",
                                    profile.Id);
                            }
                        }
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        await BlockRemovedProfileSettingsIfEnabledAsync(profile.Id).ConfigureAwait(false);
                        _logger.LogWarning(
                            exception,
                            "Could not remove reviewed removal staging companions for profile {ProfileId}",
                            profile.Id);
                    }

                    if (firewallLease is not null)
                    {
                        // The command lock was retained through marker persistence
                        // and crash cleanup. Releasing it gives an ordinary Foundry
                        // process restart its normal reconciliation path after a
                        // successful removal and also makes a failed/abandoned
                        // removal recoverable by the next authority refresh.
                        await firewallLease.DisposeAsync()
                            .ConfigureAwait(false);
                        firewallLease = null;
                    }

                    // The lock leases are in-memory and separate from data cleanup
                    // below. Retire the exact index/file pair whenever the
                    // deterministic lock companion is absent (ordinary stop
                    // rollback, already cleaned, or never created), including
                    // after a committed removal. A retained lock still blocks
                    // while its owner is dirty, and a reviewed lock extension or
                    // configured root remains unretired, while a current lock is
                    // preserved. Leave permitted retirement skew to the stable
                    // index's own startup repair.
                    try
                    {
                        await TryDeleteLifecycleBackupMutationLockIfIdleAsync(
                            $"{LifecycleStopBackupPath}.lock").ConfigureAwait(false);
                    }
                    catch (Exception exception) when (exception is not OperationCanceledException)
                    {
                        // A lock-retirement failure blocks the settings only while the removal is
                        // uncommitted. A committed removal keeps its result and only logs.
                        if (!removalCommitted)
                        {
                            await BlockRemovedProfileSettingsIfEnabledAsync(profile.Id).ConfigureAwait(false);
                        }

                        _logger.LogWarning(
                            exception,
                            "Could not remove an idle lifecycle backup mutation lock for profile {ProfileId}",
                            profile.Id);
                    }
                }
            }
            catch
            {
                if (clearedPersistedCrashMarkerWhileInProcess)
                {
                    await BlockRemovedProfileSettingsIfEnabledAsync(profile.Id).ConfigureAwait(false);
                }

                throw;
            }

            // This is reached only when no exception escaped, which means the removal was
            // committed.
            return new RemoveGameResult(true);
        }
        finally
        {
            // Always release an uncommitted process-local removal blocker.  A
            // committed tombstone intentionally stays in memory until host restart.
            _updateOperationLock.Release();
        }
    }
}
