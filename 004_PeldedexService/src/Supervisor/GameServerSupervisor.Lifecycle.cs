/*
 * Runs the supervisor's one-time start-up recovery and the status reads and crash-recovery paths
 * that depend on it. EnsureInitializedAsync is called first by the status reads and takes the
 * _lifecycle semaphore. It finishes pending removal, shared-file and WindRose settings recoveries,
 * makes sure a catalog exists and resolves every stored profile. It then either adopts an update
 * handoff or collects the profiles left by an unexpected exit. TryRecoverUnexpectedExitAsync
 * restarts those profiles only after the gate is released, allowing one automatic restart per
 * profile under the per-profile command gate. DisposeAsync detaches exit observers before
 * disposing the shared gates.
 */
using System.Diagnostics;
using System.Net.Sockets;
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;
using Peldedex.Discord;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Games;
using Peldedex.Service.Updates;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Supervisor;

/// <summary>
/// Start-up recovery, status reads, runtime resolution and unexpected-exit recovery, carried over
/// from the older supervisor's parts onto this supervisor's fields.
/// </summary>
internal sealed partial class GameServerSupervisor : IAsyncDisposable
{
    private async Task EnsureInitializedAsync(CancellationToken cancellationToken)
    {
        // Unlocked fast path: nothing here sets _initialized back to false, so a stale read only
        // costs a trip through the gate.
        if (_initialized)
        {
            return;
        }

        // Filled while the gate is held, but used only after it is released.
        List<ServerProfile> pendingCrashRecoveries = [];
        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            // Initialization runs at most once after it has succeeded, and it is retried after a
            // failure.
            if (_initialized)
            {
                return;
            }

            // These recoveries finish before the profile list is read below.
            _paths.EnsureDirectories();
            await _removalTransaction.RecoverAsync(cancellationToken);
            await RecoverSharedGameFilesAsync(cancellationToken).ConfigureAwait(false);
            // Only schema-2 profiles with a pending settings transaction are recovered here; a
            // missing profile or one with another schema is passed over.
            foreach (Guid pendingProfileId in GetWindRoseSettingsTransactionCoordinator().DiscoverPendingProfileIds())
            {
                // A profile held by save publication recovery is skipped until the hold is
                // released.
                if (_savePublicationRecovery?.IsHeld(pendingProfileId) == true)
                {
                    continue;
                }

                ServerProfile? pending = await _profiles.GetAsync(pendingProfileId, cancellationToken).ConfigureAwait(false);
                if (pending?.SchemaVersion == 2)
                {
                    await RecoverSignedWindRoseStateAsync(
                            await ResolveSchemaV2RuntimeAsync(pending, cancellationToken).ConfigureAwait(false),
                            cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            IReadOnlyList<ServerProfile> profiles = await _profiles.ListAsync(cancellationToken);
            List<ServerProfile> trustedCurrentProfiles = new(profiles.Count);
            ServiceUpdateHandoffManifest? updateHandoff = await ReadCurrentRootUpdateHandoffAsync(cancellationToken);
            ServerCatalog? catalog = await _catalogStore.GetAsync(cancellationToken);
            // With no catalog yet, one is saved with provisioning marked complete; the
            // empty-gallery message is logged only when there are also no profiles.
            if (catalog is null)
            {
                await _catalogStore.SaveAsync(new ServerCatalog { InitialProvisioningCompleted = true }, cancellationToken);
                if (profiles.Count == 0)
                {
                    _logger.LogInformation("Initialized an empty server gallery");
                }
            }

            foreach (ServerProfile storedProfile in profiles)
            {
                if (_savePublicationRecovery?.IsHeld(storedProfile.Id) == true)
                {
                    continue;
                }

                if (storedProfile.SchemaVersion != 2)
                {
                    // An older profile is validated; one that cannot be stops start-up.
                    trustedCurrentProfiles.Add(await ResolveRuntimeProfileAsync(storedProfile, cancellationToken).ConfigureAwait(false));
                    continue;
                }

                // Throws when no runtime resolver is configured, which stops start-up.
                ResolvedGameAdapterRuntimeProfile selected = await ResolveSchemaV2RuntimeAsync(storedProfile, cancellationToken).ConfigureAwait(false);
                // A console-owner profile is only queried for status here; it is never queued for
                // crash recovery.
                if (await IsConsoleOwnerProfileAsync(selected.Profile, cancellationToken).ConfigureAwait(false))
                {
                    await GetConsoleOwnerStatusAsync(selected.Profile, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // The recovered runtime replaces the resolved one, so the later steps use the
                // recovered profile.
                selected = await RecoverSignedWindRoseStateAsync(selected, cancellationToken).ConfigureAwait(false);
                trustedCurrentProfiles.Add(selected.Profile);
                // With an update handoff, the running processes are adopted instead of restarted.
                if (updateHandoff is null
                    && IsPendingUnexpectedExitRecovery(
                        await GetSchemaV2SafeInventoryStatusAsync(selected, cancellationToken).ConfigureAwait(false)))
                {
                    // Queued only when the stored status equals the exact pending-unexpected-exit
                    // record.
                    pendingCrashRecoveries.Add(selected.Profile);
                }
            }

            if (updateHandoff is not null)
            {
                // Console-owner profiles and held profiles were never added to
                // trustedCurrentProfiles, so the adoption does not see them.
                await AdoptCompleteUpdateHandoffAsync(updateHandoff, trustedCurrentProfiles, cancellationToken).ConfigureAwait(false);
            }

            // Set only after every step has succeeded; a throw leaves it false, and the finally
            // still releases the gate.
            _initialized = true;
        }
        finally
        {
            _lifecycle.Release();
        }

        // Crash recovery starts only after _lifecycle is released and is not awaited, so start-up
        // never waits on restarts.
        foreach (ServerProfile profile in pendingCrashRecoveries)
        {
            // A null exit code makes the messages describe an exit retained across a service
            // restart.
            _ = TryRecoverUnexpectedExitAsync(profile, exitCode: null);
        }
    }

    public async Task<ServerStatus> GetStatusAsync(Guid profileId, CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken);
        // A held profile is presented by save publication recovery without taking _lifecycle.
        if (_savePublicationRecovery?.IsHeld(profileId) == true)
        {
            return await _savePublicationRecovery.PresentAsync(_runtimeStates, profileId, cancellationToken).ConfigureAwait(false);
        }
        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            // Read under _lifecycle, unlike GetPersistedStatusAsync below; an unknown id throws
            // KeyNotFoundException.
            var stored = await _profiles.GetAsync(profileId, cancellationToken)
                ?? throw new KeyNotFoundException("The requested server profile was not found.");
            return await GetSchemaV2InventoryUnderLifecycleAsync(stored, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    public async Task<ServerStatus> GetPersistedStatusAsync(Guid profileId, CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken);
        if (_savePublicationRecovery?.IsHeld(profileId) == true)
        {
            return await _savePublicationRecovery.PresentAsync(_runtimeStates, profileId, cancellationToken).ConfigureAwait(false);
        }
        var stored = await _profiles.GetAsync(profileId, cancellationToken)
            ?? throw new KeyNotFoundException("The requested server profile was not found.");
        // No _lifecycle is taken here, and a profile that is not schema 2 throws from the resolver
        // check.
        return await GetSchemaV2SafeInventoryStatusAsync(stored, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ServerStatus> GetSchemaV2SafeInventoryStatusAsync(ServerProfile profile, CancellationToken cancellationToken)
    {
        ResolvedGameAdapterRuntimeProfile selected = await ResolveSchemaV2RuntimeAsync(profile, cancellationToken).ConfigureAwait(false);
        return await GetSchemaV2SafeInventoryStatusAsync(selected, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ResolvedGameAdapterRuntimeProfile> ResolveSchemaV2RuntimeAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        // Only schema version 2 profiles may use this path.
        if (profile.SchemaVersion != 2)
        {
            throw new InvalidOperationException("A schema-v2 runtime profile was required.");
        }

        var resolver = _runtimeProfileResolver
            ?? throw new InvalidOperationException("The signed adapter runtime resolver is unavailable.");
        return await resolver.ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ServerProfile> ResolveRuntimeProfileAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        // Example: schema 1 is validated and returned unchanged, and schema 2 goes through the
        // signed resolver. Schema 3 runs the validator, whose own failure throws first, and then
        // throws InvalidDataException even if validation passes.
        if (profile.SchemaVersion == 1)
        {
            TrustedServerProfile.Validate(profile);
            return profile;
        }
        if (profile.SchemaVersion != 2)
        {
            ServerProfileValidator.ValidateAndThrow(profile);
            throw new InvalidDataException("The runtime does not support this server profile schema.");
        }

        return (await ResolveSchemaV2RuntimeAsync(profile, cancellationToken).ConfigureAwait(false)).Profile;
    }

    private async Task<T> WithoutLifecycleGateAsync<T>(Func<Task<T>> operation)
    {
        // The caller must already hold _lifecycle. It is released while the operation runs and
        // always taken back afterwards, even after a throw; the wait ignores cancellation so the
        // caller's finally that releases the gate stays balanced.
        _lifecycle.Release();
        try
        {
            // Other callers can take _lifecycle while the operation runs, so state read under the
            // gate before this call may have changed.
            return await operation().ConfigureAwait(false);
        }
        finally
        {
            await _lifecycle.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        }
    }

    /// <summary>Called under _lifecycle, so no server-only operation can begin after the check.</summary>
    private void RequireNoServerOnlyOperation(Guid profileId)
    {
        if (_serverOnlyOperations.ContainsKey(profileId))
        {
            throw new InvalidOperationException(ServerOnlyOperationRunningMessage);
        }
    }

    private static void RejectRetiredTransientPassword(string? supplied)
    {
        // Any non-null value throws, including an empty string.
        if (supplied is not null) throw new ArgumentException("The retired transient-password field must be null. Peldedex uses the saved local package setting.");
    }

    /// <summary>
    /// Without an injected coordinator, a new one is built on every call, so nothing is kept
    /// between calls.
    /// </summary>
    private WindRoseWorldDocumentCoordinator GetWindRoseWorldCoordinator() =>
        _windRoseWorldDocuments ?? new WindRoseWorldDocumentCoordinator(_paths);

    /// <summary>
    /// The same fallback applies: every call builds a new settings coordinator with a new world
    /// coordinator.
    /// </summary>
    private WindRoseSettingsTransactionCoordinator GetWindRoseSettingsTransactionCoordinator() =>
        _windRoseSettingsTransactions ?? new WindRoseSettingsTransactionCoordinator(
            _paths,
            _profiles,
            new SystemWindRoseProcessQuery(),
            GetWindRoseWorldCoordinator());

    private void TrackExitObserver(
        ServerProfile profile,
        Process process,
        ServerStatus identity,
        Task outputPump)
    {
        Task observer = ObserveExitAsync(profile, identity, process, outputPump);
        // A newer observer for the same profile overwrites this entry. The continuation removes
        // the entry only while it still holds this task, so an older observer that finishes cannot
        // drop a newer one.
        _exitObservers[profile.Id] = observer;
        _ = observer.ContinueWith(
            completed =>
            {
                if (_exitObservers.TryGetValue(profile.Id, out Task? current) &&
                    ReferenceEquals(current, completed))
                    _exitObservers.TryRemove(profile.Id, out _);
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private async Task TryRecoverUnexpectedExitAsync(ServerProfile profile, int? exitCode)
    {
        if (IsShutdownRequested())
        {
            _logger.LogInformation("No automatic restart for {PackageId} profile {ProfileId}: Peldedex.Service is shutting down", profile.Package.PackageId, profile.Id);
            return;
        }
        // One automatic restart per profile within the recovery window; a second crash leaves the
        // profile in Error.
        if (!_unexpectedExitRecovery.TryClaim(profile.Id))
        {
            _logger.LogWarning("No automatic restart for {PackageId} profile {ProfileId}: its one automatic restart was already used; it stays in Error until started again", profile.Package.PackageId, profile.Id);
            return;
        }
        // The crash-recovery presentation stays on only when the launch succeeds; every other path
        // ends it.
        BeginCrashRecoveryPresentation(profile.Id);
        _logger.LogWarning("Restarting {PackageId} profile {ProfileId} automatically after {ExitDescription}", profile.Package.PackageId, profile.Id, DescribeUnexpectedExit(exitCode));
        bool launched = false;
        PeldedexActivityItem? activity = null;
        Task crashNotification = Task.CompletedTask;
        try
        {
            // Without an activity recorder no activity is kept, and each later completion step is
            // skipped.
            activity = _activityRecorder is null ? null : await _activityRecorder.BeginAsync(
                profile,
                PeldedexActivityOperation.CrashRecovery,
                CancellationToken.None,
                title: profile.DisplayName + " crash recovery",
                message: "Peldedex detected " + DescribeUnexpectedExit(exitCode) + " and is preparing its one automatic recovery restart.").ConfigureAwait(false);
            // The crash alert is started without waiting, so it runs during the delay. It is
            // awaited before the follow-up alert, which keeps the two alerts in order.
            crashNotification = NotifyUnexpectedExitAsync(profile, profile.DisplayName + " crashed: Peldedex detected " + DescribeUnexpectedExit(exitCode) + ". One automatic restart will be attempted.", DiscordAlert.Crash);
            // A crash can complete nearly at shutdown; delay the restart so service shutdown is never raced.
            await Task.Delay(TimeSpan.FromSeconds(5), _observerShutdown.Token).ConfigureAwait(false);
            // Checked again after the delay, because a shutdown may have begun while waiting.
            if (IsShutdownRequested()) return;
            using (BeginMaintenanceOperation())
            {
                // The same per-profile gate serializes this restart with the other commands for
                // the profile.
                SemaphoreSlim commandGate = _profileCommands.GetOrAdd(profile.Id, static _ => new SemaphoreSlim(1, 1));
                await commandGate.WaitAsync(_observerShutdown.Token).ConfigureAwait(false);
                ServerStatus restarted;
                try
                {
                    ServerStatus? current = await _runtimeStates.GetAsync(profile.Id, _observerShutdown.Token).ConfigureAwait(false);
                    // Example: an operator stop (the wanted state is no longer Running) or a
                    // manual start (a process id is set) fails this pattern. The restart is then
                    // skipped and recorded as a successful activity with the reason.
                    if (current is not { State: ServerState.Error, DesiredState: DesiredServerState.Running, ProcessId: null })
                    {
                        string reason = current is null
                            ? "its runtime record is missing"
                            : $"an operator action already changed it to {current.State} (wanted {current.DesiredState})";
                        _logger.LogInformation("Skipped the automatic restart of {PackageId} profile {ProfileId}: {Reason}", profile.Package.PackageId, profile.Id, reason);
                        if (activity is not null)
                            await _activityRecorder!.CompleteOperationAsync(
                                activity,
                                "Peldedex did not run its automatic restart because " + reason + ".",
                                PeldedexActivityStatus.Succeeded).ConfigureAwait(false);
                        activity = null;
                        return;
                    }
                    string? externalCheck = null;
                    // The external check's summary is only logged and added to the activity text;
                    // it does not decide whether the restart runs.
                    if (_crashRecoveryExternalCheck is not null)
                        externalCheck = await _crashRecoveryExternalCheck.TryRunAsync(
                            profile.Id,
                            CrashRecoveryExternalCheckBudget,
                            _observerShutdown.Token).ConfigureAwait(false);
                    if (externalCheck is not null)
                        _logger.LogInformation("Crash recovery external port check for {PackageId} profile {ProfileId}: {Summary}",
                            profile.Package.PackageId, profile.Id, externalCheck);
                    restarted = await StartOperationAsync(profile.Id, null, false, _observerShutdown.Token).ConfigureAwait(false);
                    // Once launched, the crash-recovery presentation stays on while readiness is
                    // verified.
                    launched = true;
                    _logger.LogInformation("Automatic restart launched {PackageId} profile {ProfileId} as PID {ProcessId}; state {State}, waiting for readiness", profile.Package.PackageId, profile.Id, restarted.ProcessId, restarted.State);
                    if (activity is not null)
                        await _activityRecorder!.CompleteOperationAsync(
                            activity,
                            "Peldedex detected " + DescribeUnexpectedExit(exitCode) + " and launched one automatic replacement process. " + profile.Package.DisplayName + " is " + restarted.State.ToString().ToLowerInvariant() + "; readiness is still being verified." + (externalCheck is null ? string.Empty : " External port check before the restart: " + externalCheck + "."),
                            PeldedexActivityStatus.Succeeded).ConfigureAwait(false);
                }
                finally
                {
                    // Released before the notifications, so a slow handler does not hold up other
                    // commands for this profile.
                    commandGate.Release();
                }
                await crashNotification.ConfigureAwait(false);
                await NotifyUnexpectedExitAsync(profile, profile.DisplayName + " crashed and Peldedex automatically restarted it. The replacement server is " + restarted.State.ToString().ToLowerInvariant() + "; readiness is still being verified.", DiscordAlert.Resolved).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_observerShutdown.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // A cancellation that is not caused by shutdown lands here along with other failures.
            // The presentation ends here, and the failure alert is sent only after the crash
            // alert.
            EndCrashRecoveryPresentation(profile.Id);
            _logger.LogError(ex, "Automatic crash recovery failed for {PackageId} profile {ProfileId}", profile.Package.PackageId, profile.Id);
            if (activity is not null) await _activityRecorder!.CompleteExceptionAsync(activity, ex).ConfigureAwait(false);
            await crashNotification.ConfigureAwait(false);
            await NotifyUnexpectedExitAsync(profile, profile.DisplayName + " crashed and Peldedex's automatic restart failed. Review Peldedex Activity and download diagnostics for details.", DiscordAlert.Crash).ConfigureAwait(false);
        }
        finally
        {
            if (!launched) EndCrashRecoveryPresentation(profile.Id);
        }
    }

    internal void SetUnexpectedExitNotificationHandler(
        Func<Guid, string, DiscordAlert, CancellationToken, Task> notificationHandler)
    {
        // Paired with the Volatile.Read in NotifyUnexpectedExitAsync, so a handler set on one
        // thread is seen by recovery running on another.
        Volatile.Write(ref _unexpectedExitNotificationHandler, notificationHandler);
    }

    private async Task NotifyUnexpectedExitAsync(ServerProfile profile, string message, DiscordAlert alert)
    {
        Func<Guid, string, DiscordAlert, CancellationToken, Task>? handler =
            Volatile.Read(ref _unexpectedExitNotificationHandler);
        // With no handler there is no notification. Delivery failures are logged rather than
        // thrown, so a notification never fails the recovery.
        if (handler is null) return;
        try
        {
            await handler(profile.Id, message, alert, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The unexpected-exit notification was not delivered for {PackageId} profile {ProfileId}", profile.Package.PackageId, profile.Id);
        }
    }

    /// <summary>
    /// Example: exit code 1 gives "an unexpected server exit (code 1)", and null gives the wording
    /// for an exit seen across a service restart.
    /// </summary>
    private static string DescribeUnexpectedExit(int? exitCode)
        => exitCode is int value
            ? "an unexpected server exit (code " + value + ")"
            : "an unexpected server exit retained across a Peldedex service restart";

    internal static bool IsPendingUnexpectedExitRecovery(ServerStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        // This matches the exact record left when reconciliation finds the process gone.
        return status is
        {
            // Every field must match, and LastError is compared as an exact string. A status with
            // any other message is not treated as pending recovery.
            State: ServerState.Error,
            DesiredState: DesiredServerState.Running,
            ProcessId: null,
            ProcessStartedAtUtc: null,
            ExecutablePath: null,
            PortableRootPath: null,
            LastError: "The recorded server process is no longer running with the expected identity."
        };
    }

    internal static bool IsStatusPollReconciledUnexpectedExit(
        ServerStatus observedIdentity,
        ServerStatus current)
    {
        ArgumentNullException.ThrowIfNull(observedIdentity);
        ArgumentNullException.ThrowIfNull(current);
        // Cheap field checks reject most statuses before the full reconciled record is rebuilt.
        if (observedIdentity.ProfileId != current.ProfileId ||
            observedIdentity.DesiredState != DesiredServerState.Running ||
            observedIdentity.ProcessId is not int ||
            current.State != ServerState.Error ||
            current.DesiredState != DesiredServerState.Running ||
            current.ProcessId is not null)
            return false;

        // ServerStatus compares by value, and current's own UpdatedAtUtc is used as the time. The
        // result is therefore true only when current is exactly what reconciling the observed
        // identity would have written.
        return current == ReconcileUnavailableProcess(observedIdentity, current.UpdatedAtUtc);
    }
    public async ValueTask DisposeAsync()
    {
        // Observers end first. On a timeout the synchronization objects they may still use are
        // left undisposed rather than block teardown; game processes are never stopped here.
        if (!await DetachExitObserversAsync(TimeSpan.FromSeconds(15)).ConfigureAwait(false))
        {
            return;
        }

        // Only the Process handles are released; the processes themselves keep running.
        foreach (Process process in _ownedProcesses.Values)
        {
            process.Dispose();
        }
        _ownedProcesses.Clear();
        // The per-profile command gates are disposed here, and the shared gates follow below.
        foreach (SemaphoreSlim gate in _profileCommands.Values)
        {
            gate.Dispose();
        }
        _observerShutdown.Dispose();
        _diagnosticBundleGate.Dispose();
        _commands.Dispose();
        _lifecycle.Dispose();
    }

    /// <summary>
    /// Every console-owner profile must be safe to leave with the original Service before games
    /// are left running for an update; the first that is not throws.
    /// </summary>
    private async Task RequireConsoleOwnersSafeForUpdateAsync(CancellationToken cancellationToken)
    {
        // Profiles of other schemas are skipped; a schema-2 profile whose resolution fails also
        // throws.
        foreach (ServerProfile stored in await _profiles.ListAsync(cancellationToken).ConfigureAwait(false))
        {
            if (stored.SchemaVersion != 2)
            {
                continue;
            }

            ResolvedGameAdapterRuntimeProfile selected = await ResolveSchemaV2RuntimeAsync(stored, cancellationToken).ConfigureAwait(false);
            if (await IsConsoleOwnerProfileAsync(selected.Profile, cancellationToken).ConfigureAwait(false))
            {
                await RequireConsoleOwnerLifecycle()
                    .RequireSafeToLeaveOriginalServiceAsync(selected.Profile.Id, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// The maximum the running server advertises over its local Steam query, asked at most once
    /// per retry interval and remembered for the run it came from. Null when the package declares
    /// no Steam query, the server is not running or gives no maximum.
    /// </summary>
    private async Task<int?> ResolveAdvertisedMaximumPlayersAsync(
        ServerProfile profile,
        CompiledGameAdapterPackageV2 package,
        ServerStatus status,
        CancellationToken cancellationToken)
    {
        if (status.State != ServerState.Running || status.ProcessStartedAtUtc is not { } startedAtUtc)
        {
            return null;
        }
        // The cache is keyed by the run's start time, so a restarted server, which has a new start
        // time, is queried again.
        if (_advertisedMaximumPlayers.TryGetValue(profile.Id, out var remembered) && remembered.Item1 == startedAtUtc)
        {
            return remembered.Item2;
        }

        // Among SteamA2s probes that have a port, the lowest id in ordinal order is used, so the
        // choice does not depend on dictionary order.
        GameAdapterProbeDefinition? query = package.ProbesById.Values
            .Where(probe => probe.SourceKind == GameAdapterProbeSourceKind.SteamA2s && probe.PortId is not null)
            .OrderBy(probe => probe.Id, StringComparer.Ordinal)
            .FirstOrDefault();
        DateTimeOffset now = _time.GetUtcNow();
        if (query is null
            || (_advertisedMaximumPlayersAttemptAt.TryGetValue(profile.Id, out DateTimeOffset attemptedAt)
                && now - attemptedAt < AdvertisedMaximumPlayersRetry))
        {
            return null;
        }

        // A cached value is returned before this point regardless of timing. The attempt time is
        // stored before querying, so a failed or empty answer also waits out
        // AdvertisedMaximumPlayersRetry before the next try.
        _advertisedMaximumPlayersAttemptAt[profile.Id] = now;
        try
        {
            // Checked addition turns an out-of-range port sum into an OverflowException, which the
            // catch maps to null like the other listed failures. Other exceptions, including
            // cancellation, propagate.
            int port = checked(profile.Network.GetRequiredPort(query.PortId!) + query.PortOffset);
            var info = await _advertisedLimitQuery.QueryLocalAsync(port, cancellationToken).ConfigureAwait(false);
            if (info?.MaximumPlayers is not int maximum)
            {
                // An answer with no maximum is not cached, so it is asked again after the retry
                // interval.
                return null;
            }
            _advertisedMaximumPlayers[profile.Id] = (startedAtUtc, maximum);
            return maximum;
        }
        catch (Exception exception) when (exception is SocketException or TimeoutException or IOException
            or InvalidDataException or OverflowException or KeyNotFoundException)
        {
            return null;
        }
    }

    /// <summary>
    /// Copies a file the game may still be writing into the bundle entry, which it closes. False
    /// when the file cannot be read or grows past maximumBytes.
    /// </summary>
    private static async Task<bool> CopySharedDiagnosticBinaryAsync(
        string path,
        Stream destination,
        long maximumBytes,
        CancellationToken cancellationToken)
    {
        // The destination is disposed on every path, including each early false return.
        await using (destination.ConfigureAwait(false))
        {
            try
            {
                await using var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
                if (input.Length > maximumBytes) return false;
                var buffer = new byte[65536];
                long copied = 0;
                while (true)
                {
                    var read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                    if (read == 0) return true;
                    copied += read;
                    // Example: with a 1000-byte cap, a 900-byte file that grows past 1000 returns
                    // false once copied passes the cap. Chunks written before that point stay in
                    // the destination.
                    if (copied > maximumBytes) return false;
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                }
            }
            catch (IOException) { return false; }
            catch (UnauthorizedAccessException) { return false; }
        }
    }
}
