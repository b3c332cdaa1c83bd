/*
 * Adopts a game-server process that a launcher handed off to, using timestamps from the previous
 * registry identity to bound the search window. It either waits for the process or scans existing
 * ones, builds a Running identity from the process found, checks it with the running-process
 * verifier, saves it, and records the process and its output pump in the supervisor's per-profile
 * dictionaries. The Process handle passes to those dictionaries only on success; every other exit
 * disposes it.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Games;
using Peldedex.Core.Integrations;
using Peldedex.Core.Network;
using Peldedex.Core.Packages;
using Peldedex.Core.Restart;
using Peldedex.Core.Runtime;

namespace Peldedex.Service;

internal sealed partial class CoreKeeperSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Returns null when no process is found or it vanished before verification; throws on an
    /// invalid correlation timestamp or any other verification failure.
    /// </summary>
    private async Task<ServerStatus?> AdoptWindRoseHandoffProcessAsync(
        ServerProfile profile,
        ServerStatus previousIdentity,
        bool waitForHandoff,
        CancellationToken cancellationToken,
        int excludedProcessId = 0,
        bool allowLauncherCandidate = false,
        Task? outputPump = null,
        Process? outputOwner = null
    )
    {
        // The window start prefers the provisioning start, then the process start, then the last
        // update time.
        var creationStartedAtUtc = previousIdentity.ProvisioningStartedAtUtc
            ?? previousIdentity.ProcessStartedAtUtc
            ?? previousIdentity.UpdatedAtUtc;
        // A default, non-UTC-offset or future timestamp would give a meaningless window, so
        // adoption is refused outright.
        if (creationStartedAtUtc == default ||
            creationStartedAtUtc.Offset != TimeSpan.Zero ||
            creationStartedAtUtc > DateTimeOffset.UtcNow)
        {
            throw new InvalidDataException(
                $"Peldedex refused {profile.Package.DisplayName} handoff adoption because its durable correlation timestamp is invalid.");
        }

        var handoffNotBefore = creationStartedAtUtc;
        // For example, a creation start of 10:00:00 UTC gives bounds from 10:00:00 to 10:00:00
        // plus WindRoseHandoffTimeout.
        var handoffNotAfter = creationStartedAtUtc + WindRoseHandoffTimeout;
        // Only the scan of existing processes receives allowLauncherCandidate; the waiting search
        // does not.
        var discovered = waitForHandoff
            ? await FindWindRoseProcessAsync(
                profile,
                excludedProcessId,
                cancellationToken,
                handoffNotBefore,
                handoffNotAfter
            )
            : await FindExistingWindRoseProcessAsync(
                profile,
                excludedProcessId,
                allowLauncherCandidate,
                cancellationToken,
                handoffNotBefore,
                handoffNotAfter
            );
        if (discovered is null)
        {
            return null;
        }

        Process process = discovered;
        try
        {
            var executablePath = process.MainModule?.FileName
                ?? throw new InvalidOperationException("The game-server process executable is unavailable.");
            // Provisioning fields and the last error are cleared so the saved identity describes a
            // plain running process.
            var identity = previousIdentity with
            {
                State = ServerState.Running,
                UpdatedAtUtc = DateTimeOffset.UtcNow,
                ProcessId = process.Id,
                ProcessStartedAtUtc = process.StartTime.ToUniversalTime(),
                ExecutablePath = Path.GetFullPath(executablePath),
                PortableRootPath = _portableProvisioner.RootDirectory,
                ProvisioningKind = ServerProvisioningKind.None,
                ProvisioningStartedAtUtc = null,
                LastError = null
            };
            var handoffVerification =
                await _runningProcessVerifier.VerifyAsync(
                    profile,
                    identity,
                    cancellationToken).ConfigureAwait(false);
            if (!handoffVerification.IsVerified)
            {
                if (handoffVerification.Failure ==
                    RunningGameProcessIdentityFailure.ProcessUnavailable)
                {
                    // A sibling generation may retire between the final
                    // process scan and fresh-handle verification. Treat that
                    // benign contention as no adopted process rather than
                    // returning a healthy identity for a dead process.
                    return null;
                }

                throw new InvalidOperationException(
                    $"Peldedex refused final {profile.Package.DisplayName} launcher-handoff adoption ({handoffVerification.Failure}).");
            }

            // The identity is persisted only after verification succeeds, so this method never
            // saves an unverified process.
            await _registry.SaveAsync(identity, cancellationToken);
            if (TrustedServerProfile.IsWindRose(profile))
            {
                EnsureWindRoseLogCursor(profile.Id);
            }

            _ownedProcesses[profile.Id] = process;
            // A missing pump becomes a completed task so the dictionary and exit observer always
            // get a task.
            var effectiveOutputPump = outputPump ?? Task.CompletedTask;
            if (outputOwner is not null)
            {
                // The wrapped pump disposes the output-owning process once output completes.
                effectiveOutputPump = DisposeProcessAfterOutputCompletesAsync(
                    effectiveOutputPump,
                    outputOwner
                );
            }

            _outputPumps[profile.Id] = effectiveOutputPump;
            TrackExitObserver(profile, process, identity, effectiveOutputPump);

            Logger.LogInformation(
                "Adopted {PackageId} process handoff for profile {ProfileId} as PID {ProcessId}",
                profile.Package.PackageId,
                profile.Id,
                process.Id);
            // Clearing the local hands ownership to _ownedProcesses, so the finally block does not
            // dispose the stored handle.
            process = null!;
            return identity;
        }
        finally
        {
            process?.Dispose();
        }
    }
}
