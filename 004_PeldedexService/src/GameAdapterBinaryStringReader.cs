/*
 * Reads one length-prefixed UTF-8 string out of the leading bytes of a binary file. A layout sets
 * the signature bytes, where a 32-bit little-endian offset pointer sits, and the size limits.
 * Mismatches return false with a null value instead of throwing.
 */
using System.Buffers.Binary;
using System.Text;
using Peldedex.Core.Packages;

namespace Peldedex.Service;

internal static class GameAdapterBinaryStringReader
{
    /// <summary>
    /// No BOM and throws on invalid bytes, so malformed UTF-8 is caught below and reported as
    /// false.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

    internal static bool TryRead(
        ReadOnlySpan<byte> prefix,
        long fileLength,
        GameAdapterBinaryStringDefinition layout,
        out string? value)
    {
        value = null;
        try { layout.ValidateAndThrow(); }
        catch (InvalidDataException) { return false; }
        // The prefix must hold the whole 4-byte pointer; for example, pointer position 60 needs at
        // least 64 prefix bytes.
        if (fileLength < 1 || fileLength > layout.MaximumFileBytes || prefix.Length > fileLength ||
            prefix.Length > layout.MaximumPrefixBytes || prefix.Length < layout.OffsetPointerPosition + 4)
            return false;
        foreach (var expected in layout.RequiredBytes)
        {
            var bytes = Convert.FromHexString(expected.ExpectedHex);
            if (expected.Offset > prefix.Length - bytes.Length ||
                !prefix.Slice(expected.Offset, bytes.Length).SequenceEqual(bytes))
                return false;
        }
        var signed = BinaryPrimitives.ReadInt32LittleEndian(
            prefix.Slice(layout.OffsetPointerPosition, 4));
        if (signed < layout.MinimumStringOffset || signed > layout.MaximumStringOffset ||
            signed >= prefix.Length) return false;
        var offset = signed;
        uint length = 0;
        // The length is a variable-length integer, 7 bits per byte with the low bits first, where
        // a set high bit means another byte follows. For example, 0x85 0x01 gives 5 plus 1 shifted
        // left by 7, which is 133. At most five bytes are read, and the fifth may not exceed 7,
        // which keeps the value within 31 bits.
        for (var shift = 0; shift < 5; shift++)
        {
            if (offset >= prefix.Length) return false;
            var current = prefix[offset++];
            if (shift == 4 && current > 7) return false;
            length |= (uint)(current & 0x7F) << (7 * shift);
            if ((current & 0x80) == 0)
            {
                // A zero final byte after a continuation, which is a non-minimal encoding, and a
                // zero length are both rejected. The string must also fit inside both the prefix
                // and the file.
                if ((shift > 0 && current == 0) || length == 0 ||
                    length > layout.MaximumUtf8Bytes || length > prefix.Length - offset ||
                    offset + (long)length > fileLength)
                    return false;
                try { value = StrictUtf8.GetString(prefix.Slice(offset, checked((int)length))); }
                catch (DecoderFallbackException) { return false; }
                // The decoded text must be 1 to 128 UTF-16 characters, have no leading or trailing
                // whitespace, be in Normalization Form C and contain no control characters.
                if (value.Length is < 1 or > 128 || value != value.Trim() ||
                    !value.IsNormalized(NormalizationForm.FormC) ||
                    value.Any(char.IsControl))
                {
                    value = null;
                    return false;
                }
                return true;
            }
        }
        return false;
    }
}
