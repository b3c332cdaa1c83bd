/*
 * Works out how much disk space a game package takes. Packages that are not installed get their
 * estimated required size when it is in range. Installed packages are measured on a background
 * thread, with at most two measurements running at once, and the result is shared by every call
 * with the same cache key. A measurement first tries Steam app manifests, then walks the
 * installation directory. Hitting any limit or an I/O failure gives Unavailable rather than a
 * partial total.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;

namespace Peldedex.Desktop;

internal sealed partial class GamePackageSizeResolver
{
    internal const int MaximumManifestBytes = 2097152;
    internal const int DefaultMaximumMeasuredEntries = 100000;
    internal const int MaximumDirectoryDepth = 64;
    /// <summary>
    /// Equals 16 TiB (1024^4 × 16). This is the upper bound for any size this class reports; a
    /// larger manifest value, estimate or measured total is treated as unusable.
    /// </summary>
    internal const long MaximumReportedBytes = 17592186044416L;
    private readonly PeldedexPaths _paths;
    private readonly int _maximumMeasuredEntries;
    /// <summary>
    /// Initial and maximum count of two, so at most two installed-package measurements hold the
    /// gate at the same time.
    /// </summary>
    private readonly SemaphoreSlim _measurementGate = new(2, 2);
    /// <summary>
    /// The key includes the relative path, so the same package at a different install path gets its
    /// own entry. A completed task stays in the dictionary and is returned again to later callers.
    /// </summary>
    private readonly ConcurrentDictionary<SizeCacheKey, Lazy<Task<GamePackageSizeResult>>> _cache = new();

    internal GamePackageSizeResolver(PeldedexPaths paths, int maximumMeasuredEntries = DefaultMaximumMeasuredEntries)
    {
        _paths = paths ?? throw new ArgumentNullException("paths");
        if (maximumMeasuredEntries <= 0)
        {
            throw new ArgumentOutOfRangeException("maximumMeasuredEntries");
        }
        _maximumMeasuredEntries = maximumMeasuredEntries;
    }

    internal Task<GamePackageSizeResult> ResolveAsync(GamePackageCatalogItem package, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(package, "package");
        if (cancellationToken.IsCancellationRequested)
        {
            return Task.FromCanceled<GamePackageSizeResult>(cancellationToken);
        }
        // Both the flag and the state must say installed before anything on disk is touched.
        if (!package.IsInstalled || package.InstallationState != GamePackageInstallationState.Installed)
        {
            GamePackageSizeResult result = GamePackageSizeResult.Unavailable;
            // The estimate must pass the same range check as measured values: positive and at most
            // MaximumReportedBytes.
            if (package.EstimatedRequiredDiskBytes is long estimate && estimate > 0L && estimate <= MaximumReportedBytes)
            {
                result = new GamePackageSizeResult(package.EstimatedRequiredDiskBytes, GamePackageSizeSource.ReviewedMinimum);
            }
            return Task.FromResult(result);
        }
        SizeCacheKey key = new SizeCacheKey(package.PackageId, package.SteamAppId, package.InstallationRelativePath);
        // Lazy with ExecutionAndPublication makes concurrent callers for the same key share one
        // measurement task. The shared measurement uses no caller's token; each caller stops
        // waiting when its own token is cancelled.
        return _cache.GetOrAdd(key, (SizeCacheKey _) => new Lazy<Task<GamePackageSizeResult>>(() => ResolveInstalledAsync(package, CancellationToken.None), LazyThreadSafetyMode.ExecutionAndPublication)).Value.WaitAsync(cancellationToken);
    }

    private async Task<GamePackageSizeResult> ResolveInstalledAsync(GamePackageCatalogItem package, CancellationToken cancellationToken)
    {
        // Waiting on the gate before Task.Run keeps queued measurements from holding thread-pool
        // threads.
        await _measurementGate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            // The manifest reads and the directory walk are synchronous, so they run on the thread
            // pool instead of the caller's thread.
            return await Task.Run(() => ResolveInstalled(package, cancellationToken), cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        finally
        {
            _measurementGate.Release();
        }
    }

    internal static string FormatBytes(long bytes)
    {
        if (bytes < 0L)
        {
            throw new ArgumentOutOfRangeException("bytes");
        }
        // Divides by 1024 until the value drops below 1024 or the unit reaches TiB. For example,
        // 1536 gives "1.5 KiB", 1023 gives "1,023 B" and 1048576 gives "1.0 MiB".
        double value = bytes;
        string[] units = new string[5] { "B", "KiB", "MiB", "GiB", "TiB" };
        int unitIndex = 0;
        while (value >= 1024.0 && unitIndex < units.Length - 1)
        {
            value /= 1024.0;
            unitIndex++;
        }
        if (unitIndex != 0)
        {
            return value.ToString("N1", CultureInfo.InvariantCulture) + " " + units[unitIndex];
        }
        return value.ToString("N0", CultureInfo.InvariantCulture) + " " + units[unitIndex];
    }

    internal static long? TryParseSteamAppManifest(string text, uint expectedAppId)
    {
        ArgumentNullException.ThrowIfNull(text, "text");
        Match appIdMatch = SteamAppIdRegex().Match(text);
        Match sizeMatch = SteamSizeOnDiskRegex().Match(text);
        // Only the first match of each key is used. NumberStyles.None rejects signs and spaces. An
        // app id of 440 with SizeOnDisk 1024 and expectedAppId 440 returns 1024; a different app
        // id, a zero size or a size above the cap returns null.
        if (!appIdMatch.Success || !sizeMatch.Success || !uint.TryParse(appIdMatch.Groups["id"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var appId) || appId != expectedAppId || !long.TryParse(sizeMatch.Groups["size"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var sizeOnDisk) || sizeOnDisk <= 0 || sizeOnDisk > MaximumReportedBytes)
        {
            return null;
        }
        return sizeOnDisk;
    }

    private GamePackageSizeResult ResolveInstalled(GamePackageCatalogItem package, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (package.SteamAppId is uint steamAppId)
        {
            // A usable manifest size wins; otherwise the code falls through to measuring the
            // directory.
            if (TryReadManifestSize(steamAppId, package.InstallationRelativePath, cancellationToken) is long manifestSize)
            {
                return new GamePackageSizeResult(manifestSize, GamePackageSizeSource.SteamAppManifest);
            }
        }
        try
        {
            // A path that cannot be resolved throws, and the catch below turns that into
            // Unavailable.
            string installationDirectory = _paths.ResolveRootRelative(package.InstallationRelativePath);
            if (TryMeasureInstalledDirectory(installationDirectory, cancellationToken) is long measuredSize)
            {
                return new GamePackageSizeResult(measuredSize, GamePackageSizeSource.InstalledDirectory);
            }
            return GamePackageSizeResult.Unavailable;
        }
        catch (Exception ex) when (ex is ArgumentException || ex is IOException || ex is UnauthorizedAccessException)
        {
            return GamePackageSizeResult.Unavailable;
        }
    }

    internal static IReadOnlyList<string> SteamAppManifestCandidates(PeldedexPaths paths, string installationRelativePath, uint appId)
    {
        string fileName = $"appmanifest_{appId}.acf";
        List<string> candidates = new List<string>(2);
        // The manifest inside the install's own steamapps folder comes first. If the relative path
        // cannot be resolved, that candidate is skipped and the SteamCMD one is still tried.
        if (!string.IsNullOrWhiteSpace(installationRelativePath))
        {
            try
            {
                candidates.Add(Path.Combine(paths.ResolveRootRelative(installationRelativePath), "steamapps", fileName));
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidDataException)
            {
            }
        }
        // This call is outside the try block, so an exception from resolving the SteamCMD path
        // reaches the caller.
        candidates.Add(paths.ResolveRootRelative("Runtime/SteamCMD/steamapps/" + fileName));
        return candidates;
    }

    private long? TryReadManifestSize(uint appId, string installationRelativePath, CancellationToken cancellationToken)
    {
        // Candidates are checked in order, and the first one that gives a size is returned.
        foreach (string candidate in SteamAppManifestCandidates(_paths, installationRelativePath, appId))
        {
            if (TryReadManifestSize(candidate, appId, cancellationToken) is long size)
            {
                return size;
            }
        }
        return null;
    }

    private long? TryMeasureInstalledDirectory(string installationDirectory, CancellationToken cancellationToken)
    {
        try
        {
            DirectoryInfo root = new DirectoryInfo(installationDirectory);
            // A root that is a link or junction is not measured at all.
            if (!root.Exists || root.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return null;
            }
            // An explicit stack is used instead of recursion, and each directory carries its depth
            // so the depth limit can be enforced.
            Stack<(DirectoryInfo Directory, int Depth)> stack = new Stack<(DirectoryInfo Directory, int Depth)>();
            stack.Push((root, 0));
            int entryCount = 0;
            long totalBytes = 0L;
            while (stack.TryPop(out (DirectoryInfo Directory, int Depth) current))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Going too deep abandons the whole measurement instead of skipping that branch.
                if (current.Depth > MaximumDirectoryDepth)
                {
                    return null;
                }
                foreach (FileSystemInfo entry in current.Directory.EnumerateFileSystemInfos())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The count covers files and directories at every level together. A reparse
                    // point anywhere aborts the measurement, so linked content is neither followed
                    // nor counted.
                    if (++entryCount > _maximumMeasuredEntries || entry.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        return null;
                    }
                    if (entry is DirectoryInfo subdirectory)
                    {
                        stack.Push((subdirectory, current.Depth + 1));
                        continue;
                    }
                    // An entry that is neither a file nor a directory makes the total unusable.
                    if (!(entry is FileInfo fileInfo))
                    {
                        return null;
                    }
                    // The checked addition throws OverflowException, which the catch below maps to
                    // null.
                    totalBytes = checked(totalBytes + fileInfo.Length);
                    if (totalBytes > MaximumReportedBytes)
                    {
                        return null;
                    }
                }
            }
            // An empty directory, or one whose files are all zero length, gives null, which
            // becomes Unavailable.
            if (totalBytes <= 0)
            {
                return null;
            }
            return totalBytes;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Matches a quoted appid key, whitespace, then a quoted run of digits, ignoring case.
    /// </summary>
    [GeneratedRegex("\\\"appid\\\"\\s+\\\"(?<id>[0-9]+)\\\"", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SteamAppIdRegex();

    [GeneratedRegex("\\\"SizeOnDisk\\\"\\s+\\\"(?<size>[0-9]+)\\\"", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SteamSizeOnDiskRegex();

    /// <summary>
    /// A record struct gives value equality over all three fields, which the cache dictionary needs
    /// for its key.
    /// </summary>
    private readonly record struct SizeCacheKey(string PackageId, uint? SteamAppId, string InstallationRelativePath);
}
