/*
 * Tests StarRuptureDeflateBoundary.Validate, which accepts a raw deflate body only if it inflates
 * to exactly the declared length and the stream ends at the body's last byte.
 */
using System.IO.Compression;
using Peldedex.Core.Backup;

namespace Peldedex.Tests.Core;

public sealed class StarRuptureSaveRulesTests
{
    [Fact]
    public void ASaveDeflateBodyMustInflateToItsLengthAndEndAtItsLastByte()
    {
        // The first half is random and the rest zeros, so the body compresses but still holds real
        // data to inflate.
        var data = new byte[5000];
        new Random(7).NextBytes(data.AsSpan(0, 2500));
        using var compressed = new MemoryStream();
        using (var deflate = new DeflateStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
            deflate.Write(data);
        var body = compressed.ToArray();

        StarRuptureDeflateBoundary.Validate(body, (uint)data.Length, CancellationToken.None);
        // Three refusals: one stray byte after the end of the stream, a declared length one short,
        // and a body cut short by one byte.
        Assert.Throws<InvalidDataException>(() =>
            StarRuptureDeflateBoundary.Validate([.. body, 0], (uint)data.Length, CancellationToken.None));
        Assert.Throws<InvalidDataException>(() =>
            StarRuptureDeflateBoundary.Validate(body, (uint)data.Length - 1, CancellationToken.None));
        Assert.Throws<InvalidDataException>(() =>
            StarRuptureDeflateBoundary.Validate(body.AsSpan(0, body.Length - 1), (uint)data.Length, CancellationToken.None));
    }
}
