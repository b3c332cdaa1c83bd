using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

/// <summary>Reads the tables a router package describes, as <see cref="JsonObject"/> rows, and builds the
/// values that write them back.</summary>
internal static class RouterPackageTables
{
    /// <summary>Reads a table out of a page the router has already answered.</summary>
    internal static RouterPackageTableData Parse( RouterPackageTable table, RouterPackageResponse response )
    {
        var rows = new List<JsonObject>();
        var answer = response.Json();
        JsonNode? document = null;

        switch (table.Format)
        {
            case RouterPackageTableFormat.Delimited:
                string block;
                if (table.ValuePath is not null)
                {
                    // The block may sit as a string inside a JSON answer instead of being the
                    // whole body.
                    if (RouterPackageJson.Find( answer, table.ValuePath ) is not JsonValue value
                        || !value.TryGetValue<string>( out var inner ))
                        throw new InvalidDataException( "The router's answer did not hold the table Peldedex expected." );
                    block = inner;
                }
                else
                {
                    block = response.Body;
                }
                if (table.HtmlEncoded)
                    block = HtmlDecode( block );
                // Only line breaks are trimmed, so a trailing newline does not end up in the last
                // field. A block empty after trimming is an empty table.
                block = block.Trim( '\r', '\n' );
                if (block.Length > 0)
                {
                    if (!block.StartsWith( table.RecordSeparator, StringComparison.Ordinal ))
                        throw new InvalidDataException( "The router's table is not in the layout Peldedex expected." );
                    // Records are cut on the first character of RecordSeparator only, after the
                    // leading one. With "|" and ",", the text "|a,b|c,d" gives the rows a,b and
                    // c,d.
                    foreach (var record in block[1..].Split( table.RecordSeparator[0] ))
                    {
                        var fields = record.Split( table.FieldSeparator[0] );
                        if (fields.Length != table.Fields.Count)
                            throw new InvalidDataException( "A row of the router's table does not have the fields Peldedex expected." );
                        var row = new JsonObject();
                        for (var index = 0; index < fields.Length; index++)
                            row[table.Fields[index]] = fields[index];
                        rows.Add( row );
                    }
                }
                break;

            case RouterPackageTableFormat.Xml:
                // For xml the answer kept is the parsed tree, not the JSON reading of the body.
                answer = RouterPackageXml.Parse( response.Body );
                rows.AddRange( XmlRows( table, answer ) );
                break;

            case RouterPackageTableFormat.JsonArray:
                document = table.DocumentPath is null ? answer : RouterPackageJson.Find( answer, table.DocumentPath );
                var array = RouterPackageJson.Find( document, table.ArrayPath );
                // A keenetic table with no rows comes back as an empty object, and Peldedex takes it for an empty table.
                if (array is JsonObject { Count: 0 })
                    break;
                // The document must also be an object, since the write puts the rows back into it.
                if (document is not JsonObject || array is not JsonArray read)
                    throw new InvalidDataException( "The router's answer did not hold the table Peldedex expected." );
                foreach (var node in read)
                    rows.Add( node is JsonObject row
                        ? (JsonObject)row.DeepClone()
                        : throw new InvalidDataException( "A row of the router's table is not an object." ) );
                break;

            case RouterPackageTableFormat.JsArray:
                var sets = JsArrayValues( response.Body, table.ArrayPath )
                    ?? throw new InvalidDataException( "The router's page did not hold the table Peldedex expected." );
                if (table.PageArray is { } page)
                {
                    var control = JsArrayValues( response.Body, page );
                    // The control array needs at least five values: the fifth must exceed the
                    // third, the fourth must equal the field count, and the third times the fourth
                    // must equal the number of table values. For example, 12 table values with
                    // control values 3, 4 and 10 give three rows of four fields.
                    if (control is not { Count: >= 5 }
                        || !int.TryParse( control[2], NumberStyles.None, CultureInfo.InvariantCulture, out var current )
                        || !int.TryParse( control[3], NumberStyles.None, CultureInfo.InvariantCulture, out var columns )
                        || !int.TryParse( control[4], NumberStyles.None, CultureInfo.InvariantCulture, out var pages )
                        || columns != table.Fields.Count || current * columns != sets.Count)
                        throw new InvalidDataException( "The router's table is not in the layout Peldedex expected." );
                    // A third control value not below the fifth is taken as a table running past
                    // this page.
                    if (current >= pages)
                        throw new InvalidDataException(
                            "The router's table runs to more than one page; Peldedex changes only a table it can see whole." );
                }
                // For example, ten values with four fields cannot form whole rows and are refused.
                if (sets.Count % table.Fields.Count != 0)
                    throw new InvalidDataException( "A row of the router's table does not have the fields Peldedex expected." );
                for (var at = 0; at < sets.Count; at += table.Fields.Count)
                {
                    var row = new JsonObject();
                    for (var index = 0; index < table.Fields.Count; index++)
                        row[table.Fields[index]] = sets[at + index];
                    rows.Add( row );
                }
                break;

            case RouterPackageTableFormat.HtmlRows:
                var (pageOnly, tableRows) = HtmlRows( table, response.Body );
                // For html the answer holds only the page values, not the rows.
                answer = pageOnly;
                rows.AddRange( tableRows );
                break;

            default:
                throw new InvalidDataException( "The table format is not supported." );
        }

        // Every format is held to the same row limit.
        if (rows.Count > table.MaximumRows)
            throw new InvalidDataException( "The router's table is longer than the package allows." );

        return new RouterPackageTableData { Table = table, Rows = rows, Answer = answer, Document = document };
    }

