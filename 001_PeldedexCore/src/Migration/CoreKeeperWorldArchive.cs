/*
 * Validates a ZIP of Core Keeper dedicated-server world files and then either returns its manifest
 * or extracts it into a new staging directory. Inspect and ExtractAsync both resolve the archive
 * path, open the file and the ZIP, and run InspectOpenArchive. That method checks each entry's
 * name, kind, sizes, compression ratio and decoded content before it builds a sorted manifest.
 * ExtractAsync then writes each manifest entry with CreateNew under the new destination, bounding
 * each copy to its declared length and the running total to the expanded limit. A failure after
 * the destination is created triggers a best-effort recursive delete before the exception is
 * rethrown.
 */
using System.Globalization;
using System.IO.Compression;
using System.Collections.ObjectModel;
using System.Text.RegularExpressions;

namespace Peldedex.Core.Migration;

/// <summary>Validated properties of one supported world archive entry.</summary>
public sealed record CoreKeeperWorldArchiveEntry(
    string RelativePath,
    long Length,
    long CompressedLength,
    CoreKeeperMigrationContentKind Kind,
    int Slot,
    bool IsGameBackup);
/// <summary>A complete read-only manifest of a world archive.</summary>
public sealed class CoreKeeperWorldArchiveManifest
{
    /// <summary>
    /// Entries are sorted by path, ignoring case, so extraction order does not depend on the order
    /// of the ZIP's central directory.
    /// </summary>
    internal CoreKeeperWorldArchiveManifest(IEnumerable<CoreKeeperWorldArchiveEntry> entries)
    {
        Entries = new ReadOnlyCollection<CoreKeeperWorldArchiveEntry>(
        [
            .. entries.OrderBy(
                entry => entry.RelativePath,
                StringComparer.OrdinalIgnoreCase),
        ]);
        FileCount = Entries.Count;
        // With checked, an overflowing sum throws OverflowException, which InspectOpenArchive
        // rewraps as a migration error.
        TotalBytes = Entries.Aggregate(0L, (total, entry) => checked(total + entry.Length));
        // Only non-backup world entries count, so a ZIP whose worlds are all .pugbackup copies
        // ends with zero and is rejected by InspectOpenArchive.
        ActiveWorldCount = Entries.Count(
            entry => entry.Kind == CoreKeeperMigrationContentKind.World &&
                !entry.IsGameBackup);
    }
    public IReadOnlyList<CoreKeeperWorldArchiveEntry> Entries { get; }
    public int FileCount { get; }
    public long TotalBytes { get; }
    public int ActiveWorldCount { get; }
}

/// <summary>Validates and extracts strict Core Keeper world archives.</summary>
public sealed partial class CoreKeeperWorldArchive
{
    /// <summary>
    /// These limits are enforced across inspection and extraction. MaximumSupportedFiles and
    /// MaximumDecodedBytes configure the CoreKeeperCompressedDataBudget that InspectOpenArchive
    /// applies to each entry.
    /// </summary>
    public const long MaximumArchiveBytes = 1024L * 1024 * 1024;
    public const long MaximumExpandedBytes = 4L * 1024 * 1024 * 1024;
    public const long MaximumEntryBytes = 1024L * 1024 * 1024;
    public const int MaximumEntries = 2048;
    public const int MaximumSupportedFiles = 512;
    public const long MaximumDecodedBytes = 4L * 1024 * 1024 * 1024;
    /// <summary>
    /// The ratio is expanded length over compressed length. An entry of exactly 100:1 passes, but a
    /// 200 MiB entry compressed to 1 MiB (200:1) is rejected.
    /// </summary>
    public const double MaximumCompressionRatio = 100.0;

    /// <summary>
    /// Validates without writing anything. The file stream and the ZIP are disposed on return and
    /// on exceptions.
    /// </summary>
    public CoreKeeperWorldArchiveManifest Inspect(string archivePath)
    {
        using var stream = OpenArchiveFile(NormalizeArchivePath(archivePath));
        using var archive = OpenZip(stream);
        return InspectOpenArchive(archive);
    }

