namespace Peldedex.Core.Power;

/// <summary>
/// The defaults describe an enabled, all-day schedule sleeping at 01:00 local time and waking in
/// ExternalWakeOnLan mode.
/// </summary>
public sealed record HostSleepScheduleConfiguration
{
    public int SchemaVersion { get; init; } = 1;

    public bool Enabled { get; init; } = true;

    public bool AllDay { get; init; } = true;

    public HostWakeMode WakeMode { get; init; } = HostWakeMode.ExternalWakeOnLan;

    public TimeOnly SleepLocalTime { get; init; } = new(1, 0);

    public TimeOnly ExternalWakeTargetLocalTime { get; init; } = new(13, 0);
}
