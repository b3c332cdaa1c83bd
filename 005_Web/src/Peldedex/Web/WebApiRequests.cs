/*
 * Declares immutable records, each holding the few values one web request carries, from wake
 * pairing and host schedules to backup restores, log options and a settings run.
 */
using Peldedex.Core.Backup;
using Peldedex.Core.Backup.Offsite;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Mods;
using Peldedex.Core.Power;
using Peldedex.Core.Runtime;
namespace Peldedex.Web;

internal sealed record WakePairingRequest(
    bool IncludeDiscord);

internal sealed record HostScheduleRequest(
    bool AllDay,
    HostWakeMode WakeMode,
    TimeOnly WakeLocalTime,
    TimeOnly SleepLocalTime);

internal sealed record ServerOrderRequest(
    IReadOnlyList<Guid> ProfileIds);

/// <summary>
/// RestoreSettings is a nullable bool that defaults to null, so a caller can leave it out and it
/// stays distinct from an explicit false.
/// </summary>
internal sealed record RestoreBackupRequest(
        string SelectedWorldId,
        bool? RestoreSettings = null);

internal sealed record RestoreOffsiteBackupRequest(
        OffsiteTargetKind Target,
        string BackupId,
        string SelectedWorldId,
        bool? RestoreSettings = null);

internal sealed record FullDebugLogsWebRequest(
    bool Enabled);

internal sealed record SendLogWebRequest(
    string Description);

internal sealed record ReportRouterWebRequest(
    bool WrongRouter);

/// <summary>
/// OperationId can be left out, in which case it is null.
/// </summary>
internal sealed record PeldedexSettingsRunRequest(
    Guid? OperationId = null);
