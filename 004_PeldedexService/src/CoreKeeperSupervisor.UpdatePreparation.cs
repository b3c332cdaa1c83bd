/*
 * Builds the list of running server statuses that another Service process can take over during an
 * update, and aborts the whole preparation by throwing when any running server cannot be
 * transferred. Each stored profile is resolved to its runtime form. It is skipped when the
 * console-owner check returns true or when it is authoritatively stopped. Otherwise it must pass
 * schema-v2 package limits, running-state, launcher-handoff, portable-root and process-identity
 * checks. Each status that passes is rewritten as running under this root with no error.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using Peldedex.Core.Configuration;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Discord;
using Peldedex.Core.GameServers;
using Peldedex.Core.Packages;
using Peldedex.Core.Platform;
using Peldedex.Core.Reports;
using Peldedex.Core.Runtime;

namespace Peldedex.Service;

internal sealed partial class CoreKeeperSupervisor : IAsyncDisposable
{
    private enum ShutdownReservationMode
    {
        None,
        StopGames,
        LeaveGamesRunningForUpdate
    }

    /// <summary>
    /// Any exception escapes the loop, so a partly built list is never returned and one unsuitable
    /// server blocks the update even when the others passed.
    /// </summary>
    private async Task<IReadOnlyList<ServerStatus>> GetStatusesPreparedForUpdateAsync()
    {
        var statuses = new List<ServerStatus>();
        foreach (var profile in await _store.ListAsync().ConfigureAwait(false))
        {
            var handoffProfile = await ResolveRuntimeProfileAsync(profile).ConfigureAwait(false);
            if (await RequireConsoleOwnerSafeToLeaveIfSelectedAsync(handoffProfile).ConfigureAwait(false))
            {
                continue;
            }

            // Schema version 2 profiles read status through the lifecycle inventory; every other
            // version uses the core status path.
            var status = handoffProfile.SchemaVersion == 2
                ? await GetSchemaV2InventoryUnderLifecycleAsync(handoffProfile).ConfigureAwait(false)
                : await GetStatusCoreAsync(handoffProfile).ConfigureAwait(false);
            // Stopped servers need no handoff and are left out of the result instead of failing
            // it.
            if (IsAuthoritativelyStopped(status))
            {
                continue;
            }

            ResolvedGameAdapterRuntimeProfile? runtime = null;
            if (handoffProfile.SchemaVersion == 2)
            {
                runtime = await ResolveSchemaV2RuntimeAsync(handoffProfile).ConfigureAwait(false);
                var package = runtime.CompiledPackageV2;
                // When the compiled package is null, each ?. check below yields false, so none of
                // the three package checks throws.
                if (package?.Manifest.Process.StopKind == GameAdapterStopKind.TerrariaConsole)
                {
                    throw new InvalidOperationException("Stop Terraria normally before updating Peldedex. Its saving-stop input channel cannot be transferred to another Service process.");
                }

                if (package?.Manifest.Process.OutputCapture is not null)
                {
                    throw new InvalidOperationException("Stop this server normally before updating Peldedex. Its original redirected output cannot be transferred to another Service process.");
                }

                // The run store is read only when native file output is configured; a null read
                // means the original run files could not be matched to this status.
                if (package?.Manifest.Process.NativeFileOutput is not null
                    && await new NativeFileOutputRunStore(_paths).TryReadAsync(runtime, status).ConfigureAwait(false) is null)
                {
                    throw new InvalidOperationException("Native game log recovery could not verify the original run files. Stop this server before updating Peldedex; existing game data was preserved.");
                }
            }

            // Both values must be Running; for example a Running server whose desired state is
            // Stopped throws, with its state name lowercased into the message.
            if (status.State != ServerState.Running || status.DesiredState != DesiredServerState.Running)
            {
                throw new InvalidOperationException($"Peldedex cannot prepare an update while {handoffProfile.DisplayName} is {status.State.ToString().ToLowerInvariant()}.");
            }

            if (IsLauncherHandoffPackage(handoffProfile)
                && IsWindRoseLauncherIdentity(handoffProfile, status))
            {
                throw new InvalidOperationException($"Peldedex cannot prepare an update while {handoffProfile.DisplayName} is still handing off from its launcher to the stable game-server process. Wait for startup to finish, then retry.");
            }

            // Only the status path is normalized and stripped of a trailing separator before the
            // case-insensitive comparison; RootDirectory is compared as stored. A null
            // PortableRootPath skips this check.
            if (status.PortableRootPath is not null
                && !string.Equals(
                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(status.PortableRootPath)),
                    _paths.RootDirectory,
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"Peldedex refused to hand off {handoffProfile.DisplayName} because its process belongs to a different portable root.");
            }

            // Verification sees the status already claimed by this root, so a status without a
            // root is verified as belonging here.
            var verificationStatus = status with { PortableRootPath = _paths.RootDirectory };
            var verification = await _runningProcessVerifier
                .VerifyAsync(handoffProfile, verificationStatus)
                .ConfigureAwait(false);
            if (!verification.IsVerified)
            {
                throw new InvalidOperationException($"Peldedex refused to hand off {handoffProfile.DisplayName} because its PID, start time, executable, or trusted package path could not be verified ({verification.Failure}).");
            }

            // The stored copy forces both states to Running, stamps the current time and clears
            // LastError.
            statuses.Add(verificationStatus with
            {
                State = ServerState.Running,
                DesiredState = DesiredServerState.Running,
                UpdatedAtUtc = DateTimeOffset.UtcNow,
                PortableRootPath = _paths.RootDirectory,
                LastError = null
            });
        }

        return statuses;
    }
}
