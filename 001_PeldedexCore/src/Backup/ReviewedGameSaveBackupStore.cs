/*
 * Makes zip backups of a game's flat save folder, lists and resolves them, and swaps a backup, an
 * archive or another folder into the live save folder. The per-game kind decides which file names
 * are save files and which of them count as worlds, and every operation filters files through
 * those rules. A swap runs in Publish: files are staged in a transaction folder beside the save
 * folder, and a journal records the phase. The live save files are then moved aside and the staged
 * ones copied in. RecoverIncompleteTransactions reads that journal after a failure or restart, and
 * Publish will not start while a journal remains.
 */
using System.IO.Compression;
using System.Text.Json;
using Peldedex.Core.IO;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;
using Peldedex.Core.Serialization;

namespace Peldedex.Core.Backup;

/// <summary>
/// Backups, restores and imports of a reviewed game's flat save folder. Archives hold the save
/// files under the archive root folder; a restore or import moves the live files aside under a
/// journal beside the save folder, so a restart can finish or roll back an interrupted one.
/// </summary>
public abstract class ReviewedGameSaveBackupStore
{
    private readonly PeldedexPaths _paths;
    private readonly ReviewedGameSaveKind _kind;
    private readonly string _packageId;
    /// <summary>
    /// Folder name that every archive entry sits under, and the folder name DiscoverImportSources
    /// searches for.
    /// </summary>
    private readonly string _archiveRoot;
    /// <summary>
    /// Used only to rank discovered sources: paths that contain it, compared case-insensitively,
    /// are listed first.
    /// </summary>
    private readonly string _gameFolderName;
    private readonly TimeProvider _time;
    /// <summary>
    /// Called after each durable step of Publish with the step just finished; null skips the calls.
    /// </summary>
    private readonly Action<ReviewedGameSaveCheckpoint>? _checkpoint;

    private protected ReviewedGameSaveBackupStore(
        PeldedexPaths paths,
        ReviewedGameSaveKind kind,
        string packageId,
        string archiveRoot,
        string gameFolderName,
        TimeProvider? timeProvider,
        Action<ReviewedGameSaveCheckpoint>? checkpoint)
    {
        // Only paths is checked; the other strings are used as given to build folder, archive and
        // transaction names.
        ArgumentNullException.ThrowIfNull(paths);
        _paths = paths;
        _kind = kind;
        _packageId = packageId;
        _archiveRoot = archiveRoot;
        _gameFolderName = gameFolderName;
        // Null falls back to the system clock, which stamps new archive names.
        _time = timeProvider ?? TimeProvider.System;
        _checkpoint = checkpoint;
    }

    /// <summary>
    /// Lists the archives in this package's per-profile folder. Each item counts its save entries
    /// and sums their uncompressed sizes. An archive with any entry outside the save rules is left
    /// out, because SaveEntries throws InvalidDataException for it.
    /// </summary>
    public ServerBackupCatalogResult GetCatalog(Guid profileId)
    {
        string relative = $"Data/Backups/Servers/{profileId:D}/Reviewed/{_packageId}";
        return Catalog(profileId, relative, _paths.ResolveRootRelative(relative), (archive, zip, kind) =>
        {
            ZipArchiveEntry[] entries = SaveEntries(zip);
            return new(archive.Name, kind, new DateTimeOffset(archive.LastWriteTimeUtc, TimeSpan.Zero), archive.Length, entries.Length, entries.Sum(entry => entry.Length));
        });
    }

    /// <summary>The save archives of directory, newest first; one that item refuses (InvalidDataException) is passed over.</summary>
    internal static ServerBackupCatalogResult Catalog(Guid profileId, string relative, string directory, Func<FileInfo, ZipArchive, ServerBackupKind, ServerBackupItem> item)
    {
        List<ServerBackupItem> items = [];
        // A missing folder gives an empty catalog rather than an error.
        if (Directory.Exists(directory))
        {
            foreach (FileInfo archive in new DirectoryInfo(directory).EnumerateFiles("*.zip"))
            {
                // A malformed zip throws InvalidDataException from OpenRead or the item callback
                // and is skipped; other exceptions, such as IO failures, propagate.
                try
                {
                    using ZipArchive zip = ZipFile.OpenRead(archive.FullName);
                    // The kind comes only from the name: WriteArchive puts "-prerestore-" in
                    // safety archive names, so any other zip reads as manual.
                    ServerBackupKind kind = archive.Name.Contains("-prerestore-", StringComparison.Ordinal) ? ServerBackupKind.PreRestoreSafety : ServerBackupKind.Manual;
                    items.Add(item(archive, zip, kind));
                }
                catch (InvalidDataException)
                {
                }
            }
        }
        // Newest first by the item's timestamp; equal timestamps fall back to ordinal id order, so
        // the listing is repeatable.
        return new(profileId, relative, [.. items.OrderByDescending(item => item.CreatedAtUtc).ThenBy(item => item.BackupId, StringComparer.Ordinal)]);
    }

