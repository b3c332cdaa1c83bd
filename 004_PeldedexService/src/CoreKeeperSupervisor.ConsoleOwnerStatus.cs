/*
 * Works out a server profile's status by one of two routes: a console-owner lifecycle, or a
 * locally stored status record. GetStatusCoreAsync sends profiles that the hold guard selects to
 * GetConsoleOwnerStatusAsync. Otherwise it reads the status store and reconciles the record
 * against the machine's processes. Records without a process id are either returned as stopped or
 * recovered from an interrupted start. Records with a process id are verified against the live
 * process, refreshed, and reattached to an owned process observer. Most reconciling branches save
 * the adjusted record to the store before returning it.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Peldedex.Core.Configuration;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Existing;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;
using Peldedex.Core.Security;
using Peldedex.Core.Steam;
using Peldedex.Core.Updates;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service;

internal sealed partial class CoreKeeperSupervisor : IAsyncDisposable
{
    private async Task<ServerStatus> GetConsoleOwnerStatusAsync(
        Peldedex.Core.Configuration.ServerProfile profile,
        CancellationToken token)
    {
        try
        {
            // A non-stopped status is passed through untouched. A stopped one gains this service's
            // portable root only when it has none.
            var status = await RequireConsoleOwnerLifecycle().GetStatusAsync(profile.Id, token).ConfigureAwait(false);
            return status.State != ServerState.Stopped
                ? status
                : status with { PortableRootPath = status.PortableRootPath ?? _portableIdentity.RootDirectory };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or ServerStatusValidationException or Win32Exception or CryptographicException or InvalidOperationException or TimeoutException)
        {
            // Only the listed exception types turn into a held projection carrying this service's
            // portable root; any other exception still propagates to the caller.
            return ConsoleOwnerGameLifecycleProjection.Held(profile.Id, null) with { PortableRootPath = _portableIdentity.RootDirectory };
        }
    }

    private async Task<ServerStatus> GetStatusCoreAsync(
        ResolvedGameAdapterRuntimeProfile selected,
        CancellationToken cancellationToken)
    {
        var profile = selected.Profile;
        if (ConsoleOwnerGameProfileHoldGuard.RequireSelectedDeclaration(selected))
        {
            return await GetConsoleOwnerStatusAsync(profile, cancellationToken).ConfigureAwait(false);
        }

        // Console-owner profiles have returned by this point, so the remaining steps work only on
        // the locally stored record.
        var status = await _statusStore.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false);
        if (status is null)
        {
            // A profile with no record yet is treated as stopped. The record is saved so later
            // reads and mutations find a persisted baseline.
            status = ServerStatus.Stopped(profile.Id);
            await _statusStore.SaveAsync(status, cancellationToken).ConfigureAwait(false);
            return status;
        }

        if (status.ProcessId is null)
        {
            if (IsAuthoritativelyStopped(status))
            {
                return status;
            }

            // Matches a game-adapter start that recorded provisioning but never recorded a
            // launched process or executable, under the same portable root (compared
            // case-insensitively).
            if (status.State == ServerState.Starting &&
                status.ProvisioningKind == ServerProvisioningKind.GameAdapter &&
                status.ProcessStartedAtUtc is null &&
                status.ExecutablePath is null &&
                status.ProvisioningStartedAtUtc is not null &&
                string.Equals(status.PortableRootPath, _portableIdentity.RootDirectory, StringComparison.OrdinalIgnoreCase))
            {
                var package = selected.CompiledPackageV2;
                // Collects the manifest's managed and auxiliary executables as full paths in a
                // case-insensitive set, resolved against the portable root.
                var executables = package.Manifest.Process
                    .ManagedExecutableRelativePaths
                    .Concat(package.Manifest.Process.AuxiliaryExecutableRelativePaths)
                    .Select(_portableIdentity.ResolveRootRelative)
                    .Select(Path.GetFullPath)
                    .ToHashSet(StringComparer.OrdinalIgnoreCase);
                // Reduces those paths to distinct bare file names for the process query. For
                // example, a resolved path ending in bin\Server.exe yields "Server".
                var processNames = executables
                    .Select(Path.GetFileNameWithoutExtension)
                    .Where(name => !string.IsNullOrEmpty(name))
                    .Select(name => name!)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
                // The predicate compares each candidate's full path with the executable set. Any
                // result other than QuerySucceeded (a match, or a query that could not inspect
                // processes) keeps the stored record and only attaches LastError, without saving
                // it.
                if (_untrackedGameProcessQuery.GetState(processNames, candidate => executables.Contains(Path.GetFullPath(candidate))) != UntrackedProcessQueryState.QuerySucceeded)
                {
                    return status with
                    {
                        LastError = "An interrupted server start still has a matching or uninspectable process. Stop that game server before retrying; its launch record has been preserved.",
                    };
                }

                // The recovered record is built fresh, so it drops the provisioning timestamps and
                // the portable root left over from the interrupted start.
                var recovered = new ServerStatus
                {
                    ProfileId = profile.Id,
                    State = ServerState.Stopped,
                    DesiredState = DesiredServerState.Stopped,
                    UpdatedAtUtc = DateTimeOffset.UtcNow,
                    LastError = "Peldedex recovered an interrupted signed server start after confirming no signed launcher or server process remains. The server can be started again.",
                };
                await _statusStore.SaveAsync(recovered, cancellationToken).ConfigureAwait(false);
                _logger.LogWarning("Recovered interrupted signed server start for profile {ProfileId}; no matching process remains", profile.Id);
                return recovered;
            }

            // Any other record without a process id is rejected rather than guessed at.
            throw new InvalidDataException("A schema-v2 server profile has an incomplete live or provisioning identity. Mutating operations remain blocked.");
        }

        {
            // Presents the stored identity to the verifier as running under the effective portable
            // root. The stored record itself keeps its own state.
            var identity = status with
            {
                State = ServerState.Running,
                DesiredState = DesiredServerState.Running,
                PortableRootPath = status.PortableRootPath ?? _portableIdentity.RootDirectory,
            };
            var verification = await _runningProcessVerifier.VerifyAsync(profile, identity, cancellationToken).ConfigureAwait(false);
            if (!verification.IsVerified)
            {
                if (verification.Failure == RunningGameProcessIdentityFailure.ProcessUnavailable)
                {
                    // A process that is gone is the only verification failure that gets reconciled
                    // and saved; every other failure throws and leaves the record unchanged.
                    var reconciled = ReconcileUnavailableProcess(status, DateTimeOffset.UtcNow);
                    await _statusStore.SaveAsync(reconciled, cancellationToken).ConfigureAwait(false);
                    return reconciled;
                }
                throw new InvalidDataException($"Peldedex preserved the recorded schema-v2 process identity for {profile.DisplayName} because it could not safely inspect or trust that process ({verification.Failure}).");
            }
            {
                var verifiedExecutable = verification.Snapshot?.ExecutablePath
                    ?? throw new InvalidDataException("The verified schema-v2 process identity has no executable path.");
                // The record is rewritten only when the portable root is missing or the verified
                // executable path differs (case-insensitively) from the stored one.
                if (status.PortableRootPath is null || !string.Equals(status.ExecutablePath, verifiedExecutable, StringComparison.OrdinalIgnoreCase))
                {
                    status = status with
                    {
                        PortableRootPath = _portableIdentity.RootDirectory,
                        ExecutablePath = verifiedExecutable,
                    };
                    await _statusStore.SaveAsync(status, cancellationToken).ConfigureAwait(false);
                }
            }

            // A pipe-command stop needs the owned process's redirected standard input. If there is
            // no owned process, or it lacks that stream, the record is saved as Stopped even
            // though the process is still alive.
            if (selected.CompiledPackageV2?.Manifest.Process.StopKind == GameAdapterStopKind.PipeCommand &&
                (!_ownedProcesses.TryGetValue(profile.Id, out var existingProcess) || !existingProcess.StartInfo.RedirectStandardInput))
            {
                var alive = status with
                {
                    State = ServerState.Stopped,
                    DesiredState = DesiredServerState.Stopped,
                    LastError = "Terraria is still running, but this Service does not retain its saving-stop input channel. Process identity and world files are preserved; PID adoption cannot recreate that channel.",
                };
                await _statusStore.SaveAsync(alive, cancellationToken).ConfigureAwait(false);
                return alive;
            }

            // When a process is newly reopened, it is stored as owned and given an exit observer.
            // A process that was already owned is left as it is.
            if (!TryOpenOwnedProcess(status, out var process, out var reopened))
            {
                throw new InvalidDataException("Peldedex preserved the recorded schema-v2 process identity for " + profile.DisplayName + " because it could not attach a process observer safely.");
            }
            if (reopened)
            {
                _ownedProcesses[profile.Id] = process!;
                TrackExitObserver(profile, process!, status, Task.CompletedTask);
            }
            return status;
        }
    }
}
