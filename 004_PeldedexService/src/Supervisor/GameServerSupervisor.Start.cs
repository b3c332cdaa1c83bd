/*
 * Starts, restarts and automatically recovers managed game-server processes for one profile, and
 * checks the identity of a process once it is launched. Operator start and restart open a
 * maintenance scope and an operator lifecycle command, resolve the profile and check port
 * conflicts, optionally take a per-profile registration lease, and then hold the per-profile
 * semaphore from _profileCommands while StartOperationAsync runs under _lifecycle. Automatic
 * registration recovery takes the global _commands semaphore and then the per-profile gate. It
 * checks eligibility twice under _lifecycle, with caller callbacks between the checks, and then
 * stops and starts. It gives way whenever shutdown is requested or operator lifecycle commands are
 * pending. Launch helpers match a measured process against its PID, UTC start time and signed
 * executable set, and poll for the child process after a launcher hands off.
 */
using System.Diagnostics;
using System.ComponentModel;
using Peldedex.Core.Configuration;
using Peldedex.Core.Runtime;
using Peldedex.Service.Backups;
using Peldedex.Service.Firewall;
using Peldedex.Service.Games;
using Peldedex.Service.ConsoleOwnerGame;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.SaveFolders;
using Microsoft.Extensions.Logging;
using GameAdapterProfileV2Materializer = Peldedex.Core.Packages.GameAdapterProfileV2Materializer;
using GameAdapterSettingValueRefusedException = Peldedex.Core.Packages.GameAdapterSettingValueRefusedException;
using PeldedexPackageSaveProviderKind = Peldedex.Core.Packages.GameAdapterSaveProviderKind;

namespace Peldedex.Service.Supervisor;

