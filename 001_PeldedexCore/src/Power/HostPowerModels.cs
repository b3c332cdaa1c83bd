/*
 * Host sleep decisions, wake modes and Windows wake timer policies; unset values read None,
 * ExternalWakeOnLan and Unknown.
 */
namespace Peldedex.Core.Power;

public enum HostSleepDecision
{
    None,
    SleepRequested,
    SleepRequestFailed,
    SkippedByOverride,
    SkippedBecauseDisabled,
    MissedWhilePeldedexWasUnavailable
}

public enum HostWakeMode
{
    ExternalWakeOnLan,
    WindowsWakeTimers
}

public enum WindowsWakeTimerPolicy
{
    Unknown,
    Disabled,
    Enabled,
    ImportantOnly
}