    public async Task<CoreKeeperWorldArchiveManifest> ExtractAsync(
        string archivePath,
        string destinationDataDirectory,
        CancellationToken cancellationToken = default)
    {
        var path = NormalizeArchivePath(archivePath);
        // The destination is checked before the archive is opened, so an existing path fails
        // without the ZIP being read.
        var destination = NormalizeNewDestination(destinationDataDirectory);
        using var stream = OpenArchiveFile(path);
        using var archive = OpenZip(stream);
        // Full inspection runs before any directory is created, so an archive rejected here leaves
        // nothing on disk.
        var manifest = InspectOpenArchive(archive);

        // Set only after CreateDirectory succeeds, so cleanup never runs for a destination that
        // this call failed to create.
        var created = false;
        try
        {
            Directory.CreateDirectory(destination);
            created = true;
            // Both top-level folders are created even when the archive has no entries for one of
            // them.
            Directory.CreateDirectory(Path.Combine(destination, "worlds"));
            Directory.CreateDirectory(Path.Combine(destination, "servermaps"));
            // Maps normalized paths back to their ZIP entries and skips directory entries.
            // Inspection has already rejected duplicates under the same case-insensitive,
            // slash-normalized comparison, so ToDictionary cannot collide.
            var byPath = archive.Entries
                .Where(static entry => !IsDirectoryEntry(entry))
                .ToDictionary(
                    entry => NormalizeEntryPath(entry.FullName),
                    StringComparer.OrdinalIgnoreCase);
            var totalWritten = 0L;
            foreach (var item in manifest.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Every manifest path was built from a non-directory entry of this same archive,
                // so the lookup finds it.
                var entry = byPath[item.RelativePath];
                // Forward slashes become the platform separator before the full path is resolved.
                var destinationPath = Path.GetFullPath(
                    Path.Combine(destination, item.RelativePath.Replace('/', Path.DirectorySeparatorChar)));
                // Rechecks the resolved path and accepts any location under the root, such as
                // worlds\0.world.gzip. It rejects only results that fall outside the root.
                EnsureDirectChild(destination, destinationPath);
                await using var source = entry.Open();
                // CreateNew fails if the file already exists. WriteThrough together with the later
                // flush to disk persists each file before the next one starts.
                await using var output = new FileStream(
                    destinationPath,
                    new FileStreamOptions
                    {
                        Mode = FileMode.CreateNew,
                        Access = FileAccess.Write,
                        Share = FileShare.None,
                        Options = FileOptions.WriteThrough | FileOptions.SequentialScan | FileOptions.Asynchronous,
                        BufferSize = 1024 * 1024,
                    });
                // Writes no more than the declared length and throws if the decompressed stream
                // yields more or fewer bytes than that length.
                var written = await CopyBoundedAsync(
                    source,
                    output,
                    item.Length,
                    cancellationToken).ConfigureAwait(false);
                // Bytes actually written are summed across entries and checked against the same
                // total limit that inspection applied to declared sizes.
                totalWritten = checked(totalWritten + written);
                if (totalWritten > MaximumExpandedBytes)
                {
                    throw new CoreKeeperMigrationException(
                        "The world archive expanded beyond Peldedex's safe total-size limit.");
                }

                // FlushAsync drains the FileStream buffer, and Flush(flushToDisk: true) then asks
                // the operating system to persist the data to the device.
                await output.FlushAsync(cancellationToken).ConfigureAwait(false);
                output.Flush(flushToDisk: true);
                // An entry without a recorded timestamp keeps the write time from extraction.
                if (entry.LastWriteTime != default)
                {
                    File.SetLastWriteTimeUtc(destinationPath, entry.LastWriteTime.UtcDateTime);
                }
            }
            return manifest;
        }
        catch
        {
            // Removes the partly extracted tree after any failure, including cancellation, and the
            // original exception is then rethrown.
            if (created)
            {
                TryDeleteCreatedDirectory(destination);
            }
            throw;
        }
    }

