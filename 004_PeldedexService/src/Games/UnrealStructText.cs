using System.Text;

namespace Peldedex.Service.Games;
/// <summary>
/// One Unreal struct value, kept in file order. Parsing only finds value boundaries;
/// a change replaces exactly one named component and keeps every other value's text.
/// </summary>
internal sealed class UnrealStructText
{
    private readonly List<(string Name, string Value)> _fields;

    private UnrealStructText(List<(string Name, string Value)> fields)
    {
        _fields = fields;
    }

    internal static UnrealStructText Empty() => new([]);

    internal static UnrealStructText Parse(string text)
    {
        string value = text.Trim();
        // The outer parentheses are required. "()" passes this check and yields no components.
        if (value.Length < 2 || value[0] != '(' || value[^1] != ')')
            throw new InvalidDataException("The INI value is not one Unreal struct value.");

        var fields = new List<(string, string)>();
        // Names are unique regardless of case because GetRaw and Set also match names
        // case-insensitively.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int position = 1;
        int end = value.Length - 1;
        while (position < end)
        {
            int equals = value.IndexOf('=', position);
            if (equals < 0 || equals >= end) throw Malformed();
            string component = value[position..equals].Trim();
            // An escaped or otherwise unexpected name is never accepted as an identity.
            if (!Peldedex.Core.Packages.GameAdapterPackageV2Codec.IsStructFieldName(component)
                || !seen.Add(component))
                throw Malformed();

            int start = equals + 1;
            // For "(A=1,B=(X=2,Y=3))" this stores A="1" and B="(X=2,Y=3)", ending at the comma and
            // then at the final parenthesis.
            int next = ScanValue(value, start, end);
            // The value slice is kept verbatim, including any spaces. Only the name is stored
            // trimmed.
            fields.Add((component, value[start..next]));
            position = next;
            if (position >= end) continue;
            if (value[position] != ',') throw Malformed();
            position++;
            // `(A=1,)` stops scanning at `)`, so a separator needs an explicit component.
            if (position == end) throw Malformed();
        }
        return new UnrealStructText(fields);
    }

    internal IReadOnlyList<string> FieldNames => _fields.Select(item => item.Name).ToArray();

    /// <summary>
    /// Returns null when no component has this name, because the default tuple's Value is null.
    /// </summary>
    internal string? GetRaw(string name)
        => _fields.FirstOrDefault(field => string.Equals(field.Name, name, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>Replaces the existing component, or appends a newly managed one in file order.</summary>
    internal bool Set(string name, string raw)
    {
        for (int i = 0; i < _fields.Count; i++)
        {
            if (!string.Equals(_fields[i].Name, name, StringComparison.OrdinalIgnoreCase)) continue;
            // The name keeps its casing from the file, so only the value text changes.
            _fields[i] = (_fields[i].Name, raw);
            return true;
        }
        _fields.Add((name, raw));
        // Returns false when the component was appended at the end rather than replaced.
        return false;
    }

    internal string Render() => "(" + string.Join(',', _fields.Select(field => field.Name + "=" + field.Value)) + ")";

    /// <summary>One quoted item; quotes and backslashes are escaped.</summary>
    internal static string Quote(string text)
    {
        StringBuilder quoted = new StringBuilder(text.Length + 2).Append('"');
        foreach (char ch in text)
        {
            // INI files of this shape are one logical record per line. A value that would
            // need a raw control character is invalid and is never written back lossily.
            if (char.IsControl(ch)) throw new InvalidDataException("A struct text value contains a control character.");
            // Quote("a\"b") produces "\"a\\\"b\"".
            if (ch is '"' or '\\') quoted.Append('\\');
            quoted.Append(ch);
        }
        return quoted.Append('"').ToString();
    }

    /// <summary>
    /// Ends at the top-level comma or this struct's closing parenthesis. Quoted text may
    /// contain the delimiters and backslash escapes; an unmatched delimiter is explicitly
    /// treated as indeterminate so the caller writes nothing.
    /// </summary>
    private static int ScanValue(string text, int start, int end)
    {
        int nested = 0;
        int position = start;
        while (position < end)
        {
            char current = text[position];
            if (current == '"')
            {
                position++;
                while (true)
                {
                    // A text value without its closing quote must not consume this file's
                    // remaining parenthesis or comma as a quoted span.
                    if (position >= end) throw Malformed();
                    // The character after a backslash is skipped, so an escaped quote does not end
                    // the span. A trailing backslash runs past end and fails the check above.
                    if (text[position] == '\\') { position += 2; continue; }
                    if (text[position] == '"') { position++; break; }
                    position++;
                }
                continue;
            }
            if (current == '(') nested++;
            else if (current == ')')
            {
                // The struct's own closing parenthesis lies outside the slice, so a closing
                // parenthesis at depth zero is unmatched.
                if (nested == 0) throw Malformed();
                nested--;
            }
            else if (current == ',' && nested == 0) break;
            position++;
        }
        // The composite is already bounded by its own parentheses, so an open nested
        // struct at the end of the slice is bad input.
        if (nested != 0) throw Malformed();
        // Either a top-level comma or end.
        return position;
    }

    private static InvalidDataException Malformed()
        => new("The Unreal struct value in the INI file is malformed; Peldedex did not change it.");
}
