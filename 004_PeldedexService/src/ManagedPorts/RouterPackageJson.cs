/*
 * Locates values inside a JSON tree: Find follows a dot-separated path, and FindByName searches
 * depth-first for the first property with a given key. RouterPackageTableData pairs a table with
 * its rows as JSON objects, plus an optional answer node and document node.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

internal static class RouterPackageJson
{
    /// <summary>
    /// An empty path returns the starting node unchanged. Each segment narrows the current node,
    /// and any miss returns null at once.
    /// </summary>
    internal static JsonNode? Find(JsonNode? node, string path)
    {
        if (node is null || string.IsNullOrEmpty(path))
        {
            return node;
        }

        foreach (string segment in path.Split('.'))
        {
            // NumberStyles.None rejects signs and spaces, so "-1" is not taken as an index. It
            // then falls through to a property lookup, which fails on an array.
            if (node is JsonArray list && int.TryParse(segment, NumberStyles.None, CultureInfo.InvariantCulture, out int index))
            {
                node = index < list.Count ? list[index] : null;
                if (node is null) { return null; }
                continue;
            }

            // A selector such as "[id=7]" gives field "id" and value "7". The first object whose
            // field text equals "7" is picked.
            if (node is JsonArray images && segment.Length > 4 && segment[0] == '[' && segment[^1] == ']')
            {
                int equals = segment.IndexOf('=');
                if (equals > 1)
                {
                    string field = segment[1..equals];
                    string value = segment[(equals + 1)..^1];
                    node = images.FirstOrDefault(item => item is JsonObject obj && RouterPackageTables.Text(obj[field]) == value);
                    if (node is not null) { continue; }
                    return null;
                }
            }

            // Bracket segments without '=' after the first field character end up here as literal
            // property names.
            if (node is not JsonObject container || !container.TryGetPropertyValue(segment, out node))
            {
                return null;
            }
        }

        return node;
    }

    /// <summary>
    /// Keys are checked in order, and each value is searched before the next key. A match nested
    /// under an earlier key therefore beats a later sibling. A match holding JSON null returns
    /// null.
    /// </summary>
    internal static JsonNode? FindByName(JsonNode? node, string name)
    {
        switch (node)
        {
            case JsonObject obj:
                foreach ((string key, JsonNode? value) in obj)
                {
                    if (key == name)
                    {
                        return value;
                    }

                    JsonNode? nested = FindByName(value, name);
                    if (nested is not null)
                    {
                        return nested;
                    }
                }

                return null;
            case JsonArray list:
                foreach (JsonNode? value in list)
                {
                    JsonNode? nested = FindByName(value, name);
                    if (nested is not null)
                    {
                        return nested;
                    }
                }

                return null;
            default:
                return null;
        }
    }
}

internal sealed class RouterPackageTableData
{
    internal required RouterPackageTable Table { get; init; }

    internal required IReadOnlyList<JsonObject> Rows { get; init; }

    internal JsonNode? Answer { get; init; }

    internal JsonNode? Document { get; init; }
}
