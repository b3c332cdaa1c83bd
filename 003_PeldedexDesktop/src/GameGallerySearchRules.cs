using System.Globalization;

namespace Peldedex.Desktop;

/// <summary>
/// Search terms are invariant-culture, case-insensitive and accent-insensitive,
/// so typing "sed" finds a game whose title is "Sēd" on a keyboard that cannot
/// type the accent.
/// </summary>
internal static class GameGallerySearchRules
{
    private const CompareOptions MatchOptions =
        CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace;

    /// <summary>
    /// Every term must appear in at least one field. A null or blank query has no terms and so
    /// matches everything. Null or empty fields never match.
    /// </summary>
    internal static bool Matches(string? query, params string?[] fields)
    {
        // An empty separator array splits on whitespace, and runs of spaces give no empty terms.
        string[] terms = (query ?? string.Empty).Split(
            Array.Empty<char>(),
            StringSplitOptions.RemoveEmptyEntries);
        CompareInfo compare = CultureInfo.InvariantCulture.CompareInfo;
        return terms.All(term => fields.Any(field =>
        {
            return !string.IsNullOrEmpty(field)
                   && compare.IndexOf(field, term, MatchOptions) >= 0;
        }));
    }
}
