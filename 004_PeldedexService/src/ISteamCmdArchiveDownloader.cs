/*
 * Declares a size-capped download into a caller-supplied stream, with an asynchronous progress
 * callback.
 */
using System.Net.Sockets;
using Peldedex.Core.Packages;

namespace Peldedex.Service;

internal interface ISteamCmdArchiveDownloader
{
    Task DownloadAsync(Uri source, Stream destination, long maximumBytes, Func<long, long?, CancellationToken, Task> progress, CancellationToken cancellationToken);
}
