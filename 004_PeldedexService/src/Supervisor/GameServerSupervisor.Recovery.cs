/*
 * Reconciles a profile's saved runtime record with the live system, typically after the service
 * restarts, and returns the status callers should see. Console-owner profiles are handed off
 * immediately; a missing record becomes a saved Stopped record. A record without a PID is either
 * returned as already stopped, settled as an interrupted schema-v2 package start by searching for
 * processes matching the manifest executables, or rejected. A record with a PID is verified, its
 * path fields are repaired, and the process is re-registered in _ownedProcesses with an exit
 * observer. Every persisted change goes through _runtimeStates.
 */
using System.Diagnostics;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;
using Peldedex.Service.ConsoleOwnerGame;
using Peldedex.Service.GameAdapters;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Peldedex.Service.Supervisor;

internal sealed partial class GameServerSupervisor : IAsyncDisposable
{
    public async Task<ServerStatus> RecoverAsync(
        ResolvedGameAdapterRuntimeProfile selected,
        CancellationToken cancellationToken)
    {
        var profile = selected.Profile;
        // Profiles held by the console-owner path never read or write _runtimeStates here; their
        // status comes from a separate lookup.
        if (ConsoleOwnerGameProfileHoldGuard.RequireSelectedDeclaration(selected))
        {
            return await GetConsoleOwnerStatusAsync(profile, cancellationToken).ConfigureAwait(false);
        }

        var status = await _runtimeStates.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        // With no saved record there is nothing to reconcile, so a Stopped record is persisted and
        // the next recovery reads it instead of taking this branch again.
        if (status is null)
        {
            status = ServerStatus.Stopped(profile.Id);
            await _runtimeStates.SaveAsync(status, cancellationToken).ConfigureAwait(false);
            return status;
        }

        var expectedProcessId = status.ProcessId;
        if (expectedProcessId is null)
        {
            if (IsAuthoritativelyStopped(status))
            {
                return status;
            }

            // Matches only a v2 package start that was interrupted before any process was
            // recorded, under the same portable root (compared case-insensitively).
            if (status.State == ServerState.Starting
                && status.ProvisioningKind == ServerProvisioningKind.SchemaV2Package
                && status.ProcessStartedAtUtc is null
                && status.ExecutablePath is null
                && status.ProvisioningStartedAtUtc is { } provisioningStartedAt
                && string.Equals(status.PortableRootPath, _paths.RootDirectory, StringComparison.OrdinalIgnoreCase))
            {
                // Manifest paths are resolved against the root and normalized to full paths, so a
                // relative entry such as bin/server.exe becomes an absolute path under the root
                // that candidate processes are compared against.
                var executables = selected.CompiledPackageV2.Manifest.Process.ManagedExecutableRelativePaths
                    .Concat(selected.CompiledPackageV2.Manifest.Process.AuxiliaryExecutableRelativePaths)
                    .Select(_paths.ResolveRootRelative)
                    .Select(Path.GetFullPath)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Bare file names narrow the process query, and the path predicate below confirms
                // each candidate's full path against the executable set.
                var processNames = executables
                    .Select(Path.GetFileNameWithoutExtension)
                    .Where(static name => !string.IsNullOrEmpty(name))
                    .Select(static name => name!)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                var untracked = _untrackedGameProcessQuery.GetState(
                    processNames,
                    candidate => executables.Contains(Path.GetFullPath(candidate)));
                // Only a definite absence of trusted processes allows the start to be marked
                // Failed. This clears the record, drops the PID-less launch data and sets the
                // desired state to Stopped so a new start is allowed.
                if (untracked is UntrackedGameProcessState.NoTrustedProcess)
                {
                    var recovered = new ServerStatus
                    {
                        ProfileId = profile.Id,
                        State = ServerState.Failed,
                        DesiredState = DesiredServerState.Stopped,
                        UpdatedAtUtc = _time.GetUtcNow(),
                        LastError =
                            "Peldedex recovered an interrupted signed server start after confirming no signed launcher or server process remains. The server can be started again."
                    };
                    await _runtimeStates.SaveAsync(recovered, cancellationToken).ConfigureAwait(false);
                    _logger.LogWarning(
                        "Recovered interrupted signed server start for profile {ProfileId}; no matching process remains",
                        profile.Id);
                    return recovered;
                }

                // This explanation is added only to the returned copy; the stored launch record is
                // left unchanged.
                return status with
                {
                    LastError =
                        "An interrupted server start still has a matching or uninspectable process. Stop that game server before retrying; its launch record has been preserved."
                };
            }

            // A live server always has a schema-v2 PID. Pre-launch Installing/Stopping
            // records and incomplete v2 records are outside the durable-process
            // contract. Never synthesize or mutate a PID from a path, name, command
            // line, or executable list.
            throw new InvalidDataException(
                "A schema-v2 server profile has an incomplete live or provisioning identity. Mutating operations remain blocked.");
        }

        // The Running state is applied only to the copy passed to the verifier. The stored status
        // stays as it was until verification succeeds.
        var candidate = status with
        {
            // A recorded PID is trusted evidence of an existing game process, but
            // it is not trusted evidence about upgraded state. Schema-v1 records
            // become running only after signed V2 process proof; normalize
            // whichever state was stored before that proof is available.
            State = ServerState.Running,
            DesiredState = DesiredServerState.Running,
            PortableRootPath = status.PortableRootPath ?? _paths.RootDirectory
        };
        var verification = await _runningProcessVerifier
            .VerifyAsync(profile, candidate, cancellationToken)
            .ConfigureAwait(false);
        if (!verification.IsVerified)
        {
            // Only a vanished process allows the record to be rewritten. Every other verification
            // failure throws and keeps the saved identity.
            if (verification.Failure == RunningGameProcessIdentityFailure.ProcessUnavailable)
            {
                // The process record proves the exact PID vanished before this
                // Service could inspect it. Clear the stale live identity without
                // treating it as proof that a second server is running.
                var reconciled = ReconcileUnavailableProcess(status, _time.GetUtcNow());
                await _runtimeStates
                    .SaveAsync(reconciled, cancellationToken)
                    .ConfigureAwait(false);
                return reconciled;
            }

            throw new InvalidDataException(
                $"Peldedex preserved the recorded schema-v2 process identity for {profile.DisplayName} because it could not safely inspect or trust that process ({verification.Failure}).");
        }

        // A verified snapshot must carry an executable path, because it becomes the durable
        // identity written into the record below.
        var executablePath = verification.Snapshot?.ExecutablePath
            ?? throw new InvalidDataException("The verified schema-v2 process identity has no executable path.");
        // Repairs are written only when the root is missing or the executable path differs, so an
        // already consistent record causes no write.
        if (status.PortableRootPath is null
            || !string.Equals(status.ExecutablePath, executablePath, StringComparison.OrdinalIgnoreCase))
        {
            // A verified identity without its reboot filesystem authority is repaired
            // before service resumes. Existing v2 identities remain compatible.
            status = status with
            {
                PortableRootPath = _paths.RootDirectory,
                ExecutablePath = executablePath
            };
            await _runtimeStates.SaveAsync(status, cancellationToken).ConfigureAwait(false);
        }

        // Terraria stops cleanly through its standard input, so recovery keeps the PID only when
        // this instance holds an owned process with redirected input. Otherwise the saved record
        // is marked Failed with a desired state of Stopped, while ProcessId and ExecutablePath are
        // kept.
        if (selected.CompiledPackageV2?.Manifest.Process.StopKind == GameAdapterStopKind.TerrariaStdinSaveExit
            && (!_ownedProcesses.TryGetValue(profile.Id, out var ownedProcess)
                || !ownedProcess.StartInfo.RedirectStandardInput))
        {
            var pidOnly = status with
            {
                State = ServerState.Failed,
                DesiredState = DesiredServerState.Stopped,
                LastError =
                    "Terraria is still running, but this Service does not retain its saving-stop input channel. Process identity and world files are preserved; PID adoption cannot recreate that channel."
            };
            await _runtimeStates.SaveAsync(pidOnly, cancellationToken).ConfigureAwait(false);
            return pidOnly;
        }

        // The repaired status is reopened here, so the observer attaches to the verified
        // executable path.
        if (!TryOpenOwnedProcess(status, out var signedProcess, out var newObservation))
        {
            // The schema-v2 supervisor created this live identity. A failed
            // observer reopen proves process access problems, not that the saved
            // identity is invalid.
            throw new InvalidDataException(
                $"Peldedex preserved the recorded schema-v2 process identity for {profile.DisplayName} because it could not attach a process observer safely.");
        }

        // Registration happens only for a new observation, which avoids replacing an existing
        // _ownedProcesses entry and attaching a second exit observer.
        if (newObservation)
        {
            _ownedProcesses[profile.Id] = signedProcess;
            TrackExitObserver(profile, signedProcess, status, Task.CompletedTask);
        }

        // This returns the stored status as repaired, not the Running candidate used for
        // verification.
        return status;
    }
}
