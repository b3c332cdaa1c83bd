using System;
using System.Collections.Generic;
using Peldedex.Core.Edition;
using Peldedex.Core.Updates;

namespace Peldedex.Desktop;

/// <summary>A row whose wording and signal colour depend on what was found.</summary>
/// <remarks>
/// <para>UpdateToVersion is set only when an update can be applied from here.</para>
/// </remarks>
internal sealed record FirstRunPeldedexUpdateStep(string Text, string BrushKey, string? UpdateToVersion = null);

internal static class FirstRunSetupRules {
    internal const string NoLicenceTitle = "This Peldedex has no licence yet";

    /// <summary>
    /// A negative count throws. Completion always wins. Otherwise setup opens when there are no
    /// profiles, or when it was started and left unfinished. For example, 3 profiles and not
    /// started gives false.
    /// </summary>
    internal static bool ShouldShowAutomatically(int serverProfileCount, bool setupCompleted, bool setupStarted = false) {
        ArgumentOutOfRangeException.ThrowIfNegative(serverProfileCount);
        return !setupCompleted && (serverProfileCount == 0 || setupStarted);
    }

    /// <summary>
    /// Only None completes setup. GameGallery returns to the guide, and any other destination does
    /// neither.
    /// </summary>
    internal static bool CompletesSetup(FirstRunSetupDestination destination) =>
        destination == FirstRunSetupDestination.None;

    internal static bool ReturnsToGuide(FirstRunSetupDestination destination) =>
        destination == FirstRunSetupDestination.GameGallery;

    /// <summary>
    /// Why the built-in server stops by itself, and how to go on without that.
    ///
    /// Not a warning: nothing has gone wrong. The built-in server runs for a
    /// limited time per start, and everything already set up is kept.
    /// </summary>
    /// <remarks>
    /// Falls back to 120 minutes when no duration is given.
    /// </remarks>
    internal static string DemoIntro(PeldedexEditionStatus demo) {
        // DemoLimitLines uses the same 120-minute fallback, so both texts show the same duration.
        var duration = DemoEditionLimits.FormatDuration(demo.MinutesPerStart ?? 120);
        return demo.LimitedBecause == PeldedexLimitReason.NoLicence
            ? $"Without a licence, Peldedex runs one game at a time, for {duration} per start. " +
              "Enter your licence code on the Operations Center page, In the full version, " +
              "whenever you have it. Everything you set up here is kept."
            : $"This is the real Peldedex. The demo runs one game at a time, for {duration} per start. " +
              "Everything you set up here carries into the full version.";
    }

    /// <remarks>
    /// Built from the holds themselves, not a fixed list, so the wording follows
    /// what is actually held.
    /// </remarks>
    internal static string DemoLimitLines(PeldedexEditionStatus demo) {
        var duration = DemoEditionLimits.FormatDuration(demo.MinutesPerStart ?? 120);
        var withoutALicence = demo.LimitedBecause == PeldedexLimitReason.NoLicence;
        var lines = new List<string> {
            "• Backs up the world on this PC before every stop.",
            $"• Saves and stops the server {duration} after each start. You can start it again straight away."
        };
        // The game-updates hold takes precedence. When both holds apply, only the stronger line is
        // shown.
        if (demo.IsHeld("game-updates")) {
            lines.Add("• Does not update a game once it is installed.");
        } else if (demo.IsHeld("game-update-checks")) {
            lines.Add("• Does not look for game updates by itself. Update Game on the tile updates when you press it.");
        }

        if (demo.IsHeld("administrator-approval")) {
            lines.Add(withoutALicence
                ? "• Windows asks for approval once each time Peldedex starts."
                : "• Windows asks for approval once each time the demo starts.");
        }

        // The closing line always comes last, after any hold lines.
        lines.Add(withoutALicence
            ? "• A licence code removes these limits and keeps this server as it is."
            : "• The full version removes these limits and keeps this server as it is.");
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// Whether Peldedex itself is current, as a row the wizard can show.
    ///
    /// A Steam build says Steam keeps it current rather than checking at all.
    /// Anything other than a current build or an update that can be applied here
    /// is shown with the check's own summary.
    /// </summary>
    internal static FirstRunPeldedexUpdateStep DescribePeldedexUpdate(bool steamManaged, PeldedexUpdateCheckResult? result) {
        // Checked before the result, so a Steam build never shows the check's outcome, even a null
        // one.
        if (steamManaged) {
            return new FirstRunPeldedexUpdateStep("Peldedex update: Steam keeps this Peldedex up to date.", "GoodBrush");
        }
        if (result is null) {
            return new FirstRunPeldedexUpdateStep("Peldedex update: could not be checked yet. Check for Updates on the main window tries again.", "WarningBrush");
        }

        // An available update that cannot be applied here, or that has an empty token or version,
        // falls to the summary row. That row has no UpdateToVersion, so nothing is offered to
        // apply.
        return result.Availability switch {
            PeldedexUpdateAvailability.Current => new FirstRunPeldedexUpdateStep($"Peldedex is up to date ({result.CurrentVersion}).", "GoodBrush"),
            PeldedexUpdateAvailability.Available when result is { CanApply: true, ApplyToken: { Length: > 0 }, AvailableVersion: { Length: > 0 } } =>
                new($"Peldedex {result.AvailableVersion} is available; this is {result.CurrentVersion}. Update now, then carry on here.", "WarningBrush", result.AvailableVersion),
            _ => new FirstRunPeldedexUpdateStep($"Peldedex update: {result.Summary}", "WarningBrush")
        };
    }
}

/// <summary>A plain snapshot, so the wording and its colours are testable without live services.</summary>
internal sealed record FirstRunSetupSnapshot(
    bool WebReady,
    string LocalWebAddress,
    string FirewallProfile,
    string BackupDirectory,
    bool ManagedPortsEnabled,
    bool DiscordEnabled,
    bool ShowRestoreStep = false,
    bool SteamManaged = false,
    Peldedex.Core.Edition.PeldedexEditionStatus? Edition = null);
