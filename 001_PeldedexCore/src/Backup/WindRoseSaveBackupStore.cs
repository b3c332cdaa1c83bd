/*
 * Keeps zip backups of a nested profile tree for one fixed package, lists the worlds they hold,
 * and swaps a backup, an archive or another folder into the live tree. A world is recognised by
 * the path shape of a description file and named from its JSON; Choose picks either the requested
 * world or the newest one. Publish stages the whole tree in a transaction folder beside the live
 * one and records a journal. It moves the live tree aside in one directory move, moves the staged
 * tree in, and calls selectWorld before committing. RecoverIncompleteTransactions uses the same
 * journal to roll back and reselect the world that was chosen before.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Peldedex.Core.IO;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;
using Peldedex.Core.Serialization;

namespace Peldedex.Core.Backup;

/// <summary>
/// Backups, restores and imports of a Wind Rose <c>SaveProfiles</c> tree. A world is a
/// <c>RocksDB_v2/[version/]Worlds/&lt;islandId&gt;/WorldDescription.json</c> folder; Trash folders are
/// never copied. A restore or import moves the live tree aside under a journal beside it and hands
/// the selected world to the caller before it commits, so a restart can finish or roll back.
/// </summary>
public sealed class WindRoseSaveBackupStore
{
    /// <summary>
    /// Fixed package name used in archive ids and in the transaction folder name.
    /// </summary>
    private const string PackageId = "windrose";
    private const string ArchiveRoot = "SaveProfiles";
    /// <summary>
    /// Alternative archive prefix for a copy taken from higher up the game's folders; when used,
    /// every entry must share it.
    /// </summary>
    private const string FullR5ArchiveRoot = "R5/Saved/SaveProfiles";

    private readonly PeldedexPaths _paths;
    private readonly TimeProvider _time;
    /// <summary>
    /// Called after each durable step of Publish; null skips the calls.
    /// </summary>
    private readonly Action<WindRoseSaveCheckpoint>? _checkpoint;

    /// <param name="timeProvider">Supplies UTC timestamps.</param>
    public WindRoseSaveBackupStore(PeldedexPaths paths, TimeProvider? timeProvider = null)
        : this(paths, timeProvider, null)
    {
    }

    /// <summary>
    /// Only this assembly can pass a checkpoint callback; the public overload passes null.
    /// </summary>
    internal WindRoseSaveBackupStore(PeldedexPaths paths, TimeProvider? timeProvider, Action<WindRoseSaveCheckpoint>? checkpoint)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _paths = paths;
        _time = timeProvider ?? TimeProvider.System;
        _checkpoint = checkpoint;
    }

    public ServerBackupCatalogResult GetCatalog(Guid profileId, string destination)
    {
        string relative = $"Data/Backups/Servers/{profileId:D}/WindRose";
        // Each item also lists the archive's worlds and marks the newest as the default; reading
        // world names opens the JSON entries inside the zip.
        return ReviewedGameSaveBackupStore.Catalog(profileId, relative, _paths.ResolveRootRelative(relative), (archive, zip, kind) =>
        {
            ZipArchiveEntry[] entries = SaveEntries(zip, out _);
            // Entries are passed as relative paths with a lazy opener and the entry's own
            // timestamp, so world dating follows the zip contents rather than the archive file.
            IReadOnlyList<WindRoseWorld> worlds = Worlds(entries.Select(entry => (Relative(entry), (Func<Stream>)entry.Open, entry.LastWriteTime)));
            return new(archive.Name, kind, new DateTimeOffset(archive.LastWriteTimeUtc, TimeSpan.Zero), archive.Length, entries.Length, entries.Sum(entry => entry.Length),
                [.. worlds.Select(world => new ServerBackupWorldOption(world.Id, world.Name))], Choose(worlds, null)?.Id);
        });
    }

    public string ResolveBackupPath(Guid profileId, string backupId) =>
        ReviewedGameSaveBackupStore.ResolveArchivePath(_paths.ResolveRootRelative($"Data/Backups/Servers/{profileId:D}/WindRose"), backupId);

    public CreateServerBackupResult Create(Guid profileId, string destination, ServerBackupKind kind, CancellationToken cancellationToken)
    {
        string[] files = SaveFiles(destination);
        // A tree with no world is refused; the shared writer then stores it with the fixed package
        // and root names.
        if (Worlds(destination, files).Count == 0)
            throw new InvalidDataException(EmptySaveData.Message);
        return ReviewedGameSaveBackupStore.WriteArchive(_paths.ResolveRootRelative($"Data/Backups/Servers/{profileId:D}/WindRose"), PackageId, ArchiveRoot, _time, destination, files, kind, cancellationToken);
    }

    /// <param name="selectedWorldId">The world to select after the restore; null picks the archive's newest world.</param>
    /// <param name="selectWorld">Publishes the selected world id before the restore commits.</param>
    public WindRoseSaveRestoreResult Restore(Guid profileId, string backupId, string destination, Action ensureStopped, string? selectedWorldId, Action<string> selectWorld, CancellationToken cancellationToken)
    {
        WindRoseSaveImportResult result = Publish(profileId, ResolveBackupPath(profileId, backupId), null, destination, ensureStopped, selectedWorldId, selectWorld, cancellationToken);
        // The safety id is empty when no pre-restore backup was needed.
        return new(backupId, result.SafetyBackupId, result.FilesCopied, result.BytesCopied, result.SelectedWorldId, result.SelectedWorldName);
    }

    public WindRoseSavePreview PreviewImportDirectory(string sourceDirectory, string destination, CancellationToken cancellationToken)
    {
        string[] files = SaveFiles(sourceDirectory);
        // Reads every world description under the folder to count worlds and find the default; a
        // link anywhere in the tree throws from SaveFiles.
        return Preview(sourceDirectory, destination, Worlds(sourceDirectory, files), files.Length, files.Sum(file => new FileInfo(Path.Combine(sourceDirectory, file)).Length));
    }

    public WindRoseSavePreview PreviewImportArchive(string archivePath, string destination, CancellationToken cancellationToken)
    {
        using ZipArchive zip = ZipFile.OpenRead(archivePath);
        ZipArchiveEntry[] entries = SaveEntries(zip, out _);
        IReadOnlyList<WindRoseWorld> worlds = Worlds(entries.Select(entry => (Relative(entry), (Func<Stream>)entry.Open, entry.LastWriteTime)));
        // Validates the archive and reads world names from the zip without extracting anything.
        return Preview(archivePath, destination, worlds, entries.Length, entries.Sum(entry => entry.Length));
    }

    /// <summary>The search folder and the SaveProfiles folders below it (six levels deep) that hold a world.</summary>
    public IReadOnlyList<WindRoseSavePreview> DiscoverImportSources(string searchDirectory, string destination, CancellationToken cancellationToken)
    {
        // Looks for SaveProfiles folders up to six levels down without following reparse points;
        // the search folder itself is also tried.
        IEnumerable<string> candidates = new[] { searchDirectory }.Concat(
            Directory.EnumerateDirectories(searchDirectory, ArchiveRoot, new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 6, AttributesToSkip = FileAttributes.ReparsePoint }));
        List<WindRoseSavePreview> found = [];
        foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (PathSafety.PathsEqual(candidate, destination)) continue;
            // Each candidate is fully previewed; a candidate whose tree holds a link throws out of
            // the loop rather than being skipped.
            WindRoseSavePreview preview = PreviewImportDirectory(candidate, destination, cancellationToken);
            if (preview.ActiveWorldCount != 0) found.Add(preview);
        }
        return found;
    }

    /// <summary>
    /// Imports pass no world id, so the source's newest world is selected.
    /// </summary>
    public WindRoseSaveImportResult ImportDirectory(Guid profileId, string sourceDirectory, string destination, Action ensureStopped, Action<string> selectWorld, CancellationToken cancellationToken) =>
        Publish(profileId, null, sourceDirectory, destination, ensureStopped, null, selectWorld, cancellationToken);

    public WindRoseSaveImportResult ImportArchive(Guid profileId, string archivePath, string destination, Action ensureStopped, Action<string> selectWorld, CancellationToken cancellationToken) =>
        Publish(profileId, archivePath, null, destination, ensureStopped, null, selectWorld, cancellationToken);

    public bool HasIncompleteTransactions(string saveRoot) => File.Exists(Path.Combine(TransactionDirectory(saveRoot), "journal.json"));

    /// <summary>
    /// Finishes a committed transaction, or puts the moved-aside tree back and selects the world
    /// that was selected before it.
    /// </summary>
    public void RecoverIncompleteTransactions(string saveRoot, Action<string> selectWorld)
    {
        string transaction = TransactionDirectory(saveRoot);
        string journalPath = Path.Combine(transaction, "journal.json");
        if (!File.Exists(journalPath)) return;
        // Recovery needs no package check because the transaction folder name already includes the
        // fixed package.
        WindRoseSaveTransactionJournal journal = JsonSerializer.Deserialize<WindRoseSaveTransactionJournal>(File.ReadAllText(journalPath), PeldedexJson.Options)
            ?? throw new InvalidDataException("The save transaction journal is empty.");
        if (journal.SchemaVersion != WindRoseSaveTransactionJournal.CurrentSchemaVersion)
            throw new InvalidDataException("The save transaction journal has an unknown schema.");
        // Staging and Committed need no rollback, because the live tree is either untouched or
        // already the new one; only the transaction folder is dropped.
        if (journal.Phase == WindRoseSaveTransactionPhase.Prepared)
        {
            string original = Path.Combine(transaction, "original");
            // Without a moved-aside tree the live tree is still the original, unless there was none.
            if (Directory.Exists(saveRoot) && (Directory.Exists(original) || !journal.HadOriginal)) Directory.Delete(saveRoot, recursive: true);
            // Puts the moved-aside tree back under the live name. If the crash came before the
            // aside move, original is absent and the kept live tree is the untouched original.
            if (Directory.Exists(original)) Directory.Move(original, saveRoot);
            // Reselects the previous world only when the live tree had one; otherwise selectWorld
            // is not called.
            if (journal.CoordinatesActiveWorldSelection && journal.OriginalWorldIslandId is not null)
                selectWorld(journal.OriginalWorldIslandId);
            // Marking RolledBack before the delete means a repeat recovery after a failed delete
            // skips this branch and cannot delete the restored tree.
            AtomicFile.WriteJson(journalPath, journal with { Phase = WindRoseSaveTransactionPhase.RolledBack }, PeldedexJson.Options);
        }
        Directory.Delete(transaction, recursive: true);
    }

    private WindRoseSaveImportResult Publish(Guid profileId, string? archivePath, string? sourceDirectory, string destination, Action ensureStopped, string? selectedWorldId, Action<string> selectWorld, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ensureStopped);
        ArgumentNullException.ThrowIfNull(selectWorld);
        if (HasIncompleteTransactions(destination))
            throw new InvalidOperationException("An interrupted save transaction must be recovered first.");
        ensureStopped();
        string transaction = TransactionDirectory(destination);
        string journalPath = Path.Combine(transaction, "journal.json");
        string staging = Path.Combine(transaction, "staging");
        string original = Path.Combine(transaction, "original");
        Directory.CreateDirectory(staging);
        // Read before anything moves; it supplies the original world id for rollback and decides
        // whether a safety backup is taken.
        string[] existing = SaveFiles(destination);
        WindRoseSaveTransactionJournal journal = new()
        {
            TransactionId = Guid.NewGuid(),
            Phase = WindRoseSaveTransactionPhase.Staging,
            HadOriginal = Directory.Exists(destination),
            OriginalWorldIslandId = Choose(Worlds(destination, existing), null)?.Id,
            CoordinatesActiveWorldSelection = true,
        };
        // The journal is written first, so an interrupted staging is simply discarded on recovery.
        AtomicFile.WriteJson(journalPath, journal, PeldedexJson.Options);
        _checkpoint?.Invoke(WindRoseSaveCheckpoint.JournalStaging);
        try
        {
            if (archivePath is not null)
            {
                using ZipArchive zip = ZipFile.OpenRead(archivePath);
                foreach (ZipArchiveEntry entry in SaveEntries(zip, out _))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string target = Path.Combine(staging, Relative(entry));
                    // Entries keep their folder layout below the root, so each file's parent
                    // folders are created as needed.
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    entry.ExtractToFile(target);
                }
            }
            else
            {
                // Copies keep their relative layout; SaveFiles leaves out Trash folders and throws
                // on links.
                foreach (string file in SaveFiles(sourceDirectory!))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    string target = Path.Combine(staging, file);
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    File.Copy(Path.Combine(sourceDirectory!, file), target);
                }
            }
            string[] incoming = SaveFiles(staging);
            IReadOnlyList<WindRoseWorld> worlds = Worlds(staging, incoming);
            if (worlds.Count == 0)
                throw new InvalidDataException("The source holds no Wind Rose world.");
            // A requested world id that the staged tree lacks aborts before any live file changes.
            WindRoseWorld selected = Choose(worlds, selectedWorldId)
                ?? throw new InvalidDataException("The selected world is not in the backup.");
            // The length check skips world reading for an empty live tree; a tree with files but
            // no world gets no safety backup, since Create would refuse it.
            string? safety = existing.Length != 0 && Worlds(destination, existing).Count != 0
                ? Create(profileId, destination, ServerBackupKind.PreRestoreSafety, cancellationToken).Backup.BackupId
                : null;
            ensureStopped();
            // The chosen world is recorded together with Prepared, before the live tree moves.
            journal = journal with { Phase = WindRoseSaveTransactionPhase.Prepared, NewWorldIslandId = selected.Id };
            AtomicFile.WriteJson(journalPath, journal, PeldedexJson.Options);
            _checkpoint?.Invoke(WindRoseSaveCheckpoint.JournalPrepared);
            // One directory move takes the live tree aside; with no live tree there is nothing to
            // keep, and original stays absent.
            if (Directory.Exists(destination)) Directory.Move(destination, original);
            _checkpoint?.Invoke(WindRoseSaveCheckpoint.OriginalSaveProfilesMoved);
            // Ensures the parent exists for a first publish; staging then becomes the live tree by
            // a move within the same parent, so no file is copied.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(destination))!);
            Directory.Move(staging, destination);
            _checkpoint?.Invoke(WindRoseSaveCheckpoint.NewSaveProfilesPublished);
            // selectWorld runs before the commit; if it throws, recovery removes the new tree,
            // restores the old one and reselects the old world.
            selectWorld(selected.Id);
            _checkpoint?.Invoke(WindRoseSaveCheckpoint.ActiveWorldSelectionPublished);
            journal = journal with { Phase = WindRoseSaveTransactionPhase.Committed };
            AtomicFile.WriteJson(journalPath, journal, PeldedexJson.Options);
            _checkpoint?.Invoke(WindRoseSaveCheckpoint.JournalCommitted);
            Directory.Delete(transaction, recursive: true);
            // Sizes are read from the published tree: staging was moved to destination, so each
            // incoming relative path now resolves there.
            long bytes = incoming.Sum(file => new FileInfo(Path.Combine(destination, file)).Length);
            return new(archivePath ?? sourceDirectory!, destination, worlds.Count, incoming.Length, bytes, safety ?? string.Empty, selected.Id, selected.Name);
        }
        catch
        {
            RecoverIncompleteTransactions(destination, selectWorld);
            throw;
        }
    }

    private WindRoseSavePreview Preview(string source, string destination, IReadOnlyList<WindRoseWorld> worlds, int fileCount, long bytes)
    {
        // A missing destination gives zero existing files; the last flag tells whether the default
        // world has a name.
        int existing = SaveFiles(destination).Length;
        WindRoseWorld? selected = Choose(worlds, null);
        return new(source, destination, worlds.Count, fileCount, bytes, existing != 0, existing,
            selected?.Id ?? string.Empty, selected?.Name ?? string.Empty, !string.IsNullOrEmpty(selected?.Name));
    }

    /// <summary>
    /// Entries under SaveProfiles/ (or a full R5/Saved/SaveProfiles/ copy) outside Trash; anything
    /// else, or a path that climbs out, is refused.
    /// </summary>
    private static ZipArchiveEntry[] SaveEntries(ZipArchive zip, out WindRoseArchiveLayout layout)
    {
        // Directory entries end in '/' and carry no data, so they are dropped before the checks.
        ZipArchiveEntry[] entries = zip.Entries.Where(entry => !entry.FullName.EndsWith('/')).ToArray();
        // The longer prefix is used only when there is at least one entry and every entry has it;
        // an archive mixing both roots falls back to SaveProfiles and then fails the check below.
        layout = entries.Length != 0 && entries.All(entry => entry.FullName.StartsWith(FullR5ArchiveRoot + "/", StringComparison.OrdinalIgnoreCase))
            ? WindRoseArchiveLayout.FullR5
            : WindRoseArchiveLayout.PeldedexSaveProfiles;
        string root = layout == WindRoseArchiveLayout.FullR5 ? FullR5ArchiveRoot + "/" : ArchiveRoot + "/";
        // Every segment is checked: empty, "." or ".." segments, or any containing a backslash,
        // are refused, e.g. "SaveProfiles/../x" or "SaveProfiles//x".
        if (entries.Any(entry => !entry.FullName.StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
                entry.FullName.Split('/').Any(part => part is "" or "." or ".." || part.Contains('\\'))))
            throw new InvalidDataException("The archive holds files outside the game's SaveProfiles folder.");
        // Trash is filtered after validation and judged on the path below the root, so Trash
        // entries must still pass the checks above.
        return [.. entries.Where(entry => !IsTrash(entry.FullName[root.Length..]))];
    }

    private static string Relative(ZipArchiveEntry entry)
    {
        // Strips whichever root is present. For example, "SaveProfiles/p/a.json" loses its first
        // 13 characters to give "p/a.json", which then uses platform separators.
        string name = entry.FullName.StartsWith(FullR5ArchiveRoot + "/", StringComparison.OrdinalIgnoreCase)
            ? entry.FullName[(FullR5ArchiveRoot.Length + 1)..]
            : entry.FullName[(ArchiveRoot.Length + 1)..];
        return name.Replace('/', Path.DirectorySeparatorChar);
    }

    /// <summary>Files below the SaveProfiles folder, outside Trash, as relative paths.</summary>
    private static string[] SaveFiles(string directory)
    {
        if (!Directory.Exists(directory)) return [];
        List<string> files = [];
        // AttributesToSkip = 0 replaces the default that skips hidden and system entries, so every
        // entry is seen and checked.
        foreach (FileSystemInfo item in new DirectoryInfo(directory).EnumerateFileSystemInfos("*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }))
        {
            // Any link or reparse point, whether file or folder, throws, so such a tree is refused
            // outright.
            if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Wind Rose SaveProfiles cannot contain links or reparse points.");
            string relative = Path.GetRelativePath(directory, item.FullName);
            // Only files are listed; Trash is judged on the relative path with '/' separators.
            if (item is FileInfo && !IsTrash(relative.Replace('\\', '/'))) files.Add(relative);
        }
        return [.. files.Order(StringComparer.Ordinal)];
    }

    /// <summary>
    /// Matches a whole path segment named Trash in any case, with either separator; "Trashcan" does
    /// not match.
    /// </summary>
    private static bool IsTrash(string relative) =>
        relative.Split('/', '\\').Any(part => part.Equals("Trash", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Openers are lazy, so only files shaped like world descriptions are opened; each timestamp is
    /// that file's last write in UTC.
    /// </summary>
    private static IReadOnlyList<WindRoseWorld> Worlds(string directory, string[] files) =>
        Worlds(files.Select(file => (file, (Func<Stream>)(() => File.OpenRead(Path.Combine(directory, file))), new DateTimeOffset(File.GetLastWriteTimeUtc(Path.Combine(directory, file)), TimeSpan.Zero))));

    /// <summary>Worlds are <c>.../RocksDB_v2/[version/]Worlds/&lt;id&gt;/WorldDescription.json</c> files.</summary>
    private static IReadOnlyList<WindRoseWorld> Worlds(IEnumerable<(string Relative, Func<Stream> Open, DateTimeOffset Written)> files)
    {
        Dictionary<string, WindRoseWorld> worlds = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string relative, Func<Stream> open, DateTimeOffset written) in files)
        {
            string[] parts = relative.Replace('\\', '/').Split('/');
            // Uses the first RocksDB_v2 segment as the anchor for the shape check.
            int rocks = Array.FindIndex(parts, part => part.Equals("RocksDB_v2", StringComparison.OrdinalIgnoreCase));
            // Worked case: "p/RocksDB_v2/Worlds/abc/WorldDescription.json" splits into 5 parts
            // with rocks = 1, and 5 - 3 - 1 = 1; one extra folder before Worlds makes 6 parts and
            // 2. Any other result is not a world.
            if (parts.Length < 4 || rocks < 0 || !parts[^1].Equals("WorldDescription.json", StringComparison.OrdinalIgnoreCase) ||
                !parts[^3].Equals("Worlds", StringComparison.OrdinalIgnoreCase) || parts.Length - 3 - rocks is not (1 or 2))
                continue;
            string id = parts[^2];
            string name = string.Empty;
            // A description that is not valid JSON keeps an empty name but still counts as a
            // world; other read errors propagate.
            try
            {
                using Stream stream = open();
                // The name is taken from WorldDescription.WorldName only when that value is a JSON
                // string; any other shape leaves it empty.
                if (JsonNode.Parse(stream) is JsonObject { } root && root["WorldDescription"] is JsonObject descriptor &&
                    descriptor["WorldName"] is JsonValue value && value.TryGetValue(out string? worldName))
                    name = worldName ?? string.Empty;
            }
            catch (JsonException)
            {
            }
            // The same id found in several places keeps the most recently written copy; ids
            // compare case-insensitively.
            if (!worlds.TryGetValue(id, out WindRoseWorld? known) || known.Written < written)
                worlds[id] = new(id, name, written);
        }
        // Returned in id order, independent of file enumeration.
        return [.. worlds.Values.OrderBy(world => world.Id, StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>The named world, or with no name the most recently written one.</summary>
    private static WindRoseWorld? Choose(IReadOnlyList<WindRoseWorld> worlds, string? worldId) =>
        worldId is not null
            ? worlds.FirstOrDefault(world => world.Id.Equals(worldId, StringComparison.OrdinalIgnoreCase))
            : worlds.OrderByDescending(world => world.Written).ThenBy(world => world.Id, StringComparer.Ordinal).FirstOrDefault();

    /// <summary>
    /// A sibling of the live tree, so moving the tree aside or replacing it never moves the
    /// journal.
    /// </summary>
    private static string TransactionDirectory(string saveRoot) =>
        Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(saveRoot))!, $".peldedex-{PackageId}-save-transaction");

    /// <summary>
    /// Written is the description file's last write time, the only key Choose uses to pick the
    /// newest world.
    /// </summary>
    private sealed record WindRoseWorld(string Id, string Name, DateTimeOffset Written);
}
