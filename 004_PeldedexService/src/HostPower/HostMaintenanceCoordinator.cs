namespace Peldedex.Service.HostPower;

/// <summary>
/// Durable points inside one host wake/stop/backup/sleep/update maintenance transaction.
/// Values are persistent once serialized; never renumber them.
/// </summary>
internal enum HostMaintenancePhase
{
    /// <summary>
    /// Values are implicit, so adding or moving a member renumbers later ones. Only append new
    /// members.
    /// </summary>
    WakeTimer,
    StopAndBackup,
    WindowsSleep,
    PostWakeUpdate
}

/// <summary>
/// Schedule is 0, so it is the default reason.
/// </summary>
internal enum HostSleepReason
{
    Schedule,
    NobodyPlaying
}

/// <summary>
/// Opaque, service-owned boundary for platform and process operations. All methods receive
/// total cancellation and provide typed completion/incompleteness; no raw client text,
/// arbitrary process authority or host shutdown path enters the application core.
/// </summary>
internal interface IEmptySleepHost
{
    Task<EmptySleepHostState> GetEmptySleepStateAsync(CancellationToken cancellationToken);
    Task<bool> RequestEmptySleepAsync(int delayMinutes, bool waitedForFirstPlayer, CancellationToken cancellationToken);
}
