#nullable enable

using System;
using Peldedex.Core.Activity;

namespace Peldedex.Web;

/// <summary>
/// Mevcut Activity Center iç kayıtlarının panel için normalize edilmiş görünümü.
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
    string? Details,
    int ProgressPercent,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    DateTimeOffset? CompletedAtUtc,
    int? WorldCount,
    int? FileCount,
    long? ByteCount,
    bool? SafetyBackupCreated,
    bool? CanStop = null,
    bool? Stopping = null,
    string? StopDetail = null,
    bool HasSteamConsole = false);
