/*
 * Orders navigation rows so that items of the same game sit together, and decides which rows pass
 * the search and running-only filters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldedex.Core.Runtime;

namespace Peldedex.Desktop;

/// <summary>Keeps a game's selectable row adjacent to its child rows.</summary>
internal static class NavigationServerOrder
{
    internal static IReadOnlyList<(T Item, bool IsGrouped)> Arrange<T>(
        IEnumerable<T> items,
        Func<T, string> gameOf)
    {
        var groups = new List<(string Game, List<T> Items)>();

        foreach (T item in items)
        {
            // A null game becomes empty. Empty names are never merged, so each such item stays a
            // separate ungrouped row.
            string game = gameOf(item) ?? string.Empty;
            int index = groups.FindIndex(existing =>
                string.Equals(existing.Game, game, StringComparison.OrdinalIgnoreCase));
            if (index < 0 || game.Length == 0)
                groups.Add((game, [item]));
            else
                groups[index].Items.Add(item);
        }

        // Groups keep first-seen order and items keep input order. For example, A with game X, B
        // with no game and C with game x yield A and C flagged as grouped, then B not grouped.
        return groups.SelectMany(group => group.Items.Select(item =>
            (item, group.Items.Count > 1)))
            .ToList();
    }

    internal static bool Matches(
        string displayName,
        string gameName,
        ServerState state,
        string? filter,
        bool runningOnly)
    {
        // Only Starting and Running pass when runningOnly is set.
        if (runningOnly && state is not (ServerState.Starting or ServerState.Running))
            return false;

        // A blank filter matches everything. Otherwise the filter is matched, untrimmed and
        // case-insensitively, as a substring of either name.
        return string.IsNullOrWhiteSpace(filter) ||
            displayName.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
            gameName.Contains(filter, StringComparison.OrdinalIgnoreCase);
    }
}
