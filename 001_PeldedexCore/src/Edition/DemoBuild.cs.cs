using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldedex.Core.Edition;

/// <summary>
/// The limits of the trial build, and the one place that words them.
///
/// <para>
/// Where a limit is reachable, Peldedex refuses at the operation and says
/// why.
/// </para>
/// </summary>
public static class DemoEditionLimits
{
    /// <summary>The demo's server ceiling, a total across games.</summary>
    public const int MaximumServers = 1;

    /// <summary>The demo's installed-game ceiling.</summary>
    public const int MaximumInstalledGames = 1;

    /// <summary>
    /// The play ceiling in minutes: a demo server may run for two hours.
    /// </summary>
    public const int MinutesPerStart = 120;

    // The refusal parts.
    private const string DemoSubject = "The demo";

    // The subject an unlicensed install's refusals use in place of the
    // demo's.
    private const string NoLicenceSubject = "Without a licence, Peldedex";

    /// <summary>
    /// The held-back tail the demo's refusals end with. Named as a constant
    /// because <see cref="IsDemoRefusal"/> recognises refusals by it.
    /// </summary>
    private const string HeldDemoTail = " is in the full version of Peldedex. The demo keeps it switched off.";

    // The unlicensed install's matching tail.
    private const string HeldNoLicenceTail = " needs a Peldedex licence. Until this PC has one, it stays switched off.";

    /// <summary>
    /// The one-game fact, worded for the demo or for the install that needs
    /// a licence.
    /// </summary>
    public static string OneGameLine(PeldedexLimitReason reason)
    {
        return reason == PeldedexLimitReason.NoLicence
            ? "Without a licence, Peldedex runs one game at a time. Remove it to add another."
            : "The demo runs one game at a time. Remove it to add another; "
              + "the full version runs as many as this PC can handle.";
    }

    /// <summary>
    /// The refusal of a second game while one is installed. It NAMES the
    /// installed game when the caller supplies its title; with no title it
    /// keeps the unnamed sentence.
    /// </summary>
    public static string SecondGameRefusal(PeldedexLimitReason reason, string? installedName)
    {
        string subject =
            reason == PeldedexLimitReason.NoLicence ? NoLicenceSubject : DemoSubject;

        string? trimmed = installedName is { Length: > 0 } ? installedName : null;
        return trimmed is null
            ? $"{subject} runs one game at a time. Remove the installed game first "
              + "(Remove Game keeps a final backup), then add the other game."
            : $"{subject} runs one game at a time, and {trimmed} is installed. "
              + $"Remove {trimmed} first (Remove Game keeps a final backup), then "
              + $"add the other game. {trimmed} was not changed.";
    }

    /// <summary>
    /// A held-back feature's refusal: named, and pointing at the paid build.
    /// </summary>
    public static string HeldBackRefusal(
        string featureTitle,
        PeldedexLimitReason reason = PeldedexLimitReason.DemoBuild)
    {
        return featureTitle + (reason == PeldedexLimitReason.NoLicence
            ? HeldNoLicenceTail
            : HeldDemoTail);
    }

    /// <summary>
    /// Whether a message is the demo's (or the unlicensed build's)
    /// held-back refusal rather than an operational failure.
    /// </summary>
    public static bool IsDemoRefusal(string? message)
    {
        if (message is null || message.Length == 0 || message.Length >= 500)
        {
            return false;
        }

        return message.StartsWith("The demo runs one game at a time", StringComparison.Ordinal)
               || message.StartsWith(
                   "Without a licence, Peldedex runs one game at a time",
                   StringComparison.Ordinal)
               || message.EndsWith(HeldDemoTail, StringComparison.Ordinal)
               || message.EndsWith(HeldNoLicenceTail, StringComparison.Ordinal);
    }

    /// <summary>
    /// A play-minutes ceiling as words a user reads: whole hours in hours,
    /// otherwise in minutes.
    /// </summary>
    public static string FormatDuration(int minutes)
    {
      return minutes switch
      {
        1 => "1 minute",
        60 => "1 hour",
        _ when minutes % 60 == 0 => $"{minutes / 60} hours",
        _ => $"{minutes} minutes",
      };
    }

    /// <summary>
    /// Every feature the built-in demo holds back, so a feature is named
    /// once. Stable ids, and the words are the product's own.
    /// </summary>
    public static IReadOnlyList<HeldBackFeature> HeldBackFeatures { get; } =
        [
            new(
                "more-than-one-game",
                "More than one game",
                "Install several games, and several servers of one game, at once."),
            new(
                "servers-stay-up",
                "Servers that stay up",
                "No 2-hour stop. Leave it running for the clan while you are away."),
            new(
                "game-updates",
                "Game updates",
                "Update Game installs a game's newest build when its makers release one."),
            new(
                "game-update-checks",
                "Game update checks and the Operations Center",
                "Peldedex tells you when a game has a newer build and updates every server from one page."),
            new(
                "administrator-approval",
                "No Windows approval prompts",
                "Approve once; Peldedex stops asking each time it starts."),
            new(
                "offsite-backups",
                "Offsite world backups",
                "Encrypted copies off this PC, with rebuild on a new PC."),
            new(
                "discord",
                "Discord",
                "Live status, player notices and commands from your clan's Discord."),
            new(
                "remote-portal",
                "Remote Portal",
                "Start, stop and check servers from anywhere."),
            new(
                "weekly-digest-and-email",
                "Weekly digest and email",
                "Who played, what was backed up, what needs attention."),
            new(
                "peldedex-settings-backup",
                "Peldedex Settings Backup",
                "Peldedex's own settings backed up, with a four-word restore phrase."),
            new(
                "duplicate-server",
                "Duplicate server",
                "Make another server of a game from one you already have, with its settings and world."),
        ];
}

/// <summary>
/// A demo-build limit refusal. An operation that would cross a demo ceiling
/// raises this (callers catch the base
/// <see cref="InvalidOperationException"/> and show its message), so the one
/// exception type is the one place that draws the
/// line between "the demo said no" and "something failed".
/// </summary>
public sealed class DemoLimitException : InvalidOperationException
{
    public DemoLimitException(string message)
        : base(message)
    {
    }
}