    /// <summary>Reads the rows <paramref name="table" /> describes out of <paramref name="page" />, and only
    /// those: the cells in the table's rows, whatever markup the page keeps them in between. Values the page
    /// presents, like keenetic's <c>urls</c> list, are caught with its own <c>"Name": "pattern"</c>.</summary>
    internal static (JsonObject Page, IReadOnlyList<JsonObject> Rows) HtmlRows( RouterPackageTable table, string page )
    {
        var pageOnly = new JsonObject();
        foreach (var (name, pattern) in table.PagePatterns)
            pageOnly[name] = Captured( pattern, page );

        var from = 0;
        // Without a TableStart the search starts at the top of the page. A TableStart that is not
        // found is refused.
        if (table.TableStart is { } start && (from = page.IndexOf( start, StringComparison.Ordinal )) < 0)
            throw new InvalidDataException( "The router's page did not hold the table Peldedex expected." );
        if (table.TableStart is not null)
            from += table.TableStart.Length;
        var until = page.Length;
        // TableEnd is looked for only after the start. When it is missing, the table runs to the
        // end of the page.
        if (table.TableEnd is { } end && page.IndexOf( end, from, StringComparison.Ordinal ) is >= 0 and var at)
            until = at;

        var rows = new List<JsonObject>();
        // A row runs from one RowStart to the next, or to the table's end. No row-end marker is
        // looked for, so whatever follows the last row inside the table belongs to that row.
        for (var open = page.IndexOf( table.RowStart, from, until - from, StringComparison.Ordinal );
            open >= 0;
            open = open + table.RowStart.Length < until
                ? page.IndexOf( table.RowStart, open + table.RowStart.Length, until - open - table.RowStart.Length, StringComparison.Ordinal )
                : -1)
        {
            var close = open + table.RowStart.Length >= until
                ? -1
                : page.IndexOf( table.RowStart, open + table.RowStart.Length, until - open - table.RowStart.Length, StringComparison.Ordinal );
            var record = page[open..(close < 0 ? until : close)];

            var row = new JsonObject();
            foreach (var field in table.Fields)
                row[field] = Captured( table.FieldPatterns[field], record );
            // A RowStart with no key cell is refused rather than skipped, so a stray marker cannot
            // hide a row.
            if (Text( row[table.KeyField] ).Length == 0)
                throw new InvalidDataException( "A row of the router's table is not in the layout Peldedex expected." );
            rows.Add( row );
            // Stopping only once the count passes MaximumRows keeps one row too many, so the check
            // in Parse still refuses the table while a long page is never read to its end.
            if (rows.Count > table.MaximumRows)
                break;
        }
        return (pageOnly, rows);
    }

    /// <summary>The single value a pattern catches, markup stripped away and the entities decoded.</summary>
    private static string Captured( string pattern, string text )
    {
        var match = RouterPackageCodec.RowPattern( pattern ).Match( text );
        // A pattern that does not match gives an empty value, not an error.
        if (!match.Success)
            return "";
        // Tags become spaces so neighbouring cells do not run together. A tag over 200 characters
        // is not stripped.
        var value = Regex.Replace( match.Groups[1].Value, "<[^>]{0,200}>", " ", RegexOptions.CultureInvariant );
        value = WebUtility.HtmlDecode( value ).Replace( '\u00A0', ' ' );
        // Runs of whitespace collapse to one space. "<b>80</b>&nbsp; -&nbsp;90" gives "80 - 90".
        return string.Join( ' ', value.Split( (char[])null!, StringSplitOptions.RemoveEmptyEntries ) );
    }

