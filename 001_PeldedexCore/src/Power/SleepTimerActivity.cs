using System.Globalization;
using Peldedex.Core.Activity;

namespace Peldedex.Core.Power;

/// <summary>One thing Peldedex is waiting to do on a schedule.</summary>
public static class SleepTimerActivity
{
    /// <summary>Stable for the life of the panel, so the bell can dismiss it and see it returned.</summary>
    public static readonly Guid ActivityId = new("5b0f2c0e-6f0a-4f0e-9a53-0d5e3f1c7a21");

    /// <summary>What stopping it means, said beside the button rather than hidden in a tooltip.</summary>
    public const string StopDetail =
        "Skips this one sleep. The next player to leave starts a new countdown.";

    /// <summary>The note left behind when someone skips it, so the activity is not simply silent.</summary>
    public const string StayAwakeMessage =
        "This PC stays awake this once. The next player to leave starts a new countdown.";

    /// <summary>The button in the tray, menu and dashboard.</summary>
    public const string SleepNowButton = "Sleep now";

    /// <summary>Said when the sleep was accepted, because the button takes a moment to do its work.</summary>
    public const string SleepNowAccepted =
        "Servers are being saved, stopped and backed up, then this PC goes to sleep.";

    /// <summary>What a normal player reads when the PC stays up.</summary>
    public const string SleepNowPlayersOn = "Players are on.";

    /// <summary>What the logs record when the button was used, as opposed to the timer.</summary>
    public const string SleepNowReason = "Sleep now was pressed.";

    /// <summary>What a player reads when the attempt was refused for some other reason.</summary>
    public static string SleepNowRefused(string reason) => $"This PC was not put to sleep: {reason}";

    /// <summary>When the sleep is due, in words, for the line and the tray tooltip.</summary>
    public static string Title(DateTimeOffset sleepAtUtc, TimeZoneInfo localZone) =>
        "Sleeps at " + TimeZoneInfo.ConvertTime(sleepAtUtc, localZone)
            .ToString("h:mm tt", CultureInfo.InvariantCulture);

    /// <summary>The line for an empty-server sleep that is counting down, or null.</summary>
    /// <remarks>
    /// Built from the same countdown the card shows, so the bell and the card cannot disagree
    /// about how long is left.
    /// </remarks>
    public static PeldedexActivityItem? From(
        EmptySleepStatus? status,
        DateTimeOffset nowUtc,
        TimeZoneInfo localZone)
    {
        // This is the same gate NextSleep uses to take the empty-server time, so the bell shows an
        // item only when that time could be the next sleep.
        if (status is not { Enabled: true, Phase: EmptySleepPhase.CountingDown }
            || status.SleepAtUtc is not { } sleepAtUtc)
        {
            // No item means AddTo returns the caller's list unchanged.
            return null;
        }

        // The card's own fraction is reused here rather than recomputed from the times.
        var fraction = EmptySleepPresentation.Fraction(status, nowUtc);

        // StartedAtUtc falls back to now when the countdown start is unknown. Math.Round rounds
        // halves to even, so a fraction of 0.375 gives 38 percent and 0.125 gives 12.
        return new PeldedexActivityItem
        {
            ActivityId = ActivityId,
            ProfileId = PeldedexActivityItem.SystemProfileId,
            PackageId = "peldedex",
            DisplayName = "Peldedex",
            Operation = PeldedexActivityOperation.HostPower,
            Origin = PeldedexActivityOrigin.Scheduler,
            Status = PeldedexActivityStatus.Running,
            Title = Title(sleepAtUtc, localZone),
            Message = EmptySleepPresentation.Summary(status, localZone),
            ProgressPercent = (int)Math.Round(fraction * 100),
            StartedAtUtc = status.CountdownStartedUtc ?? nowUtc,
            UpdatedAtUtc = nowUtc,
            Stop = new PeldedexActivityStop(
                CanStop: true,
                Stopping: false,
                Detail: StopDetail),
        };
    }

    /// <summary>The given list with the running activity added, the list untouched otherwise.</summary>
    public static IReadOnlyList<PeldedexActivityItem> AddTo(
        IReadOnlyList<PeldedexActivityItem> activities,
        EmptySleepStatus? status,
        DateTimeOffset nowUtc,
        TimeZoneInfo localZone)
    {
        // The same ActivityId on every call lets the bell match this item across refreshes.
        var mine = From(status, nowUtc, localZone);
        // The sleep item goes first in a new list; the given list is never modified. When there is
        // nothing to add, the same instance is returned.
        return mine is null
            ? activities
            : [mine, .. activities];
    }
}
