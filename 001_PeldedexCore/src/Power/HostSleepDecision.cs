/*
 * Recorded outcome of a host sleep attempt; None is zero and the default.
 */
namespace Peldedex.Core.Power;

public enum HostSleepDecision
{
    None = 0,
    SleepRequested,
    SleepRequestFailed,
    SkippedByOverride,
    SkippedBecauseDisabled,
    MissedWhilePeldedexWasUnavailable
}
