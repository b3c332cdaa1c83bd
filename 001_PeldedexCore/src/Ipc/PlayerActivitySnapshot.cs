using System.Text.Json.Serialization;

namespace Peldedex.Core.Ipc;

/// <summary>Current player activity; event details are private and transient.</summary>
public sealed record PlayerActivitySnapshot(
    int? OnlineCount,
    IReadOnlyList<string> OnlinePlayerNames,
    IReadOnlyList<PlayerActivityEvent> RecentEvents,
    bool IsReliable,
    string Detail)
{
    /// <summary>Whether <see cref="OnlinePlayerNames"/> is an explicit authoritative roster.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? RosterIsReliable { get; init; }

    /// <summary>When each player on the roster came online, keyed by name.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, DateTimeOffset>? OnlineSinceUtc { get; init; }

    /// <summary>
    /// Excluded from JSON because it is derived. A missing RosterIsReliable (null) counts as
    /// reliable, so only an explicit false withholds the roster when IsReliable is true.
    /// </summary>
    [JsonIgnore]
    public bool HasReliableRoster => IsReliable && RosterIsReliable != false;
}
