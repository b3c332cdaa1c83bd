/*
 * Turns empty-host sleep state and wake-relay readiness into the text the display shows, with no
 * UI or I/O. Remaining and Fraction drive the countdown from the status timestamps and a clock
 * value passed in by the caller. Blocker and Summary each pick one sentence from the status.
 * WakeRelayLines builds an ordered list of styled readiness lines. Every method is static and
 * reads only its arguments, so the same inputs always give the same text.
 */
using System.Globalization;

namespace Peldedex.Core.Power;

/// <summary>The wording of the empty-host countdown and its off-site pairing, kept pure.</summary>
public static class EmptySleepPresentation
{
    /// <summary>How one line of the readiness display is styled.</summary>
    public enum Tone
    {
        Good,
        Warning,
    }

    /// <summary>
    /// The time left before sleep, as minutes and seconds.
    /// </summary>
    public static string Remaining(DateTimeOffset sleepAtUtc, DateTimeOffset nowUtc)
    {
        // Rounds to whole seconds and clamps a past deadline to zero, so 125.4 seconds left shows
        // "2:05" and an overdue sleep shows "0:00"; the 00 format pads the seconds.
        var seconds = Math.Max(0, (int)Math.Round((sleepAtUtc - nowUtc).TotalSeconds));
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{seconds / 60}:{seconds % 60:00}");
    }

    /// <summary>How far through the delay the countdown is, from a fresh timestamp.</summary>
    public static double Fraction(EmptySleepStatus status, DateTimeOffset nowUtc)
    {
        // Without both timestamps, or with a start at or after the sleep time, there is no
        // positive span to divide by, so the countdown reads as not begun.
        if (status.SleepAtUtc is not { } sleepAt ||
            status.CountdownStartedUtc is not { } started ||
            sleepAt <= started)
        {
            return 0;
        }

        // Elapsed time over total time, held in 0..1: started 10:00, sleep at 10:10 and now 10:05
        // give 300 / 600 = 0.5, and a clock past the sleep time gives 1.
        return Math.Clamp(
            (nowUtc - started).TotalSeconds / (sleepAt - started).TotalSeconds,
            0,
            1);
    }

    public static string Blocker(EmptySleepStatus status)
    {
        // A null status or an unlisted blocker yields an empty string; the three server and
        // operation blockers name their subject only when it is not blank.
        var subject = status?.BlockerSubject;
        var named = !string.IsNullOrWhiteSpace(subject);
        return status?.Blocker switch
        {
            EmptySleepBlocker.ServerCannotReportPlayers =>
                named
                    ? $"{subject} cannot tell Peldedex how many players it has."
                    : "A server cannot tell Peldedex how many players it has.",
            EmptySleepBlocker.ServerBusy =>
                named
                    ? $"{subject} is starting, stopping or updating."
                    : "A server is starting, stopping or updating.",
            EmptySleepBlocker.OperationRunning =>
                named ? $"{subject} is still running." : "An operation is still running.",
            EmptySleepBlocker.OffsiteUpload => "An offsite backup copy is still running.",
            EmptySleepBlocker.SomeoneAtThisPc => "Someone is using this PC.",
            EmptySleepBlocker.ScheduleOverride => "Schedule Override is on.",
            EmptySleepBlocker.HostMaintenance => "Scheduled maintenance is running.",
            _ => string.Empty,
        };
    }

    /// <summary>One sentence saying what the setting does right now.</summary>
    public static string Summary(EmptySleepStatus status, TimeZoneInfo localZone)
    {
        // A missing or disabled status reads as off before the phase is looked at, so the delay is
        // only quoted when the setting is on.
        if (status is null || !status.Enabled)
        {
            return "Off: this PC stays awake when nobody is playing.";
        }

        var delay = status.DelayMinutes;
        // Arms are tried in order: within CountingDown, waiting for a first player wins over a
        // known leave time, which is converted to localZone and shown like "1:05 PM". The
        // stay-awake sentence is reached only for phases not listed above.
        return status.Phase switch
        {
            EmptySleepPhase.PlayersOnline =>
                $"Players are on. This PC sleeps {delay} minutes after the last one leaves.",
            EmptySleepPhase.CountingDown when status.WaitingForFirstPlayer =>
                "Nobody has joined a server yet.",
            EmptySleepPhase.CountingDown when status.LastPlayerLeftUtc is { } left =>
                "The last player left at " +
                TimeZoneInfo.ConvertTime(left, localZone).ToString(
                    "h:mm tt",
                    CultureInfo.InvariantCulture) +
                ".",
            EmptySleepPhase.CountingDown => "Nobody is playing.",
            EmptySleepPhase.Waiting =>
                "Nobody is playing, but this PC is staying awake.",
            EmptySleepPhase.GoingToSleep =>
                "Nobody is playing. Servers are being saved, stopped and backed up, " +
                "then this PC goes to sleep.",
            _ when status.StayAwakeRequested =>
                "Staying awake this once. The next player to leave starts a new countdown.",
            _ => $"This PC sleeps {delay} minutes after the last player leaves.",
        };
    }

