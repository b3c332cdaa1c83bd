namespace Peldedex.Core.Power;

/// <summary>Sanitised Windows Power Plan snapshot.</summary>
/// <remarks><see cref="Detail"/> is diagnostic text only; callers must not expose it as a public API code.</remarks>
public sealed record WindowsPowerPlanStatus(
    bool IsAvailable,
    Guid? ActivePlanId,
    string? ActivePlanName,
    uint? AcIdleSleepTimeoutSeconds,
    uint? DcIdleSleepTimeoutSeconds,
    bool ZeroTimeoutMeansNever,
    string SettingsUri,
    string Detail)
{
    /// <summary>
    /// The Windows Settings URI for the Power &amp; sleep page, carried in every snapshot so
    /// callers always have a page to point to, even when the plan cannot be read.
    /// </summary>
    public const string PowerAndSleepSettingsUri = "ms-settings:powersleep";

    /// <summary>
    /// Builds a snapshot with no plan or timeouts, for when the plan could not be read.
    /// ZeroTimeoutMeansNever stays true, so consumers keep reading a timeout of 0 as never
    /// sleeping, and the settings URI is still supplied.
    /// </summary>
    public static WindowsPowerPlanStatus Unavailable(string detail)
        => new(
            false,
            null,
            null,
            null,
            null,
            true,
            PowerAndSleepSettingsUri,
            detail);
}

/// <summary>Sanitised read-only host power context.</summary>
public sealed record HostPowerStatus(
    HostSleepScheduleStatus Schedule,
    ScheduleOverrideState Override,
    WindowsPowerPlanStatus PowerPlan,
    WindowsSleepCapabilityStatus? SleepCapability = null,
    WindowsWakeTimerStatus? WakeTimers = null);

/// <summary>Sanitised read-only Windows Sleep capability snapshot.</summary>
/// <remarks><see cref="Detail"/> is diagnostic text only; callers must not expose it as a public API code.</remarks>
public sealed record WindowsSleepCapabilityStatus(
    bool IsAvailable,
    bool SleepSupported,
    string Detail);

/// <summary>Sanitised read-only Windows Wake Timer capability snapshot.</summary>
/// <remarks><see cref="Detail"/> is diagnostic text only; callers must not expose it as a public API code.</remarks>
public sealed record WindowsWakeTimerStatus(
    bool IsAvailable,
    WindowsWakeTimerPolicy AcPolicy,
    WindowsWakeTimerPolicy DcPolicy,
    int? ActiveTimerCount,
    string Detail);
