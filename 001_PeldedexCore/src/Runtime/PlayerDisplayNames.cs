namespace Peldedex.Core.Runtime;

/// <summary>
/// The form in which a player's name is shown on tiles, in reports and in Discord.
/// </summary>
public static class PlayerDisplayNames
{
    public static string Format(string name) => (name ?? string.Empty).Trim();
}
