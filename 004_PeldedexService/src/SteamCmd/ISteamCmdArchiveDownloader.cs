/*
 * Downloads a SteamCMD archive into a caller's stream under a byte cap, reporting progress.
 */
namespace Peldedex.Service.SteamCmd;

internal interface ISteamCmdArchiveDownloader
{
    Task DownloadAsync(Uri source, Stream destination, long maximumBytes, Func<long, long?, CancellationToken, Task> progress, CancellationToken cancellationToken);
}