    /// <summary>
    /// Each entry is checked in a fixed order: link attributes, path normalization, duplicates,
    /// directories, allowed name, size, compression ratio, running expanded total, and then decoded
    /// content through the budget. The first failure throws, so a partial manifest is never
    /// returned.
    /// </summary>
    private static CoreKeeperWorldArchiveManifest InspectOpenArchive(ZipArchive archive)
    {
        // The count comes from the central directory, so it is checked before any entry is opened.
        if (archive.Entries.Count > MaximumEntries)
        {
            throw new CoreKeeperMigrationException(
                $"The world archive contains more than {MaximumEntries:N0} entries.");
        }

        var entries = new List<CoreKeeperWorldArchiveEntry>();
        // The comparison ignores case and runs after backslashes become slashes. So
        // "Worlds\0.world.gzip" and "worlds/0.WORLD.gzip" count as duplicates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var budget = new CoreKeeperCompressedDataBudget(
            MaximumSupportedFiles, MaximumDecodedBytes);
        long expandedTotal = 0;
        foreach (var zipEntry in archive.Entries)
        {
            RejectReparseEntry(zipEntry);
            var relative = NormalizeEntryPath(zipEntry.FullName);
            if (!seen.Add(relative))
            {
                throw new CoreKeeperMigrationException(
                    $"The world archive contains duplicate entry '{relative}'.");
            }

            // Only the two top-level folder entries are allowed, and they add nothing to the
            // manifest. A name like "worlds\" normalizes to "worlds/" and passes.
            if (IsDirectoryEntry(zipEntry))
            {
                if (!relative.Equals("worlds/", StringComparison.OrdinalIgnoreCase) &&
                    !relative.Equals("servermaps/", StringComparison.OrdinalIgnoreCase))
                {
                    throw new CoreKeeperMigrationException(
                        $"The world archive contains unsupported directory '{relative}'.");
                }
                continue;
            }

            if (!TryParseAllowedPath(relative, out var kind, out var slot, out var isBackup))
            {
                throw new CoreKeeperMigrationException(
                    $"Unsupported world archive entry '{relative}'. Only dedicated-server worlds and servermaps are accepted.");
            }

            // Entries must hold at least two bytes and at most 1 GiB, so empty and one-byte files
            // fail here.
            if (zipEntry.Length is < 2 or > MaximumEntryBytes)
            {
                throw new CoreKeeperMigrationException(
                    $"World archive entry '{relative}' has an invalid expanded size.");
            }

            // A compressed length of zero or less is rejected before the division runs. For
            // example, a Length of 50,000,000 over a CompressedLength of 400,000 gives 125, which
            // is over the limit.
            if (zipEntry.CompressedLength <= 0 ||
                (double)zipEntry.Length / zipEntry.CompressedLength > MaximumCompressionRatio)
            {
                throw new CoreKeeperMigrationException(
                    $"World archive entry '{relative}' exceeds Peldedex's safe compression-ratio limit.");
            }
            // Declared sizes are summed with checked arithmetic, and going past 4 GiB stops
            // inspection before any extraction.
            expandedTotal = checked(expandedTotal + zipEntry.Length);
            if (expandedTotal > MaximumExpandedBytes)
            {
                throw new CoreKeeperMigrationException(
                    "The world archive exceeds Peldedex's safe expanded-size limit.");
            }

            // zipEntry.Open is passed as a delegate rather than as an opened stream, so the budget
            // can open the entry itself.
            budget.Validate(
                zipEntry.Open,
                $"World archive entry '{relative}'");
            entries.Add(new CoreKeeperWorldArchiveEntry(
                relative,
                zipEntry.Length,
                zipEntry.CompressedLength,
                kind,
                slot,
                isBackup));
        }

        // The manifest constructor can overflow while summing lengths, and that overflow is
        // rewrapped here as a migration error.
        CoreKeeperWorldArchiveManifest manifest;
        try
        {
            manifest = new CoreKeeperWorldArchiveManifest(entries);
        }
        catch (OverflowException exception)
        {
            throw new CoreKeeperMigrationException(
                "The world archive expanded size exceeds the supported range.",
                exception);
        }
        // A manifest that holds only servermaps or only backup worlds fails this check.
        if (manifest.ActiveWorldCount == 0)
        {
            throw new CoreKeeperMigrationException(
                "The ZIP must contain at least one active worlds/<slot>.world.gzip file.");
        }

