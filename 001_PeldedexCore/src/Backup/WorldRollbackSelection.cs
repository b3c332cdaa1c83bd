using Peldedex.Core.Packages;

namespace Peldedex.Core.Backup;

/// What a rollback point keeps from a world's files - the same matching a
/// backup uses, minus the journal files of the SQLite stores it names.
///
/// The SQLite globs name files that are only consistent as a set with their
/// journals, so a restore has to put them back together, not byte-for-byte.
public sealed class WorldRollbackSelection
{
    private readonly GameAdapterSaveRootDefinition _files;
    private readonly IReadOnlyList<string> _sqlite;

    public WorldRollbackSelection(
        IReadOnlyList<string> includeGlobs,
        IReadOnlyList<string> excludeGlobs,
        IReadOnlyList<string>? sqliteGlobs = null)
    {
        // Null or empty includes are refused; a null SQLite list means no journals are excluded.
        if (includeGlobs is not { Count: > 0 })
        {
            throw new ArgumentException(
                "A rollback point needs at least one file pattern.",
                nameof(includeGlobs));
        }
        _files = new GameAdapterSaveRootDefinition
        {
            Id = "rollback",
            DisplayName = "Rollback",
            RelativePath = "rollback",
            IncludeGlobs = includeGlobs,
            ExcludeGlobs = excludeGlobs,
        };
        _sqlite = sqliteGlobs ?? [];
    }

    public static WorldRollbackSelection For(
        GameAdapterSaveRootDefinition root,
        GameAdapterLiveRollbackDefinition live)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(live);
        // File-backup roots keep their own includes; other providers use the live includes, and an
        // empty list there throws in the constructor. Excludes are merged without duplicates.
        return new WorldRollbackSelection(
            root.Provider == GameAdapterSaveProviderKind.PortableDirectory
                ? root.IncludeGlobs
                : live.IncludeGlobs ?? [],
            [.. root.ExcludeGlobs.Concat(live.ExcludeGlobs ?? []).Distinct(
                StringComparer.Ordinal)],
            live.SqliteGlobs);
    }
    internal static readonly string[] SqliteJournalSuffixes =
        ["-wal", "-shm", "-journal"];

    public bool IsSelected(string relativePath) =>
        PortableDirectorySaveBackupStore.IsSelected(_files, relativePath) &&
        !IsSqliteJournal(relativePath);
    /// <summary>
    /// Each glob is tested alone with excludes cleared, so a store still counts even if the backup
    /// excludes it.
    /// </summary>
    public bool IsSqlite(string relativePath) =>
        _sqlite.Any(glob => PortableDirectorySaveBackupStore.IsSelected(
            _files with
            {
                IncludeGlobs = [glob],
                ExcludeGlobs = [],
            },
            relativePath));
    public bool IsSqliteJournal(string relativePath)
    {
        foreach (var suffix in SqliteJournalSuffixes)
        {
            // The suffix matches case-insensitively and is stripped. "world.db-wal" is a journal
            // only if "world.db" matches a SQLite glob; otherwise it stays selected.
            if (relativePath.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) &&
                IsSqlite(
                    relativePath[..^suffix.Length]))
            {
                return true;
            }
        }
        return false;
    }
}

/// A file a rollback point holds: its path relative to the world's folder,
/// its length, its last write time and whether it is a SQLite store.
public sealed record WorldRollbackPointFile(
    string Path,
    long Length,
    DateTime LastWriteUtc,
    bool Sqlite);
