using System.IO.Compression;

namespace Peldedex.Core.Backup;

/// <summary>The compression level used for backup archives.</summary>
public static class BackupArchiveCompression
{
    /// <summary>
    /// This one level is used for every backup archive. It favours speed over size.
    /// </summary>
    public const CompressionLevel Level = CompressionLevel.Fastest;
}
