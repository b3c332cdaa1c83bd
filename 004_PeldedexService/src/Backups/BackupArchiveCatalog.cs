using Peldedex.Core.Ipc;

namespace Peldedex.Service.Backups;

/// <summary>Lists a store's backup archives and names new ones.</summary>
internal static class BackupArchiveCatalog
{
    /// <summary>
    /// Describes each file of the folder, newest first; a file the describer returns null for, or
    /// whose inspection throws an exception the filter accepts, is left out.
    /// </summary>
    internal static ServerBackupCatalogResult List(
        Guid profileId,
        string portableDirectory,
        string directory,
        TimeProvider timeProvider,
        Func<FileInfo, ServerBackupItem?> describe,
        Func<Exception, bool> skip)
    {
        List<ServerBackupItem> items = [];
        foreach (FileInfo file in new DirectoryInfo(directory).EnumerateFiles())
        {
            try
            {
                if (describe(file) is { } item)
                    items.Add(item);
            }
            catch (Exception exception) when (skip(exception))
            {
            }
        }
        return new(profileId, portableDirectory,
            [.. items.OrderByDescending(item => item.CreatedAtUtc).ThenBy(item => item.BackupId, StringComparer.Ordinal)]);
    }

    internal static ServerBackupItem Item(FileInfo file, ServerBackupKind kind, int fileCount, long totalBytes) =>
        new(file.Name, kind, new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero), file.Length, fileCount, totalBytes);

    /// <summary>"prefix-manual-" or "prefix-prerestore-", the UTC time to the millisecond, a random id and ".zip".</summary>
    internal static string StampedName(string prefix, ServerBackupKind kind, TimeProvider timeProvider)
    {
        string marker = kind == ServerBackupKind.PreRestoreSafety ? "prerestore" : "manual";
        return $"{prefix}-{marker}-{timeProvider.GetUtcNow():yyyyMMdd'T'HHmmssfff'Z'}-{Guid.NewGuid():N}.zip";
    }
}
