using System.IO.Compression;

namespace Peldedex.Service.Backups;

/// <summary>Writes a backup archive under a temporary name and publishes it whole, or not at all.</summary>
internal static class BackupArchivePublisher
{
    /// <summary>A hidden name in the backup folder that no backup id pattern matches.</summary>
    internal static string TemporaryPath(string directory) =>
        Path.Combine(directory, $".{Guid.NewGuid():N}.partial");

    /// <summary>
    /// Writes the archive at the temporary path, moves it to the destination and returns what
    /// the describer reads back. The temporary file never outlives the call.
    /// </summary>
    internal static T Publish<T>(
        string temporaryPath,
        string destination,
        Action<ZipArchive> write,
        Func<T> describe,
        CancellationToken cancellationToken)
    {
        try
        {
            using (FileStream stream = new(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (ZipArchive zip = new(stream, ZipArchiveMode.Create))
            {
                write(zip);
            }
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporaryPath, destination);
        }
        finally
        {
            File.Delete(temporaryPath);
        }
        return describe();
    }
}
