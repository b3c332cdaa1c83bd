/*
 * Downloads a signed HTTPS ZIP distribution into a fresh staging folder, checks it against the
 * signed manifest, and extracts it into a payload tree. StageAsync drives the process: it
 * downloads the main archive and checks its exact length and SHA-256, then validates the ZIP
 * structure and inventory and copies entries out. It then fetches any raw files and an optional
 * .NET runtime archive, which follows the same download, hash and extract sequence. Every written
 * file is recorded on a shared HttpsZipStageOwnership, and a failure anywhere calls TryClean on it
 * before rethrowing. The result is an HttpsZipStagedPayload that has been verified twice.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service.Firewall;

namespace Peldedex.Service.Packages;

/// <summary>
/// Stateless apart from its constructor dependencies, so one instance can serve several stagings;
/// each call gets its own GUID-named folder under the staging root.
/// </summary>
internal sealed class HttpsZipArchiveStager(
    PeldedexPaths paths,
    IHttpsZipArchiveDownloader downloader)
{
    /// <summary>
    /// Used as the ZIP entry-name encoding; throwOnInvalidBytes makes a name whose bytes do not
    /// decode raise an exception instead of being decoded with replacement characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 =
        new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    /// <summary>
    /// Built once per process and shared by every ValidateAndCopyEntry call for the per-entry
    /// CRC-32 check.
    /// </summary>
    private static readonly uint[] CrcTable = BuildCrcTable();
    internal const string DotNetRuntimeArchiveName = "runtime.zip";

    /// <summary>
    /// The caller's token is linked with a 15-minute timeout, so either one cancels the whole
    /// staging. Progress is optional; when it is null, Report returns a completed task.
    /// </summary>
    internal async Task<HttpsZipStagedPayload> StageAsync(
        CompiledGameAdapterPackageV2 package,
        Func<HttpsZipStagingProgress, CancellationToken, Task>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(package);
        GameAdapterPackageV2Manifest manifest = package.Manifest;
        // The manifest is validated again here before any of its URLs, lengths or hashes are used.
        GameAdapterPackageV2Codec.ValidateManifestAndThrow(manifest);
        // Only HttpsZip distributions are accepted; another kind, or an HttpsZip kind with a null
        // definition, both end in the same InvalidDataException.
        GameAdapterHttpsZipDistributionDefinition zip =
            (manifest.Distribution.Kind == GameAdapterDistributionKind.HttpsZip ? manifest.Distribution.HttpsZip : null) ??
            throw new InvalidDataException("The resolved signed package does not select HTTPS ZIP distribution.");
        cancellationToken.ThrowIfCancellationRequested();
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(15));
        using CancellationTokenSource linked =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        CancellationToken token = linked.Token;
        string staging = paths.ResolveRootRelative("Data/Installations/.HttpsZipStaging");
        // The reparse-point check runs both before and after CreateDirectory, so the directory
        // that now exists is checked as well.
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, staging);
        Directory.CreateDirectory(staging);
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, staging);
        // The GUID in "N" format (32 hex digits, no dashes) gives each run its own folder, so
        // concurrent stagings never share files.
        HttpsZipStageOwnership owner = HttpsZipStageOwnership.Create(
            paths.RootDirectory,
            Path.Combine(staging, Guid.NewGuid().ToString("N")));
        try
        {
            string archivePath = owner.File("archive.zip");
            // CreateNew fails if the file already exists, and FileShare.None keeps other handles
            // out while the archive is written and read back.
            await using var archiveStream = new FileStream(
                archivePath,
                FileMode.CreateNew,
                FileAccess.ReadWrite,
                FileShare.None,
                bufferSize: 64 * 1024,
                FileOptions.Asynchronous | FileOptions.WriteThrough);
            // The file is registered as owned right after it is created, so the catch block can
            // clean it up even if the first check throws.
            owner.OwnCreatedFile(archivePath);
            HttpsZipPinnedFile.Verify(archiveStream, archivePath);
            // The wrapper rejects any write past zip.ArchiveLength, so a server that sends extra
            // bytes fails during the download rather than filling the disk.
            var bounded = new ExactLengthWriteStream(archiveStream, zip.ArchiveLength);
            await Report(progress, HttpsZipStagingPhase.Downloading, 0, zip.ArchiveLength, token).ConfigureAwait(false);
            await downloader.DownloadAsync(
                new Uri(zip.Url, UriKind.Absolute),
                bounded,
                zip.ArchiveLength,
                (completed, total, ct) => Report(
                    progress,
                    HttpsZipStagingPhase.Downloading,
                    completed,
                    total,
                    ct),
                token).ConfigureAwait(false);
            // Both counters must match: a short download leaves Written below the signed length,
            // and the file's own Length confirms what actually reached the stream.
            if (bounded.Written != zip.ArchiveLength || archiveStream.Length != zip.ArchiveLength)
            {
                throw new InvalidDataException("The staged distribution archive did not match its exact signed length.");
            }
            // FlushAsync drains the FileStream buffer; Flush(true) then asks the OS to commit the
            // data to disk before the bytes are hashed.
            await archiveStream.FlushAsync(token).ConfigureAwait(false);
            archiveStream.Flush(flushToDisk: true);
            HttpsZipPinnedFile.Verify(archiveStream, archivePath);
            await Report(progress, HttpsZipStagingPhase.VerifyingArchive, 0, zip.ArchiveLength, token).ConfigureAwait(false);
            // Rewinding is required because the stream position is at the end after the download;
            // hashing from there would digest zero bytes.
            archiveStream.Position = 0;
            byte[] digest = await SHA256.HashDataAsync(archiveStream, token).ConfigureAwait(false);
            // A hex string of the wrong size decodes to an array of a different length, and
            // FixedTimeEquals returns false for that case, so the check fails.
            if (!CryptographicOperations.FixedTimeEquals(digest, Convert.FromHexString(zip.ArchiveSha256)))
            {
                throw new InvalidDataException("The distribution archive failed its signed SHA-256 identity check.");
            }
            owner.RecordVerified(archivePath, zip.ArchiveLength, zip.ArchiveSha256);
            // An archive that uses a tree mapping may contain up to 16384 entries; a file-by-file
            // mapping allows 4096.
            int maximumEntries = zip.Tree is null ? 4096 : 16384;
            HttpsZipArchiveStructure.Validate(archiveStream, maximumEntries, token);
            using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read, leaveOpen: true, StrictUtf8);
            // Raw files are counted against the same expansion budget. For example, with
            // MaximumExpandedBytes at 100 MB and 10 MB of raw files, the ZIP entries together may
            // expand to at most 90 MB.
            Dictionary<string, ZipArchiveEntry> entries = ValidateInventory(
                archive,
                zip.MaximumExpandedBytes - (zip.RawFiles?.Sum(static file => file.Length) ?? 0),
                maximumEntries);
            // Each signed mapped file must exist under the exact ordinal name with the exact
            // uncompressed length. Its hash is checked later, while the entry is copied.
            foreach (GameAdapterHttpsZipFileDefinition expected in zip.Files)
            {
                if (!entries.TryGetValue(expected.SourceRelativePath, out ZipArchiveEntry? actual) ||
                    actual.FullName != expected.SourceRelativePath ||
                    actual.Length != expected.Length)
                {
                    throw new InvalidDataException("The ZIP does not contain the exact signed mapped-file inventory.");
                }
            }
            // ToDictionary throws on a duplicate SourceRelativePath, so duplicate mappings stop
            // staging here.
            Dictionary<string, GameAdapterHttpsZipFileDefinition> mappings = zip.Files.ToDictionary(
                static file => file.SourceRelativePath,
                StringComparer.Ordinal);
            GameAdapterHttpsZipTreeDefinition? tree = zip.Tree;
            var installed = new List<GameAdapterHttpsZipFileDefinition>();
            owner.Directory("payload");
            long completedBytes = 0;
            // The extraction total covers every file entry, including unmapped ones, because every
            // entry is read through the CRC check even when it is not written.
            await Report(
                progress,
                HttpsZipStagingPhase.Extracting,
                0,
                entries.Values.Sum(static entry => entry.Length),
                token).ConfigureAwait(false);
            // Entries are processed in archive order, and each one is fully read, so the length
            // and CRC of every file entry is checked, whether it is kept or not.
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                token.ThrowIfCancellationRequested();
                if (entry.FullName.EndsWith('/'))
                {
                    continue;
                }
                GameAdapterHttpsZipFileDefinition? mapped = null;
                string? destination;
                if (tree is null)
                {
                    // Without a tree, only mapped entries get a destination; an unmapped entry is
                    // read and checked but not written.
                    mappings.TryGetValue(entry.FullName, out mapped);
                    destination = mapped is null
                        ? null
                        : owner.File("payload/" + mapped.DestinationRelativePath);
                    await ValidateAndCopyEntry(entry, mapped, destination, owner, token).ConfigureAwait(false);
                }
                else if (entry.FullName.StartsWith(tree.SourceDirectory, StringComparison.Ordinal) &&
                    entry.FullName.Length > tree.SourceDirectory.Length &&
                    !GameAdapterHttpsZipInventory.IsScript(entry.FullName))
                {
                    string relative = entry.FullName[tree.SourceDirectory.Length..];
                    destination = owner.File("payload/" + relative);
                    string entryDigest = await ValidateAndCopyEntry(entry, null, destination, owner, token)
                        .ConfigureAwait(false);
                    // Tree entries have no signed hash, so their definition is built from the hash
                    // computed during the copy.
                    mapped = new GameAdapterHttpsZipFileDefinition
                    {
                        SourceRelativePath = entry.FullName,
                        DestinationRelativePath = relative,
                        Length = entry.Length,
                        Sha256 = entryDigest,
                    };
                    installed.Add(mapped);
                }
                else
                {
                    destination = null;
                    await ValidateAndCopyEntry(entry, null, null, owner, token).ConfigureAwait(false);
                }
                if (mapped is not null)
                {
                    // A destination is set whenever mapped is non-null: both the mapped branch and
                    // the tree branch create one.
                    owner.RecordVerified(destination!, mapped.Length, mapped.Sha256);
                }
                completedBytes += entry.Length;
                await Report(
                    progress,
                    HttpsZipStagingPhase.Extracting,
                    completedBytes,
                    entries.Values.Sum(static item => item.Length),
                    token).ConfigureAwait(false);
            }
            // Raw files are downloaded after the ZIP extraction and go straight into the payload
            // folder, each checked against its own signed length and hash.
            foreach (GameAdapterHttpsRawFileDefinition raw in zip.RawFiles ?? [])
            {
                await StageRawAsync(raw, owner, progress, token).ConfigureAwait(false);
            }
            HttpsZipPinnedFile.Verify(archiveStream, archivePath);
            // Without a tree, the installed list comes from the signed inventory; with a tree, it
            // is the list built during extraction.
            IReadOnlyList<GameAdapterHttpsZipFileDefinition> gameFiles = tree is null
                ? GameAdapterHttpsZipInventory.GetInstalledFiles(zip)
                : installed;
            var files = gameFiles.ToList();
            // The runtime's expansion budget is whatever is left of MaximumExpandedBytes after the
            // game files. For example, 500 MB minus 300 MB of game files leaves 200 MB for the
            // runtime.
            if (zip.DotNetRuntime is { } runtime)
            {
                files.AddRange(await StageDotNetRuntimeAsync(
                    runtime,
                    zip.MaximumExpandedBytes - files.Sum(static file => file.Length),
                    owner,
                    progress,
                    token).ConfigureAwait(false));
            }
            // The reparse check is repeated over the whole owned root once all files are written.
            FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, owner.Root);
            var result = new HttpsZipStagedPayload(
                owner,
                manifest.PackageId,
                zip,
                files,
                package.UnsignedEnvelopeSha256,
                package.ArchiveSha256);
            // The payload is verified before the Ready report and again after it, so the tree is
            // checked once more after the caller's progress callback has run.
            await result.VerifyAsync(token).ConfigureAwait(false);
            await Report(
                progress,
                HttpsZipStagingPhase.Ready,
                result.InstalledBytes,
                result.InstalledBytes,
                token).ConfigureAwait(false);
            await result.VerifyAsync(token).ConfigureAwait(false);
            HttpsZipPinnedFile.Verify(archiveStream, archivePath);
            return result;
        }
        catch
        {
            owner.TryClean();
            throw;
        }
    }

    /// <summary>
    /// Follows the same download, length, flush and hash sequence as the main archive. The
    /// file-entry lengths are added to expansionBound, which the caller computes from what remains
    /// after the game files.
    /// </summary>
    private async Task<IReadOnlyList<GameAdapterHttpsZipFileDefinition>> StageDotNetRuntimeAsync(
        GameAdapterHttpsZipDotNetRuntimeDefinition runtime,
        long expansionBound,
        HttpsZipStageOwnership owner,
        Func<HttpsZipStagingProgress, CancellationToken, Task>? progress,
        CancellationToken token)
    {
        string archivePath = owner.File(DotNetRuntimeArchiveName);
        await using var stream = new FileStream(
            archivePath,
            FileMode.CreateNew,
            FileAccess.ReadWrite,
            FileShare.None,
            bufferSize: 64 * 1024,
            FileOptions.Asynchronous | FileOptions.WriteThrough);
        owner.OwnCreatedFile(archivePath);
        HttpsZipPinnedFile.Verify(stream, archivePath);
        var bounded = new ExactLengthWriteStream(stream, runtime.ArchiveLength);
        await Report(progress, HttpsZipStagingPhase.Downloading, 0, runtime.ArchiveLength, token)
            .ConfigureAwait(false);
        await downloader.DownloadAsync(
            new Uri(runtime.Url, UriKind.Absolute),
            bounded,
            runtime.ArchiveLength,
            (completed, total, ct) => Report(
                progress,
                HttpsZipStagingPhase.Downloading,
                completed,
                total,
                ct),
            token).ConfigureAwait(false);
        if (bounded.Written != runtime.ArchiveLength || stream.Length != runtime.ArchiveLength)
        {
            throw new InvalidDataException(
                "The .NET runtime archive did not match its exact signed length.");
        }
        await stream.FlushAsync(token).ConfigureAwait(false);
        stream.Flush(flushToDisk: true);
        HttpsZipPinnedFile.Verify(stream, archivePath);
        await Report(
            progress,
            HttpsZipStagingPhase.VerifyingArchive,
            0,
            runtime.ArchiveLength,
            token).ConfigureAwait(false);
        stream.Position = 0;
        byte[] digest = await SHA256.HashDataAsync(stream, token).ConfigureAwait(false);
        if (!CryptographicOperations.FixedTimeEquals(
            digest,
            Convert.FromHexString(runtime.ArchiveSha256)))
        {
            throw new InvalidDataException(
                "The .NET runtime archive failed its signed SHA-256 identity check.");
        }
        owner.RecordVerified(archivePath, runtime.ArchiveLength, runtime.ArchiveSha256);
        // The runtime archive always uses the 4096-entry limit, whatever the main archive's
        // mapping mode.
        HttpsZipArchiveStructure.Validate(stream, 4096, token);
        using var archive = new ZipArchive(
            stream,
            ZipArchiveMode.Read,
            leaveOpen: true,
            StrictUtf8);
        Dictionary<string, ZipArchiveEntry> entries = ValidateInventory(
            archive,
            expansionBound,
            4096);
        var installed = new List<GameAdapterHttpsZipFileDefinition>();
        long completedBytes = 0;
        long totalBytes = entries.Values.Sum(static entry => entry.Length);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            token.ThrowIfCancellationRequested();
            if (entry.FullName.EndsWith('/')) continue;
            // Script entries are read and checked but never written; every other entry is
            // installed under the "dotnet/" prefix.
            if (GameAdapterHttpsZipInventory.IsScript(entry.FullName))
            {
                await ValidateAndCopyEntry(entry, null, null, owner, token)
                    .ConfigureAwait(false);
            }
            else
            {
                // For example, the entry "host/fxr/hostfxr.dll" is written to
                // payload/dotnet/host/fxr/hostfxr.dll and recorded as
                // "dotnet/host/fxr/hostfxr.dll".
                string installedRelative = "dotnet/" + entry.FullName;
                string destination = owner.File("payload/" + installedRelative);
                string entryDigest = await ValidateAndCopyEntry(
                        entry,
                        null,
                        destination,
                        owner,
                        token)
                    .ConfigureAwait(false);
                installed.Add(new GameAdapterHttpsZipFileDefinition
                {
                    SourceRelativePath = entry.FullName,
                    DestinationRelativePath = installedRelative,
                    Length = entry.Length,
                    Sha256 = entryDigest,
                });
                owner.RecordVerified(destination, entry.Length, entryDigest);
            }
            completedBytes += entry.Length;
            await Report(
                    progress,
                    HttpsZipStagingPhase.Extracting,
                    completedBytes,
                    totalBytes,
                    token)
                .ConfigureAwait(false);
        }
        HttpsZipPinnedFile.Verify(stream, archivePath);
        return installed;
    }

    /// <summary>
    /// Downloads one raw object through DownloadRawAsync into its payload destination. It applies
    /// the same exact-length wrapper, flush, fixed-time SHA-256 comparison and ownership recording
    /// as the archives.
    /// </summary>
    private async Task StageRawAsync(GameAdapterHttpsRawFileDefinition raw,
        HttpsZipStageOwnership owner, Func<HttpsZipStagingProgress, CancellationToken, Task>? progress, CancellationToken token)
    {
        string path = owner.File("payload/" + raw.DestinationRelativePath);
        await using var output = new FileStream(path, FileMode.CreateNew,
            FileAccess.ReadWrite, FileShare.None, 64 * 1024, FileOptions.Asynchronous | FileOptions.WriteThrough);
        owner.OwnCreatedFile(path);
        HttpsZipPinnedFile.Verify(output, path);
        var bounded = new ExactLengthWriteStream(output, raw.Length);
        await Report(progress, HttpsZipStagingPhase.Downloading, 0, raw.Length, token).ConfigureAwait(false);
        await downloader.DownloadRawAsync(new Uri(raw.Url, UriKind.Absolute),
            bounded, raw.Length, (completed, total, ct) => Report(progress,
                HttpsZipStagingPhase.Downloading, completed, total, ct), token).ConfigureAwait(false);
        if (bounded.Written != raw.Length || output.Length != raw.Length)
            throw new InvalidDataException("A raw distribution object did not match its exact signed length.");
        await output.FlushAsync(token).ConfigureAwait(false);
        // The stream is rewound after the flush so that the hash covers the whole downloaded file.
        output.Flush(flushToDisk: true); HttpsZipPinnedFile.Verify(output, path); output.Position = 0;
        byte[] digest = await SHA256.HashDataAsync(output, token).ConfigureAwait(false);
        if (!CryptographicOperations.FixedTimeEquals(digest, Convert.FromHexString(raw.Sha256)))
            throw new InvalidDataException("A raw distribution object failed its signed SHA-256 identity check.");
        HttpsZipPinnedFile.Verify(output, path);
        owner.RecordVerified(path, raw.Length, raw.Sha256);
    }

    /// <summary>
    /// Checks every entry in one pass and returns only the file entries, keyed by their exact
    /// ordinal name; directory entries are checked but left out. It then runs a second pass over
    /// all path prefixes.
    /// </summary>
    private static Dictionary<string, ZipArchiveEntry> ValidateInventory(
        ZipArchive archive,
        long expansionBound,
        int maximumEntries)
    {
        // Both an empty archive and one with more than maximumEntries entries are rejected.
        if (archive.Entries.Count < 1 || archive.Entries.Count > maximumEntries)
        {
            throw new InvalidDataException("The distribution ZIP entry count exceeded its bound.");
        }
        // The comparer ignores case, so two names that differ only in casing count as duplicates.
        // The stored logical value keeps the first spelling for the prefix pass.
        var seen = new Dictionary<string, (bool directory, string logical)>(StringComparer.OrdinalIgnoreCase);
        var files = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
        long totalExpanded = 0;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            bool directory = entry.FullName.EndsWith('/');
            // A directory entry's trailing slash is removed, so "data/" and a file named "data"
            // collide in seen.
            string logical = directory ? entry.FullName[..^1] : entry.FullName;
            ValidateArchivePath(logical);
            // In a ZIP entry, the upper 16 bits of the external attributes hold a Unix file mode.
            // The mode's type bits must be unset, or else match the directory type for a directory
            // entry and the regular-file type for a file entry.
            uint attributes = unchecked((uint)entry.ExternalAttributes);
            uint mode = (attributes >> 16) & 0xF000;
            // Any entry that has either of these two low attribute bits set is rejected outright.
            bool unsafeReparseHint = (attributes & 0x0000_0440) != 0;
            if ((mode != 0 && mode != (directory ? 0x4000 : 0x8000)) ||
                unsafeReparseHint ||
                ((attributes & 0x10) != 0 && !directory) ||
                !seen.TryAdd(logical, (directory, logical)) ||
                entry.Length < 0 ||
                entry.Length > expansionBound ||
                entry.CompressedLength < 0 ||
                (directory && (entry.Length != 0 || entry.Crc32 != 0 || entry.CompressedLength != 0)) ||
                entry.Length > Math.Max(1, entry.CompressedLength) * 250 ||
                (totalExpanded = checked(totalExpanded + entry.Length)) > expansionBound)
            {
                throw new InvalidDataException("The distribution ZIP contains links, duplicate paths or unsafe expansion.");
            }
            if (!directory)
            {
                files.Add(logical, entry);
            }
        }
        var implicitDirectories = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // For a path such as "a/b/c.txt", both "a" and "a/b" are checked. Each must not be a file,
        // must match the spelling of any explicit directory entry, and must be spelled the same
        // way as every other path that passes through it.
        foreach (KeyValuePair<string, (bool directory, string logical)> item in seen)
        {
            string[] parts = item.Key.Split('/');
            for (int count = 1; count < parts.Length; count++)
            {
                string prefix = string.Join('/', parts.Take(count));
                if ((seen.TryGetValue(prefix, out (bool directory, string logical) existing) &&
                        (!existing.directory || existing.logical != prefix)) ||
                    (implicitDirectories.TryGetValue(prefix, out string? spelling) && spelling != prefix))
                {
                    throw new InvalidDataException("The distribution ZIP has file/directory prefix or casing collisions.");
                }
                // The prefix is recorded, so a later path that passes through the same directory
                // with different casing fails the spelling check.
                implicitDirectories[prefix] = prefix;
            }
        }
        return files;
    }

    private static void ValidateArchivePath(string path)
    {
        if (!GameAdapterHttpsZipInventory.IsCanonicalArchivePath(path))
        {
            throw new InvalidDataException(
                "The distribution ZIP contains a noncanonical Windows-relative path.");
        }
    }

    /// <summary>
    /// Streams one entry through the CRC-32 and SHA-256 checks, and writes it to destination when
    /// one is given. Returns the lowercase hex SHA-256 of the entry's bytes. Passing no destination
    /// still reads and checks the entry fully.
    /// </summary>
    private static async Task<string> ValidateAndCopyEntry(
        ZipArchiveEntry entry,
        GameAdapterHttpsZipFileDefinition? mapped,
        string? destination,
        HttpsZipStageOwnership owner,
        CancellationToken token)
    {
        await using Stream input = entry.Open();
        await using var output = destination is null
            ? null
            : new FileStream(
                destination,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 64 * 1024,
                FileOptions.Asynchronous | FileOptions.WriteThrough);
        if (output is not null)
        {
            // Ownership is taken before the first check, so a destination that fails still gets
            // cleaned up.
            owner.OwnCreatedFile(destination!);
            HttpsZipPinnedFile.Verify(output, destination);
        }
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[64 * 1024];
        long total = 0;
        // Uses the standard reflected CRC-32: the register starts at all ones and the result is
        // inverted before it is compared with the entry's stored CRC.
        uint crc = uint.MaxValue;
        while (true)
        {
            int count = await input.ReadAsync(buffer, token).ConfigureAwait(false);
            if (count == 0) break;
            total += count;
            // The read stops as soon as the data passes the declared length, rather than after the
            // whole stream has been decompressed.
            if (total > entry.Length)
            {
                throw new InvalidDataException("The ZIP entry exceeded its declared expansion.");
            }
            for (int i = 0; i < count; i++)
            {
                crc = CrcTable[(int)(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
            }
            hash.AppendData(buffer, 0, count);
            if (output is not null)
            {
                await output.WriteAsync(buffer.AsMemory(0, count), token).ConfigureAwait(false);
            }
        }
        byte[] digest = hash.GetHashAndReset();
        // A short entry fails the total check here. Mapped entries must also match the signed
        // length and hash, compared in fixed time.
        if (total != entry.Length || ~crc != entry.Crc32 ||
            (mapped is not null && (total != mapped.Length ||
                !CryptographicOperations.FixedTimeEquals(digest, Convert.FromHexString(mapped.Sha256)))))
        {
            throw new InvalidDataException("The ZIP entry failed its complete length, CRC or mapped SHA-256 check.");
        }
        if (output is not null)
        {
            await output.FlushAsync(token).ConfigureAwait(false);
            output.Flush(flushToDisk: true);
            HttpsZipPinnedFile.Verify(output, destination);
        }
        return Convert.ToHexStringLower(digest);
    }

    /// <summary>
    /// A write-only forwarding stream that counts bytes and refuses any write that would push the
    /// total past maximum. Its Length and Position report the count so far.
    /// </summary>
    private sealed class ExactLengthWriteStream(Stream output, long maximum) : Stream
    {
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => Written;
        public override long Position
        {
            get => Written;
            set => throw new NotSupportedException();
        }
        internal long Written { get; private set; }

        public override void Flush() => output.Flush();
        public override Task FlushAsync(CancellationToken token) => output.FlushAsync(token);
        public override void Write(byte[] buffer, int offset, int count)
        {
            Reserve(count); output.Write(buffer, offset, count);
        }
        public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken token = default)
        {
            Reserve(buffer.Length); await output.WriteAsync(buffer, token).ConfigureAwait(false);
        }
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token)
            => WriteAsync(buffer.AsMemory(offset, count), token).AsTask();
        private void Reserve(int count)
        {
            // The test is written as Written > maximum - count, which avoids overflow. For
            // example, with maximum 100 and Written 90, a write of 20 throws because 90 > 80.
            if (count < 0 || Written > maximum - count) throw new InvalidDataException("The distribution downloader exceeded its exact staging bound.");
            Written += count;
        }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }

    /// <summary>
    /// Wraps the values into one HttpsZipStagingProgress; with no callback, it returns a completed
    /// task, so callers can always await it.
    /// </summary>
    private static Task Report(
        Func<HttpsZipStagingProgress, CancellationToken, Task>? progress,
        HttpsZipStagingPhase phase,
        long completed,
        long total,
        CancellationToken token)
        => progress?.Invoke(new HttpsZipStagingProgress(phase, completed, total), token)
            ?? Task.CompletedTask;

    /// <summary>
    /// Builds the byte-wise lookup table for the reflected CRC-32 polynomial 0xEDB88320 used by
    /// ZIP, shifting each index through eight bits.
    /// </summary>
    private static uint[] BuildCrcTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < table.Length; i++)
        {
            uint value = i;
            for (int bit = 0; bit < 8; bit++)
            {
                value = (value >> 1) ^ ((value & 1) != 0 ? 0xEDB88320u : 0);
            }
            table[i] = value;
        }
        return table;
    }
}
