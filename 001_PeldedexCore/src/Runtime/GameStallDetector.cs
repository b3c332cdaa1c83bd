/*
 * Turns per-rule cumulative counters into per-minute increments and raises a stall warning when a
 * rule's rolling-window total stays high for long enough. Observe is the only entry point. It
 * first closes out each whole minute passed since the previous call, then books the new counter
 * readings into the current minute, then rebuilds Current from all rules. Each RuleState keeps its
 * own buckets and streak counters, so rules trip and clear independently.
 */
namespace Peldedex.Core.Runtime;

public sealed class GameStallDetector
{
    readonly RuleState[] _rules;
    /// <summary>
    /// Latest UTC minute number seen; null until the first Observe call.
    /// </summary>
    long? _currentMinute;

    public GameStallDetector(IReadOnlyList<Packages.GameAdapterStallRuleDefinition> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        _rules = rules.Select(static rule => new RuleState(rule)).ToArray();
    }

    public GameStallWarning? Current { get; private set; }

    public GameStallWarning? Observe(DateTimeOffset nowUtc, IReadOnlyDictionary<string, long>? cumulativeCounts)
    {
        long minute = nowUtc.ToUnixTimeSeconds() / 60;
        if (_currentMinute is { } current && minute > current)
        {
            // Catch-up is capped at 60 minutes. With a previous minute of 100 and a current minute
            // of 103, minutes 100, 101 and 102 are evaluated, stamped with the starts of minutes
            // 101, 102 and 103.
            for (long completed = current; completed < minute && completed < current + 60; completed++)
                foreach (var rule in _rules) rule.Evaluate(completed, MinuteStartUtc(completed + 1));
        }
        // Max keeps the cursor from moving back when the clock goes backwards.
        _currentMinute = Math.Max(_currentMinute ?? minute, minute);

        if (cumulativeCounts is not null)
            foreach (var rule in _rules)
                if (cumulativeCounts.TryGetValue(rule.Definition.Id, out long cumulative))
                    rule.Add(minute, cumulative);

        var tripped = _rules.Where(static rule => rule.TrippedAtUtc is not null).ToArray();
        // The warning's start is the earliest trip time, but its readings cover every rule,
        // tripped or not, in definition order.
        Current = tripped.Length == 0 ? null : new GameStallWarning(tripped.Min(static rule => rule.TrippedAtUtc!.Value), [.. _rules.Select(static rule => new GameStallReading(rule.Definition.Id, rule.Definition.DisplayName, rule.LastWindowCount, rule.Definition.WindowMinutes, rule.TrippedAtUtc is not null))]);
        return Current;
    }

    static DateTimeOffset MinuteStartUtc(long minute) => DateTimeOffset.FromUnixTimeSeconds(minute * 60);

    sealed class RuleState(Packages.GameAdapterStallRuleDefinition definition)
    {
        readonly Dictionary<long, long> _buckets = [];
        readonly HashSet<long> _observedMinutes = [];
        long? _lastCumulative;
        int _minutesAbove;
        int _minutesBelow;

        public Packages.GameAdapterStallRuleDefinition Definition { get; } = definition;
        public DateTimeOffset? TrippedAtUtc { get; private set; }
        public long LastWindowCount { get; private set; }

        public void Add(long minute, long cumulative)
        {
            _observedMinutes.Add(minute);
            long previous = _lastCumulative ?? 0;
            // Only increases are booked. A drop resets the baseline without adding anything, and
            // the first reading counts in full because the baseline starts at 0.
            if (cumulative > previous) _buckets[minute] = _buckets.GetValueOrDefault(minute) + (cumulative - previous);
            _lastCumulative = cumulative;
        }

        public void Evaluate(long completedMinute, DateTimeOffset evaluatedAtUtc)
        {
            // A minute with no reading is skipped, so the streak counters stay unchanged.
            if (!_observedMinutes.Contains(completedMinute)) return;
            // With WindowMinutes 5 and completed minute 100, the window sums minutes 96 through
            // 100, and older buckets are then discarded.
            long first = completedMinute - Definition.WindowMinutes + 1;
            long count = 0;
            for (long minute = first; minute <= completedMinute; minute++) count += _buckets.GetValueOrDefault(minute);
            foreach (long old in _buckets.Keys.Where(key => key < first).ToArray()) _buckets.Remove(old);
            _observedMinutes.RemoveWhere(key => key < first);

            LastWindowCount = count;
            _minutesAbove = count >= Definition.WarnAtCount ? _minutesAbove + 1 : 0;
            _minutesBelow = count < Definition.ClearBelowCount ? _minutesBelow + 1 : 0;
            // Tripping needs SustainMinutes consecutive evaluated minutes at or above WarnAtCount.
            // Clearing needs ClearAfterMinutes consecutive evaluated minutes below
            // ClearBelowCount.
            if (TrippedAtUtc is null && _minutesAbove >= Definition.SustainMinutes) TrippedAtUtc = evaluatedAtUtc;
            else if (TrippedAtUtc is not null && _minutesBelow >= Definition.ClearAfterMinutes) TrippedAtUtc = null;
        }
    }
}
