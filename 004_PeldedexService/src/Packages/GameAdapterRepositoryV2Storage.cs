/*
 * Stores the adapter repository on disk under the paths it is given. Archives and listings go
 * through one bounded reader, which turns a missing file or folder into null and refuses anything
 * over its limit before allocating. Every write first goes to a uniquely named temporary file in
 * the target's folder, flushed to disk. State files are then moved over the old file. Immutable
 * files are moved only when nothing is there, and are otherwise compared byte for byte. The
 * high-water record is JSON, read and written with one strict option set and checked against the
 * caller's endpoint and accepted keys.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldedex.Service;

namespace Peldedex.Core.Packages;

/// <summary>
/// Reads and writes the adapter repository's files under <see cref="GameAdapterRepositoryV2Paths"/>:
/// content-addressed archives that never change once published, and state files replaced whole.
/// Every read is bounded; a missing file reads as null.
/// </summary>
internal sealed class GameAdapterRepositoryV2Storage
{
    /// <summary>
    /// Each limit is 1024 * 1024 = 1,048,576 bytes; a file one byte longer is refused by
    /// TryReadBoundedAsync before any buffer is allocated.
    /// </summary>
    private const int MaximumArchiveBytes = 1024 * 1024;
    private const int MaximumListingBytes = 1024 * 1024;
    private const int MaximumHighWaterBytes = 1024 * 1024;

    /// <summary>
    /// Shared by ReadHighWaterAsync and WriteHighWaterAsync, so a written record reads back under
    /// the same rules. Web defaults give camelCase names, Disallow makes any unknown JSON property
    /// a JsonException, and MaxDepth caps nesting at 8 levels.
    /// </summary>
    private static readonly JsonSerializerOptions HighWaterJsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 8,
    };

    internal GameAdapterRepositoryV2Storage(GameAdapterRepositoryV2Paths paths) =>
        Paths = paths ?? throw new ArgumentNullException(nameof(paths));

    internal GameAdapterRepositoryV2Paths Paths { get; }

    internal Task<byte[]?> TryReadArchiveAsync(string path, CancellationToken cancellationToken) =>
        TryReadBoundedAsync(path, MaximumArchiveBytes, cancellationToken);

    internal Task<byte[]?> TryReadListingAsync(string path, CancellationToken cancellationToken) =>
        TryReadBoundedAsync(path, MaximumListingBytes, cancellationToken);

    /// <summary>
    /// Unlike archives and listings, which use the fixed 1 MiB limits, state files take their bound
    /// from the caller.
    /// </summary>
    internal Task<byte[]?> TryReadStateAsync(string path, int maximumBytes, CancellationToken cancellationToken) =>
        TryReadBoundedAsync(path, maximumBytes, cancellationToken);

    /// <summary>
    /// Replaces the file whole: the bytes go to a temporary file beside it, which is then moved over
    /// the old one, so a reader sees the old state or the new one, never a part.
    /// </summary>
    internal async Task WriteStateAsync(string path, byte[] bytes, int maximumBytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // The size check comes before any file is touched, so an oversized state leaves the
        // current file as it was.
        if (bytes.Length > maximumBytes)
        {
            throw new InvalidDataException("The adapter repository state exceeds its size bound.");
        }
        string temporary = await WriteTemporaryAsync(path, bytes, cancellationToken).ConfigureAwait(false);
        // Overwrite is allowed here because state files, unlike immutable ones, are meant to be
        // replaced.
        File.Move(temporary, path, overwrite: true);
    }

    /// <summary>
    /// Publishes bytes that must never change at this path. Publishing the same bytes again is a
    /// no-op; different bytes at an existing path are refused.
    /// </summary>
    internal async Task PublishImmutableAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // ExistingMatchesAsync returns true for identical bytes and false when nothing is there,
        // and throws for different bytes, so only the missing-file case goes on to write.
        if (await ExistingMatchesAsync(path, bytes, cancellationToken).ConfigureAwait(false))
        {
            return;
        }
        string temporary = await WriteTemporaryAsync(path, bytes, cancellationToken).ConfigureAwait(false);
        try
        {
            // With overwrite: false, the move fails with an IOException if another writer created
            // the path between the check and here.
            File.Move(temporary, path, overwrite: false);
        }
        catch (IOException) when (File.Exists(path))
        {
            // Another writer published first; its bytes must be these.
            File.Delete(temporary);
            // This second comparison throws by itself on different bytes; it returns false only
            // when the file is no longer there, and that case is reported with the same error.
            if (!await ExistingMatchesAsync(path, bytes, cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidDataException("An immutable adapter repository file already holds other bytes.");
            }
        }
    }

    /// <summary>
    /// Reads the high-water record for this endpoint. Null when none was written yet; a record for
    /// another endpoint, role, schema or an untrusted catalog key is refused.
    /// </summary>
    internal async Task<GameAdapterRepositoryV2HighWaterState?> ReadHighWaterAsync(
        Uri catalogUri,
        IReadOnlyList<string> acceptedCatalogSigningKeyIds,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(catalogUri);
        ArgumentNullException.ThrowIfNull(acceptedCatalogSigningKeyIds);
        // The high-water file uses the state reader with its 1 MiB bound; a missing file means no
        // record yet, not an error.
        byte[]? bytes = await TryReadStateAsync(Paths.HighWaterStatePath, MaximumHighWaterBytes, cancellationToken).ConfigureAwait(false);
        if (bytes is null)
        {
            return null;
        }
        GameAdapterRepositoryV2HighWaterState? state;
        try
        {
            state = JsonSerializer.Deserialize<GameAdapterRepositoryV2HighWaterState>(bytes, HighWaterJsonOptions);
        }
        catch (JsonException exception)
        {
            // Malformed JSON, an unknown property or nesting beyond the option's depth all surface
            // as InvalidDataException, with the JSON error kept as the inner exception.
            throw new InvalidDataException("The adapter repository high-water state JSON is invalid.", exception);
        }
        // Every check must pass. The schema and role must match the current constants, and the
        // record's catalog URI must equal catalogUri.AbsoluteUri exactly. Its signing key ID must
        // be one of the accepted IDs (ordinal, case-sensitive), the nested catalog must name the
        // same URI, and the package list must hold no null entries. Any failure refuses the whole
        // record rather than returning part of it.
        if (state is null
            || state.SchemaVersion != GameAdapterRepositoryV2HighWaterState.CurrentSchemaVersion
            || !string.Equals(state.Role, GameAdapterRepositoryV2HighWaterState.ExpectedRole, StringComparison.Ordinal)
            || !string.Equals(state.CatalogUri, catalogUri.AbsoluteUri, StringComparison.Ordinal)
            || !acceptedCatalogSigningKeyIds.Contains(state.CatalogSigningKeyId, StringComparer.Ordinal)
            || state.Catalog is null
            || !string.Equals(state.Catalog.CatalogUri, state.CatalogUri, StringComparison.Ordinal)
            || state.Packages is null
            || state.Packages.Any(package => package is null))
        {
            throw new InvalidDataException("The adapter repository high-water state does not belong to this endpoint and catalog key.");
        }
        return state;
    }

    internal Task WriteHighWaterAsync(GameAdapterRepositoryV2HighWaterState state, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(state);
        // Serializes with the strict options and goes through WriteStateAsync, so an oversized
        // record throws before the old file is replaced.
        return WriteStateAsync(
            Paths.HighWaterStatePath,
            JsonSerializer.SerializeToUtf8Bytes(state, HighWaterJsonOptions),
            MaximumHighWaterBytes,
            cancellationToken);
    }

    private static async Task<byte[]?> TryReadBoundedAsync(string path, int maximumBytes, CancellationToken cancellationToken)
    {
        // An empty or null path throws rather than reading as missing.
        ArgumentException.ThrowIfNullOrEmpty(path);
        FileStream stream;
        try
        {
            stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, useAsync: true);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            // Only a missing file or folder reads as null; access denied and other open errors
            // propagate to the caller.
            return null;
        }
        await using (stream.ConfigureAwait(false))
        {
            // The length is checked against the bound before the buffer is sized from it; a
            // 2,000,000-byte archive against the 1,048,576-byte bound throws without reading a
            // byte.
            if (stream.Length > maximumBytes)
            {
                throw new InvalidDataException("An adapter repository file exceeds its size bound.");
            }
            var bytes = new byte[stream.Length];
            // ReadExactlyAsync fills the whole buffer or throws if the file ends early, so the
            // result is never shorter than the length seen at open.
            await stream.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
            return bytes;
        }
    }

    private static async Task<bool> ExistingMatchesAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        // With int.MaxValue as the bound, the existing file is compared whatever its size.
        byte[]? existing = await TryReadBoundedAsync(path, int.MaxValue, cancellationToken).ConfigureAwait(false);
        if (existing is null)
        {
            return false;
        }
        return existing.AsSpan().SequenceEqual(bytes)
            ? true
            : throw new InvalidDataException("An immutable adapter repository file already holds other bytes.");
    }

    private static async Task<string> WriteTemporaryAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(path))
            ?? throw new InvalidDataException("An adapter repository path has no folder.");
        // The temporary file sits in the target's own folder, so the later File.Move is a rename
        // within one volume.
        Directory.CreateDirectory(directory);
        // The name starts with a dot and carries a new 32-hex-digit GUID, so concurrent writers to
        // one target get distinct temporary files, and CreateNew fails rather than reuse one that
        // exists.
        string temporary = Path.Combine(directory, "." + Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        await using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, useAsync: true))
        {
            await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            // FlushAsync empties the stream's own buffer, then Flush(flushToDisk: true) asks the
            // OS to write its cache to the device, so the bytes are on disk before the move makes
            // them visible.
            stream.Flush(flushToDisk: true);
        }
        return temporary;
    }
}
