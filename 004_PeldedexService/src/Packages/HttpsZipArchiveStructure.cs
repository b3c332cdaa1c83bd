/*
 * Checks a ZIP archive's end record and central directory by hand, reading only the stream's tail
 * and the directory region. It finds the end record by scanning backwards and checks its fields
 * against single-disk, non-ZIP64 limits. It then walks the central headers one by one and restores
 * the stream position only when every check passes.
 */
using System.Buffers.Binary;

namespace Peldedex.Service.Packages;

/// <summary>
/// Checks the raw ZIP layout before ZipArchive parses it: one end record, a single disk, no ZIP64,
/// an entry count within the bound and a central directory of exactly that many headers lying
/// inside the archive. The stream position is put back afterwards.
/// </summary>
internal static class HttpsZipArchiveStructure
{
    private const uint EndSignature = 0x06054b50;
    private const uint CentralSignature = 0x02014b50;
    private const int EndLength = 22;

    internal static void Validate(Stream archive, int maximumEntries, CancellationToken token)
    {
        long start = archive.Position;
        long length = archive.Length;
        if (length < EndLength)
        {
            throw new InvalidDataException("The archive is too short to be a ZIP file.");
        }

        // The end record is 22 bytes plus a comment of up to 65,535 bytes, so it lies in the last
        // 65,557 bytes; shorter files are read whole.
        int tailLength = (int)Math.Min(length, EndLength + ushort.MaxValue);
        byte[] tail = new byte[tailLength];
        archive.Position = length - tailLength;
        archive.ReadExactly(tail);
        int end = -1;
        // Scanning backwards from the last possible start takes the record nearest the end, and a
        // candidate counts only when its comment length makes it end exactly at the file's end.
        // For a 100-byte archive with no comment, the record is at tail index 78: 78 + 22 + 0 =
        // 100.
        for (int i = tailLength - EndLength; i >= 0; i--)
        {
            if (BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(i)) == EndSignature
                && i + EndLength + BinaryPrimitives.ReadUInt16LittleEndian(tail.AsSpan(i + 20)) == tailLength)
            {
                end = i;
                break;
            }
        }

        if (end < 0)
        {
            throw new InvalidDataException("The archive has no ZIP end-of-central-directory record.");
        }

        ReadOnlySpan<byte> record = tail.AsSpan(end, EndLength);
        ushort disk = BinaryPrimitives.ReadUInt16LittleEndian(record[4..]);
        ushort directoryDisk = BinaryPrimitives.ReadUInt16LittleEndian(record[6..]);
        ushort diskEntries = BinaryPrimitives.ReadUInt16LittleEndian(record[8..]);
        ushort entries = BinaryPrimitives.ReadUInt16LittleEndian(record[10..]);
        uint directorySize = BinaryPrimitives.ReadUInt32LittleEndian(record[12..]);
        uint directoryOffset = BinaryPrimitives.ReadUInt32LittleEndian(record[16..]);
        long endOffset = length - tailLength + end;
        // The directory must be on disk 0 and count all entries there. It must use no 0xFFFF or
        // 0xFFFFFFFF ZIP64 markers and stay within maximumEntries. It must also end exactly where
        // the end record begins, which keeps the directory buffer below the file length.
        if (disk != 0 || directoryDisk != 0 || diskEntries != entries
            || entries == ushort.MaxValue || directorySize == uint.MaxValue || directoryOffset == uint.MaxValue
            || entries > maximumEntries
            || (long)directoryOffset + directorySize != endOffset)
        {
            throw new InvalidDataException("The archive's ZIP directory is outside the supported structure.");
        }

        byte[] directory = new byte[directorySize];
        archive.Position = directoryOffset;
        archive.ReadExactly(directory);
        int offset = 0;
        for (int i = 0; i < entries; i++)
        {
            token.ThrowIfCancellationRequested();
            if (offset + 46 > directory.Length
                || BinaryPrimitives.ReadUInt32LittleEndian(directory.AsSpan(offset)) != CentralSignature)
            {
                throw new InvalidDataException("The archive's ZIP central directory is malformed.");
            }

            // Each central header is 46 fixed bytes followed by the name, extra field and comment,
            // whose lengths sit at offsets 28, 30 and 32. Two entries with 5- and 7-byte names and
            // nothing else advance 51 and then 53, so the directory must be 104 bytes.
            offset += 46
                + BinaryPrimitives.ReadUInt16LittleEndian(directory.AsSpan(offset + 28))
                + BinaryPrimitives.ReadUInt16LittleEndian(directory.AsSpan(offset + 30))
                + BinaryPrimitives.ReadUInt16LittleEndian(directory.AsSpan(offset + 32));
        }

        // Any bytes left after the last counted header are refused, so the entry count and the
        // directory size agree exactly.
        if (offset != directory.Length)
        {
            throw new InvalidDataException("The archive's ZIP central directory does not match its entry count.");
        }

        archive.Position = start;
    }
}
