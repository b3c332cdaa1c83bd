using System.Linq;

namespace Peldedex.Core.Packages;

/// <summary>
/// Defines lexical rules for a limited, line-oriented packaged file whose content uses a
/// brace-delimited block as the assigned value.
/// </summary>
public static class GameAdapterBraceBlocksSyntax
{
    /// <summary>
    /// The maximum length for one assigned setting key within the block.
    /// </summary>
    public const int MaximumNameLength = 64;

    /// <summary>
    /// Returns whether the supplied value is accepted as a block name and a setting key.
    /// </summary>
    public static bool IsName(string value) =>
        value is { Length: > 0 } &&
        value.Length <= MaximumNameLength &&
        char.IsAsciiLetter(value[0]) &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character == '_');

    /// <summary>
    /// Parses a single <c>block/Key</c> destination and returns its components upon success.
    /// </summary>
    public static bool TryParse(string? destination, out string block, out string key)
    {
        // Both outputs are set before any return, so a failed parse always leaves them empty
        // rather than holding partial results.
        block = key = string.Empty;
        // A null destination yields null parts, which the length pattern below rejects.
        var parts = destination?.Split('/');

        // Exactly one slash is allowed: "Video/Width" passes, "Video/Width/X" splits into three
        // parts, and "Video/" leaves an empty key that fails IsName.
        if (parts is not { Length: 2 } ||
            !IsName(parts[0]) ||
            !IsName(parts[1]))
        {
            return false;
        }

        block = parts[0];
        key = parts[1];
        return true;
    }

    /// <summary>
    /// Returns whether the supplied UTF-8 value contains no control character or surrounding white space
    /// and is not a lone brace or bracket.
    /// </summary>
    public static bool IsValue(string value) =>
        value is { Length: <= 1024 } &&
        value.All(character => !char.IsControl(character)) &&
        value.Trim().Length == value.Length &&
        value is not ("{" or "}" or "[" or "]");
}
