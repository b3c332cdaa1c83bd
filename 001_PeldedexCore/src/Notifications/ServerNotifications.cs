/*
 * Enums for why a server is stopped on purpose and which events a server's history records.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldedex.Core.IO;

namespace Peldedex.Core.Notifications;

public enum PlannedStopReason { HostSleep, GameUpdate }

public enum ServerHistoryEventKind
{
    Crash,
    AutomaticRestart,
    StallWarning,
    Update,
    UpdateFailed,
    Backup,
    BackupFailed,
    HostSleep,
    HostSleepSkipped,
}
