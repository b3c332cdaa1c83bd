using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

// <summary>
// The pure planning step of managed-ports reconcile: which reviewed rows the desired
// state no longer has, which desired rules no reviewed row covers, and the check that
// the router finally holds exactly the desired rules. No router I/O.
// </summary>
internal sealed record ManagedPortsReconcilePlan<TRow>(
    IReadOnlyList<TRow> Remove,
    IReadOnlyList<ManagedPortRule> Add)
{
    /// <summary>
    /// An empty plan means there is nothing to write to the router.
    /// </summary>
    internal bool IsEmpty => Remove.Count == 0 && Add.Count == 0;
}

internal static class ManagedPortsReconcilePlanner
{
    // <summary>
    // The reconcile plan: pair reviewed rows with desired rules; every unmatched reviewed
    // row is removed, every unmatched desired rule is added. Refuses before the router is
    // asked for anything when an added rule is not '*'-marked, or when an unowned rule
    // would be removed or altered.
    // </summary>
    internal static ManagedPortsReconcilePlan<TRow> Plan<TRow>(
        IReadOnlyList<TRow> rows,
        Func<TRow, IReadOnlyList<ManagedPortRule>> parts,
        IReadOnlyList<ManagedPortRule> desired)
    {
        ArgumentNullException.ThrowIfNull(desired);

        // Desired rules not yet claimed by a reviewed row. Duplicates are claimed one copy at a
        // time.
        var pool = desired.ToList();
        var unreviewed = new List<TRow>();
        // Rows claim rules in order, so the earlier row wins. Example: desired [X] and rows
        // r1=[X], r2=[X] keep r1 and remove r2.
        foreach (var row in rows)
        {
            // A row with no parts always matches and is never removed.
            if (!TryConsume(pool, parts(row)))
            {
                unreviewed.Add(row);
            }
        }

        // All parts of an unmatched reviewed row are removed together.
        var remove = unreviewed.SelectMany(parts).ToList();

        // An unowned rule may be added only as an exact re-add of a removed part. Each one uses up
        // one removal, so `remove` serves only as a tally and is not returned.
        foreach (var rule in pool.Where(rule => !IsOwned(rule)))
        {
            int index = remove.IndexOf(rule);
            if (index < 0)
            {
                throw new InvalidOperationException(
                    $"The change would create a rule that Peldedex does not own " +
                    $"('{rule.Application}'). Peldedex creates only rules marked with '*'. " +
                    "No router rule was changed.");
            }

            remove.RemoveAt(index);
        }

        // An unowned rule the change drops must either be added back unchanged or be
        // replaced by an owned rule on the same protocol and ports.
        foreach (var part in unreviewed
            .SelectMany(parts)
            .Where(part => !IsOwned(part)))
        {
            // A replacement must match protocol and both ports; its target and enabled state may
            // differ.
            bool kept = pool.Contains(part);
            bool replaced = pool.Any(rule => IsOwned(rule)
                && rule.Protocol == part.Protocol
                && rule.StartPort == part.StartPort
                && rule.EndPort == part.EndPort);
            if (!kept && !replaced)
            {
                throw new InvalidOperationException(
                    $"The change would remove or alter '{part.Application}' " +
                    $"({part.Protocol.ToString().ToUpperInvariant()} {PortText(part)}), " +
                    "a rule Peldedex does not own. No router rule was changed.");
            }
        }

        // Whole rows are removed, not parts. Add is whatever desired rules no row claimed.
        return new ManagedPortsReconcilePlan<TRow>(unreviewed, pool);
    }

    // <summary>
    // Whether a fresh router read holds the same rules as expected, in any order.
    // </summary>
    internal static bool SameRules(IEnumerable<ManagedPortRule> actual, IEnumerable<ManagedPortRule> expected)
        => actual.Select(FullKey)
            .OrderBy(key => key, StringComparer.Ordinal).SequenceEqual(
               expected.Select(FullKey).OrderBy(key => key, StringComparer.Ordinal), StringComparer.Ordinal);

