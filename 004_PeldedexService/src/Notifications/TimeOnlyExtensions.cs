/*
 * Trims times of day down to whole minutes.
 */
namespace Peldedex.Service.Notifications;

internal static class TimeOnlyExtensions
{
    /// <summary>
    /// Drops seconds and fractions, so 14:37:52.5 becomes 14:37:00.
    /// </summary>
    public static TimeOnly Truncate(this TimeOnly value) => new(value.Hour, value.Minute);
}
