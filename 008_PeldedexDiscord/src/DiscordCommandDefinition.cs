namespace Peldedex.Discord;

/// <summary>
/// One command of the catalog: its scope and kind, the word that names it and its aliases, the
/// package capability it needs, and the texts its help shows.
/// </summary>
public sealed record DiscordCommandDefinition(
    DiscordCommandScope Scope,
    DiscordCommandKind Kind,
    string Name,
    IReadOnlyList<string> Aliases,
    DiscordCommandRequirement Requires,
    string Summary,
    IReadOnlyList<string> Details,
    IReadOnlyList<string> Usage,
    IReadOnlyList<DiscordCommandValue> Values,
    string Access,
    string Reply,
    IReadOnlyList<string> Examples)
{
    /// <summary>
    /// Game actions take a trailing "now"; manager commands do not.
    /// </summary>
    public bool AcceptsNow => Scope == DiscordCommandScope.Game;

    /// <summary>
    /// The name or one of the aliases, ignoring case.
    /// </summary>
    public bool Matches(string word) =>
        Name.Equals(word, StringComparison.OrdinalIgnoreCase)
        || Aliases.Any(alias => alias.Equals(word, StringComparison.OrdinalIgnoreCase));
}

/// <summary>
/// One value a command takes: whether it turns the override on, its hours when it has some,
/// whether it may follow "on", and what it means.
/// </summary>
public sealed record DiscordCommandValue(string Word, bool Enables, int? Hours, bool AllowedAfterOn, string Meaning);
