/*
 * Checks whether a string is a key: 1 to 128 characters, each an ASCII letter, digit, hyphen,
 * underscore or dot; null fails.
 */
using System.Linq;

namespace Peldedex.Core.Packages;

public static class GameAdapterFlatKeyValueSyntax
{
    public const int MaximumKeyLength = 128;
    public static bool IsKey(string? value) => value is not null && value.Length is > 0 and <= MaximumKeyLength
        && value.All(static character => character is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_' or '.');
}
