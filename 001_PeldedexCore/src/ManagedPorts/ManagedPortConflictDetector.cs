/*
 * Finds pairs of enabled router forwarding rules that use the same protocol and have overlapping
 * external port ranges, and writes one readable message for each pair. Find checks every pair once
 * using Overlaps, and Describe uses SafeText to format each rule's text.
 */
namespace Peldedex.Core.ManagedPorts;

/// <summary>
/// Detects only explicit external-endpoint overlap within one protocol on one router.
/// The detector never selects, deletes or repairs a conflicting rule.
/// </summary>
public static class ManagedPortConflictDetector
{
    /// <summary>
    /// Find throws above this count, which limits the pairwise loop to at most 130,816 comparisons.
    /// </summary>
    public const int MaximumRules = 512;
    public const int MaximumDisplayedConflicts = 32;

    public static IReadOnlyList<ManagedPortConflict> Find(IReadOnlyList<ManagedPortRule> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        if (rules.Count > MaximumRules)
            throw new InvalidDataException("The router forwarding inventory exceeds the supported inspection limit.");

        var conflicts = new List<ManagedPortConflict>();
        for (var first = 0; first < rules.Count; first++)
        {
            // Starting after first checks each pair once and never compares a rule with itself.
            for (var second = first + 1; second < rules.Count; second++)
            {
                var left = rules[first];
                var right = rules[second];
                if (!Overlaps(left, right))
                    continue;

                // The shared range runs from the later start to the earlier end, so 1000-1010 and
                // 1005-1020 give 1005-1010.
                conflicts.Add(new ManagedPortConflict(
                    left.Protocol,
                    Math.Max(left.StartPort, right.StartPort),
                    Math.Min(left.EndPort, right.EndPort),
                    Describe(left) + " overlaps " + Describe(right) + ". " +
                    "More than one enabled forwarding rule claims this external endpoint. " +
                    "Review the rules manually; Peldedex will not choose or delete a target."));
                // Stops at 32 conflicts, so any further pairs are not reported.
                if (conflicts.Count == MaximumDisplayedConflicts)
                    return conflicts;
            }
        }
        return conflicts;
    }

    public static bool Overlaps(ManagedPortRule first, ManagedPortRule second) =>
        first.Enabled && second.Enabled &&
        first.Protocol == second.Protocol &&
        first.StartPort <= second.EndPort &&
        second.StartPort <= first.EndPort;

    private static string Describe(ManagedPortRule rule) =>
        $"'{SafeText(rule.Application)}' → {SafeText(rule.TargetIpv4)} ({rule.StartPort}{(rule.EndPort == rule.StartPort ? string.Empty : $"-{rule.EndPort}")} {rule.Protocol.ToString().ToUpperInvariant()})";

    /// <summary>
    /// Removes control characters and keeps at most 64 characters of text taken from the router.
    /// </summary>
    private static string SafeText(string value) =>
        new(value.Where(character => !char.IsControl(character)).Take(64).ToArray());
}
