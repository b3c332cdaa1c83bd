/*
 * Saves uploaded world ZIPs as uniquely named files in an incoming directory under the root, one
 * save at a time. Each save checks the directory for reparse points, deletes files older than 24
 * hours, and refuses to run while any upload is still marked active. It then trims older inactive
 * files, checks free space, streams the body with size checks, and marks the new file active.
 * Delete releases an active path, but only for prefixed .zip files directly inside the incoming
 * directory.
 */
namespace Peldedex.Web;



/// <summary>

/// Keeps a bounded number of inactive uploaded ZIPs and tracks the uploads that are

/// still being inspected or imported.

/// </summary>

internal sealed class WorldUploadStore

{

    private const string FilePrefix = "peldedex-world-";

    /// <summary>
    /// The quota loop deletes while at least two inactive files exist. For example, with three
    /// inactive files the two oldest go, leaving one, so at most two remain once the new upload is
    /// written.
    /// </summary>
    private const int MaximumRetainedUploads = 2;

    /// <summary>
    /// 2 GiB that must stay free on the volume beyond the incoming upload.
    /// </summary>
    private const long MinimumFreeSpaceReserveBytes = 2L * 1024 * 1024 * 1024;



    private readonly string _incomingDirectory;

    private readonly string _rootDirectory;

    private readonly SemaphoreSlim _uploadGate = new(1, 1);

    /// <summary>
    /// Holds paths returned by SaveAsync until Delete removes them. Access is locked on the set
    /// itself because Delete runs outside the upload gate.
    /// </summary>
    private readonly HashSet<string> _activeUploads = new(StringComparer.OrdinalIgnoreCase);



    public WorldUploadStore(Peldedex.Core.Paths.PeldedexPaths paths)

    {

        ArgumentNullException.ThrowIfNull(paths);

        _rootDirectory = paths.RootDirectory;

        _incomingDirectory = paths.ResolveRootRelative("Data/Uploads/Incoming");

        Directory.CreateDirectory(_incomingDirectory);

        // The reparse-point check runs before cleanup, so nothing is deleted through a redirected
        // directory.
        RejectReparseTraversal();

        CleanupStaleUploads(DateTimeOffset.UtcNow - TimeSpan.FromHours(24));

    }



    public async Task<string> SaveAsync(

        Stream source,

        long? declaredLength,

        CancellationToken cancellationToken)

    {

        ArgumentNullException.ThrowIfNull(source);

        // A null length means the size is unknown and is allowed. Zero, negative values and
        // anything over 1 GiB are rejected before any file work.
        if (declaredLength is <= 0 or > 1024L * 1024 * 1024)

        {

            throw new InvalidDataException($"World ZIP uploads must be no larger than {1024L:N0} MiB.");

        }



        await _uploadGate.WaitAsync(cancellationToken).ConfigureAwait(false);

        string? destinationPath = null;

        try

        {

            RejectReparseTraversal();

            CleanupStaleUploads(DateTimeOffset.UtcNow - TimeSpan.FromHours(24));

            lock (_activeUploads)

            {

                if (_activeUploads.Count != 0)

                {

                    // Re-inspecting or confirming would otherwise delete the one retained

                    // upload while the operator is still holding its preview token.

                    throw new InvalidOperationException(

                        "Another world upload is still being previewed or imported. Wait for it to finish before uploading another ZIP.");

                }

            }



            EnforceOwnedUploadQuota();

            // With no declared length, space is reserved for the 1 GiB maximum, so 3 GiB must be
            // free.
            EnsureFreeSpace(declaredLength ?? 1024L * 1024 * 1024);

            // A 32-hex-digit GUID name, opened with CreateNew, fails rather than overwriting an
            // existing file.
            destinationPath = Path.Combine(

                _incomingDirectory,

                FilePrefix + Guid.NewGuid().ToString("N") + ".zip");

            await using var destination = new FileStream(

                destinationPath,

                new FileStreamOptions

                {

                    Mode = FileMode.CreateNew,

                    Access = FileAccess.Write,

                    Share = FileShare.None,

                    Options = FileOptions.WriteThrough | FileOptions.SequentialScan | FileOptions.Asynchronous,

                    BufferSize = 1024 * 1024,

                });



            byte[] buffer = new byte[1024 * 1024];

            long total = 0;

            while (true)

            {

                int read = await source.ReadAsync(buffer, cancellationToken);

                if (read == 0)

                {

                    break;

                }



                // The limit is checked before the chunk is written, so an oversized body never
                // adds bytes beyond the limit. Any partial file is removed by the catch.
                total = checked(total + read);

                if (total > 1024L * 1024 * 1024 || (declaredLength is not null && total > declaredLength.Value))

                {

                    throw new InvalidDataException("World ZIP upload exceeded its bounded request size.");

                }



                await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken);

            }



            // For example, a declared length of 100 bytes with a stream that ends at 90 is
            // rejected, as is an empty body.
            if (total == 0 || (declaredLength is not null && total != declaredLength.Value))

            {

                throw new InvalidDataException("World ZIP upload was empty or incomplete.");

            }



            await destination.FlushAsync(cancellationToken);

            // Passing true asks the OS to flush its own buffers to disk, beyond the stream's
            // buffer.
            destination.Flush(true);

            lock (_activeUploads)

            {

                _activeUploads.Add(destinationPath);

            }



            return destinationPath;

        }

