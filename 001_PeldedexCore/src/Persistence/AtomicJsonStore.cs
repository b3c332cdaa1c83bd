using System.Text.Json;
using Peldedex.Core.IO;
using Peldedex.Core.Serialization;

namespace Peldedex.Core.Persistence;

/// <summary>Reads and atomically writes JSON documents with per-path locking and an immutable-read cache.</summary>
public sealed class AtomicJsonStore
{
    /// <summary>Maximum UTF-8 byte size of a JSON document retained by the immutable-read cache.</summary>
    internal const long MaximumCachedFileBytes = 1L << 20;

    /// <summary>Maximum number of immutable JSON snapshots retained before the cache is cleared.</summary>
    internal const int MaximumCachedEntries = 4096;

    /// <summary>
    /// One semaphore per normalized path, shared by every instance in the process. Reads and writes
    /// of the same file never overlap. Entries are never removed.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, SemaphoreSlim> PathLocks =
        new(GetPathComparer());

    /// <summary>
    /// Each entry holds the write version it was read under. A later bump of WriteVersions makes
    /// that entry stale even if it was inserted afterwards.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, CachedRead> ReadCache = new(GetPathComparer());
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> WriteVersions = new(GetPathComparer());
    private static long _cachedReadMisses;
    internal static long CachedReadMisses => Interlocked.Read(ref _cachedReadMisses);

    /// <summary>
    /// Returns the current process-local write generation for a fully-qualified JSON document path.
    /// </summary>
    /// <remarks>
    /// The generation changes only after a successful <see cref="WriteAsync{T}"/>. Higher-level caches use
    /// it to avoid parsing an unchanged document while still reflecting writes performed by any component
    /// sharing this store.
    /// </remarks>
    /// <param name="path">Path of the JSON document.</param>
    /// <returns>The current process-local write generation, or zero if the path was never written.</returns>
    public static long GetWriteVersion(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return WriteVersions.GetValueOrDefault(RequireFullyQualifiedPath(path));
    }

    /// <summary>
    /// Removes and version-fences one path from the immutable read cache without writing the file.
    /// </summary>
    /// <remarks>
    /// Call this after changing the underlying filesystem outside this store, such as in tests or recovery
    /// code. It increments the process-local generation so stale in-flight reads cannot be inserted later.
    /// </remarks>
    /// <param name="path">Fully-qualified path of the JSON document.</param>
    public static void ForgetCachedRead(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ForgetCachedReadCore(RequireFullyQualifiedPath(path));
    }

    private static void ForgetCachedReadCore(string fullPath)
    {
        // New paths start at 1, so they differ from the 0 reported for a path never written. The
        // version bump happens even when no cache entry exists.
        WriteVersions.AddOrUpdate(fullPath, 1, static (_, value) => value + 1);
        ReadCache.TryRemove(fullPath, out _);
    }

    /// <summary>Atomically serializes <paramref name="value"/> to <paramref name="path"/>.</summary>
    /// <param name="path">Fully-qualified destination path.</param>
    /// <param name="value">Object to serialize.</param>
    /// <param name="cancellationToken">Token observed before filesystem commit.</param>
    public async Task WriteAsync<T>(string path, T value, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(value);

        var destination = RequireFullyQualifiedPath(path);
        // The directory is created before the lock is taken.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);

        var writeLock = PathLocks.GetOrAdd(destination,
            static _ => new SemaphoreSlim(initialCount: 1, maxCount: 1));
        // A cancelled wait throws before the try, so Release is never called for a lock that was
        // not acquired.
        await writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            await AtomicFile.WriteJsonAsync(destination, value, PeldedexJson.Options,
                null, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // This runs in finally because a failed or cancelled write may already have replaced
            // the file, and the cached snapshot must not survive that.
            ForgetCachedReadCore(destination);
            _ = writeLock.Release();
        }
    }