    public string ResolveBackupPath(Guid profileId, string backupId) =>
        ResolveArchivePath(_paths.ResolveRootRelative($"Data/Backups/Servers/{profileId:D}/Reviewed/{_packageId}"), backupId);

    internal static string ResolveArchivePath(string directory, string backupId)
    {
        // The id is checked by the offsite id rule and for a .zip suffix before it is joined to
        // the folder; a failing id throws InvalidDataException, and a missing file throws
        // FileNotFoundException.
        if (!Offsite.OffsiteBackupRules.IsBackupId(backupId) || !backupId.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The backup id is not a save archive name.");
        string path = Path.Combine(directory, backupId);
        return File.Exists(path) ? path : throw new FileNotFoundException("The backup archive does not exist.", backupId);
    }

    public CreateServerBackupResult Create(Guid profileId, string destination, ServerBackupKind kind, CancellationToken cancellationToken)
    {
        string[] files = SaveFiles(destination);
        // A live folder with no active world is refused, so a backup is only written when at least
        // one world is listed.
        if (CountActiveWorlds(files) == 0)
            throw new InvalidDataException(EmptySaveData.Message);
        return WriteArchive(_paths.ResolveRootRelative($"Data/Backups/Servers/{profileId:D}/Reviewed/{_packageId}"), _packageId, _archiveRoot, _time, destination, files, kind, cancellationToken);
    }

    /// <summary>Zips the save files, by their paths relative to destination, under the archive root into a new archive of directory.</summary>
    internal static CreateServerBackupResult WriteArchive(string directory, string packageId, string archiveRoot, TimeProvider time, string destination, string[] files, ServerBackupKind kind, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(directory);
        string marker = kind == ServerBackupKind.PreRestoreSafety ? "prerestore" : "manual";
        // The id is package, marker, UTC time to the millisecond in yyyyMMddTHHmmssfffZ form, then
        // a dashless Guid and .zip. The Guid keeps two backups taken in the same millisecond
        // apart.
        string backupId = $"{packageId}-{marker}-{time.GetUtcNow():yyyyMMdd'T'HHmmssfff'Z'}-{Guid.NewGuid():N}.zip";
        string path = Path.Combine(directory, backupId);
        // Sum of the source file lengths, reported as the uncompressed size.
        long expanded = 0;
        try
        {
            // The archive is written under a .partial name, so a half-written archive never
            // carries a final id; CreateNew throws if that partial name already exists.
            using (FileStream stream = new(path + ".partial", FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (ZipArchive zip = new(stream, ZipArchiveMode.Create))
            {
                foreach (string file in files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    using FileStream input = new(Path.Combine(destination, file), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using Stream output = zip.CreateEntry($"{archiveRoot}/{file}", CompressionLevel.Optimal).Open();
                    input.CopyTo(output);
                    expanded += input.Length;
                }
            }
            // Runs only after both usings have disposed, which writes the zip's central directory
            // and closes the file; an earlier move would publish an incomplete archive or fail on
            // the open handle.
            File.Move(path + ".partial", path);
        }
        finally
        {
            // After a successful move the partial no longer exists, and File.Delete of a missing
            // file does nothing; after a failure or cancellation it removes the half-written file.
            File.Delete(path + ".partial");
        }
        // Time and size come from the finished file, the same fields Catalog later reads.
        FileInfo info = new(path);
        return new(new(backupId, kind, new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero), info.Length, files.Length, expanded));
    }

    public RestoreServerBackupResult Restore(Guid profileId, string backupId, string destination, Action ensureStopped, CancellationToken cancellationToken)
    {
        // An empty safety id in the result means the live folder held no world, so no pre-restore
        // backup was taken.
        ReviewedGameSaveImportResult result = Publish(profileId, ResolveBackupPath(profileId, backupId), null, destination, ensureStopped, cancellationToken);
        return new(backupId, result.SafetyBackupId ?? string.Empty, result.FilesCopied, result.BytesCopied, result.SelectedWorldName);
    }

    public ReviewedGameSavePreview PreviewImportArchive(string archivePath, string destination, CancellationToken cancellationToken)
    {
        using ZipArchive zip = ZipFile.OpenRead(archivePath);
        // Validates the archive through SaveEntries and reports worlds and uncompressed size
        // without extracting anything.
        ZipArchiveEntry[] entries = SaveEntries(zip);
        return Preview(archivePath, destination, entries.Select(entry => entry.Name).ToArray(), entries.Sum(entry => entry.Length));
    }

    /// <summary>The search folder and the save folders below it (four levels deep) that hold a world.</summary>
    public IReadOnlyList<ReviewedGameSavePreview> DiscoverImportSources(string searchDirectory, string destination, CancellationToken cancellationToken)
    {
        // Candidates are the search folder itself plus every folder named like the archive root up
        // to four levels below; reparse points are skipped, so links are not followed.
        IEnumerable<string> candidates = new[] { searchDirectory }.Concat(
            Directory.EnumerateDirectories(searchDirectory, _archiveRoot, new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 4, AttributesToSkip = FileAttributes.ReparsePoint }));
        List<ReviewedGameSavePreview> found = [];
        // Paths that differ only in case are tried once.
        foreach (string candidate in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The live save folder is never offered as a source for itself.
            if (PathSafety.PathsEqual(candidate, destination)) continue;
            string[] files = SaveFiles(candidate);
            if (CountActiveWorlds(files) != 0)
                found.Add(Preview(candidate, destination, files, files.Sum(file => new FileInfo(Path.Combine(candidate, file)).Length)));
        }
        // Folders under the game's own folder name come first.
        return [.. found.OrderByDescending(preview => preview.SourcePath.Contains(_gameFolderName, StringComparison.OrdinalIgnoreCase))];
    }

    public ReviewedGameSaveImportResult ImportDirectory(Guid profileId, string sourceDirectory, string destination, Action ensureStopped, CancellationToken cancellationToken) =>
        Publish(profileId, null, sourceDirectory, destination, ensureStopped, cancellationToken);

    public ReviewedGameSaveImportResult ImportArchive(Guid profileId, string archivePath, string destination, Action ensureStopped, CancellationToken cancellationToken) =>
        Publish(profileId, archivePath, null, destination, ensureStopped, cancellationToken);

    /// <summary>
    /// A journal file is the only marker of an unfinished swap; a successful Publish deletes the
    /// whole transaction folder.
    /// </summary>
    public bool HasIncompleteTransactions(string saveRoot) => File.Exists(Path.Combine(TransactionDirectory(saveRoot), "journal.json"));

    /// <summary>Finishes a published transaction, or puts the moved-aside files back.</summary>
    public void RecoverIncompleteTransactions(string saveRoot)
    {
        string transaction = TransactionDirectory(saveRoot);
        string journalPath = Path.Combine(transaction, "journal.json");
        // No journal means there is nothing to recover, even if a leftover transaction folder
        // exists.
        if (!File.Exists(journalPath)) return;
        ReviewedGameSaveTransactionJournal journal = JsonSerializer.Deserialize<ReviewedGameSaveTransactionJournal>(File.ReadAllText(journalPath), PeldedexJson.Options)
            ?? throw new InvalidDataException("The save transaction journal is empty.");
        // A journal from another schema or package is refused rather than replayed.
        if (journal.SchemaVersion != ReviewedGameSaveTransactionJournal.CurrentSchemaVersion || journal.PackageId != _packageId)
            throw new InvalidDataException("The save transaction journal belongs to another game.");
        // Only Prepared needs work: in Staging the live files were not yet touched, and in
        // Committed the new files are in place, so both cases just drop the transaction folder.
        if (journal.Phase == ReviewedGameSaveTransactionPhase.Prepared)
        {
            string original = Path.Combine(transaction, "original");
            // Removes every save file in the live folder, then moves each moved-aside file back,
            // overwriting any name still present.
            foreach (string file in SaveFiles(saveRoot)) File.Delete(Path.Combine(saveRoot, file));
            if (Directory.Exists(original))
                foreach (string file in Directory.EnumerateFiles(original)) File.Move(file, Path.Combine(saveRoot, Path.GetFileName(file)), overwrite: true);
        }
        Directory.Delete(transaction, recursive: true);
    }

    private ReviewedGameSaveImportResult Publish(Guid profileId, string? archivePath, string? sourceDirectory, string destination, Action ensureStopped, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(ensureStopped);
        // A leftover journal still describes where earlier live files went, so a new swap must not
        // overwrite it.
        if (HasIncompleteTransactions(destination))
            throw new InvalidOperationException("An interrupted save transaction must be recovered first.");
        // ensureStopped runs here and again just before the live files move, so the game is
        // checked at the point of change.
        ensureStopped();
        string transaction = TransactionDirectory(destination);
        string journalPath = Path.Combine(transaction, "journal.json");
        string staging = Path.Combine(transaction, "staging");
        string original = Path.Combine(transaction, "original");
        // Creating staging also creates the transaction folder the journal is written into.
        Directory.CreateDirectory(staging);
        ReviewedGameSaveTransactionJournal journal = new()
        {
            TransactionId = Guid.NewGuid(),
            PackageId = _packageId,
            ArchiveRoot = _archiveRoot,
            DestinationPortableRelativePath = Path.GetRelativePath(_paths.RootDirectory, destination).Replace('\\', '/'),
            Phase = ReviewedGameSaveTransactionPhase.Staging,
            HadOriginal = Directory.Exists(destination),
        };
        // The journal is on disk before any file is staged, so a crash during staging leaves a
        // Staging journal that recovery simply discards.
        AtomicFile.WriteJson(journalPath, journal, PeldedexJson.Options);
        _checkpoint?.Invoke(ReviewedGameSaveCheckpoint.JournalStaging);
        try
        {
            if (archivePath is not null)
            {
                using ZipArchive zip = ZipFile.OpenRead(archivePath);
                // Entries sit directly under the root, so entry.Name alone is the staged file
                // name.
                foreach (ZipArchiveEntry entry in SaveEntries(zip)) entry.ExtractToFile(Path.Combine(staging, entry.Name));
            }
            else
            {
                foreach (string file in SaveFiles(sourceDirectory!)) File.Copy(Path.Combine(sourceDirectory!, file), Path.Combine(staging, file));
            }
            // Counting worlds from staging checks what was actually written, whichever source was
            // used.
            string[] incoming = SaveFiles(staging);
            int worlds = CountActiveWorlds(incoming);
            if (worlds == 0)
                throw new InvalidDataException("The source holds no world for this game.");
            // A pre-restore safety archive is made only when the live folder holds a world, since
            // Create throws for a folder without one.
            string? safety = Directory.Exists(destination) && CountActiveWorlds(SaveFiles(destination)) != 0
                ? Create(profileId, destination, ServerBackupKind.PreRestoreSafety, cancellationToken).Backup.BackupId
                : null;
            ensureStopped();
            // Prepared is recorded before any live file moves; from this phase on, recovery
            // restores the moved-aside files.
            journal = journal with { Phase = ReviewedGameSaveTransactionPhase.Prepared };
            AtomicFile.WriteJson(journalPath, journal, PeldedexJson.Options);
            _checkpoint?.Invoke(ReviewedGameSaveCheckpoint.JournalPrepared);
            Directory.CreateDirectory(original);
            // Creates the live folder when none existed, so the copies below have a target.
            Directory.CreateDirectory(destination);
            // Only files that pass the save rules are moved aside; other files in the live folder
            // stay where they are.
            foreach (string file in SaveFiles(destination)) File.Move(Path.Combine(destination, file), Path.Combine(original, file));
            _checkpoint?.Invoke(ReviewedGameSaveCheckpoint.OriginalDatasetMoved);
            long bytes = 0;
            foreach (string file in incoming)
            {
                // File.Copy without overwrite throws if a save file of that name is still present.
                File.Copy(Path.Combine(staging, file), Path.Combine(destination, file));
                bytes += new FileInfo(Path.Combine(destination, file)).Length;
            }
            _checkpoint?.Invoke(ReviewedGameSaveCheckpoint.NewDatasetPublished);
            journal = journal with { Phase = ReviewedGameSaveTransactionPhase.Committed };
            AtomicFile.WriteJson(journalPath, journal, PeldedexJson.Options);
            _checkpoint?.Invoke(ReviewedGameSaveCheckpoint.JournalCommitted);
            // Deleting the folder removes the journal with it, so HasIncompleteTransactions turns
            // false.
            Directory.Delete(transaction, recursive: true);
            return new(archivePath ?? sourceDirectory!, destination, worlds, incoming.Length, bytes, safety);
        }
        catch
        {
            // Any failure, including cancellation, runs recovery against the journal's current
            // phase and then rethrows.
            RecoverIncompleteTransactions(destination);
            throw;
        }
    }

    private ReviewedGameSavePreview Preview(string source, string destination, string[] files, long bytes)
    {
        // Counts save files, not worlds, in the destination; a missing destination counts as zero.
        int existing = Directory.Exists(destination) ? SaveFiles(destination).Length : 0;
        return new(source, destination, CountActiveWorlds(files), files.Length, bytes, existing != 0, existing);
    }

    /// <summary>Entries directly under the archive root that name save files; anything else is refused.</summary>
    private ZipArchiveEntry[] SaveEntries(ZipArchive zip)
    {
        // Directory entries end in '/' and carry no data, so they are dropped before the check.
        ZipArchiveEntry[] entries = zip.Entries.Where(entry => !entry.FullName.EndsWith('/')).ToArray();
        // FullName must equal root/Name exactly, so nesting is refused. With root "S", "S/a.db"
        // passes, while "S/x/a.db" (Name "a.db") and "T/a.db" fail.
        if (entries.Any(entry => entry.FullName != $"{_archiveRoot}/{entry.Name}" || !IsSaveFile(entry.Name)))
            throw new InvalidDataException("The archive holds files outside the game's save folder.");
        return entries;
    }

    /// <summary>
    /// Returns top-level file names only, filtered by the save rules and sorted ordinally; a
    /// missing folder yields none.
    /// </summary>
    private string[] SaveFiles(string directory) =>
        !Directory.Exists(directory) ? [] : [.. Directory.EnumerateFiles(directory).Select(Path.GetFileName).Where(name => IsSaveFile(name!)).Order(StringComparer.Ordinal)!];

    private int CountActiveWorlds(IEnumerable<string> files) => files.Count(IsActiveWorld);

    /// <summary>
    /// The kind selects a static rule set; an unknown kind throws NotSupportedException from every
    /// operation that filters files.
    /// </summary>
    private bool IsSaveFile(string name) => _kind switch
    {
        ReviewedGameSaveKind.Conan => ConanSaveBackupStore.IsSaveFile(name),
        ReviewedGameSaveKind.Valheim => ValheimSaveBackupStore.IsSaveFile(name),
        ReviewedGameSaveKind.Icarus => IcarusSaveBackupStore.IsSaveFile(name),
        _ => throw new NotSupportedException("This build holds no save rules for the game."),
    };

    /// <summary>
    /// For one kind every save file counts as a world, so any save file makes that folder
    /// non-empty.
    /// </summary>
    private bool IsActiveWorld(string name) => _kind switch
    {
        ReviewedGameSaveKind.Conan => ConanSaveBackupStore.IsActiveDatabase(name),
        ReviewedGameSaveKind.Valheim => ValheimSaveBackupStore.IsActiveWorld(name),
        ReviewedGameSaveKind.Icarus => IcarusSaveBackupStore.IsSaveFile(name),
        _ => throw new NotSupportedException("This build holds no save rules for the game."),
    };

    /// <summary>
    /// The transaction folder is a sibling of the save folder. For example, "D/Saves/" gives
    /// "D/.peldedex-pkg-save-transaction"; trimming the trailing separator makes the parent D
    /// rather than Saves itself.
    /// </summary>
    private string TransactionDirectory(string saveRoot) =>
        Path.Combine(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(saveRoot))!, $".peldedex-{_packageId}-save-transaction");
}
