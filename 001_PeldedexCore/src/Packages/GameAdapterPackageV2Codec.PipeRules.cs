using System.Globalization;
using System.Text;

namespace Peldedex.Core.Packages;

/// <summary>
/// The codec's rules that the pipe checks requests against, moved here from
/// GameAdapterPackageV2Codec.ModsAndMapLists.cs (IsWorkshopTag), .LogsAndRoleCredentials.cs
/// (NormalizePlayerMessageText) and
/// GameAdapterPackageV2.Codec.cs (MaximumPlayerMessageLength) while those pieces are out of the build.
/// </summary>
public static partial class GameAdapterPackageV2Codec
{
    public const int MaximumPlayerMessageLength = 120;

    // One Steam Workshop map tag: 1 to 40 characters with no surrounding spaces, made of letters, digits
    // and a few punctuation marks.
    public static bool IsWorkshopTag(string tag)
        => tag is not null
           && tag.Length is >= 1 and <= 40
           && tag.Trim().Length == tag.Length
           && tag.All(character => char.IsAsciiLetterOrDigit(character) || character is ' ' or '+' or '-' or '_'
               or '.' or '\'' or '/' or '&');

    /// <summary>
    /// Fails closed to a clean, printable, bounded single-line message.
    /// </summary>
    /// <remarks>
    /// An accented character is decomposed and cleared of its combining marks
    /// rather than being dropped outright, so 'café' becomes 'cafe'. A character
    /// with no ASCII spelling at all disappears and leaves its whitespace
    /// collapsed, which keeps the shape of the surrounding words.
    /// </remarks>
    public static string NormalizePlayerMessageText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }
        var normalized = new StringBuilder(text.Length);
        // FormD splits 'é' into 'e' and a combining mark, and the mark is skipped. For example, "
        // Héllo,\t\twörld?? " becomes "Hello, world".
        foreach (var character in text.Normalize(NormalizationForm.FormD))
        {
            if (CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.NonSpacingMark)
            {
                continue;
            }
            if (char.IsAsciiLetterOrDigit(character)
                || character is '!' or ',' or '-' or '.' or ':')
            {
                normalized.Append(character);
            }
            else if (character is '\t' or '\n' or '\v' or '\f' or '\r' or ' ')
            {
                // A run of whitespace becomes one space, and leading whitespace adds nothing
                // because the builder is still empty.
                if (normalized.Length > 0 && normalized[^1] != ' ')
                {
                    normalized.Append(' ');
                }
            }
        }
        // Trim removes a trailing collapsed space, and TrimEnd removes a space left at the cut.
        // Input made only of dropped characters, like "???", returns empty.
        var result = normalized.ToString().Trim();
        return result.Length <= MaximumPlayerMessageLength
            ? result
            : result[..MaximumPlayerMessageLength].TrimEnd();
    }
}
