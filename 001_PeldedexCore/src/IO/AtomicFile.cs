/*
 * Every public writer turns its content into bytes or a stream callback and passes it to Write or
 * WriteAsync. Both take the same steps: Prepare fixes the full target path and a fresh temporary
 * name, the callback fills the new temporary file, which is then forced to disk, Publish renames
 * it onto the target, and a finally block deletes whatever temporary file is left.
 * AtomicFileOptions adds two checks along the way: RequireNewTarget refuses a target that already
 * exists, and ReparsePointRoot checks the target's folders for links before the write and again
 * just before the rename.
 */
using System.Text;
using System.Text.Json;

namespace Peldedex.Core.IO;

/// <summary>
/// Writes a file whole or not at all: the content goes to a hidden copy beside the target, is
/// flushed to disk, and then replaces the target in one rename. A failed or cancelled write
/// leaves the target as it was and removes the copy.
/// </summary>
public static class AtomicFile
{
    public static void WriteAllText(string path, string contents, Encoding? encoding = null, AtomicFileOptions? options = null)
    {
        // With no encoding given, the text is written as UTF-8 without a byte order mark. The
        // bytes are made before any file is touched, so an encoding failure leaves the disk
        // unchanged.
        var bytes = (encoding ?? new UTF8Encoding(false)).GetBytes(contents);
        Write(path, stream => stream.Write(bytes), options);
    }

    public static Task WriteAllTextAsync(
        string path,
        string contents,
        Encoding? encoding = null,
        AtomicFileOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        var bytes = (encoding ?? new UTF8Encoding(false)).GetBytes(contents);
        return WriteAllBytesAsync(path, bytes, options, cancellationToken);
    }

    public static Task WriteAllBytesAsync(
        string path,
        byte[] bytes,
        AtomicFileOptions? options = null,
        CancellationToken cancellationToken = default)
        => WriteAsync(path, (stream, token) => stream.WriteAsync(bytes, token).AsTask(), options, cancellationToken);

    public static void WriteJson<T>(
        string path,
        T value,
        JsonSerializerOptions? serializerOptions = null,
        AtomicFileOptions? options = null)
        => Write(path, stream => JsonSerializer.Serialize(stream, value, serializerOptions), options);

    public static Task WriteJsonAsync<T>(
        string path,
        T value,
        JsonSerializerOptions? serializerOptions = null,
        AtomicFileOptions? options = null,
        CancellationToken cancellationToken = default)
        => WriteAsync(path, (stream, token) => JsonSerializer.SerializeAsync(stream, value, serializerOptions, token), options, cancellationToken);

    public static async Task WriteAsync(
        string path,
        Func<Stream, CancellationToken, Task> write,
        AtomicFileOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(write);
        var (target, temporary) = Prepare(path, options);
        try
        {
            await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920, FileOptions.Asynchronous))
            {
                await write(stream, cancellationToken).ConfigureAwait(false);
                // FlushAsync empties the stream's own buffer, and Flush(flushToDisk: true) then
                // asks the operating system to write its cache to the device, so the content is
                // durable before the rename makes it visible.
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }
            // A cancellation that arrives after the last write still stops the rename here. The
            // finally block then deletes the finished copy, and the target keeps its old content.
            cancellationToken.ThrowIfCancellationRequested();
            Publish(temporary, target, options);
        }
        finally
        {
            TryDelete(temporary);
        }
    }

    private static void Write(string path, Action<Stream> write, AtomicFileOptions? options)
    {
        var (target, temporary) = Prepare(path, options);
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                write(stream);
                stream.Flush(flushToDisk: true);
            }
            Publish(temporary, target, options);
        }
        finally
        {
            TryDelete(temporary);
        }
    }

    private static (string Target, string Temporary) Prepare(string path, AtomicFileOptions? options)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var target = Path.GetFullPath(path);
        // Under SkipMissing, folders that do not exist yet are not inspected. CreateDirectory then
        // creates them, which is why Publish checks again once they exist.
        EnsurePlain(target, options);
        var directory = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(directory);
        if (options?.RequireNewTarget == true && File.Exists(target))
        {
            throw new IOException("The file already exists.");
        }
        // The temporary file sits in the target's own folder, so the later File.Move is a rename
        // on the same volume. For a target save.json the name is .save.json.<32 hex digits>.tmp.
        return (target, Path.Combine(directory, $".{Path.GetFileName(target)}.{Guid.NewGuid():N}.tmp"));
    }

    private static void Publish(string temporary, string target, AtomicFileOptions? options)
    {
        // The links are looked for again: a folder swapped for a link during the write is caught
        // here, before the copy takes the target's name.
        EnsurePlain(target, options);
        // Under RequireNewTarget the move does not overwrite, so a target that another writer
        // creates after Prepare's existence check makes this throw instead of being replaced.
        File.Move(temporary, target, overwrite: options?.RequireNewTarget != true);
    }

    private static void EnsurePlain(string target, AtomicFileOptions? options)
    {
        if (options?.ReparsePointRoot is not { } root)
        {
            return;
        }
        var check = PathSafety.CheckUnderRoot(root, target, ReparseWalk.SkipMissing);
        if (check != PathCheck.Plain)
        {
            // Under SkipMissing the walk stops at the first missing folder, so the only refusals
            // here are a path outside the root and a reparse point on the way down.
            throw new AtomicFileReparsePointException(check == PathCheck.OutsideRoot
                ? "The file is outside the folder it must be written in."
                : "The file's folder is a link or junction, so Peldedex did not write it.");
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Only IO and access errors are swallowed, so a cleanup failure in the finally block
            // cannot replace the exception that ended the write.
            File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }
}

/// <summary>An atomic write refused because its target or a folder above it is a link or outside its root.</summary>
public sealed class AtomicFileReparsePointException(string message) : IOException(message);
