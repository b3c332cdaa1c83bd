/*
 * Decides when a refreshed catalog switches to its pending list: an update must be available with
 * a 64-character token, and on open the current list must also be empty.
 */
using Peldedex.Core.Packages;

namespace Peldedex.Desktop;

internal static class GameGalleryRefreshRules
{
    internal static bool ShouldAutomaticallyActivate(GamePackageCatalogResult result)
    {
        return result.RepositoryCheckState is GamePackageRepositoryCheckState.UpdateAvailable
            && result.ExpectedUpdateToken is { Length: 64 };
    }

    internal static bool ShouldActivateOnOpen(GamePackageCatalogResult result)
    {
        return result.Packages.Count == 0 && ShouldAutomaticallyActivate(result);
    }
}
