/*
 * Applies signed adapter package updates to server profiles and builds status and telemetry
 * results for them. A package update either returns unchanged, converts a legacy profile, updates
 * a running server in place, or updates a stopped one. Every check runs before the profile is
 * saved and the profile's probe boundary is cleared. The catalog update path takes the per-profile
 * command semaphore and then the shared _lifecycle gate, in that order. Status and telemetry reads
 * wait on _lifecycle, but the snapshot variant only tries it and falls back to persisted state.
 * CPU percentages come from consecutive samples kept in _cpuSamples, and each full result is
 * recorded in _stableTelemetry for later reuse.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Peldedex.Core;
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;

namespace Peldedex.Service;

internal sealed partial class CoreKeeperSupervisor : IAsyncDisposable
    {
        internal async Task<ServerAdapterPackageUpdateResult> ApplyAdapterPackageUpdateAsync(Guid profileId, CompiledGameAdapterPackageV2 package, CancellationToken cancellationToken)
        {
            // The checks run inside ExecuteAdapterPackageMutationAsync, which supplies the current
            // profile, its status and the token, and whatever the lambda returns becomes the
            // result. Every throw below comes before PreserveOriginalAsync and SaveAsync, so the
            // exception messages can truthfully say nothing was changed.
            return await ExecuteAdapterPackageMutationAsync(profileId, async (current, status, token) =>
            {
                await RequireConsoleOwnerExternalMutationAsync(current, token).ConfigureAwait(false);
                var previous = current.Package.PackageVersion;
                var currentLineage = current.AdapterPackageV2;
                // Matching sequence and unsigned envelope hash identify the package already in
                // use, so the call returns previous → previous without touching status or storage.
                // This check still runs after the console-owner check.
                if (currentLineage is not null
                    && package.Manifest.Sequence == currentLineage.Sequence
                    && package.UnsignedEnvelopeSha256 == currentLineage.UnsignedEnvelopeSha256)
                {
                    return new ServerAdapterPackageUpdateResult(previous, previous,
                        $"No package update — already at {previous}.");
                }
                // Only schema 2 profiles are checked for pending save publications here. Schema 1
                // profiles are converted only when stopped, which the next check enforces.
                if (current.SchemaVersion == 2)
                {
                    await RequireSettledSavePublicationsBeforeAdapterUpdateAsync(current, token).ConfigureAwait(false);
                }
                var legacy = current.SchemaVersion == 1;
                // A legacy conversion requires an authoritative stop; starting, stopping and
                // running states are all rejected.
                if (legacy && !IsAuthoritativelyStopped(status))
                {
                    throw new InvalidOperationException("Stop this server before converting its legacy profile to a signed adapter. Settings, worlds and running processes were not changed.");
                }
                ServerProfile updated;
                if (legacy)
                {
                    updated = LegacyGameAdapterProfileMigration.Materialize(current, package);
                }
                else if (!GameAdapterProfileV2Updater.TryMaterializeCompatibleUpdate(
                    current, package, out updated, allowLiveRunningCandidate: true))
                {
                    throw new InvalidOperationException(
                        "The available package cannot safely preserve this server's settings and ports. No profile changes were applied.");
                }
                // The materialized profile is resolved and the console-owner check is repeated on
                // it, so both the old and the new profile must pass.
                updated = await ResolveRuntimeProfileAsync(updated, token).ConfigureAwait(false);
                await RequireConsoleOwnerExternalMutationAsync(updated, token).ConfigureAwait(false);
                // Live means Running with SignedAdapterV2 provisioning. Any other non-stopped
                // status falls through to the throw that asks the user to wait.
                var live = status.State == ServerState.Running
                    && status.ProvisioningKind == ServerProvisioningKind.SignedAdapterV2;
                if (live)
                {
                    // The running server's current compiled package is compared with the new
                    // package, so only changes that leave the launch, ports, firewall, save and
                    // process contract untouched can go through.
                    var currentRuntime = await cjj!.ResolveAsync(current, token).ConfigureAwait(false);
                    if (!GameAdapterProfileV2Updater.CanApplyWhileRunning(current, updated, currentRuntime.CompiledPackageV2, package))
                    {
                        throw new InvalidOperationException("This package changes the live launch, ports, firewall, save or process contract. It is downloaded and verified; stop this server before applying it. No game was stopped or changed.");
                    }
                    // The live process is checked against the updated profile, not the current
                    // one, before anything is saved.
                    var verification = await _runningProcessVerifier.VerifyAsync(updated, status, token).ConfigureAwait(false);
                    if (!verification.IsVerified)
                    {
                        throw new InvalidOperationException($"The running server could not be verified against the new signed package ({verification.Failure}). No profile changes were applied.");
                    }
                }
                else if (!IsAuthoritativelyStopped(status))
                {
                    throw new InvalidOperationException("Wait until the server finishes starting, stopping or updating before changing its package.");
                }
                if (legacy)
                {
                    // The original legacy profile is kept before the converted one is saved. This
                    // is the recovery copy named in the result message.
                    await LegacyGameAdapterProfileMigration.PreserveOriginalAsync(ciu!, current, token).ConfigureAwait(false);
                }
                await civ!.SaveAsync(updated, token).ConfigureAwait(false);
                // The probe boundary is cleared after saving, so later probes for this profile are
                // not bound to the old package.
                _packageV2ProbeBoundaries.Remove(profileId);
                return new ServerAdapterPackageUpdateResult(previous, updated.Package.PackageVersion,
                    $"Signed package updated: {previous} → {updated.Package.PackageVersion}. "
                    + (legacy ? "Legacy profile converted with an original-profile recovery copy. " : "")
                    + (live ? "Server left running without a restart. Native game-configuration changes apply on the next start. " : "")
                    + "Settings and ports were preserved. Steam game files were not updated.");
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Unlike the explicit update, this returns false for a held profile, a non-schema-2
        /// profile, an incompatible or unsettled candidate, or a failed process check. It throws
        /// only for a missing profile or a missing resolver. Live running candidates are refused at
        /// materialization, and the catalog metadata of the installed version must also allow the
        /// change.
        /// </summary>
        internal async Task<bool> ApplyCompatibleCatalogPackageUpdateAsync(
            Guid profileId, CompiledGameAdapterPackageV2 next, CancellationToken cancellationToken)
        {
            using var maintenance = BeginMaintenanceOperation();
            // GetOrAdd gives each profile id one semaphore with a count of one, so commands that
            // take it run one at a time for that profile. It is taken before _lifecycle and
            // released after it.
            var command = _profileCommands.GetOrAdd(profileId, _ => new SemaphoreSlim(1, 1));
            await command.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
                try
                {
                    if (cjk?.IsHeld(profileId) == true)
                    {
                        return false;
                    }
                    // Unlike the eligibility checks, a missing profile is an error rather than a
                    // false result.
                    var stored = await civ!.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
                        ?? throw new KeyNotFoundException("The requested server profile was not found.");
                    ServerProfileValidator.ValidateAndThrow(stored);
                    if (stored.SchemaVersion != 2 || stored.AdapterPackageV2 is not { } currentLineage
                        || !GameAdapterProfileV2Updater.TryMaterializeCompatibleUpdate(stored, next, out var updated, allowLiveRunningCandidate: false))
                    {
                        return false;
                    }
                    var resolver = cjj
                        ?? throw new InvalidOperationException("Catalog repair requires the exact installed adapter resolver.");
                    // Metadata is resolved for the package id and version already stored, together
                    // with the stored lineage. CanApplyCatalogMetadataUpdate can then compare the
                    // installed package against next.
                    var current = await resolver.ResolveRetainedPackageMetadataAsync(
                        stored.Package.PackageId, stored.Package.PackageVersion,
                        currentLineage, cancellationToken).ConfigureAwait(false);
                    if (!GameAdapterProfileV2Updater.CanApplyCatalogMetadataUpdate(stored, updated, current, next))
                    {
                        return false;
                    }
                    var status = await ciw!.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
                    // A null status returns false. Otherwise only an authoritative stop, or
                    // Running with SignedAdapterV2 provisioning, may continue.
                    if (status is null || (!IsAuthoritativelyStopped(status)
                        && (status.State != ServerState.Running || status.ProvisioningKind != ServerProvisioningKind.SignedAdapterV2)))
                    {
                        return false;
                    }
                    var selected = await resolver.ResolveAsync(updated, cancellationToken).ConfigureAwait(false);
                    // The hold guard checks the resolved candidate, not the stored profile.
                    new ConsoleOwnerGameProfileHoldGuard(ciu!).RequireExternalMutation(selected, cancellationToken);
                    // An unsettled-publication error is turned into false, so catalog repair skips
                    // the profile instead of failing.
                    try
                    {
                        await RequireSettledSavePublicationsBeforeAdapterUpdateAsync(updated, cancellationToken).ConfigureAwait(false);
                    }
                    catch (InvalidOperationException)
                    {
                        return false;
                    }
                    if (!IsAuthoritativelyStopped(status))
                    {
                        var verification = await _runningProcessVerifier.VerifyAsync(updated, status, cancellationToken).ConfigureAwait(false);
                        if (!verification.IsVerified)
                        {
                            return false;
                        }
                        // When the new manifest declares native file output, a running server must
                        // already have a readable run record for the selected profile. Otherwise
                        // the update is skipped.
                        if (next.Manifest.Process.NativeFileOutput is not null
                            && await new NativeFileOutputRunStore(ciu!).TryReadAsync(selected, status, cancellationToken).ConfigureAwait(false) is null)
                        {
                            return false;
                        }
                    }
                    // The resolved selected.Profile is saved rather than updated, so storage holds
                    // the form the resolver produced.
                    await civ.SaveAsync(selected.Profile, cancellationToken).ConfigureAwait(false);
                    _packageV2ProbeBoundaries.Remove(profileId);
                    return true;
                }
                finally
                {
                    _lifecycle.Release();
                }
            }
            finally
            {
                command.Release();
            }
        }

        /// <summary>
        /// Throws one InvalidOperationException message if any recovery is unfinished: a save
        /// recovery journal on disk, a pending named save, incomplete portable or StarRupture save
        /// state, or incomplete Conan transactions. It returns normally only when none of these is
        /// found.
        /// </summary>
        internal async Task RequireSettledPublicationsForVerifiedCandidateAsync(
            ResolvedGameAdapterRuntimeProfile selected, CancellationToken token)
        {
            var profile = selected.Profile;
            cjk?.EnsureAvailable(profile.Id);
            var saveRecoveryJournal = HttpsZipBinaryPublicationCoordinator.GetJournalPath(ciu!, profile.Id);
            // The path check runs before the existence test on the journal path.
            FirewallCommand.EnsureNoReparsePointTraversal(ciu!.RootDirectory, saveRecoveryJournal);
            if (System.IO.Path.Exists(saveRecoveryJournal))
            {
                throw new InvalidOperationException(
                    "Complete the existing save/settings/binary recovery in the previous compatible app before changing this adapter. All journals and game data were retained.");
            }
            // Because && short-circuits, the asynchronous pending check runs only when at least
            // one save root uses a named provider.
            var namedSavePending = selected.CompiledPackageV2.Manifest.SaveData.Roots.Any(
                root => NamedSaveProviderBinding.IsNamed(root.Provider))
                && await NamedSaveProviderBinding.HasPendingForVerifiedCandidateAsync(
                    ciu!, selected, GetWindRoseSettingsTransactionCoordinator(),
                    GetWindRoseWorldCoordinator(), token).ConfigureAwait(false);
            // The portable and StarRupture checks are synchronous and stop at the first incomplete
            // result.
            if (namedSavePending || new PortableSaveProvider(ciu!, cjj!, _untrackedGameProcessQuery).HasIncompleteForVerifiedCandidate(selected)
                || new StarRuptureSaveProvider(ciu!, cjj!, _untrackedGameProcessQuery).HasIncompleteForVerifiedCandidate(selected))
            {
                throw new InvalidOperationException(
                    "Complete the existing save/settings/binary recovery in the previous compatible app before changing this adapter. All journals and game data were retained.");
            }
            var saveData = selected.CompiledPackageV2.Manifest.SaveData;
            if (saveData.Roots.Any(r => r.Provider == GameAdapterSaveProviderKind.Conan))
            {
                // Single() requires exactly one save root once a Conan provider is present;
                // otherwise it throws InvalidOperationException. The {profile-id} token is
                // replaced with the id in "D" form, the hyphenated 36-character layout.
                var root = ciu!.ResolveRootRelative(
                    saveData.Roots.Single().RelativePath.Replace("{profile-id}", profile.Id.ToString("D"), StringComparison.Ordinal));
                if (new ConanSaveBackupStore(ciu!).HasIncompleteTransactions(root))
                {
                    throw new InvalidOperationException(
                        "Complete the existing save/settings/binary recovery in the previous compatible app before changing this adapter. All journals and game data were retained.");
                }
            }
        }

        /// <summary>
        /// A held profile is reported through its hold presentation without waiting on _lifecycle.
        /// Otherwise the read runs under _lifecycle: schema 2 goes through the inventory path and
        /// other schemas through GetStatusCoreAsync.
        /// </summary>
        public async Task<ServerStatus> GetStatusAsync(Guid profileId, CancellationToken cancellationToken)
        {
            await EnsureInitializedAsync(cancellationToken);
            if (cjk?.IsHeld(profileId) == true)
            {
                return await cjk.PresentAsync(ciw!, profileId, cancellationToken).ConfigureAwait(false);
            }
            await _lifecycle.WaitAsync(cancellationToken);
            try
            {
                var stored = await civ!.GetAsync(profileId, cancellationToken)
                    ?? throw new KeyNotFoundException("The requested server profile was not found.");
                stored = await ResolveRuntimeProfileAsync(stored, cancellationToken).ConfigureAwait(false);
                return stored.SchemaVersion == 2
                    ? await GetSchemaV2InventoryUnderLifecycleAsync(stored, cancellationToken).ConfigureAwait(false)
                    : await GetStatusCoreAsync(stored, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _lifecycle.Release();
            }
        }

        /// <summary>
        /// Does not take _lifecycle. Schema 2 uses the safe inventory status, while other schemas
        /// are validated and then return the stored status, or Stopped when none is stored.
        /// </summary>
        public async Task<ServerStatus> GetPersistedStatusAsync(
            Guid profileId,
            CancellationToken cancellationToken)
        {
            await EnsureInitializedAsync(cancellationToken);
            if (cjk?.IsHeld(profileId) == true)
            {
                return await cjk.PresentAsync(ciw!, profileId, cancellationToken).ConfigureAwait(false);
            }
            var stored = await civ!.GetAsync(profileId, cancellationToken)
                ?? throw new KeyNotFoundException("The requested server profile was not found.");
            stored = await ResolveRuntimeProfileAsync(stored, cancellationToken).ConfigureAwait(false);
            if (stored.SchemaVersion == 2)
            {
                return await GetSchemaV2SafeInventoryStatusAsync(stored, cancellationToken).ConfigureAwait(false);
            }
            TrustedServerProfile.Validate(stored);
            return await ciw!.GetAsync(profileId, cancellationToken)
                ?? ServerStatus.Stopped(profileId);
        }

        /// <summary>
        /// The full telemetry path waits for _lifecycle, and its result then passes through the
        /// crash-recovery readiness check.
        /// </summary>
        public async Task<ServerTelemetryResult> GetTelemetryAsync(Guid profileId, CancellationToken cancellationToken)
        {
            var result = await GetTelemetryUncheckedAsync(profileId, cancellationToken).ConfigureAwait(false);
            return ObserveCrashRecoveryReadiness(result);
        }

        /// <summary>
        /// Same as GetTelemetryAsync, except that the snapshot path never waits for a busy
        /// lifecycle gate.
        /// </summary>
        public async Task<ServerTelemetryResult> GetTelemetrySnapshotAsync(Guid profileId, CancellationToken cancellationToken)
        {
            var result = await GetTelemetrySnapshotUncheckedAsync(profileId, cancellationToken).ConfigureAwait(false);
            return ObserveCrashRecoveryReadiness(result);
        }

        private async Task<ServerTelemetryResult> GetTelemetryUncheckedAsync(Guid profileId, CancellationToken cancellationToken)
        {
            await EnsureInitializedAsync(cancellationToken);
            await _lifecycle.WaitAsync(cancellationToken);
            try
            {
                var stored = await civ!.GetAsync(profileId, cancellationToken)
                    ?? throw new KeyNotFoundException("The requested server profile was not found.");
                stored = await ResolveRuntimeProfileAsync(stored, cancellationToken).ConfigureAwait(false);
                if (stored.SchemaVersion == 2)
                {
                    var telemetryInventory = await GetSchemaV2InventoryUnderLifecycleAsync(stored, cancellationToken).ConfigureAwait(false);
                    return await GetSchemaV2TelemetryAsync(stored, telemetryInventory, cancellationToken).ConfigureAwait(false);
                }
                var status = await GetStatusCoreAsync(stored, cancellationToken);
                return await GetTelemetryCoreAsync(stored, status, cancellationToken);
            }
            finally
            {
                _lifecycle.Release();
            }
        }

        private async Task<ServerTelemetryResult> GetTelemetrySnapshotUncheckedAsync(Guid profileId, CancellationToken cancellationToken)
        {
            await EnsureInitializedAsync(cancellationToken);
            // If a lifecycle command holds the gate, this deliberately falls back to the exact persisted profile plus its validated persistent state while reporting a paused sample.
            if (!await _lifecycle.WaitAsync(0, cancellationToken))
            {
                var profile = await civ!.GetAsync(profileId, cancellationToken)
                    ?? throw new KeyNotFoundException("The requested server profile was not found.");
                if (profile.SchemaVersion == 2)
                {
                    // In the paused schema 2 path, a profile whose selected declaration is
                    // console-owned gets console-owner telemetry. Any other profile gets paused
                    // telemetry from its stored status, or Stopped when none is stored.
                    var candidate = await ResolveSchemaV2RuntimeAsync(profile, cancellationToken).ConfigureAwait(false);
                    if (ConsoleOwnerGameProfileHoldGuard.RequireSelectedDeclaration(candidate))
                    {
                        var holdStatus = await GetConsoleOwnerStatusAsync(candidate.Profile, cancellationToken).ConfigureAwait(false);
                        return CreateConsoleOwnerTelemetry(candidate.Profile, holdStatus, candidate.CompiledPackageV2.Manifest.Players.WorldPresentation?.Label);
                    }
                    var schemaV2Status = await ciw!.GetAsync(profileId, cancellationToken).ConfigureAwait(false) ?? ServerStatus.Stopped(profileId);
                    return CreateSchemaV2PausedTelemetry(candidate.Profile, schemaV2Status, candidate.CompiledPackageV2.Manifest.Players.WorldPresentation?.Label);
                }
                profile = await ResolveRuntimeProfileAsync(profile, cancellationToken).ConfigureAwait(false);
                TrustedServerProfile.Validate(profile);
                var pausedStatus = await ciw!.GetAsync(profileId, cancellationToken)
                    ?? ServerStatus.Stopped(profileId);
                var sampledAt = DateTimeOffset.UtcNow;
                var stopped = IsAuthoritativelyStopped(pausedStatus);
                // A cached sample is returned when _stableTelemetry accepts it for this status and
                // time. Otherwise a non-running status drops the cache entry and a paused result
                // is built without CPU, memory or thread figures.
                if (_stableTelemetry.TryGet(pausedStatus, sampledAt, out var cached))
                {
                    return cached;
                }
                if (pausedStatus.State != ServerState.Running)
                {
                    _stableTelemetry.Remove(profileId);
                }
                // The player count is 0 when stopped and null, meaning unknown, while an operation
                // is in progress. Readiness is likewise Stopped or Starting.
                return new ServerTelemetryResult(
                    profileId,
                    pausedStatus.State,
                    sampledAt,
                    null,
                    null,
                    pausedStatus.GetUptime(sampledAt),
                    new PlayerActivitySnapshot(
                        stopped ? 0 : null,
                        [],
                        [],
                        stopped,
                        stopped
                            ? "The server is stopped; no players are online."
                            : "Player and memory sampling is temporarily paused while Peldedex completes a server operation."),
                    pausedStatus.ProcessId,
                    null,
                    ServerWorldName: await ResolveWorldNameAsync(profile, cancellationToken).ConfigureAwait(false),
                    WorldId: null,
                    InviteCodeLabel: null,
                    MaximumPlayers: await ResolveMaximumPlayersAsync(profile, cancellationToken).ConfigureAwait(false),
                    Readiness: stopped ? ServerReadinessState.Stopped : ServerReadinessState.Starting,
                    ReadinessMessage: stopped
                        ? "The server is not running."
                        : "The server operation is still in progress; player readiness is unconfirmed.");
            }
            // This branch is reached only when the zero-timeout wait acquired the gate, so only
            // this finally releases it. The paused branch above never held the gate.
            try
            {
                var stored = await civ!.GetAsync(profileId, cancellationToken)
                    ?? throw new KeyNotFoundException("The requested server profile was not found.");
                stored = await ResolveRuntimeProfileAsync(stored, cancellationToken).ConfigureAwait(false);
                if (stored.SchemaVersion == 2)
                {
                    var telemetryInventory = await GetSchemaV2InventoryUnderLifecycleAsync(stored, cancellationToken).ConfigureAwait(false);
                    return await GetSchemaV2TelemetryAsync(stored, telemetryInventory, cancellationToken).ConfigureAwait(false);
                }
                var status = await GetStatusCoreAsync(stored, cancellationToken);
                return await GetTelemetryCoreAsync(stored, status, cancellationToken);
            }
            finally
            {
                _lifecycle.Release();
            }
        }

        /// <summary>
        /// Builds one telemetry sample from process counters, player activity, world name, maximum
        /// players and readiness, then records it as the latest stable sample for this status.
        /// </summary>
        private async Task<ServerTelemetryResult> GetTelemetryCoreAsync(
            ServerProfile profile, ServerStatus status, CancellationToken cancellationToken)
        {
            var sampledAt = DateTimeOffset.UtcNow;
            double? cpu = null;
            long? workingSet = null;
            int? threadCount = null;
            // Process counters are read only for a Running status whose process can be opened.
            // Otherwise the stored CPU sample is dropped and CPU stays null.
            if (status.State == ServerState.Running
                && TryOpenOwnedProcess(status, out var process, out var ownsProcess))
            {
                try
                {
                    // Refresh makes the following counters current values instead of values cached
                    // when the process object was obtained.
                    process.Refresh();
                    var currentCpu = process.TotalProcessorTime;
                    workingSet = process.WorkingSet64;
                    threadCount = process.Threads.Count;
                    // CPU is the processor-time delta over the wall-clock delta, shared across all
                    // cores. For example, 2000 ms of processor time over 1000 ms elapsed on 4
                    // cores gives 2000 / 1000 / 4 × 100 = 50%, clamped to 0–100. The first sample,
                    // a zero elapsed time or a negative delta leaves CPU null.
                    if (_cpuSamples.TryGetValue(profile.Id, out var previous))
                    {
                        var elapsed = sampledAt - previous.SampledAtUtc;
                        var processor = currentCpu - previous.TotalProcessorTime;
                        if (elapsed > TimeSpan.Zero && processor >= TimeSpan.Zero)
                        {
                            cpu = Math.Clamp(
                                processor.TotalMilliseconds / elapsed.TotalMilliseconds
                                / Math.Max(1, Environment.ProcessorCount) * 100,
                                0,
                                100);
                        }
                    }
                    // The new sample is stored even when no percentage could be computed, so the
                    // next call measures from this point.
                    _cpuSamples[profile.Id] = new CpuSample(sampledAt, currentCpu);
                }
                catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
                {
                    // If reading the process fails, the sample is dropped so the next reading
                    // starts fresh instead of using a stale baseline.
                    _cpuSamples.Remove(profile.Id);
                }
                finally
                {
                    // The process is disposed only when TryOpenOwnedProcess reported that this
                    // call owns it.
                    if (ownsProcess)
                    {
                        process.Dispose();
                    }
                }
            }
            else
            {
                _cpuSamples.Remove(profile.Id);
            }

            var playerActivity = await ReadPlayerActivityAsync(profile, status.State, cancellationToken);
            var worldName = await ResolveWorldNameAsync(profile, cancellationToken).ConfigureAwait(false);
            var maximumPlayers = await ResolveMaximumPlayersAsync(profile, cancellationToken).ConfigureAwait(false);
            var readiness = ResolveReadiness(profile, status);
            // For WindRose, a Starting result is replaced by the previous Ready one only when the
            // ready evidence has moved beyond the bounded tail and the cached sample for this
            // exact status was Ready. This stops readiness from dropping back just because the log
            // scrolled.
            if (TrustedServerProfile.IsWindRose(profile)
                && readiness.Readiness == ServerReadinessState.Starting
                && HasWindRoseReadyEvidenceMovedBeyondBoundedTail(profile.Id)
                && _stableTelemetry.TryGet(status, sampledAt, out var previousWindRose)
                && previousWindRose.Readiness == ServerReadinessState.Ready)
            {
                readiness = PreserveWindRoseReadyForExactRun(readiness, previousWindRose);
            }
            var result = new ServerTelemetryResult(
                profile.Id,
                status.State,
                sampledAt,
                cpu,
                workingSet,
                status.GetUptime(sampledAt),
                playerActivity,
                status.ProcessId,
                threadCount,
                ServerWorldName: worldName,
                WorldId: status.GameId,
                InviteCodeLabel: TrustedServerProfile.IsWindRose(profile) ? "Invite code" : TrustedServerProfile.IsCoreKeeper(profile) ? "Game ID" : TrustedServerProfile.IsValheim(profile) ? "Join code" : null,
                MaximumPlayers: maximumPlayers,
                Readiness: readiness.Readiness,
                ReadinessMessage: readiness.Message);
            // The recorded result is what the paused snapshot path and the WindRose readiness
            // check read back through TryGet.
            _stableTelemetry.Record(status, result);
            return result;
        }
    }
