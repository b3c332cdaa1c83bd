/*
 * Keeps point-in-time copies of a server's world folder, one subfolder per point under a
 * per-profile directory, each holding a point.json manifest and a files tree. Capture fingerprints
 * the selected files, copies them into a staging folder (SQLite files through the online backup,
 * unchanged plain files as links to the newest point), fingerprints again and renames staging into
 * place only if the plain files did not change. Restore moves the current selected files aside and
 * copies the point's files in, with an on-disk journal that RecoverIncompleteRestore uses to undo
 * an interrupted restore. Capture refuses to run while that journal exists, and List, Prune and
 * the delete methods read the same manifests and folder names.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.IO;
using Peldedex.Core.Paths;
using Peldedex.Core.Serialization;

namespace Peldedex.Core.Backup;

/// <summary>
/// Takes and maintains point-in-time copies of a server save for a profile.
/// Callers supply the roots and the file selection; the store enumerates the
/// current save itself.
/// </summary>
public sealed partial class WorldRollbackPointStore
{
    /// <summary>
    /// Limits on one capture: 100,000 selected files and 16 GiB in total.
    /// </summary>
    public const int MaximumFiles = 100_000;
    public const long MaximumBytes = 16L * 1024 * 1024 * 1024;
    internal const string ManifestName = "point.json";
    internal const string FilesFolder = "files";
    internal const string StagingPrefix = ".staging-";
    internal const string AsidePrefix = ".aside-";
    internal const string RestoreJournalName = "restore-journal.json";

    private readonly PeldedexPaths _paths;
    private readonly TimeProvider _time;
    private readonly ISqliteOnlineBackup _sqlite;

    /// <summary>
    /// A null time provider or backup falls back to the system clock and WinSqliteOnlineBackup;
    /// null paths throw.
    /// </summary>
    public WorldRollbackPointStore(
        PeldedexPaths paths,
        TimeProvider? timeProvider = null,
        ISqliteOnlineBackup? sqlite = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _time = timeProvider ?? TimeProvider.System;
        _sqlite = sqlite ?? new WinSqliteOnlineBackup();
    }

    /// <summary>
    /// Rejects the empty GUID; the D format gives the hyphenated form that DeleteServersOtherThan
    /// parses back.
    /// </summary>
    public string DirectoryOf(Guid profileId)
    {
        if (profileId == Guid.Empty)
        {
            throw new ArgumentException("A server ID is required.", nameof(profileId));
        }
        return _paths.ResolveRootRelative($"Data/RollbackPoints/Servers/{profileId:D}");
    }

    /// <summary>
    /// Folders whose names are not point IDs, or whose manifest is missing or fails validation, are
    /// skipped rather than failing the listing; the result is newest first, which Capture relies on
    /// to find the previous point.
    /// </summary>
    public IReadOnlyList<WorldRollbackPoint> List(Guid profileId)
    {
        var directory = DirectoryOf(profileId);
        if (!Directory.Exists(directory))
        {
            return [];
        }

        var points = new List<WorldRollbackPoint>();
        foreach (var path in Directory.EnumerateDirectories(directory))
        {
            var pointId = Path.GetFileName(path);
            if (!IsPointId(pointId))
            {
                continue;
            }
            var manifest = TryReadManifest(profileId, pointId);
            if (manifest is not null)
            {
                points.Add(ToPoint(manifest));
            }
        }
        return points.OrderByDescending(point => point.CapturedAtUtc).ToArray();
    }

    /// <summary>
    /// Fresh filesystem metadata for a world source, read without copying any contents.
    /// Cheap enough to poll often: only names, sizes and timestamps are examined.
    /// </summary>
    public static IReadOnlyList<WorldRollbackPointFile> Fingerprint(
        string sourceRoot,
        WorldRollbackSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);
        if (!Directory.Exists(sourceRoot))
        {
            return [];
        }
        var files = new List<WorldRollbackPointFile>();
        // Remembers directories already checked so each folder's ancestor walk runs once however
        // many files it holds; because of the && below, HasLinkedParent runs only when Add returns
        // true.
        var checkedDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.None, // links are found here, not skipped silently
            IgnoreInaccessible = false
        };
        foreach (var path in Directory.EnumerateFiles(sourceRoot, "*", options))
        {
            // Paths become relative with forward slashes so selection rules, manifest entries and
            // SamePlainFiles all see one spelling, e.g. C:\Saves\World\Level\a.sav under
            // C:\Saves\World becomes Level/a.sav.
            var relative = Path.GetRelativePath(sourceRoot, path).Replace('\\', '/');
            if (!selection.IsSelected(relative))
            {
                continue;
            }
            var info = new FileInfo(path);
            if (!info.Exists)
            {
                // The game removed it between the listing and here; it is gone either way.
                continue;
            }
            // A reparse point on the file itself, or on a folder between the root and it, aborts
            // the whole fingerprint instead of skipping that file.
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0 ||
                checkedDirectories.Add(info.DirectoryName!) &&
                HasLinkedParent(sourceRoot, info.DirectoryName!))
            {
                throw new InvalidDataException("World saves cannot contain links.");
            }
            try
            {
                files.Add(new WorldRollbackPointFile(
                    relative,
                    info.Length,
                    info.LastWriteTimeUtc,
                    selection.IsSqlite(relative)));
            }
            catch (FileNotFoundException)
            {
                // The game removed it between the listing and here; it is gone either way.
            }
            // Checked after adding, so the 100,001st counted file throws.
            if (files.Count > MaximumFiles)
            {
                throw new InvalidDataException("The world has too many files for a rollback point.");
            }
        }
        // Ordinal sorting by path makes two fingerprints of an unchanged world line up entry by
        // entry.
        return files.OrderBy(file => file.Path, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Copies the selected files under a fresh point ID. A world the game keeps changing
    /// throughout returns <see cref="WorldRollbackCaptureOutcome.Changing"/> and leaves no
    /// partial point behind.
    /// </summary>
    public WorldRollbackCaptureResult Capture(
        Guid profileId,
        string sourceRoot,
        WorldRollbackSelection selection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(selection);
        var directory = DirectoryOf(profileId);
        // A leftover restore journal means the world may be half restored, so no point is taken
        // until it is recovered.
        RequireNoPendingRestore(profileId);

        var before = Fingerprint(sourceRoot, selection);
        if (before.Count == 0)
        {
            return new WorldRollbackCaptureResult(WorldRollbackCaptureOutcome.NoFiles, null);
        }
        // The size limit uses the live lengths; SQLite copies can differ, which is why their
        // length is re-read after the backup.
        if (before.Sum(file => file.Length) > MaximumBytes)
        {
            throw new InvalidDataException("The world is too large for a rollback point.");
        }

        var now = _time.GetUtcNow();
        // The point ID is derived from the capture time, so two captures within one second map to
        // the same folder.
        var pointId = now.UtcDateTime.ToString(PointIdFormat, CultureInfo.InvariantCulture);
        var finalPath = Path.Combine(directory, pointId);
        if (Directory.Exists(finalPath))
        {
            // Two captures in the same second: the first already holds this moment.
            return new WorldRollbackCaptureResult(
                WorldRollbackCaptureOutcome.Created,
                List(profileId).FirstOrDefault(point => point.PointId == pointId));
        }
        // The newest kept point supplies link candidates; its SQLite files are left out because
        // those are always copied again through the online backup.
        var previous = List(profileId).FirstOrDefault();
        var previousManifest = previous is null ? null : TryReadManifest(profileId, previous.PointId);
        var previousFiles = previousManifest?.Files.Where(file => !file.Sqlite).ToDictionary(
            file => file.Path,
            StringComparer.Ordinal) ?? [];

        Directory.CreateDirectory(directory);
        // Work goes into a uniquely named staging folder so an abandoned capture never looks like
        // a point; Prune later removes staging folders older than its cutoff.
        var staging = Path.Combine(directory, StagingPrefix + Guid.NewGuid().ToString("N"));
        var filesRoot = Path.Combine(staging, FilesFolder);
        try
        {
            var captured = new List<WorldRollbackPointFile>(before.Count);
            foreach (var file in before)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var source = Path.Combine(sourceRoot, file.Path);
                var destination = Path.Combine(filesRoot, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                if (file.Sqlite)
                {
                    // The online backup reads a consistent database while the server may write,
                    // and the recorded length is the copy's, not the live file's.
                    _sqlite.Backup(source, destination, cancellationToken);
                    var info = new FileInfo(destination);
                    captured.Add(file with { Length = info.Length });
                    continue;
                }
                // An unchanged world captures again for free: same content, one extra link.
                if (previousManifest is not null &&
                    previousFiles.TryGetValue(file.Path, out var old) &&
                    old.Length == file.Length &&
                    old.LastWriteUtc == file.LastWriteUtc &&
                    TryLinkOrCopy(
                        Path.Combine(directory, previousManifest.PointId, FilesFolder, file.Path),
                        destination))
                {
                    // Reuse needs a matching length and write time in the previous manifest plus a
                    // surviving previous copy; any miss falls through to a fresh copy.
                    captured.Add(file);
                    continue;
                }
                // The live file is read while the game can still write or delete it.
                CopyShared(source, destination, cancellationToken);
                captured.Add(file);
            }

            // The game keeps saving: a copy made while files were moving is no point at all.
            var after = Fingerprint(sourceRoot, selection);
            // Only plain files are compared, pair by pair with record equality; SQLite copies came
            // from consistent backups, so their live files changing does not spoil the point.
            if (!SamePlainFiles(before, after))
            {
                TryDeleteDirectory(staging);
                return new WorldRollbackCaptureResult(WorldRollbackCaptureOutcome.Changing, null);
            }

            var manifest = new WorldRollbackPointManifest
            {
                PointId = pointId,
                ProfileId = profileId,
                CapturedAtUtc = now,
                Files = captured
            };
            // The manifest is written inside staging before the rename, so a point folder never
            // appears without it.
            File.WriteAllBytes(
                Path.Combine(staging, ManifestName),
                JsonSerializer.SerializeToUtf8Bytes(manifest, PeldedexJson.Options));
            // Renaming staging to the point ID commits the capture in one step.
            Directory.Move(staging, finalPath);
            return new WorldRollbackCaptureResult(WorldRollbackCaptureOutcome.Created, ToPoint(manifest));
        }
        catch (Exception failure) when (failure is FileNotFoundException or DirectoryNotFoundException)
        {
            TryDeleteDirectory(staging);
            return new WorldRollbackCaptureResult(WorldRollbackCaptureOutcome.Changing, null);
        }
        catch
        {
            // Any other failure also removes staging before rethrowing.
            TryDeleteDirectory(staging);
            throw;
        }
    }

    /// <summary>
    /// Deletes every point captured before the given moment, and staging folders older
    /// than it: a younger staging folder may belong to a capture still running.
    /// </summary>
    public int Prune(Guid profileId, DateTimeOffset keepSince)
    {
        var directory = DirectoryOf(profileId);
        if (!Directory.Exists(directory))
        {
            return 0;
        }
        var removed = 0;
        foreach (var path in Directory.EnumerateDirectories(directory))
        {
            var name = Path.GetFileName(path);
            // Reparse-point entries are skipped, so a link here is never followed into another
            // folder for deletion.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                continue;
            }
            // Staging folders have no manifest and are judged by their own write time; younger
            // ones are left for a capture that may still be running.
            if (name.StartsWith(StagingPrefix, StringComparison.Ordinal) &&
                Directory.GetLastWriteTimeUtc(path) < keepSince.UtcDateTime)
            {
                TryDeleteDirectory(path);
                removed++;
                continue;
            }
            if (!IsPointId(name))
            {
                continue;
            }
            var manifest = TryReadManifest(profileId, name);
            // A point without a readable manifest counts as captured at MinValue and is always
            // removed; with keepSince a week ago, a ten-day-old point and one with a corrupt
            // point.json both go.
            if ((manifest?.CapturedAtUtc ?? DateTimeOffset.MinValue) < keepSince)
            {
                TryDeleteDirectory(path);
                removed++;
            }
        }
        return removed;
    }

    /// <summary>
    /// Removes the kept points of every server not in the list. A server with a restore
    /// still pending is left alone: its journal is the only path back.
    /// </summary>
    public int DeleteServersOtherThan(IReadOnlyCollection<Guid> servers)
    {
        ArgumentNullException.ThrowIfNull(servers);
        var directory = _paths.ResolveRootRelative("Data/RollbackPoints/Servers");
        if (!Directory.Exists(directory))
        {
            return 0;
        }
        var removed = 0;
        foreach (var path in Directory.EnumerateDirectories(directory))
        {
            // Only folders the store itself names: nothing else in this folder is touched.
            if (!Guid.TryParseExact(Path.GetFileName(path), "D", out var id) ||
                id == Guid.Empty ||
                servers.Contains(id))
            {
                continue;
            }
            DeleteAll(id);
            removed++;
        }
        return removed;
    }

    /// <summary>
    /// Deletes the profile's whole rollback folder, staging and aside folders included, unless a
    /// restore journal is present; a missing folder does nothing.
    /// </summary>
    public void DeleteAll(Guid profileId)
    {
        var directory = DirectoryOf(profileId);
        if (!Directory.Exists(directory) ||
            File.Exists(Path.Combine(directory, RestoreJournalName)))
        {
            return;
        }
        TryDeleteDirectory(directory);
    }

    /// <summary>
    /// Puts the chosen group of files back: the current copies move aside, the point's
    /// copies move in, and a journal keeps an interrupted restore recoverable.
    /// Every refusal happens before anything is moved. The point's own folder is only read.
    /// </summary>
    public void Restore(
        Guid profileId,
        string pointId,
        string destinationRoot,
        WorldRollbackSelection selection,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(selection);
        if (!IsPointId(pointId))
        {
            throw new InvalidDataException("The rollback point is invalid.");
        }
        // Any earlier interrupted restore is undone first, so the new journal never overwrites one
        // still needed.
        RecoverIncompleteRestore(profileId);
        var manifest = TryReadManifest(profileId, pointId)
            ?? throw new FileNotFoundException("That rollback point is no longer kept.");
        var pointFiles = Path.Combine(DirectoryOf(profileId), pointId, FilesFolder);
        // Every manifest file must exist in the point at its recorded length and fall inside the
        // selection, so a damaged point or a mismatched selection is refused before anything
        // moves.
        foreach (var file in manifest.Files)
        {
            var source = new FileInfo(Path.Combine(pointFiles, file.Path));
            if (!source.Exists || source.Length != file.Length || !selection.IsSelected(file.Path))
            {
                // Nothing has moved yet; restore this point again or pick another one.
                throw new InvalidDataException("The rollback point is incomplete.");
            }
        }

        Directory.CreateDirectory(destinationRoot);
        // The aside folder sits in the profile's rollback directory, the only place
        // RecoverIncompleteRestore accepts it.
        var aside = Path.Combine(
            DirectoryOf(profileId),
            AsidePrefix + Guid.NewGuid().ToString("N"));
        var journalPath = Path.Combine(DirectoryOf(profileId), RestoreJournalName);
        // This first journal names only the destination and aside; written before any move, it
        // lets recovery put back whatever was already set aside if the process dies.
        File.WriteAllBytes(
            journalPath,
            JsonSerializer.SerializeToUtf8Bytes(
                new WorldRollbackRestoreJournal(destinationRoot, aside),
                PeldedexJson.Options));

        var movedAside = new List<string>();
        var restoredFresh = new List<string>();
        try
        {
            // Set the chosen group and its SQLite journals aside. Files outside the
            // selection are not touched.
            var existing = Directory.Exists(destinationRoot)
                ? Directory.EnumerateFiles(destinationRoot, "*", new EnumerationOptions
                    {
                        RecurseSubdirectories = true,
                        AttributesToSkip = FileAttributes.None
                    })
                    .Select(path => Path.GetRelativePath(destinationRoot, path).Replace('\\', '/'))
                    .Where(relative => selection.IsSelected(relative) ||
                                       selection.IsSqliteJournal(relative))
                    .ToArray()
                : [];
            foreach (var relative in existing)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var from = Path.Combine(destinationRoot, relative);
                var to = Path.Combine(aside, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Move(from, to);
                // Each moved path is recorded so the catch block moves exactly these back.
                movedAside.Add(relative);
            }
            // With the chosen group aside, the journal also names the point's files, so recovery
            // removes copies whose names the world did not have.
            File.WriteAllBytes(
                journalPath,
                JsonSerializer.SerializeToUtf8Bytes(
                    new WorldRollbackRestoreJournal(destinationRoot, aside, manifest.Files.Select(file => file.Path).ToArray()),
                    PeldedexJson.Options));
            foreach (var file in manifest.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var file2 = Path.Combine(destinationRoot, file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(file2)!);
                // The name is recorded before copying so a copy that fails partway is also
                // deleted; overwrite is false because every selected name at the destination was
                // already moved aside.
                restoredFresh.Add(file.Path);
                File.Copy(Path.Combine(pointFiles, file.Path), file2, overwrite: false);
            }
        }
        catch
        {
            // Undoes in reverse: deletes the copies, ignoring ones that cannot be removed, moves
            // the set-aside files back over anything left, then drops the journal and aside
            // folder.
            foreach (var relative in restoredFresh)
            {
                try
                {
                    File.Delete(Path.Combine(destinationRoot, relative));
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            foreach (var relative in movedAside)
            {
                File.Move(
                    Path.Combine(aside, relative),
                    Path.Combine(destinationRoot, relative),
                    overwrite: true);
            }
            File.Delete(journalPath);
            TryDeleteDirectory(aside);
            throw;
        }

        // The journal goes before the aside folder, so a crash between them leaves the restored
        // world in place instead of having recovery undo it.
        File.Delete(journalPath);
        TryDeleteDirectory(aside);
    }

    /// <summary>
    /// Rolls back a restore interrupted by the process dying. The journal's aside folder
    /// is checked rather than trusted: an edited file pointing anywhere else must not
    /// have that folder's contents moved around.
    /// </summary>
    public bool RecoverIncompleteRestore(Guid profileId)
    {
        var journalPath = Path.Combine(DirectoryOf(profileId), RestoreJournalName);
        if (!File.Exists(journalPath))
        {
            return false;
        }
        var journal = JsonSerializer.Deserialize<WorldRollbackRestoreJournal>(
                File.ReadAllBytes(journalPath),
                PeldedexJson.Options)
            ?? throw new InvalidDataException("The rollback journal is unreadable.");
        var directory = DirectoryOf(profileId);
        // The aside path must lie strictly inside this profile's directory; the appended separator
        // stops a sibling folder whose name merely starts with the same GUID text from matching.
        var aside = Path.GetFullPath(journal.Aside);
        if (!aside.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The rollback journal is invalid.");
        }
        // Copies already made are deleted first, so names the old world lacked do not survive; a
        // journal written before copying began has no Restored list.
        foreach (var relative in journal.Restored ?? [])
        {
            var copied = Path.Combine(journal.Destination, relative);
            if (File.Exists(copied))
            {
                File.Delete(copied);
            }
        }
        // Every set-aside file moves back over whatever now holds its name, then the aside folder
        // is removed.
        if (Directory.Exists(journal.Aside))
        {
            foreach (var file in Directory.EnumerateFiles(journal.Aside, "*", SearchOption.AllDirectories))
            {
                var target = Path.Combine(journal.Destination, Path.GetRelativePath(journal.Aside, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Move(file, target, overwrite: true);
            }
            TryDeleteDirectory(journal.Aside);
        }
        // Returns true once a journal was found and rolled back; Restore calls this first, and
        // RequireNoPendingRestore blocks captures while a journal exists.
        File.Delete(journalPath);
        return true;
    }

    private void RequireNoPendingRestore(Guid profileId)
    {
        if (File.Exists(Path.Combine(DirectoryOf(profileId), RestoreJournalName)))
        {
            throw new InvalidOperationException(
                "A world rollback for this server did not finish; Peldedex puts the world back before taking new points.");
        }
    }

    /// <summary>
    /// Returns null instead of throwing for a missing file, one over 64 MiB, unreadable JSON, a
    /// schema version other than 1, an ID or profile that disagrees with its folder, or any path
    /// that is not forward-slash relative.
    /// </summary>
    private WorldRollbackPointManifest? TryReadManifest(Guid profileId, string pointId)
    {
        var path = Path.Combine(DirectoryOf(profileId), pointId, ManifestName);
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > 64 * 1024 * 1024)
            {
                return null;
            }
            var manifest = JsonSerializer.Deserialize<WorldRollbackPointManifest>(
                File.ReadAllBytes(path),
                PeldedexJson.Options);
            return manifest is { SchemaVersion: 1 } &&
                manifest.PointId == pointId &&
                manifest.ProfileId == profileId &&
                manifest.Files is not null &&
                manifest.Files.All(file => PathSafety.IsForwardSlashRelativePath(file.Path))
                ? manifest
                : null;
        }
        catch (Exception failure) when (failure is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Summarises a manifest as its ID, capture time, file count and total bytes.
    /// </summary>
    private static WorldRollbackPoint ToPoint(WorldRollbackPointManifest manifest) =>
        new(
            manifest.PointId,
            manifest.CapturedAtUtc,
            manifest.Files.Count,
            manifest.Files.Sum(file => file.Length));

    /// <summary>
    /// Relies on both lists being sorted by Fingerprint, so a plain file added, removed, resized or
    /// retimed makes them differ.
    /// </summary>
    private static bool SamePlainFiles(
        IReadOnlyList<WorldRollbackPointFile> before,
        IReadOnlyList<WorldRollbackPointFile> after)
    {
        var first = before.Where(file => !file.Sqlite).ToArray();
        var second = after.Where(file => !file.Sqlite).ToArray();
        return first.Length == second.Length && first.Zip(second).All(pair => pair.First == pair.Second);
    }

    /// <summary>
    /// True when PathSafety reports anything but Plain for the existing folders from the root down
    /// to the directory, with the root itself left out of the walk.
    /// </summary>
    private static bool HasLinkedParent(string root, string directory)
    {
        return PathSafety.CheckUnderRoot(
            root,
            directory,
            ReparseWalk.AllExisting with { IncludeRoot = false }) != PathCheck.Plain;
    }

    /// <summary>
    /// The source is shared for read, write and delete so the game is not blocked; the destination
    /// must not exist yet, takes no sharing, and is flushed to disk before closing.
    /// </summary>
    private static void CopyShared(string source, string destination, CancellationToken cancellationToken)
    {
        using (var input = new FileStream(
            source,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete,
            64 * 1024))
        using (var output = new FileStream(
            destination,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            64 * 1024))
        {
            input.CopyTo(output);
            output.Flush(flushToDisk: true);
        }
        // Cancellation is seen only after a whole file is copied; the copy then takes the source's
        // write time.
        cancellationToken.ThrowIfCancellationRequested();
        File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(source));
    }

    /// <summary>
    /// Returns false when the previous copy is gone or the copy fallback hits an IOException, so
    /// Capture copies from the live world instead; a hard link shares the older point's bytes.
    /// </summary>
    private static bool TryLinkOrCopy(string previous, string destination)
    {
        if (!File.Exists(previous))
        {
            return false;
        }
        if (NativeMethods.CreateHardLinkW(destination, previous, nint.Zero))
        {
            return true;
        }
        try
        {
            File.Copy(previous, destination);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            // A folder still in use is left behind.
        }
    }
}

/// <summary>
/// Durable marker of a restore in progress: which folder was being refilled, where
/// its previous contents were set aside and, once they are, which point files are copied in.
/// </summary>
internal sealed record WorldRollbackRestoreJournal(string Destination, string Aside, IReadOnlyList<string>? Restored = null);
