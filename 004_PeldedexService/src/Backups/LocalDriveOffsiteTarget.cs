/*
 * Stores each backup as a data file plus a sibling ".json" metadata file, in a per-profile folder
 * named by the profile GUID in "D" format. New files are written only under _root. Lookups search
 * _roots in order, so copies kept in a nested RootFolderName folder are still found. An upload is
 * read back and checked against the envelope's length and SHA-256 before its metadata is written,
 * so a copy is listed only after it has been verified. Folders and files that are links (reparse
 * points) are refused or skipped throughout.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.IO;

namespace Peldedex.Service.Backups;

/// <summary>Stores each backup as a file and a metadata JSON file on a mounted local drive or UNC share.</summary>
internal sealed class LocalDriveOffsiteTarget : IOffsiteTarget
{
    /// <summary>
    /// Used as _root when the chosen folder is a bare drive or share root; otherwise it is only a
    /// second place to read from.
    /// </summary>
    internal const string RootFolderName = "Peldedex Offsite Backups";
    /// <summary>
    /// Web defaults with indented output; the same options are used to write metadata and to read
    /// it back while listing.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// The only root that UploadAsync, UploadSettingsAsync and the fallback paths write under.
    /// </summary>
    private readonly string _root;
    /// <summary>
    /// Search order for reads: _root first, then the nested RootFolderName folder when one applies.
    /// </summary>
    private readonly string[] _roots;

    /// <summary>
    /// The backup folder must be on a different drive root from peldedexRoot; an error is thrown
    /// otherwise. If the folder is a bare drive or share root, copies go into the RootFolderName
    /// subfolder. Example: "E:\" gives _root "E:\Peldedex Offsite Backups"; "E:\Copies" gives _root
    /// "E:\Copies" and also reads "E:\Copies\Peldedex Offsite Backups".
    /// </summary>
    public LocalDriveOffsiteTarget(string folder, string peldedexRoot)
    {
        // Folder shape is checked before Path.GetFullPath, so a relative folder is rejected before
        // it could be resolved against the current directory.
        OffsiteBackupRules.ValidateDriveFolderShape(folder);
        var rooted = Path.GetFullPath(folder);
        var driveRoot = Path.GetPathRoot(rooted);
        // For a UNC folder the root is the "\\server\share" part, so an unmounted share fails
        // here.
        if (string.IsNullOrEmpty(driveRoot) || !Directory.Exists(driveRoot)) throw new DirectoryNotFoundException("The backup drive or network share is not available.");
        // Case-insensitive because Windows drive letters are; a share root never equals a local
        // drive root, so any share passes this check.
        if (string.Equals(driveRoot, Path.GetPathRoot(Path.GetFullPath(peldedexRoot)), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The backup folder must be on a different drive from Peldedex, or on a network share.");
        var legacy = Path.Combine(rooted, RootFolderName);
        // "E:\" trims to "E:" and equals the trimmed root "E:", so it counts as direct;
        // "E:\Copies" does not.
        var direct = string.Equals(rooted.TrimEnd('\\'), driveRoot.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        // Trimming the trailing backslash makes "E:\Copies\" and "E:\Copies" give the same _root.
        _root = direct ? legacy : rooted.TrimEnd('\\');
        _roots = direct ? [_root] : [_root, legacy];
    }

    internal string CopiesFolder => _root;
    public OffsiteTargetKind Kind => OffsiteTargetKind.LocalDrive;

    /// <summary>
    /// Results from _root come first, so when both roots hold the same BackupId the _root copy wins
    /// and the duplicate is dropped in ListInto.
    /// </summary>
    public Task<IReadOnlyList<OffsiteObject>> ListAsync(Guid profileId, CancellationToken cancellationToken)
    {
        var result = new List<OffsiteObject>();
        foreach (var root in _roots)
        {
            var directory = ProfileDirectory(root, profileId, false);
            if (!Directory.Exists(directory)) continue;
            EnsureNotLinked(directory);
            ListInto(directory, profileId, result, cancellationToken);
        }
        return Task.FromResult<IReadOnlyList<OffsiteObject>>(result);
    }

    private void ListInto(string directory, Guid profileId, List<OffsiteObject> items, CancellationToken cancellationToken)
    {
        foreach (var metadataPath in Directory.EnumerateFiles(directory, "*.json"))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The data file is the metadata path minus ".json": "x.bin.json" gives "x.bin".
            var data = new FileInfo(metadataPath[..^".json".Length]);
            // Metadata whose data file is gone, or whose data file is a link, is skipped rather
            // than reported.
            if (!data.Exists || (data.Attributes & FileAttributes.ReparsePoint) != 0) continue;
            Dictionary<string, string>? metadata;
            // Unparseable JSON is skipped; I/O errors while reading still propagate.
            try { metadata = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllBytes(metadataPath), Json); }
            catch (JsonException) { continue; }
            if (metadata is null) continue;
            // Rebuilds the object name as prefix plus file name, the reverse of the slicing in
            // UploadAsync.
            var objectName = OffsiteObjectMetadata.Prefix(profileId) + data.Name;
            var item = OffsiteObjectMetadata.TryRead(Kind, profileId, objectName, metadata, data.Length, data.Name);
            // HasSettings is resolved through SettingsPath, which searches every root, not only
            // this directory.
            if (item is not null && !items.Any(existing => existing.BackupId == item.BackupId))
                items.Add(item with { HasSettings = File.Exists(SettingsPath(profileId, item.BackupId)) });
        }
    }

    public async Task<OffsiteObject> UploadAsync(OffsiteUploadRequest request, CancellationToken cancellationToken)
    {
        // Creates the profile folder under _root only, never under the nested folder.
        var directory = ProfileDirectory(_root, request.ProfileId, true);
        var objectName = OffsiteObjectMetadata.ObjectName(request.ProfileId, request.BackupId, request.Encrypted);
        // The file name is the object name with the profile prefix removed.
        var fileName = objectName[OffsiteObjectMetadata.Prefix(request.ProfileId).Length..];
        var final = Path.Combine(directory, fileName);
        await AtomicFile.WriteAsync(final, async (target, token) =>
        {
            await using var source = new FileStream(request.StoredPath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
            await source.CopyToAsync(target, token).ConfigureAwait(false);
        }, cancellationToken: cancellationToken).ConfigureAwait(false);
        // Reads the written file back from disk rather than trusting the write.
        var stored = await HashFileAsync(final, cancellationToken).ConfigureAwait(false);
        // Ordinal comparison, so the envelope hash must be lowercase hex to match HashFileAsync.
        if (stored.Length != request.Envelope.CipherLength || !string.Equals(stored.Sha256, request.Envelope.CipherSha256, StringComparison.Ordinal))
        {
            // No metadata exists yet at this point, so deleting the data file leaves nothing for
            // ListAsync to pick up.
            File.Delete(final);
            throw new OffsiteVerificationException("The copy on the offsite drive did not read back with the same checksum.");
        }
        var info = OffsiteObjectMetadata.Create(request);
        // Metadata is written last, named data path + ".json", which is the pairing ListInto
        // depends on.
        await File.WriteAllBytesAsync(final + ".json", JsonSerializer.SerializeToUtf8Bytes(info, Json), cancellationToken).ConfigureAwait(false);
        // Builds the result with the same TryRead that listing uses, so it matches what a later
        // ListAsync reports.
        return OffsiteObjectMetadata.TryRead(Kind, request.ProfileId, objectName, info, stored.Length, fileName)
            ?? throw new InvalidDataException("The offsite copy metadata is invalid.");
    }

    /// <summary>
    /// DataPath picks the first root that holds the file and refuses links; a missing file fails in
    /// File.GetAttributes.
    /// </summary>
    public async Task DownloadAsync(OffsiteObject item, Stream destination, CancellationToken cancellationToken)
    {
        var path = DataPath(item);
        await using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
    }

    public Task DeleteAsync(OffsiteObject item, CancellationToken cancellationToken)
    {
        var path = DataPath(item);
        // Metadata goes first, so a failure between the two deletes leaves a data file that
        // listing ignores.
        File.Delete(path + ".json");
        File.Delete(path);
        var settings = SettingsPath(item.ProfileId, item.BackupId);
        // A settings file that is a link is left in place, not deleted.
        if (File.Exists(settings) && (File.GetAttributes(settings) & FileAttributes.ReparsePoint) == 0) File.Delete(settings);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Folder names that do not parse as "D"-format GUIDs are ignored; Distinct merges ids found
    /// under both roots.
    /// </summary>
    public Task<IReadOnlyList<Guid>> ListServerIdsAsync(CancellationToken cancellationToken)
    {
        var result = new List<Guid>();
        foreach (var folder in _roots.Where(Directory.Exists))
        {
            EnsureNotLinked(folder);
            result.AddRange(Directory.EnumerateDirectories(folder)
                .Select(path => Guid.TryParseExact(Path.GetFileName(path), "D", out var id) ? id : Guid.Empty)
                .Where(id => id != Guid.Empty));
        }
        return Task.FromResult<IReadOnlyList<Guid>>(result.Distinct().ToArray());
    }

    /// <summary>
    /// The whole settings file is held in memory so the written copy can be compared byte for byte.
    /// </summary>
    public async Task UploadSettingsAsync(Guid profileId, string backupId, string path, CancellationToken cancellationToken)
    {
        var directory = ProfileDirectory(_root, profileId, true);
        var final = Path.Combine(directory, SettingsFileName(profileId, backupId));
        var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
        await AtomicFile.WriteAllBytesAsync(final, bytes, cancellationToken: cancellationToken).ConfigureAwait(false);
        if (!(await File.ReadAllBytesAsync(final, cancellationToken).ConfigureAwait(false)).AsSpan().SequenceEqual(bytes))
        {
            // On mismatch the bad copy is removed before throwing.
            File.Delete(final);
            throw new OffsiteVerificationException("The settings on the offsite drive did not read back the same.");
        }
    }

    public async Task DownloadSettingsAsync(OffsiteObject item, Stream destination, CancellationToken cancellationToken)
    {
        var path = SettingsPath(item.ProfileId, item.BackupId);
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Peldedex does not follow links on the offsite drive.");
        await using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        await source.CopyToAsync(destination, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Settings file name: the settings object name without the profile prefix.
    /// </summary>
    private static string SettingsFileName(Guid profileId, string backupId) => OffsiteObjectMetadata.SettingsName(profileId, backupId, false)[OffsiteObjectMetadata.Prefix(profileId).Length..];
    /// <summary>
    /// Returns the first existing file in root order; if none exists, returns the would-be path
    /// under _root.
    /// </summary>
    private string SettingsPath(Guid profileId, string backupId)
    {
        var name = SettingsFileName(profileId, backupId);
        foreach (var root in _roots)
        {
            var path = Path.Combine(ProfileDirectory(root, profileId, false), name);
            if (File.Exists(path)) return path;
        }
        return Path.Combine(ProfileDirectory(_root, profileId, false), name);
    }

    private string DataPath(OffsiteObject item)
    {
        var name = OffsiteObjectMetadata.ObjectName(item.ProfileId, item.BackupId, item.Encrypted)[OffsiteObjectMetadata.Prefix(item.ProfileId).Length..];
        var path = PathOf(item.ProfileId, name);
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Peldedex does not follow links on the offsite drive.");
        return path;
    }

    /// <summary>
    /// Creation happens before the link checks, and only folders that exist are checked, so a
    /// missing folder is not an error.
    /// </summary>
    private static string ProfileDirectory(string root, Guid profileId, bool create)
    {
        var directory = Path.Combine(root, profileId.ToString("D"));
        if (create) Directory.CreateDirectory(directory);
        if (Directory.Exists(root)) EnsureNotLinked(root);
        if (Directory.Exists(directory)) EnsureNotLinked(directory);
        return directory;
    }

    private static void EnsureNotLinked(string directory)
    {
        if (PathSafety.IsReparsePoint(directory, MissingPathComponent.Skip)) throw new InvalidDataException("Peldedex does not follow links on the offsite drive.");
    }

    /// <summary>
    /// Same search-then-fallback rule as SettingsPath, but for any file name.
    /// </summary>
    private string PathOf(Guid profileId, string fileName)
        => _roots.Select(root => Path.Combine(ProfileDirectory(root, profileId, false), fileName)).FirstOrDefault(File.Exists)
            ?? Path.Combine(ProfileDirectory(_root, profileId, false), fileName);

    /// <summary>
    /// Returns lowercase hex SHA-256 and the byte length, read in one sequential pass.
    /// </summary>
    internal static async Task<(string Sha256, long Length)> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        return (Convert.ToHexStringLower(hash), stream.Length);
    }
}