    private static IEnumerable<JsonObject> XmlRows( RouterPackageTable table, JsonNode answer )
    {
        var parts = table.ArrayPath.Split( '.' );
        JsonNode? node = answer;
        for (var index = 0; index < parts.Length; index++)
        {
            // An empty table is written out as "key": "", which is how the router already spells it.
            if (index == parts.Length - 1
                && node is JsonValue leaf
                && Text( leaf ).Trim().Length == 0)
                return [];

            if (node is not JsonObject obj || !obj.TryGetPropertyValue( parts[index], out node ))
                throw new InvalidDataException( "The router's answer did not hold the table Peldedex expected." );
        }
        // A lone object is taken as a table of one row.
        return node switch
        {
            JsonObject one => [(JsonObject)one.DeepClone()],
            JsonArray many => many.Select( item => item is JsonObject row
                    ? (JsonObject)row.DeepClone()
                    : throw new InvalidDataException( "A row of the router's table is not a set of fields." ) )
                .ToArray(),
            _ => throw new InvalidDataException( "A row of the router's table is not a set of fields." ),
        };
    }

    /// <summary>Reads the package's table.</summary>
    internal static async Task<RouterPackageTableData> ReadAsync(
        RouterPackageSession session, RouterPackageTable table, CancellationToken cancellationToken )
    {
        if (table.KeptNameField is not null)
        {
            var whole = Parse( table, await session.SendAsync( table.Read, null, cancellationToken ).ConfigureAwait( false ) );
            // The whole table is read first; without KeptNames the read is refused rather than
            // returning other rows.
            if (session.KeptNames is not { } kept)
                throw new InvalidOperationException( "Peldedex cannot tell its own rows from others on this router." );
            return new RouterPackageTableData
            {
                Table = table,
                Rows = kept.Apply( session.RouterKey, table, whole.Rows ),
                Answer = whole.Answer,
                Document = whole.Document,
            };
        }
        if (table.CountRead is null)
            return Parse( table, await session.SendAsync( table.Read, null, cancellationToken ).ConfigureAwait( false ) );

        var count = await session.SendAsync( table.CountRead, null, cancellationToken ).ConfigureAwait( false );
        var tree = session.Tree( count );
        // NumberStyles.None allows no sign or whitespace, hence the Trim.
        if (!int.TryParse( Text( RouterPackageJson.Find( tree, table.CountPath ) ).Trim(),
                NumberStyles.None, CultureInfo.InvariantCulture, out var number ) || number < 0)
            throw new InvalidDataException( "The router's answer did not say how many rows its table has." );
        // The limit is checked before the per-row requests, so it also bounds how many requests
        // are sent.
        if (number > table.MaximumRows)
            throw new InvalidDataException( "The router's table is longer than the package allows." );

        var rows = new List<JsonObject>( number );
        for (var index = 0; index < number; index++)
        {
            // One request is sent per row, with indexes 0 to number-1, and each answer must give
            // exactly one row.
            var indexed = Parse( table, await session.SendAsync(
                table.Read, new Dictionary<string, string>( StringComparer.Ordinal )
                {
                    ["{index}"] = index.ToString( CultureInfo.InvariantCulture ),
                }, cancellationToken ).ConfigureAwait( false ) );
            if (indexed.Rows.Count != 1)
                throw new InvalidDataException( "A row of the router's table was not in the answer Peldedex expected." );
            rows.Add( indexed.Rows[0] );
        }
        // Here Answer is the count answer, and no Document is kept.
        return new RouterPackageTableData { Table = table, Rows = rows, Answer = tree };
    }

