/*
 * Removes a server profile that IsBlockedAsync reports Peldedex cannot run, after the caller types
 * a literal confirmation word. A maintenance-operation scope and the _lifecycle semaphore are held
 * for the whole removal. The method refuses if the game still appears to be running, then
 * optionally deletes the game folder and its download folder, and finally deletes the profile's
 * record files and drops per-profile state in SharedGameFiles and the CPU sampler. Every refusal
 * is thrown before anything is deleted, so a refused call leaves disk state unchanged.
 */
using System.Security.Principal;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Service.Firewall;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Supervisor;

/// <summary>Remove a server that Peldedex cannot run.</summary>
internal sealed partial class GameServerSupervisor : IAsyncDisposable
{
    /// <summary>
    /// The result carries the profile id, display name, the number of record files deleted, whether
    /// the game folder was deleted, and whether an existing game folder was left in place.
    /// </summary>
    public async Task<RemoveBlockedServerResult> RemoveBlockedServerAsync(Guid profileId, string confirmation, bool deleteGameFolder = false, CancellationToken cancellationToken = default)
    {
        // Ordinal comparison, so "remove" or "Remove" is rejected.
        if (!string.Equals(confirmation, "REMOVE", StringComparison.Ordinal))
        {
            throw new ArgumentException("Type the exact uppercase word REMOVE to remove this server.", nameof(confirmation));
        }
        using var allowed = BeginMaintenanceOperation();
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        // Acquired only after initialization and released in the finally block, so any throw below
        // still frees it.
        await _lifecycle.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var profile = await _profiles.ReadUncheckedAsync(profileId, cancellationToken).ConfigureAwait(false)
                ?? throw new KeyNotFoundException("The requested server profile was not found.");
            // Rejects a profile file whose stored Id differs from the requested id.
            if (profile.Id != profileId)
            {
                throw new InvalidDataException("The profile ID does not match its file name.");
            }
            if (!await IsBlockedAsync(profile, cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidOperationException("Peldedex can run this server, so remove it with Remove game on its page. Nothing was removed.");
            }
            RequireNoServerOnlyOperation(profileId);
            var retired = (await _profiles.ListRetiredAsync(cancellationToken).ConfigureAwait(false))
                .FirstOrDefault(item => item.Id == profileId);
            // Folders from the retired-profile listing take precedence over those derived from the
            // profile itself.
            var recordedFolders = (retired?.GameFolders) ?? ServerProfileStore.GameFoldersOf(profile);
            var folders = recordedFolders.Select(_paths.ResolveRootRelative).ToArray();
            var runtime = await _runtimeStates.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
            // && binds tighter than ||: the server counts as running if its recorded process is
            // alive, or if the folder probe finds one. The probe is skipped when there are no
            // folders.
            if (runtime?.ProcessId is int processId && IsAlive(processId)
                || folders.Length > 0 && BlockedServerProcessProbe(folders))
            {
                throw new InvalidOperationException("This server's game is still running. Stop it (or end it in Task Manager), then remove it. Nothing was removed.");
            }
            var name = string.IsNullOrWhiteSpace(profile.DisplayName) ? "Server" : profile.DisplayName;
            var installDirectory = profile.Package?.Distribution?.InstallDirectoryRelativePath;
            // Computed even when deleteGameFolder is false, so the result can report that a folder
            // exists but was kept.
            var gameFolderEligible = installDirectory is { Length: > 0 }
                && Directory.Exists(_paths.ResolveRootRelative(installDirectory));
            string? gameFolderToDelete = null;
            if (deleteGameFolder && gameFolderEligible)
            {
                gameFolderToDelete = await CheckGameFolderDeletableAsync(
                    profile,
                    installDirectory!,
                    cancellationToken).ConfigureAwait(false);
            }
            // The download repository beside the game is only safe to remove using the same profile proof as the
            // game folder. Never delete it merely because a stale record contained its root-relative string.
            string? builtServerFolderToDelete = null;
            // The path is normalized before the download directory is derived, e.g. " games\\x\\ "
            // becomes "games/x".
            if (deleteGameFolder && installDirectory is { Length: > 0 })
            {
                var storedBuiltServerDirectory = GameAdapterBuiltServerFolder
                    .DownloadDirectoryFor(installDirectory.Replace('\\', '/').Trim().TrimEnd('/'));
                if (Directory.Exists(_paths.ResolveRootRelative(storedBuiltServerDirectory)))
                {
                    builtServerFolderToDelete = await CheckGameFolderDeletableAsync(
                        profile,
                        storedBuiltServerDirectory,
                        cancellationToken).ConfigureAwait(false);
                }
            }
            var paths = new[]
            {
                _paths.GetProfilePath(profileId),
                _paths.GetServerRuntimeStatePath(profileId),
                _paths.GetGamePackageInstallationStatePath(profileId),
            };
            // Every existing record file is checked for reparse points before any folder or file
            // is deleted.
            foreach (var file in paths.Where(File.Exists))
            {
                FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, file);
                if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidOperationException("Peldedex refused to remove a server record that is a reparse point. Nothing was removed.");
                }
            }
            // Folders are deleted before the records, so if a folder delete throws, the profile
            // records remain on disk.
            if (gameFolderToDelete is not null)
            {
                Directory.Delete(gameFolderToDelete, true);
            }
            if (builtServerFolderToDelete is not null)
            {
                Directory.Delete(builtServerFolderToDelete, true);
            }
            var removedRecords = 0;
            // File.Exists is checked again, so removedRecords counts only the files actually
            // deleted (0 to 3).
            foreach (var file in paths.Where(File.Exists))
            {
                File.Delete(file);
                removedRecords++;
            }
            SharedGameFiles.Delete(profileId);
            _cpuSampler.Forget(profileId);
            _logger.LogWarning("Removed blocked profile {ProfileId}; deleted {RecordCount} records; game folder deleted {FolderDeleted}", profileId, removedRecords, gameFolderToDelete is not null);
            return new(
                profileId,
                name,
                removedRecords,
                gameFolderToDelete is not null,
                gameFolderEligible && gameFolderToDelete is null);
        }
        finally
        {
            _lifecycle.Release();
        }
    }

}
