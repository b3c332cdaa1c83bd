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
    /// 17592186044416 is 16 × 1024⁴, so FormatBytes shows it as "16.0 TiB".
    /// </summary>
    internal const long MaximumReportedBytes = 17592186044416L;
    private readonly PeldedexPaths _paths;
    private readonly int _maximumMeasuredEntries;
    /// <summary>
    /// At most two installed packages are measured at the same time.
    /// </summary>
    private readonly SemaphoreSlim _measurementGate = new(2, 2);
    private readonly ConcurrentDictionary<SizeCacheKey, Lazy<Task<GamePackageSizeResult>>> _cache = new();

    internal GamePackageSizeResolver(PeldedexPaths paths, int maximumMeasuredEntries = 100000)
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
        // Packages that are not installed, or not in the Normal state, are never measured or
        // cached. They get the reviewed estimate, or Unavailable.
        if (!package.IsInstalled || package.InstallationState != GamePackageInstallationState.Installed)
        {
            GamePackageSizeResult result = GamePackageSizeResult.Unavailable;
            // The estimate counts only if it is above zero and at most MaximumReportedBytes.
            if (package.EstimatedRequiredDiskBytes is long estimate && estimate > 0L && estimate <= MaximumReportedBytes)
            {
                result = new GamePackageSizeResult(package.EstimatedRequiredDiskBytes, GamePackageSizeSource.ReviewedMinimum);
            }
            return Task.FromResult(result);
        }
        // The path and app id are part of the key, so a package that moves or changes app id gets
        // a fresh measurement.
        SizeCacheKey key = new SizeCacheKey(package.PackageId, package.SteamAppId, package.InstallationRelativePath);
        // Lazy with ExecutionAndPublication makes concurrent callers for the same key share one
        // measurement task. The shared measurement uses no caller's token; each caller stops
        // waiting when its own token is cancelled.
        return _cache.GetOrAdd(key, (SizeCacheKey _) => new Lazy<Task<GamePackageSizeResult>>(() => ResolveInstalledAsync(package, CancellationToken.None), LazyThreadSafetyMode.ExecutionAndPublication)).Value.WaitAsync(cancellationToken);
    }

    private async Task<GamePackageSizeResult> ResolveInstalledAsync(GamePackageCatalogItem package, CancellationToken cancellationToken)
    {
        // WaitAsync comes before the try, so a cancelled wait never releases a slot it did not
        // take.
        await _measurementGate.WaitAsync(cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        try
        {
            // The filesystem walk blocks, so it runs on the thread pool.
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
        double num = bytes;
        string[] array = new string[5] { "B", "KiB", "MiB", "GiB", "TiB" };
        int num2 = 0;
        // Stops at TiB. For example, 1536 gives "1.5 KiB" and 1023 gives "1,023 B".
        while (num >= 1024.0 && num2 < array.Length - 1)
        {
            num /= 1024.0;
            num2++;
        }
        if (num2 != 0)
        {
            return num.ToString("N1", CultureInfo.InvariantCulture) + " " + array[num2];
        }
        return num.ToString("N0", CultureInfo.InvariantCulture) + " " + array[num2];
    }

    internal static long? TryParseSteamAppManifest(string text, uint expectedAppId)
    {
        ArgumentNullException.ThrowIfNull(text, "text");
        Match match = SteamAppIdRegex().Match(text);
        Match match2 = SteamSizeOnDiskRegex().Match(text);
        // Only the first appid and the first SizeOnDisk match count. NumberStyles.None rejects
        // signs and whitespace. A manifest for another app, or a size outside
        // 1..MaximumReportedBytes, gives null.
        if (!match.Success || !match2.Success || !uint.TryParse(match.Groups["id"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var result) || result != expectedAppId || !long.TryParse(match2.Groups["size"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var result2) || result2 <= 0 || result2 > 17592186044416L)
        {
            return null;
        }
        return result2;
    }

    private GamePackageSizeResult ResolveInstalled(GamePackageCatalogItem package, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        uint? steamAppId = package.SteamAppId;
        // The Steam manifest is tried first. The directory walk runs only when no manifest yields
        // a size.
        if (steamAppId.HasValue)
        {
            uint valueOrDefault = steamAppId.GetValueOrDefault();
            if (TryReadManifestSize(valueOrDefault, package.InstallationRelativePath, cancellationToken) is long valueOrDefault2)
            {
                return new GamePackageSizeResult(valueOrDefault2, GamePackageSizeSource.SteamAppManifest);
            }
        }
        try
        {
            string installationDirectory = _paths.ResolveRootRelative(package.InstallationRelativePath);
            if (TryMeasureInstalledDirectory(installationDirectory, cancellationToken) is long valueOrDefault3)
            {
                return new GamePackageSizeResult(valueOrDefault3, GamePackageSizeSource.InstalledDirectory);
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
        List<string> list = new List<string>(2);
        // The manifest inside the install folder comes first. A blank or unresolvable path falls
        // through to the shared SteamCMD manifest.
        if (!string.IsNullOrWhiteSpace(installationRelativePath))
        {
            try
            {
                list.Add(Path.Combine(paths.ResolveRootRelative(installationRelativePath), "steamapps", fileName));
            }
            catch (Exception ex) when (ex is ArgumentException || ex is InvalidDataException)
            {
            }
        }
        list.Add(paths.ResolveRootRelative("Runtime/SteamCMD/steamapps/" + fileName));
        return list;
    }

    private long? TryReadManifestSize(uint appId, string installationRelativePath, CancellationToken cancellationToken)
    {
        foreach (string item in SteamAppManifestCandidates(_paths, installationRelativePath, appId))
        {
            long? num = TryReadManifestSize(item, appId, cancellationToken);
            if (num.HasValue)
            {
                long valueOrDefault = num.GetValueOrDefault();
                return valueOrDefault;
            }
        }
        return null;
    }

    private long? TryMeasureInstalledDirectory(string installationDirectory, CancellationToken cancellationToken)
    {
        try
        {
            DirectoryInfo directoryInfo = new DirectoryInfo(installationDirectory);
            // Reparse points are never followed, here or below. This keeps links from looping or
            // counting outside the install.
            if (!directoryInfo.Exists || directoryInfo.Attributes.HasFlag(FileAttributes.ReparsePoint))
            {
                return null;
            }
            Stack<(DirectoryInfo, int)> stack = new Stack<(DirectoryInfo, int)>();
            stack.Push((directoryInfo, 0));
            int num = 0;
            long num2 = 0L;
            while (stack.TryPop(out (DirectoryInfo, int) item))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The root is depth 0. Any directory deeper than 64 makes the whole result
                // unavailable rather than being skipped.
                if (item.Item2 > 64)
                {
                    return null;
                }
                foreach (FileSystemInfo item2 in item.Item1.EnumerateFileSystemInfos())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Directories count toward the entry limit as well as files.
                    if (++num > _maximumMeasuredEntries || item2.Attributes.HasFlag(FileAttributes.ReparsePoint))
                    {
                        return null;
                    }
                    if (item2 is DirectoryInfo directoryInfo2)
                    {
                        stack.Push((directoryInfo2, item.Item2 + 1));
                        continue;
                    }
                    // Any entry that is neither a file nor a directory makes the result
                    // unavailable.
                    if (!(item2 is FileInfo fileInfo))
                    {
                        return null;
                    }
                    // Overflow throws here and is caught below as unavailable.
                    num2 = checked(num2 + fileInfo.Length);
                    if (num2 > 17592186044416L)
                    {
                        return null;
                    }
                }
            }
            // An empty or zero-byte install reports unavailable rather than 0.
            if (num2 <= 0)
            {
                return null;
            }
            return num2;
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is OverflowException)
        {
            return null;
        }
    }

    [GeneratedRegex("\\\"appid\\\"\\s+\\\"(?<id>[0-9]+)\\\"", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SteamAppIdRegex();

    [GeneratedRegex("\\\"SizeOnDisk\\\"\\s+\\\"(?<size>[0-9]+)\\\"", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex SteamSizeOnDiskRegex();

    private readonly record struct SizeCacheKey(string PackageId, uint? SteamAppId, string InstallationRelativePath);
}
