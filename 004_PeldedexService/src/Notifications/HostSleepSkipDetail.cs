using System.Globalization;
using Peldedex.Core.Notifications;
using Peldedex.Core.Power;

namespace Peldedex.Service.Notifications;

/// <summary>
/// Encodes the <see cref="HostSleepDecision"/> of a digest-skipped-sleeping entry's detail as
/// stable, culture-invariant text and parses it back.
/// </summary>
internal static class HostSleepSkipDetail
{
    /// <summary>The detail text for a pass refused for host-sleep reasons: "&lt;decision&gt; &lt;date&gt;".</summary>
    public static string Format(HostSleepDecision decision, DateOnly night)
        => string.Create(
            CultureInfo.InvariantCulture,
            $"{decision} {night:yyyy-MM-dd}");

    /// <summary>
    /// Reads a detail written by <see cref="Format"/> back into its decision and date.
    /// False for text that is not in the format.
    /// </summary>
    public static bool TryParse(string detail, out HostSleepDecision decision, out DateOnly night)
    {
        // Both outs are assigned up front because every false path must still set them. When the
        // date fails after the decision parsed, decision keeps that parsed value, so callers
        // should read neither out on false.
        decision = default;
        night = default;
        // Null reads as empty and yields no parts, so it returns false. Repeated spaces are
        // tolerated.
        string[] parts = (detail ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only the two-token shape that Format writes passes, and the date must match its exact
        // invariant pattern.
        return parts.Length == 2
            && Enum.TryParse(parts[0], ignoreCase: false, out decision)
            && DateOnly.TryParseExact(parts[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out night);
    }

    /// <summary>The digests contract's reason for a host-sleep pass skip.</summary>
    public static DigestSkipReason Reason(HostSleepDecision decision) => decision switch
    {
        HostSleepDecision.SkippedByOverride => DigestSkipReason.Override,
        HostSleepDecision.SkippedBecauseDisabled => DigestSkipReason.ScheduleOff,
        HostSleepDecision.MissedWhilePeldedexWasUnavailable => DigestSkipReason.PeldedexUnavailable,
        HostSleepDecision.SleepRequestFailed => DigestSkipReason.SleepRequestFailed,
        _ => DigestSkipReason.Unknown,
    };
}
