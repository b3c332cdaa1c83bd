/*
 * Keeps the files under an owned directory within limits. PruneFiles keeps the newest matching
 * files within a count and byte budget, and RotateAppendLog renames an oversized log into a
 * uniquely named archive and then prunes those archives. Each path these methods touch first
 * passes EnsurePlainPath, which rejects paths outside the root and linked components.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace Peldedex.Core.Diagnostics;

public static partial class OwnedArtifactRetention
{
    /// <summary>
    /// RotateAppendLog keeps one fewer archive than this, so the current log plus its archives stay
    /// at ten files.
    /// </summary>
    public const int MaximumHistoryFiles = 10;

    public static bool IsDesktopCrashReportName(string name) =>
        DesktopCrashName().IsMatch(name);

    [GeneratedRegex(@"^desktop-crash-[0-9]{8}-[0-9]{9}-[0-9a-f]{32}\.log$", RegexOptions.CultureInvariant)]
    private static partial Regex DesktopCrashName();

    public static void EnsurePlainPath(string root, string path)
    {
        // Trimming the separator makes the prefix test exact: root "C:\logs\" becomes "C:\logs",
        // which accepts "C:\logs\a" but rejects "C:\logsX\a".
        root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        path = Path.GetFullPath(path);
        if (!path.Equals(root, StringComparison.OrdinalIgnoreCase) &&
            !path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Retention path is outside its owned root.");
        }

        // Walks from the path up to the root, checking each existing component for a reparse
        // point, including the root itself, since the check runs before the break.
        string current = path;
        while (true)
        {
            if ((File.Exists(current) || Directory.Exists(current)) &&
                (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Retention refuses linked paths.");
            }

            if (current.Equals(root, StringComparison.OrdinalIgnoreCase))
                break;

            current = Path.GetDirectoryName(current)!;
        }
    }

    public static int PruneFiles(
        string root,
        string directory,
        Func<string, bool> ownsName,
        int maximumFiles = MaximumHistoryFiles,
        long maximumBytes = long.MaxValue,
        string? protectedName = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(maximumFiles);
        ArgumentOutOfRangeException.ThrowIfNegative(maximumBytes);
        EnsurePlainPath(root, directory);
        if (!Directory.Exists(directory))
            return 0;

        // Linked files are filtered out. The protected name sorts first, then the newest write
        // time, with name descending breaking ties.
        FileInfo[] candidates = new DirectoryInfo(directory).EnumerateFiles()
            .Where(file => ownsName(file.Name) && (file.Attributes & FileAttributes.ReparsePoint) == 0)
            .OrderByDescending(file => file.Name.Equals(protectedName, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(file => file.LastWriteTimeUtc)
            .ThenByDescending(file => file.Name, StringComparer.Ordinal)
            .ToArray();
        long bytes = 0;
        int retained = 0;
        int pruned = 0;
        foreach (FileInfo file in candidates)
        {
            // The protected file is always kept and counts toward both limits. The loop does not
            // stop at the first miss: with a 100-byte limit and files of 60, 50 and 30 bytes, it
            // keeps 60, deletes 50 and keeps 30.
            if (file.Name.Equals(protectedName, StringComparison.OrdinalIgnoreCase) ||
                (retained < maximumFiles && file.Length <= maximumBytes - bytes))
            {
                retained++;
                bytes += file.Length;
                continue;
            }

            try
            {
                // Each file is checked again before deletion because the directory may have
                // changed since enumeration.
                EnsurePlainPath(root, file.FullName);
                file.Delete();
                pruned++;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Pruning is best effort and must not delete an unrelated replacement.
            }
        }

        return pruned;
    }

    public static void RotateAppendLog(string path, long maximumCurrentBytes = 4L * 1024 * 1024)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        EnsurePlainPath(directory, path);
        if (File.Exists(path) && new FileInfo(path).Length >= maximumCurrentBytes)
        {
            // The UTC timestamp plus a GUID makes each archive name unique, and the ".previous-"
            // marker is what the prune filter matches.
            string archival = path + ".previous-" +
                DateTimeOffset.UtcNow.ToString("yyyyMMddTHHmmssfffffffZ") + "-" +
                Guid.NewGuid().ToString("N");
            File.Move(path, archival);
        }

        // Keeps at most nine archives, capped at nine times the threshold, which is 36 MiB with
        // the 4 MiB default.
        PruneFiles(directory, directory,
            name => name.StartsWith(Path.GetFileName(path) + ".previous-", StringComparison.Ordinal),
            MaximumHistoryFiles - 1,
            maximumCurrentBytes * (MaximumHistoryFiles - 1));
    }
}
