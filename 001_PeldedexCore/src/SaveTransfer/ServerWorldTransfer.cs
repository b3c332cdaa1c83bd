/*
 * Moves one world at a time between a game server's backup zip and a Peldedex transfer zip, in
 * both directions. Listing reads every zip entry and matches its path against the declared backup
 * folder's segments. It buckets matching entries by the root they share, then splits each bucket
 * into worlds: by first-level folder for folder-shaped worlds, or through
 * ClientWorldFinder.GroupFileWorlds for worlds made of files. MakePlayerZipAsync lists the worlds,
 * copies the chosen world's entries into a temporary staging folder, and writes them out with
 * SaveTransferArchive.WriteAsync. MakeImportZipAsync extracts a transfer zip into staging and
 * builds a server backup zip through a ".partial" file that is renamed once complete. A small
 * Steam key/value tree node with case-insensitive child lookup sits at the end.
 */
using System.IO.Compression;
using Peldedex.Core.IO;
using Peldedex.Core.Packages;

namespace Peldedex.Core.SaveTransfer;

/// <summary>
/// The server's half of transferring a world - what's in the game's backup zip, what
/// leaves one as a Peldedex transfer zip, and what a transfer zip becomes back in a
/// backup zip.
/// </summary>
public static class ServerWorldTransfer
{
    /// <summary>
    /// Finds the worlds in a server backup zip, reading the declaration's backup grouping
    /// rules.
    /// </summary>
    public static IReadOnlyList<ServerBackupWorld> ListBackupWorlds(
        ClientTransferDeclaration game,
        string backupZip)
    {
        // Make copies each world's entries out as full-name strings and sizes, so the returned
        // list stays usable after this archive is disposed.
        using var zip = ZipFile.OpenRead(backupZip);
        return ListBackupWorlds(game, zip);
    }

    /// <summary>
    /// Collects the worlds in an open backup zip by its declared grouping - by folder when the
    /// declaration names one, else by the files that share a name. A folder world needs the
    /// declared marker file, when there is one.
    /// </summary>
    internal static IReadOnlyList<ServerBackupWorld> ListBackupWorlds(
        ClientTransferDeclaration game,
        ZipArchive zip)
    {
        // The entry count is capped before any entry is scanned.
        if (zip.Entries.Count > 200000)
            throw new InvalidDataException("The backup has too many entries.");

        var segments = ClientWorldFinder.SplitLocation(game.Definition.ServerBackupFolder);
        var world = game.World;
        // Each key is the actual root path an entry matched, ignoring case. Each value holds the
        // {any} part captured for that root and every file under it, with its path relative to the
        // root.
        var byRoot = new Dictionary<string, (string?, List<(ZipArchiveEntry Entry, string Relative)>)>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            // Directory entries are skipped, so only file entries can become world content.
            if (entry.FullName.EndsWith('/'))
                continue;
            // One unsafe path fails the whole listing instead of being skipped.
            var path = SaveTransferArchive.NormalizePath(entry.FullName)
                       ?? throw new InvalidDataException("The backup holds an unsafe path: " + entry.FullName);
            var parts = path.Split('/');
            // A path must go at least one part below the root; a file sitting at or above the root
            // level can't belong to a world.
            if (parts.Length <= segments.Length)
                continue;
            string? any = null;
            var matches = true;
            for (var i = 0; i < segments.Length && matches; i++)
            {
                // An "{any}" segment accepts any part and records it. Any other "{...}" segment
                // accepts any part without recording it, and literal segments must match ignoring
                // case. Example: segments Saved/{any} and entry Saved/v2/World1/level.sav give any
                // "v2", root "Saved/v2" and relative path "World1/level.sav".
                if (segments[i] == "{any}")
                {
                    any = parts[i];
                }
                else if (segments[i][0] != '{'
                         && !string.Equals(segments[i], parts[i], StringComparison.OrdinalIgnoreCase))
                {
                    matches = false;
                }
            }

            if (!matches)
                continue;
            var root = string.Join('/', parts.Take(segments.Length));
            // The first entry under a root sets that root's casing and its {any} value; later
            // entries whose root differs only in case join the same bucket.
            if (!byRoot.TryGetValue(root, out var found))
                byRoot[root] = found = (any, []);
            found.Item2.Add((entry, string.Join('/', parts.Skip(segments.Length))));
        }

