/*
 * Provides two static rule sets for the game gallery: one decides when a catalog refresh may be
 * activated without the user, and the other matches free-text searches against item fields.
 */
using System;
using System.Globalization;
using System.Linq;
using Peldedex.Core.Packages;

namespace Peldedex.Desktop;

/// <summary>
/// Governs Apply & Test's initial Gallery refresh without expanding the rare
/// automatic activation path to removals or version changes.
/// </summary>
internal static class GameGalleryRefreshRules
{
    /// <summary>
    /// This is true only when the repository check reports Unchanged and the token has exactly 64
    /// characters; a null token or any other length returns false.
    /// </summary>
    internal static bool ShouldAutomaticallyActivate(
        GamePackageCatalogResult result) =>
        result.RepositoryCheckState == GamePackageRepositoryCheckState.Unchanged &&
        result.ExpectedUpdateToken is { Length: 64 };
}

internal static class GameGallerySearchRules
{
    private const CompareOptions MatchOptions =
        CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

    internal static bool Matches(string? query, params string?[] fields)
    {
        // The query is split on whitespace with empty entries dropped, so a null or blank query
        // yields no terms and All then matches every item.
        var terms = (query ?? string.Empty)
            .Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        var compare = CultureInfo.InvariantCulture.CompareInfo;
        // Each term must occur in at least one non-empty field; case and diacritics are ignored,
        // so "cafe ser" matches "Café Server".
        return terms.All(term =>
            fields.Any(field => !string.IsNullOrEmpty(field) &&
                compare.IndexOf(field, term, MatchOptions) >= 0));
    }
}
