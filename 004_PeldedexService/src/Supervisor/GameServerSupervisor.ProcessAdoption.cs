/*
 * Re-adopts game server processes named in an update-handoff manifest after a Service restart. It
 * cross-checks the manifest against the durable runtime store and the running-process verifier
 * before opening any process. Processes proven to have exited are saved as Error, and the
 * remaining process objects move into `_ownedProcesses` with an exit observer.
 * `TryOpenOwnedProcess` and `ReconcileUnavailableProcess` serve that flow and are reusable
 * helpers. The rest of the file covers installation and signed-process guards, trusted process
 * names, profile ordering, and profile lookup and rename, serialised by the lifecycle or
 * per-profile semaphores.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Peldedex.Core.Configuration;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Updates;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Supervisor;

internal sealed partial class GameServerSupervisor : IAsyncDisposable
{
    // Adopt exact processes named by the signed update-handoff manifest, without scanning game/user data roots.
    private async Task AdoptCompleteUpdateHandoffAsync(
        ServiceUpdateHandoffManifest manifest,
        IReadOnlyList<ServerProfile> profiles,
        CancellationToken cancellationToken)
    {
        // `ToDictionary` throws if two profiles share an Id, so the profile list itself must
        // already be unique.
        var byProfile = profiles.ToDictionary(profile => profile.Id);
        var manifestIds = manifest.RunningServers.Select(status => status.ProfileId).ToArray();
        // Rejects a manifest with repeated or unknown profile IDs; for example, manifest IDs [A,
        // A] give a length of 2 but a distinct count of 1, so adoption stops before any store or
        // process is read.
        if (manifestIds.Length != manifestIds.Distinct().Count() ||
            manifestIds.Any(id => !byProfile.ContainsKey(id)))
        {
            throw new InvalidDataException("The Service update handoff does not map one-to-one onto current trusted profiles.");
        }

        // Revalidate the authoritative durable store, not the caller-supplied handoff document.
        var durableByProfile = new Dictionary<Guid, ServerStatus>();
        // Every profile is checked, not only those in the manifest, so a durable Running profile
        // left out of the manifest is still caught by the set comparison below.
        foreach (var profile in profiles)
        {
            // A profile with no durable record counts as Stopped, which the stop check below can
            // accept instead of aborting.
            var durable = await _runtimeStates.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false) ??
                ServerStatus.Stopped(profile.Id);
            // Only profiles that are both Running and meant to be Running become adoption
            // candidates.
            if (durable.State == ServerState.Running &&
                durable.DesiredState == DesiredServerState.Running)
            {
                durableByProfile[profile.Id] = durable;
                continue;
            }

            // Preserve an authoritative terminal outcome from the interrupted old Service. Do not claim an adoption/process failure for it.
            if (IsAuthoritativelyStopped(durable)) continue;
            // Any other unsettled state, such as one neither Running/Running nor authoritatively
            // stopped, aborts the whole adoption before any process is touched.
            throw new InvalidDataException($"The durable state for {profile.DisplayName} is not stable enough for update-handoff adoption.");
        }

        var durableRunningIds = durableByProfile.Keys.ToHashSet();
        // `SetEquals` requires equality in both directions: durable {A, B} against manifest {A}
        // fails, and so does durable {A} against manifest {A, B}.
        if (!durableRunningIds.SetEquals(manifestIds))
        {
            throw new InvalidDataException("The Service update handoff does not exactly represent every durable Running identity in this portable root.");
        }

        // Verify every candidate before opening/adopting any process.
        var verified = new List<(ServerProfile Profile, ServerStatus Status)>(manifest.RunningServers.Count);
        var provenExited = new List<(ServerProfile Profile, ServerStatus Status)>();
        // Every manifest entry must agree with its durable record on PID, start time and
        // executable path, and both roots must equal this Service's root. Path comparisons ignore
        // case.
        foreach (var recordedStatus in manifest.RunningServers)
        {
            var profile = byProfile[recordedStatus.ProfileId];
            var durable = durableByProfile[profile.Id];
            if (recordedStatus.State != ServerState.Running ||
                recordedStatus.DesiredState != DesiredServerState.Running ||
                recordedStatus.ProcessId != durable.ProcessId ||
                recordedStatus.ProcessStartedAtUtc != durable.ProcessStartedAtUtc ||
                !string.Equals(durable.ExecutablePath, recordedStatus.ExecutablePath, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(recordedStatus.PortableRootPath, _paths.RootDirectory, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(durable.PortableRootPath, _paths.RootDirectory, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException($"The durable process identity for {profile.DisplayName} no longer matches its update handoff.");
            }

            // The verifier's result sorts each candidate three ways: verified entries are adopted,
            // ProcessUnavailable entries are reconciled later, and any other failure aborts.
            // Nothing has been opened yet, so an abort here leaves nothing to dispose.
            var identity = await _runningProcessVerifier.VerifyAsync(
                profile, durable, cancellationToken).ConfigureAwait(false);
            if (identity.IsVerified)
            {
                verified.Add((profile, durable));
                continue;
            }

            if (identity.Failure == RunningGameProcessIdentityFailure.ProcessUnavailable)
            {
                provenExited.Add((profile, durable));
                continue;
            }

            throw new InvalidDataException($"Peldedex refused update-handoff adoption for {profile.DisplayName} ({identity.Failure}).");
        }

        // Holds process objects this method still owns; anything left in it when the `try` ends is
        // disposed by the `finally` block.
        var opened = new List<(ServerProfile Profile, ServerStatus Status, Process Process)>();
        try
        {
            foreach (var candidate in verified)
            {
                // Fails when the process cannot be opened with a matching identity, or when the
                // object already belongs to `_ownedProcesses` (`ownsProcessObject` false). In both
                // cases the verifier is asked again, to tell an exit apart from any other
                // mismatch.
                if (!TryOpenOwnedProcess(candidate.Status, out var process, out var ownsProcessObject) || !ownsProcessObject)
                {
                    // An exit between verification and observation reconciles only that exact durable identity to Error.
                    var replacementIdentity = await _runningProcessVerifier.VerifyAsync(
                        candidate.Profile, candidate.Status, cancellationToken).ConfigureAwait(false);
                    if (replacementIdentity.Failure == RunningGameProcessIdentityFailure.ProcessUnavailable)
                    {
                        provenExited.Add(candidate);
                        continue;
                    }

                    throw new InvalidDataException($"Peldedex could not attach a fresh observer to {candidate.Profile.DisplayName}'s verified update-handoff process ({replacementIdentity.Failure}).");
                }

                opened.Add((candidate.Profile, candidate.Status, process!));
            }

            // The OS identity can still race observer creation; never publish an observer for a process proven absent.
            for (var index = opened.Count - 1; index >= 0; index--)
            {
                var item = opened[index];
                var identity = await _runningProcessVerifier.VerifyAsync(
                    item.Profile, item.Status, cancellationToken).ConfigureAwait(false);
                if (identity.IsVerified) continue;
                if (identity.Failure == RunningGameProcessIdentityFailure.ProcessUnavailable)
                {
                    // Disposed here because, once removed from `opened`, the `finally` block would
                    // no longer release it.
                    item.Process.Dispose();
                    opened.RemoveAt(index);
                    provenExited.Add((item.Profile, item.Status));
                    continue;
                }

                throw new InvalidDataException($"Peldedex refused final update-handoff adoption for {item.Profile.DisplayName} ({identity.Failure}).");
            }

            // This signed complete identity set is now the exact durable/verifier/owner bridge.
            _updateHandoffStore.Delete();
            foreach (var (profile, status) in provenExited)
            {
                // For a Running status, `ReconcileUnavailableProcess` yields Error with its
                // generic message. The `with` expression then replaces `LastError` with the
                // package-specific update text.
                var reconciled = ReconcileUnavailableProcess(status, _time.GetUtcNow()) with
                {
                    LastError = profile.Package.DisplayName + " exited while Peldedex was restarting for an update. The server can be started again."
                };
                await _runtimeStates.SaveAsync(reconciled, cancellationToken).ConfigureAwait(false);
                _logger.LogWarning("Reconciled {PackageId} profile {ProfileId} to Error because its exact update-handoff process exited before Service restart", profile.Package.PackageId, profile.Id);
            }

            foreach (var item in opened)
            {
                // From here `_ownedProcesses` holds the process object, which is why the list is
                // cleared afterwards and these objects are not disposed.
                _ownedProcesses[item.Profile.Id] = item.Process;

                TrackExitObserver(item.Profile, item.Process, item.Status, Task.CompletedTask);
                _logger.LogInformation(
                    "Re-adopted {PackageId} profile {ProfileId} from a verified complete same-root Service update handoff as PID {ProcessId}",
                    item.Profile.Package.PackageId,
                    item.Profile.Id,
                    item.Status.ProcessId);
            }

            // Lifetime is owned by observers now.
            opened.Clear();
        }
        finally
        {
            // After success `opened` is empty, so this only disposes objects when an exception
            // left adoption unfinished.
            foreach (var item in opened)
            {
                item.Process.Dispose();
            }
        }

    }

    /// <summary>
    /// Maps a status whose process is gone to its recovered form. The timestamp must have a zero
    /// offset, so a local `DateTimeOffset` is rejected even if it names the same instant.
    /// </summary>
    internal static ServerStatus ReconcileUnavailableProcess(
        ServerStatus status,
        DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(status);
        if (nowUtc.Offset != TimeSpan.Zero)
            throw new ArgumentException("The reconciliation timestamp must be UTC.", nameof(nowUtc));

        // A stop that was wanted and in progress is treated as finished: the result is a plain
        // Stopped status, not an error.
        if (status.State == ServerState.Stopping &&
            status.DesiredState == DesiredServerState.Stopped)
        {
            return ServerStatus.Stopped(status.ProfileId, nowUtc);
        }

        // Every other state becomes Error. Starting, Updating and Stopping (with a non-Stopped
        // desired state) get recovery messages; Running and any other state get the generic
        // identity message.
        var message = status.State switch
        {
            ServerState.Starting =>
                "Peldedex recovered an interrupted server start with no valid process identity. The server can be started again.",
            ServerState.Updating =>
                "Peldedex recovered an interrupted server update with no valid process identity. The server can be started again.",
            ServerState.Stopping =>
                "Peldedex recovered an interrupted server stop with no valid process identity. The server can be started again.",
            _ =>
                "The recorded server process is no longer running with the expected identity.",
        };

        // Only the listed properties are set, so the process ID, start time, executable and root
        // path from the old status are not carried into the Error record. `DesiredState` is kept.
        return new ServerStatus
        {
            ProfileId = status.ProfileId,
            State = ServerState.Error,
            DesiredState = status.DesiredState,
            UpdatedAtUtc = nowUtc,
            LastError = message
        };
    }

    /// <summary>
    /// Returns true only with a process whose PID, start time and main-module path match the
    /// status. `ownsProcessObject` tells the caller whether it must dispose the returned object
    /// (true) or whether `_ownedProcesses` already holds it (false).
    /// </summary>
    [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "A captured or Service-owned process remains owned; process objects created here are either returned to the caller or disposed before leaving this method.")]
    [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope", Justification = "A captured or Service-owned process remains owned; process objects created here are either returned to the caller or disposed before leaving this method.")]
    private bool TryOpenOwnedProcess(
        ServerStatus status,
        out Process? process,
        out bool ownsProcessObject)
    {
        process = null;
        ownsProcessObject = false;

        // Missing any identity field means there is nothing to compare against, so the method
        // returns false without querying the OS.
        if (status.ProcessId is not { } pid ||
            status.ProcessStartedAtUtc is null ||
            string.IsNullOrWhiteSpace(status.ExecutablePath))
        {
            return false;
        }

        try
        {
            // The recorded root is normalised with `GetFullPath` and a trimmed trailing separator
            // before comparison. A null root skips this check.
            if (status.PortableRootPath is not null &&
                !string.Equals(
                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(status.PortableRootPath)),
                    _paths.RootDirectory,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // An object already held in `_ownedProcesses` is reused instead of opening a second
            // one, and stays owned by that dictionary.
            if (_ownedProcesses.TryGetValue(status.ProfileId, out var capturedProcess))
            {
                process = capturedProcess;
            }
            else
            {
                // `GetProcessById` throws `ArgumentException` when no process has this PID; the
                // catch turns that into false.
                process = Process.GetProcessById(pid);
                ownsProcessObject = true;
            }

            // Only objects created here are disposed on rejection; a captured object is left alone
            // for its owner.
            if (process.HasExited || process.Id != pid)
            {
                if (ownsProcessObject)
                {
                    process.Dispose();
                }

                process = null;
                return false;
            }

            // `StartTime` is local time, so it is converted before an exact comparison. Any tick
            // of difference rejects the process, so a different process that later received the
            // same PID does not match.
            var observedStartTimeUtc = process.StartTime.ToUniversalTime();
            var expectedStartTimeUtc = status.ProcessStartedAtUtc.Value.UtcDateTime;
            // A null `MainModule` becomes an empty string, for which `GetFullPath` throws
            // `ArgumentException`; the catch then returns false. Reading `MainModule` can also
            // throw `Win32Exception`, which is caught as well.
            var observedPath = Path.GetFullPath(process.MainModule?.FileName ?? string.Empty);
            if (observedStartTimeUtc != expectedStartTimeUtc ||
                !string.Equals(observedPath, Path.GetFullPath(status.ExecutablePath), StringComparison.OrdinalIgnoreCase))
            {
                if (ownsProcessObject)
                {
                    process.Dispose();
                }

                process = null;
                return false;
            }

            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or
            System.ComponentModel.Win32Exception or
            NotSupportedException or
            IOException)
        {
            // As above, a captured object is never disposed here; only one created in this call
            // is.
            if (ownsProcessObject)
            {
                process?.Dispose();
            }

            process = null;
            return false;
        }
    }
    /// <summary>
    /// A null installation status counts as ready. Installing and every other non-Installed state
    /// throw with different guidance.
    /// </summary>
    internal static void EnsureInstallationReadyForStart(GamePackageInstallationStatus? installation)
    {
        if (installation is null ||
            installation.State == GamePackageInstallationState.Installed)
        {
            return;
        }

        throw new InvalidOperationException(
            installation.State == GamePackageInstallationState.Installing
                ? "Wait for the explicit SteamCMD package installation to finish before starting this server."
                : "Install and validate this package successfully before starting the server.");
    }

    /// <summary>
    /// Refuses game removal while any process from the signed package's managed or auxiliary
    /// executables may be running. Only schema-v2 packages carry that process contract.
    /// </summary>
    private void EnsureNoSignedInstallationProcess(ResolvedGameAdapterRuntimeProfile resolved)
    {
        var package = resolved.CompiledPackageV2 ?? throw new InvalidDataException(
            "Signed game removal requires the exact verified schema-v2 process contract.");
        // Relative paths are resolved against the portable root and made full, and the set ignores
        // case for the exact-path match below.
        var executables = package.Manifest.Process.ManagedExecutableRelativePaths
            .Concat(package.Manifest.Process.AuxiliaryExecutableRelativePaths)
            .Select(_paths.ResolveRootRelative)
            .Select(Path.GetFullPath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The query receives extension-less names, such as "Server" for "bin/Server.exe", and the
        // predicate then accepts only candidates whose full path is in the set.
        var candidateNames = executables
            .Select(Path.GetFileNameWithoutExtension)
            .Where(static name => !string.IsNullOrEmpty(name))
            .Select(static name => name!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var state = _untrackedGameProcessQuery.GetState(
            candidateNames,
            candidate => executables.Contains(Path.GetFullPath(candidate)));
        // Removal proceeds only on NoTrustedProcess. TrustedProcessFound and any state the check
        // could not settle both refuse, with different messages.
        if (state == UntrackedGameProcessState.NoTrustedProcess) return;
        throw new InvalidOperationException(state == UntrackedGameProcessState.TrustedProcessFound
            ? "Stop every signed launcher, server and helper from " + resolved.Profile.Package.DisplayName +
              "'s installation before removing the game."
            : "Peldedex could not verify that every signed " + resolved.Profile.Package.DisplayName +
              " process is stopped, so removal was refused.");
    }

    /// <summary>
    /// Only these two package IDs take the launcher-handoff path.
    /// </summary>
    private static bool IsLauncherHandoffPackage(ServerProfile profile) =>
        profile.Package.PackageId is "windrose" or "icarus";

    /// <summary>
    /// `includeHelpers` adds each game's crash or report helper. Other packages yield one name, the
    /// launch executable's stem; for example, "bin/Server.exe" gives "Server".
    /// </summary>
    private static IReadOnlyList<string> GetTrustedProcessNames(
        ServerProfile profile,
        bool includeHelpers) =>
        profile.Package.PackageId switch
        {
            // WindRose can exit its trusted launcher and leave the actual headless server process running. Match only that exact WindRose stem; do not add a broad/generic service name.
            "windrose" when includeHelpers => ["WindroseServer", "WindroseServer-Win64-Shipping", "crashpad_handler"],
            "windrose" => ["WindroseServer", "WindroseServer-Win64-Shipping"],
            // Icarus can run its signed launcher and reporter alongside the actual server executable.
            "icarus" when includeHelpers => ["IcarusServer", "IcarusServer-Win64-Shipping", "CrashReportClient"],
            "icarus" => ["IcarusServer", "IcarusServer-Win64-Shipping"],
            _ => [Path.GetFileNameWithoutExtension(profile.Launch.ExecutableRelativePath)],
        };

    /// <summary>
    /// True only for a launcher-handoff package whose recorded executable is the profile's resolved
    /// launch executable, compared as full paths ignoring case.
    /// </summary>
    private bool IsWindRoseLauncherIdentity(ServerProfile profile, ServerStatus status) =>
        IsLauncherHandoffPackage(profile) &&
        !string.IsNullOrWhiteSpace(status.ExecutablePath) &&
        string.Equals(
            Path.GetFullPath(status.ExecutablePath),
            Path.GetFullPath(Peldedex.Core.Configuration.ProfileResolution.ResolveExecutable(profile, _paths)),
            StringComparison.OrdinalIgnoreCase);

    // Reordering stays silent: it rejects every stale/invalid validated snapshot and never starts, stops, rewrites or preflights a process.
    public async Task<ReorderServersResult> ReorderAsync(ReorderServersPayload payload, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // The maintenance scope is taken before waiting on `_lifecycle`, and the semaphore is
        // released in `finally` even when validation throws.
        using var maintenance = BeginMaintenanceOperation();
        await EnsureInitializedAsync(cancellationToken);
        await _lifecycle.WaitAsync(cancellationToken);
        try
        {
            var current = await _profiles.ListAsync(cancellationToken);
            var currentIds = current.Select(profile => profile.Id).ToHashSet();
            // The payload must be a permutation of the current IDs: with current {A, B, C}, [C, A,
            // B] passes, while [A, A, C] fails the distinct count and [A, B] fails the length
            // check.
            if (payload.ProfileIds is null ||
                payload.ProfileIds.Count != currentIds.Count ||
                payload.ProfileIds.Count != payload.ProfileIds.Distinct().Count() ||
                payload.ProfileIds.Any(id => !currentIds.Contains(id)))
            {
                throw new ArgumentException("Server order must contain every current profile ID exactly once.");
            }

            // Only stable Service-owned package IDs are durable; display names, versions and local paths remain outside the order contract.
            var normalized = NormalizeProfileOrder(payload.ProfileIds, current);
            // The saved catalog always marks initial provisioning complete, together with the
            // normalised order.
            await _catalogStore.SaveAsync(new ServerCatalog
            {
                InitialProvisioningCompleted = true,
                ProfileOrder = normalized
            }, cancellationToken);
            return new ReorderServersResult(normalized);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Catalog IDs come first in catalog order. Unknown IDs are skipped, and a repeated ID is used
    /// once because `Remove` succeeds only the first time: with profiles A, B, C and order [C, X,
    /// C], the order starts [C].
    /// </summary>
    private static IReadOnlyList<ServerProfile> ApplyProfileOrder(
        IReadOnlyList<ServerProfile> profiles,
        ServerCatalog? catalog)
    {
        var remaining = profiles.ToDictionary(value => value.Id);
        var ordered = new List<ServerProfile>(profiles.Count);
        foreach (var id in catalog?.ProfileOrder ?? Array.Empty<Guid>())
        {
            if (remaining.Remove(id, out var profile))
                ordered.Add(profile);
        }

        // Profiles absent from an older/foreign order keep the historical display-name order and are not rewritten by this read path.
        ordered.AddRange(remaining.Values.OrderBy(
            profile => profile.DisplayName,
            StringComparer.OrdinalIgnoreCase));
        // The leftover profiles (A, B in that example) follow by display name, ignoring case,
        // before the whole list is grouped by package ID.
        return ServerGroupOrder.Normalize(ordered, ServerGroupKey);
    }

    internal static string ServerGroupKey(ServerProfile profile) => profile.Package.PackageId;

    internal static Guid[] NormalizeProfileOrder(
        IReadOnlyList<Guid> order,
        IReadOnlyList<ServerProfile> profiles)
    {
        var byId = profiles.ToDictionary(profile => profile.Id);
        // IDs with no matching profile are passed with a null group key.
        return ServerGroupOrder.Normalize(
            order,
            id => byId.TryGetValue(id, out var profile) ? ServerGroupKey(profile) : null).ToArray();
    }

    public async Task<ServerProfile> GetProfileAsync(Guid profileId, CancellationToken cancellationToken)
    {
        // Unknown IDs throw `KeyNotFoundException`; a found profile is returned in its
        // runtime-resolved form, not as stored.
        await EnsureInitializedAsync(cancellationToken);
        var profile = await _profiles.GetAsync(profileId, cancellationToken) ??
            throw new KeyNotFoundException("The requested server profile was not found.");
        return await ResolveRuntimeProfileAsync(profile, cancellationToken).ConfigureAwait(false);
    }

    // A user name never invalidates or replaces the server's identity: check the current display-name index before publishing the updated profile through the existing unique-file store.
    // Other games can validate and persist a name-only edit; only an exact signed schema-v2 package must reconfirm its capability contract.
    // The failure never changes the previous profile or deletes its records.
    public async Task<ServerProfile> RenameProfileAsync(
        Guid profileId,
        Func<ServerProfile, IReadOnlyList<ServerProfile>, ServerProfile> rename,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(rename);
        await EnsureInitializedAsync(cancellationToken);
        // One semaphore per profile ID serialises rename with other commands that take the same
        // entry from `_profileCommands`.
        var command = _profileCommands.GetOrAdd(profileId, static _ => new SemaphoreSlim(1, 1));
        await command.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var existing = await _profiles.GetAsync(profileId, cancellationToken).ConfigureAwait(false) ??
                throw new KeyNotFoundException("The requested server profile was not found.");

            var allProfiles = await _profiles.ListAsync(cancellationToken).ConfigureAwait(false);
            // The delegate gets the current profile and the full list, so it can check the new
            // name against other profiles' names.
            var updated = rename(existing, allProfiles);
            // `ReferenceEquals` means the delegate must keep the same Package instance; an equal
            // but copied package is rejected as well as a changed ID.
            if (updated.Id != existing.Id || !ReferenceEquals(updated.Package, existing.Package))
                throw new InvalidOperationException("A rename may change only the server's name.");

            // Only schema-v2 adapter packages are re-resolved, and only when a resolver is
            // configured. InvalidData and Argument failures become `InvalidOperationException`;
            // other exceptions pass through unchanged.
            if (_runtimeProfileResolver is not null && updated.AdapterPackageV2 is not null)
            {
                try { await _runtimeProfileResolver.ResolveAsync(updated, cancellationToken).ConfigureAwait(false); }
                catch (Exception exception) when (
                    exception is InvalidDataException or ArgumentException)
                {
                    throw new InvalidOperationException(
                        "Peldedex could not confirm the new name with this game's signed package, so the server keeps its old name.",
                        exception);
                }
            }

            // Saving comes last, so any earlier throw leaves the stored profile unchanged.
            await _profiles.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
            return updated;
        }
        finally { command.Release(); }
    }
}