    /// <summary>The values of a JavaScript <c>var name = new Array( "…", "…" );</c>, in file order, without the
    /// two closing zeros; <c>null</c> if the page holds no such array. The values are the page's own text, its
    /// escapes undone.</summary>
    internal static IReadOnlyList<string>? JsArrayValues( string page, string name )
    {
        // Only the first declaration with this name is read.
        var head = Regex.Match( page, "var\\s+" + Regex.Escape( name ) + "\\s*=\\s*new\\s+Array\\s*\\(",
            RegexOptions.CultureInvariant );
        if (!head.Success)
            return null;
        var values = new List<string>();
        var buffer = new System.Text.StringBuilder();
        var inString = false;
        var quoted = false;
        for (var at = head.Index + head.Length; at < page.Length; at++)
        {
            var ch = page[at];
            if (inString)
            {
                // A backslash keeps the next character as it is and drops itself, so "a\"b" reads
                // as a"b.
                if (ch == '\\' && at + 1 < page.Length)
                    buffer.Append( page[++at] );
                else if (ch == '"')
                    inString = false;
                else
                    buffer.Append( ch );
                continue;
            }
            if (ch == '"')
            {
                inString = true;
                quoted = true;
                continue;
            }
            if (ch == ')' || ch == ',')
            {
                // Unquoted values are trimmed and an empty one is skipped; a quoted value is kept
                // exactly, even when empty.
                var value = quoted ? buffer.ToString() : buffer.ToString().Trim();
                if (value.Length > 0 || quoted)
                    values.Add( value );
                buffer.Clear();
                quoted = false;
                if (ch == ')')
                {
                    // The router closes a table's array with two values of 0, which are not part of the table.
                    if (values.Count < 2 || values[^1] != "0" || values[^2] != "0")
                        return null;
                    // For example, new Array( "x", "y", 0, 0 ) gives x and y.
                    return values.Take( values.Count - 2 ).ToArray();
                }
                continue;
            }
            if (!char.IsWhiteSpace( ch ) || buffer.Length > 0)
                buffer.Append( ch );
            // More than 4096 values is treated as no array, as is an array never closed.
            if (values.Count > 4096)
                return null;
        }
        return null;
    }

    /// <summary>Every JavaScript array a page declares, by name; arrays whose values cannot be read are left
    /// out.</summary>
    internal static JsonObject JsArrays( string page )
    {
        var arrays = new JsonObject();
        foreach (Match match in Regex.Matches( page,
            "var\\s+(?<name>[A-Za-z_][A-Za-z0-9_]{0,63})\\s*=\\s*new\\s+Array\\s*\\(",
            RegexOptions.CultureInvariant ))
        {
            var name = match.Groups["name"].Value;
            // JsArrayValues reads only the first declaration, so a repeated name adds nothing.
            if (arrays.ContainsKey( name ))
                continue;
            if (JsArrayValues( page, name ) is { } values)
                arrays[name] = new JsonArray( values.Select( value => JsonValue.Create( value ) ).ToArray() );
        }
        return arrays;
    }

    /// <summary>The comparison text of one row, in the layout the table asked for.</summary>
    internal static string RowValue( RouterPackageTable table, JsonObject row )
        => table.Format == RouterPackageTableFormat.Xml
            ? RouterPackageXml.Elements( row, table.Fields )
            : row.ToJsonString();

    /// <summary>The key text of one row, or empty when the table has no key field; an xml key is made up of the
    /// values of more than one tag.</summary>
    internal static string KeyValue( RouterPackageTable table, JsonObject row )
        => table.Format == RouterPackageTableFormat.Xml
            ? RouterPackageXml.Elements( row, table.KeyFields )
            : table.KeyField is not null ? Text( row[table.KeyField] ) : "";

    /// <summary>A value the page carried with character references in it, decoded; the two- and three-digit
    /// references the routers write a table's field names with are turned into their characters first, as
    /// <see cref="WebUtility.HtmlDecode"/> does not read them without their semicolon.</summary>
    internal static string HtmlDecode( string text )
    {
        var result = new System.Text.StringBuilder( text.Length );
        for (var at = 0; at < text.Length; at++)
        {
            if (text[at] == '&' && at + 3 < text.Length
                && text[at + 1] == '#' && char.IsAsciiDigit( text[at + 2] ) && char.IsAsciiDigit( text[at + 3] ))
            {
                // Two digits from 32 up name the character; below 32 a third digit is read when the code is
                // 100 to 126. A trailing semicolon is dropped with the reference.
                var first = (text[at + 2] - '0') * 10 + text[at + 3] - '0';
                // Two digits are taken when they make 32 or more; otherwise a third digit is read
                // when it gives 100 to 126. So "&#65;" is "A" and "&#124" is "|". "&#321" becomes
                // a space followed by "1", and "&#12" with no third digit stays as it is.
                var digits = first < 32 ? at + 4 < text.Length && char.IsAsciiDigit( text[at + 4] )
                        && first * 10 + (text[at + 4] - '0') is >= 100 and <= 126
                    ? 3
                    : 0
                    : 2;
                if (digits > 0)
                {
                    var code = digits == 2 ? first : first * 10 + text[at + 4] - '0';
                    result.Append( (char)code );
                    // This moves past '#' and the digits; the loop's own step moves past the last
                    // digit.
                    at += 1 + digits;
                    if (at + 1 < text.Length && text[at + 1] == ';')
                        at++;
                    continue;
                }
            }
            result.Append( text[at] );
        }
        return result.ToString();
    }

