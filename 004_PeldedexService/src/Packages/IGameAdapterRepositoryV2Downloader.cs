namespace Peldedex.Service.Packages;

using System.Diagnostics.CodeAnalysis;

/// <summary>OS transport. Production callers must give the bearer pinned-TLS transport and already require HTTPS/the exact public endpoint.</summary>
internal interface IGameAdapterRepositoryV2Downloader
{
    /// <summary>
    /// maximumBytes caps the download; the whole body comes back in memory as one array.
    /// </summary>
    Task<byte[]> DownloadAsync(Uri uri, int maximumBytes, CancellationToken cancellationToken);
}
