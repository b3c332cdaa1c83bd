using System.Text;

namespace Peldedex.Service.ConsoleOwner;

/// <summary>
/// Checks that an open stream is still the plain file at its expected path: a regular file with
/// one link, no reparse point on its chain, and the handle's final path equal to the path.
/// </summary>
internal static class ConsoleOwnerPinnedFile
{
    private const uint AttributeDirectory = 0x10;
    private const uint AttributeDevice = 0x40;
    private const uint AttributeReparsePoint = 0x400;

    internal static void Verify(FileStream stream, string path)
    {
        var handle = stream.SafeFileHandle;
        if (handle.IsInvalid || !NativeMethods.GetFileInformationByHandle(handle, out var info)
            || (info.Attributes & (AttributeDirectory | AttributeDevice | AttributeReparsePoint)) != 0 || info.Links != 1)
            throw Invalid();
        var builder = new StringBuilder(32768);
        var written = NativeMethods.GetFinalPathNameByHandleW(handle, builder, (uint)builder.Capacity, 0);
        if (written == 0 || written >= builder.Capacity) throw Invalid();
        var finalPath = builder.ToString();
        if (finalPath.StartsWith("\\\\?\\UNC\\", StringComparison.Ordinal)) finalPath = "\\\\" + finalPath[8..];
        else if (finalPath.StartsWith("\\\\?\\", StringComparison.Ordinal)) finalPath = finalPath[4..];
        if (!string.Equals(Path.GetFullPath(finalPath), Path.GetFullPath(path), StringComparison.OrdinalIgnoreCase)) throw Invalid();
        ConsoleOwnerFileSafety.NoLinks(path);
    }

    /// <summary>
    /// A FILE_STREAM_INFO buffer must hold exactly one entry, the unnamed data stream "::$DATA",
    /// whose size equals the file length.
    /// </summary>
    internal static void RequireSoleDefaultStream(byte[] streams, long length)
    {
        const string DefaultStream = "::$DATA";
        // NextEntryOffset (4), StreamNameLength (4), StreamSize (8), StreamAllocationSize (8), name.
        if (streams is null || streams.Length < 24 + DefaultStream.Length * 2
            || System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(streams) != 0
            || System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(streams.AsSpan(4)) != DefaultStream.Length * 2
            || System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(streams.AsSpan(8)) != length
            || Encoding.Unicode.GetString(streams, 24, DefaultStream.Length * 2) != DefaultStream)
            throw Invalid();
    }

    private static InvalidDataException Invalid() => new("Console-owner file changed, is linked or is not a plain file.");
}
