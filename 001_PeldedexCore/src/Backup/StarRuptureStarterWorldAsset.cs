/*
 * Checks a StarRupture starter world ZIP in layers before anything uses it. First come the size
 * bounds, then a byte-level parse of the ZIP layout that also gathers each entry's
 * central-directory CRC. A ZipArchive pass then checks names, attributes, sizes, compression
 * ratio, exact payload length and CRC, and the last step is
 * StarRuptureSaveBackupStore.ValidateStarterWorldContainer. Validate goes through a shared
 * ValidationMemo, so identical bytes validated before return the cached selection. Any failure
 * throws and leaves nothing cached.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Peldedex.Core.Backup;

public static class StarRuptureStarterWorldAsset
{
    public const string ArchivePath = "assets/starrupture-starter-world.zip";
    public const string MediaType = "application/zip";
    public const int MaximumArchiveBytes = 256 * 1024;
    public const int MaximumNestedUncompressedBytes = 512 * 1024;
    public const int MaximumSaveExpansionBytes = 8 * 1024 * 1024;

    /// <summary>
    /// A selection is stored only after ValidateUncached returns, so an archive that throws is
    /// validated again on every call.
    /// </summary>
    private static readonly ValidationMemo SuccessfulValidation = new(
        static bytes => ValidateUncached(bytes));

    public static StarRuptureSaveSelection Validate(ReadOnlySpan<byte> bytes) =>
        SuccessfulValidation.Validate(bytes);

    internal static StarRuptureSaveSelection ValidateUncached(
        ReadOnlySpan<byte> bytes)
    {
        // 22 bytes is the end-of-central-directory record with no comment, which
        // ValidateZipStructure reads at Length - 22, so shorter input would read out of range.
        if (bytes.Length < 22 || bytes.Length > MaximumArchiveBytes)
        {
            throw new InvalidDataException(
                "The StarRupture starter asset exceeds its bounded ZIP size.");
        }

        // The CRCs come back in central-directory order, and the loop below pairs them with
        // archive.Entries by position through crcIndex.
        var expectedCrcs = ValidateZipStructure(bytes);
        using var stream = new MemoryStream(bytes.ToArray(), false);
        using var archive = new ZipArchive(
            stream,
            ZipArchiveMode.Read,
            true,
            new UTF8Encoding(false, true));

        if (archive.Entries.Count is < 2 or > 3)
        {
            throw new InvalidDataException(
                "The starter must contain exactly one paired slot and an optional native index.");
        }

        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var totalUncompressed = 0L;
        var crcIndex = 0;
        foreach (var entry in archive.Entries)
        {
            var full = entry.FullName;
            // The upper 16 bits of the external attributes hold a Unix mode; masking with 0xF000
            // keeps the file type, where 0x8000 is a regular file and 0 means no Unix type was
            // recorded.
            var unixType = ((uint)entry.ExternalAttributes >> 16) &
                0xF000;
            var parts = full.Split('/');
            // Accepts only SaveGames/<slot>/<name>.sav or .met; for example
            // "SaveGames/Slot_1/Auto.sav" splits into slot "Slot_1" and, after cutting the
            // 4-character extension, name "Auto".
            var safeLoose = parts is
            [
                "SaveGames",
                var slot,
                var metadata
            ] &&
                    SafeName(slot) &&
                    (metadata.EndsWith(".sav", StringComparison.Ordinal) ||
                        metadata.EndsWith(
                            ".met",
                            StringComparison.Ordinal)) &&
                    SafeName(metadata[..^4]);
            // This exact path is the only entry allowed outside the slot pattern.
            var gcResource = full == "SaveGames/SaveData.dat";
            // Caps expansion at 40 times the compressed size, so 100 compressed bytes may expand
            // to at most 4,000. The checked running total stops the whole archive at 512 KiB.
            if (!paths.Add(full) ||
                (!gcResource && !safeLoose) ||
                (unixType != 0 && unixType != 0x8000) ||
                (entry.ExternalAttributes & (int)(FileAttributes.Directory |
                    FileAttributes.ReparsePoint)) != 0 ||
                entry.Length is < 1 or > 256 * 1024 ||
                entry.CompressedLength <= 0 ||
                entry.Length > entry.CompressedLength * 40 ||
                (totalUncompressed = checked(
                        totalUncompressed + entry.Length)) >
                    MaximumNestedUncompressedBytes)
            {
                throw new InvalidDataException(
                    "The starter contains unsafe, duplicate, extra, oversized or noncanonical world-only entries.");
            }
            using var stored = entry.Open();
            var payload = new byte[checked((int)entry.Length)];
            // Reading exactly Length bytes and then demanding end of stream rejects data that is
            // shorter or longer than the header claims, before the CRC is compared.
            if (stored.ReadAtLeast(
                    payload,
                    payload.Length,
                    false) != payload.Length ||
                stored.ReadByte() != -1 ||
                Crc32(payload) != expectedCrcs[crcIndex++])
            {
                throw new InvalidDataException(
                    "The starter ZIP entry length or CRC is invalid.");
            }
            if (full.EndsWith(".sav", StringComparison.Ordinal))
            {
                // The first four bytes of a .sav are read as a little-endian declared inner size,
                // which must lie between 1 byte and 8 MiB.
                if (payload.Length < 4 ||
                    BinaryPrimitives
                            .ReadUInt32LittleEndian(payload) is < 1 or >
                        MaximumSaveExpansionBytes)
                {
                    throw new InvalidDataException(
                        "The starter save's declared inner expansion exceeds its bound.");
                }
            }
        }
        // The archive was opened with leaveOpen set to true, so the same stream is rewound and
        // handed to the container check.
        stream.Position = 0;
        return StarRuptureSaveBackupStore.ValidateStarterWorldContainer(stream);
    }

    /// <summary>
    /// A most-recently-used cache of successful results, limited both to 4 entries and to about 1
    /// MiB of estimated cost, with every read and write under _gate.
    /// </summary>
    internal sealed class ValidationMemo
    {
        internal const int MaximumEntries = 4;
        internal const int MaximumBytes = 1024 * 1024;
        private readonly object _gate = new();
        private readonly LinkedList<Entry> _entries = new();
        private readonly Func<byte[], StarRuptureSaveSelection>
            _validateUncached;
        private int _cachedBytes;

        public ValidationMemo(
            Func<byte[], StarRuptureSaveSelection> validate) =>
            _validateUncached = validate;
        internal int Count
        {
            get { lock (_gate) return _entries.Count; }
        }
        internal int CachedBytes
        {
            get { lock (_gate) return _cachedBytes; }
        }
        internal StarRuptureSaveSelection Validate(
            ReadOnlySpan<byte> bytes)
        {
            // This repeats the archive bounds so that out-of-range input is rejected before it is
            // copied, hashed or cached.
            if (bytes.Length < 22 ||
                bytes.Length > MaximumArchiveBytes)
            {
                throw new InvalidDataException(
                    "The StarRupture starter asset exceeds its bounded ZIP size.");
            }
            // The cache keeps its own copy, so later changes to the caller's memory cannot alter a
            // stored key.
            var copy = bytes.ToArray();
            var hash = SHA256.HashData(copy);
            lock (_gate)
            {
                for (var node = _entries.First; node is not null;
                    node = node.Next)
                {
                    // The hash is only a fast filter; the full byte comparison decides the match,
                    // so two inputs with equal hashes cannot share a result.
                    if (CryptographicOperations.FixedTimeEquals(
                            hash,
                            node.Value.Hash) &&
                        copy.AsSpan().SequenceEqual(node.Value.Bytes))
                    {
                        // Moving the hit to the front keeps the list ordered from most to least
                        // recently used, so eviction from the tail drops the stalest entry.
                        _entries.Remove(node);
                        _entries.AddFirst(node);
                        return node.Value.Selection;
                    }
                }
                // Validation runs while the lock is held, so concurrent callers wait, and an
                // exception leaves the list and _cachedBytes unchanged.
                var selection = _validateUncached(copy);
                // Estimates memory as archive bytes plus the 32-byte hash plus 2 bytes per name
                // character. A 10,000-byte archive with names of 5 and 8 characters costs 10,000 +
                // 32 + 26 = 10,058.
                var cost = checked(copy.Length + hash.Length +
                    2 * (selection.SessionName.Length +
                        selection.SaveGameName.Length));
                _entries.AddFirst(
                    new Entry(copy, hash, selection, cost));
                _cachedBytes += cost;
                while (_entries.Count > MaximumEntries ||
                    _cachedBytes > MaximumBytes)
                {
                    var evicted = _entries.Last!;
                    _cachedBytes -= evicted.Value.Cost;
                    _entries.RemoveLast();
                }
                return selection;
            }
        }
        private sealed record Entry(
            byte[] Bytes,
            byte[] Hash,
            StarRuptureSaveSelection Selection,
            int Cost);
    }

    /// <summary>
    /// Allows 1 to 64 characters, each an ASCII letter, digit, underscore or hyphen.
    /// </summary>
    private static bool SafeName(string name) =>
        name.Length is >= 1 and <= 64 &&
            name is not "." and not ".." &&
            name.All(character =>
                    character is >= 'A' and <= 'Z' or
                        >= 'a' and <= 'z' or
                        >= '0' and <= '9' or '_' or '-');

    /// <summary>
    /// Requires a canonical layout: local headers packed back to back from offset 0, the central
    /// directory directly before the end record, and no gaps, extra fields, comments or data
    /// descriptors anywhere.
    /// </summary>
    private static uint[] ValidateZipStructure(ReadOnlySpan<byte> bytes)
    {
        ushort U16(ReadOnlySpan<byte> value, int offset) =>
            BinaryPrimitives.ReadUInt16LittleEndian(value[offset..]);
        uint U32(ReadOnlySpan<byte> value, int offset) =>
            BinaryPrimitives.ReadUInt32LittleEndian(value[offset..]);
        void Invalid()
        {
            throw new InvalidDataException(
                "The starter ZIP has noncanonical or hidden archive structure.");
        }

        var eocd = bytes.Length - 22;
        // Checks the end-record signature, requires disk numbers of 0, a per-disk entry count
        // equal to the total, 2 or 3 entries and no archive comment.
        if (U32(bytes, eocd) != 0x06054B50 ||
            U16(bytes, eocd + 4) != 0 ||
            U16(bytes, eocd + 6) != 0 ||
            U16(bytes, eocd + 8) != U16(bytes, eocd + 10) ||
            U16(bytes, eocd + 10) is < 2 or > 3 ||
            U16(bytes, eocd + 20) != 0)
        {
            Invalid();
        }
        var centralSize = U32(bytes, eocd + 12);
        var centralOffset = U32(bytes, eocd + 16);
        // The central directory has to end exactly where the end record begins.
        if (centralOffset > eocd ||
            centralOffset + centralSize != eocd)
        {
            Invalid();
        }

        var central = checked((int)centralOffset);
        var local = 0;
        var crcs = new uint[U16(bytes, eocd + 10)];
        for (var index = 0; index < U16(bytes, eocd + 10); index++)
        {
            if (central > eocd - 46 ||
                U32(bytes, central) != 0x02014B50)
            {
                Invalid();
            }
            var flags = U16(bytes, central + 8);
            var method = U16(bytes, central + 10);
            crcs[index] = U32(bytes, central + 16);
            var compressed = U32(bytes, central + 20);
            var uncompressed = U32(bytes, central + 24);
            var nameLength = U16(bytes, central + 28);
            var extraLength = U16(bytes, central + 30);
            var commentLength = U16(bytes, central + 32);
            var localOffset = U32(bytes, central + 42);
            // Only the UTF-8 name flag is allowed, the method must be stored or deflate, and the
            // entry must start on disk 0. Each local offset has to equal the running cursor, which
            // rules out hidden bytes between entries.
            if ((flags & ~0x0800) != 0 ||
                method is not 0 and not 8 ||
                nameLength is < 1 or > 160 ||
                extraLength != 0 ||
                commentLength != 0 ||
                U16(bytes, central + 34) != 0 ||
                compressed is < 1 or > 256 * 1024 ||
                uncompressed is < 1 or > 262144 ||
                central + 46 + nameLength > eocd ||
                localOffset != local ||
                local > (int)(centralOffset - 30))
            {
                Invalid();
            }
            // The local header must repeat the central entry's flags, method, CRC, sizes and name
            // length, and it may have no extra field.
            if (U32(bytes, local) != 0x04034B50 ||
                U16(bytes, local + 6) != flags ||
                U16(bytes, local + 8) != method ||
                U32(bytes, local + 14) != U32(bytes, central + 16) ||
                U32(bytes, local + 18) != compressed ||
                U32(bytes, local + 22) != uncompressed ||
                U16(bytes, local + 26) != nameLength ||
                U16(bytes, local + 28) != 0)
            {
                Invalid();
            }
            // A local header is 30 fixed bytes followed by the name, and the compressed data comes
            // directly after it.
            var next = local + 30 + nameLength;
            if (next + compressed > centralOffset ||
                !bytes.Slice(local + 30, nameLength).SequenceEqual(
                        bytes.Slice(central + 46, nameLength)))
            {
                Invalid();
            }
            // An entry at offset 0 with a 20-byte name and 100 compressed bytes moves the cursor
            // to 30 + 20 + 100 = 150.
            local = checked(next + (int)compressed);
            central += 46 + nameLength;
        }
        // Both cursors must land exactly on their boundaries, so nothing unlisted can sit in the
        // data or directory area.
        if (local != centralOffset || central != eocd)
        {
            Invalid();
        }
        return crcs;
    }

    /// <summary>
    /// A bitwise CRC-32 using the reflected polynomial 0xEDB88320, starting from all ones and
    /// inverted at the end, as ZIP uses.
    /// </summary>
    private static uint Crc32(ReadOnlySpan<byte> bytes)
    {
        var crc = uint.MaxValue;
        foreach (var value in bytes)
        {
            crc ^= value;
            for (var bit = 0; bit < 8; bit++)
            {
                // Negating the low bit gives either all ones or zero, so the polynomial is XORed
                // in only when the shifted-out bit was 1, with no branch.
                crc = (crc >> 1) ^ (unchecked((uint)(-(int)(crc & 1u))) &
                    0xEDB88320u);
            }
        }
        return ~crc;
    }
}
