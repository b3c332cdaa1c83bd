using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;

namespace Peldedex.Core.Backup;

/// <summary>Deletes only the oldest Peldedex-owned archives beyond the ten-archive limit.</summary>
public static class BackupCatalogRetention
{
    public const int MaximumBackups = 10;

    /// <summary>
    /// Deletes archives beyond the retention limit and returns how many were removed.
    /// Archives that no longer match their catalog identity are left untouched.
    /// </summary>
    public static int Prune(
        PeldedexPaths paths,
        ServerBackupCatalogResult catalog,
        string? newestBackupId = null,
        string? restoredBackupId = null)
    {
        // Both paths are resolved under the Peldedex root, so the catalog directory must be a
        // strict subdirectory of this server's folder, not the folder itself.
        var serverRoot = paths.ResolveRootRelative($"Data/Backups/Servers/{catalog.ProfileId:D}");
        var catalogDirectory = paths.ResolveRootRelative(catalog.PortableDirectory);
        if (catalog.ProfileId == Guid.Empty ||
            !catalogDirectory.StartsWith(serverRoot + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Backup retention must remain inside one server's catalog.");
        }

        // Every directory from the catalog up to the root is checked, so a link at any level
        // aborts pruning before anything is deleted.
        for (var directory = new DirectoryInfo(catalogDirectory);
            directory is not null;
            directory = directory.Parent)
        {
            if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Backup retention refuses linked directories.");
            if (string.Equals(directory.FullName, paths.RootDirectory,
                    StringComparison.OrdinalIgnoreCase)) break;
        }

        // The newest backup, and the one just restored, are kept even if a legacy or malformed
        // timestamp would otherwise place them in the deletion tail.
        var deletionSet = catalog.Backups
            .OrderByDescending(item => item.BackupId == newestBackupId || item.BackupId == restoredBackupId)
            .ThenByDescending(item => item.CreatedAtUtc)
            .ThenBy(item => item.BackupId, StringComparer.Ordinal)
            .ToArray();

        var removed = 0;
        // Only entries past the first ten are considered. With 13 entries, at most 3 are deleted.
        foreach (var item in deletionSet.Skip(MaximumBackups))
        {
            // A path separator or a non-.zip name aborts the whole prune instead of skipping the
            // entry.
            if (Path.GetFileName(item.BackupId) != item.BackupId ||
                !item.BackupId.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Backup retention encountered an invalid archive identity.");
            }
            var archive = new FileInfo(Path.Combine(catalogDirectory, item.BackupId));
            // Size and write time must both still match the catalog. A replaced or touched archive
            // is skipped and does not count as removed.
            if (!archive.Exists ||
                (archive.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 ||
                archive.Length != item.SizeBytes ||
                archive.LastWriteTimeUtc != item.CreatedAtUtc.UtcDateTime)
            {
                continue;
            }
            archive.Delete();
            removed++;
        }
        return removed;
    }
}

public sealed class ConanSaveBackupStore : ReviewedGameSaveBackupStore
{
    public const string PackageId = "conan-exiles";
    public const string ArchiveRoot = "Saved";

    /// <param name="timeProvider">Supplies UTC timestamps.</param>
    public ConanSaveBackupStore(PeldedexPaths paths, TimeProvider? timeProvider = null)
        : this(paths, timeProvider, null)
    {
    }

    internal ConanSaveBackupStore(PeldedexPaths paths, TimeProvider? timeProvider,
        Action<ReviewedGameSaveCheckpoint>? checkpoint)
        : base(paths, ReviewedGameSaveKind.Conan, PackageId, ArchiveRoot,
            "ConanExiles", timeProvider, checkpoint)
    {
    }

    // Active databases are only `game_N.db`; save files also include backup,
    // upgrade and WAL variants.
    internal static bool IsActiveDatabase(string name) =>
        System.Text.RegularExpressions.Regex.IsMatch(name,
            @"\Agame_[0-9]{1,3}\.db\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches the active database, its numbered backups, upgrade-tag variants with a literal "%d",
    /// and each of these with a "-wal" suffix.
    /// </summary>
    internal static bool IsSaveFile(string name) =>
        System.Text.RegularExpressions.Regex.IsMatch(name,
            @"\Agame_[0-9]{1,3}(?:_backup_[0-9]{1,3}|_upgrade_tags_%d[0-9]{1,3}_[0-9]{1,3})?\.db(?:-wal)?\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
}
