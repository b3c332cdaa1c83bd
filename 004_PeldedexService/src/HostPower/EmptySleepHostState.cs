namespace Peldedex.Service.HostPower;

/// <summary>The effective empty-host sleep configuration and its host-owned state.</summary>
internal sealed record EmptySleepHostState(
    bool Enabled,
    int DelayMinutes,
    bool ScheduleOverrideOn,
    bool HostMaintenanceBusy);