    /// <summary>Turns the table's rows back into the text the router stores, in the layout it asked for.</summary>
    internal static IReadOnlyDictionary<string, string> WriteValues(
        RouterPackageTableData read, IReadOnlyList<JsonObject> rows )
    {
        var table = read.Table;
        // The length is checked before anything is built, so an overlong table sends nothing.
        if (rows.Count > table.MaximumRows)
            throw new InvalidOperationException( "The router's table would be longer than it holds; nothing was changed." );

        if (table.Format == RouterPackageTableFormat.Delimited)
        {
            // Each row is led by the record separator, the layout Parse requires. Rows 1,2 and 3,4
            // with "|" and "," give "|1,2|3,4".
            var built = string.Concat( rows.Select( row => table.RecordSeparator + string.Join( table.FieldSeparator,
                table.Fields.Select( field =>
                {
                    var value = Text( row[field] );
                    // Only the first character of each separator is checked, matching how Parse
                    // splits. Control characters are refused as well.
                    if (value.Contains( table.RecordSeparator[0] ) || value.Contains( table.FieldSeparator[0] )
                        || value.Any( char.IsControl ))
                        throw new InvalidOperationException(
                            "A value would break the router's table layout; nothing was changed." );
                    return value;
                } ) ) ) );
            return new Dictionary<string, string>( StringComparer.Ordinal ) { ["{list}"] = built };
        }

        if (table.Format == RouterPackageTableFormat.Xml)
        {
            var item = table.ArrayPath.Split( '.' )[^1];
            return new Dictionary<string, string>( StringComparer.Ordinal )
                { ["{rows}"] = string.Concat( rows.Select( row => RouterPackageXml.Element( item, row ) ) ) };
        }

        var array = new JsonArray( rows.Select( row => (JsonNode)row.DeepClone() ).ToArray() );
        // This needs the document kept by a Json-format read; the count-by-index read leaves
        // Document unset.
        var document = read.Document!.DeepClone();
        // The array is cloned again because a node can have only one parent, and the array itself
        // is still serialised on its own below.
        Place( document, table.ArrayPath, array.DeepClone() );
        foreach (var path in table.DocumentOmit)
            Remove( document, path );
        foreach (var path in table.DocumentOmitWhenUnset)
            if (RouterPackageJson.Find( document, path ) is JsonValue leftover
                && Text( leftover ) is "" or "0.0.0.0")
                Remove( document, path );
        return new Dictionary<string, string>( StringComparer.Ordinal )
        {
            ["{rows}"] = array.ToJsonString(),
            ["{document}"] = document.ToJsonString(),
        };
    }

    internal static string Identity( JsonObject row ) => row.ToJsonString();

    /// <summary>The row's identity; for an html table the key field is left out of it.</summary>
    internal static string Identity( RouterPackageTable table, JsonObject row )
    {
        // The key is dropped from the identity only when the row holds it.
        if (table.Format == RouterPackageTableFormat.HtmlRows && table.KeyField is { } key && row.ContainsKey( key ))
        {
            var rest = (JsonObject)row.DeepClone();
            rest.Remove( key );
            return rest.ToJsonString();
        }
        return Identity( row );
    }

    /// <summary>Text for a JSON value the write places back: a string as itself, a boolean in its own terms,
    /// the rest in the JSON it was.</summary>
    internal static string Text( JsonNode? node ) => node switch
    {
        JsonValue value when value.TryGetValue<string>( out var text ) => text,
        JsonValue value when value.TryGetValue<bool>( out var boolean ) => boolean ? "true" : "false",
        not null => node.ToJsonString(),
        _ => "",
    };

    private static void Remove( JsonNode document, string path )
    {
        var parts = path.Split( '.' );
        // A missing parent leaves the document as it was.
        if (RouterPackageJson.Find( document, string.Join( '.', parts[..^1] ) ) is JsonObject parent)
            parent.Remove( parts[^1] );
    }

    private static void Place( JsonNode document, string path, JsonNode value )
    {
        var parts = path.Split( '.' );
        JsonNode? node = document;
        // Every step before the last must already exist; the last is added or replaced.
        foreach (var part in parts[..^1])
            node = node is JsonObject obj && obj.ContainsKey( part )
                ? obj[part]
                : throw new InvalidDataException( "The router's answer did not hold the table Peldedex expected." );
        (node as JsonObject ?? throw new InvalidDataException(
            "The router's answer did not hold the table Peldedex expected." ))[parts[^1]] = value;
    }
}
