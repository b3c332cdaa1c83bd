/*
 * Records that bundle a host's power state: sleep schedule, override, Windows power plan, and
 * optional sleep-capability, wake-timer and empty-sleep details that default to null.
 * EmptySleepPolicy holds the allowed empty-sleep delay, 5 to 60 minutes with a default of 10.
 */
namespace Peldedex.Core.Power;

public sealed record HostPowerStatus(
    HostSleepScheduleStatus Schedule,
    ScheduleOverrideState Override,
    WindowsPowerPlanStatus PowerPlan,
    WindowsSleepCapabilityStatus? SleepCapability = null,
    WindowsWakeTimerStatus? WakeTimers = null,
    EmptySleepStatus? EmptySleep = null);

public static class EmptySleepPolicy
{
    public const int DefaultDelayMinutes = 10;
    public const int MinimumDelayMinutes = 5;
    public const int MaximumDelayMinutes = 60;

    /// <summary>
    /// Both bounds are inclusive, so 5 and 60 pass while 4 and 61 fail.
    /// </summary>
    public static bool IsAllowedDelay(int minutes) =>
        minutes is >= MinimumDelayMinutes and <= MaximumDelayMinutes;
}

public sealed record EmptySleepStatus(
    bool Enabled,
    int DelayMinutes,
    EmptySleepPhase Phase,
    DateTimeOffset? SleepAtUtc = null,
    DateTimeOffset? CountdownStartedUtc = null,
    EmptySleepBlocker Blocker = EmptySleepBlocker.None,
    string? BlockerSubject = null,
    DateTimeOffset? LastPlayerLeftUtc = null,
    bool WaitingForFirstPlayer = false,
    DateTimeOffset? LastSleepAtUtc = null,
    DateTimeOffset? LastWakeAtUtc = null,
    bool StayAwakeRequested = false);
