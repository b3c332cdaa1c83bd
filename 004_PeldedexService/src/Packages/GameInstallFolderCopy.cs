namespace Peldedex.Service.Packages;

using Peldedex.Core.Packages;

/// <summary>
/// Copies one server's installed game folder to another install root. When
/// the copy cannot finish it removes the half-written destination and
/// rethrows. Per-server runtime paths the package declares are left behind.
/// </summary>
internal static class GameInstallFolderCopy
{
    /// <summary>
    /// The install-relative paths a copy must not carry from the source
    /// install: the save, log, output, probe-source, mod content, mod-list and
    /// mod-config paths the package declares — every one of them names
    /// per-server runtime state rather than the game itself. Paths the adapter
    /// declares outside the install directory are irrelevant to a copy of it
    /// and therefore never matched.
    /// </summary>
    internal static IReadOnlyList<string> ExcludedSubpaths(
        GameAdapterPackageV2Manifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        string install = manifest.Distribution.InstallDirectoryRelativePath;
        string[] declared =
        [
            .. manifest.SaveData.Roots.Select(root => root.RelativePath),
            manifest.Presentation.PrimaryLogRelativePath,
            manifest.Process.OutputCapture?.RelativePath
                ?? string.Empty,
            manifest.Process.NativeFileOutput?.OutputRelativePath
                ?? string.Empty,
            manifest.Process.NativeFileOutput?.ErrorRelativePath
                ?? string.Empty,
            .. manifest.Probes
                .Where(probe =>
                    probe.SourceKind ==
                    GameAdapterProbeSourceKind.PackageRootFile)
                .Select(probe => probe.SourceRelativePath ?? string.Empty),
            .. ModTargets(manifest.Mods),
        ];
        // The "/" suffix keeps install "game" from matching "gamedata/...". Example: install
        // "server", "server/saves/" gives "saves". Empty entries and "server/" itself drop out, so
        // the whole install is never excluded.
        return [.. declared
            .Where(path =>
                path is not null &&
                path.StartsWith(install + "/", StringComparison.Ordinal))
            .Select(path => path[(install.Length + 1)..].TrimEnd('/'))
            .Where(path => path.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)];
    }

    private static IEnumerable<string> ModTargets(
        GameAdapterModsDefinition? mods) =>
        mods is null
            ? []
            : [mods.ContentRelativePath, mods.ModListRelativePath,
                .. mods.ConfigRelativePaths];

    /// <summary>Total bytes and file count of everything a copy would carry.</summary>
    internal static Progress Measure(
        string sourceDirectory,
        IReadOnlyList<string> excludedSubpaths)
    {
        // Uses the same enumeration as the copy so totals agree. Files that change in between make
        // the total only an estimate.
        long totalBytes = 0;
        int files = 0;
        foreach (FileInfo file in EnumerateFiles(sourceDirectory, excludedSubpaths))
        {
            totalBytes += file.Length;
            files++;
        }

        return new Progress(0, totalBytes, files);
    }

    /// <summary>
    /// Copies every file under <paramref name="sourceDirectory"/> to the same
    /// relative path under <paramref name="destinationDirectory"/>, preserving
    /// each file's last write time. The destination must not exist or be
    /// empty: a copy never merges into another folder's live game files.
    /// Reports progress whenever the percentage changes. Reparse points
    /// (junctions, symbolic links) are skipped rather than followed, so a link
    /// inside the source can never pull the copy outside it. On any failure or
    /// cancellation the partial destination folder is removed.
    /// </summary>
    internal static async Task<Progress> CopyAsync(
        string sourceDirectory,
        string destinationDirectory,
        IReadOnlyList<string> excludedSubpaths,
        Func<Progress, Task>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDirectory);
        if (!Directory.Exists(sourceDirectory))
        {
            throw new DirectoryNotFoundException(
                "The source server's game files were not found.");
        }

        // An existing empty folder is accepted. A non-empty one is refused before anything is
        // written.
        if (Directory.Exists(destinationDirectory) &&
            Directory.EnumerateFileSystemEntries(destinationDirectory).Any())
        {
            throw new InvalidOperationException(
                "A folder from an earlier attempt is already in the way of the"
                + " new server's game files. Remove it, then try again.");
        }