    /// <summary>
    /// The failure text says nothing was changed, so this check belongs before the first write.
    /// </summary>
    internal static void RequireUnchanged(IEnumerable<ManagedPortRule> current, IEnumerable<ManagedPortRule> reviewed)
    {
        if (!SameRules(current, reviewed))
        {
            throw new InvalidOperationException(
                "The router table changed since it was reviewed. Refresh and review again. " +
                "No router rule was changed.");
        }
    }

    // <summary>Re-reads up to three times, half a second apart, before reporting the
    // change as incomplete.</summary>
    internal static async Task RequireAppliedAsync(
        Func<Task<IEnumerable<ManagedPortRule>>> read,
        IReadOnlyList<ManagedPortRule> desired)
    {
        // The loop always runs, so this empty value is always overwritten.
        IReadOnlyList<ManagedPortRule> actual = Array.Empty<ManagedPortRule>();
        // At most three reads with two 500 ms pauses, about one second of waiting.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            if (attempt > 0)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(500)).ConfigureAwait(false);
            }

            // Materialized once so the comparison and the error message see the same snapshot.
            actual = (await read().ConfigureAwait(false)).ToArray();
            if (SameRules(actual, desired))
            {
                return;
            }
        }

        throw new InvalidOperationException(
            "The router did not end up with the reviewed rules after the change (" +
            Difference(actual, desired) +
            "). Refresh and review the router table before retrying.");
    }

    /// <summary>
    /// This is a multiset difference on the described text. Example: desired [A,B] and actual [A,C]
    /// give "missing: B / unexpected: C".
    /// </summary>
    private static string Difference(IReadOnlyList<ManagedPortRule> actual, IReadOnlyList<ManagedPortRule> desired)
    {
        var missing = desired.Select(Describe).ToList();
        var unexpected = new List<string>();
        foreach (string rule in actual.Select(Describe))
        {
            if (!missing.Remove(rule))
            {
                unexpected.Add(rule);
            }
        }

        var parts = new List<string>();
        if (missing.Count != 0)
        {
            // At most four entries of each kind are listed to keep the message short.
            parts.Add($"missing: {string.Join("; ", missing.Take(4))}");
        }

        if (unexpected.Count != 0)
        {
            parts.Add($"unexpected: {string.Join("; ", unexpected.Take(4))}");
        }

        return parts.Count != 0 ? string.Join(" / ", parts) : "no difference on re-read";
    }

    private static string Describe(ManagedPortRule rule)
        => $"'{rule.Application}' {rule.Protocol.ToString().ToUpperInvariant()} {PortText(rule)} to {rule.TargetIpv4} {(rule.Enabled ? "enabled" : "disabled")}";

    /// <summary>
    /// A leading '*' marks rules Peldedex creates. An empty name is never owned.
    /// </summary>
    internal static bool IsOwned(ManagedPortRule rule) => rule.Application.StartsWith('*');

    // Consumes every part from `pool` if all of them are present there;
    // leaves `pool` unmodified on failure.
    private static bool TryConsume(List<ManagedPortRule> pool, IReadOnlyList<ManagedPortRule> parts)
    {
        // Work on a copy so a partial match leaves the pool untouched.
        var scratch = pool.ToList();
        foreach (var part in parts)
        {
            // Duplicate parts need as many equal copies in the pool.
            int index = scratch.IndexOf(part);
            if (index < 0)
            {
                return false;
            }

            scratch.RemoveAt(index);
        }

        pool.Clear();
        pool.AddRange(scratch);
        return true;
    }

    // Full identity of a rule: application, protocol, port range, target and enabled state.
    private static string FullKey(ManagedPortRule rule) =>
         $"{rule.Application}\x1F{rule.Protocol}\x1F{rule.StartPort}-{rule.EndPort}\x1F{rule.TargetIpv4}\x1F{rule.Enabled}";

    /// <summary>
    /// For example, 80 for a single port and 8000-8010 for a range.
    /// </summary>
    private static string PortText(ManagedPortRule rule)
        => rule.StartPort == rule.EndPort ? $"{rule.StartPort}" : $"{rule.StartPort}-{rule.EndPort}";
}