        catch

        {

            // Removes the partial file through Delete, which also clears any active entry.
            if (destinationPath is not null)

            {

                Delete(destinationPath);

            }



            throw;

        }

        finally

        {

            _uploadGate.Release();

        }

    }



    /// <summary>
    /// Throws for paths outside the owned pattern. A missing file or a reparse-point file is left
    /// alone, but the path is still removed from the active set.
    /// </summary>
    public void Delete(string path)

    {

        if (!IsOwnedUploadPath(path))

        {

            throw new InvalidOperationException("Peldedex refused to delete an unowned upload path.");

        }



        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0)

        {

            File.Delete(path);

        }



        lock (_activeUploads)

        {

            _activeUploads.Remove(Path.GetFullPath(path));

        }

    }



    /// <summary>
    /// Removes top-level prefixed ZIPs last written before the cutoff, skipping reparse points.
    /// </summary>
    internal void CleanupStaleUploads(DateTimeOffset olderThanUtc)

    {

        RejectReparseTraversal();

        foreach (string path in Directory.EnumerateFiles(_incomingDirectory, "peldedex-world-*.zip", SearchOption.TopDirectoryOnly))

        {

            var info = new FileInfo(path);

            if ((info.Attributes & FileAttributes.ReparsePoint) == 0 && info.LastWriteTimeUtc < olderThanUtc.UtcDateTime)

            {

                File.Delete(path);

            }

        }

    }



    /// <summary>
    /// Works from a snapshot of the active set, then orders inactive files oldest first, breaking
    /// ties by name, so the oldest are deleted first.
    /// </summary>
    private void EnforceOwnedUploadQuota()

    {

        HashSet<string> active;

        lock (_activeUploads)

        {

            active = new HashSet<string>(_activeUploads, StringComparer.OrdinalIgnoreCase);

        }



        List<FileInfo> candidates = Directory

            .EnumerateFiles(_incomingDirectory, FilePrefix + "*.zip", SearchOption.TopDirectoryOnly)

            .Select(static path => new FileInfo(path))

            .Where(static info => (info.Attributes & FileAttributes.ReparsePoint) == 0)

            .Where(info => !active.Contains(info.FullName))

            .OrderBy(static info => info.LastWriteTimeUtc)

            .ThenBy(static info => info.Name, StringComparer.Ordinal)

            .ToList();

        while (candidates.Count >= MaximumRetainedUploads)

        {

            candidates[0].Delete();

            candidates.RemoveAt(0);

        }

    }



    /// <summary>
    /// Example: a 500 MiB upload needs at least 500 MiB + 2 GiB free on the volume that holds the
    /// incoming directory.
    /// </summary>
    private void EnsureFreeSpace(long incomingBytes)

    {

        var drive = new DriveInfo(Path.GetPathRoot(_incomingDirectory)

            ?? throw new IOException("Peldedex could not resolve the upload volume."));

        long required = checked(incomingBytes + MinimumFreeSpaceReserveBytes);

        if (drive.AvailableFreeSpace < required)

        {

            throw new IOException(

                "The portable Peldedex drive does not have enough free space for this world upload while preserving a 2 GiB safety reserve.");

        }

    }



    /// <summary>
    /// The path must be fully qualified and its parent must equal the incoming directory, compared
    /// case-insensitively. The prefix must match exactly and the extension ".zip" in any case.
    /// </summary>
    private bool IsOwnedUploadPath(string path)

    {

        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path))

        {

            return false;

        }



        string fullPath = Path.GetFullPath(path);

        return string.Equals(Path.GetDirectoryName(fullPath), _incomingDirectory, StringComparison.OrdinalIgnoreCase)

            && Path.GetFileName(fullPath).StartsWith(FilePrefix, StringComparison.Ordinal)

            && Path.GetExtension(fullPath).Equals(".zip", StringComparison.OrdinalIgnoreCase);

    }



    /// <summary>
    /// Throws InvalidDataException unless PathSafety reports the incoming directory as Safe under
    /// the root.
    /// </summary>
    private void RejectReparseTraversal()

    {

        var guard = Peldedex.Core.IO.PathSafety.CheckUnderRoot(

            _rootDirectory,

            _incomingDirectory,

            Peldedex.Core.IO.ReparseWalk.AllExisting);

        if (guard != Peldedex.Core.IO.PathCheck.Safe)

        {

            throw new InvalidDataException(

                "Peldedex's incoming world upload path cannot traverse a reparse point.");

        }

    }

}
