/*
 * Serializes profile operations through three layers, taken in the same order on every path that
 * uses them. First a maintenance token from BeginMaintenanceOperation, then one per-profile
 * command semaphore held in _profileCommands, then the process-wide _lifecycle semaphore.
 * Stopped-only work, firewall work, activity reads and publications each take the subset they need
 * and release in reverse order. Under these gates, profiles are re-read and compared against their
 * earlier snapshots, so an edit made while a gate was dropped is detected. The rest of the file
 * holds static checks for a started process's identity, start-failure status builders, save-root
 * bookkeeping, timing constants and per-log player-tracking state.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Service.Activity;
using Peldedex.Service.GameAdapters;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Supervisor;

internal sealed partial class GameServerSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Runs operation only while the profile is authoritatively stopped, holding the profile's
    /// command semaphore and then _lifecycle. If releaseSharedLock is set and no other profile uses
    /// the same package id, the operation runs with the lifecycle gate dropped, and it is marked in
    /// _serverOnlyOperations. Afterwards the profile is re-read and, unless
    /// allowValidatedProfileUpdate is true, must equal the snapshot the operation received.
    /// </summary>
    private async Task<T> ExecuteWhileStoppedCoreAsync<T>(
        Guid profileId,
        Func<ServerProfile, CancellationToken, Task<T>> operation,
        bool allowValidatedProfileUpdate,
        CancellationToken cancellationToken,
        bool releaseSharedLock = false)
    {
        ArgumentNullException.ThrowIfNull(operation);
        // When _savePublicationRecovery is null this check is skipped entirely.
        _savePublicationRecovery?.EnsureAvailable(profileId);
        // The token is disposed in the outermost finally, so a failure during initialization or
        // lookup still ends the maintenance operation.
        IDisposable? maintenance = BeginMaintenanceOperation();
        try
        {
        await EnsureInitializedAsync(cancellationToken);
        // Checking existence before GetOrAdd means an unknown id throws without leaving a
        // semaphore behind in _profileCommands.
        if (await _profiles.GetAsync(profileId, cancellationToken).ConfigureAwait(false) is null)
        {
            throw new KeyNotFoundException("The requested server profile was not found.");
        }
        // One single-slot semaphore per profile id, created once and reused by every later command
        // for that profile; the static lambda captures nothing.
        var command = _profileCommands.GetOrAdd(
            profileId,
            static _ => new SemaphoreSlim(1, 1));
        // The command semaphore is awaited before _lifecycle; the firewall path uses the same
        // order, so the two paths cannot hold the gates in opposite order.
        if (command is not null) await command.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            // Re-read under both gates, because the first read happened before either gate was
            // held.
            ServerProfile profile = await _profiles.GetAsync(profileId, cancellationToken)
                ?? throw new KeyNotFoundException("The requested server profile was not found.");
            profile = await ResolveRuntimeProfileAsync(profile, cancellationToken).ConfigureAwait(false);
            await RequireConsoleOwnerExternalMutationAsync(profile, cancellationToken).ConfigureAwait(false);
            // A profile with no stored runtime state is treated as corrupt data, not as stopped.
            ServerStatus status = await _runtimeStates.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException("The schema-v2 server profile has no durable stopped-state evidence.");
            if (!IsAuthoritativelyStopped(status))
            {
                throw new InvalidOperationException("Stop the managed game server before performing this operation.");
            }

            // From here on, profile is the adapter-resolved and recovered snapshot, and that is
            // the version the final equality check compares against.
            ResolvedGameAdapterRuntimeProfile selected = await ResolveSchemaV2RuntimeAsync(profile, cancellationToken).ConfigureAwait(false);
            selected = await RecoverSignedWindRoseStateAsync(selected, cancellationToken).ConfigureAwait(false);
            profile = selected.Profile;
            // Evaluated only when releaseSharedLock is true. It is true if any other profile has
            // the same package id, ignoring case, so "Pkg" and "pkg" count as shared and keep the
            // operation inside the lifecycle gate.
            bool sharedInstallation = releaseSharedLock &&
                (await _profiles.ListAsync(cancellationToken).ConfigureAwait(false)).Any(
                    other => other.Id != profile.Id &&
                        string.Equals(other.Package.PackageId, profile.Package.PackageId, StringComparison.OrdinalIgnoreCase));
            T result;
            if (releaseSharedLock && !sharedInstallation && command is not null)
            {
                // A second unlocked operation for the same profile fails immediately here instead
                // of running concurrently with the first.
                if (!_serverOnlyOperations.TryAdd(profile.Id, 0))
                {
                    throw new InvalidOperationException(ServerOnlyOperationRunningMessage);
                }
                try
                {
                    // Copies the snapshot into a fresh local so the lambda runs against the value
                    // validated above.
                    ServerProfile stoppedProfile = profile;
                    result = await WithoutLifecycleGateAsync(
                        () => operation(stoppedProfile, cancellationToken)).ConfigureAwait(false);
                }
                finally
                {
                    // Removed in finally so that a throwing operation does not block later
                    // server-only operations for this profile.
                    _serverOnlyOperations.TryRemove(profile.Id, out _);
                }
                // A queued start must never become current just because this
                // unlocked interval ended. Audit the one terminal invariant
                // this operation needs; its start command will revalidate the
                // complete risk and ownership snapshot when it fairly retakes
                // the lifecycle gate.
                status = await _runtimeStates.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false);
                // A profile that is no longer stopped is only logged; the operation's result is
                // still returned.
                if (status is null ||
                    !IsAuthoritativelyStopped(status))
                {
                    _logger.LogError(
                        "{PackageId} profile {ProfileId} did not stay stopped during a backup, restore or import (now {State})",
                        profile.Package.PackageId,
                        profile.Id,
                        status?.State);
                }
            }
            else
            {
                // The shared-package and non-releasing path runs entirely inside the lifecycle
                // gate.
                result = await operation(profile, cancellationToken).ConfigureAwait(false);
            }
            // A profile deleted by the operation is reported as invalid data, not as not-found.
            ServerProfile updatedCurrent = await _profiles.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
                ?? throw new InvalidDataException("The schema-v2 server profile disappeared during the stopped lifecycle operation.");
            ServerProfile updated = await ResolveRuntimeProfileAsync(updatedCurrent, cancellationToken).ConfigureAwait(false);
            if (!allowValidatedProfileUpdate)
            {
                // Any difference between the post-operation profile and the pre-operation snapshot
                // throws, even though the operation itself has already completed.
                TrustedProfileEquality.Ensure(
                    updated,
                    profile,
                    "signed schema-v2 stopped-operation snapshot");
            }
            return result;
        }
        finally
        {
            _lifecycle.Release();
        }
        }
        finally { command?.Release(); }
        }
        finally
        {
            maintenance?.Dispose();
        }
    }

    /// <summary>
    /// Takes only _lifecycle, with no per-profile command semaphore and no stopped-state
    /// requirement. It passes the operation a freshly resolved profile and the inventory status
    /// computed under the gate.
    /// </summary>
    internal async Task<T> ExecuteProfileLifecycleAsync<T>(
        Guid profileId,
        Func<ServerProfile, ServerStatus, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        // Acquire the process lifecycle gate before resolving either the stored
        // profile or installed package trust. Local network and firewall work have
        // their own timeouts; waiting outside the gate lets a delayed read observe
        // a profile edit without taking its corresponding serialized mutation.
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ServerProfile profile = await _profiles.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
                ?? throw new KeyNotFoundException("The requested server profile was not found.");
            profile = await ResolveRuntimeProfileAsync(profile, cancellationToken).ConfigureAwait(false);
            // The inventory is computed while the gate is held, so the operation sees a status
            // consistent with the profile it receives.
            ServerStatus inventory = await GetSchemaV2InventoryUnderLifecycleAsync(profile, cancellationToken).ConfigureAwait(false);
            return await operation(profile, inventory, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// The maintenance token lives until the awaited lifecycle call completes, because disposal
    /// happens when the using scope ends.
    /// </summary>
    internal async Task<T> ExecuteProfileMaintenanceAsync<T>(
        Guid profileId,
        Func<ServerProfile, ServerStatus, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
    {
        using IDisposable? maintenance = BeginMaintenanceOperation();
        return await ExecuteProfileLifecycleAsync(profileId, operation, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Adds an endpoint lease between the command semaphore and the lifecycle gate. The boolean
    /// passed to operation is true only when both the command semaphore and an endpoint lease were
    /// obtained.
    /// </summary>
    internal async Task<T> ExecuteProfileFirewallMaintenanceAsync<T>(
        Guid profileId,
        Func<ServerProfile, ServerStatus, bool, CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken)
    {
        using IDisposable? maintenance = BeginMaintenanceOperation();
        // As in the stopped-operation path, existence is checked before a command semaphore is
        // created for the id.
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        if (await _profiles.GetAsync(profileId, cancellationToken).ConfigureAwait(false) is null)
        {
            throw new KeyNotFoundException("The requested server profile was not found.");
        }
        // Preserve normal profile-command fairness; do not let an external request
        // wait out the promoted UAC and Windows Firewall mutation.
        var command = _profileCommands.GetOrAdd(
            profileId,
            static _ => new SemaphoreSlim(1, 1));
        if (command is not null) await command.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // With no _temporaryExternalEndpoints, no endpoint lease is taken, and the flag passed to the operation is
            // false.
            IAsyncDisposable? endpoints = _temporaryExternalEndpoints is null
                ? null
                : await _temporaryExternalEndpoints.AcquireForProfileMutationAsync(
                    profileId, cancellationToken).ConfigureAwait(false);
            // The endpoint lease is released after the lifecycle gate but before the command
            // semaphore, mirroring acquisition order.
            try
            {
                // The lambda wraps operation so the lifecycle helper's three-argument shape
                // supplies profile, status and token, with the lease flag added.
                return await ExecuteProfileLifecycleAsync(profileId, (profile, status, token) =>
                    operation(profile, status, command is not null && endpoints is not null, token),
                    cancellationToken).ConfigureAwait(false);
            }
            finally { if (endpoints is not null) await endpoints.DisposeAsync(); }
        }
        finally { command?.Release(); }
    }

    /// <summary>
    /// Runs operation with the lifecycle gate dropped, then re-reads and re-resolves the profile.
    /// It requires that profile to equal expectedProfile and returns a freshly computed inventory
    /// status.
    /// </summary>
    internal async Task<ServerStatus> WithoutLifecycleGateForFirewallAsync(
        ServerProfile expectedProfile,
        Func<Task> operation,
        CancellationToken cancellationToken)
    {
        // The operation is adapted to return a dummy true only so it fits the value-returning
        // WithoutLifecycleGateAsync.
        await WithoutLifecycleGateAsync(async () =>
        {
            await operation().ConfigureAwait(false);
            return true;
        }).ConfigureAwait(false);
        // A profile deleted while the gate was dropped surfaces as InvalidDataException.
        ServerProfile updatedCurrent = await _profiles.GetAsync(
            expectedProfile.Id,
            cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException(
                "The server profile disappeared during Windows Firewall authorization.");
        ServerProfile updatedProfile = await ResolveRuntimeProfileAsync(
            updatedCurrent,
            cancellationToken).ConfigureAwait(false);
        // Elevation and UAC cancellation are ordinary outcomes. The user can
        // edit this profile while Windows Firewall is prompting; rescan under
        // the lifecycle gate instead of applying a committed failure against a
        // different profile snapshot.
        TrustedProfileEquality.Ensure(
            updatedProfile,
            expectedProfile,
            "Windows Firewall authorization snapshot");
        // The returned status comes from a new scan, not from anything the operation produced.
        return await GetSchemaV2InventoryUnderLifecycleAsync(
            updatedProfile,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns recent activity only for profiles that exist at the moment the lifecycle gate is
    /// held.
    /// </summary>
    internal async Task<PeldedexActivityReportResult> GetInstalledProfileActivityAsync(
        PeldedexActivityStore store,
        CancellationToken cancellationToken)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        // Hold the lifecycle gate across the profile snapshot and receipt reads.
        // A removal can then either complete before the snapshot or run later
        // without changing this retained, already complete snapshot.
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            IReadOnlyList<ServerProfile> profiles = await _profiles.ListAsync(cancellationToken).ConfigureAwait(false);
            // The ids are reduced to a set; with no profiles the store receives an empty set.
            return await store.GetRecentForInstalledProfilesAsync(
                profiles.Select(profile => profile.Id).ToHashSet(),
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Takes the maintenance token and then _lifecycle, with no profile lookup or initialization,
    /// and runs publication inside both.
    /// </summary>
    internal async Task<T> ExecuteProfilePublicationAsync<T>(
        Func<CancellationToken, Task<T>> publication,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(publication);
        IDisposable? maintenance = BeginMaintenanceOperation();
        try
        {
            await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                return await publication(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                _lifecycle.Release();
            }
        }
        finally
        {
            maintenance?.Dispose();
        }
    }

    /// <summary>
    /// Verifies that a just-started process matches its launch plan. It rejects an already exited
    /// process, captures the id and UTC start time, queries the running process by id, and
    /// validates the result. It checks for exit again, so a process that ended during the query is
    /// not reported as verified.
    /// </summary>
    private static async Task<string> ReadTerrariaStartedExecutableAsync(
        Process process,
        GameAdapterV2ProcessLaunchPlan plan,
        CancellationToken cancellationToken)
    {
        // Creation keeps this process-owned handle, so the platform query and
        // returned native path remain attached across idle waits.
        _ = process.SafeHandle;
        if (process.HasExited)
        {
            throw new InvalidOperationException("Terraria exited before its launch identity was verified.");
        }
        int retainedProcessId = process.Id;
        // ToUniversalTime yields a zero offset, which RequireTerrariaStartedExecutable insists on
        // for both timestamps.
        DateTimeOffset retainedStartedAtUtc = process.StartTime.ToUniversalTime();
        RunningGameProcessQueryResult discovered = await new WindowsRunningGameProcessQuery().QueryAsync(
            retainedProcessId, cancellationToken).ConfigureAwait(false);
        string executable = RequireTerrariaStartedExecutable(
            plan, retainedProcessId, retainedStartedAtUtc, discovered);
        if (process.HasExited)
        {
            throw new InvalidOperationException("Terraria exited while its launch identity was being verified.");
        }
        return executable;
    }

    /// <summary>
    /// Pure check: it throws InvalidDataException unless every plan and measurement condition
    /// holds, then returns the normalized full executable path.
    /// </summary>
    internal static string RequireTerrariaStartedExecutable(
        GameAdapterV2ProcessLaunchPlan plan,
        int retainedProcessId,
        DateTimeOffset retainedStartedAtUtc,
        RunningGameProcessQueryResult measured)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // A StdinCommandSaveExit plan also qualifies when it has no output capture, has native
        // file output and exactly 9 arguments; with 8 arguments it is rejected unless its stop
        // kind is TerrariaStdinSaveExit.
        bool nonNetworkLogMode =
            plan.StopKind == GameAdapterStopKind.StdinCommandSaveExit &&
            plan.OutputCapture is null &&
            plan.NativeFileOutput is not null &&
            plan.ArgumentList.Count == 9;
        // The measured snapshot must match the retained id and start time exactly, be found, have
        // a fully qualified path accepted as a trusted runtime executable, and resolve to the same
        // full path as the plan, ignoring case. A nonzero handoff timeout also fails.
        if ((plan.StopKind != GameAdapterStopKind.TerrariaStdinSaveExit && !nonNetworkLogMode) ||
            plan.LauncherHandoffTimeout != TimeSpan.Zero ||
            retainedProcessId <= 0 ||
            retainedStartedAtUtc == default ||
            retainedStartedAtUtc.Offset != TimeSpan.Zero ||
            measured.Outcome != RunningGameProcessQueryOutcome.Found ||
            measured.Snapshot?.ProcessId != retainedProcessId ||
            measured.Snapshot.StartedAtUtc != retainedStartedAtUtc ||
            measured.Snapshot.StartedAtUtc.Offset != TimeSpan.Zero ||
            string.IsNullOrWhiteSpace(measured.Snapshot.ExecutablePath) ||
            !Path.IsPathFullyQualified(measured.Snapshot.ExecutablePath) ||
            !WindowsGameProcessStopper.IsTrustedV2RuntimeExecutable(
                plan,
                measured.Snapshot.ExecutablePath) ||
            !string.Equals(
                Path.GetFullPath(measured.Snapshot.ExecutablePath),
                Path.GetFullPath(plan.ExecutablePath),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Terraria's measured kernel identity does not match its retained process and exact signed launch plan.");
        }
        // Returns the normalized form, so relative segments in the measured path never reach the
        // caller.
        return Path.GetFullPath(measured.Snapshot.ExecutablePath);
    }

    /// <summary>
    /// Builds the stored status after a failed start. Identity must be all three values or none.
    /// With all three, the status becomes Faulted with desired state Stopped, records the process
    /// and clears provisioning. With none, the Starting intent is kept and only LastError changes.
    /// </summary>
    internal static ServerStatus CreateTerrariaRetainedStartFailure(
        ServerStatus starting,
        int? processId = null,
        DateTimeOffset? processStart = null,
        string? executable = null)
    {
        // Both input and output are validated, so an invalid starting status fails before any
        // replacement is built.
        ServerStatusValidator.ValidateAndThrow(starting);
        if (starting is not
            {
                State: ServerState.Starting,
                ProvisioningKind: ServerProvisioningKind.ManagedServerStart
            })
        {
            throw new InvalidDataException(
                "The original managed start intent is required.");
        }
        // For example, passing only processId 1234 gives anyIdentity true and completeIdentity
        // false, which throws.
        bool anyIdentity = processId.HasValue || processStart.HasValue || executable is not null;
        bool completeIdentity = processId.HasValue &&
            processStart.HasValue &&
            executable is not null;
        if (anyIdentity && !completeIdentity)
        {
            throw new InvalidDataException(
                "Partial process identity cannot replace the original start intent.");
        }
        ServerStatus result = completeIdentity
            ? starting with
            {
                State = ServerState.Faulted,
                DesiredState = DesiredServerState.Stopped,
                ProcessId = processId,
                ProcessStartedAtUtc = processStart,
                ExecutablePath = executable,
                ProvisioningKind = ServerProvisioningKind.None,
                ProvisioningStartedAtUtc = null,
                LastError = "Terraria startup failed. Its process and saving-stop channel are retained; no forced cleanup or successful save is claimed."
            }
            // Ambient validators must not collapse both halves into nonsense.
            // This is the ordered retain-on-failure boundary: do not forget
            // the process or fabricate that its saving-stop ran.
            : starting with
            {
                LastError = "Terraria startup failed. Its process and saving-stop channel are retained; no forced cleanup or successful save is claimed."
            };
        // The built status is revalidated, so a combination the validator rejects is never
        // returned.
        ServerStatusValidator.ValidateAndThrow(result);
        return result;
    }

    /// <summary>
    /// Reads profiles and the catalog without taking any gate, then orders the profiles with
    /// ApplyProfileOrder.
    /// </summary>
    internal async Task<IReadOnlyList<ServerProfile>> ListProfilesInTileOrderAsync(
        CancellationToken cancellationToken)
    {
        IReadOnlyList<ServerProfile> profiles = await _profiles.ListAsync(cancellationToken).ConfigureAwait(false);
        ServerCatalog catalog = await _catalogStore.GetAsync(cancellationToken).ConfigureAwait(false);
        return ApplyProfileOrder(profiles, catalog);
    }

    /// <summary>
    /// Writes the profile's save roots through ServerSaveAccessStore only when they differ from the
    /// last successful write. Each root has {profile-id} replaced by the hyphenated id and
    /// backslashes turned into forward slashes, and duplicates are dropped ignoring case. For
    /// example, "saves\{profile-id}" becomes "saves/" followed by the id.
    /// </summary>
    private void RememberSaveAccess(ResolvedGameAdapterRuntimeProfile selected)
    {
        CompiledGameAdapterPackageV2? package = selected.CompiledPackageV2;
        // Profiles without a compiled V2 package have no manifest save roots, so nothing is
        // written or remembered.
        if (package is null) return;
        Guid profileId = selected.Profile.Id;
        string[] roots = package.Manifest.SaveData.Roots
            .Select(root => root.RelativePath.Replace(
                "{profile-id}", profileId.ToString("D"), StringComparison.Ordinal)
                .Replace('\\', '/'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // The newline-joined list serves as the cache key, so identical roots in the same order
        // skip the write.
        string fingerprint = string.Join('\n', roots);
        if (_rememberedSaveRoots.TryGetValue(profileId, out string? existing) &&
            string.Equals(existing, fingerprint, StringComparison.Ordinal))
        {
            return;
        }
        try
        {
            ServerSaveAccessStore.Write(_paths, profileId, roots);
            // Cached only after a successful write; a failed write leaves no entry.
            _rememberedSaveRoots[profileId] = fingerprint;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Not remembered, so the next call tries again.
        }
    }

    /// <summary>
    /// Row shown for a profile whose package is absent: Faulted, desired Stopped, with the retired
    /// message and settings attached to that row only.
    /// </summary>
    private ServerListItem PresentUnavailablePackage(ServerProfile profile)
    {
        return new(
            profile.Id,
            profile.DisplayName,
            ServerState.Faulted,
            DesiredServerState.Stopped,
            null)
        {
            // One server's removed package is boxed to its row — never a
            // global banner. Saves and backups stay reachable.
            RetiredMessage = "This server's game package is not on this PC. Peldedex downloads it again from peldedex.example when it can; until then the server cannot run here. Back up saves still works.",
            RetiredSettings = RetiredSettingsFor(new(profile.Id, profile.DisplayName))
        };
    }

    /// <summary>
    /// Status counterpart of the unavailable-package row: a stopped status for the id, with state
    /// changed to Faulted and the same message.
    /// </summary>
    private static ServerStatus UnavailablePackageStatus(Guid profileId) =>
        ServerStatus.Stopped(profileId) with
        {
            State = ServerState.Faulted,
            LastError = "This server's game package is not on this PC. Peldedex downloads it again from peldedex.example when it can; until then the server cannot run here. Back up saves still works."
        };
    /// <summary>
    /// Timing limits for crash recovery, start handling and retries; each is a fixed value set once
    /// when the type is initialized.
    /// </summary>
    internal static readonly TimeSpan CrashRecoveryPresentationLimit = System.TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan CrashRecoveryUnconfirmedRunTime = System.TimeSpan.FromMinutes(1);
    internal static readonly TimeSpan CrashRecoveryExternalCheckBudget = TimeSpan.FromSeconds(20);
    internal static readonly TimeSpan ManagedServerDirectStartProcessWindow = System.TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan PartialStartCleanupTimeout = System.TimeSpan.FromSeconds(15);
    private static readonly TimeSpan WindRoseProvisioningProcessStartTolerance = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan WindRoseHandoffPollInterval = TimeSpan.FromMilliseconds(250);
    // Strict decoding rejects invalid bytes instead of replacing them.
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    internal static readonly TimeSpan UnexpectedExitRecoveryWindow = System.TimeSpan.FromMinutes(30);
    /// <summary>
    /// Fixed progress descriptor for diagnostic-bundle creation, giving its step set, activity kind
    /// and completion text.
    /// </summary>
    internal static readonly ProgressedChange DiagnosticChange =
        new("Preparing diagnostics", DownloadOperationProgress.DiagnosticSteps,
            "diagnostic-bundle", PeldedexActivityOperation.Diagnostics,
            "Peldedex diagnostic bundle", "The Peldedex diagnostic bundle was created.");
    /// <summary>
    /// One-second wait used for lifecycle-gated inventory reads.
    /// </summary>
    internal static readonly TimeSpan InventoryLifecycleWait = TimeSpan.FromSeconds(1);
    internal static readonly TimeSpan AdvertisedMaximumPlayersRetry = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Incremental state for reading one player log. It holds its own single-slot gate, the players
    /// currently online keyed by string, a queue of recent events, the read offset, any incomplete
    /// trailing text and the log file's creation time. Initialized becomes true only through Reset.
    /// </summary>
    private sealed class IcarusPlayerActivityLogState
    {
        public SemaphoreSlim Gate { get; } = new(1, 1);
        public Dictionary<string, string> Online { get; } = new(StringComparer.Ordinal);
        public Queue<PlayerActivityEvent> Recent { get; } = new();
        public bool Initialized { get; private set; }
        public bool Overflowed { get; set; }
        public long Offset { get; set; }
        public DateTime FileCreationTimeUtc { get; private set; }
        public string PendingText { get; set; } = string.Empty;

        /// <summary>
        /// Clears all tracked players and progress and restarts reading from offset zero, recording
        /// the creation time of the file now being read.
        /// </summary>
        public void Reset(DateTime fileCreationTimeUtc)
        {
            Online.Clear();
            Recent.Clear();
            Overflowed = false;
            Offset = 0;
            PendingText = string.Empty;
            FileCreationTimeUtc = fileCreationTimeUtc;
            Initialized = true;
        }
    }

    /// <summary>
    /// Per-log tracking sets and maps, all compared ignoring case, plus a recent-event queue.
    /// Overflowed is a public mutable field rather than a property.
    /// </summary>
    internal sealed class WindRosePlayerLogState
    {
        internal Dictionary<string, string> SessionToAccount { get; } = new(StringComparer.OrdinalIgnoreCase);
        internal HashSet<string> Reservations { get; } = new(StringComparer.OrdinalIgnoreCase);
        internal HashSet<string> Logins { get; } = new(StringComparer.OrdinalIgnoreCase);
        internal HashSet<string> Ready { get; } = new(StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, string> Candidates { get; } = new(StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, string> Online { get; } = new(StringComparer.OrdinalIgnoreCase);
        internal Queue<PlayerActivityEvent> Recent { get; } = new();
        internal bool Overflowed;
    }
}
