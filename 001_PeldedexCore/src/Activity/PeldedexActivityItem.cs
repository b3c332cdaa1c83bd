/*
 * Describes one tracked operation as an immutable record: which package and profile it touched,
 * what kind of operation it was, where the request came from, its status, progress and timestamps,
 * plus optional counts and stop details. Because it is a record with init-only properties, it
 * compares by value and can only be changed by copying it, for example with a with-expression.
 */
using System.Text.Json.Serialization;
using Peldedex.Core.Configuration;

namespace Peldedex.Core.Activity;

public sealed record PeldedexActivityItem
{
    /// <summary>
    /// A fixed Guid shared by every instance, parsed once when the type is initialized.
    /// </summary>
    public static readonly Guid SystemProfileId = new("19d03bb8-8a67-4f3f-92ce-ef768ee67e53");

    /// <summary>The progress every terminal record carries.</summary>
    public const int MaximumProgressPercent = 100;

    /// <summary>
    /// Defaults to SchemaVersions.PeldedexActivity, currently 1, whenever neither an initializer
    /// nor the JSON being read sets it.
    /// </summary>
    public int SchemaVersion { get; init; } = SchemaVersions.PeldedexActivity;
    public Guid ActivityId { get; init; }
    public Guid ProfileId { get; init; }
    public required string PackageId { get; init; }
    public required string DisplayName { get; init; }
    public PeldedexActivityOperation Operation { get; init; }
    public PeldedexActivityOrigin Origin { get; init; }
    public PeldedexActivityStatus Status { get; init; }
    public required string Title { get; init; }
    public required string Message { get; init; }

    /// <summary>
    /// Left out of the JSON entirely when null, so readers see a missing property rather than an
    /// explicit null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Details { get; init; }

    public int ProgressPercent { get; init; }
    public DateTimeOffset StartedAtUtc { get; init; }
    public DateTimeOffset UpdatedAtUtc { get; init; }
    public DateTimeOffset? CompletedAtUtc { get; init; }
    /// <summary>
    /// These four counts stay null when they are not set, which keeps an unmeasured value distinct
    /// from zero.
    /// </summary>
    public int? WorldCount { get; init; }
    public int? FileCount { get; init; }
    public long? ByteCount { get; init; }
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
