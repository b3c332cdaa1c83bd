using System.IO.Compression;

namespace Peldedex.Core.Backup;

/// <summary>
/// Checks a StarRupture save's raw deflate body on its own: it must inflate to exactly the declared
/// length, and its final block must end with the body's last byte, so nothing hides between the
/// compressed data and the trailer.
/// </summary>
internal static class StarRuptureDeflateBoundary
{
    internal static void Validate(ReadOnlySpan<byte> rawDeflate, uint expected, CancellationToken token)
    {
        // The inflater is fed one byte per read, so the bytes it has pulled when the final block
        // ends are exactly the bytes that block used. One spare byte follows the body: an inflater
        // that reaches it had not found the final block's end within the body.
        var source = new OneByteReadStream([.. rawDeflate, 0]);
        using (var inflate = new DeflateStream(source, CompressionMode.Decompress, leaveOpen: true))
        {
            var buffer = new byte[64 * 1024];
            long total = 0;
            int read;
            try
            {
                while ((read = inflate.Read(buffer)) != 0)
                {
                    token.ThrowIfCancellationRequested();
                    total += read;
                    if (total > expected)
                        throw new InvalidDataException("The StarRupture save expands beyond its declared bound.");
                }
            }
            catch (InvalidDataException) when (total <= expected)
            {
                throw new InvalidDataException("The StarRupture save deflate body is corrupt.");
            }
            if (total != expected)
                throw new InvalidDataException("The StarRupture save deflate body is truncated.");
        }
        if (source.Position != rawDeflate.Length)
            throw new InvalidDataException("The StarRupture save has data after its final deflate block.");
    }

    private sealed class OneByteReadStream(byte[] bytes) : MemoryStream(bytes, writable: false)
    {
        public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1));

        public override int Read(Span<byte> buffer) => base.Read(buffer[..Math.Min(buffer.Length, 1)]);
    }
}