internal sealed partial class GameServerSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Operator start. The cheap refusals run before any scope or lock is opened, so a throw there
    /// leaves nothing held. The maintenance and operator-command scopes then stay open until the
    /// method returns.
    /// </summary>
    internal async Task<ServerStatus> StartAsync(
        Guid profileId,
        string? transientPassword,
        bool allowDesktopFirewallMutation,
        CancellationToken cancellationToken)
    {
        _savePublicationRecovery?.EnsureAvailable(profileId);
        RejectRetiredTransientPassword(transientPassword);

        using var _ = BeginMaintenanceOperation();
        using var operatorLifecycleCommand = BeginOperatorLifecycleCommand();
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        // A missing profile throws KeyNotFoundException before any lease or gate is taken.
        var startProfile =
            await _profiles.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException(
                "The requested server profile was not found.");
        // This resolved copy only drives the port check and the watch decision.
        // StartOperationAsync re-reads and re-resolves the profile from the store under
        // _lifecycle.
        startProfile = await ResolveRuntimeProfileAsync(
                startProfile,
                cancellationToken)
            .ConfigureAwait(false);
        await EnsureNoManagedPortConflictAsync(startProfile, cancellationToken)
            .ConfigureAwait(false);

        // Volatile.Read takes whichever hook reference another thread last published. The hook
        // runs only when the persisted status is authoritatively stopped, so it is never invoked
        // for a server that is still recorded as running.
        var preStart = Volatile.Read(ref _preStartHook);
        if (preStart is not null
            && IsAuthoritativelyStopped(
                await GetPersistedStatusAsync(profileId, cancellationToken)
                    .ConfigureAwait(false)))
        {
            await preStart(profileId, cancellationToken).ConfigureAwait(false);
        }

        _unexpectedExitRecovery.Reset(profileId);
        EndCrashRecoveryPresentation(profileId);
        // A profile counts as watched only when a registration plan can be built from its resolved
        // runtime.
        bool startWatched = await IsIcarusRegistrationWatchedAsync(
                startProfile,
                cancellationToken)
            .ConfigureAwait(false);
        // The lease is taken before the command gate. RestartAsync uses the same order, so the two
        // paths acquire the pair consistently. Because of await using, the lease is released only
        // after the finally block has freed the gate.
        await using var registrationLease = startWatched
            ? await _icarusRegistrationMutationGate.AcquireAsync(profileId, cancellationToken)
                .ConfigureAwait(false)
            : null;
        // There is one semaphore with a count of one per profile, created on first use and kept in
        // the dictionary. Commands for the same profile run one at a time, while different
        // profiles proceed independently.
        var commandGate = _profileCommands.GetOrAdd(profileId, static _ => new SemaphoreSlim(1, 1));
        // The wait sits outside the try block: if it is cancelled, nothing was acquired, so the
        // finally block must not release.
        await commandGate.WaitAsync(cancellationToken);

        try
        {
            if (startWatched)
            {
                // The rearm happens under the per-profile gate, so no other command for this
                // profile can interleave between the rearm and the start.
                await RearmIcarusRegistrationForOperatorActionAsync(
                        startProfile,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            return await StartOperationAsync(
                profileId,
                transientPassword,
                allowDesktopFirewallMutation,
                cancellationToken);
        }
        finally
        {
            commandGate.Release();
        }
    }

    /// <summary>
    /// Public overload that never permits desktop firewall mutation; it forwards false to the
    /// internal restart.
    /// </summary>
    public Task<ServerStatus> RestartAsync(
        Guid profileId,
        string transientPassword,
        CancellationToken cancellationToken)
        => RestartAsync(profileId, transientPassword, false, cancellationToken);

    /// <summary>
    /// Operator restart. The preamble matches StartAsync except that no pre-start hook runs. Under
    /// the gate it either delegates to the console-owner path or stops the process if needed and
    /// then starts it.
    /// </summary>
    internal async Task<ServerStatus> RestartAsync(
        Guid profileId,
        string? transientPassword,
        bool allowDesktopFirewallMutation,
        CancellationToken cancellationToken)
    {
        _savePublicationRecovery?.EnsureAvailable(profileId);
        RejectRetiredTransientPassword(transientPassword);

        using var _ = BeginMaintenanceOperation();
        using var operatorLifecycleCommand = BeginOperatorLifecycleCommand();
        await EnsureInitializedAsync(cancellationToken);
        var restartProfile =
            await _profiles.GetAsync(profileId, cancellationToken)
            ?? throw new KeyNotFoundException(
                "The requested server profile was not found.");
        restartProfile = await ResolveRuntimeProfileAsync(
                restartProfile,
                cancellationToken)
            .ConfigureAwait(false);
        await EnsureNoManagedPortConflictAsync(restartProfile, cancellationToken)
            .ConfigureAwait(false);
        _unexpectedExitRecovery.Reset(profileId);
        EndCrashRecoveryPresentation(profileId);
        bool restartWatched = await IsIcarusRegistrationWatchedAsync(
                restartProfile,
                cancellationToken)
            .ConfigureAwait(false);
        await using var registrationLease = restartWatched
            ? await _icarusRegistrationMutationGate.AcquireAsync(profileId, cancellationToken)
                .ConfigureAwait(false)
            : null;
        var commandGate = _profileCommands.GetOrAdd(profileId, static _ => new SemaphoreSlim(1, 1));
        await commandGate.WaitAsync(cancellationToken);

        try
        {
            // Resolved again under the gate, so the console-owner decision is based on the profile
            // as it stands once this command holds exclusive access.
            var resolved = await ResolveSchemaV2RuntimeAsync(
                    restartProfile,
                    cancellationToken)
                .ConfigureAwait(false);
            // When the selected declaration needs a console-owner hold, the whole restart is
            // handed to RestartConsoleOwnerAsync. The rearm, stop and start below are skipped in
            // that case.
            if (ConsoleOwnerGameProfileHoldGuard.RequireSelectedDeclaration(resolved))
            {
                return await RestartConsoleOwnerAsync(
                        restartProfile,
                        resolved,
                        allowDesktopFirewallMutation,
                        cancellationToken)
                    .ConfigureAwait(false);
            }

            if (restartWatched)
            {
                await RearmIcarusRegistrationForOperatorActionAsync(
                        restartProfile,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            // A stop is issued only when the status is not authoritatively stopped. For example, a
            // server that is already stopped goes straight to StartOperationAsync, while a running
            // one is stopped first.
            var status = await GetStatusAsync(profileId, cancellationToken);

            if (!IsAuthoritativelyStopped(status))
            {
                await StopOperationAsync(profileId, cancellationToken);
            }

            return await StartOperationAsync(
                profileId,
                transientPassword,
                allowDesktopFirewallMutation,
                cancellationToken);
        }
        finally
        {
            commandGate.Release();
        }
    }

    /// <summary>
    /// Automatic restart after a registration failure. It returns NotEligible as soon as any guard
    /// or identity check fails. It returns StoppedForCancellation or StoppedForOperatorCommand when
    /// the process was stopped but not restarted, and Restarted otherwise.
    /// confirmFailureImmediatelyBeforeMutation runs between the two eligibility passes, and
    /// persistAttemptBeforeMutation runs after the second pass, with _lifecycle not held during
    /// either.
    /// </summary>
    internal async Task<IcarusRegistrationRestartResult> TryRestartIcarusForRegistrationAsync(
        Guid profileId,
        IcarusProcessRunIdentity expectedIdentity,
        IcarusRegistrationPlan expectedPlan,
        Func<CancellationToken, Task<bool>> confirmFailureImmediatelyBeforeMutation,
        Func<CancellationToken, Task> persistAttemptBeforeMutation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(expectedIdentity);
        ArgumentNullException.ThrowIfNull(expectedPlan);
        ArgumentNullException.ThrowIfNull(confirmFailureImmediatelyBeforeMutation);
        ArgumentNullException.ThrowIfNull(persistAttemptBeforeMutation);

        using var maintenance = BeginMaintenanceOperation();
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        // The global _commands semaphore is taken before the per-profile gate. If the per-profile
        // wait throws, the catch releases _commands itself, because the outer finally has not been
        // entered yet.
        await _commands.WaitAsync(cancellationToken).ConfigureAwait(false);
        var commandGate = _profileCommands.GetOrAdd(profileId, static _ => new SemaphoreSlim(1, 1));

        try
        {
            await commandGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            _commands.Release();
            throw;
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // This guard repeats before every later step. Cancellation throws, while a shutdown
            // request or a pending operator lifecycle command returns NotEligible without touching
            // the process.
            if (IsShutdownRequested() || _maintenanceGate.HasPendingOperatorLifecycleCommands)
            {
                return IcarusRegistrationRestartResult.NotEligible;
            }

            // _lifecycle is held only for the read-and-compare pass and is released before the
            // confirmation callback runs.
            await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
            ResolvedGameAdapterRuntimeProfile selected;
            IcarusRegistrationPlan? currentPlan;
            try
            {
                var current = await _profiles.GetAsync(profileId, cancellationToken)
                    .ConfigureAwait(false);
                // A deleted profile or a server-only operation in progress for this profile makes
                // the restart ineligible.
                if (current is null || _serverOnlyOperations.ContainsKey(profileId))
                {
                    return IcarusRegistrationRestartResult.NotEligible;
                }

                selected = await ResolveSchemaV2RuntimeAsync(current, cancellationToken)
                    .ConfigureAwait(false);
                currentPlan = IcarusRegistrationPlan.TryCreate(selected, _paths);
                // The plan must match the expected one: the game log path ignoring case, the query
                // port exactly, and the executable list in the same order ignoring case. For
                // example, "C:\A\x.exe" matches "c:\a\X.EXE", but the same two paths listed in
                // swapped order do not.
                if (currentPlan is null
                    || !currentPlan.GameLogPath.Equals(
                        expectedPlan.GameLogPath,
                        StringComparison.OrdinalIgnoreCase)
                    || currentPlan.QueryPort != expectedPlan.QueryPort
                    || !currentPlan.ShippingExecutablePaths.SequenceEqual(
                        expectedPlan.ShippingExecutablePaths,
                        StringComparer.OrdinalIgnoreCase))
                {
                    return IcarusRegistrationRestartResult.NotEligible;
                }

                // The inventory is read under _lifecycle, and the identity built from it must
                // match the one the caller observed, so a different run of the process is refused.
                var status = await GetSchemaV2InventoryUnderLifecycleAsync(
                        selected,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (!IcarusProcessRunIdentity.TryCreate(
                        currentPlan,
                        status,
                        _paths,
                        out var currentIdentity)
                    || !expectedIdentity.Matches(currentIdentity))
                {
                    return IcarusRegistrationRestartResult.NotEligible;
                }

                // A failure that explicitly requests an automatic Icarus
                // restart must remain recoverable without human intervention.
                // Validate firewall readiness, the launcher path and
                // working-directory availability before the persisted
                // diagnostic and the graceful stop make recovery mandatory.
                // A failed check therefore leaves the current process
                // untouched instead of terminating it and then waiting for an
                // operator.
                await EnsureIcarusAutomaticRecoveryPreflightAsync(
                        selected.Profile,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                _lifecycle.Release();
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (IsShutdownRequested() || _maintenanceGate.HasPendingOperatorLifecycleCommands)
            {
                return IcarusRegistrationRestartResult.NotEligible;
            }

            // A false result means the failure no longer holds, and the method returns without
            // stopping anything.
            if (!await confirmFailureImmediatelyBeforeMutation(cancellationToken)
                .ConfigureAwait(false))
            {
                return IcarusRegistrationRestartResult.NotEligible;
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (IsShutdownRequested() || _maintenanceGate.HasPendingOperatorLifecycleCommands)
            {
                return IcarusRegistrationRestartResult.NotEligible;
            }

            // Second pass, identical to the first, done after the confirmation callback.
            await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Re-read the profile and every identity component after the
                // evidence check. The second read excludes a concurrent manual
                // stop/start or configuration-driven recreation that could
                // otherwise satisfy the first observation.
                var current = await _profiles.GetAsync(profileId, cancellationToken)
                    .ConfigureAwait(false);
                if (current is null || _serverOnlyOperations.ContainsKey(profileId))
                {
                    return IcarusRegistrationRestartResult.NotEligible;
                }

                selected = await ResolveSchemaV2RuntimeAsync(current, cancellationToken)
                    .ConfigureAwait(false);
                currentPlan = IcarusRegistrationPlan.TryCreate(selected, _paths);
                if (currentPlan is null
                    || !currentPlan.GameLogPath.Equals(
                        expectedPlan.GameLogPath,
                        StringComparison.OrdinalIgnoreCase)
                    || currentPlan.QueryPort != expectedPlan.QueryPort
                    || !currentPlan.ShippingExecutablePaths.SequenceEqual(
                        expectedPlan.ShippingExecutablePaths,
                        StringComparer.OrdinalIgnoreCase))
                {
                    return IcarusRegistrationRestartResult.NotEligible;
                }

                var status = await GetSchemaV2InventoryUnderLifecycleAsync(
                        selected,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (!IcarusProcessRunIdentity.TryCreate(
                        currentPlan,
                        status,
                        _paths,
                        out var currentIdentity)
                    || !expectedIdentity.Matches(currentIdentity))
                {
                    return IcarusRegistrationRestartResult.NotEligible;
                }
                // The preflight runs again on the freshly resolved profile, so any failure still
                // throws before the diagnostic is persisted or the process is stopped.
                await EnsureIcarusAutomaticRecoveryPreflightAsync(
                        selected.Profile,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            finally
            {
                _lifecycle.Release();
            }

            cancellationToken.ThrowIfCancellationRequested();
            if (IsShutdownRequested() || _maintenanceGate.HasPendingOperatorLifecycleCommands)
            {
                return IcarusRegistrationRestartResult.NotEligible;
            }

            // Record the fresh diagnostic before the stop. If persistence
            // fails the current process is left untouched, while a stop failure
            // preserves the recorded evidence for an explicit retry.
            await persistAttemptBeforeMutation(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (IsShutdownRequested() || _maintenanceGate.HasPendingOperatorLifecycleCommands)
            {
                return IcarusRegistrationRestartResult.NotEligible;
            }

            // After the stop, cancellation is tested with IsCancellationRequested rather than
            // thrown, so the caller learns that the process was already stopped.
            await StopOperationAsync(profileId, cancellationToken).ConfigureAwait(false);
            if (cancellationToken.IsCancellationRequested || IsShutdownRequested())
            {
                // The observed process was stopped. Never rearm a new run
                // while this supervisor owner is cancelling or disposing.
                return IcarusRegistrationRestartResult.StoppedForCancellation;
            }

            if (_maintenanceGate.HasPendingOperatorLifecycleCommands)
            {
                // A pending operator command is serialized ahead of this start.
                // Do not rearm a second process which that command would stop
                // again.
                return IcarusRegistrationRestartResult.StoppedForOperatorCommand;
            }

            // The automatic start passes no password and forbids desktop firewall mutation,
            // matching the false passed to the firewall prerequisite in the preflight. It runs
            // while both _commands and the per-profile gate are still held.
            await StartOperationAsync(profileId, null, false, cancellationToken)
                .ConfigureAwait(false);
            return IcarusRegistrationRestartResult.Restarted;
        }
        finally
        {
            // Released in the reverse order of acquisition.
            commandGate.Release();
            _commands.Release();
        }
    }

    /// <summary>
    /// Throws, and so prevents any stop, if the firewall mutation gate is poisoned, the
    /// installation is not ready, or the firewall prerequisite fails without desktop mutation. It
    /// also throws if either path traverses a reparse point under the root directory, or if the
    /// executable file or working directory does not exist.
    /// </summary>
    private async Task EnsureIcarusAutomaticRecoveryPreflightAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        _firewallMutationGate.ThrowIfPoisoned();
        var installation = await _installationStore.GetAsync(profile.Id, cancellationToken)
            .ConfigureAwait(false);
        EnsureInstallationReadyForStart(installation);

        if (_startFirewallPrerequisite is not null)
        {
            await _startFirewallPrerequisite.EnsureReadyAsync(
                    profile,
                    false,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // GetFullPath normalises relative segments before the reparse-point check. For example,
        // "root\game\..\bin\x.exe" is checked as "root\bin\x.exe".
        var executablePath = Path.GetFullPath(
            ProfileResolution.ResolveExecutable(profile, _paths));
        var workingDirectory = Path.GetFullPath(
            ProfileResolution.ResolveWorkingDirectory(profile, _paths));
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, executablePath);
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, workingDirectory);
        if (!File.Exists(executablePath))
        {
            throw new FileNotFoundException(
                "Icarus is not installed at Peldedex's exact portable launcher path; automatic recovery left the current process running.",
                executablePath);
        }
        if (!Directory.Exists(workingDirectory))
        {
            throw new DirectoryNotFoundException(
                "The Icarus managed working directory is unavailable; automatic recovery left the current process running.");
        }
    }

    private async Task<bool> IsIcarusRegistrationWatchedAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        var selected = await ResolveSchemaV2RuntimeAsync(profile, cancellationToken)
            .ConfigureAwait(false);
        return IcarusRegistrationPlan.TryCreate(selected, _paths) is not null;
    }

    /// <summary>
    /// The candidate profile is validated against every stored profile returned by ListAsync.
    /// </summary>
    private async Task EnsureNoManagedPortConflictAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        var profiles = await _profiles.ListAsync(cancellationToken).ConfigureAwait(false);
        ServerPortConflictValidator.ValidateOrThrow(profile, profiles);
    }

    /// <summary>
    /// Shared start step. The temporary-endpoint gate, when configured, is acquired before
    /// _lifecycle and is disposed only after the finally block releases _lifecycle. Any failure is
    /// logged with the profile id and then rethrown unchanged.
    /// </summary>
    private async Task<ServerStatus> StartOperationAsync(
        Guid profileId,
        string? transientPassword,
        bool allowDesktopFirewallMutation,
        CancellationToken cancellationToken)
    {
        _savePublicationRecovery?.EnsureAvailable(profileId);
        await EnsureInitializedAsync(cancellationToken);
        await using var temporaryEndpointGate = _temporaryExternalEndpoints is null
            ? null
            : await _temporaryExternalEndpoints
                .AcquireForProfileMutationAsync(profileId, cancellationToken)
                .ConfigureAwait(false);
        // The wait is outside the try block, so a cancelled wait neither logs an error nor
        // releases a semaphore it never held.
        await _lifecycle.WaitAsync(cancellationToken);

        try
        {
            // Checked while _lifecycle is held, immediately before the profile is read.
            RequireNoServerOnlyOperation(profileId);

            var profile =
                await _profiles.GetAsync(profileId, cancellationToken)
                ?? throw new KeyNotFoundException(
                    "The requested server profile was not found.");

            profile = await ResolveRuntimeProfileAsync(profile, cancellationToken)
                .ConfigureAwait(false);
            return await StartSchemaV2OperationAsync(
                    profile,
                    allowDesktopFirewallMutation,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError(
                exception,
                "Game-server start failed for profile {ProfileId}",
                profileId);
            throw;
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Throws InvalidDataException when the resolved profile has no compiled package. It throws
    /// InvalidOperationException, with a message built from the refused list, when the manifest
    /// refuses any current game setting. An empty refused list passes.
    /// </summary>
    internal static void RequireCurrentSettingRulesForStart(
        ResolvedGameAdapterRuntimeProfile resolved)
    {
        var package = resolved.CompiledPackageV2
            ?? throw new InvalidDataException(
                "The signed process declaration is absent.");
        var refused = GameAdapterProfileV2Materializer.FindRefusedSettings(
            package.Manifest,
            resolved.Profile.GameSettings);
        if (refused.Count is not 0)
        {
            throw new InvalidOperationException(
                GameAdapterSettingValueRefusedException.CreateMessage(refused));
        }
    }

    /// <summary>
    /// Prepares save data in a fixed order: shared game files, save-folder links, the starter
    /// world, the imported-subdirectory choice, and then the world-set initializer. The last step
    /// runs only when a save root declares that provider. The package may be null, which is why the
    /// manifest reads below are null-checked.
    /// </summary>
    private async Task EnsureReviewedSaveProviderReadyForStartAsync(
        ServerProfile profile,
        ResolvedGameAdapterRuntimeProfile resolved,
        CancellationToken cancellationToken)
    {
        var package = resolved.CompiledPackageV2;
        await EnsureSharedGameFilesReadyForStartAsync(
                profile,
                package,
                cancellationToken)
            .ConfigureAwait(false);
        if (SaveFolderLinker.Declares(package))
        {
            EnsureSaveFoldersLinked(profile, package, cancellationToken);
        }
        if (PortableStarterWorldInitializer.Declares(package))
        {
            await PlaceStarterWorldAsync(
                    profile,
                    package,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        if (package is not null
            && package.Manifest.SaveData.Roots.Any(root => root.SelectImportedSubdirectory))
        {
            PortableSaveDirectoryChoices.RequireConfigured(_paths, resolved, cancellationToken);
        }
        if (package is null
            || !package.Manifest.SaveData.Roots.Any(
                root => root.Provider == PeldedexPackageSaveProviderKind.StarRuptureWorldSet))
        {
            return;
        }
        // A fresh initializer is built for each call, with the four trailing arguments passed as
        // null.
        await new StarRuptureStarterWorldInitializer(
                _paths,
                _untrackedGameProcessQuery,
                null,
                null,
                null,
                null)
            .EnsureReadyAsync(profile, package, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Measures a launched process and returns its verified executable path. HasExited is checked
    /// both before and after the query, so a process that exits during measurement is refused
    /// rather than trusted.
    /// </summary>
    private static async Task<string> GetSignedAdapterProcessExecutablePathAsync(
        Process process,
        GameAdapterV2ProcessLaunchPlan plan,
        CancellationToken cancellationToken)
    {
        // Holding the process handle keeps its identity from being reused
        // while the launch identity is measured.
        _ = process.SafeHandle;
        if (process.HasExited)
        {
            throw new InvalidOperationException(
                "The signed game process exited before its launch identity was verified.");
        }

        // Process.StartTime is local time. Converting it to UTC yields a DateTimeOffset with a
        // zero offset, which the identity check requires.
        var started = new DateTimeOffset(process.StartTime.ToUniversalTime());
        var measured = await new WindowsRunningGameProcessQuery()
            .QueryAsync(process.Id, cancellationToken)
            .ConfigureAwait(false);
        var executablePath = RequireSignedAdapterStartedExecutable(
            plan,
            process.Id,
            started,
            measured);
        if (process.HasExited)
        {
            throw new InvalidOperationException(
                "The signed game process exited while its launch identity was being verified.");
        }

        return executablePath;
    }

    /// <summary>
    /// Accepts the measurement only when the PID is positive, the start instant is non-default and
    /// in UTC, the query found a snapshot with the same PID and UTC start instant, and the snapshot
    /// path is fully qualified and trusted for the plan. For example, PID 4120 started at 10:00:00Z
    /// passes only against a snapshot with PID 4120 and exactly that start time.
    /// </summary>
    internal static string RequireSignedAdapterStartedExecutable(
        GameAdapterV2ProcessLaunchPlan plan,
        int processId,
        DateTimeOffset started,
        RunningGameProcessQueryResult measured)
    {
        // DateTimeOffset equality compares instants and ignores the offset, so the zero-offset
        // conditions are tested separately from the start-time comparison.
        if (processId <= 0
            || started == default
            || started.Offset != TimeSpan.Zero
            || measured.Outcome != RunningGameProcessQueryOutcome.Found
            || measured.Snapshot is not { } snapshot
            || snapshot.ProcessId != processId
            || snapshot.StartedAtUtc != started
            || snapshot.StartedAtUtc.Offset != TimeSpan.Zero
            || string.IsNullOrWhiteSpace(snapshot.ExecutablePath)
            || !Path.IsPathFullyQualified(snapshot.ExecutablePath)
            || !WindowsGameProcessStopper.IsTrustedV2RuntimeExecutable(
                plan,
                snapshot.ExecutablePath))
        {
            throw new InvalidDataException(
                "The measured process identity does not match the retained PID, start time and signed executable set.");
        }

        return Path.GetFullPath(snapshot.ExecutablePath);
    }

    /// <summary>
    /// Polls every 250 ms for the managed process the launcher hands off to. It returns the opened
    /// process, or null if the launcher exits first or the deadline passes.
    /// </summary>
    private async Task<Process?> WaitForSchemaV2LauncherHandoffAsync(
        Process launcher,
        GameAdapterV2ProcessRuntime processRuntime,
        GameAdapterV2ProcessLaunchPlan plan,
        DateTimeOffset launchIntentAtUtc,
        CancellationToken cancellationToken)
    {
        // The deadline counts from the launch intent, not from this call. With a 30 s timeout and
        // a call made 5 s after the intent, about 25 s of polling remain.
        var deadline = launchIntentAtUtc + plan.LauncherHandoffTimeout;
        // Only file names without extensions are kept, because ProcessName has no extension. For
        // example, "C:\Srv\Game-Shipping.exe" becomes "Game-Shipping", compared ignoring case.
        var candidateNames = plan.ManagedExecutablePaths
            .Concat(plan.AuxiliaryExecutablePaths)
            .Select(Path.GetFileNameWithoutExtension)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        while (_time.GetUtcNow() <= deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var candidates = new List<GameAdapterV2ProcessCandidate>();
            // Every enumerated process is disposed, including skipped ones. A candidate whose main
            // module is unavailable is added with an empty path.
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    if (candidateNames.Contains(process.ProcessName))
                    {
                        candidates.Add(new GameAdapterV2ProcessCandidate(
                            process.Id,
                            new DateTimeOffset(process.StartTime.ToUniversalTime()),
                            process.MainModule?.FileName ?? string.Empty));
                    }
                }
                catch (InvalidOperationException)
                {
                    // The process exited while it was being inspected.
                }
                catch (Win32Exception)
                {
                    // The process cannot be inspected by this service.
                }
                finally
                {
                    process.Dispose();
                }
            }

            // Which candidate counts as the managed process is decided by processRuntime, using
            // the launch intent time and the launcher's PID.
            var selected = processRuntime.SelectManagedProcess(
                plan,
                launchIntentAtUtc,
                launcher.Id,
                candidates);
            if (selected is not null)
            {
                try
                {
                    // An ArgumentException means the selected PID is gone, and the loop simply
                    // tries again on the next poll.
                    return Process.GetProcessById(selected.ProcessId);
                }
                catch (ArgumentException)
                {
                    // The selected process exited before it could be opened.
                }
            }

            // The launcher is checked after selection, so a child found in the same pass is still
            // returned even if the launcher has just exited.
            if (launcher.HasExited)
            {
                return null;
            }

            // Cancellation during the delay throws instead of returning null.
            await Task.Delay(TimeSpan.FromMilliseconds(250), cancellationToken)
                .ConfigureAwait(false);
        }

        // Reached once the current time passes the deadline without a selection.
        return null;
    }
}
