using System;
using System.Linq;

namespace Peldedex.Core.Packages;

/// <summary>
/// Defines the limited subset of simple YAML scalar paths understood by the
/// game-adapter layer.
/// </summary>
/// <remarks>
/// Paths are direct top-level or parent/child object keys.
/// </remarks>
public static class GameAdapterYamlPathSyntax
{
    /// <summary>
    /// The maximum length of one YAML key.
    /// </summary>
    public const int MaximumKeyLength = 64;

    /// <summary>
    /// The maximum length of a scalar value.
    /// </summary>
    public const int MaximumValueLength = 1024;

    /// <summary>
    /// Determines whether a value is an unquoted YAML map key.
    /// </summary>
    public static bool IsKey(string? value) =>
        value is { Length: > 0 } &&
        value.Length <= MaximumKeyLength &&
        (char.IsAsciiLetter(value[0]) || value[0] == '_') &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');

    /// <summary>
    /// Attempts to parse a top-level or two-level key slash path.
    /// </summary>
    public static bool TryParse(string? destination, out string? parent, out string key)
    {
        parent = null;
        key = string.Empty;

        if (destination is null)
        {
            return false;
        }

        // An empty destination splits into one empty part, and "a/" or "/a" each leave an empty
        // part; all of these fail IsKey.
        var parts = destination.Split('/');

        // At most one slash is allowed: "video/width" passes, while "a/b/c" is rejected.
        if (parts.Length is > 2 || !parts.All(IsKey))
        {
            return false;
        }

        if (parts.Length == 2)
        {
            parent = parts[0];
        }

        // The key is always the last part: "video/width" gives parent "video" and key "width",
        // while "width" alone leaves parent null.
        key = parts[^1];
        return true;
    }

    /// <summary>
    /// Determines whether text is accepted for a YAML scalar substitution.
    /// </summary>
    public static bool IsValue(string? value) =>
        value is { Length: <= MaximumValueLength } &&
        !value.Any(char.IsControl);

    /// <summary>
    /// Determines whether a scalar can be safely emitted as a YAML plain scalar.
    /// </summary>
    public static bool IsPlainString(string value) =>
        value.Length > 0 &&
        IsValue(value) &&
        value[0] != ' ' &&
        value[^1] != ' ' &&
        "-?:,[]{}#&*!|>'\"%@`".IndexOf(value[0], StringComparison.Ordinal) < 0 &&
        !value.Contains(": ", StringComparison.Ordinal) &&
        !value.Contains(" #", StringComparison.Ordinal) &&
        value[^1] != ':' &&
        value is not ("~" or "null" or "Null" or "NULL");
}
