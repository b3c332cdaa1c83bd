/*
 * Checks that Core Keeper data is GZip and decodes within size limits, by decoding each stream
 * fully into a reused buffer and discarding the bytes. The budget class runs that check file by
 * file and keeps a running count and decoded total. One instance must therefore serve a whole set
 * of files, and each file gets a limit no larger than what the set has left.
 */
using System.IO.Compression;

namespace Peldedex.Core.Migration;

internal static class CoreKeeperCompressedDataValidator
{
    internal const long MaximumDecompressedBytes = 1024L * 1024L * 1024L;

    private const int BufferSize = 64 * 1024;

    /// <summary>
    /// Decodes the whole GZip stream without keeping it and returns its decoded length; refuses a stream
    /// that isn't GZip, is damaged, or decodes to more than <paramref name="limit"/> bytes.
    /// </summary>
    internal static long EnsureValid(Func<Stream> openStream, string description, long limit)
    {
        // The header test uses its own stream, so openStream must return a fresh stream positioned
        // at the start on each call.
        if (!HasGZipHeader(openStream))
        {
            throw new CoreKeeperMigrationException($"{description} is not compressed Core Keeper data.");
        }
        try
        {
            using var stream = openStream();
            using var gzip = new GZipStream(stream, CompressionMode.Decompress);
            var buffer = new byte[BufferSize];
            long total = 0;
            int read;
            while ((read = gzip.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += read;
                // The check runs after each chunk, so a stream that decodes to exactly limit bytes
                // passes, and decoding stops within one 64 KiB read of crossing the limit.
                if (total > limit)
                {
                    throw new CoreKeeperMigrationException($"{description} exceeds Peldedex's safe decoded-size limit.");
                }
            }
            return total;
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException)
        {
            // The size-limit exception above is a CoreKeeperMigrationException, so the filter lets
            // it through unchanged; only decoder and I/O failures are rewrapped as damage.
            throw new CoreKeeperMigrationException($"{description} is damaged and could not be decoded safely.", exception);
        }
    }

    private static bool HasGZipHeader(Func<Stream> openStream)
    {
        try
        {
            using var stream = openStream();
            // The first two bytes are the GZip identification bytes and the third is the deflate
            // method code. ReadByte returns -1 at the end of a short stream, so such a stream
            // fails the test instead of throwing.
            return stream.ReadByte() == 0x1F && stream.ReadByte() == 0x8B && stream.ReadByte() == 0x08;
        }
        catch (Exception exception) when (exception is InvalidDataException or IOException)
        {
            throw new CoreKeeperMigrationException(
                "The Core Keeper compressed data file could not be read safely.", exception);
        }
    }
}

internal sealed class CoreKeeperCompressedDataBudget
{
    internal const int MaximumSupportedFiles = 512;

    internal const long MaximumTotalDecompressedBytes = 4L * 1024L * 1024L * 1024L;

    private readonly int _maximumFiles;

    private readonly long _maximumTotalDecompressedBytes;

    internal CoreKeeperCompressedDataBudget(
        int maximumFiles = MaximumSupportedFiles,
        long maximumTotalDecompressedBytes = MaximumTotalDecompressedBytes)
    {
        if (maximumFiles <= 0) throw new ArgumentOutOfRangeException(nameof(maximumFiles));

        if (maximumTotalDecompressedBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(maximumTotalDecompressedBytes));

        _maximumFiles = maximumFiles;
        _maximumTotalDecompressedBytes = maximumTotalDecompressedBytes;
    }

    internal int FileCount { get; private set; }

    internal long TotalDecompressedBytes { get; private set; }

    internal long Validate(Func<Stream> openStream, string description)
    {
        ArgumentNullException.ThrowIfNull(openStream);
        ArgumentException.ThrowIfNullOrWhiteSpace(description);

        if (FileCount >= _maximumFiles)
        {
            throw new CoreKeeperMigrationException(
                $"The Core Keeper world-data set contains more than {_maximumFiles:N0} supported files.");
        }

        var remaining = _maximumTotalDecompressedBytes - TotalDecompressedBytes;

        if (remaining <= 0)
        {
            throw new CoreKeeperMigrationException(
                "The Core Keeper world-data set exceeds Peldedex's safe cumulative decoded-size limit.");
        }

        // Example: with the 4 GiB default and 3.5 GiB already counted, remaining is 0.5 GiB, so
        // this file may decode to at most 0.5 GiB instead of the usual 1 GiB.
        var fileLimit = Math.Min(remaining, CoreKeeperCompressedDataValidator.MaximumDecompressedBytes);
        var decodedLength = CoreKeeperCompressedDataValidator.EnsureValid(openStream, description, fileLimit);

        try
        {
            TotalDecompressedBytes = checked(TotalDecompressedBytes + decodedLength);
        }
        catch (OverflowException exception)
        {
            throw new CoreKeeperMigrationException(
                "The Core Keeper world-data set exceeds Peldedex's safe cumulative decoded-size limit.",
                exception);
        }

        // Both counters change only after a file passes, so a rejected file leaves the budget as
        // it was.
        FileCount++;

        return decodedLength;
    }
}
