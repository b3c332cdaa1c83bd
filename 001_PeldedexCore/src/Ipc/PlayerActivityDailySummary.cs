namespace Peldedex.Core.Ipc;

/// <summary>
/// Aggregated active-player activity for one report day.
/// </summary>
/// <param name="Date">The activity date.</param>
/// <param name="Label">The formatted date label.</param>
/// <param name="UniquePlayers">Distinct active players on the day.</param>
/// <param name="Connections">Total completed player connections on the day.</param>
/// <param name="PeakOnlinePlayers">Highest recorded online-player snapshot on the day.</param>
/// <param name="PlayerNames">Distinct player names observed on the day.</param>
public sealed record PlayerActivityDailySummary(
    DateOnly Date,
    string Label,
    int UniquePlayers,
    int Connections,
    int? PeakOnlinePlayers,
    IReadOnlyList<string> PlayerNames);
