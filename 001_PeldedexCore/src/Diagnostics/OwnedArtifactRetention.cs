/*
 * Keeps owned log folders bounded. PruneFiles orders the files claimed by a caller's predicate,
 * protected name first and then newest. It keeps files while a file-count and byte budget last and
 * deletes the rest. RotateAppendLog renames an oversized log aside and prunes the renamed copies.
 * Each delete is preceded by EnsurePlainPath.
 */
using System.Text.RegularExpressions;
using Peldedex.Core.IO;

namespace Peldedex.Core.Diagnostics;

public static partial class OwnedArtifactRetention
{
    public const int MaximumHistoryFiles = 10;

    /// <summary>
    /// Case-sensitive full match: "desktop-crash-", 8 digits, a dash, 9 digits, a dash, 32
    /// lowercase hex digits, then ".log".
    /// </summary>
    public static bool IsDesktopCrashReportName(string name) => DesktopCrashName().IsMatch(name);

    [GeneratedRegex(
        "^desktop-crash-[0-9]{8}-[0-9]{9}-[0-9a-f]{32}\\.log$",
        RegexOptions.CultureInvariant)]
    private static partial Regex DesktopCrashName();

    // Lexical containment alone is not enough: a symlink named like one of our reports inside the folder would otherwise be "deleted" here, and the delete would land wherever the link points.
    public static void EnsurePlainPath(string root, string path)
    {
        switch (PathSafety.CheckUnderRoot(root, path, ReparseWalk.SkipMissing, null))
        {
            case PathCheck.OutsideRoot:
                throw new InvalidDataException("Retention path is outside its owned root.");
            case PathCheck.ReparsePoint:
                throw new InvalidDataException("Retention refuses linked paths.");
        }
    }

    // The operation deliberately accepts only a caller-owned file predicate: no caller can ask this classifier to enumerate or delete unrelated files.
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
        {
            return 0;
        }

        // Files that are themselves reparse points are dropped here, so they are neither counted
        // nor deleted.
        var files = new DirectoryInfo(directory).EnumerateFiles()
            .Where(file => ownsName(file.Name)
                && (file.Attributes & FileAttributes.ReparsePoint) == 0)
            .OrderByDescending(file => file.Name.Equals(protectedName, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(file => file.LastWriteTimeUtc)
            .ThenByDescending(file => file.Name, StringComparer.Ordinal)
            .ToArray();
        long retainedBytes = 0;
        var retained = 0;
        var deleted = 0;
        foreach (var file in files)
        {
            // The protected file is always kept, and because it sorts first it uses the budget
            // first. Subtracting two non-negative values cannot overflow, even with the
            // long.MaxValue default. Example: with a 100-byte budget and newest-first sizes 60, 50
            // and 30, the 60 is kept, the 50 exceeds the 40 left and is deleted, and the 30 still
            // fits and is kept.
            if (!file.Name.Equals(protectedName, StringComparison.OrdinalIgnoreCase)
                && (retained >= maximumFiles || file.Length > maximumBytes - retainedBytes))
            {
                try
                {
                    // The path is checked again just before the delete. A failed check is
                    // swallowed below like a failed delete and is not counted.
                    EnsurePlainPath(root, file.FullName);
                    file.Delete();
                    deleted++;
                }
                catch (Exception exception) when (exception is
                    IOException or UnauthorizedAccessException or InvalidDataException)
                {
                    // A locked older evidence file remains when it is outside the ordered budget; the current/protected file has precedence.
                }
            }
            else
            {
                retained++;
                retainedBytes += file.Length;
            }
        }

        return deleted;
    }

    /// <summary>
    /// At or over the size limit, the log is renamed to the path plus ".previous-", a UTC timestamp
    /// and a GUID, so names stay unique. Nine renamed copies and nine times the limit in bytes then
    /// remain, which is 36 MiB at the default.
    /// </summary>
    public static void RotateAppendLog(string path, long maximumCurrentBytes = 4L * 1024 * 1024)
    {
        var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        EnsurePlainPath(directory, path);
        if (File.Exists(path) && new FileInfo(path).Length >= maximumCurrentBytes)
        {
            File.Move(
                path,
                path + $".previous-{DateTimeOffset.UtcNow:yyyyMMddTHHmmssfffffffZ}-{Guid.NewGuid():N}");
        }

        PruneFiles(
            directory,
            directory,
            name => name.StartsWith(Path.GetFileName(path) + ".previous-", StringComparison.Ordinal),
            MaximumHistoryFiles - 1,
            maximumCurrentBytes * (MaximumHistoryFiles - 1));
    }
}
