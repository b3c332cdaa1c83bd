/*
 * Serves pre-verified compatibility files from a local bundle to code that expects a downloader,
 * so adapter packages can be obtained offline. OpenAsync reads and verifies the signed catalog,
 * then loads each archive it lists, checking size budgets and hash pins, and keeps everything in
 * memory keyed by URI. DownloadAsync then answers only for those exact URIs.
 */
using Peldedex.Core.Packages;

namespace Peldedex.Service.Packages;

internal sealed class OfflineCompatibilityBundle : IGameAdapterRepositoryV2Downloader
{
    /// <summary>
    /// Keyed by absolute URI with ordinal comparison; holds the catalog bytes plus one archive per
    /// catalog entry.
    /// </summary>
    private readonly IReadOnlyDictionary<string, byte[]> _contents;

    private OfflineCompatibilityBundle(IReadOnlyDictionary<string, byte[]> contents) => _contents = contents;
    internal static async Task<OfflineCompatibilityBundle> OpenAsync(
        string portableRoot,string bundleRoot,Uri catalogUri,IGameAdapterCatalogV2Trust catalogTrust,Version hostVersion,CancellationToken token)
    {
        var catalog=await ReadBoundedAsync(portableRoot,Path.Combine(bundleRoot,"catalog-v2.json"),
            262144,token).ConfigureAwait(false);
        // Signature and compatibility checks run before any archive is read, so an untrusted
        // catalog never causes archive reads.
        var verified=GameAdapterCatalogV2Codec.VerifyAndParse(catalog,catalogTrust,catalogUri,hostVersion,null,true);
        // The catalog is stored under its own URI, so it can also be fetched through
        // DownloadAsync.
        var contents=new Dictionary<string,byte[]>(StringComparer.Ordinal){[catalogUri.AbsoluteUri]=catalog};
        long total=catalog.Length;
        foreach(var entry in verified.Catalog.Entries)
        {
            // The running total includes the catalog, capped at 32 MiB. Example: a 100,000-byte
            // catalog plus eight 4 MiB archives reaches 33,654,432 and fails on the eighth. An
            // oversized single entry short-circuits before adding.
            if(entry.ArchiveLength>4194304 ||
                (total+=entry.ArchiveLength)>33554432)
                throw new InvalidDataException("The offline compatibility closure exceeds its metadata-only resource budget.");
            var archive=await ReadBoundedAsync(portableRoot,
                Path.Combine(bundleRoot,"archives",entry.ArchiveSha256+".peldedex-game"),
                4194304,token).ConfigureAwait(false);
            // The file name alone is not trusted: length and lowercase hex SHA-256 are recomputed
            // and must equal the catalog's pin.
            if(archive.Length!=entry.ArchiveLength || Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(archive))!=entry.ArchiveSha256)
                throw new InvalidDataException("A bundled compatibility archive differs from its signed catalog pin.");
            // Add throws on a duplicate package URI, including one equal to the catalog URI.
            contents.Add(entry.PackageUri,archive);
        }

        return new(contents);
    }
    public Task<byte[]> DownloadAsync(Uri uri,int maximumBytes,CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // A URI missing from the bundle, or bytes larger than the caller's limit, is rejected; the
        // exception is thrown directly, not as a faulted task.
        if(!_contents.TryGetValue(uri.AbsoluteUri,out var bytes) || bytes.Length>maximumBytes)
            throw new InvalidDataException("The offline compatibility request is outside the exact signed bundle closure.");
        // A copy is returned so callers cannot alter the stored bytes.
        return Task.FromResult(bytes.ToArray());
    }
    private static async Task<byte[]> ReadBoundedAsync(string root,string path,int maximum,CancellationToken token)
    {
        // Runs before opening, so the path cannot pass through a reparse point under the root.
        Firewall.FirewallCommand.EnsureNoReparsePointTraversal(root,path);
        await using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,
            FileShare.Read,bufferSize:64*1024,FileOptions.Asynchronous|FileOptions.SequentialScan);
        // Empty files and files over the limit are rejected before allocating.
        if(stream.Length is <1 or > int.MaxValue || stream.Length>maximum)
            throw new InvalidDataException("A compatibility bundle file is absent or oversized.");
        var bytes=new byte[(int)stream.Length];
        await stream.ReadExactlyAsync(bytes,token).ConfigureAwait(false);
        // One more byte after the exact read means the file grew since its length was taken.
        if(stream.ReadByte()!=-1) throw new InvalidDataException("A compatibility bundle file grew during verification.");
        return bytes;
    }
}
