/*
 * Immutable record describing one activity for the web layer, combining Core activity enums with
 * display text, progress and timestamps.
 */
using Peldedex.Core.Activity;

namespace Peldedex.Web;

/// <summary>
/// Nullable members may be null, and record equality compares every member.
/// </summary>
internal sealed record WebPeldedexActivity(
    Guid ActivityId,
    Guid ProfileId,
    string PackageId,
    PeldedexActivityOperation Operation,
    PeldedexActivityOrigin Origin,
    PeldedexActivityStatus Status,
    string Title,
    string Message,
    string Details,
    int ProgressPercent,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    DateTimeOffset? CompletedAtUtc,
    int? WorldCount,
    int? FileCount,
    long? ByteCount,
    bool? SafetyBackupCreated);
