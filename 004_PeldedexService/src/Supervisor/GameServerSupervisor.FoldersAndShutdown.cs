/*
 * Part of the game-server supervisor. It sets up and removes a profile's on-disk links: declared
 * save folders, a starter world that comes with the game package, and game files shared with a
 * first server. It also runs the shutdown paths. Shutdown either stops every game or leaves
 * verified running games behind for an update handoff; both routes first reserve shutdown on
 * _maintenanceGate, then take the _commands and/or _lifecycle semaphores before re-checking state.
 * Stall observation compares a per-boundary detector's warning before and after each sample, so
 * alerts are raised and cleared once per transition.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;
using Peldedex.Service.GameAdapters;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Supervisor;

internal sealed partial class GameServerSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Links every save folder the package manifest declares for this profile and records each
    /// report the linker yields in SaveFolderLinkScope. Outcomes other than Linked are only logged,
    /// with both the game-side and Data-side paths, and do not stop the caller.
    /// </summary>
    private void EnsureSaveFoldersLinked(
        ServerProfile profile,
        Peldedex.Core.Packages.CompiledGameAdapterPackageV2 package,
        CancellationToken cancellationToken)
    {
        Service.SaveFolders.SaveFolderLinker linker = new(
            _paths,
            Core.SaveTransfer.ClientUserFolders.Current());
        var links = package.Manifest.SaveData.LinkedFolders;
        // The Data-side paths of all declared links are computed up front because the signed-save
        // writer guard below is built over them before any linking starts.
        var sources = links
            .Select(link => linker.DataPath(link, profile.Id))
            .ToArray();
        // The guard is built from the paths, the package, the untracked-process query and those
        // data paths, and is handed to EnsureLinked as its allowOff argument.
        var allowOff = Backups.SignedSaveWriterGuard.Create(_paths, package, _untrackedGameProcessQuery, sources);
        foreach (var report in linker.EnsureLinked(profile.Id, package.Manifest.PackageId, links, profile.GameSettings, allowOff, Service.SaveFolders.SaveFolderLinkScope.Steps, cancellationToken))
        {
            Service.SaveFolders.SaveFolderLinkScope.Record(report);
            if (report.Outcome != Service.SaveFolders.SaveFolderLinkOutcome.Linked)
            {
                // Single throws when a report's LinkId matches zero or several declared links, so
                // each report must name exactly one declared link.
                var link = links.Single(link => link.Id == report.LinkId);
                _logger.LogWarning("Save folder {LinkId} of profile {ProfileId}: {Outcome}. Game path {GamePath}, Data path {DataPath}",
                    report.LinkId, profile.Id, report.Outcome, linker.GamePath(link, profile.GameSettings), linker.DataPath(link, profile.Id));
            }
        }
    }

    /// <summary>
    /// The initializer resolves its boundary through a PortableSaveProvider. When it reports that a
    /// world was placed, a "starter-world" report with outcome Linked is recorded next to the
    /// folder-link reports and a warning is logged. When it returns false, nothing is recorded or
    /// logged.
    /// </summary>
    private async Task PlaceStarterWorldAsync(
        ServerProfile profile,
        Peldedex.Core.Packages.CompiledGameAdapterPackageV2 package,
        CancellationToken cancellationToken)
    {
        var boundaryResolver = new Backups.PortableSaveProvider(_paths, _runtimeProfileResolver, _untrackedGameProcessQuery);
        var initializer = new Games.PortableStarterWorldInitializer(_paths, boundaryResolver.ResolveAsync);
        var placed = await initializer.EnsureReadyAsync(
            profile, package, Service.SaveFolders.SaveFolderLinkScope.Steps, cancellationToken).ConfigureAwait(false);
        if (placed)
        {
            Service.SaveFolders.SaveFolderLinkScope.Record(new Service.SaveFolders.SaveFolderLinkReport(
                "starter-world", Service.SaveFolders.SaveFolderLinkOutcome.Linked,
                "Placed the starter world that comes with the game in this server's Data folder."));
            _logger.LogWarning("Placed the starter world of package {PackageId} for profile {ProfileId}",
                package.Manifest.PackageId, profile.Id);
        }
    }

    private void RemoveSaveFolderLinks(
        ServerProfile profile,
        Peldedex.Core.Packages.CompiledGameAdapterPackageV2 package)
    {
        // Packages that declare no linked save folders return here, before any linker is built.
        // The count that RemoveLinks returns is only logged.
        if (!Service.SaveFolders.SaveFolderLinker.Declares(package))
        {
            return;
        }

        var removed = new Service.SaveFolders.SaveFolderLinker(_paths, Core.SaveTransfer.ClientUserFolders.Current()).RemoveLinks(profile.Id, package.Manifest.SaveData.LinkedFolders);
        _logger.LogWarning("Removed {Count} save-folder link(s) of profile {ProfileId}", removed, profile.Id);
    }

    /// <summary>
    /// Each read of this property builds a new store over _paths with nothing cached, so each
    /// method reads it once into a local and uses that one object throughout.
    /// </summary>
    private Peldedex.Service.Packages.SharedGameFilesStore SharedGameFiles => new(_paths);

    /// <summary>
    /// Only a non-built package, a profile with an install copy and an existing shared-files record
    /// reach the sync below; every other case returns without doing anything.
    /// </summary>
    private async Task EnsureSharedGameFilesReadyForStartAsync(
        ServerProfile profile,
        Peldedex.Core.Packages.CompiledGameAdapterPackageV2? package,
        CancellationToken cancellationToken)
    {
        var store = SharedGameFiles;
        // Built packages are handled by EnsureBuiltServerCurrentAsync, so they are
        // skipped here.
        if (Peldedex.Core.Packages.GameAdapterBuiltServerFolder.IsBuilt(package?.Manifest))
        {
            return;
        }

        // A missing package, a profile without InstallCopy, or no stored shared-files record means
        // this server shares no files, so the start proceeds untouched.
        if (package is not { } gamePackage || profile.InstallCopy is null || store.Read(profile.Id) is not { } record)
        {
            return;
        }

        // A record still exists but the manifest no longer declares SharedFiles, so the start is
        // refused instead of syncing against a package that forbids sharing.
        if (gamePackage.Manifest.Distribution.SharedFiles is null)
        {
            throw new InvalidOperationException(
                $"{profile.DisplayName} shares the first server's game files, but this game's package no longer allows that. Remove this server and add it again.");
        }
        var existing = await _profiles.ListAsync(cancellationToken).ConfigureAwait(false);
        var first = Service.Packages.SharedGameFilesServers.FirstServerOf(existing, profile);
        // FirstServerOf may return null; the installation check is then skipped and the sync goes
        // ahead.
        if (first is not null && await _installationStore.GetAsync(first.Id, cancellationToken).ConfigureAwait(false)
            is { State: GamePackageInstallationState.Installing })
        {
            throw new InvalidOperationException(
                $"{profile.DisplayName} shares {first.DisplayName}'s game files, which are being installed or updated. Start it when that has finished.");
        }

        var plan = Peldedex.Service.Packages.SharedGameFilesPlan.For(_paths, gamePackage.Manifest);
        // Sync is called with null as its fifth argument. Only the second element of the returned
        // tuple, the change summary, is used.
        var force = Peldedex.Service.Packages.SharedGameFilesEngine.Sync(_paths, plan, record, store, null, cancellationToken).Item2;
        // Example: Changed false and FilesKept 0 returns here, with no manifest copy and no log.
        // Changed false with FilesKept 3 continues.
        if (!force.Changed && force.FilesKept == 0)
        {
            return;
        }

        // An app id that is missing or 0 skips the manifest copy. Otherwise the candidate paths
        // are tried in order and the first existing file is passed; if none exists, null is
        // passed.
        if (profile.Package.Distribution.SteamAppId is { } appId and not 0)
        {
            Peldedex.Service.Packages.SharedGameFilesEngine.CopySteamManifest(
                plan,
                Peldedex.Service.SteamCmd.SteamCmdInstallationCoordinator.SteamAppManifestCandidates(_paths, plan.BaseRelativePath, appId)
                    .FirstOrDefault(File.Exists));
        }

        _logger.LogWarning(
            "Shared game files of profile {ProfileId} were brought up to date before its start: {LinksMade} links made, {LinksRemoved} removed, {FilesCopied} files copied, {FilesRemoved} removed, {FilesKept} kept",
            profile.Id, force.LinksMade, force.LinksRemoved, force.FilesCopied, force.FilesRemoved, force.FilesKept);
    }

    /// <summary>
    /// Builds the exception but does not throw it; the caller throws it, keeping inner as the
    /// cause. The message lists the package's shared folders, or nothing when none are declared.
    /// </summary>
    private static InvalidOperationException BuiltDownloadChanged(
        ServerProfile profile, Peldedex.Core.Packages.CompiledGameAdapterPackageV2 package, string changedPath, Exception? inner) => new InvalidOperationException(
        $"{changedPath} in {profile.DisplayName}'s verified game files was changed, added or removed, so Peldedex did not start it. " +
        $"Files saved in its linked folders ({string.Join(", ", package.Manifest.Distribution.SharedFiles?.Folders ?? Array.Empty<string>())}) change those game files. " +
        "Put the original back, or back up its worlds, remove the server and add it again.", inner);

    /// <summary>
    /// Refuses to remove a server while other servers still share its game files. The wording
    /// differs for one sharer and for several, and either message states that nothing was removed.
    /// </summary>
    private async Task EnsureNoServerSharesGameFilesOfAsync(ServerProfile profile, CancellationToken cancellationToken)
    {
        var store = SharedGameFiles;
        var profiles = await _profiles.ListAsync(cancellationToken).ConfigureAwait(false);
        var sharing = Service.Packages.SharedGameFilesServers.SharingWith(store, profiles, profile);
        if (sharing.Count == 0)
        {
            return;
        }

        var names = string.Join(", ", sharing.Select(other => other.DisplayName));
        throw new InvalidOperationException(sharing.Count == 1
            ? $"{names} shares this server's game files. Remove it first, then this server. Nothing was removed."
            : $"These servers share this server's game files: {names}. Remove them first, then this server. Nothing was removed.");
    }

    /// <summary>
    /// The links removed span the folders listed in the stored record plus the folders the current
    /// manifest declares, so folders the manifest has since dropped are still covered. Concat does
    /// not remove duplicates.
    /// </summary>
    private void RemoveSharedGameFileLinks(
        ServerProfile profile,
        Peldedex.Core.Packages.CompiledGameAdapterPackageV2? package,
        List<string> removalPlan)
    {
        var store = SharedGameFiles;
        // With no record, nothing is unlinked and nothing is added to removalPlan.
        if (store.Read(profile.Id) is not { } record)
        {
            return;
        }

        var folders = record.Folders.Concat(package?.Manifest.Distribution.SharedFiles?.Folders ?? Array.Empty<string>());
        var removed = Peldedex.Service.Packages.SharedGameFilesEngine.RemoveLinks(_paths, profile.Package.Distribution.InstallDirectoryRelativePath, folders);
        // The record file is not deleted here; its path is appended to removalPlan for the caller
        // to act on.
        removalPlan.Add(store.PathFor(profile.Id));
        _logger.LogWarning("Removed {Count} shared game file link(s) of profile {ProfileId}", removed, profile.Id);
    }

    private async Task RecoverSharedGameFilesAsync(CancellationToken cancellationToken)
    {
        var profiles = await _profiles.ListAsync(cancellationToken).ConfigureAwait(false);
        // The linker passed to recovery is rooted at ProfilesDirectory, unlike the linkers built
        // elsewhere in this file.
        var recovered = Peldedex.Service.Packages.SharedGameFilesRecovery.RecoverLeftovers(_paths, profiles, _logger, new Peldedex.Service.SaveFolders.SaveFolderLinker(_paths, Core.SaveTransfer.ClientUserFolders.Current(), profilesRoot: _paths.ProfilesDirectory));
        _logger.LogWarning("File-move recovery: {Recovered} competing copy/copies set back aside", recovered);
    }

    /// <summary>
    /// The first gate check fails fast without the lock. Under _lifecycle, each profile for which
    /// RequireConsoleOwnerSafeToLeaveIfSelectedAsync returns true needs no more checks here; every
    /// other profile must be authoritatively stopped, or an exception names it.
    /// </summary>
    public async Task EnsureSafeToShutdownAsync(CancellationToken cancellationToken)
    {
        if (_maintenanceGate.HasActiveMaintenanceOperations)
        {
            throw new InvalidOperationException("Peldedex is performing a server maintenance operation. Wait for it to finish before exiting Peldedex.");
        }

        await EnsureInitializedAsync(cancellationToken);
        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            // A reservation can win between these checks without owning _lifecycle, so the
            // decision and terminal audit are still repeated after the final lock below.
            if (_maintenanceGate.HasActiveMaintenanceOperations)
            {
                throw new InvalidOperationException("Peldedex is performing a server maintenance operation. Wait for it to finish before exiting Peldedex.");
            }

            var oldProfiles = await _profiles.ListAsync(cancellationToken);
            foreach (var storedProfile in oldProfiles)
            {
                var profile = await ResolveRuntimeProfileAsync(storedProfile, cancellationToken).ConfigureAwait(false);
                if (!await RequireConsoleOwnerSafeToLeaveIfSelectedAsync(profile, cancellationToken).ConfigureAwait(false))
                {
                    // A profile held by save-publication recovery is judged by its persisted
                    // runtime state, with a missing state treated as Stopped, instead of by
                    // inventory, and is then skipped.
                    if (_savePublicationRecovery?.IsHeld(storedProfile.Id) ?? false)
                    {
                        var held = await _runtimeStates.GetAsync(storedProfile.Id, cancellationToken).ConfigureAwait(false)
                            ?? ServerStatus.Stopped(storedProfile.Id);
                        if (!IsAuthoritativelyStopped(held))
                        {
                            throw new InvalidOperationException("A save-recovery-held server still has process identity evidence; stop it safely before exiting.");
                        }
                        continue;
                    }

                    // Inventory is read while _lifecycle is held, so a start or stop cannot change
                    // the state between the read and the check.
                    var status = await GetSchemaV2InventoryUnderLifecycleAsync(profile, cancellationToken).ConfigureAwait(false);
                    if (!IsAuthoritativelyStopped(status))
                    {
                        throw new InvalidOperationException(
                            $"Stop every managed server before exiting Peldedex. {profile.DisplayName} is currently {status.State.ToString().ToLowerInvariant()}.");
                    }
                }
            }
        }
        finally { _lifecycle.Release(); }
    }

    internal Task PrepareToStopGamesAndShutdownAsync(CancellationToken cancellationToken)
    {
        return PrepareShutdownAsync(ShutdownReservationMode.StopGames, cancellationToken);
    }

    /// <summary>
    /// Console owners are checked before the shutdown reservation, so the reservation is made only
    /// when that check does not throw.
    /// </summary>
    internal async Task PrepareToLeaveGamesRunningForUpdateAsync(CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        await RequireConsoleOwnersSafeForUpdateAsync(cancellationToken).ConfigureAwait(false);
        await PrepareShutdownAsync(ShutdownReservationMode.LeaveGamesRunningForUpdate, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Initialization must finish before the gate reservation, so both public prepare paths share
    /// this order.
    /// </summary>
    private async Task PrepareShutdownAsync(ShutdownReservationMode mode, CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        await _maintenanceGate.ReserveShutdown(mode).ConfigureAwait(false);
    }

    /// <summary>
    /// Once shutdown is reserved, the caller's token is no longer used. Every later await uses
    /// CancellationToken.None so that stopping cannot be abandoned halfway, and _commands is held
    /// for the whole stop.
    /// </summary>
    internal async Task StopAllGamesForShutdownAsync(CancellationToken cancellationToken)
    {
        await PrepareToStopGamesAndShutdownAsync(cancellationToken).ConfigureAwait(false);
        await _commands.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            var profiles = await _profiles.ListAsync(CancellationToken.None).ConfigureAwait(false);
            foreach (var profile in profiles)
            {
                var selectedProfile = await ResolveRuntimeProfileAsync(profile, CancellationToken.None).ConfigureAwait(false);
                // Console-owner profiles are stopped when their own status is anything but Stopped
                // and are then re-checked. Other profiles are stopped unless authoritatively
                // stopped, so a Stopped status with a stale pid still triggers StopOperationAsync.
                if (await IsConsoleOwnerProfileAsync(selectedProfile, CancellationToken.None).ConfigureAwait(false))
                {
                    if ((await GetConsoleOwnerStatusAsync(selectedProfile, CancellationToken.None).ConfigureAwait(false)).State != ServerState.Stopped)
                    {
                        await StopOperationAsync(profile.Id, CancellationToken.None).ConfigureAwait(false);
                    }
                    await RequireConsoleOwnerSafeToLeaveIfSelectedAsync(selectedProfile, CancellationToken.None).ConfigureAwait(false);
                }
                else if (!IsAuthoritativelyStopped(await GetStatusAsync(profile.Id, CancellationToken.None).ConfigureAwait(false)))
                {
                    await StopOperationAsync(profile.Id, CancellationToken.None).ConfigureAwait(false);
                }
            }

            // Any stored update handoff is deleted because this path stops the games instead of
            // handing them over.
            _updateHandoffStore.Delete();
            // Observers get 15 seconds to detach. On timeout the exception is thrown while the
            // finally block still releases _commands.
            if (!await DetachExitObserversAsync(TimeSpan.FromSeconds(15)).ConfigureAwait(false))
            {
                throw new TimeoutException(
                    "Peldedex stopped the managed games but could not detach every process observer within the bounded shutdown window. Service remains open and quiesced; retry after the observer finishes detaching.");
            }
        }
        finally { _commands.Release(); }
    }

    /// <summary>
    /// Locks are taken in the order _commands then _lifecycle, matching
    /// StopAllGamesForShutdownAsync, which holds _commands alone. Each verified candidate's status
    /// is saved, then the whole list goes to the handoff store. An empty list still commits.
    /// </summary>
    internal async Task CommitLeaveGamesRunningForUpdateAsync(CancellationToken cancellationToken)
    {
        await PrepareToLeaveGamesRunningForUpdateAsync(cancellationToken).ConfigureAwait(false);
        await _commands.WaitAsync(CancellationToken.None).ConfigureAwait(false);
        try
        {
            await _lifecycle.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                var candidates = await VerifyUpdateHandoffCandidatesCoreAsync().ConfigureAwait(false);
                foreach (var candidate in candidates)
                {
                    await _runtimeStates.SaveAsync(candidate, CancellationToken.None).ConfigureAwait(false);
                }
                await _updateHandoffStore.SaveAsync(candidates, CancellationToken.None).ConfigureAwait(false);
                // The commit flag is set and _observerShutdown is cancelled only after both saves
                // succeed; a failed save leaves the handoff uncommitted.
                _updateHandoffCommitted = true;
                _observerShutdown.Cancel();
                _logger.LogInformation("Committed a same-root Service update handoff for {RunningCount} verified game process(es)", candidates.Count);
                return;
            }
            finally { _lifecycle.Release(); }
        }
        finally
        {
            _commands.Release();
        }
    }

    /// <summary>
    /// Running games whose persisted identity (pid, start time, executable, this portable root) is
    /// complete and still verified against the live process qualify. Anything that fails a step is
    /// skipped, so an empty list is a valid result.
    /// </summary>
    private async Task<IReadOnlyList<ServerStatus>> VerifyUpdateHandoffCandidatesCoreAsync()
    {
        var profiles = await _profiles.ListAsync(CancellationToken.None).ConfigureAwait(false);
        var candidates = new List<ServerStatus>();
        foreach (var profile in profiles)
        {
            var status = await _runtimeStates.GetAsync(profile.Id, CancellationToken.None).ConfigureAwait(false)
                ?? ServerStatus.Stopped(profile.Id);
            // Example: State Running, DesiredState Running, pid and start time present, an
            // executable path, and a root that differs from RootDirectory only in letter case all
            // pass to verification. A Running state with DesiredState Stopped is skipped.
            if (status.State is not ServerState.Running
                || status.DesiredState is not DesiredServerState.Running
                || !status.ProcessId.HasValue || !status.ProcessStartedAtUtc.HasValue
                || status.ExecutablePath is null
                || !string.Equals(status.PortableRootPath, _paths.RootDirectory, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Statuses that pass the stored-field checks still go to the live-process verifier;
            // only a verified identity is kept.
            var identity = await _runningProcessVerifier.VerifyAsync(profile, status, CancellationToken.None).ConfigureAwait(false);
            if (identity.IsVerified)
            {
                candidates.Add(status);
            }
        }

        return candidates;
    }

    /// <summary>
    /// EnsureSafeToShutdownAsync releases _lifecycle before it returns, so the same checks are
    /// repeated here under a fresh lock. CommitStopGamesShutdown runs only when every profile has
    /// passed, while the lock is still held.
    /// </summary>
    internal async Task CommitSafeShutdownAsync(CancellationToken cancellationToken)
    {
        await EnsureSafeToShutdownAsync(cancellationToken).ConfigureAwait(false);
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var profiles = await _profiles.ListAsync(cancellationToken).ConfigureAwait(false);
            foreach (var storedProfile in profiles)
            {
                var profile = await ResolveRuntimeProfileAsync(storedProfile, cancellationToken).ConfigureAwait(false);
                if (!await RequireConsoleOwnerSafeToLeaveIfSelectedAsync(profile, cancellationToken).ConfigureAwait(false))
                {
                    if (_savePublicationRecovery?.IsHeld(storedProfile.Id) ?? false)
                    {
                        var held = await _runtimeStates.GetAsync(storedProfile.Id, cancellationToken).ConfigureAwait(false)
                            ?? ServerStatus.Stopped(storedProfile.Id);
                        if (!IsAuthoritativelyStopped(held))
                        {
                            throw new InvalidOperationException("A save-recovery-held server still has process identity evidence; stop it safely before exiting.");
                        }
                        continue;
                    }
                    var status = await GetSchemaV2InventoryUnderLifecycleAsync(profile, cancellationToken).ConfigureAwait(false);
                    if (!IsAuthoritativelyStopped(status))
                    {
                        throw new InvalidOperationException(
                            $"Stop every managed server before exiting Peldedex. {profile.DisplayName} is currently {status.State.ToString().ToLowerInvariant()}.");
                    }
                }
            }
            _maintenanceGate.CommitStopGamesShutdown();
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// A replacement shutdown goes through exactly the same checks and commit as a safe shutdown.
    /// </summary>
    internal Task CommitSafeReplacementShutdownAsync(CancellationToken cancellationToken)
    {
        return CommitSafeShutdownAsync(cancellationToken);
    }

    /// <summary>
    /// Only the state is tested here. IsAuthoritativelyStopped adds the process and provisioning
    /// evidence checks on top of it.
    /// </summary>
    internal static bool IsSafeStateForShutdown(ServerState state) =>
        state is ServerState.Stopped or ServerState.Updating;

    /// <summary>
    /// Updating counts as safe only when no process, executable, portable root or provisioning
    /// evidence remains. A Stopped state with a stale pid fails this test.
    /// </summary>
    internal static bool IsAuthoritativelyStopped(ServerStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        // Example: Stopped with ProcessId 1234 returns false. Updating with every evidence field
        // null and ProvisioningKind None returns true. Running always returns false.
        return IsSafeStateForShutdown(status.State)
            && status.ProcessId is null
            && status.ProcessStartedAtUtc is null
            && status.ExecutablePath is null
            && status.PortableRootPath is null
            && status.ProvisioningKind == ServerProvisioningKind.None
            && status.ProvisioningStartedAtUtc is null;
    }

    /// <summary>
    /// Both wrappers return the gate's disposable, so a maintenance operation or operator command
    /// lasts until the caller disposes it.
    /// </summary>
    private IDisposable BeginMaintenanceOperation() => _maintenanceGate.BeginMaintenanceOperation();

    private IDisposable BeginOperatorLifecycleCommand()
        => _maintenanceGate.BeginOperatorLifecycleCommand();

    internal bool ShutdownRequested => IsShutdownRequested();

    private bool IsShutdownRequested() => _maintenanceGate.IsShutdownRequested;

    /// <summary>
    /// A timeout of zero or less throws. _observerShutdown is cancelled first so that observers can
    /// finish, then the distinct observer tasks are awaited; Distinct collapses the same task
    /// stored under several keys.
    /// </summary>
    private async Task<bool> DetachExitObserversAsync(TimeSpan timeout)
    {
        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }
        _observerShutdown.Cancel();
        var observers = _exitObservers.Values.Distinct().ToArray();
        if (observers.Length == 0)
        {
            return true;
        }

        var completion = Task.WhenAll(observers);
        // On timeout the delay task is left running and false is returned, and _exitObservers is
        // not cleared.
        if (await Task.WhenAny(completion, Task.Delay(timeout)).ConfigureAwait(false) != completion)
        {
            _logger.LogWarning(
                "Timed out after {TimeoutSeconds} seconds while detaching game-process observers; Service teardown will leave their synchronization objects undisposed rather than block the update",
                timeout.TotalSeconds);
            return false;
        }

        try
        {
            // A faulted observer is only logged, not rethrown, so detaching still counts as done
            // and the dictionary is cleared.
            await completion.ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "A game-process observer faulted while Service detached for shutdown");
        }
        _exitObservers.Clear();
        return true;
    }

    private Peldedex.Core.Runtime.GameStallWarning? ObserveStall(
        ServerProfile profile,
        Peldedex.Core.Packages.CompiledGameAdapterPackageV2? package,
        GameAdapterV2RunProbeBoundary boundary,
        GameAdapterV2ProbeEvaluation evaluation,
        DateTimeOffset sampledAt)
    {
        // The package is assumed non-null here. Rules that are null or empty return null before
        // any detector is created.
        var rules = package!.Manifest.StallRules;
        if (rules is not { Count: > 0 })
        {
            return null;
        }

        GameStallWarning? previous, current;
        // Under StallGate the detector is created on first use, and the previous warning is read
        // just before Observe, so concurrent samples on one boundary see consistent transitions.
        lock (boundary.StallGate)
        {
            // One detector per boundary lifetime.
            boundary.StallDetector ??= new GameStallDetector(rules);
            previous = boundary.StallDetector.Current;
            current = boundary.StallDetector.Observe(sampledAt, evaluation.StallCounts);
        }

        // Only transitions alert: no warning to a warning starts an alert, and a warning to none
        // clears it. Warning to warning returns current with no notification. The notify and
        // history calls are not awaited.
        if (previous is null && current is not null)
        {
            _logger.LogWarning("Stall detected for {PackageId} profile {ProfileId}: {Summary}",
                profile.Package.PackageId, profile.Id, current.Summary);
            NotifyUnexpectedExitAsync(profile, FormatStallStarted(
                profile.DisplayName, current, IsConsoleStall(rules, current)), Discord.DiscordAlert.Warning);
            _historyRecorder?.RecordStallStartedAsync(profile.Id, profile.DisplayName, profile.Package.PackageId,
                current.SinceUtc, string.Join(", ", current.Tripped.Select(reading => reading.DisplayName)));
        }
        else if (previous is not null && current is null)
        {
            _logger.LogInformation("Stall cleared for {PackageId} profile {ProfileId}", profile.Package.PackageId, profile.Id);
            NotifyUnexpectedExitAsync(profile, FormatStallCleared(
                profile.DisplayName, IsConsoleStall(rules, previous)), Discord.DiscordAlert.Resolved);
            _historyRecorder?.RecordStallClearedAsync(profile.Id, previous.SinceUtc, sampledAt);
        }
        return current;
    }

    /// <summary>
    /// The stall counts as a console stall only when every tripped reading matches a rule with a
    /// ProbeId. A reading with no matching rule makes it false, and an empty Tripped list makes it
    /// true.
    /// </summary>
    private static bool IsConsoleStall(IReadOnlyList<Peldedex.Core.Packages.GameAdapterStallRuleDefinition> rules, Peldedex.Core.Runtime.GameStallWarning warning)
        => warning.Tripped.All(reading => rules.Any(rule => rule.Id == reading.RuleId && rule.ProbeId is not null));

    /// <summary>
    /// The console flag only chooses the wording: a console that stopped answering, or a log
    /// showing the summary.
    /// </summary>
    internal static string FormatStallStarted(string serverName, Peldedex.Core.Runtime.GameStallWarning warning, bool console = false)
        => console
            ? $"{serverName} may be frozen. The server is still running, but its console has stopped answering ({warning.Summary}). Peldedex will not restart it on its own; restart it from Peldedex or the Remote Portal if players are stuck."
            : $"{serverName} may be unplayable. The server is still running, but its log shows {warning.Summary}. Peldedex will not restart it on its own; restart it from Peldedex or the Remote Portal if players are stuck.";

    internal static string FormatStallCleared(string serverName, bool console = false)
        => console
            ? $"{serverName}'s console is answering again. The stall warning has cleared."
            : $"{serverName}'s log is back to normal. The stall warning has cleared.";

    /// <summary>A start the Service makes itself, such as after maintenance, with no caller credential.</summary>
    public Task<ServerStatus> StartAsync(Guid profileId, CancellationToken cancellationToken)
        => StartAsync(profileId, transientPassword: null, cancellationToken);

    /// <summary>
    /// Callers with a credential never get desktop firewall changes through this overload; the flag
    /// is always passed as false.
    /// </summary>
    public async Task<ServerStatus> StartAsync(Guid profileId, string? transientPassword, CancellationToken cancellationToken)
        => await StartAsync(profileId, transientPassword, allowDesktopFirewallMutation: false, cancellationToken)
            .ConfigureAwait(false);
}
