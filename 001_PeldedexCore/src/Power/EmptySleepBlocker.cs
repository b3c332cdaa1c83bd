/*
 * Reasons that keep an empty host awake; None, at zero, means nothing blocks sleep.
 */
namespace Peldedex.Core.Power;

public enum EmptySleepBlocker
{
    None = 0,
    ServerCannotReportPlayers,
    ServerBusy,
    OperationRunning,
    OffsiteUpload,
    SomeoneAtThisPc,
    ScheduleOverride,
    HostMaintenance
}
