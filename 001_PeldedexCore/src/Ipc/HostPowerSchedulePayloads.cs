using Peldedex.Core.Power;

namespace Peldedex.Core.Ipc;

public sealed record SetHostSchedulePayload(
    bool AllDay,
    HostWakeMode WakeMode,
    TimeOnly WakeLocalTime,
    TimeOnly SleepLocalTime);

/// <summary>
/// Carries the expected local date and decision instant, plus an explicit Confirmed flag.
/// </summary>
public sealed record RunMissedHostSchedulePayload(
    DateOnly ExpectedLocalDate,
    DateTimeOffset ExpectedDecisionAtUtc,
    bool Confirmed);

public sealed record RunMissedHostScheduleResult(
    bool Accepted,
    string Message);

/// <summary>
/// Each timeout is nullable and in minutes, so AC and DC can be set independently.
/// </summary>
public sealed record SetWindowsSleepTimeoutPayload(
    uint? AcTimeoutMinutes,
    uint? DcTimeoutMinutes);

/// <summary>
/// Turns sleeping the host after its servers stand empty on or off, with the wait in minutes.
/// </summary>
public sealed record SetEmptySleepPayload(
    bool Enabled,
    int DelayMinutes);
