/*
 * Builds the full list of files a distribution installs by appending its raw files to its ordinary
 * file definitions, recasting each raw file so its source and destination paths are the same.
 */
using System.Collections.Immutable;
using System.Linq;

namespace Peldedex.Core.Packages;

public static class GameAdapterHttpsZipInventory
{
    public static IReadOnlyList<GameAdapterHttpsZipFileDefinition> GetInstalledFiles(
        GameAdapterHttpsZipDistributionDefinition distribution)
    {
        ArgumentNullException.ThrowIfNull(distribution);
        // With no raw files, the distribution's own Files list is returned directly instead of a
        // new array.
        if (distribution.RawFiles is null)
        {
            return distribution.Files;
        }

        return distribution.Files
            .Concat(distribution.RawFiles.Select(raw => new GameAdapterHttpsZipFileDefinition
            {
                SourceRelativePath = raw.DestinationRelativePath,
                DestinationRelativePath = raw.DestinationRelativePath,
                Length = raw.Length,
                Sha256 = raw.Sha256
            }))
            .ToImmutableArray();
    }
}
