/*
 * Holds a stall warning's per-rule readings and derives from them the tripped subset and a
 * culture-invariant one-line summary such as "Name (1,234 in 5 min)".
 */
namespace Peldedex.Core.Runtime;

public sealed record GameStallReading(string RuleId, string DisplayName, long CountInWindow, int WindowMinutes, bool Tripped);

public sealed record GameStallWarning(DateTimeOffset SinceUtc, System.Collections.Immutable.ImmutableArray<GameStallReading> Readings)
{
    /// <summary>
    /// JsonIgnore leaves both derived views out of serialized output, so only SinceUtc and Readings
    /// are written.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public IEnumerable<GameStallReading> Tripped => Readings.Where(static reading => reading.Tripped);

    [System.Text.Json.Serialization.JsonIgnore]
    public string Summary => string.Join(", ", Tripped.Select(static reading => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{reading.DisplayName} ({reading.CountInWindow:N0} in {reading.WindowMinutes} min)")));
}
