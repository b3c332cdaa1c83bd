/*
 * Keeps a line-based key=value settings document as its list of lines plus a case-insensitive
 * index from each key to its line. Parse decodes strict UTF-8, drops a BOM, turns CRLF into LF,
 * rejects bare CR and splits on LF, and the constructor validates the result. GetExactLiteral
 * reads the text after a key's first '='. SetTypedLiteral replaces or inserts a whole key=value
 * line and rebuilds the index, and Encode rejoins the lines with a final newline. Every rule
 * violation throws InvalidDataException, and Clone gives an independent line list for trial edits.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Peldedex.Core.Packages;

namespace Peldedex.Service.GameAdapters;

/// <summary>
/// Reads an exact flat, line-oriented native settings subset and modifies only an already
/// complete schema through explicit declared value kinds. Raw host values and arbitrary
/// native syntax are rejected; Peldedex does not interpret supplement/introduction/profile
/// semantics and never hand-writes evidenced composite files.
/// </summary>
internal sealed class GameAdapterFlatKeyValueDocument
{
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private readonly List<string> lines;
    private readonly string documentId;
    /// <summary>
    /// Not readonly because each SetTypedLiteral rebuilds it from the edited lines.
    /// </summary>
    private Dictionary<string, int> keys;

    private GameAdapterFlatKeyValueDocument(List<string> lines, string documentId)
    {
        this.lines = lines;
        this.documentId = documentId;
        keys = Validate(lines);
    }

    internal static GameAdapterFlatKeyValueDocument Parse(ReadOnlySpan<byte> bytes, string documentId)
    {
        // This is the same 1 MiB bound that Encode enforces on output.
        if (bytes.Length > 1048576)
        {
            throw Invalid();
        }
        string text;
        try
        {
            text = Utf8.GetString(bytes);
        }
        catch (DecoderFallbackException)
        {
            throw Invalid();
        }
        if (text.StartsWith('\uFEFF'))
        {
            text = text[1..];
        }
        text = text.Replace("\r\n", "\n", StringComparison.Ordinal);
        // Any CR still present after the CRLF replacement is a bare CR, which is rejected.
        if (text.Contains('\r'))
        {
            throw Invalid();
        }
        // For input "a=1\n" this gives ["a=1", ""]; the trailing empty entry is what lets Encode
        // and insertion keep the final newline in place.
        var parsed = text.Length == 0 ? new List<string>() : text.Split('\n').ToList();
        return new GameAdapterFlatKeyValueDocument(parsed, documentId);
    }

    /// <summary>
    /// Copies the list so that edits to the clone leave this instance's lines unchanged.
    /// </summary>
    internal GameAdapterFlatKeyValueDocument Clone() => new([.. lines], documentId);

    internal bool ContainsKey(string key) => keys.ContainsKey(key);

    internal string GetExactLiteral(string key)
    {
        if (!GameAdapterFlatKeyValueSyntax.IsKey(key) || !keys.TryGetValue(key, out var index))
        {
            throw Invalid();
        }
        var line = lines[index];
        var equals = line.IndexOf('=');
        // The index ignores case, so a line "Port=1" is found for key "port" but then rejected
        // here; the exact case is required.
        if (line[..equals] != key)
        {
            throw Invalid();
        }
        // Returns the text after the first '=' as stored, with no trimming.
        return line[(equals + 1)..];
    }

    internal void SetTypedLiteral(
        string key,
        string literal,
        GameAdapterDocumentValueKind kind,
        bool requireExisting)
    {
        if (!GameAdapterFlatKeyValueSyntax.IsKey(key)
            || literal is null
            || literal.Any(char.IsControl)
            || !IsCanonical(literal, kind))
        {
            throw Invalid();
        }
        var replacement = key + "=" + literal;
        if (keys.TryGetValue(key, out var index))
        {
            // The stored value is trimmed and checked with the looser IsNativeType, so an existing
            // "True" passes even though only "true" may be written.
            if (requireExisting && !IsNativeType(lines[index][(lines[index].IndexOf('=') + 1)..].Trim(), kind))
            {
                throw Invalid();
            }
            // Replaces the line in place, so the key is written in the caller's casing.
            lines[index] = replacement;
        }
        else
        {
            if (requireExisting)
            {
                throw new InvalidDataException(
                    $"Native settings document '{documentId}' is incomplete; Peldedex left it unchanged.");
            }
            // Inserts before a trailing empty line, so ["a=1", ""] plus b=2 becomes ["a=1", "b=2",
            // ""].
            lines.Insert(lines.Count > 0 && lines[^1].Length == 0 ? lines.Count - 1 : lines.Count, replacement);
        }
        // Rebuilding the index also rechecks every rule, such as the 4096-char line bound, against
        // the edited lines.
        keys = Validate(lines);
    }

    internal byte[] Encode()
    {
        // Only the exception matters here; the returned index is discarded.
        Validate(lines);
        var value = string.Join('\n', lines);
        // When the list ends with an empty line, the join already ends in '\n'.
        if (!value.EndsWith('\n'))
        {
            value += "\n";
        }
        byte[] encoded;
        try
        {
            encoded = Utf8.GetBytes(value);
        }
        catch (EncoderFallbackException)
        {
            throw Invalid();
        }
        if (encoded.Length > 1048576)
        {
            // Clears the oversized buffer before throwing.
            CryptographicOperations.ZeroMemory(encoded);
            throw Invalid();
        }
        return encoded;
    }

    private static Dictionary<string, int> Validate(IReadOnlyList<string> lines)
    {
        // A trailing empty line from the final newline does not count toward the 16384-line limit.
        if (lines.Count - (lines.Count > 0 && lines[^1].Length == 0 ? 1 : 0) > 16384)
        {
            throw Invalid();
        }
        // Keys that differ only in case count as duplicates, and TryAdd makes the document
        // invalid.
        var parsed = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (var index = 0; index < lines.Count; index++)
        {
            var line = lines[index];
            if (line.Length > 4096
                || line.Any(c => char.IsControl(c) && c != '\t'))
            {
                throw Invalid();
            }
            // Blank, '#' and '//' lines are kept verbatim but are not indexed.
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#')
                || line.TrimStart().StartsWith("//", StringComparison.Ordinal))
            {
                continue;
            }
            var equals = line.IndexOf('=');
            // An equals value below 1 covers both a missing '=' (−1) and an empty key (0).
            if (equals < 1
                || !GameAdapterFlatKeyValueSyntax.IsKey(line[..equals])
                || !parsed.TryAdd(line[..equals], index))
            {
                throw Invalid();
            }
        }
        return parsed;
    }

    /// <summary>
    /// For Integer kinds, the round-trip string must match exactly, so "007", "+5" and "-0" fail;
    /// for example, "007" parses to 7, which prints as "7".
    /// </summary>
    private static bool IsCanonical(string literal, GameAdapterDocumentValueKind kind) => kind switch
    {
        GameAdapterDocumentValueKind.String => true,
        GameAdapterDocumentValueKind.Integer =>
            int.TryParse(literal, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value)
            && value.ToString(CultureInfo.InvariantCulture) == literal,
        GameAdapterDocumentValueKind.Boolean => literal is "true" or "false",
        _ => false
    };

    private static bool IsNativeType(string literal, GameAdapterDocumentValueKind kind) => kind switch
    {
        GameAdapterDocumentValueKind.String => true,
        GameAdapterDocumentValueKind.Integer =>
            int.TryParse(literal, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out _),
        GameAdapterDocumentValueKind.Boolean =>
            literal is "true" or "false" or "True" or "False",
        _ => false
    };

    private static InvalidDataException Invalid() =>
        new("A flat settings document is invalid, ambiguous or outside its bound.");
}
