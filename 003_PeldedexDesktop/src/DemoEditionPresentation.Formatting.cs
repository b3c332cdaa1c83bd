/*
 * Turns edition status into the demo wording shown on server cards, upgrade summaries and licence
 * prompts. ForServer prefers a running timer for the profile and falls back to that profile's
 * time-limit stop, using FormatRemaining for the countdown. UpgradeLines and KeptLines join bullet
 * lines with Environment.NewLine. The licence helpers only answer for a demo limited for lack of a
 * licence, otherwise returning null.
 */
using Peldedex.Core.Edition;

namespace Peldedex.Desktop;

internal static partial class DemoEditionPresentation
{
    /// <summary>
    /// What the server card shows about its demo run, or <c>null</c> when there is
    /// nothing to say: the full version, or a demo server with neither a running timer
    /// nor a time-limit stop.
    /// </summary>
    public static DemoStripPresentation? ForServer(PeldedexEditionStatus? edition, Guid profileId, DateTimeOffset nowUtc)
    {
        // A missing status counts the same as the full version, so the card shows no strip.
        if (edition is null || !edition.IsDemo)
        {
            return null;
        }

        var label = edition.LimitedBecause == PeldedexLimitReason.NoLicence ? NoLicenceStripLabel : DemoStripLabel;
        // A running timer for this profile wins over any recorded stop, and only the first match
        // is used.
        var running = edition.RunTimers.FirstOrDefault(timer => timer.ProfileId == profileId);
        if (running is not null)
        {
            var total = running.StopsAtUtc - running.StartedAtUtc;
            var remaining = running.StopsAtUtc - nowUtc;
            // Once the stop time has passed, the countdown stays at zero instead of going
            // negative.
            if (remaining < TimeSpan.Zero)
            {
                remaining = TimeSpan.Zero;
            }

            // Share of the run used up: with 120 minutes total and 30 left, 1 − 30/120 gives 0.75.
            // A zero or negative total would divide badly, so the bar shows full.
            var fraction = total <= TimeSpan.Zero ? 1d : Math.Clamp(1d - (remaining / total), 0d, 1d);
            return new DemoStripPresentation(
                $"saves and stops in {FormatRemaining(remaining)}",
                Detail: null,
                Progress: fraction,
                Urgent: remaining <= UrgentRemaining,
                Label: label);
        }

        // Only reached when no timer is running for the profile; with no stop either there is
        // nothing to show.
        var stop = edition.TimeLimitStops.FirstOrDefault(candidate => candidate.ProfileId == profileId);
        if (stop is null)
        {
            return null;
        }

        // "t" is the short-time pattern in the user's culture, after converting the stop moment to
        // local time.
        var when = stop.StoppedAtUtc.ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture);
        var backup = stop.BackupKept ? "backup kept on this PC" : "no backup could be made";
        return new DemoStripPresentation(
            $"stopped after {DemoEditionLimits.FormatDuration(stop.MinutesPerStart)}",
            $"World saved {when} · {backup}. Start Server works again at once.",
            Progress: null,
            Urgent: true,
            Label: label);
    }

    public static string FormatRemaining(TimeSpan remaining)
    {
        // Anything under one minute, zero included, gets words instead of "0m".
        if (remaining < TimeSpan.FromMinutes(1))
        {
            return "less than a minute";
        }

        // Rounds up, so 89.2 minutes shows "1h 30m" and 59.5 minutes becomes 60 and shows "1h 0m".
        var minutes = (int)Math.Ceiling(remaining.TotalMinutes);
        return minutes < 60 ? $"{minutes}m" : $"{minutes / 60}h {minutes % 60}m";
    }

    public static string KeptLines(IReadOnlyList<string> serverNames, int localBackups)
    {
        var lines = new List<string>();
        lines.AddRange(serverNames.Select(name => $"✓ {name} and its world"));
        // The generic line appears only when no server names were given.
        if (serverNames.Count == 0)
        {
            lines.Add("✓ Any server you set up and its world");
        }

        // Picks the singular for exactly one backup and the plural for any other count, zero
        // included.
        lines.Add(localBackups == 1 ? "✓ 1 backup on this PC" : $"✓ {localBackups} backups on this PC");
        lines.Add("✓ Router ports, firewall rules, settings");
        return string.Join(Environment.NewLine, lines);
    }

    public static string UpgradeLines(
        PeldedexEditionUpgradeSummary upgrade,
        bool cameFromDemo = true)
    {
        var lines = new List<string>();

        // Servers that stayed up through the switch are listed before the unchanged-settings line.
        foreach (var serverName in upgrade.RunningServersKeptRunning)
        {
            lines.Add($"• {serverName} never stopped; the time limit per start is gone.");
        }

        // The settings sentence depends on how many servers were kept: none, one, or several
        // joined with commas.
        foreach (var line in new[]
        {
            upgrade.ServersKept.Count switch
            {
                0 => "Settings are unchanged.",
                1 => $"{upgrade.ServersKept[0]}, its world, {BackupWords(upgrade.LocalBackupsKept)} and all settings are unchanged.",
                _ => $"{string.Join(", ", upgrade.ServersKept)}, their worlds, {BackupWords(upgrade.LocalBackupsKept)} and all settings are unchanged.",
            },
            "Add game server is open.",
        })
        {
            lines.Add($"• {line}");
        }

        // When the switch did not come from the demo, features return to their earlier settings
        // and the demo-only lines are skipped.
        if (!cameFromDemo)
        {
            lines.Add("• Game updates, update checks and the Operations Center are on again.");
            lines.Add("• Offsite backups, Discord, the Remote Portal, the weekly digest and the Windows approval skip are back the way you had them set.");
            return string.Join(Environment.NewLine, lines);
        }

        lines.Add("• Game update checks and the Operations Center are on.");
        lines.Add("• The external port test keeps working as it did in the demo.");
        lines.Add("• The Windows approval skip, offsite backups, Discord, Remote Portal and the weekly digest are now available, switched off until you turn them on.");

        return string.Join(Environment.NewLine, lines);
    }

    private static string BackupWords(int count) => count == 1 ? "1 backup" : $"{count} backups";

    /// <summary>
    /// The notification heading for a server the demo time limit stopped.
    /// </summary>
    public static string TimeLimitStopToastTitle(DemoTimeLimitStop stop)
        => $"{stop.ServerName} saved and stopped";

    /// <summary>
    /// The licence's own message when an unlicensed demo is limited because its licence
    /// was turned down, or <c>null</c> when there is nothing to explain.
    /// </summary>
    public static string? LicenceStateReason(PeldedexEditionStatus? edition)
    {
        // Same gate as LicenceTransferOffer: only an unlicensed demo gets an explanation.
        if (edition is null || !edition.IsDemo || edition.LimitedBecause != PeldedexLimitReason.NoLicence)
        {
            return null;
        }

        var licence = edition.Licence;
        // Only a refused licence has a message worth showing.
        if (licence is null || licence.State is not PeldedexLicenceState.Refused)
        {
            return null;
        }

        // An empty message is treated as no message.
        return string.IsNullOrEmpty(licence.Message) ? null : licence.Message;
    }

    /// <summary>
    /// The id of a licence transfer on offer to an unlicensed demo, or <c>null</c> when
    /// there is none or the id is not 16 lowercase hexadecimal characters.
    /// </summary>
    public static string? LicenceTransferOffer(PeldedexEditionStatus? edition)
    {
        if (edition is null || !edition.IsDemo || edition.LimitedBecause != PeldedexLimitReason.NoLicence)
        {
            return null;
        }

        var offerId = edition.Licence?.Transfer?.OfferId;
        if (offerId is null || offerId.Length != 16)
        {
            return null;
        }

        // Uppercase hexadecimal digits fail this check, so such an id is not offered.
        return offerId.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f')) ? offerId : null;
    }
}
