/*
 * Prepares diagnostic text for export. After line endings are normalised and control characters
 * replaced, each line is kept or replaced by RedactedLine, and output stops at a character and
 * line budget with a truncation marker. SanitizeCore does the work for both entry points.
 * ContainsSensitiveMaterial decides redaction, and StripUnsafeControlCharacters cleans each line
 * before that check.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Peldedex.Core.Diagnostics;

public static partial class DiagnosticTextSanitizer
{
    public const string RedactedLine = "[REDACTED: diagnostic line contained sensitive material]";
    private const int MaximumCharacters = 128 * 1024;
    private const int MaximumLines = 1024;
    private static readonly string[] SensitiveTerms =
    [
        "password", "passwd", "pwd", "secret", "token", "credential", "authorization",
        "cookie", "api key", "apikey", "api_key", "private key", "game id", "gameid",
        "join code", "discord"
    ];

    public static string Sanitize(
        string? text,
        IReadOnlyCollection<string>? exactSensitiveValues = null) =>
        SanitizeCore(text, exactSensitiveValues, MaximumCharacters, MaximumLines);

    /// <summary>
    /// Both budgets are int.MaxValue, so in practice only redaction and control-character
    /// replacement apply.
    /// </summary>
    public static string SanitizeComplete(
        string? text,
        IReadOnlyCollection<string>? exactSensitiveValues = null) =>
        SanitizeCore(text, exactSensitiveValues, int.MaxValue, int.MaxValue);

    private static string SanitizeCore(
        string? text,
        IReadOnlyCollection<string>? exactSensitiveValues,
        int maximumCharacters,
        int maximumLines)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        string normalized = text.Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');
        // Capacity is capped by the input length, so an int.MaxValue budget does not request a
        // huge buffer.
        var builder = new StringBuilder(Math.Min(normalized.Length, maximumCharacters));
        int lines = 0;
        foreach (string rawLine in normalized.Split('\n'))
        {
            if (lines >= maximumLines || builder.Length >= maximumCharacters)
            {
                AppendLine(builder, "[TRUNCATED: diagnostic text exceeded the safe export limit]");
                break;
            }

            // Redaction is tested on the cleaned line. The length budget below then applies to
            // whichever text is kept, either the cleaned line or RedactedLine.
            string line = StripUnsafeControlCharacters(rawLine);
            if (ContainsSensitiveMaterial(line, exactSensitiveValues))
                line = RedactedLine;

            int remaining = maximumCharacters - builder.Length;
            if (line.Length + Environment.NewLine.Length > remaining)
            {
                // Room for the line break is reserved first. Math.Max keeps the slice length
                // non-negative when fewer characters remain than the line break needs.
                int take = Math.Max(0, remaining - Environment.NewLine.Length);
                AppendLine(builder, line[..Math.Min(line.Length, take)]);
                AppendLine(builder, "[TRUNCATED: diagnostic text exceeded the safe export limit]");
                break;
            }

            AppendLine(builder, line);
            lines++;
        }

        return builder.ToString().TrimEnd('\r', '\n');
    }

    private static bool ContainsSensitiveMaterial(
        string line,
        IReadOnlyCollection<string>? exactSensitiveValues)
    {
        // Exact values are compared case-sensitively, unlike the fixed terms. A null collection
        // does not compare as true, so only the built-in checks run.
        if (exactSensitiveValues?.Any(value => !string.IsNullOrEmpty(value) &&
            line.Contains(value, StringComparison.Ordinal)) == true)
        {
            return true;
        }

        return SensitiveTerms.Any(term =>
                line.Contains(term, StringComparison.OrdinalIgnoreCase)) ||
               BearerValueRegex().IsMatch(line) ||
               UriUserInfoRegex().IsMatch(line);
    }

    /// <summary>
    /// Returns the same instance when nothing needs replacing; otherwise each control character
    /// except tab becomes U+FFFD. Line breaks were already split out, so none reach here.
    /// </summary>
    private static string StripUnsafeControlCharacters(string line)
    {
        if (!line.Any(character => char.IsControl(character) && character != '\t'))
            return line;

        var builder = new StringBuilder(line.Length);
        foreach (char character in line)
            builder.Append(char.IsControl(character) && character != '\t' ? '�' : character);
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
