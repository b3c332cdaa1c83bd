namespace Peldedex.Core.RemotePortal;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>Complete web Statistics API response.</summary>
public sealed record RemotePortalStatisticsSnapshot
{
    /// <summary>Bounded fixed dashboard values.</summary>
    [JsonPropertyName("Summary")]
    public required RemotePortalStatisticsSummarySnapshot Summary { get; init; }

    /// <summary>UTC response generation timestamp.</summary>
    [JsonPropertyName("GeneratedAt")]
    public System.DateTimeOffset GeneratedAt { get; init; }

    /// <summary>Fixed bounded retention window in days.</summary>
    [JsonPropertyName("RetentionDays")]
    public int RetentionDays { get; init; }

    /// <summary>Sparse, data-verified dates in increasing order.</summary>
    [JsonPropertyName("Dates")]
    public IReadOnlyList<RemotePortalPlayerActivityDateSnapshot> Dates { get; init; } = [];

    /// <summary>Servers and their normalized sparse unique-player counts.</summary>
    [JsonPropertyName("Servers")]
    public IReadOnlyList<RemotePortalServerPlayerActivitySnapshot> Servers { get; init; } = [];
}

/// <summary>Fixed bounded dashboard values.</summary>
/// <param name="TodayUniquePlayers">Engine-local today's remotely verified unique players.</param>
/// <param name="WeekUniquePlayers">Rolling seven-day remotely verified unique players.</param>
/// <param name="TodaySessions">Engine-local today's session count.</param>
/// <param name="WeekPlayerNames">Alphabetical aggregate unique player names from the rolling week.</param>
public sealed record RemotePortalStatisticsSummarySnapshot(
    [property: JsonPropertyName("TodayUniquePlayers")] int TodayUniquePlayers,
    [property: JsonPropertyName("WeekUniquePlayers")] int WeekUniquePlayers,
    [property: JsonPropertyName("TodaySessions")] int TodaySessions,
    [property: JsonPropertyName("WeekPlayerNames")] IReadOnlyList<string> WeekPlayerNames);
