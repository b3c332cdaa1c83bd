/*
 * Builds one game's section of the weekly digest as a title and a list of lines. The section can
 * open with a partial-week note. It then has either a single idle line or the player, busiest-day,
 * time, crash and stall lines. The update and backup lines always close it. All times are shown in
 * the input's zone, and the shared composer helpers do all counting, pluralising and duration
 * formatting.
 */
namespace Peldedex.Core.Notifications;

public static partial class WeeklyDigestComposer
{
    /// <summary>One game's section: players, running and played time, crashes and stalls, then its
    /// updates and local backups. A game idle all week says so in one line before those two.</summary>
    internal static WeeklyDigestSection GameSection(DigestGame game, WeeklyDigestInput input, DateTimeOffset? partialSince)
    {
        List<string> lines = [];
        // The partial-week note is added first, so it stands above every other line, including the
        // idle line.
        if (partialSince is { } since)
        {
            lines.Add($"Tracked since {When(since, input.Zone)}, so this week is partial.");
        }

        if (IsIdle(game, input))
        {
            lines.Add("Idle: no players and not running this week.");
        }
        else
        {
            // With no player names, the line is just "Players: none", and the count and joins are
            // left out. Otherwise the count comes from PlayersToday and the join total from Joins,
            // not from the length of the name list.
            lines.Add(game.PlayerNames.Count == 0
                ? "Players: none"
                : $"Players: {Plural(game.PlayersToday, "player", "players")} ({string.Join(", ", game.PlayerNames)}) · {Plural(game.Joins, "join", "joins")}");
            // The busiest-day line needs both the day and the peak; if either is null, the line is
            // skipped.
            if (game.BusiestDay is { } busiest && game.BusiestPeak is { } peak)
            {
                lines.Add($"Busiest day: {Day(busiest)} ({Plural(peak, "player", "players")} at once)");
            }

            lines.Add($"Running: {FormatDuration(game.RunningSeconds)} · played: {FormatDuration(game.PlayedSeconds)}");
            // Crashes are sorted by time, so the line lists them in order whatever order the input
            // had. Each crash says whether it restarted automatically.
            DigestCrash[] crashes = [.. game.Crashes.OrderBy(crash => crash.AtUtc)];
            lines.Add(crashes.Length == 0
                ? $"Crashes: none {Ok}"
                : $"Crashes: {Count(crashes.Length)} ({string.Join(", ", crashes.Select(crash => When(crash.AtUtc, input.Zone) + (crash.RestartedAutomatically ? ", restarted automatically" : ", not restarted")))}) {Warning}");
            foreach (DigestStall stall in game.Stalls.OrderBy(stall => stall.StartUtc))
            {
                // The cast truncates fractional seconds, so a 90.9-second stall is shown as 90
                // seconds. A stall with no known duration loses the " for …" part.
                string duration = stall.Duration is { } length ? $" for {FormatDuration((long)length.TotalSeconds)}" : string.Empty;
                lines.Add($"Stalled {When(stall.StartUtc, input.Zone)}{duration}: {stall.Reason} {Warning}");
            }
        }

        // These two lines come after the idle branch, so idle games still report their updates and
        // backups.
        lines.Add(UpdateLine(game, input.Zone));
        lines.Add(BackupLine(game, input));
        return new WeeklyDigestSection("🎮 " + game.Name, lines);
    }
}
