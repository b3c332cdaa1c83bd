/*
 * Checks a size-limited ZIP that holds a StarRupture starter world and returns the save selection
 * it describes. Public Validate goes through a small least-recently-used memo, which calls
 * ValidateUncached only when the same bytes are not already cached. ValidateUncached first walks
 * the raw ZIP headers itself to reject any hidden or noncanonical layout and collect the
 * central-directory CRCs. It then re-reads every entry through ZipArchive, checking names,
 * attributes, sizes, compression ratio and CRC. Finally it passes the rewound stream to
 * StarRuptureSaveBackupStore.ValidateStarterWorldContainer; any rejection throws
 * InvalidDataException.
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
    public const int MaximumArchiveBytes = 262_144;
    public const int MaximumNestedUncompressedBytes = 524_288;
    public const int MaximumSaveExpansionBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Only successful results are memoized: when the delegate throws, the exception leaves the
    /// memo before anything is added.
    /// </summary>
    private static readonly ValidationMemo SuccessfulValidation = new(static bytes => ValidateUncached(bytes.AsSpan()));

    public static StarRuptureSaveSelection Validate(ReadOnlySpan<byte> bytes) => SuccessfulValidation.Validate(bytes);

    internal sealed class ValidationMemo
    {
        internal const int MaximumEntries = 4;
        internal const int MaximumBytes = 1_048_576;
        private readonly Func<byte[], StarRuptureSaveSelection> validate;
        private readonly object gate = new();
        private readonly LinkedList<Entry> entries = new();
        private int cachedBytes;

        public ValidationMemo(Func<byte[], StarRuptureSaveSelection> validate) => this.validate = validate;

        internal int Count
        {
            get
            {
                lock (this.gate)
                {
                    return this.entries.Count;
                }
            }
        }

        internal int CachedBytes
        {
            get
            {
                lock (this.gate)
                {
                    return this.cachedBytes;
                }
            }
        }

        internal StarRuptureSaveSelection Validate(ReadOnlySpan<byte> bytes)
        {
            // 22 bytes is the smallest end-of-central-directory record, so a shorter input cannot
            // be a ZIP at all.
            if (bytes.Length < 22 || bytes.Length > MaximumArchiveBytes)
            {
                throw new InvalidDataException("The StarRupture starter asset exceeds its bounded ZIP size.");
            }

            // The span is copied so the cache can keep the bytes and the validator can read them
            // after this call returns.
            var snapshot = bytes.ToArray();
            var hash = SHA256.HashData(snapshot);
            lock (this.gate)
            {
                for (var node = this.entries.First; node is not null; node = node.Next)
                {
                    // A matching SHA-256 alone is not accepted; the full byte comparison means a
                    // hash collision can never return another archive's selection.
                    if (!CryptographicOperations.FixedTimeEquals(hash, node.Value.Hash)
                        || !snapshot.AsSpan().SequenceEqual(node.Value.Bytes))
                    {
                        continue;
                    }

                    // A hit moves its node to the front, so the tail is always the least recently
                    // used entry.
                    this.entries.Remove(node);
                    this.entries.AddFirst(node);
                    return node.Value.Selection;
                }

                // Validation runs inside the lock, so concurrent callers are serialized and a
                // given archive is validated at most once while it stays cached.
                var selection = this.validate(snapshot);
                // Cost counts the archive, the 32-byte hash and two bytes per name character; for
                // example, a 1000-byte archive with names of 5 and 8 characters costs 1000 + 32 +
                // 26 = 1058.
                var cost = checked(snapshot.Length + hash.Length + (2 * (selection.SessionName.Length + selection.SaveGameName.Length)));
                this.entries.AddFirst(new Entry(snapshot, hash, selection, cost));
                this.cachedBytes += cost;
                // Evicts from the tail until at most four entries and at most 1 MiB of estimated
                // cost remain.
                while (this.entries.Count > MaximumEntries || this.cachedBytes > MaximumBytes)
                {
                    var eldest = this.entries.Last!;
                    this.cachedBytes -= eldest.Value.Cost;
                    this.entries.RemoveLast();
                }

                return selection;
            }
        }

        private sealed record Entry(byte[] Bytes, byte[] Hash, StarRuptureSaveSelection Selection, int Cost);
    }

    internal static StarRuptureSaveSelection ValidateUncached(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 22 || bytes.Length > MaximumArchiveBytes)
        {
            throw new InvalidDataException("The StarRupture starter asset exceeds its bounded ZIP size.");
        }

        // The hand-parsed structure check runs before ZipArchive sees the bytes and returns the
        // CRCs in central-directory order.
        var expectedCrcs = ValidateZipStructure(bytes);
        using var source = new MemoryStream(bytes.ToArray(), writable: false);
        // The strict UTF8Encoding throws on invalid byte sequences in entry names instead of
        // replacing them.
        using var archive = new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: true, new UTF8Encoding(false, true));
        if (archive.Entries.Count is < 2 or > 3)
        {
            throw new InvalidDataException("The starter must contain exactly one paired slot and an optional native index.");
        }

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        var crcIndex = 0;
        foreach (var entry in archive.Entries)
        {
            var name = entry.FullName;
            var attributes = unchecked((uint)entry.ExternalAttributes);
            // The upper 16 bits of the external attributes hold a Unix mode; only type 0 (none
            // recorded) or 0x8000 (regular file) passes.
            var fileType = attributes >> 16 & 0xf000;
            var parts = name.Split('/');
            var native = name == "SaveGames/SaveData.dat";
            // A slot entry must be exactly SaveGames/<safe name>/<safe name>.sav or .met; the only
            // other accepted path is SaveGames/SaveData.dat.
            var slot = parts.Length == 3 && parts[0] == "SaveGames" && SafeName(parts[1])
                && (parts[2].EndsWith(".sav", StringComparison.Ordinal)
                    || parts[2].EndsWith(".met", StringComparison.Ordinal))
                && SafeName(parts[2][..^4]);
            // Because of short-circuiting, the running total grows only for entries that passed
            // every earlier check. Rejected entries also include those with attribute bit 0x10 or
            // 0x400 set, and those whose uncompressed size is more than 40 times the compressed
            // size.
            if (!names.Add(name) || (!native && !slot) ||
                fileType is not (0u or 0x8000u) || (attributes & 0x410u) != 0 || entry.Length is < 1 or > 262_144 ||
                entry.CompressedLength <= 0 || entry.Length > entry.CompressedLength * 40 ||
                (total += entry.Length) > MaximumNestedUncompressedBytes)
            {
                throw new InvalidDataException("The starter contains unsafe, duplicate, extra, oversized or noncanonical world-only entries.");
            }

            using var structural = entry.Open();
            var bytesRead = new byte[checked((int)entry.Length)];
            // Reads exactly the declared length, requires end of stream right after it, and
            // compares an independently computed CRC with the central record at the same position.
            if (structural.ReadAtLeast(bytesRead, bytesRead.Length, false) != bytesRead.Length
                || structural.ReadByte() != -1 || Crc32(bytesRead) != expectedCrcs[crcIndex++])
            {
                throw new InvalidDataException("The starter ZIP entry length or CRC is invalid.");
            }

            // A .sav file's first four bytes, read little-endian, declare its inner expansion
            // size, which must be between 1 byte and 8 MiB.
            if (name.EndsWith(".sav", StringComparison.Ordinal) && (bytesRead.Length < 4
                || BinaryPrimitives.ReadUInt32LittleEndian(bytesRead) is < 1 or > MaximumSaveExpansionBytes))
            {
                throw new InvalidDataException("The starter save's declared inner expansion exceeds its bound.");
            }
        }

        // The archive was opened with leaveOpen, so the same stream is rewound and read again by
        // the container validator.
        source.Position = 0;
        return StarRuptureSaveBackupStore.ValidateStarterWorldContainer(source);
    }

    /// <summary>
    /// Allows 1 to 64 ASCII letters, digits, underscores or hyphens; for example, "Slot_1" passes
    /// and "my save" fails.
    /// </summary>
    private static bool SafeName(string name) => name.Length is >= 1 and <= 64
        && name is not "." and not ".." && name.All(static character => character is >= 'A' and <= 'Z'
            or >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-');

    /// <summary>
    /// Requires the end record at the very end with no archive comment, on a single disk, with two
    /// or three entries. The central directory must end exactly where that record begins. Local and
    /// central headers are walked in step, so entries must be contiguous from offset 0 and leave no
    /// unaccounted bytes.
    /// </summary>
    private static uint[] ValidateZipStructure(ReadOnlySpan<byte> bytes)
    {
        static ushort U16(ReadOnlySpan<byte> value, int offset) => BinaryPrimitives.ReadUInt16LittleEndian(value[offset..]);
        static uint U32(ReadOnlySpan<byte> value, int offset) => BinaryPrimitives.ReadUInt32LittleEndian(value[offset..]);
        static void Invalid() => throw new InvalidDataException("The starter ZIP has noncanonical or hidden archive structure.");
        var eocd = bytes.Length - 22;
        if (U32(bytes, eocd) != 0x06054b50 || U16(bytes, eocd + 4) != 0 || U16(bytes, eocd + 6) != 0
            || U16(bytes, eocd + 8) != U16(bytes, eocd + 10) || U16(bytes, eocd + 10) is < 2 or > 3 || U16(bytes, eocd + 20) != 0)
        {
            Invalid();
        }

        var centralSize = U32(bytes, eocd + 12);
        var centralOffset = U32(bytes, eocd + 16);
        if (centralOffset > eocd || (long)centralOffset + centralSize != eocd)
        {
            Invalid();
        }

        var central = checked((int)centralOffset);
        var local = 0;
        var expectedCrcs = new uint[U16(bytes, eocd + 10)];
        for (var index = 0; index < U16(bytes, eocd + 10); index++)
        {
            if (central > eocd - 46 || U32(bytes, central) != 0x02014b50)
            {
                Invalid();
            }

            var flags = U16(bytes, central + 8);
            var method = U16(bytes, central + 10);
            expectedCrcs[index] = U32(bytes, central + 16);
            var compressed = U32(bytes, central + 20);
            var uncompressed = U32(bytes, central + 24);
            var nameLength = U16(bytes, central + 28);
            var extraLength = U16(bytes, central + 30);
            var commentLength = U16(bytes, central + 32);
            var localOffset = U32(bytes, central + 42);
            // Only flag bit 11 (UTF-8 names) is allowed, with stored or deflate methods, no extra
            // fields or comments, and each local header starting where the previous entry's data
            // ended.
            if ((flags & ~0x0800) != 0 || method is not (0 or 8) || nameLength is < 1 or > 160
                || extraLength != 0 || commentLength != 0 || U16(bytes, central + 34) != 0
                || compressed is < 1 or > 262_144 || uncompressed is < 1 or > 262_144
                || checked(central + 46 + nameLength) > eocd || localOffset != local || local > unchecked((int)(centralOffset - 30)))
            {
                Invalid();
            }

            // The local header must repeat the central record's flags, method, CRC, sizes and name
            // length, and must have no extra field.
            if (U32(bytes, local) != 0x04034b50 || U16(bytes, local + 6) != flags || U16(bytes, local + 8) != method
                || U32(bytes, local + 14) != U32(bytes, central + 16) || U32(bytes, local + 18) != compressed
                || U32(bytes, local + 22) != uncompressed || U16(bytes, local + 26) != nameLength || U16(bytes, local + 28) != 0)
            {
                Invalid();
            }

            var localNameStart = local + 30;
            var dataStart = localNameStart + nameLength;
            if ((long)dataStart + compressed > centralOffset
                || !bytes.Slice(localNameStart, nameLength).SequenceEqual(bytes.Slice(central + 46, nameLength)))
            {
                Invalid();
            }

            local = checked(dataStart + (int)compressed);
            central = checked(central + 46 + nameLength);
        }

        // Both cursors must land exactly on their region boundaries, which leaves no room for
        // padding or hidden data between records.
        if (local != centralOffset || central != eocd)
        {
            Invalid();
        }

        return expectedCrcs;
    }

    /// <summary>
    /// Bitwise CRC-32 using the reflected ZIP polynomial, an all-ones start and a final inversion;
    /// for example, "123456789" gives 0xCBF43926.
    /// </summary>
    private static uint Crc32(ReadOnlySpan<byte> bytes)
    {
        uint value = 0xffffffff;
        foreach (var item in bytes)
        {
            value ^= item;
            for (var bit = 0; bit < 8; bit++)
            {
                value = value >> 1 ^ ((value & 1) == 0 ? 0u : 0xedb88320u);
            }
        }
        return ~value;
    }
}
