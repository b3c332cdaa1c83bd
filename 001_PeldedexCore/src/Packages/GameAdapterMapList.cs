namespace Peldedex.Core.Packages;

/// <summary>
/// The one representation of a game's set of startup maps: its items in
/// priority order, separated by one ASCII space. Priority order means the
/// first item is the map the game starts on, and an item can never contain a
/// space, so spaces only ever separate.
///
/// An item is one workshop map (<c>workshop/</c> plus its numeric id), one
/// installed map with a <c>.bsp</c> extension (the dotted form games use on
/// their command line), or a stock map's bare name.
/// </summary>
public static class GameAdapterMapList
{
    public const int MaximumItems = 64;
    public const int MaximumLength = 4096;
    public const int MaximumNameLength = 64;
    public const string WorkshopPrefix = "workshop/";

    public static bool IsItem(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return false;
        }
        if (value.StartsWith(WorkshopPrefix, StringComparison.Ordinal))
        {
            var id = value[WorkshopPrefix.Length..];
            // A workshop id is 1 to 20 ASCII digits with no leading zero, so each id has a single
            // spelling.
            return id.Length is >= 1 and <= 20 &&
                   id[0] != '0' &&
                   id.All(char.IsAsciiDigit);
        }
        // A name starts with a letter, digit or underscore, never ends with a dot and never
        // contains "..". "arena.bsp" passes, "arena..bsp" fails.
        return value.Length <= MaximumNameLength &&
               (char.IsAsciiLetterOrDigit(value[0]) || value[0] == '_') &&
               value[^1] != '.' &&
               !value.Contains("..", StringComparison.Ordinal) &&
               value.All(character =>
                   char.IsAsciiLetterOrDigit(character) ||
                   character is '-' or '.' or '_');
    }

    public static bool IsValid(string? value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > MaximumLength)
        {
            return false;
        }
        // Split keeps empty items, so a leading, trailing or doubled space fails IsItem.
        // Duplicates are detected ignoring case.
        var items = value.Split(' ');
        return items.Length is >= 1 and <= MaximumItems &&
               items.All(IsItem) &&
               items.Distinct(StringComparer.OrdinalIgnoreCase).Count() == items.Length;
    }

    public static IReadOnlyList<string> Items(string value)
    {
        if (!IsValid(value))
        {
            throw new InvalidDataException("The map list is not valid.");
        }
        return value.Split(' ');
    }

    public static string First(string value) => Items(value)[0];

    /// <summary>
    /// Null for stock maps, installed maps and invalid items.
    /// </summary>
    public static string? WorkshopId(string item) =>
        IsItem(item) && item.StartsWith(WorkshopPrefix, StringComparison.Ordinal)
            ? item[WorkshopPrefix.Length..]
            : null;
}
