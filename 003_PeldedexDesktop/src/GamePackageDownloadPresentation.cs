using Peldedex.Core.Edition;
using Peldedex.Core.Packages;

namespace Peldedex.Desktop;

/// <summary>
/// The strings a Game Gallery package download may show, before and while a
/// package downloads.
/// </summary>
internal static class GamePackageDownloadPresentation
{
    internal const string ActionLabel = "Get this game";

    internal const string StatusLabel = "Not on this PC";

    internal const string Summary =
        "Choosing this game downloads its small Peldedex server package from peldedex.ca and checks "
        + "its signature. Its setup shows after that.";

    internal const string ButtonToolTip =
        "Downloads this game's Peldedex server package from peldedex.ca, checks its signature, "
        + "then opens its setup. No other game's package is downloaded.";

    internal const string OneGameConfirmTitle = "This PC's one game";

    internal const string OneGameConfirmButton = "Get this game";

    /// <summary>
    /// Shown under the summary: names the package version that is downloaded.
    /// </summary>
    internal static string PackageLine(GamePackageCatalogItem package)
    {
        // The version is shown as the catalog gives it, with no formatting.
        return $"Package version {package.PackageVersion} · downloaded from peldedex.ca when you choose this game";
    }

    internal static string Starting(string displayName)
    {
        return $"Getting {displayName} from peldedex.ca…";
    }

    internal static string Ready(string displayName)
    {
        return $"{displayName} is ready to set up.";
    }

    internal static string Failed(string displayName, string reason)
    {
        return $"{displayName} was not downloaded. {reason}";
    }

    /// <summary>
    /// Asked before a package that would become this installation's one game
    /// is downloaded. Null when the edition sets no limit on installed games.
    /// </summary>
    internal static string? OneGameConfirmation(PeldedexEditionStatus? edition, string displayName)
    {
        // No confirmation when the edition is unknown or sets no installed-game limit.
        if (edition?.MaximumInstalledGames is null)
        {
            return null;
        }
        // Only NoLicence gets the licence wording. Any other limiting reason gets the demo
        // wording.
        return edition.LimitedBecause == PeldedexLimitReason.NoLicence
            ? "Without a licence this PC gets one game from peldedex.ca, "
              + $"and it can be changed once a month. Get {displayName} as this PC's game? "
              + "A licence code removes the limit."
            : "The demo gets one game from peldedex.ca, and it can be "
              + $"changed once a month. Get {displayName} as this PC's game? The full version has every game.";
    }

    /// <summary>
    /// The first package refusal message in the catalog, or null when it has none.
    /// </summary>
    internal static string? RefusalLine(GamePackageCatalogResult? catalog)
    {
        // Only the first notice is shown. A null catalog, a null list or an empty list all give
        // null.
        IReadOnlyList<GamePackageRefusalNotice>? notices = catalog?.PackageRefusals;
        return notices is { Count: > 0 } ? notices[0].Message : null;
    }
}
