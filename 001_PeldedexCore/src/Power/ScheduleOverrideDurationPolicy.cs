/*
 * Checks Schedule Override lengths: a new choice must be null (Never) or one of AllowedHours,
 * while RecognizedPersistedHours is a wider set matched against stored durations.
 */
namespace Peldedex.Core.Power;

/// <summary>Validates the supported Schedule Override lengths; null means Never.</summary>
public static class ScheduleOverrideDurationPolicy
{
    public static IReadOnlyList<int> AllowedHours { get; } = Array.AsReadOnly([1, 2, 4, 8]);
    public static IReadOnlyList<int> RecognizedPersistedHours { get; } =
        Array.AsReadOnly([1, 2, 4, 6, 12, 24, 48, 72]);

    public static bool IsAllowed(int? durationHours) =>
        durationHours is null || AllowedHours.Contains(durationHours.Value);

    public static void Validate(int? durationHours)
    {
        // The error message lists AllowedHours joined by commas, followed by Never.
        if (!IsAllowed(durationHours))
        {
            throw new ArgumentOutOfRangeException(
                nameof(durationHours),
                "Schedule Override duration must be " +
                string.Join(", ", AllowedHours) +
                " hours, or Never.");
        }
    }

    /// <summary>
    /// Matching uses exact TimeSpan equality, so 90 minutes is not recognized even though it lies
    /// between listed hours.
    /// </summary>
    public static bool IsRecognizedPersistedDuration(TimeSpan duration) =>
        RecognizedPersistedHours.Any(hours => duration == TimeSpan.FromHours(hours));
}
