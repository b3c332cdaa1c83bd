/*
 * Guards the start of a built-server-folder profile and finds running servers that can be taken
 * over after an update. The start check hashes the profile's downloads directory on a thread-pool
 * task and compares the result with the fingerprint stored for the profile. A read failure or a
 * mismatch faults the returned task, and a match refreshes the store entry. The handoff scan takes
 * each long-running profile whose runtime record names a live process, wraps that exact process
 * and runs the package's metadata probes against it. On a match it moves the executable identity
 * into a new runtime probe lease and returns the status as a candidate.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;
using Peldedex.Service.GameAdapters;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Supervisor;

/// <summary>
/// Members of GameServerSupervisor.FoldersAndShutdown.cs from another version: a built-server-folder start check
/// (download fingerprints) and an update-handoff probe harness. Nothing in this version calls them.
/// </summary>
internal sealed partial class GameServerSupervisor
{
    private Task EnsureBuiltServerFolderReadyForStartAsync(
        ServerProfile profile,
        Peldedex.Core.Packages.CompiledGameAdapterPackageV2 package,
        Peldedex.Service.Packages.SharedGameFilesStore store,
        CancellationToken cancellationToken)
    {
        // Packages whose manifest is not a built server folder need no check; a null package
        // reaches IsBuilt as a null manifest.
        if (!Peldedex.Core.Packages.GameAdapterBuiltServerFolder.IsBuilt(package?.Manifest))
        {
            return Task.CompletedTask;
        }

        // Without a stored record there is no fingerprint to compare, so the start goes on
        // unchecked.
        if (store.Read(profile.Id) is not { } record)
        {
            return Task.CompletedTask;
        }

        var path = Backups.BuiltSaveLocationResolver.ServerFolderFor(_paths, profile);
        var check = new Peldedex.Service.Games.DirectoryFingerprint(
            Backups.BuiltSaveLocationResolver.DownloadsDirectoryFor(_paths, profile), cancellationToken);
        // Hashing runs on the thread pool so the caller is not blocked; the token cancels both the
        // fingerprint and the queued task.
        return Task.Run(() =>
        {
            string current;
            // A download that cannot be read is reported as changed, with the cause kept as the
            // inner exception.
            try
            {
                current = check.Compute();
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
            {
                throw BuiltDownloadChanged(profile, package!, Path.Combine(path, "."), exception);
            }

            if (current != record.DownloadFingerprint) throw BuiltDownloadChanged(profile, package!, path, inner: null);
            // Only a matching fingerprint reaches here; the store entry is refreshed with the
            // executable path and that fingerprint.
            store.Touch(profile.Id, Path.Combine(path, Service.LinuxGsm.LinuxGsmInstallationCoordinator.ExecutableFileName), current);
            _logger.LogWarning(
                "Built game files of profile {ProfileId} were brought up to date from their downloads before its start (there was no install to sync)",
                profile.Id);
        }, cancellationToken);
    }

    private async Task<IReadOnlyList<ServerStatus>> VerifyUpdateHandoffCandidatesCoreAsync()
    {
        // The scan takes no cancellation token, so once it has begun it runs over every profile.
        var profiles = await _profiles.ListAsync(CancellationToken.None).ConfigureAwait(false);
        var candidates = new List<ServerStatus>();
        foreach (var profile in profiles
            .Where(profile => profile.LongRunningProcessConfiguration().ProcessModel == Peldedex.Core.Packages.GameAdapterProcessModel.LongRunning))
        {
            var fresh = await ResolveRuntimeProfileAsync(profile, CancellationToken.None).ConfigureAwait(false);
            var status = await _runtimeStates.GetAsync(profile.Id, CancellationToken.None).ConfigureAwait(false)
                ?? ServerStatus.Stopped(profile.Id);
            // Process id, start time and executable path together identify the exact process, so a
            // record missing any of them cannot be wrapped.
            if (status.State is not ServerState.Running
                || !status.ProcessId.HasValue || !status.ProcessStartedAtUtc.HasValue
                || status.ExecutablePath is null)
            {
                continue;
            }

            var process = _harness.TryWrap(
                fresh,
                status.ProcessId,
                status.ProcessStartedAtUtc,
                status.ExecutablePath,
                status.PortableRootPath);
            if (process is null)
            {
                continue;
            }

            var boundary = new GameAdapterV2RunProbeBoundary();
            foreach (var check in await GameAdapterV2MetadataProbeEngine.CaptureAsync(
                fresh,
                CancellationToken.None,
                new GameAdapterV2ExactProgramSource(process.ProcessId, process.ExecutablePath, process.ProcessStartedAtUtc)).ConfigureAwait(false))
            {
                boundary.Record(check.Evaluation);
            }

            if ((await boundary.MatchOnceAsync(CancellationToken.None).ConfigureAwait(false)) is not { } match)
            {
                continue;
            }

            // The lease is acquired before the executable identity is transferred, because the
            // transfer targets that lease.
            var lease = _runtimeProbeLeases.Acquire(ServerProfileIdentity.From(fresh),
                new Core.Packages.PackageIdentity(fresh.PackageId, fresh.PackageSchemaVersion, fresh.PackageVersion, fresh.PackageSourceSha256));
            match.ExecutableIdentity.Transfer(lease, _runtimeProbeLeases);
            // A start token already on the record is kept; otherwise one is built from the matched
            // start command.
            candidates.Add(status with
            {
                State = ServerState.Running,
                MatchedStartToken = status.MatchedStartToken ?? ServerMatchedStartToken.Create(match.ConfiguredStartCommand),
            });
        }

        return candidates;
    }
}
