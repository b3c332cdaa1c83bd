using System.Linq;

namespace Peldedex.Core.Packages;

/// <summary>
/// Defines lexical rules for a limited, line-oriented packaged file whose content is
/// an argument list.
/// </summary>
public static class GameAdapterCommandLinesSyntax
{
    /// <summary>
    /// The maximum length for a command name.
    /// </summary>
    public const int MaximumCommandLength = 64;

    /// <summary>
    /// Returns whether the supplied value is accepted as a command name.
    /// </summary>
    public static bool IsCommand(string value) => value is { Length: > 0 } && value.Length <= MaximumCommandLength && char.IsAsciiLetter(value[0]) && value.All(character => char.IsAsciiLetterOrDigit(character) || character == '_');

    /// <summary>
    /// Returns whether the supplied value is accepted as UTF-8 argument text.
    /// </summary>
    public static bool IsValue(string value) =>
        value is { Length: <= 1024 } &&
        !value.Any(character => character is '\0' or '\n' or '\r');
}
