using System.Text.Json.Serialization;

namespace Peldedex.Core.Ipc;

/// <summary>Usage-statistics setting and exact bounded local preview returned by Core.</summary>
/// <param name="Share">True or false after Peldedex is intentionally configured; null while the local consent prompt is still required.</param>
/// <param name="PreviewJson">Exact JSON Peldedex sends when sharing is enabled.</param>
public sealed record UsageStatisticsResult(bool? Share, string PreviewJson);

/// <summary>Explicit request to set local usage-statistics sharing.</summary>
/// <param name="Share">True to include this exact classified local-run JSON in relevant report bodies; false to configure it off.</param>
public sealed record SetUsageStatisticsPayload(
    [property: JsonRequired]
    bool Share);
