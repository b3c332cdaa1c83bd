using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.IO;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Serialization;

namespace Peldedex.Core.Backup;

/// <summary>
/// ZIP archives of one declared save root: the catalog under Data/Backups, backups, restores and
/// imports through a journaled transaction that a restart can finish or roll back.
/// </summary>
public sealed partial class PortableDirectorySaveBackupStore
{
    private const string JournalFileName = "transaction.json";
    private readonly PeldedexPaths _paths;
    private readonly string _packageId;
    private readonly GameAdapterSaveDefinition _definition;
    private readonly GameAdapterSaveRootDefinition _root;
    private readonly bool _recoveryOnly;
    private readonly Action<IReadOnlyList<KeyValuePair<string, long>>>? _selectedFilesValidator;
    private GameAdapterProfileSetupV2? _importSetup;
    private PortableImportSelectionParticipant? _selection;

    public PortableDirectorySaveBackupStore(
        PeldedexPaths paths,
        CompiledGameAdapterPackageV2 package,
        string? rootId,
        Action<IReadOnlyList<KeyValuePair<string, long>>>? selectedFilesValidator)
        : this(paths, package, rootId, selectedFilesValidator, recoveryOnly: false)
    {
    }

    internal PortableDirectorySaveBackupStore(PeldedexPaths paths, string packageId, GameAdapterSaveDefinition definition)
        : this(paths, packageId, definition, definition.Roots.Single(), null, recoveryOnly: false)
    {
    }

    private PortableDirectorySaveBackupStore(
        PeldedexPaths paths,
        CompiledGameAdapterPackageV2 package,
        string? rootId,
        Action<IReadOnlyList<KeyValuePair<string, long>>>? selectedFilesValidator,
        bool recoveryOnly)
        : this(paths, package.Manifest.PackageId, package.Manifest.SaveData,
            rootId is null ? package.Manifest.SaveData.Roots.Single() : package.Manifest.SaveData.Roots.Single(root => root.Id == rootId),
            selectedFilesValidator, recoveryOnly)
    {
        PortableInstallSaveRootAuthority.FromCompiled(package, _root);
    }

    private PortableDirectorySaveBackupStore(
        PeldedexPaths paths,
        string packageId,
        GameAdapterSaveDefinition definition,
        GameAdapterSaveRootDefinition root,
        Action<IReadOnlyList<KeyValuePair<string, long>>>? selectedFilesValidator,
        bool recoveryOnly)
    {
        ArgumentNullException.ThrowIfNull(paths);
        if (root.Provider != GameAdapterSaveProviderKind.PortableDirectory)
            throw new InvalidDataException("The save root is not a portable directory.");
        ValidateCanonicalRelativePath(root.RelativePath);
        _paths = paths;
        _packageId = packageId;
        _definition = definition;
        _root = root;
        _selectedFilesValidator = selectedFilesValidator;
        _recoveryOnly = recoveryOnly;
    }

    /// <summary>A store that only finishes or rolls back an interrupted transaction of one root.</summary>
    public static PortableDirectorySaveBackupStore CreateRecoveryStore(
        PeldedexPaths paths,
        CompiledGameAdapterPackageV2 package,
        string rootId,
        Action<IReadOnlyList<KeyValuePair<string, long>>>? selectedFilesValidator) =>
        new(paths, package, rootId, selectedFilesValidator, recoveryOnly: true);

    public PortableDirectorySaveBackupStore BindImportSetup(GameAdapterProfileSetupV2 setup)
    {
        ArgumentNullException.ThrowIfNull(setup);
        _importSetup = setup;
        return this;
    }

    public PortableDirectorySaveBackupStore BindSelectionParticipant(PortableImportSelectionParticipant participant)
    {
        ArgumentNullException.ThrowIfNull(participant);
        _selection = participant;
        return this;
    }

