using Microsoft.Win32;

namespace Peldedex.Core.Power;

/// <summary>What this PC can do about sleep at all.</summary>
public sealed record WindowsSleepCapabilityStatus(
    bool IsAvailable,
    bool SleepSupported,
    string Detail);

/// <summary>Who, if anyone, may wake this PC at a time.</summary>
public sealed record WindowsWakeTimerStatus(
    bool IsAvailable,
    WindowsWakeTimerPolicy AcPolicy,
    WindowsWakeTimerPolicy DcPolicy,
    int? ActiveTimerCount,
    string Detail);
