/*
 * Holds the compression level for backup archives: Fastest, which favours speed over archive size.
 */
using System.IO.Compression;

namespace Peldedex.Core.Backup;

internal static class BackupArchiveCompression
{
    public const CompressionLevel Level = CompressionLevel.Fastest;
}
