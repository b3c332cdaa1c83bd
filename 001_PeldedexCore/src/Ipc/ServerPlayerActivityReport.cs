namespace Peldedex.Core.Ipc;

/// <summary>
/// Activity-report data for one game-server profile.
/// </summary>
/// <param name="ProfileId">The game-server profile identifier.</param>
/// <param name="DisplayName">The operator-facing profile name.</param>
/// <param name="PackageId">The Peldedex game-package identifier.</param>
/// <param name="Current">Current runtime state and online-player metrics.</param>
/// <param name="TodayUniquePlayers">Distinct players active today.</param>
/// <param name="TodayConnections">Player connections completed today.</param>
/// <param name="TodayPlayerNames">Distinct player names observed today.</param>
/// <param name="WeekUniquePlayers">Distinct players active in the trailing seven days.</param>
/// <param name="WeekConnections">Player connections completed in the trailing seven days.</param>
/// <param name="WeekPlayerNames">Distinct player names observed in the trailing seven days.</param>
/// <param name="Daily">Chronological seven-day daily activity rows.</param>
public sealed record ServerPlayerActivityReport(
    Guid ProfileId,
    string DisplayName,
    string PackageId,
    PlayerActivitySnapshot Current,
    int TodayUniquePlayers,
    int TodayConnections,
    IReadOnlyList<string> TodayPlayerNames,
    int WeekUniquePlayers,
    int WeekConnections,
    IReadOnlyList<string> WeekPlayerNames,
    IReadOnlyList<PlayerActivityDailySummary> Daily)
{
    /// <summary>
    /// Display accent color as a hex color string, used whenever the creator leaves it unset. It
    /// lies outside the positional parameters, so it is settable only through an object initializer
    /// or a with-expression and is left out of Deconstruct. Record equality still compares it, so
    /// two reports differing only in color are unequal.
    /// </summary>
    public string AccentColor { get; init; } = "#8292ad";
}
