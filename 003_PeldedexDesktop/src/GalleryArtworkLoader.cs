using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;

namespace Peldedex.Desktop;

/// <summary>
/// Gallery artwork is fetched separately from the catalog, in bounded batches.
/// </summary>
internal static class GalleryArtworkLoader
{
    /// <summary>
    /// Ids of packages that have artwork which is not loaded yet, each id once.
    /// </summary>
    internal static IReadOnlyList<string> PackageIdsToFetch(
        IEnumerable<GamePackageCatalogItem> packages)
    {
        // Ordinal comparison keeps ids that differ only in case as separate entries.
        return packages
            .Where(package => package.HasArtwork && package.ArtworkPngBase64 is null)
            .Select(package => package.PackageId)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Fills the artwork in <paramref name="packageIds"/> in bounded batches.
    /// Anything the service did not answer for stays unavailable on screen
    /// instead of being retried forever.
    /// </summary>
    internal static async Task LoadAsync(
        IReadOnlyList<string> packageIds,
        Func<GamePackageArtworkPayload, CancellationToken, Task<GamePackageArtworkResult>> fetch,
        Action<string, string> apply,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(packageIds);
        ArgumentNullException.ThrowIfNull(fetch);
        ArgumentNullException.ThrowIfNull(apply);
        // Unanswered ids stay in the list and are asked for again in the next batch, as long as
        // the previous batch made some progress.
        var remaining = packageIds.Distinct(StringComparer.Ordinal).ToList();
        while (remaining.Count > 0)
        {
            // At most 256 ids per request. For example, 600 fully answered ids take batches of
            // 256, 256 and 88.
            string[] batch = remaining.Take(256).ToArray();
            GamePackageArtworkResult? result =
                await fetch(new GamePackageArtworkPayload(batch), cancellationToken).ConfigureAwait(true);
            int progressed = 0;
            // A null result counts as no progress and ends the loop.
            foreach (GamePackageArtworkItem item in result?.Items ?? Array.Empty<GamePackageArtworkItem>())
            {
                // Only ids that were asked for may change the screen, and a
                // duplicate answer for the same id must not be applied twice.
                if (item is null || !remaining.Remove(item.PackageId))
                {
                    continue;
                }
                progressed++;
                apply(item.PackageId, item.ArtworkPngBase64);
            }
            if (progressed == 0)
            {
                // No progress is not retried: that would spin against a service
                // that keeps saying no.
                break;
            }
        }
    }
}
