/*
 * Declares immutable positional records for Web request bodies covering schedules, server order,
 * backup restore, debug logging and satellite pairing; in ScheduleOverrideRequest, DurationHours
 * and AllNight default to null and false when omitted.
 */
using Peldedex.Core.Ipc;
using Peldedex.Core.Lifecycle;
using Peldedex.Core.Power;
using Peldedex.Core.Servers;
using Peldedex.Core.Tunnels;

internal sealed record ScheduleOverrideRequest(
    bool Enabled,
    int? DurationHours = null,
    bool AllNight = false);

internal sealed record HostScheduleRequest(
    bool AllDay,
    HostWakeMode WakeMode,
    TimeOnly WakeLocalTime,
    TimeOnly SleepLocalTime);

internal sealed record ServerOrderRequest(IReadOnlyList<Guid> ProfileIds);

internal sealed record RestoreBackupRequest(string SelectedWorldId);

internal sealed record FullDebugLogsWebRequest(bool Enabled);

internal sealed record SatellitePairRequest(string PairingCode, string SatelliteUrl);
