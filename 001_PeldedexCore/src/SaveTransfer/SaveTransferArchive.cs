/*
 * Writes and reads world transfer zips. Each file is stored under "world/" and listed in a
 * manifest entry with its size and SHA-256 digest. WriteAsync streams every source into the zip
 * while hashing it, then writes the manifest last. ExtractAsync calls the private ReadManifest to
 * validate the manifest and every zip entry before copying anything. It then streams each listed
 * file out while rechecking its size and digest. NormalizePath is the shared path rule, and the
 * reader insists stored paths already match its output.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Core.SaveTransfer;

/// <summary>
/// The Peldedex transfer zip: a manifest at <c>peldedex-transfer.json</c> and the world's files under
/// <c>world/</c>, each listed in the manifest with its size and SHA-256 digest.
/// </summary>
public static class SaveTransferArchive
{
    public const string ManifestEntryName = "peldedex-transfer.json";
    public const string FilesFolder = "world/";

    /// <summary>
    /// Compared with the entry's declared uncompressed length before the manifest is parsed.
    /// </summary>
    private const int MaximumManifestBytes = 16 * 1024 * 1024;
    private const int MaximumFiles = 100001;

    /// <summary>
    /// Enums are written and read by name, so renaming an enum member changes what older zips can
    /// be read as.
    /// </summary>
    private static readonly JsonSerializerOptions ManifestOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// A relative path in '/' form, or null when it is unsafe: empty, rooted, with a drive, "." or ".."
    /// segments, empty segments, characters Windows refuses, or a segment ending in a dot or space.
    /// </summary>
    public static string? NormalizePath(string? path)
    {
        // Anything longer than 1024 characters is refused outright, before segments are examined.
        if (string.IsNullOrEmpty(path) || path.Length > 1024)
        {
            return null;
        }
        // Backslashes become slashes first, so "a\\b" comes back as "a/b". A leading or trailing
        // slash leaves an empty segment, which is refused.
        var segments = path.Replace('\\', '/').Split('/');
        foreach (var segment in segments)
        {
            // Segments must be 1 to 255 characters. A leading space is refused as well as a
            // trailing dot or space. The colon test also catches drive letters such as "C:".
            if (segment.Length is 0 or > 255
                || segment is "." or ".."
                || segment.EndsWith('.') || segment.EndsWith(' ') || segment.StartsWith(' ')
                || segment.Any(c => c < ' ' || c is '<' or '>' or ':' or '"' or '|' or '?' or '*'))
            {
                return null;
            }
        }
        return string.Join('/', segments);
    }

    /// <summary>Writes the zip, hashing each file as it goes, and returns the manifest with its file list.</summary>
    public static async Task<SaveTransferManifest> WriteAsync(
        string zipPath,
        SaveTransferManifest manifest,
        IReadOnlyList<SaveTransferSource> sources,
        IProgress<long>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (File.Exists(zipPath) || Directory.Exists(zipPath))
        {
            throw new IOException("The zip already exists: " + zipPath);
        }
        // Data goes to a ".partial" file that only takes the final name once complete, so zipPath
        // never holds a half-written zip.
        var partial = zipPath + ".partial";
        var files = new List<SaveTransferFile>(sources.Count);
        // Duplicates are found ignoring case, matching the case-insensitive check the reader
        // applies.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long written = 0;
        try
        {
            // FileMode.Create overwrites a leftover ".partial" from an earlier attempt.
            await using (var stream = new FileStream(partial, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                foreach (var source in sources)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var path = NormalizePath(source.RelativePath)
                        ?? throw new InvalidDataException("The world holds an unsafe path: " + source.RelativePath);
                    if (!seen.Add(path))
                    {
                        throw new InvalidDataException("The world lists a file twice: " + path);
                    }
                    var entry = zip.CreateEntry(FilesFolder + path, CompressionLevel.Optimal);
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    long size = 0;
                    await using (var input = new FileStream(source.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    await using (var output = entry.Open())
                    {
                        var buffer = new byte[81920];
                        int read;
                        // The same bytes feed the hash and the entry, so the recorded digest
                        // matches what was stored. Progress reports the running total across all
                        // files.
                        while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                        {
                            hash.AppendData(buffer, 0, read);
                            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                            size += read;
                            written += read;
                            progress?.Report(written);
                        }
                    }
                    files.Add(new SaveTransferFile(path, size, Convert.ToHexStringLower(hash.GetHashAndReset())));
                }
                // The caller's file list is replaced by the files actually written, and the
                // manifest entry is added after them.
                var complete = manifest with { Files = files };
                var manifestEntry = zip.CreateEntry(ManifestEntryName, CompressionLevel.Optimal);
                await using (var output = manifestEntry.Open())
                {
                    await JsonSerializer.SerializeAsync(output, complete, ManifestOptions, cancellationToken).ConfigureAwait(false);
                }
                manifest = complete;
            }
            // The move happens after the zip is disposed, so the archive's central directory is
            // fully written first.
            File.Move(partial, zipPath);
            return manifest;
        }
        finally
        {
            // After a successful move the partial file is gone, so this only removes the leftover
            // of a failed or cancelled write.
            if (File.Exists(partial))
            {
                File.Delete(partial);
            }
        }
    }

    /// <summary>Reads and checks the manifest of a transfer zip. Throws InvalidDataException when the zip isn't one.</summary>
    public static SaveTransferManifest ReadManifest(string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        return ReadManifest(zip);
    }

    /// <summary>
    /// Extracts the world's files into <paramref name="destination"/> (which must not exist yet),
    /// checking each against the manifest. On any failure the destination is removed again.
    /// </summary>
    public static async Task<SaveTransferManifest> ExtractAsync(
        string zipPath,
        string destination,
        IProgress<long>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Because the folder must not exist yet, the cleanup below only ever deletes a folder this
        // call created.
        if (Directory.Exists(destination) || File.Exists(destination))
        {
            throw new IOException("The folder to extract into already exists: " + destination);
        }
        var root = Path.GetFullPath(destination);
        Directory.CreateDirectory(root);
        try
        {
            using var zip = ZipFile.OpenRead(zipPath);
            var manifest = ReadManifest(zip);
            long done = 0;
            foreach (var file in manifest.Files)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var entry = zip.GetEntry(FilesFolder + file.Path)
                    ?? throw new InvalidDataException("The zip is missing a file its manifest lists: " + file.Path);
                var target = Path.GetFullPath(Path.Combine(root, file.Path.Replace('/', Path.DirectorySeparatorChar)));
                // Appending the separator keeps a sibling such as "root2" from passing as inside
                // "root".
                if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("A zip path leaves its folder: " + file.Path);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long size = 0;
                await using (var input = entry.Open())
                await using (var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
                    {
                        size += read;
                        // The size is checked before writing, so excess bytes beyond the
                        // manifest's size are never written to disk.
                        if (size > file.Size)
                        {
                            throw new InvalidDataException("A file in the zip is larger than its manifest says: " + file.Path);
                        }
                        hash.AppendData(buffer, 0, read);
                        await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                        done += read;
                        progress?.Report(done);
                    }
                }
                // Catches files shorter than listed as well as digest mismatches; the digest is
                // compared ignoring case.
                if (size != file.Size
                    || !string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), file.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("A file in the zip is damaged: " + file.Path);
                }
            }
            return manifest;
        }
        catch
        {
            try
            {
                // Cleanup failures are swallowed so the original exception is the one rethrown.
                Directory.Delete(root, recursive: true);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
            throw;
        }
    }

    private static SaveTransferManifest ReadManifest(ZipArchive zip)
    {
        var entry = zip.GetEntry(ManifestEntryName)
            ?? throw new InvalidDataException("This zip isn't a Peldedex world transfer.");
        if (entry.Length > MaximumManifestBytes)
        {
            throw new InvalidDataException("The transfer's manifest is too large.");
        }
        SaveTransferManifest? manifest;
        try
        {
            using var stream = entry.Open();
            // Only JsonException is wrapped; other read errors reach the caller as they are.
            manifest = JsonSerializer.Deserialize<SaveTransferManifest>(stream, ManifestOptions);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The transfer's manifest can't be read.", exception);
        }
        if (manifest is null || manifest.Files is null || string.IsNullOrEmpty(manifest.PackageId) || string.IsNullOrEmpty(manifest.WorldName))
        {
            throw new InvalidDataException("The transfer's manifest is incomplete.");
        }
        // Only format 1 is read; any other value is refused.
        if (manifest.Format != 1)
        {
            throw new InvalidDataException("The transfer is from a newer Peldedex.");
        }
        if (manifest.Files.Count > MaximumFiles)
        {
            throw new InvalidDataException("The transfer has too many files.");
        }
        var listed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            // A listed path must already be in normalized form. For example, "a\\b" normalizes to
            // "a/b", which does not match, so it is refused. Sizes must not be negative, digests
            // must be 64 characters long, and paths must be unique ignoring case.
            if (file is null || NormalizePath(file.Path) != file.Path || file.Size < 0 || file.Sha256 is not { Length: 64 } || !listed.Add(file.Path))
            {
                throw new InvalidDataException("The transfer's manifest lists a bad file: " + file?.Path);
            }
        }
        // Every entry must be the manifest, a folder, or a listed file: nothing rides along unread.
        foreach (var zipEntry in zip.Entries)
        {
            // Folder entries end in '/' and are skipped; a listed file missing from the zip is
            // caught later in ExtractAsync.
            if (zipEntry.FullName == ManifestEntryName || zipEntry.FullName.EndsWith('/'))
            {
                continue;
            }
            if (!zipEntry.FullName.StartsWith(FilesFolder, StringComparison.Ordinal)
                || !listed.Contains(zipEntry.FullName[FilesFolder.Length..]))
            {
                throw new InvalidDataException("The zip holds a file its manifest doesn't list: " + zipEntry.FullName);
            }
        }
        return manifest;
    }
}