        var result = new List<ServerBackupWorld>();
        // Roots are sorted ignoring case, so worlds come out in a stable order.
        foreach (var (name, (any, items)) in byRoot.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase))
        {
            // A folder-shaped world is each first-level folder under the root. Files directly
            // under the root are dropped here, and file paths become relative to the world folder.
            if (world.Shape == GameAdapterClientWorldShape.Folder)
            {
                foreach (var byFolder in items
                             .Where(item => item.Relative.Contains('/', StringComparison.Ordinal))
                             .GroupBy(
                                 item => item.Relative.Substring(0, item.Relative.IndexOf('/', StringComparison.Ordinal)),
                                 StringComparer.OrdinalIgnoreCase))
                {
                    if (ClientWorldFinder.IsExcluded(world, byFolder.Key))
                        continue;
                    var files = byFolder
                        .Select(item => (item.Entry, Relative: item.Relative.Substring(byFolder.Key.Length + 1)))
                        .Where(item => !ClientWorldFinder.IsExcluded(world, item.Relative))
                        .ToArray();
                    // The marker must sit at exactly this path relative to the world folder. With
                    // no marker declared, every folder that isn't excluded becomes a world.
                    var marker = world.MarkerFile;
                    if (marker is null
                        || files.Any(item => string.Equals(item.Relative, marker, StringComparison.OrdinalIgnoreCase)))
                        result.Add(Make(byFolder.Key, any,
                            files.Select(item => (item.Entry, item.Relative))));
                }

                continue;
            }

            // For file-shaped worlds, relative paths keep the world's own name, for example
            // "Alpha.sav" or "Alpha/extra.dat". ServerFileName relies on this shape when
            // importing.
            var loose = items.Where(item => !item.Relative.Contains('/', StringComparison.Ordinal))
                .Select(item => item.Relative).ToArray();
            var folders = items
                .Where(item => item.Relative.Contains('/', StringComparison.Ordinal))
                .Select(item => item.Relative.Substring(0, item.Relative.IndexOf('/', StringComparison.Ordinal)))
                .Where(folder => !ClientWorldFinder.IsExcluded(world, folder))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            foreach (var (worldName, files, hasFolder) in ClientWorldFinder.GroupFileWorlds(loose, folders, world))
            {
                // A group takes its listed loose files by exact name, ignoring case. When the
                // group has a folder, it also takes every file under "<worldName>/" that isn't
                // excluded within that folder.
                var inGroup = items.Where(item =>
                    files.Contains(item.Relative, StringComparer.OrdinalIgnoreCase)
                    || (hasFolder
                        && item.Relative.StartsWith(worldName + "/", StringComparison.OrdinalIgnoreCase)
                        && !ClientWorldFinder.IsExcluded(world, item.Relative.Substring(worldName.Length + 1))));
                result.Add(Make(worldName, any, inGroup.Select(item => (item.Entry, item.Relative))));
            }
        }

        return result;
    }

    /// <summary>
    /// Turns a world out of a game's backup into the Peldedex transfer zip the client imports.
    /// </summary>
    public static async Task<SaveTransferManifest> MakePlayerZipAsync(
        ClientTransferDeclaration game,
        string backupZip,
        string worldName,
        string destinationZip,
        string toolVersion,
        DateTimeOffset now,
        CancellationToken cancellationToken = default)
    {
        // Each call stages into its own uniquely named temp folder, so concurrent transfers don't
        // collide.
        var staging = Path.Combine(Path.GetTempPath(), "Peldedex-transfer-" + Guid.NewGuid().ToString("N"));
        try
        {
            ServerBackupWorld world;
            using (var zip = ZipFile.OpenRead(backupZip))
            {
                // Names match exactly (ordinal). If two roots hold a world with the same name, the
                // first in root order is the one used.
                world = ListBackupWorlds(game, zip).FirstOrDefault(found =>
                            found.Name == worldName)
                        ?? throw new InvalidDataException("The backup has no world named " + worldName + ".");
                // TotalBytes is the sum of uncompressed entry lengths, and the cap is 128 GiB
                // (2^37 bytes).
                if (world.TotalBytes > 137438953472L)
                    throw new InvalidDataException("The world is larger than Peldedex accepts.");
                foreach (var (entryPath, rest) in world.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var entry = zip.GetEntry(entryPath)!;
                    var destination = Path.GetFullPath(Path.Combine(
                        staging, rest.Replace('/', Path.DirectorySeparatorChar)));
                    // Each staged file's full path must stay inside the staging folder before
                    // anything is written.
                    if (!PathSafety.IsWithin(staging, destination))
                        throw new InvalidDataException("A backup path leaves its folder.");
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    await using var input = entry.Open();
                    // CreateNew throws an IOException rather than overwrite when two entries land
                    // on the same staged file.
                    await using var output = new FileStream(destination, FileMode.CreateNew,
                        FileAccess.Write, FileShare.None);
                    await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
                }
            }

            // The manifest starts with an empty file list. The caller gets whatever manifest
            // WriteAsync returns.
            var manifest = new SaveTransferManifest(
                1,
                game.PackageId,
                world.Name,
                SaveTransferDirection.ServerToClient,
                null,
                null,
                null,
                world.AnyFolder,
                toolVersion,
                now,
                Array.Empty<SaveTransferFile>());
            // Staged paths are rebuilt with the same separator replacement used while extracting,
            // so each source points at the file written above.
            var sources = world.Entries
                .Select(item => new SaveTransferSource(item.Item2,
                    Path.Combine(staging, item.Item2.Replace('/', Path.DirectorySeparatorChar))))
                .ToArray();
            return await SaveTransferArchive.WriteAsync(
                destinationZip, manifest, sources, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            // Staging is removed on success, failure and cancellation alike.
            TryDeleteDirectory(staging);
        }
    }

    /// <summary>
    /// Turns a Peldedex transfer zip into a <c>*.zip</c> backup the server imports:
    /// the world's files, laid out under the declaration's server import folder, written where
    /// the wrapper already looks for backups. An <c>{any}</c> folder takes its value from the
    /// manifest's world variant; a declaration that numbers new worlds gets the world under
    /// <c>0</c>.
    /// </summary>
    public static async Task MakeImportZipAsync(
        ClientTransferDeclaration game,
        string transferZip,
        string destinationZip,
        CancellationToken cancellationToken = default)
    {
        var importFolder = game.Definition.ServerImportFolder
                           ?? throw new NotSupportedException(
                               "Peldedex can't import " + game.DisplayName + " worlds into a server yet.");
        // Refuses before doing any work, so an existing file or folder is never overwritten.
        if (File.Exists(destinationZip) || Directory.Exists(destinationZip))
            throw new IOException("The destination zip already exists.");
        var staging = Path.Combine(Path.GetTempPath(), "Peldedex-transfer-" + Guid.NewGuid().ToString("N"));
        // The zip is built under this name and only renamed to the destination once it is
        // completely written.
        var partial = destinationZip + ".partial";
        try
        {
            var manifest = await SaveTransferArchive.ExtractAsync(transferZip, staging, cancellationToken: cancellationToken)
                .ConfigureAwait(false);
            // The package id must match exactly, including case.
            if (!string.Equals(manifest.PackageId, game.PackageId, StringComparison.Ordinal))
                throw new InvalidDataException(
                    "This zip holds a world for another game (" + manifest.PackageId + ").");
            if (importFolder.Contains("{any}", StringComparison.Ordinal))
            {
                // The variant must normalize to a single path part. Example: variant "v2" with
                // import folder "Saved/{any}/Worlds" gives "Saved/v2/Worlds". Every "{any}" in the
                // folder is replaced.
                var any = manifest.WorldVariant is null
                    ? null
                    : SaveTransferArchive.NormalizePath(manifest.WorldVariant);
                if (any is null || any.Contains('/', StringComparison.Ordinal))
                    throw new InvalidDataException(
                        "The zip doesn't say which save version the world is, so Peldedex can't place it.");
                importFolder = importFolder.Replace("{any}", any, StringComparison.Ordinal);
            }

            var serverName = game.Definition.NewWorld == GameAdapterClientNewWorldNaming.NextFreeNumber
                ? "0"
                : manifest.WorldName;
            // The server name becomes a path part in every entry name, so it must be a safe single
            // segment.
            if (SaveTransferArchive.NormalizePath(serverName) is null || serverName.Contains('/', StringComparison.Ordinal))
                throw new InvalidDataException("The world's name can't be used as a file name.");
            await using var stream = new FileStream(partial, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
            // Disposing the archive writes the zip's central directory. The stream is closed at
            // 247 only after that, and it has to be closed before the file can be moved.
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                foreach (var file in manifest.Files)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var serverFile = ServerFileName(game, manifest, file.Path, serverName);
                    var entry = zip.CreateEntry(importFolder + "/" + serverFile,
                        CompressionLevel.Optimal);
                    await using var input = File.OpenRead(Path.Combine(staging,
                        file.Path.Replace('/', Path.DirectorySeparatorChar)));
                    await using var output = entry.Open();
                    await input.CopyToAsync(output, cancellationToken).ConfigureAwait(false);
                }
            }

            await stream.DisposeAsync().ConfigureAwait(false);
            // File.Move doesn't overwrite, so it throws if the destination appeared while the zip
            // was being written.
            File.Move(partial, destinationZip);
        }
        finally
        {
            TryDeleteDirectory(staging);
            // A partial zip is left behind only if the rename didn't happen; it is deleted here.
            if (File.Exists(partial))
                File.Delete(partial);
        }
    }

    /// <summary>
    /// The server-side name of a world file. A folder world keeps its files under the server
    /// name; a file under the world's own folder moves under the server name; a loose world
    /// file keeps its extension after the server name.
    /// </summary>
    private static string ServerFileName(
        ClientTransferDeclaration game,
        SaveTransferManifest manifest,
        string path,
        string serverName)
    {
        // Example with server name "0" and world "Alpha": a folder world's "level.sav" becomes
        // "0/level.sav", a file world's "Alpha/extra.dat" becomes "0/extra.dat", and "Alpha.sav"
        // becomes "0.sav" when ".sav" is a declared extension.
        if (game.World.Shape == GameAdapterClientWorldShape.Folder)
            return serverName + '/' + path;
        var folder = manifest.WorldName + "/";
        if (path.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
            return serverName + '/' + path.Substring(folder.Length);
        // A path that is neither inside the world folder nor the world name plus a declared
        // extension stops the import.
        var extension = game.World.Extensions.FirstOrDefault(extension =>
                            string.Equals(path, manifest.WorldName + extension, StringComparison.OrdinalIgnoreCase))
                        ?? throw new InvalidDataException("The zip holds a file that isn't part of the world: " + path);
        return serverName + extension;
    }

    private static ServerBackupWorld Make(
        string name,
        string? any,
        IEnumerable<(ZipArchiveEntry Entry, string Relative)> items)
    {
        // The items are materialized once because they are read twice, once for the entry names
        // and once for the size total.
        var entries = items.ToArray();
        return new ServerBackupWorld(name, any,
            entries.Select(item => (item.Entry.FullName, item.Relative)).ToArray(),
            entries.Sum(item => item.Entry.Length));
    }

    /// <summary>
    /// Staging cleanup is best effort: only IO and access errors are ignored, and any other
    /// exception still propagates.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>A Steam <c>appmanifest</c> key/value node.</summary>
public sealed class SteamKeyValue
{
    /// <summary>
    /// Children keep the order they were added in. When several share a key, Child and ValueOf
    /// return the first, ignoring case.
    /// </summary>
    private readonly List<SteamKeyValue> _children = [];

    internal SteamKeyValue(string key, string? value)
    {
        Key = key;
        Value = value;
    }

    /// <summary>Gets the key.</summary>
    public string Key { get; }

    /// <summary>Gets the value, when this node holds one.</summary>
    public string? Value { get; }

    /// <summary>Gets the child nodes.</summary>
    public IReadOnlyList<SteamKeyValue> Children => _children;

    /// <summary>Finds a child node by key, ignoring case.</summary>
    public SteamKeyValue? Child(string key) => _children.FirstOrDefault(child =>
        string.Equals(child.Key, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>Gets a child node's value.</summary>
    public string? ValueOf(string key) => Child(key)?.Value;

    /// <summary>
    /// Add and the constructor are internal, so only code in this assembly can build the tree.
    /// </summary>
    internal void Add(SteamKeyValue child)
    {
        _children.Add(child);
    }
}
