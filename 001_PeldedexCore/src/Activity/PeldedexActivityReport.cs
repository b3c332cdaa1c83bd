using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Activity;

/// <summary>
/// Whether an activity is still running.
/// </summary>
public enum PeldedexActivityStatus
{
    /// <summary>A backup or restore is running.</summary>
    InProgress,

    /// <summary>The operation finished; <see cref="PeldedexActivityItem.Message"/> says how.</summary>
    Completed,

    /// <summary>The operation did not finish.</summary>
    Failed,
}

/// <summary>
/// What an activity did to its profile.
/// </summary>
public enum PeldedexActivityOperation
{
    /// <summary>A profile is being written to an archive.</summary>
    Backup,

    /// <summary>An archive, or an extracted directory, is being put back.</summary>
    Restore,
}

/// <summary>
/// Where an activity came from.
/// </summary>
public enum PeldedexActivityOrigin
{
    /// <summary>Written by the command-line tool, or by a path that is not one of the below.</summary>
    Cli,

    /// <summary>Written by the desktop application.</summary>
    Desktop,

    /// <summary>Written by the Steam entry points.</summary>
    Steam,
}

/// <summary>
/// One backup or restore, as it is recorded and as the report reads it back.
/// </summary>
public sealed record PeldedexActivityItem
{
    /// <summary>
    /// A fixed profile ID for activities that are not recorded against a user profile.
    /// </summary>
    public static readonly Guid SystemProfileId = new("19d03bb8-8a67-4f3f-92ce-ef768ee67e53");

    /// <summary>
    /// A stored record that lacks this property keeps the initializer's value, which is the store's
    /// current version.
    /// </summary>
    public int SchemaVersion { get; init; } = PeldedexActivityStore.SchemaVersion;
    public Guid ActivityId { get; init; }

    /// <summary>The profile the activity ran against.</summary>
    public Guid ProfileId { get; init; }

    /// <summary>
    /// System.Text.Json refuses to read back a record that is missing any required string.
    /// </summary>
    public required string PackageId { get; init; }

    /// <summary>The profile's name when the activity was recorded.</summary>
    public required string DisplayName { get; init; }

    /// <summary>
    /// By default these enums are written as numbers, so reordering their members changes what
    /// stored records mean.
    /// </summary>
    public PeldedexActivityOperation Operation { get; init; }

    /// <summary>
    /// Which writer recorded it: the command line, the desktop, or the Steam
    /// entry points.
    /// </summary>
    public PeldedexActivityOrigin Origin { get; init; }

    public PeldedexActivityStatus Status { get; init; }

    /// <summary>The short heading of the activity.</summary>
    public required string Title { get; init; }

    /// <summary>The playback line: progress while running, the outcome when finished.</summary>
    public required string Message { get; init; }

    /// <summary>
    /// Further context beyond the playback line, when there is any.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Details { get; init; }

    /// <summary>0–100.</summary>
    public int ProgressPercent { get; init; }

    public DateTimeOffset StartedAtUtc { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }
    public DateTimeOffset? CompletedAtUtc { get; init; }

    /// <summary>Worlds packed, or worlds installed back.</summary>
    public int? WorldCount { get; init; }

    public int? FileCount { get; init; }
    public long? ByteCount { get; init; }

    /// <summary>Restores only; whether one was taken first.</summary>
    public bool? SafetyBackupCreated { get; init; }

    /// <summary>Why the operation stopped, when that is known.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PeldedexActivityStop? Stop { get; init; }

    /// <summary>
    /// Whether the operation ran with a Steam console.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool HasSteamConsole { get; init; }
}
