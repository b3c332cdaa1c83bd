using System.Collections.Concurrent;

namespace Peldedex.Service.Backups;

/// <summary>
/// Remembers what an archive holds, keyed by store, path, size and write time, so listing a
/// catalog opens only archives that are new or changed.
/// </summary>
internal static class BackupCatalogInspectionCache
{
    private static readonly ConcurrentDictionary<(string Store, string Path, long Length, DateTime WrittenUtc), (int FileCount, long TotalBytes)> Entries = new();

    internal static (int FileCount, long TotalBytes) GetOrInspect(string store, FileInfo file, Func<(int FileCount, long TotalBytes)> inspect) =>
        Entries.GetOrAdd((store, file.FullName, file.Length, file.LastWriteTimeUtc), _ => inspect());
}
