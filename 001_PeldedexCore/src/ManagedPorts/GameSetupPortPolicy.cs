/*
 * Checks a game setup's port fields against each other and against ports already reserved by other
 * servers, and picks free default ports. Validate and SuggestDefaults both use ReadRange to turn a
 * field's value and its PortSpan into an inclusive port range, then compare ranges with Overlaps.
 * Validate reports problems for each field. SuggestDefaults moves colliding defaults upward and
 * writes each final choice into a shared value dictionary, so later fields are checked against
 * earlier choices.
 */
using System.Globalization;
using Peldedex.Core.Packages;

namespace Peldedex.Core.ManagedPorts;

public sealed record GameSetupPortRange(int StartPort, int EndPort);

public sealed record GameSetupPortIssue(string FieldId, string Message);

/// <summary>
/// Centralises managed-application port defaults and conflict checks.
/// </summary>
public static class GameSetupPortPolicy
{
    /// <summary>
    /// SuggestDefaults raises a colliding default by this many ports on each try, so a default of
    /// 27015 is tried as 27015, then 27020, then 27025.
    /// </summary>
    public const int SuggestionStep = 5;

    public static IReadOnlyList<GameSetupPortIssue> Validate(
        IReadOnlyList<GamePackageSetupField> fields,
        IReadOnlyDictionary<string, string> values,
        IReadOnlyList<GameSetupPortRange> reservations)
    {
        var issues = new List<GameSetupPortIssue>();
        var currentRanges = new List<(string FieldId, GameSetupPortRange Range)>();
        // Fields with no span, or that IsActive reports inactive under the current values, get no
        // issues and cannot collide with other fields.
        foreach (var field in fields.Where(field => field.PortSpan.HasValue && GamePackageSetupFieldRules.IsActive(field, values)))
        {
            var range = ReadRange(field, values, out var error);
            if (range is null)
            {
                issues.Add(new GameSetupPortIssue(field.Id, error!));
                // An unreadable field is not added to currentRanges, so it produces no overlap
                // issues for later fields.
                continue;
            }
            if (reservations.Any(other => Overlaps(range, other)))
                issues.Add(new GameSetupPortIssue(field.Id, field.DisplayName + " overlaps a numeric port already configured for another server. Choose a different port; TCP and UDP reservations are intentionally shared."));
            // Only earlier fields are in currentRanges, so when two fields overlap, only the later
            // one gets the issue.
            if (currentRanges.Any(other => Overlaps(range, other.Range)))
                issues.Add(new GameSetupPortIssue(field.Id, field.DisplayName + " overlaps another port range in this setup. Choose distinct server and query ports."));
            // The range is added even if it overlapped, so a third field that overlaps it is still
            // reported.
            currentRanges.Add((field.Id, range));
        }
        return issues;
    }

    public static IReadOnlyList<GamePackageSetupField> SuggestDefaults(
        IReadOnlyList<GamePackageSetupField> fields,
        IReadOnlyList<GameSetupPortRange> reservations)
    {
        var result = fields.ToArray();
        // Every field starts at its default; ToDictionary throws on duplicate Ids.
        var values = fields.ToDictionary(field => field.Id, field => field.DefaultValue, StringComparer.Ordinal);
        for (var index = 0; index < result.Length; index++)
        {
            var field = result[index];
            // Fields without a span, or whose default is not plain digits, keep their default
            // unchanged.
            if (!field.PortSpan.HasValue || !int.TryParse(field.DefaultValue, NumberStyles.None, CultureInfo.InvariantCulture, out var candidate))
                continue;

            var upperBound = Math.Min(field.Maximum ?? 65_535, 65_535);
            for (var attempt = (long)candidate; attempt <= upperBound; attempt += SuggestionStep)
            {
                values[field.Id] = attempt.ToString(CultureInfo.InvariantCulture);
                var range = ReadRange(field, values, out _);
                if (range is null || reservations.Any(other => Overlaps(range, other)))
                    continue;

                // The candidate is compared with every other active field's current value,
                // including later fields that still hold their original defaults.
                var reserved = result.Any(other =>
                    other.Id != field.Id &&
                    other.PortSpan.HasValue &&
                    GamePackageSetupFieldRules.IsActive(other, values) &&
                    ReadRange(other, values, out _) is { } otherRange && Overlaps(range, otherRange));
                if (reserved)
                    continue;

                result[index] = field with { DefaultValue = values[field.Id] };
                break;
            }
            // This puts back the accepted value, or the original default if no port up to
            // upperBound was free, which undoes the last rejected attempt.
            values[field.Id] = result[index].DefaultValue;
        }
        return result;
    }

    /// <summary>
    /// Ends are inclusive: 100-101 and 101-105 overlap, while 100-101 and 102-105 do not.
    /// </summary>
    public static bool Overlaps(GameSetupPortRange first, GameSetupPortRange second) =>
        first.StartPort <= second.EndPort && second.StartPort <= first.EndPort;

    private static GameSetupPortRange? ReadRange(
        GamePackageSetupField field,
        IReadOnlyDictionary<string, string> values,
        out string? error)
    {
        var raw = values.TryGetValue(field.Id, out var value) ? value : field.DefaultValue;
        // NumberStyles.None and the round-trip check reject signs, spaces and leading zeros such
        // as "080". The long arithmetic catches ranges past 65535, so port 65534 with span 3 ends
        // at 65536 and fails.
        if (field.PortSpan is not { } span || span < 1 || span > 65_535 ||
            !int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out var port) ||
            raw != port.ToString(CultureInfo.InvariantCulture) ||
            port < Math.Max(1, field.Minimum ?? 1) ||
            port > Math.Min(65_535, field.Maximum ?? 65_535) ||
            port + span - 1L > 65_535)
        {
            error = field.DisplayName + " must be a whole-number port within its allowed bounds, including the complete reserved range.";
            return null;
        }

        error = null;
        // Port 27015 with span 2 gives the range 27015-27016.
        return new GameSetupPortRange(port, port + span - 1);
    }
}
