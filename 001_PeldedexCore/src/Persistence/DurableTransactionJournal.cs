/*
 * Writes and reads a small JSON journal file, replacing the destination in one move rather than
 * writing into it in place. Write serialises into a uniquely named temporary file beside the
 * destination, flushes it to disk, then moves it over the destination. Read returns null for a
 * missing file and turns size and JSON problems into InvalidDataException. Both sides cap the file
 * at 64 KiB.
 */
using System.Text.Json;
using Peldedex.Core.Serialization;

namespace Peldedex.Core.Persistence;

internal static class DurableTransactionJournal
{
    internal const string FileName = "journal.json";
    /// <summary>
    /// 64 × 1024 = 65,536 bytes, checked after serialising on write and before parsing on read.
    /// </summary>
    internal const long MaximumJournalBytes = 64L * 1024L;

    public static void Write<T>(string path, T value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(value);
        if (!Path.IsPathFullyQualified(path))
            throw new ArgumentException(
                "A transaction journal path must be fully qualified.", nameof(path));

        var destination = Path.GetFullPath(path);
        var parent = Path.GetDirectoryName(destination)
            ?? throw new InvalidDataException("The transaction journal has no parent directory.");
        Directory.CreateDirectory(parent);

        // The temporary name starts with a dot, is unique per call (a 32-hex-digit GUID between
        // the file name and ".tmp"), and sits in the destination's directory; CreateNew fails
        // rather than overwrite an existing file.
        var temporary = Path.Combine(
            parent, $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, FileOptions.WriteThrough))
            {
                JsonSerializer.Serialize(stream, value, PeldedexJson.Options);
                // An oversized journal throws here, before the move, so the existing destination
                // is left untouched.
                if (stream.Length > MaximumJournalBytes)
                    throw new InvalidDataException(
                        "The transaction journal exceeded its size limit.");
                stream.Flush(true);
            }

            // The destination is reopened read-only after the move; its contents were already
            // flushed through the temporary file, and its directory is not flushed.
            File.Move(temporary, destination, true);
            using var directory = new FileStream(
                destination, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.WriteThrough);
            directory.Flush(true);
        }
        finally
        {
            // After a successful move the temporary file is gone and deleting it does nothing.
            // After a failure this removes the leftover, and delete errors are ignored so the
            // original exception still propagates.
            try { File.Delete(temporary); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }

    public static T? Read<T>(string path) where T : class
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var source = Path.GetFullPath(path);
        if (!File.Exists(source)) return null;
        using var stream = new FileStream(source, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Delete, 4096, FileOptions.SequentialScan);
        // An empty file counts as invalid, not as missing.
        if (stream.Length <= 0 || stream.Length > MaximumJournalBytes)
            throw new InvalidDataException("The transaction journal has an invalid size.");
        try
        {
            // A JSON null literal is rejected like a missing object.
            return JsonSerializer.Deserialize<T>(stream, PeldedexJson.Options)
                ?? throw new InvalidDataException(
                    "The transaction journal contains no object.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                "The transaction journal is invalid.", exception);
        }
    }
}
