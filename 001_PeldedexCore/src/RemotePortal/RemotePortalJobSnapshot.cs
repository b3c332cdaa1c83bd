using System;
using System.Collections.Concurrent;
using System.Text.Json.Serialization;

namespace Peldedex.Core.RemotePortal;

/// <summary>
/// A point-in-time description of one Portal-invoked job.
/// </summary>
/// <param name="JobId">The public job identifier.</param>
public sealed record RemotePortalJobSnapshot(
    [property: JsonPropertyName("JobId")] string JobId,
    [property: JsonPropertyName("Type")] string Type,
    [property: JsonPropertyName("Title")] string Title,
    [property: JsonPropertyName("Status")] string Status,
    [property: JsonPropertyName("Phase")] string Phase,
    [property: JsonPropertyName("Message")] string Message,
    [property: JsonPropertyName("Progress")] int? Progress,
    [property: JsonPropertyName("ServerId")] string ServerId,
    [property: JsonPropertyName("CreatedAt")] DateTimeOffset CreatedAt,
    [property: JsonPropertyName("UpdatedAt")] DateTimeOffset UpdatedAt,
    [property: JsonPropertyName("CompletedAt")] DateTimeOffset? CompletedAt,
    [property: JsonPropertyName("ActivityId"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ActivityId = null,
    [property: JsonPropertyName("CanStop"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? CanStop = null,
    [property: JsonPropertyName("StopDetail"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? StopDetail = null,
    [property: JsonPropertyName("Origin"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? Origin = null);
