/*
 * Describes a bounded binary layout holding a string offset and fixed byte patterns, and checks it
 * before use. ValidateAndThrow caps every numeric field, then walks RequiredBytes, keeping the
 * half-open ranges already claimed so no pattern overlaps another or the four bytes at
 * OffsetPointerPosition. Every breach throws the same InvalidDataException.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Packages;

public sealed record GameAdapterBinaryStringDefinition
{
    public required IReadOnlyList<GameAdapterBinaryBytesConstraint> RequiredBytes { get; init; }
    public int OffsetPointerPosition { get; init; }
    public int MinimumStringOffset { get; init; }
    public int MaximumStringOffset { get; init; }
    public int MaximumUtf8Bytes { get; init; }
    public long MaximumFileBytes { get; init; }

    [JsonIgnore]
    public int MaximumPrefixBytes => checked(MaximumStringOffset + 5 + MaximumUtf8Bytes);

    public void ValidateAndThrow()
    {
        if (RequiredBytes is null || RequiredBytes.Count is < 1 or > 8 || OffsetPointerPosition is < 0 or > 4092 || MinimumStringOffset < OffsetPointerPosition + 4 || MinimumStringOffset > 4096 || MaximumStringOffset < MinimumStringOffset || MaximumStringOffset > 4096 || MaximumUtf8Bytes is < 1 or > 512 || MaximumFileBytes is < 128 or > 67_108_864 || MaximumFileBytes < MinimumStringOffset + 2)
        {
            throw Invalid();
        }

        var reservedRanges = new List<(int Start, int End)>();
        foreach (var item in RequiredBytes)
        {
            // Hex must be lowercase, with an even length of 2 to 128 characters, so one pattern
            // spans 1 to 64 bytes.
            if (item is null || item.Offset is < 0 or > 4095 || item.ExpectedHex is null || item.ExpectedHex.Length is < 2 or > 128 || item.ExpectedHex.Length % 2 != 0 || item.ExpectedHex.Any(static c => c is not ((>= '0') and (<= '9')) and not ((>= 'a') and (<= 'f'))))
            {
                throw Invalid();
            }
            // End is exclusive: Offset 10 with six hex characters gives end 13, claiming bytes 10
            // to 12, so MinimumStringOffset must be at least 13.
            var end = item.Offset + item.ExpectedHex.Length / 2;
            if (end > MinimumStringOffset || (item.Offset < OffsetPointerPosition + 4 && end > OffsetPointerPosition) || reservedRanges.Any(range => item.Offset < range.End && end > range.Start))
            {
                throw Invalid();
            }
            reservedRanges.Add((item.Offset, end));
        }
        // At least one pattern must start at byte zero and cover four bytes or more.
        if (!RequiredBytes.Any(static item => item.Offset == 0 && item.ExpectedHex.Length >= 8))
        {
            throw Invalid();
        }
    }

    static InvalidDataException Invalid() => new("Binary string metadata layout is invalid or exceeds its bounded read contract.");
}

public sealed record GameAdapterBinaryBytesConstraint
{
    public int Offset { get; init; }
    public required string ExpectedHex { get; init; }
}
