/*
 * Reads one length-prefixed string from the first bytes of a file and returns false, never
 * throwing, when anything fails to match. It validates the layout, checks that the prefix fits
 * both the file and the layout bounds, and compares each required byte signature. It then follows
 * a little-endian int32 pointer to the string. There it decodes a 7-bit variable-length byte count
 * followed by strict UTF-8 text, and accepts the result only if it passes the content rules.
 */
using System.Buffers.Binary;
using System.Text;
using Peldedex.Core.Packages;

namespace Peldedex.Service.GameAdapters;

/// <summary>
/// Parses one bounded little-endian .NET string from a binary resource prefix.
/// The parser is deliberately small and side-effect free: callers keep the read-only
/// resource open, retain resource-generation authority, and re-check derived authorities.
/// </summary>
internal static class GameAdapterBinaryStringReader
{
    /// <summary>
    /// Setting throwOnInvalidBytes makes malformed UTF-8 raise DecoderFallbackException instead of
    /// being replaced with U+FFFD, so bad bytes end in a false result.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    internal static bool TryRead(
        ReadOnlySpan<byte> prefix,
        long fileLength,
        GameAdapterBinaryStringDefinition layout,
        out string value)
    {
        value = null!;
        try
        {
            layout.ValidateAndThrow();
        }
        catch (InvalidDataException)
        {
            return false;
        }
        // The prefix must sit inside the file and still hold the whole 4-byte pointer.
        if (fileLength < 1
            || fileLength > layout.MaximumFileBytes
            || prefix.Length > fileLength
            || prefix.Length > layout.MaximumPrefixBytes
            || prefix.Length < layout.OffsetPointerPosition + sizeof(int))
        {
            return false;
        }
        foreach (var constraint in layout.RequiredBytes)
        {
            var expected = Convert.FromHexString(constraint.ExpectedHex);
            // Writing the bound as a subtraction avoids adding Offset to the length: with a
            // 16-byte prefix and a 4-byte signature, offset 13 fails because 13 > 12.
            if (constraint.Offset > prefix.Length - expected.Length
                || !prefix.Slice(constraint.Offset, expected.Length).SequenceEqual(expected))
            {
                return false;
            }
        }
        var stringOffset = BinaryPrimitives.ReadInt32LittleEndian(prefix.Slice(layout.OffsetPointerPosition, sizeof(int)));
        if (stringOffset < layout.MinimumStringOffset
            || stringOffset > layout.MaximumStringOffset
            || stringOffset >= prefix.Length)
        {
            return false;
        }
        var length = 0u;
        // Decodes the count seven bits per byte, low group first, for up to five bytes; for
        // example, 0x96 0x01 gives 0x16 | (1 << 7) = 150.
        for (var byteIndex = 0; byteIndex < 5; byteIndex++)
        {
            if (stringOffset >= prefix.Length)
            {
                return false;
            }
            var current = prefix[stringOffset++];
            // The fifth byte adds bits 28 and up, so any value above 7 would push the count past
            // int.MaxValue or carry a continuation bit.
            if (byteIndex == 4 && current > 7)
            {
                return false;
            }
            length |= (uint)(current & 0x7f) << (7 * byteIndex);
            if ((current & 0x80) != 0)
            {
                continue;
            }
            // A zero final byte after a continuation byte is a non-minimal encoding, such as 0x80
            // 0x00 for zero, and is rejected.
            if (byteIndex > 0 && current == 0)
            {
                return false;
            }
            // The int + uint sum is computed as long, so the comparison with fileLength cannot
            // wrap.
            if (length == 0
                || length > layout.MaximumUtf8Bytes
                || length > prefix.Length - stringOffset
                || stringOffset + length > fileLength)
            {
                return false;
            }
            try
            {
                value = StrictUtf8.GetString(prefix.Slice(stringOffset, checked((int)length)));
            }
            catch (DecoderFallbackException)
            {
                return false;
            }
            // The decoded text must be 1–128 chars, have no leading or trailing whitespace, be in
            // NFC form and contain no control characters. Otherwise value is cleared again.
            if (value.Length is < 1 or > 128 || value != value.Trim()
                || !value.IsNormalized(NormalizationForm.FormC)
                || value.Any(char.IsControl))
            {
                value = null!;
                return false;
            }
            return true;
        }
        return false;
    }
}
