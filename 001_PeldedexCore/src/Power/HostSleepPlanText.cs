namespace Peldedex.Core.Power;

/// <summary>The dashboard text the empty-server sleep rule depends on.</summary>
public static class HostSleepPlanText
{
    /// <summary>The note about logging in at any time.</summary>
    public const string DailyWakeNote =
        "While this is on, the nightly sleep time is not used, so players can play at any time"
        + " of day. Peldedex checks for game updates after the last player leaves, before this PC"
        + " sleeps. The daily wake still happens and never interrupts players; if nobody joins,"
        + " this PC sleeps again.";

    /// <summary>Why the empty-server rule was switched off when All Day was turned on.</summary>
    public const string AllDaySwitchedEmptySleepOff =
        "All Day is on, so Sleep when nobody is playing was switched off.";

    /// <summary>The next-sleep line shown while the empty-server sleep decides it.</summary>
    public const string NextSleepWhenNobodyIsPlaying = "When nobody is playing";

    /// <summary>Shown next to a test time, describing where it would be checked.</summary>
    public static string SleepsAfterLastPlayer(int minutes) =>
        string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"Sleeps {minutes} minutes after the last player leaves");

    /// <summary>Why the rule was switched off, when the panel itself did it.</summary>
    public static string EmptySleepSwitchedAllDayOff(System.TimeOnly wake) =>
        string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"Sleep when nobody is playing is on, so All Day was switched off: this PC sleeps"
            + $" when nobody is playing and wakes at {wake:h:mm tt} each day.");

    /// <summary>
    /// The next sleep: the empty-server one while it is armed and comes first, otherwise the
    /// nightly one. One line because the status and the tray both show it and the two must
    /// never disagree.
    /// </summary>
    public static DateTimeOffset? NextSleep(
        DateTimeOffset? nightly,
        EmptySleepStatus? emptySleep,
        out bool fromEmptySleep)
    {
        // Only an armed countdown with a known sleep time counts. A null status, a disabled rule,
        // any other phase or a missing SleepAtUtc leaves just the nightly time.
        var empty = emptySleep is { Enabled: true, Phase: EmptySleepPhase.CountingDown } status
            && status.SleepAtUtc is { } asked
                ? (DateTimeOffset?)asked
                : null;
        // The empty-server time wins only when it is strictly earlier. On a tie the nightly time
        // is used and the flag stays false. With no nightly time, any countdown wins.
        fromEmptySleep = empty is not null && (nightly is null || empty < nightly);

        // Null only when neither sleep is scheduled.
        return fromEmptySleep ? empty : nightly;
    }
}
