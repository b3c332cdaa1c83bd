namespace Peldedex.Core.Mods;

/// <summary>
/// Putting files into the store and dropping the ones no server lists any more.
/// </summary>
public sealed partial class ModContentStore
{
    /// <summary>
    /// Keeps <paramref name="source"/> under <paramref name="sha512"/>. A file already kept with that
    /// hash and size is left as it is; otherwise the copy must have exactly <paramref name="size"/>
    /// bytes, no more than <paramref name="maximumBytes"/> when given, and hash to its name.
    /// </summary>
    public async Task AddAsync(
        Stream source,
        string sha512,
        long size,
        CancellationToken cancellationToken,
        long? maximumBytes = null)
    {
        if (maximumBytes is { } maximum && size > maximum)
        {
            throw new InvalidDataException("The mod file is larger than Peldedex accepts.");
        }

        var path = GetPath(sha512);
        if (await VerifyAsync(sha512, size, cancellationToken).ConfigureAwait(false))
        {
            return;
        }

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            string hash;
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920, FileOptions.Asynchronous))
            {
                hash = await CopyHashedAsync(source, output, size, cancellationToken).ConfigureAwait(false);
            }

            if (!string.Equals(hash, sha512, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The mod file does not match its published hash.");
            }

            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// Deletes every kept file whose hash is not in <paramref name="referenced"/> and that was last
    /// written at least <paramref name="minimumAge"/> before <paramref name="nowUtc"/>. Returns how
    /// many were deleted.
    /// </summary>
    public int PruneUnreferenced(IReadOnlySet<string> referenced, TimeSpan minimumAge, DateTime nowUtc)
    {
        if (!Directory.Exists(_directory))
        {
            return 0;
        }

        var deleted = 0;
        foreach (var file in new DirectoryInfo(_directory).EnumerateFiles("*", SearchOption.AllDirectories))
        {
            if (referenced.Contains(file.Name) || nowUtc - file.LastWriteTimeUtc < minimumAge)
            {
                continue;
            }

            file.Delete();
            deleted++;
        }

        return deleted;
    }
}