        return manifest;
    }

    /// <summary>
    /// Rejects an archive file that is a reparse point, then checks the opened length. 22 bytes is
    /// the smallest valid ZIP, a bare end-of-central-directory record.
    /// </summary>
    private static FileStream OpenArchiveFile(string archivePath)
    {
        if ((File.GetAttributes(archivePath) & FileAttributes.ReparsePoint) != 0)
        {
            throw new CoreKeeperMigrationException(
                "The selected world archive cannot be a reparse point.");
        }
        var stream = new FileStream(
            archivePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            1024 * 1024,
            FileOptions.SequentialScan);
        var length = stream.Length;
        if (length is < 22 or > MaximumArchiveBytes)
        {
            // Disposed here because the caller never receives the stream on this path.
            stream.Dispose();
            throw new CoreKeeperMigrationException(
                $"The selected ZIP must be between 22 bytes and {MaximumArchiveBytes / 1048576:N0} MiB.");
        }
        return stream;
    }

    private static ZipArchive OpenZip(Stream stream)
    {
        try
        {
            // The ZipArchive takes ownership of the stream. If construction throws, the caller's
            // using still disposes the stream, and only InvalidDataException is translated here.
            return new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
        }
        catch (InvalidDataException exception)
        {
            throw new CoreKeeperMigrationException(
                "The selected file is not a readable ZIP archive.",
                exception);
        }
    }

    /// <summary>
    /// Requires an absolute path to an existing file. It then rejects the path if the file or any
    /// existing ancestor is a reparse point.
    /// </summary>
    private static string NormalizeArchivePath(string archivePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
        if (!Path.IsPathFullyQualified(archivePath))
        {
            throw new ArgumentException(
                "The world archive path must be fully qualified.", nameof(archivePath));
        }
        var full = Path.GetFullPath(archivePath);
        if (!File.Exists(full))
        {
            throw new FileNotFoundException(
                "The selected world archive was not found.", full);
        }
        RejectExistingReparseTraversal(full);
        return full;
    }

    private static string NormalizeNewDestination(string destinationDataDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationDataDirectory);
        if (!Path.IsPathFullyQualified(destinationDataDirectory))
        {
            throw new ArgumentException(
                "The archive staging path must be fully qualified.", nameof(destinationDataDirectory));
        }
        // A trailing separator is removed, so staging\new\ becomes staging\new and the parent
        // lookup below returns staging.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(destinationDataDirectory));
        if (Directory.Exists(full) || File.Exists(full))
        {
            throw new CoreKeeperMigrationException(
                "The archive staging destination must be a new path.");
        }
        // Only the parent chain is checked, because the destination itself does not exist yet.
        RejectExistingReparseTraversal(Path.GetDirectoryName(full));
        return full;
    }

    /// <summary>
    /// Walks from the path up through each ancestor until Parent is null. It starts as a
    /// DirectoryInfo when the path is an existing directory and as a FileInfo otherwise. Items that
    /// do not exist are skipped, and any existing item with the ReparsePoint attribute throws.
    /// </summary>
    private static void RejectExistingReparseTraversal(string? path)
    {
        for (var item = Directory.Exists(path) ?
            (FileSystemInfo)new DirectoryInfo(path!) : new FileInfo(path!);
            item is not null;
            item = item is FileInfo file ? file.Directory : (item as DirectoryInfo)?.Parent)
        {
            if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new CoreKeeperMigrationException(
                    "The world archive path cannot traverse a link or reparse point.");
            }
        }
    }

    /// <summary>
    /// Rejects blank names and control characters, including NUL, and converts backslashes to '/'.
    /// It then rejects names with a leading '/', any ':' (which excludes drive-qualified names),
    /// and any "." or ".." segment. For example, "worlds\..\x" becomes "worlds/../x" and fails.
    /// Empty segments such as in "worlds//0.world.gzip" pass this check but later fail the name
    /// patterns.
    /// </summary>
    private static string NormalizeEntryPath(string value)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            value.IndexOf('\0') >= 0 ||
            value.Any(char.IsControl))
        {
            throw new CoreKeeperMigrationException(
                "The world archive contains an invalid entry name.");
        }
        var normalized = value.Replace('\\', '/');
        if (normalized.StartsWith('/') ||
            normalized.Contains(':') ||
            normalized.Split(
                    '/',
                    StringSplitOptions.RemoveEmptyEntries)
                .Any(segment => segment == "." || segment == ".."))
        {
            throw new CoreKeeperMigrationException(
                "The world archive contains a path-traversal entry.");
        }
        return normalized;
    }

    /// <summary>
    /// Tries the world pattern first and then the servermap pattern. The out values are meaningful
    /// only when the method returns true.
    /// </summary>
    private static bool TryParseAllowedPath(
        string relativePath,
        out CoreKeeperMigrationContentKind kind,
        out int slot,
        out bool isBackup)
    {
        slot = 0;
        var world = WorldPathRegex().Match(relativePath);
        kind = CoreKeeperMigrationContentKind.World;
        if (!world.Success)
        {
            world = ServerMapPathRegex().Match(relativePath);
            kind = CoreKeeperMigrationContentKind.ServerMap;
        }
        // NumberStyles.None allows digits only. A slot past int range, such as in
        // "worlds/99999999999.world.gzip", makes TryParse fail, so the entry is unsupported.
        if (!world.Success ||
            !int.TryParse(
                world.Groups["slot"].Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out slot))
        {
            isBackup = false;
            return false;
        }
        // For example, "worlds/3.world.gzip.pugbackup" gives slot 3 with isBackup set to true.
        isBackup = world.Groups["backup"].Success;
        return true;
    }

    /// <summary>
    /// For ZIPs made on Unix, the high 16 bits of ExternalAttributes hold the mode, and file-type
    /// bits of 0xA000 mean a symbolic link. The low bits hold Windows attributes, where 0x0400
    /// marks a reparse point.
    /// </summary>
    private static void RejectReparseEntry(ZipArchiveEntry entry)
    {
        var unixMode = (entry.ExternalAttributes >> 16) & 0xF000;
        if (unixMode == 0xA000 || (entry.ExternalAttributes & 0x0400) != 0)
        {
            throw new CoreKeeperMigrationException(
                $"World archive entry '{entry.FullName}' is a link or reparse point.");
        }
    }

    /// <summary>
    /// Directories are recognized only by a trailing slash or backslash in the entry name.
    /// </summary>
    private static bool IsDirectoryEntry(ZipArchiveEntry entry) =>
        entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\');

    /// <summary>
    /// Reads in 1 MiB chunks and counts each chunk before writing it, so a chunk that would pass
    /// the declared length or 1 GiB is never written.
    /// </summary>
    private static async Task<long> CopyBoundedAsync(
        Stream source,
        Stream destination,
        long expectedLength,
        CancellationToken cancellationToken)
    {
        var buffer = new byte[1024 * 1024];
        long total = 0;
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            total = checked(total + read);
            if (total > expectedLength || total > MaximumEntryBytes)
            {
                throw new CoreKeeperMigrationException(
                    "A world archive entry expanded beyond its declared safe size.");
            }
            await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
        // Catches a stream that ended short, for example one that declared 10,000 bytes but
        // yielded only 8,192.
        if (total != expectedLength)
        {
            throw new CoreKeeperMigrationException(
                "A world archive entry did not match its declared expanded size.");
        }
        return total;
    }

    /// <summary>
    /// The path lies outside the root if its relative form is rooted (a different volume), equals
    /// "..", or starts with "..\".
    /// </summary>
    private static void EnsureDirectChild(string root, string path)
    {
        var relative = Path.GetRelativePath(root, path);
        if (Path.IsPathFullyQualified(relative) ||
            relative.Equals("..", StringComparison.Ordinal) ||
            relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal))
        {
            throw new CoreKeeperMigrationException(
                "A world archive entry escaped its staging directory.");
        }
    }

    /// <summary>
    /// Best-effort cleanup. I/O and access errors are swallowed so that the caller sees the
    /// original exception, while other exception types still propagate.
    /// </summary>
    private static void TryDeleteCreatedDirectory(string path)
    {
        try
        {
            Directory.Delete(path, recursive: true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Slot digits cannot have leading zeros, so only "0" itself may start with 0. Matching ignores
    /// case, so "WORLDS/1.WORLD.GZIP" is accepted.
    /// </summary>
    [GeneratedRegex(
        "^worlds/(?<slot>0|[1-9][0-9]*)\\.world\\.gzip(?<backup>\\.pugbackup)?$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex WorldPathRegex();
    /// <summary>
    /// Has the same shape as the world pattern, for .mapparts.gzip files under servermaps with the
    /// same optional .pugbackup suffix.
    /// </summary>
    [GeneratedRegex(
        "^servermaps/(?<slot>0|[1-9][0-9]*)\\.mapparts\\.gzip(?<backup>\\.pugbackup)?$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ServerMapPathRegex();
}