    public ServerBackupCatalogResult GetCatalog(Guid profileId)
    {
        string relative = CatalogRelativePath(profileId);
        string directory = _paths.ResolveRootRelative(relative);
        List<ServerBackupItem> items = [];
        if (Directory.Exists(directory))
        {
            foreach (FileInfo archive in new DirectoryInfo(directory).EnumerateFiles("*.zip"))
            {
                if ((archive.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                int count = 0;
                long expanded = 0;
                try
                {
                    using ZipArchive zip = ZipFile.OpenRead(archive.FullName);
                    foreach (ZipArchiveEntry entry in zip.Entries.Where(entry => !entry.FullName.EndsWith('/')))
                    {
                        count++;
                        expanded += entry.Length;
                    }
                }
                catch (InvalidDataException)
                {
                    continue;
                }
                ServerBackupKind kind = archive.Name.Contains("-prerestore-", StringComparison.Ordinal)
                    ? ServerBackupKind.PreRestoreSafety
                    : ServerBackupKind.Manual;
                items.Add(new(archive.Name, kind, new DateTimeOffset(archive.LastWriteTimeUtc, TimeSpan.Zero), archive.Length, count, expanded));
            }
        }
        return new(profileId, relative, [.. items.OrderByDescending(item => item.CreatedAtUtc).ThenBy(item => item.BackupId, StringComparer.Ordinal)]);
    }

    public string ResolveBackupPath(Guid profileId, string backupId)
    {
        if (!Offsite.OffsiteBackupRules.IsBackupId(backupId) || !backupId.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The backup id is not a portable save archive name.");
        string path = Path.Combine(_paths.ResolveRootRelative(CatalogRelativePath(profileId)), backupId);
        if (!File.Exists(path))
            throw new FileNotFoundException("The backup archive does not exist.", backupId);
        return path;
    }

    public CreateServerBackupResult Create(Guid profileId, ServerBackupKind kind, CancellationToken cancellationToken)
    {
        RequireOperational();
        if (!_definition.SupportsBackup)
            throw new NotSupportedException("The save definition does not enable backups.");
        string source = DestinationPath(profileId);
        IReadOnlyList<string> files = SelectedFiles(source, cancellationToken);
        if (files.Count == 0)
            throw new InvalidDataException("There are no save files to back up.");
        ValidateSelection(files.Select(file => new KeyValuePair<string, long>(file, new FileInfo(Path.Combine(source, file)).Length)).ToArray());
        string directory = _paths.ResolveRootRelative(CatalogRelativePath(profileId));
        Directory.CreateDirectory(directory);
        string marker = kind == ServerBackupKind.PreRestoreSafety ? "prerestore" : "manual";
        string backupId = $"{_packageId}-{marker}-{DateTime.UtcNow:yyyyMMdd'T'HHmmssfff'Z'}-{Guid.NewGuid():N}.zip";
        string path = Path.Combine(directory, backupId);
        string temporary = path + ".partial";
        long expanded = 0;
        try
        {
            using (FileStream stream = new(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (ZipArchive zip = new(stream, ZipArchiveMode.Create))
            {
                foreach (string file in files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    ZipArchiveEntry entry = zip.CreateEntry(file, CompressionLevel.Optimal);
                    using FileStream input = new(Path.Combine(source, file), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    using Stream output = entry.Open();
                    input.CopyTo(output);
                    expanded += input.Length;
                }
            }
            File.Move(temporary, path);
        }
        finally
        {
            File.Delete(temporary);
        }
        FileInfo info = new(path);
        return new(new(backupId, kind, new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero), info.Length, files.Count, expanded));
    }

    public RestoreServerBackupResult Restore(Guid profileId, string backupId, Action ensureStopped, CancellationToken cancellationToken)
    {
        if (!_definition.SupportsRestore)
            throw new NotSupportedException("The save definition does not enable restores.");
        string archive = ResolveBackupPath(profileId, backupId);
        PortableDirectorySaveImportResult result = Publish(profileId, archive, null, ensureStopped, cancellationToken);
        return new(backupId, result.SafetyBackupId, result.FilesCopied, result.BytesCopied, result.SelectedWorldName);
    }

    public PortableDirectorySavePreview PreviewImportArchive(Guid profileId, string archivePath, CancellationToken cancellationToken)
    {
        RequireImport();
        using ZipArchive zip = ZipFile.OpenRead(archivePath);
        IReadOnlyList<ZipArchiveEntry> entries = SelectedEntries(zip);
        return Preview(profileId, archivePath, entries.Count, entries.Sum(entry => entry.Length), SelectedWorld(entries.Select(entry => entry.FullName)), cancellationToken);
    }

    public PortableDirectorySaveImportResult ImportArchive(Guid profileId, string archivePath, Action ensureStopped, CancellationToken cancellationToken)
    {
        RequireImport();
        return Publish(profileId, archivePath, null, ensureStopped, cancellationToken);
    }

    public PortableDirectorySavePreview PreviewImportDirectory(Guid profileId, string sourceDirectory, CancellationToken cancellationToken)
    {
        RequireImport();
        IReadOnlyList<string> files = SelectedFiles(sourceDirectory, cancellationToken);
        return Preview(profileId, sourceDirectory, files.Count, files.Sum(file => new FileInfo(Path.Combine(sourceDirectory, file)).Length), SelectedWorld(files), cancellationToken);
    }

    public PortableDirectorySaveImportResult ImportDirectory(Guid profileId, string sourceDirectory, Action ensureStopped, CancellationToken cancellationToken)
    {
        RequireImport();
        return Publish(profileId, null, sourceDirectory, ensureStopped, cancellationToken);
    }

    public bool HasIncompleteTransactions(Guid profileId) => File.Exists(JournalPath(profileId));

    /// <summary>
    /// Finishes a transaction whose new files were published, and otherwise puts the original
    /// files back; the staging folder and the journal are removed either way.
    /// </summary>
    public void RecoverIncompleteTransactions(Guid profileId)
    {
        string journalPath = JournalPath(profileId);
        if (!File.Exists(journalPath)) return;
        PortableDirectorySaveTransactionJournal journal = JsonSerializer.Deserialize<PortableDirectorySaveTransactionJournal>(File.ReadAllText(journalPath), PeldedexJson.Options)
            ?? throw new InvalidDataException("The save transaction journal is empty.");
        if (journal.SchemaVersion != PortableDirectorySaveTransactionJournal.CurrentSchemaVersion || journal.ProfileId != profileId
            || journal.PackageId != _packageId || journal.RootId != _root.Id)
            throw new InvalidDataException("The save transaction journal belongs to another save root.");
        string transaction = Path.GetDirectoryName(journalPath)!;
        string destination = _paths.ResolveRootRelative(journal.DestinationPortableRelativePath);
        if (journal.Phase is PortableDirectorySaveTransactionPhase.OriginalMoved)
        {
            // The new files may be half moved in: take them out, then bring the originals back.
            RemoveFiles(destination, SelectedFiles(Path.Combine(transaction, "staging"), CancellationToken.None));
            MoveFiles(Path.Combine(transaction, "original"), destination);
            if (journal.Selection is { } rolledBack)
                _selection?.Restore(rolledBack.ImportedValue, rolledBack.OriginalValue);
        }
        else if (journal.Phase is PortableDirectorySaveTransactionPhase.Published && journal.Selection is { } selection && _selection is not null
            && _selection.ReadCurrentValue() == selection.OriginalValue)
        {
            _selection.Publish(selection.OriginalValue, selection.ImportedValue);
        }
        Directory.Delete(transaction, recursive: true);
    }

    /// <summary>The selected files of a directory, each with its length and SHA-256, by path.</summary>
    public static IReadOnlyList<PortableSaveFileFingerprint> ReadDirectoryManifest(
        PeldedexPaths paths,
        CompiledGameAdapterPackageV2 package,
        Guid profileId,
        string directory,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(package);
        GameAdapterSaveRootDefinition root = package.Manifest.SaveData.Roots.Single(candidate => candidate.Provider == GameAdapterSaveProviderKind.PortableDirectory);
        List<PortableSaveFileFingerprint> manifest = [];
        foreach (string file in SelectedFiles(root, directory, cancellationToken))
        {
            using FileStream input = new(Path.Combine(directory, file), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            manifest.Add(new(file, input.Length, Convert.ToHexStringLower(SHA256.HashData(input))));
        }
        return manifest;
    }

    /// <summary>
    /// A path is selected when an include glob matches it and no exclude glob does. Globs are
    /// '/'-separated; '*' matches within one segment and a '**' segment any number of segments.
    /// </summary>
    public static bool IsSelected(GameAdapterSaveRootDefinition root, string relativePath)
    {
        ArgumentNullException.ThrowIfNull(root);
        string[] path = relativePath.Replace('\\', '/').Split('/');
        return root.IncludeGlobs.Any(glob => GlobMatches(glob.Split('/'), 0, path, 0))
            && !root.ExcludeGlobs.Any(glob => GlobMatches(glob.Split('/'), 0, path, 0));
    }

    private static bool GlobMatches(string[] glob, int g, string[] path, int p)
    {
        if (g == glob.Length) return p == path.Length;
        if (glob[g] == "**")
            return Enumerable.Range(p, path.Length - p + 1).Any(next => GlobMatches(glob, g + 1, path, next));
        return p < path.Length && SegmentMatches(glob[g], path[p]) && GlobMatches(glob, g + 1, path, p + 1);
    }

    private static bool SegmentMatches(string pattern, string value)
    {
        bool[] rows = new bool[value.Length + 1];
        rows[0] = true;
        foreach (char c in pattern)
        {
            bool[] current = new bool[value.Length + 1];
            if (c == '*')
            {
                current[0] = rows[0];
                for (int j = 1; j <= value.Length; j++) current[j] = rows[j] || current[j - 1];
            }
            else
            {
                for (int j = 1; j <= value.Length; j++)
                    current[j] = rows[j - 1] && char.ToUpperInvariant(c) == char.ToUpperInvariant(value[j - 1]);
            }
            rows = current;
        }
        return rows[value.Length];
    }

    private PortableDirectorySaveImportResult Publish(Guid profileId, string? archivePath, string? sourceDirectory, Action ensureStopped, CancellationToken cancellationToken)
    {
        RequireOperational();
        ArgumentNullException.ThrowIfNull(ensureStopped);
        if (HasIncompleteTransactions(profileId))
            throw new InvalidOperationException("An interrupted save transaction must be recovered first.");
        ensureStopped();
        string destination = DestinationPath(profileId);
        string journalPath = JournalPath(profileId);
        string transaction = Path.GetDirectoryName(journalPath)!;
        string staging = Path.Combine(transaction, "staging");
        string original = Path.Combine(transaction, "original");
        Directory.CreateDirectory(staging);
        PortableDirectorySaveTransactionJournal journal = new()
        {
            TransactionId = Guid.NewGuid(),
            ProfileId = profileId,
            PackageId = _packageId,
            RootId = _root.Id,
            DestinationPortableRelativePath = Path.GetRelativePath(_paths.RootDirectory, destination).Replace('\\', '/'),
            RestoreKind = _definition.RestoreKind,
            Phase = PortableDirectorySaveTransactionPhase.Staging,
            HadOriginal = Directory.Exists(destination),
        };
        AtomicFile.WriteJson(journalPath, journal, PeldedexJson.Options);
        try
        {
            Stage(archivePath, sourceDirectory, staging, cancellationToken);
            IReadOnlyList<string> incoming = SelectedFiles(staging, cancellationToken);
            if (incoming.Count == 0)
                throw new InvalidDataException("The archive holds no save files for this game.");
            ValidateSelection(incoming.Select(file => new KeyValuePair<string, long>(file, new FileInfo(Path.Combine(staging, file)).Length)).ToArray());
            string? world = SelectedWorld(incoming);
            PortableImportSelectionState? selection = null;
            if (_selection is not null && world is not null)
                selection = new(_root.ImportSubdirectorySettingId ?? string.Empty, _selection.ReadCurrentValue(), world, string.Empty, archivePath is null ? string.Empty : HashFile(archivePath));
            IReadOnlyList<string> existing = SelectedFiles(destination, cancellationToken);
            string? safety = existing.Count == 0 ? null : Create(profileId, ServerBackupKind.PreRestoreSafety, cancellationToken).Backup.BackupId;
            journal = journal with { Phase = PortableDirectorySaveTransactionPhase.Prepared, Selection = selection };
            AtomicFile.WriteJson(journalPath, journal, PeldedexJson.Options);
            ensureStopped();
            journal = journal with { Phase = PortableDirectorySaveTransactionPhase.OriginalMoved };
            AtomicFile.WriteJson(journalPath, journal, PeldedexJson.Options);
            Directory.CreateDirectory(original);
            // A directory swap replaces every selected file; a merge keeps the ones the archive lacks.
            foreach (string file in _definition.RestoreKind == GameAdapterSaveRestoreKind.AtomicDirectorySwap ? existing : existing.Intersect(incoming, StringComparer.OrdinalIgnoreCase))
                MoveFile(Path.Combine(destination, file), Path.Combine(original, file));
            Directory.CreateDirectory(destination);
            long bytes = 0;
            foreach (string file in incoming)
            {
                string target = Path.Combine(destination, file);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(Path.Combine(staging, file), target, overwrite: true);
                bytes += new FileInfo(target).Length;
            }
            journal = journal with { Phase = PortableDirectorySaveTransactionPhase.Published };
            AtomicFile.WriteJson(journalPath, journal, PeldedexJson.Options);
            if (selection is not null)
                _selection!.Publish(selection.OriginalValue, selection.ImportedValue);
            Directory.Delete(transaction, recursive: true);
            return new(archivePath ?? sourceDirectory!, destination, incoming.Count, bytes, safety ?? string.Empty, world);
        }
        catch
        {
            RecoverIncompleteTransactions(profileId);
            throw;
        }
    }

    private void Stage(string? archivePath, string? sourceDirectory, string staging, CancellationToken cancellationToken)
    {
        if (archivePath is null)
        {
            foreach (string file in SelectedFiles(sourceDirectory!, cancellationToken))
            {
                string target = Path.Combine(staging, file);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(Path.Combine(sourceDirectory!, file), target);
            }
            return;
        }
        using ZipArchive zip = ZipFile.OpenRead(archivePath);
        foreach (ZipArchiveEntry entry in SelectedEntries(zip))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string target = Path.Combine(staging, entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            entry.ExtractToFile(target);
        }
    }

    private IReadOnlyList<ZipArchiveEntry> SelectedEntries(ZipArchive zip)
    {
        List<ZipArchiveEntry> entries = [];
        foreach (ZipArchiveEntry entry in zip.Entries.Where(entry => !entry.FullName.EndsWith('/')))
        {
            if (!SafeRelativePath.TryNormalize(entry.FullName, out string normalized, out _) || normalized != entry.FullName)
                throw new InvalidDataException("The archive holds an entry outside its save folder.");
            if (IsSelected(_root, entry.FullName)) entries.Add(entry);
        }
        return entries;
    }

    private PortableDirectorySavePreview Preview(Guid profileId, string source, int fileCount, long bytes, string? world, CancellationToken cancellationToken)
    {
        string destination = DestinationPath(profileId);
        int existing = SelectedFiles(destination, cancellationToken).Count;
        return new(source, destination, fileCount, bytes, existing != 0, existing, world);
    }

    /// <summary>The single top folder the files share when the root selects an imported subfolder.</summary>
    private string? SelectedWorld(IEnumerable<string> files)
    {
        if (!_root.SelectImportedSubdirectory) return null;
        string[] tops = files.Where(file => file.Contains('/')).Select(file => file[..file.IndexOf('/')]).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return tops.Length == 1 ? tops[0] : null;
    }

    private void ValidateSelection(IReadOnlyList<KeyValuePair<string, long>> files)
    {
        foreach (GameAdapterRequiredSaveFile required in _root.RequiredFiles ?? [])
        {
            if (!files.Any(file => string.Equals(file.Key, required.RelativePath, StringComparison.OrdinalIgnoreCase) && file.Value >= required.MinimumBytes))
                throw new InvalidDataException("A required save file is missing or too small.");
        }
        _selectedFilesValidator?.Invoke(files);
    }

    private IReadOnlyList<string> SelectedFiles(string directory, CancellationToken cancellationToken) =>
        SelectedFiles(_root, directory, cancellationToken);

    private static IReadOnlyList<string> SelectedFiles(GameAdapterSaveRootDefinition root, string directory, CancellationToken cancellationToken)
    {
        if (!Directory.Exists(directory)) return [];
        if (PathSafety.IsReparsePoint(directory, MissingPathComponent.Skip))
            throw new InvalidDataException("The save folder is a link.");
        List<string> files = [];
        foreach (string file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0) continue;
            string relative = Path.GetRelativePath(directory, file).Replace('\\', '/');
            if (IsSelected(root, relative)) files.Add(relative);
        }
        files.Sort(StringComparer.Ordinal);
        return files;
    }

    private static void MoveFiles(string source, string destination)
    {
        if (!Directory.Exists(source)) return;
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            MoveFile(file, Path.Combine(destination, Path.GetRelativePath(source, file)));
    }

    private static void RemoveFiles(string directory, IEnumerable<string> files)
    {
        foreach (string file in files) File.Delete(Path.Combine(directory, file));
    }

    private static void MoveFile(string source, string destination)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        File.Move(source, destination, overwrite: true);
    }

    private static string HashFile(string path)
    {
        using FileStream input = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(input));
    }

    private void RequireImport()
    {
        if (!_definition.SupportsImport)
            throw new NotSupportedException("The save definition does not enable imports.");
    }

    private void RequireOperational()
    {
        if (_recoveryOnly)
            throw new InvalidOperationException("A recovery store only finishes interrupted transactions.");
    }

    private string DestinationPath(Guid profileId) =>
        _paths.ResolveRootRelative(_root.RelativePath.Replace("{profile-id}", profileId.ToString("D"), StringComparison.Ordinal));

    private string CatalogRelativePath(Guid profileId) => $"Data/Backups/Servers/{profileId:D}/Portable/{_packageId}/{_root.Id}";

    private string JournalPath(Guid profileId) =>
        _paths.ResolveRootRelative($"Data/Servers/{profileId:D}/SaveTransactions/Portable/{_packageId}/{_root.Id}/{JournalFileName}");
}
