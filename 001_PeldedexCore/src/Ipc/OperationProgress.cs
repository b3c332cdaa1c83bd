using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Ipc;

/// <summary>Names the operation whose progress a client is polling.</summary>
public sealed record OperationProgressPayload(Guid? OperationId = null, string? Topic = null);

/// <summary>Progress topic names: fixed names, and <c>&lt;kind&gt;:&lt;profile-id&gt;</c> pairs for server operations.</summary>
public static class OperationProgressTopics
{
    public const string HostReservation = "managed-ports-host-reservation";
    public const string PlayerMessage = "player-message";
    public const string TestEmail = "test-email";
    public const string SendDigest = "send-digest";
    public const string DiagnosticBundle = "diagnostic-bundle";
    public const string ServerBackup = "server-backup";
    public const string ServerRestore = "server-restore";
    public const string BackupDownload = "backup-download";
    public const string WorldImport = "world-import";
    public const string ScheduleOverride = "schedule-override";
    public const string ModsClientPack = "mods-client-pack";
    public const string HostSchedule = "host-schedule";
    public const string WorldRollback = "world-rollback";
    public const string WakeRelay = "wake-relay";
    public const string DeveloperLog = "developer-log";
    public const string ManagedPortsCheck = "managed-ports-check";
    public const string UpdateAll = "update-all";

    /// <summary>
    /// Only the six per-server kinds are accepted, and any other kind throws. The "D" format writes
    /// the 36-character hyphenated profile id that IsKnown expects.
    /// </summary>
    public static string ForServer(string kind, Guid profileId) =>
        kind is ServerBackup or ServerRestore or BackupDownload or WorldImport or WorldRollback or ModsClientPack
            ? $"{kind}:{profileId:D}"
            : throw new ArgumentException("Unknown server progress kind.", nameof(kind));

    /// <summary>True when <paramref name="topic"/> is one the companion reports — a fixed name, or a
    /// <c>&lt;kind&gt;:&lt;profile-id&gt;</c> pair for a server operation.</summary>
    public static bool IsKnown(string? topic)
    {
        // Fixed names must match whole. A null topic matches none of them and falls through to the
        // null check.
        if (topic is HostReservation or PlayerMessage or TestEmail or WakeRelay or UpdateAll or SendDigest or DiagnosticBundle or ScheduleOverride or HostSchedule or DeveloperLog or ManagedPortsCheck)
        {
            return true;
        }

        if (topic is null)
        {
            return false;
        }

        var separator = topic.IndexOf(':');
        // IndexOf finds the first colon, so -1 (no colon) and 0 (empty kind) are both rejected
        // here.
        if (separator <= 0 ||
            topic[..separator] is not (ServerBackup or ServerRestore or BackupDownload or WorldImport or WorldRollback or ModsClientPack))
        {
            return false;
        }

        // The suffix must be exactly 36 characters, so "world-import:" plus a hyphenated GUID is
        // 49 characters in total.
        return topic.Length == separator + 1 + 36 && Guid.TryParseExact(topic[(separator + 1)..], "D", out _);
    }
}

/// <summary>The operation a client is polling for: <see cref="Steps"/> is the sequence it walks, <see cref="Step"/> the one it is on, <see cref="StepText"/> that step's message. <see cref="Known"/> is false when the topic is not one the companion reports.</summary>
public sealed record OperationProgressResult(
    bool Known,
    bool InProgress,
    int Step,
    string StepText,
    IReadOnlyList<string> Steps,
    string Title = "",
    bool? Succeeded = null,
    string FailureReason = "")
{
    public const string StartingText = "Starting…";

    /// <summary>
    /// Derived from Steps, so it is left out of the JSON.
    /// </summary>
    [JsonIgnore]
    public int StepCount => Steps.Count;

    /// <summary>
    /// A single shared instance that is not known, not running, at step 0 and has no steps.
    /// </summary>
    public static OperationProgressResult Unknown { get; } = new(false, false, 0, string.Empty, []);
}
