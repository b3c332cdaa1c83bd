/*
 * Downloads a signed HTTPS ZIP distribution into a fresh, uniquely named staging directory, then
 * checks it against the package manifest and unpacks it. StageAsync writes the archive through a
 * length-capped stream, checks its SHA-256, and validates the ZIP structure and every entry's
 * path, attributes and size before extracting. It then copies each mapped entry to the payload
 * folder with CRC and SHA-256 checks, and stages any extra raw files the same way. Every created
 * file and directory goes through one HttpsZipStageOwnership instance, which is cleaned up if any
 * step throws, and progress is reported through an optional async callback.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Peldedex.Core.Paths;
using Peldedex.Core.Packages;
namespace Peldedex.Service;

internal sealed class HttpsZipArchiveStager
{
    /// <summary>
    /// Used as the ZIP entry-name encoding. It emits no BOM and throws on invalid byte sequences
    /// instead of substituting characters, so a malformed name fails opening rather than turning
    /// into a different path.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Lookup table for the reflected CRC-32 used by ZIP, built once per process and shared by
    /// every entry check.
    /// </summary>
    private static readonly uint[] CrcTable = BuildCrcTable();
    private readonly PeldedexPaths paths;
    private readonly IHttpsZipArchiveDownloader downloader;
    public HttpsZipArchiveStager(PeldedexPaths paths, IHttpsZipArchiveDownloader downloader)
    {
        this.paths = paths;
        this.downloader = downloader;
    }

    /// <summary>
    /// The caller's token is linked with a 15-minute timeout, so the whole stage fails once either
    /// fires. The returned payload is checked twice before it is handed back.
    /// </summary>
    internal async Task<HttpsZipStagedPayload> StageAsync(
        CompiledGameAdapterPackageV2 package,
        Func<HttpsZipStagingProgress, CancellationToken, Task>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(package);
        GameAdapterPackageV2Manifest manifest = package.Manifest;
        GameAdapterPackageV2Codec.ValidateManifestAndThrow(manifest);
        // Both the kind and the HttpsZip block are required, which is why later lines can
        // dereference HttpsZip with the null-forgiving operator.
        if (manifest.Distribution.Kind != GameAdapterDistributionKind.HttpsZip || manifest.Distribution.HttpsZip is null)
        {
            throw new InvalidDataException("The resolved signed package does not select HTTPS ZIP distribution.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        using CancellationTokenSource timeout = new(TimeSpan.FromMinutes(15));
        using CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        CancellationToken token = linked.Token;

        string stagingRoot = paths.ResolveRootRelative("Data/Installations/.HttpsZipStaging");
        // The traversal check runs before and after CreateDirectory so that it also covers the
        // directory as it exists once created.
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, stagingRoot);
        Directory.CreateDirectory(stagingRoot);
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, stagingRoot);
        // A new GUID per call gives each stage its own directory, so concurrent or retried stages
        // never share files.
        string unpredictableId = Guid.NewGuid().ToString("N");
        HttpsZipStageOwnership ownership = HttpsZipStageOwnership.Create(paths.RootDirectory, Path.Combine(stagingRoot, unpredictableId));
        // Any exception here, cancellation included, makes the catch call ownership.TryClean and
        // then rethrow the original exception.
        try
        {
            string archivePath = ownership.File("archive.zip");
            // CreateNew fails if the file already exists, so an existing file is never reused or
            // overwritten. The handle is opened with no sharing and kept open through hashing and
            // extraction.
            FileStream rawInput = new(archivePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.WriteThrough | FileOptions.Asynchronous);
            try
            {
                // The file is registered with ownership straight after creation, before any other
                // step that can throw.
                ownership.OwnCreatedFile(archivePath);
                HttpsZipPinnedFile.Verify(rawInput, archivePath);
                // The wrapper rejects any write that would take the total past the signed length,
                // so an oversized response fails while streaming instead of filling the disk.
                var input = new ExactLengthWriteStream(rawInput, manifest.Distribution.HttpsZip!.ArchiveLength);
                await Report(progress, HttpsZipStagingPhase.Downloading, 0, manifest.Distribution.HttpsZip!.ArchiveLength, token).ConfigureAwait(false);
                await downloader.DownloadAsync(
                        new Uri(manifest.Distribution.HttpsZip!.Url, UriKind.Absolute),
                        input,
                        manifest.Distribution.HttpsZip!.ArchiveLength,
                        (completed, total, ct) => Report(progress, HttpsZipStagingPhase.Downloading, completed, total, ct),
                        token)
                    .ConfigureAwait(false);
                // A short download passes the wrapper, so the exact length is checked here against
                // both the wrapper's count and the file's real length.
                if (input.Written != manifest.Distribution.HttpsZip!.ArchiveLength || rawInput.Length != manifest.Distribution.HttpsZip!.ArchiveLength)
                {
                    throw new InvalidDataException("The staged distribution archive did not match its exact signed length.");
                }
                await rawInput.FlushAsync(token).ConfigureAwait(false);
                // Flush(true) pushes the data through to disk before the file is hashed and
                // reopened as a ZIP.
                rawInput.Flush(true);
                HttpsZipPinnedFile.Verify(rawInput, archivePath);
                await Report(progress, HttpsZipStagingPhase.VerifyingArchive, 0, manifest.Distribution.HttpsZip!.ArchiveLength, token).ConfigureAwait(false);
                // Writing left the position at the end, so it is rewound to make the hash cover
                // the whole file.
                rawInput.Position = 0;
                byte[] archiveDigest = await SHA256.HashDataAsync(rawInput, token).ConfigureAwait(false);
                // Convert.FromHexString throws on malformed hex, and the digest comparison is done
                // in constant time.
                if (!CryptographicOperations.FixedTimeEquals(archiveDigest, Convert.FromHexString(manifest.Distribution.HttpsZip!.ArchiveSha256)))
                {
                    throw new InvalidDataException("The distribution archive failed its signed SHA-256 identity check.");
                }
                ownership.RecordVerified(archivePath, manifest.Distribution.HttpsZip!.ArchiveLength, manifest.Distribution.HttpsZip!.ArchiveSha256);
                HttpsZipArchiveStructure.Validate(rawInput, 4096, token);
                using ZipArchive archive = new(rawInput, ZipArchiveMode.Read, true, StrictUtf8);
                // ZIP entries share the expansion budget with raw files. For example, a 100 MB
                // maximum with 10 MB of raw files leaves 90 MB for all ZIP entries together.
                var entries = ValidateInventory(archive, manifest.Distribution.HttpsZip!.MaximumExpandedBytes - (manifest.Distribution.HttpsZip!.RawFiles?.Sum(static file => file.Length) ?? 0));
                foreach (GameAdapterHttpsZipFileDefinition mapped in manifest.Distribution.HttpsZip!.Files)
                {
                    // The inventory dictionary is ordinal, so each signed mapping must match an
                    // entry's exact case and its declared uncompressed length.
                    if (!entries.TryGetValue(mapped.SourceRelativePath, out ZipArchiveEntry? entry) ||
                        entry.FullName != mapped.SourceRelativePath ||
                        entry.Length != mapped.Length)
                    {
                        throw new InvalidDataException("The ZIP does not contain the exact signed mapped-file inventory.");
                    }
                }
                var mappings = manifest.Distribution.HttpsZip!.Files
                    .ToDictionary(static file => file.SourceRelativePath, StringComparer.Ordinal);
                ownership.Directory("payload");
                // The total covers every file entry, mapped or not, because unmapped entries are
                // also fully read to check their CRC.
                long completedBytes = 0, totalBytes = entries.Values.Sum(static entry => entry.Length);
                await Report(progress, HttpsZipStagingPhase.Extracting, 0, totalBytes, token).ConfigureAwait(false);
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    token.ThrowIfCancellationRequested();
                    if (entry.FullName.EndsWith('/')) continue;
                    // An entry with no mapping gets a null destination. It is still decompressed
                    // and checked, but nothing is written for it.
                    mappings.TryGetValue(entry.FullName, out GameAdapterHttpsZipFileDefinition? mapped);
                    string? destination = mapped is null ? null : ownership.File("payload/" + mapped.DestinationRelativePath);
                    await ValidateAndCopyEntry(entry, mapped, destination, ownership, token).ConfigureAwait(false);
                    // Recording happens only after ValidateAndCopyEntry has returned without
                    // throwing, so only fully checked files are recorded.
                    if (mapped is not null) ownership.RecordVerified(destination!, mapped.Length, mapped.Sha256);
                    completedBytes += entry.Length;
                    await Report(progress, HttpsZipStagingPhase.Extracting, completedBytes, totalBytes, token).ConfigureAwait(false);
                }
                // Raw files are downloaded one by one after ZIP extraction, each against its own
                // signed URL, length and hash.
                foreach (GameAdapterHttpsRawFileDefinition raw in manifest.Distribution.HttpsZip!.RawFiles ?? [])
                {
                    await StageRawAsync(raw, ownership, progress, token).ConfigureAwait(false);
                }
                HttpsZipPinnedFile.Verify(rawInput, archivePath);
                FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, ownership.Root);
                HttpsZipStagedPayload result = new(ownership, manifest.PackageId, manifest.Distribution.HttpsZip!, package.UnsignedEnvelopeSha256, package.ArchiveSha256);
                // The progress callback runs between the two VerifyAsync calls, so the payload is
                // checked again after that callback returns and before it is returned.
                await result.VerifyAsync(token).ConfigureAwait(false);
                await Report(progress, HttpsZipStagingPhase.Ready, result.InstalledBytes, result.InstalledBytes, token).ConfigureAwait(false);
                await result.VerifyAsync(token).ConfigureAwait(false);
                HttpsZipPinnedFile.Verify(rawInput, archivePath);
                return result;
            }
            finally { await rawInput.DisposeAsync(); }
        }
        catch { ownership.TryClean(); throw; }
    }

    /// <summary>
    /// Follows the same create, cap, flush, hash and record sequence as the archive download, but
    /// writes straight into the payload folder.
    /// </summary>
    private async Task StageRawAsync(GameAdapterHttpsRawFileDefinition raw, HttpsZipStageOwnership ownership, Func<HttpsZipStagingProgress, CancellationToken, Task>? progress, CancellationToken token)
    {
        string path = ownership.File("payload/" + raw.DestinationRelativePath);
        FileStream fileOutput = new(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.WriteThrough | FileOptions.Asynchronous);
        try
        {
            ownership.OwnCreatedFile(path);
            HttpsZipPinnedFile.Verify(fileOutput, path);
            var output = new ExactLengthWriteStream(fileOutput, raw.Length);
            await Report(progress, HttpsZipStagingPhase.Downloading, 0, raw.Length, token).ConfigureAwait(false);
            await downloader.DownloadRawAsync(new Uri(raw.Url, UriKind.Absolute), output, raw.Length, (c, t, ct) => Report(progress, HttpsZipStagingPhase.Downloading, c, t, ct), token).ConfigureAwait(false);
            if (output.Written != raw.Length || fileOutput.Length != raw.Length)
                throw new InvalidDataException("A raw distribution object did not match its exact signed length.");
            await fileOutput.FlushAsync(token).ConfigureAwait(false); fileOutput.Flush(true); HttpsZipPinnedFile.Verify(fileOutput, path);
            fileOutput.Position = 0;
            byte[] actual = await SHA256.HashDataAsync(fileOutput, token).ConfigureAwait(false);
            if (!CryptographicOperations.FixedTimeEquals(actual, Convert.FromHexString(raw.Sha256)))
                throw new InvalidDataException("A raw distribution object failed its signed SHA-256 identity check.");
            HttpsZipPinnedFile.Verify(fileOutput, path);
            ownership.RecordVerified(path, raw.Length, raw.Sha256);
        }
        finally { await fileOutput.DisposeAsync(); }
    }

    /// <summary>
    /// Returns file entries keyed by their exact path and rejects the whole archive if any single
    /// entry breaks a rule. Directory entries are validated but left out of the result.
    /// </summary>
    private static Dictionary<string, ZipArchiveEntry> ValidateInventory(ZipArchive archive, long expansionBound)
    {
        if (archive.Entries.Count is < 1 or > 4096) throw new InvalidDataException("The distribution ZIP entry count exceeded its bound.");
        // Keys are compared ignoring case, so two paths differing only in case count as duplicates
        // and fail TryAdd.
        var normalized = new Dictionary<string, (bool IsDirectory, string Full)>(StringComparer.OrdinalIgnoreCase);
        var exact = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
        long total = 0;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            bool directory = entry.FullName.EndsWith('/');
            string path = directory ? entry.FullName[..^1] : entry.FullName;
            ValidateArchivePath(path);
            uint attributes = (uint)entry.ExternalAttributes;
            // The high 16 bits hold the Unix file-type field. A nonzero type must be a directory
            // for names ending in slash and a regular file otherwise, which rules out symlinks.
            uint mode = (attributes >> 16) & 0xF000;
            // It also rejects the Windows device (0x40) and reparse-point (0x400) attribute bits,
            // and the DOS directory bit on files. Each size is compared with the bound, and
            // expansion may be at most 250 times the compressed size. A 4-byte compressed entry
            // may expand to 1000 bytes, and a zero-length one to 250. The running total is checked
            // so overflow throws.
            if (mode != 0 && mode != (directory ? 0x4000u : 0x8000u) ||
                (attributes & 0x440) != 0 || (!directory && (attributes & 0x10) != 0) ||
                !normalized.TryAdd(path, (directory, path)) ||
                entry.Length < 0 || entry.Length > expansionBound || entry.CompressedLength < 0 ||
                directory && (entry.Length != 0 || entry.Crc32 != 0 || entry.CompressedLength != 0) ||
                entry.Length > Math.Max(1, entry.CompressedLength) * 250 || (total = checked(total + entry.Length)) > expansionBound)
                throw new InvalidDataException("The distribution ZIP contains links, duplicate paths or unsafe expansion.");
            if (!directory) exact.Add(path, entry);
        }
        // Every parent prefix of every path must be a directory entry or absent, and must always
        // appear with the same case. For example, file "a" next to "a/b" fails, and so do "a/x"
        // next to "A/y".
        var prefixes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in normalized)
        {
            string[] parts = item.Key.Split('/');
            for (int i = 1; i < parts.Length; i++)
            {
                string prefix = string.Join('/', parts.Take(i));
                if (normalized.TryGetValue(prefix, out var other) && (!other.IsDirectory || other.Full != prefix) || prefixes.TryGetValue(prefix, out string? ownerCase) && ownerCase != prefix)
                    throw new InvalidDataException("The distribution ZIP has file/directory prefix or casing collisions.");
                prefixes[prefix] = prefix;
            }
        }
        return exact;
    }

    private static void ValidateArchivePath(string path)
    {
        // A path passes only if it is 1 to 240 characters, uses forward slashes only, has no
        // control characters and is already in the form SafeRelativePath produces. Each segment
        // must be at most 100 characters, with no surrounding whitespace, no trailing dot such as
        // "readme.", and no reserved device name.
        if (path.Length is < 1 or > 240 || path.Contains('\\') || path.Any(char.IsControl) ||
            !SafeRelativePath.TryNormalize(path, out string canonical, out _) || canonical != path ||
            path.Split('/').Any(segment => segment.Length > 100 || segment != segment.Trim() || segment.EndsWith('.') || IsReservedName(segment)))
            throw new InvalidDataException("The distribution ZIP contains a noncanonical Windows-relative path.");
    }

    private static bool IsReservedName(string segment)
    {
        // Only the text before the first dot counts, so "nul.tar.gz" is checked as "NUL" and is
        // rejected.
        string name = segment.Split('.')[0].ToUpperInvariant();
        // COM and LPT match only with exactly one digit, so "COM1" and "COM0" are rejected but
        // "COM10" is allowed.
        return name is "CON" or "PRN" or "AUX" or "NUL" || name.Length == 4 && (name.StartsWith("COM", StringComparison.Ordinal) || name.StartsWith("LPT", StringComparison.Ordinal)) && name[3] is >= '0' and <= '9';
    }

    private static async Task ValidateAndCopyEntry(
        ZipArchiveEntry entry,
        GameAdapterHttpsZipFileDefinition? mapped,
        string? destination,
        HttpsZipStageOwnership ownership,
        CancellationToken token)
    {
        // An unmapped entry is read through to the end with no file opened, so its length and CRC
        // are still checked.
        await using Stream input = entry.Open();
        FileStream? fileOutput = destination is null ? null : new(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.WriteThrough | FileOptions.Asynchronous);
        try
        {
        if (fileOutput is not null) { ownership.OwnCreatedFile(destination!); HttpsZipPinnedFile.Verify(fileOutput, destination!); }
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var output = fileOutput;
        var rental = ArrayPool<byte>.Shared.Rent(64 * 1024);
        // The CRC starts at all ones and is inverted at the end, as ZIP CRC-32 requires.
        long copied = 0; uint crc = uint.MaxValue;
        try { while (true) {
            int read = await input.ReadAsync(rental.AsMemory(), token).ConfigureAwait(false);
            if (read == 0) break;
            // The check runs per chunk, so an entry that expands past its declared length stops at
            // once instead of after it has been fully read.
            copied += read; if (copied > entry.Length) throw new InvalidDataException("The ZIP entry exceeded its declared expansion.");
            for (int i = 0; i < read; i++) crc = CrcTable[(int)((crc ^ rental[i]) & 0xFF)] ^ (crc >> 8);
            if (mapped is not null) hash.AppendData(rental, 0, read);
            if (output is not null) await output.WriteAsync(rental.AsMemory(0, read), token).ConfigureAwait(false);
        }} finally { ArrayPool<byte>.Shared.Return(rental); }
        // The hash is checked only for mapped entries. The mapped length is compared with the
        // bytes actually read as well as with the ZIP header.
        if (copied != entry.Length || ~crc != entry.Crc32 || mapped is not null && (copied != mapped.Length || !CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), Convert.FromHexString(mapped.Sha256))))
            throw new InvalidDataException("The ZIP entry failed its complete length, CRC or mapped SHA-256 check.");
        // Flushing and the final check run only after all checks pass. If they fail, the partial
        // file stays registered with ownership.
        if (output is not null) { await output.FlushAsync(token).ConfigureAwait(false); output.Flush(true); HttpsZipPinnedFile.Verify(output, destination!); }
        }
        finally { if (fileOutput is not null) await fileOutput.DisposeAsync(); }
    }

    /// <summary>
    /// With no callback this returns a completed task, so callers can always await it.
    /// </summary>
    private static Task Report(Func<HttpsZipStagingProgress, CancellationToken, Task>? progress, HttpsZipStagingPhase phase, long completed, long total, CancellationToken token) => progress?.Invoke(new HttpsZipStagingProgress(phase, completed, total), token) ?? Task.CompletedTask;

    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < (uint)table.Length; i++)
        {
            uint value = i;
            // Builds one table entry from eight shift steps with the reflected polynomial
            // 0xEDB88320.
            for (int bit = 0; bit < 8; bit++) value = (value >> 1) ^ ((value & 1) == 0 ? 0 : 0xEDB88320u);
            table[i] = value;
        }
        return table;
    }

    /// <summary>
    /// Write-only, forward-only wrapper that counts bytes and refuses to pass the given maximum.
    /// Seeking, reading and resizing all throw.
    /// </summary>
    private sealed class ExactLengthWriteStream(Stream output, long maximum) : Stream
    {
        internal long Written { get; private set; }
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => Written;
        public override long Position { get => Written; set => throw new NotSupportedException(); }
        public override void Flush() => output.Flush();
        public override Task FlushAsync(CancellationToken token) => output.FlushAsync(token);
        public override void Write(byte[] buffer, int offset, int count) { Reserve(count); output.Write(buffer, offset, count); }
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken token = default)
        { Reserve(buffer.Length); await output.WriteAsync(buffer, token).ConfigureAwait(false); }
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token) => WriteAsync(buffer.AsMemory(offset, count), token).AsTask();
        /// <summary>
        /// The check is written as Written greater than maximum minus count, so adding never
        /// overflows. With a maximum of 100 and 90 already written, a 20-byte write throws before
        /// anything reaches the file.
        /// </summary>
        private void Reserve(int count) { if (count < 0 || Written > maximum - count) throw new InvalidDataException("The distribution downloader exceeded its exact staging bound."); Written += count; }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
