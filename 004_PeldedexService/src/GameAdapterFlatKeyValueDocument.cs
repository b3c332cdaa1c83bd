/*
 * Holds a flat key=value settings document as its text lines, so single values can be read or
 * rewritten while every other line stays as it was. Parse decodes strict UTF-8, drops a leading
 * BOM, turns CRLF into LF and splits on LF. The constructor and every SetTypedLiteral call run
 * Validate, which rebuilds the case-insensitive key-to-line index that the lookup methods share.
 * Encode joins the lines with LF, ends the text with a newline and enforces the same byte bound as
 * Parse.
 */
using System.Security.Cryptography;
using System.Text;
using Peldedex.Core.Packages;

namespace Peldedex.Service;

internal sealed class GameAdapterFlatKeyValueDocument
{
    private const int FlatDocumentMaximumBytes = 1048576;
    private const int FlatDocumentMaximumLines = 16384;
    private const int FlatDocumentMaximumLineCharacters = 4096;

    /// <summary>
    /// The second argument makes malformed bytes throw instead of being replaced, and the first
    /// keeps GetBytes from emitting a BOM.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);
    private readonly List<string> lines;
    private readonly string documentId;
    /// <summary>
    /// Maps each key, ignoring case, to its line index; it is rebuilt after every edit because an
    /// insertion shifts the indices.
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
        if (bytes.Length > FlatDocumentMaximumBytes)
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
        // A lone CR left after normalising is rejected rather than treated as a line break.
        if (text.Contains('\r'))
        {
            throw Invalid();
        }

        // Splitting "a=1\n" gives ["a=1", ""]; that trailing empty element stands for the final
        // newline and is skipped by the line count and by insertion.
        List<string> lines = text.Length == 0
            ? []
            : [.. text.Split('\n')];

        return new GameAdapterFlatKeyValueDocument(lines, documentId);
    }

    /// <summary>
    /// The list is copied, so edits to the clone leave this document's lines untouched.
    /// </summary>
    internal GameAdapterFlatKeyValueDocument Clone() =>
        new([.. lines], documentId);

    internal bool ContainsKey(string key) => keys.ContainsKey(key);

    internal string GetExactLiteral(string key)
    {
        if (!Peldedex.Core.Packages.GameAdapterFlatKeyValueSyntax.IsKey(key) || !keys.TryGetValue(key, out int index))
        {
            throw Invalid();
        }

        string line = lines[index];
        int separator = line.IndexOf('=');
        // The index ignores case, so a lookup of "volume" finds the line "Volume=3", but this
        // exact-spelling check then rejects it.
        if (line[..separator] != key)
        {
            throw Invalid();
        }

        return line[(separator + 1)..];
    }

    internal void SetTypedLiteral(string key, string literal, GameAdapterDocumentValueKind kind, bool requireExisting)
    {
        if (!Peldedex.Core.Packages.GameAdapterFlatKeyValueSyntax.IsKey(key) ||
            literal is null ||
            literal.Any(char.IsControl) ||
            !IsCanonical(literal, kind))
        {
            throw Invalid();
        }

        string assignment = key + "=" + literal;
        if (keys.TryGetValue(key, out int index))
        {
            // The existing value is checked with looser rules than the new one: "True" or "+05"
            // pass here, and the line is then replaced by the canonical form.
            if (requireExisting && !IsNativeType(lines[index][(lines[index].IndexOf('=') + 1)..].Trim(), kind))
            {
                throw Invalid();
            }

            lines[index] = assignment;
        }
        else
        {
            if (requireExisting)
            {
                throw new InvalidDataException(
                    "Native settings document '" + documentId + "' is incomplete; Peldedex left it unchanged.");
            }

            // Inserting before the trailing empty element keeps a single final newline: ["a=1",
            // ""] becomes ["a=1", "b=2", ""].
            lines.Insert(
                lines.Count > 0 && lines[^1].Length == 0 ? lines.Count - 1 : lines.Count,
                assignment);
        }

        keys = Validate(lines);
    }

    internal byte[] Encode()
    {
        // The returned index is discarded; only the exception matters here.
        Validate(lines);
        string text = string.Join('\n', lines);
        // An empty list gives "\n", and a list ending in an empty element already ends with '\n'.
        if (!text.EndsWith('\n'))
        {
            text += "\n";
        }

        byte[] bytes;
        try
        {
            bytes = Utf8.GetBytes(text);
        }
        catch (EncoderFallbackException)
        {
            throw Invalid();
        }

        if (bytes.Length > FlatDocumentMaximumBytes)
        {
            CryptographicOperations.ZeroMemory(bytes);
            throw Invalid();
        }

        return bytes;
    }

    private static Dictionary<string, int> Validate(IReadOnlyList<string> lines)
    {
        // A trailing empty element does not count toward the line limit.
        int significantLines = lines.Count - (lines.Count > 0 && lines[^1].Length == 0 ? 1 : 0);
        if (significantLines > FlatDocumentMaximumLines)
        {
            throw Invalid();
        }

        var keys = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < lines.Count; index++)
        {
            string line = lines[index];
            if (line.Length > FlatDocumentMaximumLineCharacters ||
                line.Any(c => char.IsControl(c) && c is not '\t'))
            {
                throw Invalid();
            }

            // Blank lines and lines starting with '#' are not indexed and need no '='.
            if (string.IsNullOrWhiteSpace(line) || line.TrimStart().StartsWith('#'))
            {
                continue;
            }

            int separator = line.IndexOf('=');
            // A separator below 1 covers a missing '=' (-1) and an empty key (0), and TryAdd
            // rejects duplicates that differ only in case.
            if (separator < 1 ||
                !Peldedex.Core.Packages.GameAdapterFlatKeyValueSyntax.IsKey(line[..separator]) ||
                !keys.TryAdd(line[..separator], index))
            {
                throw Invalid();
            }
        }

        return keys;
    }

    /// <summary>
    /// For integers, "007" parses to 7, but 7 formats back as "7", so the literal is rejected; "+7"
    /// fails the same way.
    /// </summary>
    private static bool IsCanonical(string literal, GameAdapterDocumentValueKind kind) =>
        kind switch
        {
            GameAdapterDocumentValueKind.Text => true,
            GameAdapterDocumentValueKind.Boolean => literal is "true" or "false",
            GameAdapterDocumentValueKind.Integer => int.TryParse(
                literal,
                System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture,
                out int integer) &&
                integer.ToString(System.Globalization.CultureInfo.InvariantCulture) == literal,
            _ => false,
        };

    private static bool IsNativeType(string literal, GameAdapterDocumentValueKind kind) =>
        kind switch
        {
            GameAdapterDocumentValueKind.Text => true,
            GameAdapterDocumentValueKind.Boolean => literal is "true" or "false" or "True" or "False",
            GameAdapterDocumentValueKind.Integer => int.TryParse(
                literal,
                System.Globalization.NumberStyles.AllowLeadingSign,
                System.Globalization.CultureInfo.InvariantCulture,
                out _),
            _ => false,
        };

    private static InvalidDataException Invalid() =>
        new("A flat settings document is invalid, ambiguous or outside its bound.");
}
