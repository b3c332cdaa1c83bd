using System.Text.Json;
using Peldedex.Core.IO;
using Peldedex.Core.Serialization;

namespace Peldedex.Core.Mods;

/// <summary>One file of a Workshop item: where it sits in the item, its size and the hash it is kept under.</summary>
public sealed record WorkshopBundleFile(string RelativePath, long Size, string Sha512);

/// <summary>
/// A downloaded Workshop item kept in the mod content store: each non-empty file under its own hash,
/// and a JSON list of the files (the bundle) under the hash that names the item's version.
/// </summary>
public static class WorkshopBundle
{
    /// <summary>
    /// Keeps every file under <paramref name="folder"/> and then the list of them; returns the list's
    /// hash and size, which a mod entry records, and the files.
    /// </summary>
    public static async Task<(string Sha512, long Size, IReadOnlyList<WorkshopBundleFile> Files)> CaptureAsync(
        string folder, ModContentStore store, CancellationToken cancellationToken)
    {
        var root = Path.GetFullPath(folder);
        var files = new List<WorkshopBundleFile>();
        foreach (var path in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("The Workshop item holds a link Peldedex does not follow.");
            var relative = PathSafety.NormalizeRelativePath(Path.GetRelativePath(root, path).Replace('\\', '/'));
            var size = new FileInfo(path).Length;
            var hash = await ModContentStore.HashFileAsync(path, cancellationToken).ConfigureAwait(false);
            if (size > 0)
            {
                await using var input = File.OpenRead(path);
                await store.AddAsync(input, hash, size, cancellationToken).ConfigureAwait(false);
            }
            files.Add(new WorkshopBundleFile(relative, size, hash));
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(files, PeldedexJson.Options);
        using var listing = new MemoryStream(bytes);
        var listingHash = Convert.ToHexStringLower(System.Security.Cryptography.SHA512.HashData(bytes));
        await store.AddAsync(listing, listingHash, bytes.Length, cancellationToken).ConfigureAwait(false);
        return (listingHash, bytes.Length, files);
    }

    /// <summary>The files of the bundle kept under <paramref name="sha512"/>; a damaged list is refused.</summary>
    public static async Task<IReadOnlyList<WorkshopBundleFile>> ReadAsync(
        ModContentStore store, string sha512, CancellationToken cancellationToken)
    {
        var bytes = await File.ReadAllBytesAsync(store.GetPath(sha512), cancellationToken).ConfigureAwait(false);
        if (!string.Equals(Convert.ToHexStringLower(System.Security.Cryptography.SHA512.HashData(bytes)), sha512, StringComparison.Ordinal))
            throw new InvalidDataException("The stored Workshop item no longer matches its hash.");
        var files = JsonSerializer.Deserialize<WorkshopBundleFile[]>(bytes, PeldedexJson.Options)
            ?? throw new InvalidDataException("The stored Workshop item is empty.");
        if (files.Any(file => file is null || file.Size < 0 || !ModSetRules.IsSha512(file.Sha512)
            || !PathSafety.IsForwardSlashRelativePath(file.RelativePath)))
            throw new InvalidDataException("The stored Workshop item lists a file Peldedex cannot use.");
        return files;
    }

    /// <summary>Whether the bundle and every non-empty file it lists are kept intact.</summary>
    public static async Task<bool> IsCompleteAsync(ModContentStore store, string sha512, CancellationToken cancellationToken)
    {
        if (!File.Exists(store.GetPath(sha512)))
            return false;
        IReadOnlyList<WorkshopBundleFile> files;
        try
        {
            files = await ReadAsync(store, sha512, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException)
        {
            return false;
        }
        foreach (var file in files.Where(file => file.Size > 0))
        {
            if (!await store.VerifyAsync(file.Sha512, file.Size, cancellationToken).ConfigureAwait(false))
                return false;
        }
        return true;
    }

    /// <summary>Writes one file of a bundle to <paramref name="destination"/>, checking its size and hash on the way.</summary>
    public static async Task CopyOutAsync(
        ModContentStore store, WorkshopBundleFile file, string destination, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920, FileOptions.Asynchronous))
            {
                if (file.Size > 0)
                {
                    await using var input = File.OpenRead(store.GetPath(file.Sha512));
                    var hash = await ModContentStore.CopyHashedAsync(input, output, file.Size, cancellationToken).ConfigureAwait(false);
                    if (!string.Equals(hash, file.Sha512, StringComparison.Ordinal))
                        throw new InvalidDataException("The stored copy of " + file.RelativePath + " no longer matches its hash.");
                }
            }
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }
}
