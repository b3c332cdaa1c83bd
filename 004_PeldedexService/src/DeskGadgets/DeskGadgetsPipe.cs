using System.Text.Json.Serialization;

namespace Peldedex.Service.DeskGadgets;

/// <summary>
/// Snapshot of the servers, the current activity and the host state
/// as sent to the desk gadgets.
/// </summary>
internal sealed record DeskGadgetsSnapshot(
    string? Feed,
    int V,
    string Version,
    IReadOnlyList<DeskGadgetsServer> Servers,
    DeskGadgetsActivity? Activity,
    DeskGadgetsHost? Host,
    bool Closing);

internal sealed record DeskGadgetsServer(
    string Id,
    string Name,
    string? Game,
    string? Color,
    string State,
    int? Players,
    int? MaxPlayers,
    long? UptimeSeconds,
    string? Error)
{
    /// <summary>
    /// Unlike the positional fields, this is left out of the JSON when null. Being init-only, it is
    /// set through an object initializer or a with expression.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<DeskGadgetsPlayer>? PlayerList { get; init; }
}

internal sealed record DeskGadgetsPlayer(string Name, long? OnlineSeconds);

internal sealed record DeskGadgetsActivity(string Title, int? Percent);

internal sealed record DeskGadgetsHost(string? SleepAt);