    /// <summary>
    /// Reads a JSON snapshot and caches only eligible immutable <typeparamref name="T"/> documents.
    /// </summary>
    /// <remarks>
    /// The cached instance is shared with callers. Use this only for immutable record-style model objects
    /// whose deserialized values must not be mutated afterwards; otherwise use <see cref="ReadAsync{T}"/>
    /// to obtain a fresh deserialized value for read-modify-write code. A process-local generation fence
    /// prevents an old in-flight read from repopulating the cache after a write.
    /// </remarks>
    public async Task<T?> ReadCachedAsync<T>(string path, CancellationToken cancellationToken = default) where T : class
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var source = RequireFullyQualifiedPath(path);
        var pathLock = PathLocks.GetOrAdd(source, static _ => new SemaphoreSlim(initialCount: 1, maxCount: 1));
        // The same lock as writes, so a read never sees a file a write in this process is
        // replacing.
        await pathLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            var file = new FileInfo(source);
            if (!file.Exists)
            {
                _ = ReadCache.TryRemove(source, out _);
                return null;
            }

            // Length and timestamp catch edits made outside this store. The version catches writes
            // made through it.
            var length = file.Length;
            var lastWrite = file.LastWriteTimeUtc;
            var writeVersion = WriteVersions.GetValueOrDefault(source);
            // The type is checked too, because one path may be read as different model types.
            if (ReadCache.TryGetValue(source, out var cached) && cached.Type == typeof(T) &&
                cached.Length == length && cached.LastWriteTimeUtc == lastWrite && cached.WriteVersion == writeVersion)
            {
                return (T)cached.Value;
            }

            _ = Interlocked.Increment(ref _cachedReadMisses);
            // The stale entry is dropped before reading, so a failed parse leaves nothing cached.
            _ = ReadCache.TryRemove(source, out _);
            try
            {
                await using var stream = new FileStream(source,
                    new FileStreamOptions
                    {
                        Mode = FileMode.Open, Access = FileAccess.Read,
                        Share = FileShare.Read | FileShare.Delete,
                        Options = FileOptions.SequentialScan | FileOptions.Asynchronous
                    });
                var loaded = await JsonSerializer.DeserializeAsync<T>(stream, PeldedexJson.Options,
                    cancellationToken).ConfigureAwait(false) ??
                    throw new InvalidDataException($"JSON file '{source}' contains no object.");

                // Only documents up to 1 MiB (1,048,576 bytes) are cached. The length comes from
                // the earlier FileInfo, not from the bytes just parsed.
                if (length <= MaximumCachedFileBytes)
                {
                    // When 4096 entries are reached, the whole cache is cleared rather than
                    // evicting one entry.
                    if (ReadCache.Count >= MaximumCachedEntries)
                    {
                        ReadCache.Clear();
                    }

                    ReadCache[source] = new CachedRead(typeof(T), length, lastWrite, writeVersion, loaded);
                }

                return loaded;
            }
            catch (FileNotFoundException) { return null; }
            catch (DirectoryNotFoundException) { return null; }
        }
        catch (JsonException error)
        {
            throw new InvalidDataException($"JSON file '{source}' is invalid.", error);
        }
        finally
        {
            _ = pathLock.Release();
        }
    }

    /// <summary>Loads JSON or returns null when the file is absent.</summary>
    public async Task<T?> ReadAsync<T>(string path, CancellationToken cancellationToken = default) where T : class
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var source = RequireFullyQualifiedPath(path);
        var pathLock = PathLocks.GetOrAdd(source, static _ => new SemaphoreSlim(initialCount: 1, maxCount: 1));
        await pathLock.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            if (!File.Exists(source))
            {
                return null;
            }

            try
            {
                await using var stream = new FileStream(source,
                    new FileStreamOptions
                    {
                        Mode = FileMode.Open,
                        Access = FileAccess.Read,
                        Share = FileShare.Read | FileShare.Delete,
                        Options = FileOptions.SequentialScan | FileOptions.Asynchronous
                    });

                return await JsonSerializer.DeserializeAsync<T>(stream, PeldedexJson.Options, cancellationToken)
                                   .ConfigureAwait(false) ??
                       throw new InvalidDataException($"JSON file '{source}' contains no object.");
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (DirectoryNotFoundException)
            {
                return null;
            }
            catch (JsonException error)
            {
                throw new InvalidDataException($"JSON file '{source}' is invalid.", error);
            }
        }
        finally
        {
            _ = pathLock.Release();
        }
    }

    private static string RequireFullyQualifiedPath(string path) =>
        Path.IsPathFullyQualified(path)
            ? Path.GetFullPath(path)
            : throw new ArgumentException("Persistence paths must be fully qualified.", nameof(path));

    private static StringComparer GetPathComparer() =>
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private sealed record CachedRead(Type Type, long Length, DateTime LastWriteTimeUtc, long WriteVersion, object Value);
}
