namespace Peldedex.Core.Configuration;

/// <summary>
/// The global, display-level record of servers, kept separately from per-server
/// state.
/// </summary>
public sealed record ServerCatalog
{
	public int SchemaVersion { get; init; } = 1;

	/// <summary>
	/// Whether the one-time initial provisioning step has completed.
	/// </summary>
	public bool InitialProvisioningCompleted { get; init; }

	/// <summary>
	/// Server profile ids in list order.
	/// </summary>
	public IReadOnlyList<Guid> ProfileOrder { get; init; } = Array.Empty<Guid>();
}

/// <summary>
/// Keeps servers that share a group next to each other in the list, and moves single servers or
/// whole groups.
/// </summary>
public static class ServerGroupOrder
{
	/// <summary>
	/// Returns the items with each group's items contiguous, first occurrence first.
	/// Items with a blank group are never touched. Does not reorder within a group,
	/// so it only does anything when the lists were built in a different order
	/// (a manually edited catalog or pre-grouping data).
	/// </summary>
	public static IReadOnlyList<T> Normalize<T>(
		IEnumerable<T> items,
		Func<T, string?> groupOf)
	{
		ArgumentNullException.ThrowIfNull(items);
		ArgumentNullException.ThrowIfNull(groupOf);

		// Items A(G), B(blank), C(G) come out as A, C, B.
		return Blocks(items, groupOf).SelectMany(block => block).ToArray();
	}

	/// <summary>
	/// Moves the item containing <paramref name="source"/> so it takes the place
	/// of the item containing <paramref name="target"/>.
	/// Same group: reorders within it. Different group: moves the whole group.
	/// Unknown item, or source == target: returns the items unchanged.
	/// Pure value work, no locks.
	/// </summary>
	public static IReadOnlyList<T> Move<T>(
		IEnumerable<T> items,
		T source,
		T target,
		Func<T, string?> groupOf,
		IEqualityComparer<T>? comparer = null)
	{
		ArgumentNullException.ThrowIfNull(items);
		ArgumentNullException.ThrowIfNull(groupOf);
		comparer ??= EqualityComparer<T>.Default;

		var blocks = Blocks(items, groupOf);
		int from = blocks.FindIndex(block => block.Contains(source, comparer));
		int to = blocks.FindIndex(block => block.Contains(target, comparer));
		// Even here the result is in grouped order, which can differ from the input order.
		if (from < 0 || to < 0 || comparer.Equals(source, target))
		{
			return blocks.SelectMany(block => block).ToArray();
		}

		if (from == to)
		{
			// Inserting at the target's index slides everything from there one
			// slot down, so the item ends up where the target was, which leaves
			// it on the other side of the target when it came from above.
			var block = blocks[from];
			// In block [A, B, C], moving A onto C gives [B, C, A], and moving C onto A gives [C,
			// A, B].
			int i = block.FindIndex(item => comparer.Equals(item, source));
			int j = block.FindIndex(item => comparer.Equals(item, target));
			T moved = block[i];
			block.RemoveAt(i);
			block.Insert(j, moved);
		}
		else
		{
			// "to" is an index from before the removal. With blocks [X, Y, Z], moving X onto Z
			// gives [Y, Z, X], and moving Z onto X gives [Z, X, Y].
			var block = blocks[from];
			blocks.RemoveAt(from);
			blocks.Insert(to, block);
		}

		return blocks.SelectMany(block => block).ToArray();
	}

	/// <summary>
	/// Consecutive same-group items form one block. A new occurrence of a group
	/// joins the block holding the rest of it, so the output is always contiguous.
	/// A null or whitespace group is a singleton block that can neither be joined
	/// nor drag anything along: grouping is optional.
	/// </summary>
	private static List<List<T>> Blocks<T>(
		IEnumerable<T> items,
		Func<T, string?> groupOf)
	{
		var blocks = new List<List<T>>();
		// Group keys are case-insensitive but not trimmed, so "PvP" and "pvp" share a block while
		// "PvP " does not.
		var openByGroup = new Dictionary<string, List<T>>(
			StringComparer.OrdinalIgnoreCase);

		foreach (T item in items)
		{
			string? group = groupOf(item);
			if (string.IsNullOrWhiteSpace(group))
			{
				blocks.Add([item]);
				continue;
			}
			if (openByGroup.TryGetValue(group, out var block))
			{
				block.Add(item);
				continue;
			}
			block = [item];
			openByGroup[group] = block;
			blocks.Add(block);
		}

		return blocks;
	}
}
