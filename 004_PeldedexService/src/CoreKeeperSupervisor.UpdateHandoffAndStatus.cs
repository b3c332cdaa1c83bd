/*
 * Reconciles recorded server state with live processes when the Service starts or reports status,
 * and turns raw log bytes into a bounded list of sanitized lines. A handoff manifest is read and
 * checked against this root. Adoption of the manifest's processes goes through several
 * verification passes, and the manifest is deleted only once every check has passed. Status reads
 * start from the durable record, route pending provisioning to recovery, verify the recorded
 * process identity and either adopt the live process, try a WindRose launcher handoff or save a
 * reconciled NeedsAttention record. Process objects pass into _ownedProcesses only when this code
 * owns them; all others are disposed.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;
using Peldedex.Core.Persistence;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

internal sealed partial class CoreKeeperSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Returns null when the store has no manifest. A manifest is returned only if
    /// _updateHandoffStore.IsForCurrentRoot accepts it and each profile id appears once; otherwise
    /// this throws. For example, ids [A, B, A] give 2 distinct against a count of 3, so it throws.
    /// </summary>
    private async Task<ServiceUpdateHandoffManifest?> ReadCurrentRootUpdateHandoffAsync(CancellationToken cancellationToken)
    {
        var manifest = await _updateHandoffStore.ReadAsync(cancellationToken).ConfigureAwait(false);
        if (manifest is null) return null;
        if (!_updateHandoffStore.IsForCurrentRoot(manifest)
            || manifest.RunningServers.Select(status => status.ProfileId).Distinct().Count() != manifest.RunningServers.Count)
            throw new InvalidDataException("The Service update handoff was not created by this exact portable root or contains duplicate profile identities.");
        return manifest;
    }

    /// <summary>
    /// Any failed check throws InvalidDataException before the manifest is deleted, so a rejected
    /// handoff leaves the manifest in place. The order is: ids are distinct and known, durable
    /// records are stable, the Running set equals the manifest set, the claimed identities match
    /// the durable ones, and the verifier classifies each process.
    /// </summary>
    private async Task AdoptCompleteUpdateHandoffAsync(
        ServiceUpdateHandoffManifest manifest,
        IReadOnlyList<ServerProfile> profiles,
        CancellationToken cancellationToken)
    {
        var byProfile = profiles.ToDictionary(kv => kv.Id);
        var manifestIds = manifest.RunningServers.Select(status => status.ProfileId).ToArray();
        if (manifestIds.Length != manifestIds.Distinct().Count() || manifestIds.Any(id => !byProfile.ContainsKey(id)))
            throw new InvalidDataException("The Service update handoff does not map one-to-one onto current trusted profiles.");

        var durableByProfile = new Dictionary<Guid, ServerStatus>();
        foreach (var profile in profiles)
        {
            // A profile with no durable record is checked as a fresh Stopped status. Every profile
            // must be either Running with Running desired, or pass IsAuthoritativelyStopped;
            // anything in between aborts adoption.
            var durable = await ciw.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false)
                ?? ServerStatus.Stopped(profile.Id);
            if (durable.State == ServerState.Running && durable.DesiredState == DesiredServerState.Running) durableByProfile[profile.Id] = durable;
            else if (!IsAuthoritativelyStopped(durable)) throw new InvalidDataException($"The durable state for {profile.DisplayName} is not stable enough for update-handoff adoption.");
        }
        // Both directions matter. A durable Running profile missing from the manifest makes the
        // sets differ. So does a manifest entry whose durable record is stopped, and without this
        // check that entry would fail with a missing key at the durableByProfile lookup below.
        if (!durableByProfile.Keys.ToHashSet().SetEquals(manifestIds))
            throw new InvalidDataException("The Service update handoff does not exactly represent every durable Running identity in this portable root.");

        var verified = new List<(ServerProfile Profile, ServerStatus Status)>(manifest.RunningServers.Count);
        var provenExited = new List<(ServerProfile Profile, ServerStatus Status)>();
        foreach (var claimed in manifest.RunningServers)
        {
            var profile = byProfile[claimed.ProfileId];
            var durable = durableByProfile[profile.Id];
            // Process id, start time and executable path must equal the durable record, and both
            // root paths must equal ciu.RootDirectory. Path comparisons ignore case.
            if (claimed.State != ServerState.Running
                || claimed.DesiredState != DesiredServerState.Running
                || durable.ProcessId != claimed.ProcessId
                || durable.ProcessStartedAtUtc != claimed.ProcessStartedAtUtc
                || !string.Equals(durable.ExecutablePath, claimed.ExecutablePath, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(claimed.PortableRootPath, ciu.RootDirectory, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(durable.PortableRootPath, ciu.RootDirectory, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"The durable process identity for {profile.DisplayName} no longer matches its update handoff.");

            // Only ProcessUnavailable counts as proof that the process exited. Any other failure
            // refuses the whole adoption, not just this profile.
            var verification = await _runningProcessVerifier.VerifyAsync(profile, durable, cancellationToken).ConfigureAwait(false);
            if (verification.IsVerified) verified.Add((profile, durable));
            else if (verification.Failure == RunningGameProcessIdentityFailure.ProcessUnavailable) provenExited.Add((profile, durable));
            else throw new InvalidDataException($"Peldedex refused update-handoff adoption for {profile.DisplayName} ({verification.Failure}).");
        }

        // opened holds Process objects not yet handed to _ownedProcesses. The finally block
        // disposes whatever is left, so a throw part way through releases the handles. Clearing
        // the list after the handoff stops adopted processes from being disposed.
        var opened = new List<(ServerProfile Profile, ServerStatus Status, Process Process)>();
        try
        {
            foreach (var processEvidence in verified)
            {
                // A handle that cannot be opened, or is not owned here, is not adopted. A fresh
                // verification decides whether the process has exited since the first pass or the
                // adoption must be refused.
                if (!TryOpenOwnedProcess(processEvidence.Status, out var observer, out var ownsObject) || !ownsObject)
                {
                    var observation = await _runningProcessVerifier.VerifyAsync(processEvidence.Profile, processEvidence.Status, cancellationToken).ConfigureAwait(false);
                    if (observation.Failure == RunningGameProcessIdentityFailure.ProcessUnavailable) provenExited.Add(processEvidence);
                    else throw new InvalidDataException($"Peldedex could not attach a fresh observer to {processEvidence.Profile.DisplayName}'s verified update-handoff process ({observation.Failure}).");
                    continue;
                }
                opened.Add((processEvidence.Profile, processEvidence.Status, observer));
            }

            // Runs backwards so that RemoveAt(index) cannot shift entries still to be visited.
            // This re-checks each identity after its handle was opened, which catches an exit
            // between the first verification and the open.
            for (var index = opened.Count - 1; index >= 0; index--)
            {
                var opened0 = opened[index];
                var finalVerification = await _runningProcessVerifier.VerifyAsync(opened0.Profile, opened0.Status, cancellationToken).ConfigureAwait(false);
                if (finalVerification.IsVerified) continue;
                if (finalVerification.Failure == RunningGameProcessIdentityFailure.ProcessUnavailable)
                {
                    opened0.Process.Dispose();
                    opened.RemoveAt(index);
                    provenExited.Add((opened0.Profile, opened0.Status));
                    continue;
                }
                throw new InvalidDataException($"Peldedex refused final update-handoff adoption for {opened0.Profile.DisplayName} ({finalVerification.Failure}).");
            }

            // Deletion comes after every refusal path and before any status is saved or any
            // process is adopted.
            _updateHandoffStore.Delete();
            foreach (var exited in provenExited)
            {
                // The durable status here is Running, so ReconcileUnavailableProcess yields
                // NeedsAttention with the generic message and keeps desired Running. The message
                // is then replaced with one naming the package.
                var reconciled = ReconcileUnavailableProcess(exited.Status, DateTimeOffset.UtcNow) with
                {
                    LastError = $"{exited.Profile.Package.DisplayName} exited while Peldedex was restarting for an update. The server can be started again."
                };
                await ciw.SaveAsync(reconciled, cancellationToken).ConfigureAwait(false);
                cix.LogWarning("Reconciled {PackageId} profile {ProfileId} to Error because its exact update-handoff process exited before Service restart", exited.Profile.Package.PackageId, exited.Profile.Id);
            }

            foreach (var adopted in opened)
            {
                // The dictionary now owns the Process. Each log cursor is captured with
                // startFromCurrentEnd false and is reset if the file shrinks. A profile of another
                // kind gets no cursor.
                _ownedProcesses[adopted.Profile.Id] = adopted.Process;
                if (TrustedServerProfile.IsCoreKeeper(adopted.Profile)) CaptureCoreKeeperLogCursor(adopted.Profile.Id, startFromCurrentEnd: false, resetWhenFileShrinks: true);
                else if (TrustedServerProfile.IsWindRose(adopted.Profile)) CaptureWindRoseLogCursor(adopted.Profile.Id, startFromCurrentEnd: false, resetWhenFileShrinks: true);
                else if (TrustedServerProfile.IsValheim(adopted.Profile)) CaptureValheimLogCursor(adopted.Profile.Id, startFromCurrentEnd: false, resetWhenFileShrinks: true);
                TrackExitObserver(adopted.Profile, adopted.Process, adopted.Status, Task.CompletedTask);
                cix.LogInformation("Re-adopted {PackageId} profile {ProfileId} from a verified complete same-root Service update handoff as PID {ProcessId}", adopted.Profile.Package.PackageId, adopted.Profile.Id, adopted.Status.ProcessId);
            }
            opened.Clear();
        }
        finally
        {
            foreach (var orphan in opened) orphan.Process.Dispose();
        }
    }

    /// <summary>
    /// Steps run in a fixed order: provisioning recovery, records without a process id, identity
    /// verification, opening a handle, a WindRose child check, adoption, and finally a refreshed
    /// Running record. Returned records that changed are saved first.
    /// </summary>
    private async Task<ServerStatus> GetStatusCoreAsync(ServerProfile profile, CancellationToken cancellationToken)
    {
        TrustedServerProfile.Validate(profile);
        var durable = await ciw.GetAsync(profile.Id, cancellationToken);
        var status = durable ?? ServerStatus.Stopped(profile.Id);
        // Records still marked as provisioning go to their recovery paths before any
        // process-identity checks.
        if (status.ProvisioningKind == ServerProvisioningKind.WindRoseFirstRun)
            return await RecoverWindRoseFirstRunProvisioningAsync(profile, status, cancellationToken).ConfigureAwait(false);
        if (status.ProvisioningKind == ServerProvisioningKind.ManagedNetworkStart)
            return await RecoverManagedServerStartAsync(profile, status, cancellationToken).ConfigureAwait(false);
        // A retained wrapper with no recorded process id cannot be tied to a durable identity, so
        // this throws rather than guess.
        if (status.ProcessId is null && _ownedProcesses.ContainsKey(profile.Id))
            throw new InvalidDataException($"Peldedex retained a process wrapper for {profile.DisplayName} but could not prove a durable process identity. Mutating operations remain blocked.");

        // With no process id, a launcher-handoff package in a plain Starting record with desired
        // Running gets one adoption attempt with process id 0. Starting, Stopping and Updating
        // records are then reconciled and saved; any other state is returned as stored.
        if (status.ProcessId is null)
        {
            if (IsLauncherHandoffPackage(profile) && status.State == ServerState.Starting && status.ProvisioningKind == ServerProvisioningKind.None && status.DesiredState == DesiredServerState.Running)
            {
                var recovered = await TryAdoptWindRoseProcessCoreAsync(profile, status, 0, cancellationToken, stopIfUnverifiable: false, startSupervision: status.State == ServerState.Starting);
                if (recovered is not null) return recovered;
            }
            if (status.State is ServerState.Starting or ServerState.Stopping or ServerState.Updating)
            {
                var reconciled = ReconcileUnavailableProcess(status, DateTimeOffset.UtcNow);
                await ciw.SaveAsync(reconciled, cancellationToken);
                return reconciled;
            }
            return status;
        }

        // While a handoff for this profile is pending, a Starting record is settled only by an
        // adoption attempt, with the stored status as the fallback.
        if (IsLauncherHandoffPackage(profile) && status.State == ServerState.Starting && status.DesiredState == DesiredServerState.Running && _pendingWindRoseHandoffs.Contains(profile.Id))
        {
            var pendingHandoff = await TryAdoptWindRoseProcessCoreAsync(profile, status, 0, cancellationToken, stopIfUnverifiable: false);
            return pendingHandoff ?? status;
        }

        // The record is always verified as a Running/Running candidate, and the current root fills
        // in a missing root path. This way a Starting or Stopping record with a live process is
        // checked on the same terms as a Running one.
        var verificationCandidate = status with
        {
            State = ServerState.Running,
            DesiredState = DesiredServerState.Running,
            PortableRootPath = status.PortableRootPath ?? ciu.RootDirectory
        };
        var verification = await _runningProcessVerifier.VerifyAsync(profile, verificationCandidate, cancellationToken).ConfigureAwait(false);
        if (!verification.IsVerified)
        {
            // When the recorded launcher is gone, its game process may still be running, so
            // adoption is tried first. stopIfUnverifiable is false while a handoff is pending, and
            // a still-pending handoff keeps the record Starting with its error cleared.
            if (verification.Failure == RunningGameProcessIdentityFailure.ProcessUnavailable)
            {
                if (IsLauncherHandoffPackage(profile) && IsWindRoseLauncherIdentity(profile, status) && status.DesiredState == DesiredServerState.Running)
                {
                    var recovered = await TryAdoptWindRoseProcessCoreAsync(profile, status, 0, cancellationToken, stopIfUnverifiable: !_pendingWindRoseHandoffs.Contains(profile.Id));
                    if (recovered is not null) return recovered;
                    if (_pendingWindRoseHandoffs.Contains(profile.Id))
                    {
                        var awaitingHandoff = status with { State = ServerState.Starting, UpdatedAtUtc = DateTimeOffset.UtcNow, LastError = null };
                        await ciw.SaveAsync(awaitingHandoff, cancellationToken);
                        return awaitingHandoff;
                    }
                }
                var reconciled = ReconcileUnavailableProcess(status, DateTimeOffset.UtcNow);
                await ciw.SaveAsync(reconciled, cancellationToken);
                return reconciled;
            }

            // Any failure other than an exit keeps the stored record untouched and blocks the
            // caller with an exception.
            throw new InvalidDataException($"Peldedex preserved the recorded {status.State} identity for {profile.DisplayName} because it could not safely inspect or trust that process ({verification.Failure}).");
        }
        // A record without a root path gets the current root saved, but only after verification
        // has passed.
        if (status.PortableRootPath is null)
        {
            status = status with { PortableRootPath = ciu.RootDirectory };
            verificationCandidate = verificationCandidate with { PortableRootPath = ciu.RootDirectory };
            await ciw.SaveAsync(status, cancellationToken).ConfigureAwait(false);
        }

        // When no handle can be opened, the same launcher fallbacks apply. Otherwise a fresh
        // verification separates an exit, which is reconciled, from anything else, which throws.
        if (!TryOpenOwnedProcess(status, out var process, out var ownsProcessObject))
        {
            if (IsLauncherHandoffPackage(profile) && status.DesiredState == DesiredServerState.Running)
            {
                var recovered = await TryAdoptWindRoseProcessCoreAsync(profile, status, 0, cancellationToken, stopIfUnverifiable: !_pendingWindRoseHandoffs.Contains(profile.Id));
                if (recovered is not null) return recovered;
            }
            if (IsLauncherHandoffPackage(profile) && status.DesiredState == DesiredServerState.Running && _pendingWindRoseHandoffs.Contains(profile.Id))
            {
                var awaitingHandoff = status with { State = ServerState.Starting, UpdatedAtUtc = DateTimeOffset.UtcNow, LastError = null };
                await ciw.SaveAsync(awaitingHandoff, cancellationToken);
                return awaitingHandoff;
            }
            verification = await _runningProcessVerifier.VerifyAsync(profile, verificationCandidate, cancellationToken).ConfigureAwait(false);
            if (verification.Failure == RunningGameProcessIdentityFailure.ProcessUnavailable)
            {
                var reconciled = ReconcileUnavailableProcess(status, DateTimeOffset.UtcNow);
                await ciw.SaveAsync(reconciled, cancellationToken);
                return reconciled;
            }
            throw new InvalidDataException($"Peldedex preserved the recorded Running identity for {profile.DisplayName} because it could not attach a process observer safely ({verification.Failure}).");
        }
        // Even with the launcher's handle open, a launcher identity is checked for a live child
        // process. The current process id, output pump and handle are passed along for
        // supervision.
        if (IsLauncherHandoffPackage(profile) && status.DesiredState == DesiredServerState.Running && IsWindRoseLauncherIdentity(profile, status))
        {
            var liveChild = await TryAdoptWindRoseProcessCoreAsync(
                profile,
                status,
                status.ProcessId!.Value,
                cancellationToken,
                stopIfUnverifiable: false,
                supervisingLauncher: _outputPumps.GetValueOrDefault(profile.Id),
                supervisingProcess: process);
            if (liveChild is not null) return liveChild;
        }
        // A handle is adopted only when this code owns it and the record's full path, without its
        // trailing separator, equals ciu.RootDirectory ignoring case. Setting ownsProcessObject to
        // false hands the handle over, so the Dispose below skips it.
        if (ownsProcessObject && status.PortableRootPath is not null && string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(status.PortableRootPath)), ciu.RootDirectory, StringComparison.OrdinalIgnoreCase))
        {
            _ownedProcesses[profile.Id] = process;
            TrackExitObserver(profile, process, status, Task.CompletedTask);
            cix.LogInformation("Adopted a verified same-root {PackageId} process for profile {ProfileId} as PID {ProcessId}", profile.Package.PackageId, profile.Id, status.ProcessId);
            ownsProcessObject = false;
        }
        if (ownsProcessObject) process.Dispose();
        if (TrustedServerProfile.IsCoreKeeper(profile)) EnsureCoreKeeperLogCursor(profile.Id);
        else if (TrustedServerProfile.IsWindRose(profile)) EnsureWindRoseLogCursor(profile.Id);
        else if (TrustedServerProfile.IsValheim(profile)) EnsureValheimLogCursor(profile.Id);
        // A verified record that is not Running is returned as stored. A Running one gets a new
        // timestamp, join metadata as GameId (or the old GameId when none is read), a cleared
        // error, and is saved.
        if (status.State != ServerState.Running) return status;
        var gameId = TryReadJoinMetadata(profile, status.ProcessStartedAtUtc);
        var reconciledRunning = status with { State = ServerState.Running, UpdatedAtUtc = DateTimeOffset.UtcNow, GameId = gameId ?? status.GameId, LastError = null };
        await ciw.SaveAsync(reconciledRunning, cancellationToken);
        return reconciledRunning;
    }

    /// <summary>
    /// Saved settings are materialized only when the native bootstrap completed. Only the listed
    /// exception types are logged and swallowed; others propagate. Every path produces
    /// NeedsAttention with desired Stopped, and the message depends on whether the bootstrap
    /// completed and whether settings were applied. The save uses CancellationToken.None.
    /// </summary>
    private async Task<ServerStatus> FinalizeRecoveredWindRoseProvisioningAsync(ServerProfile profile, bool nativeBootstrapComplete, CancellationToken cancellationToken)
    {
        var settingsApplied = false;
        if (nativeBootstrapComplete)
        {
            try
            {
                await (ciz ?? new PackageSettingsMaterializer(ciu, null)).MaterializeAsync(profile, cancellationToken).ConfigureAwait(false);
                settingsApplied = true;
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or InvalidDataException or NotSupportedException or UnauthorizedAccessException)
            {
                cix.LogError(ex, "Could not apply saved settings while recovering first-run provisioning for {PackageId} profile {ProfileId}", profile.Package.PackageId, profile.Id);
            }
        }

        var message = settingsApplied
            ? "Peldedex safely recovered WindRose's interrupted first-run provisioning and applied the saved settings. Start the server again."
            : nativeBootstrapComplete
                ? "Peldedex stopped WindRose's interrupted first-run provisioning, but could not apply the saved settings. Review the local service log, then start the server again."
                : "Peldedex safely stopped WindRose's interrupted first-run provisioning before its native identity and first world were complete. Start the server again to retry.";
        var recovered = new ServerStatus
        {
            ProfileId = profile.Id,
            State = ServerState.NeedsAttention,
            DesiredState = DesiredServerState.Stopped,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
            LastError = message
        };
        await ciw.SaveAsync(recovered, CancellationToken.None).ConfigureAwait(false);
        return recovered;
    }

    /// <summary>
    /// Releases the recovery anchor in three steps: it is removed from the owned processes only if
    /// it is the exact stored object, its output pump entry is dropped, and it is disposed.
    /// </summary>
    private void ReleaseRecoveredWindRoseProvisioningAnchor(Guid profileId, Process anchor)
    {
        RemoveExactOwnedProcess(profileId, anchor);
        _outputPumps.Remove(profileId);
        anchor.Dispose();
    }

    /// <summary>
    /// Pure function. The timestamp must have a zero offset. A stop that was both requested and
    /// recorded as Stopping counts as finished and becomes Stopped. Any other state becomes
    /// NeedsAttention that keeps the desired state. For example, Starting with desired Running
    /// gives NeedsAttention, desired Running and the interrupted-start message.
    /// </summary>
    internal static ServerStatus ReconcileUnavailableProcess(ServerStatus status, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(status);
        if (nowUtc.Offset != TimeSpan.Zero)
            throw new ArgumentException("The reconciliation timestamp must be UTC.", nameof(nowUtc));

        if (status.State == ServerState.Stopping && status.DesiredState == DesiredServerState.Stopped)
            return ServerStatus.Stopped(status.ProfileId, nowUtc);

        var message = status.State switch
        {
            ServerState.Starting => "Peldedex recovered an interrupted server start with no valid process identity. The server can be started again.",
            ServerState.Updating => "Peldedex recovered an interrupted server update with no valid process identity. The server can be started again.",
            ServerState.Stopping => "Peldedex recovered an interrupted server stop with no valid process identity. The server can be started again.",
            _ => "The recorded server process is no longer running with the expected identity."
        };
        return new ServerStatus
        {
            ProfileId = status.ProfileId,
            State = ServerState.NeedsAttention,
            DesiredState = status.DesiredState,
            UpdatedAtUtc = nowUtc,
            LastError = message
        };
    }

    /// <summary>
    /// Decodes at most MaximumLogTailBytes of UTF-8 and keeps only the last ReturnedLogLines lines,
    /// each passed through SanitizeLogLine. When startsMidFile is set, the partial first line is
    /// dropped, along with any character cut at the start; a tail with no break at all yields no
    /// lines. For example, "ab\r\ncd\n" gives ["ab","cd"], or ["cd"] when mid-file. A final line
    /// with no terminator is kept, and a trailing terminator adds no empty line.
    /// </summary>
    internal static ServerLogResult ParseLogTail(
        ReadOnlySpan<byte> bytes,
        bool startsMidFile,
        IReadOnlyCollection<string>? exactSensitiveValues = null)
    {
        if (bytes.Length > MaximumLogTailBytes) throw new ArgumentOutOfRangeException(nameof(bytes), $"A log tail may contain at most {MaximumLogTailBytes} bytes.");
        var text = Encoding.UTF8.GetString(bytes);
        var cursor = 0;
        if (startsMidFile)
        {
            var firstBreak = FindLineBreak(text, cursor);
            if (firstBreak < 0) return new([]);
            cursor = GetNextLineStart(text, firstBreak);
        }

        var lines = new Queue<string>(ReturnedLogLines);
        while (cursor < text.Length)
        {
            var lineBreak = FindLineBreak(text, cursor);
            var lineEnd = lineBreak < 0 ? text.Length : lineBreak;
            var line = text[cursor..lineEnd];
            // The queue drops its oldest line once it is full, so memory stays bounded at
            // ReturnedLogLines entries however many lines the tail holds.
            if (lines.Count == ReturnedLogLines) lines.Dequeue();
            lines.Enqueue(SanitizeLogLine(line, exactSensitiveValues ?? []));
            if (lineBreak < 0) break;
            cursor = GetNextLineStart(text, lineBreak);
        }

        return new(lines.ToArray());
    }

    /// <summary>
    /// Returns the index of the earliest '\r' or '\n' at or after startIndex, or -1 if neither is
    /// found. For example, "a\nb\r" from 0 returns 1.
    /// </summary>
    private static int FindLineBreak(string text, int startIndex)
    {
        var carriageReturn = text.IndexOf('\r', startIndex);
        var lineFeed = text.IndexOf('\n', startIndex);
        if (carriageReturn < 0) return lineFeed;
        return lineFeed < 0 ? carriageReturn : Math.Min(carriageReturn, lineFeed);
    }

    /// <summary>
    /// A CRLF pair counts as one break, and a lone '\r' or '\n' each counts as one. For example,
    /// "x\r\ny" with a break at 1 continues at 3, while "x\r\ry" continues at 2, which yields an
    /// empty line.
    /// </summary>
    private static int GetNextLineStart(string text, int lineBreak)
    {
        var nextIndex = lineBreak + 1;
        return text[lineBreak] == '\r' && nextIndex < text.Length && text[nextIndex] == '\n'
            ? nextIndex + 1
            : nextIndex;
    }
}
