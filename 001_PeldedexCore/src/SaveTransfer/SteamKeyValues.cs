/*
 * Parses Steam's text key/value format into a tree of SteamKeyValue nodes. ReadFile enforces the
 * size cap and reads the text as UTF-8. Parse then requires a key followed by an opening brace and
 * hands the rest to ReadBlock, which recurses once per nested block. Every step takes its tokens
 * from NextToken, and all of them share one position index passed by ref. Malformed text always
 * ends in InvalidDataException.
 */
using System.Text;

namespace Peldedex.Core.SaveTransfer;

/// <summary>Reads Steam's text key/value files (<c>.vdf</c>, <c>.acf</c>).</summary>
public static class SteamKeyValues
{
    /// <summary>Files larger than this are refused rather than read.</summary>
    private const long MaximumFileBytes = 16L * 1024 * 1024;

    /// <summary>
    /// ReadBlock checks this limit, and the top-level block counts as depth 1. So 32 levels of
    /// blocks are accepted and the 33rd throws, which keeps the recursion bounded however deeply
    /// the input nests.
    /// </summary>
    private const int MaximumDepth = 32;

    /// <summary>Reads a file and returns its top-level node. Throws InvalidDataException when the file isn't one.</summary>
    public static SteamKeyValue ReadFile(string path)
    {
        // The length comes from the file system before anything is read, so an oversized file is
        // refused without being loaded into memory.
        var info = new FileInfo(path);
        if (info.Length > MaximumFileBytes)
        {
            throw new InvalidDataException("The Steam file is too large: " + path);
        }
        return Parse(File.ReadAllText(path, Encoding.UTF8));
    }

    /// <summary>Parses text holding one top-level <c>"key" { ... }</c> node.</summary>
    public static SteamKeyValue Parse(string text)
    {
        var position = 0;
        // The quoted flag is what separates a real brace from a string such as "{". The first
        // token must exist, or the text held nothing but whitespace, comments or tags.
        var key = NextToken(text, ref position, out var quoted)
            ?? throw new InvalidDataException("The Steam file is empty.");
        // Only a bare brace is rejected here, so a quoted "{" is still accepted as a key name.
        if (!quoted && key is "{" or "}")
        {
            throw new InvalidDataException("The Steam file doesn't start with a key.");
        }
        var open = NextToken(text, ref position, out quoted);
        if (open != "{" || quoted)
        {
            throw new InvalidDataException("The Steam file's top-level key has no block.");
        }
        // The root holds a null value and gets its children from ReadBlock. Parse returns once the
        // top-level block closes, so any text after that brace is ignored.
        var root = new SteamKeyValue(key, null);
        ReadBlock(text, ref position, root, 1);
        return root;
    }

    /// <summary>
    /// Called with position just past an opening brace, and returns with position just past the
    /// matching closing brace. For example, "a" { "b" "1" "c" { } } gives root a with a child b of
    /// value "1" and an empty block c.
    /// </summary>
    private static void ReadBlock(string text, ref int position, SteamKeyValue parent, int depth)
    {
        if (depth > MaximumDepth)
        {
            throw new InvalidDataException("The Steam file nests too deep.");
        }
        while (true)
        {
            var key = NextToken(text, ref position, out var quoted)
                ?? throw new InvalidDataException("The Steam file ends inside a block.");
            // An unquoted closing brace ends this block. A quoted "}" falls through and is read as
            // an ordinal key.
            if (!quoted && key == "}")
            {
                return;
            }
            if (!quoted && key == "{")
            {
                throw new InvalidDataException("The Steam file has a block without a key.");
            }
            var value = NextToken(text, ref position, out quoted)
                ?? throw new InvalidDataException("The Steam file ends after a key.");
            // The child is added only after its whole block has been read, and a throw inside it
            // propagates, so no half-read block is ever attached.
            if (!quoted && value == "{")
            {
                var child = new SteamKeyValue(key, null);
                ReadBlock(text, ref position, child, depth + 1);
                parent.Add(child);
            }
            else if (!quoted && value == "}")
            {
                // A sequence such as "key" } means the key has no value before its block closes.
                throw new InvalidDataException("The Steam file has a key without a value: " + key);
            }
            else
            {
                parent.Add(new SteamKeyValue(key, value));
            }
        }
    }

    /// <summary>The next string, brace or bare word; null at the end. Skips whitespace, // comments and [condition] tags.</summary>
    private static string? NextToken(string text, ref int position, out bool quoted)
    {
        // The loop skips anything between tokens. A // comment is skipped up to its newline, and
        // the newline is then consumed as whitespace on the next pass.
        quoted = false;
        while (position < text.Length)
        {
            var c = text[position];
            if (char.IsWhiteSpace(c))
            {
                position++;
            }
            else if (c == '/' && position + 1 < text.Length && text[position + 1] == '/')
            {
                while (position < text.Length && text[position] != '\n') position++;
            }
            else if (c == '[')
            {
                // A '[' with no closing ']' swallows the rest of the text, so this call then
                // returns null as the end.
                var end = text.IndexOf(']', position);
                position = end < 0 ? text.Length : end + 1;
            }
            else
            {
                break;
            }
        }
        if (position >= text.Length)
        {
            return null;
        }
        if (text[position] is '{' or '}')
        {
            // Braces are always single-character tokens and are never marked quoted.
            return text[position++].ToString();
        }
        var builder = new StringBuilder();
        if (text[position] == '"')
        {
            quoted = true;
            position++;
            while (true)
            {
                if (position >= text.Length)
                {
                    throw new InvalidDataException("The Steam file has an unclosed string.");
                }
                var c = text[position++];
                if (c == '"')
                {
                    return builder.ToString();
                }
                // Inside a quoted string, \n and \t become control characters and any other
                // escaped character stands for itself, so \" gives a quote and \\ a backslash. A
                // backslash at the very end of the text is kept literally, and the string then
                // fails as unclosed.
                if (c == '\\' && position < text.Length)
                {
                    var escaped = text[position++];
                    builder.Append(escaped switch { 'n' => '\n', 't' => '\t', _ => escaped });
                    continue;
                }
                builder.Append(c);
            }
        }
        // A bare word always has at least one character, because its first character was already
        // known not to be whitespace, a brace or a quote. It stops at whitespace, a brace or a
        // quote, so key"value" splits into two tokens. A // or [ inside the word stays part of it.
        while (position < text.Length && !char.IsWhiteSpace(text[position]) && text[position] is not ('{' or '}' or '"'))
        {
            builder.Append(text[position++]);
        }
        return builder.ToString();
    }
}
