using Peldedex.Core.IO;

namespace Peldedex.Core.Updates;

/// <summary>
/// Housekeeping of the portable Updates folder (Apply, Rollback, Runner, Staging), shared by the
/// Updater after a verified update and the Service's hourly pass. Both hold the lease while they
/// prune or move update files, so the two never work on the folder at once.
/// </summary>
public static class PeldedexUpdateRetention
{
    public const string LeaseFileName = ".retention.lease";

    /// <summary>An entry untouched for longer than this is removed, unless it is a current one.</summary>
    public static readonly TimeSpan RetentionAge = TimeSpan.FromDays(14);

    private static readonly string[] Areas = ["Apply", "Rollback", "Runner", "Staging"];

    /// <summary>
    /// Takes the lease on this root's Updates folder. Throws <see cref="IOException"/> while another
    /// process holds it.
    /// </summary>
    public static IDisposable AcquireLease(string portableRoot)
    {
        var updates = Path.Combine(Path.GetFullPath(portableRoot), "Updates");
        Directory.CreateDirectory(updates);
        return new FileStream(Path.Combine(updates, LeaseFileName), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>The periodic pass: removes entries older than <see cref="RetentionAge"/>.</summary>
    public static int Prune(string portableRoot, DateTimeOffset nowUtc, CancellationToken cancellationToken)
        => PruneCore(portableRoot, nowUtc, [], cancellationToken);

    /// <summary>
    /// After an update or rollback proved itself: the same pass, never touching the entries named
    /// by <paramref name="currentIds"/>.
    /// </summary>
    public static int PruneAfterSuccess(string portableRoot, DateTimeOffset nowUtc, IReadOnlyCollection<string> currentIds)
        => PruneCore(portableRoot, nowUtc, currentIds, CancellationToken.None);

    private static int PruneCore(string portableRoot, DateTimeOffset nowUtc, IReadOnlyCollection<string> currentIds, CancellationToken cancellationToken)
    {
        var root = Path.GetFullPath(portableRoot);
        var removed = 0;
        foreach (var area in Areas)
        {
            var directory = Path.Combine(root, "Updates", area);
            if (!Directory.Exists(directory))
            {
                continue;
            }
            // A linked area is left alone: removing through it would reach outside this root.
            if (PathSafety.CheckUnderRoot(root, directory, ReparseWalk.SkipMissing) != PathCheck.Plain)
            {
                throw new InvalidDataException("The Peldedex Updates folder crosses a link.");
            }
            foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var name = Path.GetFileNameWithoutExtension(entry.Name);
                if (currentIds.Contains(entry.Name, StringComparer.OrdinalIgnoreCase)
                    || currentIds.Contains(name, StringComparer.OrdinalIgnoreCase)
                    || nowUtc - entry.LastWriteTimeUtc < RetentionAge)
                {
                    continue;
                }
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0 || entry is FileInfo)
                {
                    // A link is removed as the link itself, never followed.
                    entry.Delete();
                }
                else
                {
                    ((DirectoryInfo)entry).Delete(recursive: true);
                }
                removed++;
            }
        }
        return removed;
    }
}
