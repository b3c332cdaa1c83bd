namespace Peldedex.Core.ManagedPorts;

public static partial class RouterPackageCodec
{
    /// <summary>
    /// The checks every router table shares: its requests, its named fields, its separators and
    /// patterns, and its row bounds. <paramref name="fields"/> are the fields the table's owner
    /// names (nulls are fields it leaves unset).
    /// </summary>
    private static void ValidateTable(RouterPackageTable table, IReadOnlyCollection<string> choices,
        string?[] fields, bool clientRows)
    {
        Require(table?.Read is not null && Enum.IsDefined(table.Format),
            "A router table names how it is read and its format.");
        Require(table!.MaximumRows is >= 0 and <= MaximumRowsLimit,
            "A router table holds at most 256 rows.");
        var named = fields.OfType<string>().ToArray();
        Require(named.All(FieldName().IsMatch) &&
            named.Distinct(StringComparer.Ordinal).Count() == named.Length &&
            table.Fields.Count <= 64 && table.Fields.All(FieldName().IsMatch) &&
            table.KeyFields.Concat(table.DocumentOmit).Concat(table.DocumentOmitWhenUnset)
                .Concat(table.DropOnReinsert).Concat(table.InsertFields).Concat(table.CheckboxFields)
                .Concat(table.RequiredFields).Concat(table.CopyFields).All(FieldName().IsMatch),
            "A router table names each of its fields once, plainly.");
        Require(table.RecordSeparator is { Length: >= 1 and <= 4 } && table.FieldSeparator is { Length: >= 1 and <= 4 } &&
            table.RecordSeparator != table.FieldSeparator &&
            !table.RecordSeparator.Any(char.IsControl) && !table.FieldSeparator.Any(char.IsControl),
            "A router table separates entries and values with two different short marks.");
        Require(table.Defaults.Count <= 24 && table.Defaults.All(pair =>
                FieldName().IsMatch(pair.Key) && pair.Value is { Length: <= 64 }),
            "A router table's new-row values are at most 24 plain fields.");
        foreach (var value in table.Defaults.Values)
        {
            ValidateTemplate(value, choices);
        }
        Require(new[] { table.ValuePattern }.Concat(table.FieldPatterns.Values).Concat(table.PagePatterns.Values)
                .All(pattern => pattern is null || IsRowPattern(pattern)) &&
            table.FieldPatterns.Keys.Concat(table.PagePatterns.Keys).All(FieldName().IsMatch),
            "A router table's patterns each capture one value of a plainly named field.");
        Require(table.NewKeyStart >= 0 && table.NewKeyEnd >= table.NewKeyStart,
            "A router table's new keys run from a first to a last number.");
        // A row write may name the table's fields as {row.field}, besides the row tokens.
        var rowTokens = named.Concat(table.Fields).Concat(table.InsertFields)
            .Select(field => "{row." + field + "}")
            .Concat(["{row}", "{key}", "{index}", "{newkey}", "{number}", "{document}", "{server}", "{subnet}"])
            .ToHashSet(StringComparer.Ordinal);
        ValidateRequest(table.Read, false, choices: choices);
        if (table.CountRead is not null)
        {
            ValidateRequest(table.CountRead, false, choices: choices);
        }
        if (table.Write is not null)
        {
            ValidateRequest(table.Write, true, choices: choices, put: table.Write.Method == "PUT");
        }
        if (table.AfterChange is not null)
        {
            ValidateRequest(table.AfterChange, true, choices: choices);
        }
        foreach (var rowRequest in new[] { table.RowInsert, table.RowGrow, table.SlotRemove, table.SlotRemoveLast })
        {
            if (rowRequest is not null)
            {
                ValidateRequest(rowRequest, true, rowTokens, choices, put: rowRequest.Method == "PUT");
            }
        }
        if (table.RowRemove is not null)
        {
            ValidateRequest(table.RowRemove, true, rowTokens, choices, removal: true);
        }
        // A table of the DHCP server's clients is read, never written whole.
        Require(!clientRows || table.Write is null,
            "A table of the DHCP server's clients is never written whole.");
    }
}
