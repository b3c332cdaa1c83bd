namespace Peldedex.Service.Mods;

using Peldedex.Core.Mods;
using System.Diagnostics.CodeAnalysis;

/// <summary>Downloads one public Workshop item by documented argv into NotDownloaded staging; verifies directory and Peldedex manifest before any commit.</summary>
internal interface ISteamWorkshopDownloader
{
    /// <summary>
    /// The item id is a string while the app id is numeric; the returned directory stays staged
    /// until a caller commits it.
    /// </summary>
    Task<(string BundleHash, long Bytes)> DownloadAsync(
        long workshopAppId, string itemId,
        ModContentStore store,
        Func<string, Task> progress,
        CancellationToken cancellationToken);
}
