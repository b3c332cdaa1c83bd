/*
 * Immutable record of daily host sleep and wake settings; its initializers default to enabled,
 * all-day, sleep at 01:00, wake target 13:00 and a 10-minute empty delay.
 */
namespace Peldedex.Core.Power;

/// <summary>Daily host sleep and wake intent.</summary>
public sealed record HostSleepScheduleConfiguration
{
    public int SchemaVersion { get; init; } = 1;
    public bool Enabled { get; init; } = true;
    public bool AllDay { get; init; } = true;
    public HostWakeMode WakeMode { get; init; }
    public TimeOnly SleepLocalTime { get; init; } = new(01, 00);
    public TimeOnly ExternalWakeTargetLocalTime { get; init; } = new(13, 00);
    public bool SleepWhenEmpty { get; init; }
    public int EmptySleepDelayMinutes { get; init; } = 10;
}
