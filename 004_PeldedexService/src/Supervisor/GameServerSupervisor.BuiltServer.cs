/*
 * Before a built server profile starts, this code checks that its game folder holds only verified
 * program files; it also reports the status of a console-owned server.
 * EnsureBuiltServerCurrentAsync gets the verified file list from the official distribution service
 * and syncs the shared folder through SharedGameFilesEngine. It then walks the profile's own
 * entries, rejecting links and any code file that is unverified or does not match, and requires
 * the launch executable and every managed executable to be among the checked files.
 * GetConsoleOwnerStatusAsync asks the console-owner lifecycle for status and falls back to a held
 * status on the listed failures.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;
using Peldedex.Service.ConsoleOwnerGame;
using Peldedex.Service.Packages;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Supervisor;

internal sealed partial class GameServerSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Returns true only after a full copy. It returns false without copying when the file is
    /// longer than maximumBytes (for example 1001 bytes against a limit of 1000), and false on IO
    /// or access errors. The finally block disposes destination on every outcome, cancellation
    /// included, so the caller hands the stream over.
    /// </summary>
    private static async Task<bool> TryCopyFileWithinLimitAsync(
        string path,
        int maximumBytes,
        Stream destination,
        CancellationToken cancellationToken)
    {
        try
        {
            try
            {
                // Sharing read, write and delete lets the file be opened while other processes
                // still hold it for writing or deleting.
                await using var source = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete,
                    65536,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);
                if (source.Length > maximumBytes)
                {
                    return false;
                }

                await source.CopyToAsync(destination, 65536, cancellationToken);
                return true;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                return false;
            }
        }
        finally
        {
            await destination.DisposeAsync();
        }
    }

    private async Task EnsureBuiltServerCurrentAsync(
        ServerProfile profile,
        CompiledGameAdapterPackageV2 package,
        SharedGameFilesStore store,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<GameAdapterHttpsZipFileDefinition> builtFiles;
        try
        {
            // A missing distribution service throws InvalidOperationException. The catch below
            // does not handle it, so it reaches the caller.
            var boundDownloads = _officialDistribution
                ?? throw new InvalidOperationException("The official distribution ownership service is unavailable.");
            builtFiles = await boundDownloads.GetVerifiedFilesForBuiltServerAsync(
                profile,
                cancellationToken).ConfigureAwait(false);
        }
        catch (InvalidDataException exception)
            when (HttpsZipPayloadTree.ChangedPath(exception) is { } changedPath)
        {
            throw BuiltDownloadChanged(profile, package, changedPath, exception);
        }
        var plan = SharedGameFilesPlan.For(_paths, package.Manifest);
        // With no stored record, Sync starts from a fresh record marked incomplete, built from the
        // same plan.
        var existing = store.Read(profile.Id) ?? new SharedGameFilesRecord
        {
            ProfileId = profile.Id,
            PackageId = package.Manifest.PackageId,
            BaseRelativePath = plan.BaseRelativePath,
            ServerRelativePath = plan.ServerRelativePath,
            Complete = false,
            UpdatedAtUtc = DateTimeOffset.UtcNow,
        };
        // The sync runs before the check, so the walk below sees the folder as synced; its result
        // is used only for the log at the end.
        var (_, result) = SharedGameFilesEngine.Sync(_paths, plan, existing, store, null, cancellationToken);
        // Keys use forward slashes and ignore case, so enumerated paths match whichever separator
        // or case they carry. Two verified files that collide after normalizing make ToDictionary
        // throw.
        var filesByPath = builtFiles.ToDictionary(
            file => file.DestinationRelativePath.Replace('\\', '/'),
            StringComparer.OrdinalIgnoreCase);
        var restored = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (relativePath, isLink) in SharedGameFilesEngine.EnumerateOwnEntries(plan))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var normalized = relativePath.Replace('\\', '/');
            if (isLink)
            {
                throw new InvalidOperationException(
                    $"{normalized} in {profile.DisplayName}'s game folder is a link Peldedex did not make, so Peldedex did not start it. " +
                    "Remove that link and start again.");
            }
            // Only code files are held against the verified list; other entries pass unchecked.
            if (!GameAdapterHttpsZipInventory.IsCode(normalized))
            {
                continue;
            }
            if (!filesByPath.TryGetValue(normalized, out var expected))
            {
                throw new InvalidOperationException(
                    $"{normalized} in {profile.DisplayName}'s game folder is not one of the verified game files, so Peldedex did not start it. " +
                    "Move it out of the game folder and start again.");
            }

            // Content is checked by both length and SHA-256 against the verified entry, using the
            // path as enumerated rather than normalized.
            var matches = await SharedGameFilesEngine.HasContentAsync(
                    _paths,
                    plan.ServerDirectory,
                    relativePath,
                    expected.Length,
                    expected.Sha256,
                    cancellationToken)
                .ConfigureAwait(false);
            if (!matches)
            {
                throw new InvalidOperationException(
                    $"{normalized} in {profile.DisplayName}'s game folder is not the verified game file, so Peldedex did not start it. " +
                    "Delete that file and start again: Peldedex copies the verified one.");
            }

            restored.Add(normalized);
        }

        // Manifest program paths must begin with the install directory and a slash; the rest is
        // looked up in restored. For example, with install directory "game", "game/bin/run.exe"
        // must have been checked as "bin/run.exe".
        var installDirectory = package.Manifest.Distribution.InstallDirectoryRelativePath + "/";
        foreach (var program in package.Manifest.Process.ManagedExecutableRelativePaths
                     .Append(package.Manifest.Launch.ExecutableRelativePath))
        {
            if (!program.StartsWith(installDirectory, StringComparison.Ordinal)
                || !restored.Contains(program[installDirectory.Length..]))
            {
                throw new InvalidOperationException(
                    $"{profile.DisplayName}'s game folder has no checked copy of its program, so Peldedex did not start it.");
            }
        }
        // A warning is logged only when the sync changed something or kept files.
        if (result.Changed || result.FilesKept > 0)
        {
            _logger.LogWarning(
                "Built server folder of profile {ProfileId} was brought up to date before its start: " +
                "{LinksMade} links made, {LinksRemoved} removed, {FilesCopied} files copied, {FilesRemoved} removed, {FilesKept} kept",
                profile.Id, result.LinksMade, result.LinksRemoved,
                result.FilesCopied, result.FilesRemoved, result.FilesKept);
        }
    }

    private async Task<ServerStatus> GetConsoleOwnerStatusAsync(
        ServerProfile profile,
        CancellationToken token)
    {
        try
        {
            var status = await RequireConsoleOwnerLifecycle()
                .GetStatusAsync(profile.Id, token)
                .ConfigureAwait(false);
            // Only a running status gets PortableRootPath defaulted to the root directory; other
            // states are returned as they are.
            return status.State != ServerState.Running
                ? status
                : status with { PortableRootPath = status.PortableRootPath ?? _paths.RootDirectory };
        }
        catch (Exception exception) when (
            exception is IOException
                or UnauthorizedAccessException
                or JsonException
                or ServerStatusValidationException
                or Win32Exception
                or CryptographicException
                or InvalidOperationException
                or TimeoutException)
        {
            // On any listed failure the profile is reported as held, with the root path filled in;
            // other exception types propagate.
            return ConsoleOwnerGameLifecycleProjection.Held(profile.Id, null) with
            {
                PortableRootPath = _paths.RootDirectory,
            };
        }
    }
}
