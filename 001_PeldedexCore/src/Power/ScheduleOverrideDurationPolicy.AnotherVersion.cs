/*
 * Checks override durations two ways: new requests pass only as null or an AllowedHours value,
 * while stored TimeSpans are matched against the wider RecognizedPersistedHours list. Validate
 * throws where IsAllowed returns false.
 */
namespace Peldedex.Core.Power;

public static class ScheduleOverrideDurationPolicy
{
    public static IReadOnlyList<int> AllowedHours { get; } = Array.AsReadOnly([1, 2, 4, 8]);

    public static IReadOnlyList<int> RecognizedPersistedHours { get; } =
        Array.AsReadOnly([1, 2, 4, 6, 12, 24, 48, 72]);

    public static bool IsAllowed(int? durationHours)
    {
        return durationHours is null || AllowedHours.Contains(durationHours.Value);
    }

    public static void Validate(int? durationHours)
    {
        if (!IsAllowed(durationHours))
        {
            throw new ArgumentOutOfRangeException(
                nameof(durationHours),
                "Schedule Override duration must be 1, 2, 4, 24, or 48 hours, or Never."
            );
        }
    }

    public static bool IsRecognizedPersistedDuration(TimeSpan duration)
    {
        // A stored span must equal one listed hour count exactly: 6 hours is recognized although
        // IsAllowed(6) is false, while 1.5 hours matches nothing.
        return RecognizedPersistedHours.Any(hours => duration == TimeSpan.FromHours(hours));
    }
}
