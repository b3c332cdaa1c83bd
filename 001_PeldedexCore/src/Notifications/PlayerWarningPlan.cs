namespace Peldedex.Core.Notifications;

public sealed record PlayerWarningSettings
{
    public const int CurrentSchemaVersion = 1;
    public const int DefaultLeadMinutes = 10;
    public const int MinimumLeadMinutes = 1;
    public const int MaximumLeadMinutes = 30;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>Off by default.</summary>
    public bool Enabled { get; init; }

    public int LeadMinutes { get; init; } = DefaultLeadMinutes;
}

public static class PlayerWarningSettingsValidator
{
    public static PlayerWarningSettings NormalizeAndValidate(PlayerWarningSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Only schema version 1 is accepted. Any other version is rejected, not migrated.
        if (settings.SchemaVersion != PlayerWarningSettings.CurrentSchemaVersion)
        {
            throw new ArgumentException("The in-game warning settings are invalid.");
        }

        if (settings.LeadMinutes is < PlayerWarningSettings.MinimumLeadMinutes or
            > PlayerWarningSettings.MaximumLeadMinutes)
        {
            throw new ArgumentException("Choose a warning time from 1 to 30 minutes.");
        }

        return settings;
    }
}

/// <summary>The in-game warning's presentation facts for one registered server.</summary>
public sealed record PlayerWarningServer(
    Guid ProfileId,
    string DisplayName,
    string GameName,
    bool CanWarn,
    string Detail);

public sealed record PlayerWarningStatusResult(
    PlayerWarningSettings Settings,
    IReadOnlyList<PlayerWarningServer> Servers);

/// <summary>
/// The warning's rule, platform-free: when a warning is due and what it says.
/// </summary>
public static class PlayerWarningPlan
{
    public const string ServerDetailCanWarn = "Players are warned in the game.";

    public const string ServerDetailCannotWarn =
        "This game gives Peldedex no way to send a message, so its players are not warned.";

    public const string ServerDetailUnreadable =
        "Peldedex could not read this server's game package, so its players are not warned.";

    public const string Cancelled = "The planned restart was cancelled.";

    /// <summary>
    /// Kept in descending order; CurrentMilestone relies on later entries being smaller.
    /// </summary>
    private static readonly int[] Marks = [30, 15, 10, 5, 1];

    /// <summary>
    /// The lead time followed by every mark below it, down to one minute. The lead is always the first.
    /// </summary>
    public static IReadOnlyList<int> Milestones(int leadMinutes)
    {
        // A lead outside 1 to 30 is clamped. Lead 12 gives [12, 10, 5, 1]. Lead 30 gives [30, 15,
        // 10, 5, 1] with no repeat, because only marks below the lead are added.
        var lead = Math.Clamp(leadMinutes, PlayerWarningSettings.MinimumLeadMinutes,
            PlayerWarningSettings.MaximumLeadMinutes);
        var result = new List<int> { lead };
        result.AddRange(Marks.Where(mark => mark < lead));
        return result;
    }

    /// <summary>
    /// The lowest mark the remaining wait has reached, or null when the wait is over or still
    /// longer than the lead time.
    /// </summary>
    public static int? CurrentMilestone(int leadMinutes, TimeSpan remaining)
    {
        if (remaining <= TimeSpan.Zero) return null;
        int? matched = null;
        foreach (var mark in Milestones(leadMinutes))
        {
            // Later matches overwrite earlier ones, so the smallest mark reached wins. With lead
            // 10, 7 minutes left gives 10 and 4:59 gives 5.
            if (remaining <= TimeSpan.FromMinutes(mark)) matched = mark;
        }
        return matched;
    }

    /// <summary>The whole minutes a wait still has - never rounds 10:00 up into 11.</summary>
    public static int MinutesLeft(TimeSpan remaining) =>
        Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes - 0.05));

    /// <summary>
    /// Only HostSleep uses the closing wording. Every other reason reads as an update restart.
    /// </summary>
    public static string Countdown(PlannedStopReason reason, int minutes) => reason == PlannedStopReason.HostSleep
        ? minutes == 1 ? "This server closes for the day in 1 minute." : $"This server closes for the day in {minutes} minutes."
        : minutes == 1
        ? "This server restarts for a game update in 1 minute."
        : $"This server restarts for a game update in {minutes} minutes.";
}