    /// <summary>
    /// The lines of the wake-from-away block that say whether the Portal, the off-site
    /// pairing and network wake are ready.
    /// </summary>
    public static IReadOnlyList<(Tone Tone, string Text)> WakeRelayLines(WakeRelayStatus status)
    {
        // Lines come out in a fixed order: Portal, pairing, Discord, problem, Wi-Fi, then network
        // wake; a null status gives an empty list.
        var lines = new List<(Tone Tone, string Text)>();
        if (status is null)
        {
            return lines;
        }

        // The two Portal warnings exclude each other, so at most one of them is shown.
        if (!status.PortalConnected)
        {
            lines.Add((Tone.Warning,
                "Connect this PC to a Remote Portal first: waking it from away goes through the Portal."));
        }
        else if (!status.PortalSupportsWake)
        {
            lines.Add((Tone.Warning,
                "The Remote Portal must be updated to version 1.0.54 or later before it can wake this PC."));
        }

        if (status.Paired)
        {
            // The name is wrapped as " on NAME" or left empty, so it drops straight into each
            // sentence.
            var waker = string.IsNullOrWhiteSpace(status.WakerName)
                ? string.Empty
                : " on " + status.WakerName;
            // A report within 60 seconds from a named waker counts as listening; any other known
            // age is shown in rounded minutes, so 190 seconds reads "3 minutes ago".
            if (status.WakerLastHeardSeconds is <= 60 && waker.Length > 0)
            {
                lines.Add((Tone.Good, $"Peldedex Waker{waker} is listening."));
            }
            else if (status.WakerLastHeardSeconds is { } heardSeconds)
            {
                lines.Add((Tone.Warning,
                    $"Peldedex Waker{waker} was last heard from " +
                    $"{(int)Math.Round(heardSeconds / 60d)} minutes ago. Check that its PC is on."));
            }
            else if (status.PortalHasPairing)
            {
                lines.Add((Tone.Warning,
                    "Peldedex Waker has not asked the Portal yet. Paste the pairing string " +
                    "into Peldedex Waker on the PC that stays on."));
            }
            else if (status.Problem is null &&
                status.PortalConnected &&
                status.PortalSupportsWake)
            {
                // Held back while another problem is set or the Portal cannot yet wake, so this
                // line does not contradict the lines about those.
                lines.Add((Tone.Warning,
                    "The Remote Portal does not have this pairing. Make a new pairing string."));
            }

            if (status.DiscordWakeIncluded)
            {
                lines.Add((Tone.Good, "Peldedex Waker also answers !wake in Discord."));
            }
        }

        // The problem text is appended as a warning exactly as given, whether or not the PC is
        // paired.
        if (status.Problem is { } problem)
        {
            lines.Add((Tone.Warning, problem));
        }

        // The generic wording stands in for a blank adapter name in both network-wake sentences.
        var adapter = string.IsNullOrWhiteSpace(status.AdapterName)
            ? "the network adapter"
            : status.AdapterName;
        if (status.AdapterIsWireless)
        {
            lines.Add((Tone.Warning,
                "This PC is on Wi-Fi. Waking from the network usually needs a network cable."));
        }

        // Any network-wake state other than these two adds no line.
        if (status.NetworkWake == NetworkWakeState.NotAllowed)
        {
            lines.Add((Tone.Warning,
                "Windows does not let " + adapter +
                " wake this PC. In Device Manager, open the adapter, then Power Management, " +
                "and tick \"Allow this device to wake the computer\". Peldedex does not change " +
                "this for you."));
        }
        else if (status.NetworkWake == NetworkWakeState.Allowed)
        {
            lines.Add((Tone.Good, "Windows lets " + adapter + " wake this PC."));
        }

        return lines;
    }
}