        var total = Measure(sourceDirectory, excludedSubpaths);
        var copied = new Progress(0, total.TotalBytes, 0);
        int lastReported = -1;
        // Outside the try, so a failure here deletes nothing. Once the copy starts, any failure
        // removes the whole destination, including one that already existed empty.
        Directory.CreateDirectory(destinationDirectory);
        try
        {
            foreach (FileInfo file in
                EnumerateFiles(sourceDirectory, excludedSubpaths))
            {
                // Checked between files; CopyToAsync also observes the token within a file.
                cancellationToken.ThrowIfCancellationRequested();
                string relative = Path.GetRelativePath(sourceDirectory, file.FullName);
                string target = Path.Combine(destinationDirectory, relative);
                // Only files are enumerated, so empty source directories are not recreated.
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // CreateNew never overwrites; a name clash throws and triggers cleanup.
                await using (FileStream input = new(
                    file.FullName, FileMode.Open, FileAccess.Read,
                    FileShare.Read, 128 * 1024, useAsync: true))
                await using (FileStream output = new(
                    target, FileMode.CreateNew, FileAccess.Write,
                    FileShare.None, 128 * 1024, useAsync: true))
                {
                    await input.CopyToAsync(output, cancellationToken)
                        .ConfigureAwait(false);
                }

                // Set after both streams are disposed, so closing the writer cannot overwrite it.
                File.SetLastWriteTimeUtc(target, file.LastWriteTimeUtc);
                copied = new Progress(
                    copied.CopiedBytes + file.Length, total.TotalBytes,
                    copied.Files + 1);
                // The first file always reports. Later reports come only when the whole percent
                // changes, so at most 101 calls. An empty source reports nothing and returns
                // Percent 100.
                if (progress is not null && copied.Percent != lastReported)
                {
                    lastReported = copied.Percent;
                    await progress(copied).ConfigureAwait(false);
                }
            }

            return copied;
        }
        catch
        {
            // Also runs on cancellation, since the bare catch includes OperationCanceledException.
            TryDelete(destinationDirectory);
            throw;
        }
    }

    /// <summary>
    /// Only IO and access errors are swallowed; anything else propagates.
    /// </summary>
    internal static void TryDelete(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, recursive: true);
            }
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            // The next attempt's emptiness check reports the leftover folder.
        }
    }

    /// <summary>
    /// Iterative and depth-first. Excluded directories are never descended, and reparse-point files
    /// and directories are skipped.
    /// </summary>
    private static IEnumerable<FileInfo> EnumerateFiles(
        string root,
        IReadOnlyList<string> excludedSubpaths)
    {
        // Declared paths use "/". Matching is done with the platform separator.
        string[] excluded = [.. excludedSubpaths
            .Select(path => path.Replace('/', Path.DirectorySeparatorChar))];
        var pending = new Stack<string>();
        pending.Push(string.Empty);
        while (pending.Count > 0)
        {
            string relativeDirectory = pending.Pop();
            string physical = relativeDirectory.Length == 0
                ? root
                : Path.Combine(root, relativeDirectory);
            foreach (string directory in Directory.EnumerateDirectories(physical))
            {
                var info = new DirectoryInfo(directory);
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }

                string child = relativeDirectory.Length == 0
                    ? info.Name
                    : Path.Combine(relativeDirectory, info.Name);
                if (!IsExcluded(child, excluded))
                {
                    pending.Push(child);
                }
            }

            foreach (string file in Directory.EnumerateFiles(physical))
            {
                var info = new FileInfo(file);
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }

                string child = relativeDirectory.Length == 0
                    ? info.Name
                    : Path.Combine(relativeDirectory, info.Name);
                if (!IsExcluded(child, excluded))
                {
                    yield return info;
                }
            }
        }
    }

    /// <summary>
    /// Case-insensitive. "logs" excludes "logs" and "logs\a.txt" but not "logs2".
    /// </summary>
    private static bool IsExcluded(string relative, string[] excluded) =>
        excluded.Any(path =>
            string.Equals(path, relative, StringComparison.OrdinalIgnoreCase) ||
            relative.StartsWith(path + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase));

    /// <summary>One-file-at-a-time progress: bytes copied of the estimated total.</summary>
    internal readonly record struct Progress(
        long CopiedBytes,
        long TotalBytes,
        int Files)
    {
        /// <summary>
        /// Integer division floors: 50 of 200 bytes is 25. The clamp absorbs files that grew after
        /// measuring, and a zero total counts as complete.
        /// </summary>
        internal int Percent => TotalBytes > 0
            ? (int)Math.Clamp(CopiedBytes * 100 / TotalBytes, 0, 100)
            : 100;
    }
}
