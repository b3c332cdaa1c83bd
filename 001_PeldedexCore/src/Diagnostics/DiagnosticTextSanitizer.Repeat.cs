/*
 * Redacts and bounds diagnostic text line by line. Line endings are unified, and each line has its
 * control characters other than tab replaced. The whole line is then swapped for RedactedLine if
 * it holds a caller-supplied exact value, a listed term, a Bearer value or a URI with a user and
 * password. Lines are rejoined with Environment.NewLine. Sanitize caps the result at 128 Ki
 * characters and 1024 lines and marks the cut with a truncation line.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Peldedex.Core.Diagnostics;

public static partial class DiagnosticTextSanitizer
{
    public const string RedactedLine = "[REDACTED: diagnostic line contained sensitive material]";
    private const int MaximumCharacters = 128 * 1024;
    private const int MaximumLines = 1024;

    /// <summary>
    /// Matched as case-insensitive substrings, so a term inside a longer word, such as "tokens",
    /// also redacts the whole line.
    /// </summary>
    private static readonly string[] SensitiveTerms =
    [
        "password", "passwd", "pwd", "secret", "token", "credential", "authorization", "cookie",
        "api key", "apikey", "api_key", "private key", "game id", "gameid", "join code", "discord",
    ];

    public static string Sanitize(string text, IReadOnlyCollection<string>? exactSensitiveValues = null) =>
        SanitizeCore(text, exactSensitiveValues, MaximumCharacters, MaximumLines);

    // Same redaction without the character and line limits.
    public static string SanitizeComplete(string text, IReadOnlyCollection<string>? exactSensitiveValues = null) =>
        SanitizeCore(text, exactSensitiveValues, int.MaxValue, int.MaxValue);

    private static string SanitizeCore(
        string text,
        IReadOnlyCollection<string>? exactSensitiveValues,
        int maximumCharacters,
        int maximumLines)
    {
        // Null or empty input yields an empty string.
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        var lines = normalized.Split('\n');
        var builder = new StringBuilder(Math.Min(normalized.Length, maximumCharacters));
        var included = 0;
        foreach (var originalLine in lines)
        {
            // Checked before each line, so the cut is noted only when input remains. Split turns a
            // final newline into a trailing empty element that counts here. For example, 1024
            // lines ending in a newline make 1025 elements and get the marker.
            if (included >= maximumLines || builder.Length >= maximumCharacters)
            {
                AppendLine(builder, "[TRUNCATED: diagnostic text exceeded the safe export limit]");
                break;
            }

            var line = StripUnsafeControlCharacters(originalLine);
            if (ContainsSensitiveMaterial(line, exactSensitiveValues))
            {
                line = RedactedLine;
            }

            // A line that would overrun the character cap is cut to fit together with its line
            // break. Example: with 10 characters left and a two-character Windows line break, the
            // first 8 characters are kept and the marker follows.
            var available = maximumCharacters - builder.Length;
            if (line.Length + Environment.NewLine.Length > available)
            {
                var length = Math.Max(0, available - Environment.NewLine.Length);
                AppendLine(builder, line[..Math.Min(line.Length, length)]);
                AppendLine(builder, "[TRUNCATED: diagnostic text exceeded the safe export limit]");
                break;
            }

            AppendLine(builder, line);
            included++;
        }

        // Drops the line break after the last line, along with any empty lines just before it.
        return builder.ToString().TrimEnd('\r', '\n');
    }

    private static bool ContainsSensitiveMaterial(string line, IReadOnlyCollection<string>? exactSensitiveValues)
    {
        // Null or empty entries are skipped because every string contains the empty string, which
        // would redact every line.
        if (exactSensitiveValues is not null && exactSensitiveValues.Any(value =>
            !string.IsNullOrEmpty(value) && line.Contains(value, StringComparison.Ordinal)))
        {
            return true;
        }

        return SensitiveTerms.Any(term => line.Contains(term, StringComparison.OrdinalIgnoreCase))
            || BearerValueRegex().IsMatch(line)
            || UriUserInfoRegex().IsMatch(line);
    }

    private static string StripUnsafeControlCharacters(string line)
    {
        if (!line.Any(character => char.IsControl(character) && character is not '\t'))
        {
            return line;
        }

        var builder = new StringBuilder(line.Length);
        foreach (var character in line)
        {
            builder.Append(char.IsControl(character) && character is not '\t' ? '�' : character);
        }

        return builder.ToString();
    }

    private static void AppendLine(StringBuilder builder, string line)
    {
        builder.Append(line);
        builder.AppendLine();
    }

    [GeneratedRegex(@"\bBearer\s+[A-Za-z0-9._~+/=-]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex BearerValueRegex();

    [GeneratedRegex(@"\b[a-z][a-z0-9+.-]*://[^\s/@:]+:[^\s/@]+@", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UriUserInfoRegex();
}
