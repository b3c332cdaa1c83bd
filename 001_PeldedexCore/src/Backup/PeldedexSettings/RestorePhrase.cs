using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;

namespace Peldedex.Core.Backup.PeldedexSettings;

/// <summary>
/// The passphrase a settings backup's secrets are locked with, and its word
/// list. The list is embedded in the assembly as a resource.
/// </summary>
public static class RestorePhrase
{
    /// <summary>How many words a restore phrase has.</summary>
    public const int WordCount = 4;

    /// <summary>How many usable words the list holds.</summary>
    public const int ListLength = 7776;

    /// <summary>
    /// Manifest resource lookup is case-sensitive, so this must match the embedded name exactly.
    /// </summary>
    private const string ResourceName = "Peldedex.Core.Backup.PeldedexSettings.restore-phrase-words.txt";

    /// <summary>
    /// Lazy's default mode loads the list once across threads and caches any exception, so a
    /// damaged list fails every later access the same way.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<string>> LazyWords =
        new(LoadWords);

    private static readonly Lazy<HashSet<string>> LazyLookup =
        new(() => new HashSet<string>(LazyWords.Value, StringComparer.Ordinal));

    /// <summary>The word list, in file order; seven thousand seven hundred and seventy-six words.</summary>
    public static IReadOnlyList<string> Words => LazyWords.Value;

    /// <summary>
    /// Draws a fresh phrase with the operating system's cryptographic source.
    /// </summary>
    public static string Create()
    {
        IReadOnlyList<string> words = Words;

        // RandomNumberGenerator.GetInt32 draws without modulo bias, so no word
        // is favoured.
        string[] chosen = new string[WordCount];
        // Four draws from 7,776 words give about 3.66 × 10^15 phrases, roughly 51.7 bits, and
        // words may repeat.
        for (int i = 0; i < WordCount; i++)
            chosen[i] = words[RandomNumberGenerator.GetInt32(words.Count)];

        // List words are already lowercase, so joining them with single spaces leaves a fresh
        // phrase in Normalize form.
        return string.Join(' ', chosen);
    }

    /// <summary>Trims, lowercases, and collapses interior spacing; the sealing path runs on this.</summary>
    public static string Normalize(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        // A null separator splits on any whitespace, so tabs and line breaks between words
        // collapse to one space.
        string[] parts = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Invariant lowercasing keeps the result, and so the derived key, the same under every
        // culture.
        return string.Join(' ', parts.Select(static part => part.ToLowerInvariant()));
    }

    /// <summary>Checks the words as typed, naming the first one the list does not hold.</summary>
    public static string? TryParse(string? text, out string? problem)
    {
        string normalized = Normalize(text);
        // Splitting an empty string would give one empty word, so empty input gets no parts.
        string[] parts = normalized.Length == 0 ? [] : normalized.Split(' ');

        if (parts.Length != WordCount)
        {
            problem = parts.Length == 0
                ? "Enter the four words of the restore phrase."
                : $"The restore phrase has four words; this has {parts.Length}.";
            return null;
        }

        if (parts.FirstOrDefault(part => !LazyLookup.Value.Contains(part)) is { } unknown)
        {
            problem = $"\"{unknown}\" is not one of the restore phrase words. Check its spelling.";
            return null;
        }

        problem = null;
        return normalized;
    }

    /// <summary>Reads and validates the embedded word list once.</summary>
    private static IReadOnlyList<string> LoadWords()
    {
        using Stream stream = typeof(RestorePhrase).Assembly.GetManifestResourceStream(ResourceName)
                        ?? throw new InvalidOperationException("The restore phrase word list is missing from Peldedex.Core.");

        using var reader = new StreamReader(stream, Encoding.UTF8);
        var words = new List<string>(ListLength);
        while (reader.ReadLine() is { } raw)
        {
            string word = raw.Trim();
            if (word.Length == 0) continue;

            // Only the text after the last tab is kept, so a line with a tab-separated prefix
            // contributes just its word.
            int tab = word.LastIndexOf('\t');
            if (tab >= 0) word = word[(tab + 1)..];
            words.Add(word);
        }

        // Each word must be 3 to 9 characters of a to z or hyphen, so no list word holds spaces or
        // capitals that Normalize would change.
        if (words.Count != ListLength ||
            words.Distinct(StringComparer.Ordinal).Count() != ListLength ||
            words.Any(static word => word.Length is < 3 or > 9 || !word.All(static c => c is >= 'a' and <= 'z' or '-')))
            throw new InvalidOperationException("The restore phrase word list is damaged.");

        return words;
    }
}
