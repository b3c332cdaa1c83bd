using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Paths;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// The names the owner typed for rows on a router, kept in a file under the data directory.
///
/// The router's answer does not carry what the owner typed, so the name travels outside the
/// answer and is put back on each read.
/// </summary>
internal sealed class RouterPackageKeptNames
{
    /// <summary>
    /// Put in the name field of every row the owner never named.
    /// </summary>
    internal const string ForeignName = "(other)";

    private readonly string? path;
    private readonly object gate = new();
    private List<Entry>? entries;

    internal RouterPackageKeptNames(PeldedexPaths? paths)
    {
        // Without paths, names live only in memory for this instance and nothing is written.
        path = paths is null
            ? null
            : System.IO.Path.Combine(paths.DataDirectory, "ManagedPorts", "router-kept-names.json");
    }

    /// <summary>
    /// Which row this is, by the fields the table's row insert request sends. When the request
    /// sends none of them, or there is no such request, every field of the row is the key.
    /// </summary>
    internal static string RowKey(RouterPackageTable table, JsonObject row)
    {
        // Every template the insert request carries. A missing Json body counts as an empty
        // string, which matches no field.
        string[] sent = table.RowInsert is { } insert
            ? [.. insert.Query.Values, .. insert.Form.Values, insert.Json ?? "", insert.Path]
            : [];

        // A field is part of the key when some template holds "{row.<field>}". For example, a Path
        // "/add/{row.mac}" makes mac the whole key.
        string[] keyed = [.. table.Fields.Where(field => sent.Any(value => value.Contains(
            "{row." + field + "}",
            StringComparison.Ordinal)))];

        string[] key = keyed.Length != 0 ? keyed : [.. table.Fields];
        // Joined with U+001F so values cannot run together. For example, "a","bc" and "ab","c"
        // give different keys.
        return string.Join("\u001F", key.Select(field => RouterPackageTables.Text(row[field])));
    }

    /// <summary>
    /// Every row the router reported, with the kept name in the table's name field, or
    /// <see cref="ForeignName"/> where the owner typed none. Kept names of rows no longer
    /// reported are forgotten.
    /// </summary>
    internal IReadOnlyList<JsonObject> Apply(
        string router,
        RouterPackageTable table,
        IReadOnlyList<JsonObject> rows)
    {
        string field = table.KeptNameField
            ?? throw new InvalidOperationException("This table keeps its own names.");

        string tableKey = table.ArrayPath ?? "";

        lock (gate)
        {
            List<Entry> known = Load();

            HashSet<string> shown = rows
                .Select(row => RowKey(table, row))
                .ToHashSet(StringComparer.Ordinal);

            // Pruning covers only this router and table. An empty rows list forgets every name
            // kept for them. The file is written only when something was removed.
            if (known.RemoveAll(entry => entry.Router == router
                && entry.Table == tableKey
                && !shown.Contains(entry.Row)) > 0)
            {
                Save(known);
            }

            return [.. rows.Select(row =>
            {
                // Each row is cloned, so the caller's rows are never changed.
                JsonObject copy = (JsonObject)row.DeepClone();
                string key = RowKey(table, row);

                copy[field] = known.FirstOrDefault(entry =>
                    entry.Router == router && entry.Table == tableKey && entry.Row == key)?.Name
                    ?? RouterPackageKeptNames.ForeignName;

                return copy;
            })];
        }
    }

    /// <summary>Remembers what the owner typed for a row on this router.</summary>
    internal void Remember(string router, RouterPackageTable table, JsonObject row, string name)
    {
        string tableKey = table.ArrayPath ?? "";
        string key = RowKey(table, row);

        lock (gate)
        {
            List<Entry> known = Load();
            // Remove then add keeps at most one entry per router, table and row.
            known.RemoveAll(entry => entry.Router == router && entry.Table == tableKey && entry.Row == key);
            known.Add(new Entry(router, tableKey, key, name));
            Save(known);
        }
    }

    private List<Entry> Load()
    {
        // The file is read once. After that the cached list is the only source.
        if (entries is not null)
        {
            return entries;
        }

        entries = [];

        if (path is not null && File.Exists(path))
        {
            try
            {
                // A file holding JSON null gives an empty list, not null.
                entries = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(path)) ?? [];
            }
            catch (Exception caught) when (
                caught is JsonException or IOException or UnauthorizedAccessException)
            {
                // An unreadable or corrupt file starts empty, and the next Save overwrites it.
                entries = [];
            }
        }

        return entries;
    }

    private void Save(List<Entry> known)
    {
        // The cache is replaced before the disk write, so a failed write still leaves the new
        // names in memory.
        entries = known;

        if (path is null)
        {
            return;
        }

        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);

        // Writing a temp file and then moving it over the old one keeps a whole file on disk if
        // the process stops mid-write.
        string tmp = path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(known));
        File.Move(tmp, path, overwrite: true);
    }

    private sealed record Entry(string Router, string Table, string Row, string Name);
}
