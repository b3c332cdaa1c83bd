/*
 * Holds the fixed table of Discord commands Peldedex understands and turns it into help text.
 * DiscordCommandCatalog keeps two scopes of definitions: manager commands under the manager
 * prefix, and game commands under each game's prefix. It also keeps the accepted Schedule Override
 * values. Lookups filter by scope first, so the same word or kind can appear once in each scope.
 * DiscordCommandHelp reads a parsed DiscordCommand and the game registrations, chooses the manager
 * list, a game list or one command's detail page, and joins the lines with newlines. Neither class
 * keeps state beyond the read-only lists, which are built once when the type initialises.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Peldedex.Discord;

/// <summary>
/// The order of entries in All is the order every list and lookup sees. Help pages print commands
/// in this order, and Find returns the first definition in a scope that matches a word.
/// </summary>
public static class DiscordCommandCatalog
{
    public const string NowWord = "now";
    public const string HelpWord = "help";
    public const string OnWord = "on";

    /// <summary>
    /// Used twice: once among the manager help's details and once appended to the manager list. A
    /// wording change here shows up in both places.
    /// </summary>
    public const string PcSelectorLine = "Several Peldedex PCs in this channel? Ask one by name: !<PC name> !<command>";
    public const string PcNameLine = "Each reply ends with the name of the PC it came from.";

    /// <summary>
    /// Access strings are printed verbatim under "Who can use it:" in Detail. They describe
    /// permissions to the reader; nothing in this class checks them.
    /// </summary>
    private const string AnyoneAccess = "Anyone who can post in the Peldedex command channel.";

    private const string AllowedUsersAccess =
        "Only Discord users on the Allowed users list in Peldedex's Discord settings. " +
        "If that list is empty or contains everyone, anyone who can post in the command channel may. " +
        "Anyone else gets: This command is not authorized.";

    /// <summary>
    /// The fixed words on, never and off come first, then one entry per hour in
    /// ScheduleOverrideDurationPolicy.AllowedHours, in that policy's order. Each hour's word is
    /// formatted with the invariant culture, so 2 becomes "2" with the meaning "Delays the next
    /// sleep by 2 hours". Only 1 gets the singular wording. This list is both what
    /// FindOverrideValue searches and the Values shown for the override command.
    /// </summary>
    public static IReadOnlyList<DiscordCommandValue> OverrideValues { get; } =
    [
        new("on", true, null, false, "Skips every scheduled sleep, night after night, until override off."),
        new("never", true, null, true, "Same as on: the override never ends by itself."),
        new(
            "off",
            false,
            null,
            false,
            "Ends the override and any pending delayed sleep. The next scheduled sleep runs as normal. " +
            "A sleep time already passed is not made up."),
        ..Core.Power.ScheduleOverrideDurationPolicy.AllowedHours.Select(hours =>
            new DiscordCommandValue(
                hours.ToString(CultureInfo.InvariantCulture),
                true,
                hours,
                true,
                hours == 1
                    ? "Delays the next sleep by 1 hour."
                    : $"Delays the next sleep by {hours} hours."))
    ];

    /// <summary>
    /// Usage entries and examples are suffixes written after the prefix, and an empty usage stands
    /// for the bare prefix. A requirement of Backup, Update or Mods hides a game command unless the
    /// registration supports it; see IsSupported. Only override carries Values, which feed
    /// ListSyntax and the Values section in Detail.
    /// </summary>
    public static IReadOnlyList<DiscordCommandDefinition> All { get; } =
    [
        // Manager
        new(
            DiscordCommandScope.Manager,
            DiscordCommandKind.Help,
            "help",
            [],
            DiscordCommandRequirement.None,
            "Lists the commands, or explains one command in detail.",
            [
                "The prefix on its own also shows this list.",
                PcSelectorLine,
                PcNameLine
            ],
            ["", "help", "help <command>", "<command> help"],
            [],
            AnyoneAccess,
            "The command list, or the detailed help for one command.",
            ["help override", "override help"]),
        new(
            DiscordCommandScope.Manager,
            DiscordCommandKind.ManagerStatus,
            "status",
            ["manager"],
            DiscordCommandRequirement.None,
            "Shows whether Schedule Override is on and when it ends.",
            ["Times are shown in UTC."],
            ["status"],
            [],
            AnyoneAccess,
            "Manager status: Schedule Override is disabled, enabled until a UTC time, or enabled with no expiry.",
            ["status"]),
        new(
            DiscordCommandScope.Manager,
            DiscordCommandKind.ServerReport,
            "servers",
            ["server"],
            DiscordCommandRequirement.None,
            "Lists every managed server with its state and desired state.",
            ["State is running, stopped or unavailable. Desired state, Running or Stopped, is what Peldedex was last asked for."],
            ["servers"],
            [],
            AnyoneAccess,
            "Each server with its state and desired state.",
            ["servers"]),
        new(
            DiscordCommandScope.Manager,
            DiscordCommandKind.ScheduleOverride,
            "override",
            ["schedule"],
            DiscordCommandRequirement.None,
            "Delays or skips the computer's scheduled sleep.",
            [
                "With no value it shows the override, like status.",
                "The next sleep is today's sleep time, or tomorrow's once that has passed.",
                "At the delayed time Peldedex backs up and stops the servers, asks Windows to sleep, and the override ends. A delay reaching the wake time is refused.",
                "If Peldedex misses the delayed time, it does not sleep later.",
                "Turning it on also turns off All Day, so nightly sleep resumes after it ends."
            ],
            ["override", "override <value>", "override on <value>"],
            OverrideValues,
            "Anyone may run it with no value. Changing it needs the Allowed users list.",
            "Schedule Override enabled for 2 hours, or not changed with the reason.",
            ["override 2", "override off"]),
        new(
            DiscordCommandScope.Manager,
            DiscordCommandKind.SleepStatus,
            "sleep",
            [],
            DiscordCommandRequirement.None,
            "Shows the nightly sleep schedule and Peldedex's last sleep decision.",
            [
                "The sleep time is the host computer's local time.",
                "Decisions: SleepRequested, SleepRequestFailed, SkippedByOverride, SkippedBecauseDisabled, MissedWhilePeldedexWasUnavailable, or None yet."
            ],
            ["sleep"],
            [],
            AnyoneAccess,
            "Sleep status: enabled or disabled, the scheduled time, and the last decision with its reason.",
            ["sleep"]),
        new(
            DiscordCommandScope.Manager,
            DiscordCommandKind.Wake,
            "wake",
            [],
            DiscordCommandRequirement.None,
            "Says this PC is awake. While it sleeps, type !wake on its own to wake it.",
            [
                "A sleeping PC cannot read Discord. When wake through Peldedex Waker is set up, Peldedex Waker on a PC that stays on answers !wake and wakes this one.",
                "The servers that were running start again a few minutes after it wakes.",
                "With several Peldedex PCs in one channel, !wake <PC name> wakes only that one. On its own, !wake wakes every sleeping PC set up here."
            ],
            ["wake"],
            [],
            AnyoneAccess,
            "This PC is already awake.",
            ["wake"]),
        new(
            DiscordCommandScope.Manager,
            DiscordCommandKind.UpdateStatus,
            "updates",
            ["update"],
            DiscordCommandRequirement.None,
            "Shows each server's install state as Peldedex last recorded it.",
            [
                "States: Installed, Installing, NotInstalled or Failed.",
                "It does not check Steam for a newer build. To update a game, use its own update command."
            ],
            ["updates"],
            [],
            AnyoneAccess,
            "One line per server, for example: Valheim: Installed.",
            ["updates"]),
        new(
            DiscordCommandScope.Manager,
            DiscordCommandKind.Mods,
            "mods",
            ["mod"],
            DiscordCommandRequirement.None,
            "Gives players the server's mods. Typing !mods on its own does the same.",
            [
                "Modrinth mods come as one client pack file. Open it in the Modrinth App or Prism Launcher.",
                "Steam Workshop mods come as links in the server's load order, with the collection first.",
                "Peldedex also posts this when a server's mods change.",
                "With more than one modded server it lists each server's own mods command."
            ],
            ["mods"],
            [],
            AnyoneAccess,
            "The client pack file or the mod links.",
            ["mods"]),

        // Game
        new(
            DiscordCommandScope.Game,
            DiscordCommandKind.Help,
            "help",
            [],
            DiscordCommandRequirement.None,
            "Lists this game's commands, or explains one in detail.",
            ["The game prefix on its own also shows this list."],
            ["", "help", "help <command>", "<command> help"],
            [],
            AnyoneAccess,
            "The command list, or the detailed help for one command.",
            ["help restart", "update help"]),
        new(
            DiscordCommandScope.Game,
            DiscordCommandKind.Status,
            "status",
            [],
            DiscordCommandRequirement.None,
            "Shows whether the server is running and how many players are on.",
            ["Players online shows Unavailable when the game does not report a count."],
            ["status"],
            [],
            AnyoneAccess,
            "Status: the server is running, stopped or unavailable, with its desired state and players online.",
            ["status"]),
        new(
            DiscordCommandScope.Game,
            DiscordCommandKind.Players,
            "players",
            ["player"],
            DiscordCommandRequirement.None,
            "Shows how many players are online.",
            ["It shows a count, not player names. Unavailable means the game did not report one."],
            ["players"],
            [],
            AnyoneAccess,
            "Players online for the server, as a number or Unavailable.",
            ["players"]),
        new(
            DiscordCommandScope.Game,
            DiscordCommandKind.Start,
            "start",
            [],
            DiscordCommandRequirement.None,
            "Starts the server.",
            [],
            ["start"],
            [],
            AllowedUsersAccess,
            "The server's state after the start, for example: Valheim: running.",
            ["start"]),
        new(
            DiscordCommandScope.Game,
            DiscordCommandKind.Stop,
            "stop",
            [],
            DiscordCommandRequirement.None,
            "Stops the server through Peldedex's normal stop for this game.",
            [],
            ["stop"],
            [],
            AllowedUsersAccess,
            "The server's state after the stop, for example: Valheim: stopped.",
            ["stop"]),
        new(
            DiscordCommandScope.Game,
            DiscordCommandKind.Restart,
            "restart",
            [],
            DiscordCommandRequirement.None,
            "Stops the server and starts it again.",
            [],
            ["restart"],
            [],
            AllowedUsersAccess,
            "The server's state after the restart, for example: Valheim: running.",
            ["restart"]),
        new(
            DiscordCommandScope.Game,
            DiscordCommandKind.Backup,
            "backup",
            [],
            DiscordCommandRequirement.Backup,
            "Backs up the server's world now.",
            ["The backup goes to the backup location set in Peldedex. Only games whose package supports backups have this command."],
            ["backup"],
            [],
            AllowedUsersAccess,
            "Valheim: backup created (12 files). The backup location is not shown in Discord.",
            ["backup"]),
        new(
            DiscordCommandScope.Game,
            DiscordCommandKind.Update,
            "update",
            [],
            DiscordCommandRequirement.Update,
            "Updates the game server through SteamCMD.",
            [
                "Peldedex stops the server, backs up the world, updates and validates the game files, and starts the server again if it was running.",
                "This can take several minutes. Peldedex replies when it finishes. Only SteamCMD games have this command."
            ],
            ["update"],
            [],
            AllowedUsersAccess,
            "The backup result, that the update completed, the version change, and whether the server restarted.",
            ["update"]),
        new(
            DiscordCommandScope.Game,
            DiscordCommandKind.Mods,
            "mods",
            ["mod"],
            DiscordCommandRequirement.Mods,
            "Lists the server's mods and what players need to join.",
            ["Read only: mods cannot be changed from Discord. Only games whose package supports mods have this command."],
            ["mods"],
            [],
            AnyoneAccess,
            "The mod count and loader, the mods players must install with links, and any server-only mods.",
            ["mods"])
    ];

    /// <summary>
    /// Deferred LINQ query: the filter runs again each time the result is enumerated, and the order
    /// follows All.
    /// </summary>
    public static IEnumerable<DiscordCommandDefinition> InScope(DiscordCommandScope scope)
    {
        return All.Where(definition => definition.Scope == scope);
    }

    /// <summary>
    /// Returns null when no definition in the scope matches. Reply treats null as "show the list"
    /// rather than as an error. Matching is left to each definition's own Matches method.
    /// </summary>
    public static DiscordCommandDefinition? Find(DiscordCommandScope scope, string word)
    {
        return InScope(scope).FirstOrDefault(definition => definition.Matches(word));
    }

    /// <summary>
    /// Single throws InvalidOperationException when the scope has no definition of that kind, or
    /// more than one. Help and Mods each appear in both scopes, which is allowed because the filter
    /// is per scope.
    /// </summary>
    public static DiscordCommandDefinition Get(DiscordCommandScope scope, DiscordCommandKind kind)
    {
        return InScope(scope).Single(definition => definition.Kind == kind);
    }

    /// <summary>
    /// Word is matched case-insensitively. When afterOn is true, entries without AllowedAfterOn are
    /// skipped, so a word can be valid alone but rejected after on. The first matching entry wins,
    /// and null means the word is not a value.
    /// </summary>
    public static DiscordCommandValue? FindOverrideValue(string word, bool afterOn)
    {
        return OverrideValues.FirstOrDefault(value =>
            value.Word.Equals(word, StringComparison.OrdinalIgnoreCase) &&
            (!afterOn || value.AllowedAfterOn));
    }

    /// <summary>
    /// Only the three requirement kinds are gated; None and any other value fall through to true.
    /// Example: update with a registration whose SupportsUpdate is false returns false. GameList
    /// then omits it, and Detail adds NotSupported.
    /// </summary>
    public static bool IsSupported(DiscordCommandDefinition definition, DiscordGameCommandRegistration registration)
    {
        return definition.Requires switch
        {
            DiscordCommandRequirement.Backup => registration.SupportsBackup,
            DiscordCommandRequirement.Update => registration.SupportsUpdate,
            DiscordCommandRequirement.Mods => registration.SupportsMods,
            _ => true
        };
    }
}

/// <summary>
/// Every public method returns one string whose lines are joined with \n.
/// </summary>
public static class DiscordCommandHelp
{
    /// <summary>
    /// NoGamePackages appears inside ManagerList's game line. NoMatchingPackage is the whole reply
    /// when Reply finds no registration for the package. NotSupported is added to a detail page for
    /// a gated command the package lacks.
    /// </summary>
    public const string NoGamePackages = "No verified game packages are configured.";
    public const string NoMatchingPackage = "No verified game package matches this command.";
    public const string NotSupported = "The installed game package does not support this command.";

    /// <summary>
    /// In the manager namespace, registrations only supply the game prefixes for the list. An
    /// unknown help topic is not reported: "&lt;prefix&gt; help foo" falls back to the same full
    /// list as "&lt;prefix&gt; help".
    /// </summary>
    public static string Reply(
        DiscordCommand command,
        string managerPrefix,
        IReadOnlyList<DiscordGameCommandRegistration> registrations)
    {
        if (command.Namespace == DiscordCommandNamespace.Manager)
        {
            var topic = command.HelpTopic == null
                ? null
                : DiscordCommandCatalog.Find(DiscordCommandScope.Manager, command.HelpTopic);

            return topic == null
                ? ManagerList(managerPrefix, registrations)
                : Detail(managerPrefix, topic, null);
        }

        // PackageId is asserted non-null with the null-forgiving operator. The aliases are every
        // registration for that package whose prefix differs from the manager prefix.
        var aliases = GameAliases(command.PackageId!, managerPrefix, registrations);

        // Reached when the package has no registration, or when its only prefixes equal the
        // manager prefix.
        if (aliases.Length == 0)
        {
            return NoMatchingPackage;
        }

        // The first registration decides the prefix and the supported features shown. Other
        // registrations of the same package only appear in the Aliases line.
        var target = aliases[0];
        var topicDefinition = command.HelpTopic == null
            ? null
            : DiscordCommandCatalog.Find(DiscordCommandScope.Game, command.HelpTopic);

        // Passing target lets Detail flag a gated command the package lacks, instead of refusing
        // to explain it.
        return topicDefinition == null
            ? GameList(target, aliases)
            : Detail(target.Prefix, topicDefinition, target);
    }

    /// <summary>
    /// Game prefixes equal to the manager prefix are dropped, and duplicates are removed
    /// case-insensitively while keeping first-seen spelling and order. Example: manager !pd with
    /// registrations !valheim, !VALHEIM and !pd yields just !valheim, and the last line suggests
    /// "!valheim help".
    /// </summary>
    public static string ManagerList(string managerPrefix, IReadOnlyList<DiscordGameCommandRegistration> registrations)
    {
        var prefixes = registrations
            .Where(item => !item.Prefix.Equals(managerPrefix, StringComparison.OrdinalIgnoreCase))
            .Select(item => item.Prefix)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        var lines = new List<string>
        {
            "Peldedex manager commands:"
        };
        // Each manager command is shown through ListSyntax, so override appears as "<prefix>
        // override [on|never|off|...]" with the hour words filling the rest.
        lines.AddRange(DiscordCommandCatalog.InScope(DiscordCommandScope.Manager)
            .Select(definition => ListSyntax(managerPrefix, definition) + " – " + definition.Summary));
        lines.Add("For details: " + managerPrefix + " <command> help");
        lines.Add(DiscordCommandCatalog.PcSelectorLine);
        lines.Add("Game commands: " + (prefixes.Length == 0 ? NoGamePackages : string.Join(", ", prefixes)));

        // Only the first game prefix is suggested. With no game prefixes, this line is left out
        // and the game line shows NoGamePackages instead.
        if (prefixes.Length > 0)
        {
            lines.Add("For a game's commands: " + prefixes[0] + " help");
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Only commands the target supports are listed. The restricted line applies the same support
    /// filter, so it never names a command hidden from the list.
    /// </summary>
    public static string GameList(
        DiscordGameCommandRegistration target,
        IReadOnlyList<DiscordGameCommandRegistration> aliases)
    {
        var prefix = target.Prefix;
        var lines = new List<string>
        {
            prefix + " commands:"
        };
        lines.AddRange(DiscordCommandCatalog.InScope(DiscordCommandScope.Game)
            .Where(definition => DiscordCommandCatalog.IsSupported(definition, target))
            .Select(definition => $"{prefix} {definition.Name} – {definition.Summary}"));

        // Which kinds need the Allowed users list comes from DiscordCommandParser.IsMutating, not
        // from each definition's Access text. This line and the detail page's "Who can use it"
        // therefore come from separate sources.
        var restricted = DiscordCommandCatalog.InScope(DiscordCommandScope.Game)
            .Where(definition =>
                DiscordCommandParser.IsMutating(definition.Kind) &&
                DiscordCommandCatalog.IsSupported(definition, target))
            .Select(definition => definition.Name)
            .ToArray();

        if (restricted.Length > 0)
        {
            lines.Add("Need the Allowed users list: " + string.Join(", ", restricted));
        }

        lines.Add("For details: " + prefix + " <command> help");
        // aliases includes target itself as its first element, so the target's own prefix is
        // listed first.
        lines.Add("Aliases: " + string.Join(", ", aliases.Select(item => item.Prefix)));

        // These notes put the support filtering above into words. There is no matching note for a
        // missing Mods capability.
        if (!target.SupportsBackup)
        {
            lines.Add("Backup is not supported by the installed game package.");
        }

        if (!target.SupportsUpdate)
        {
            lines.Add("Game updates are not supported by the installed game package.");
        }

        return string.Join("\n", lines);
    }

    /// <summary>
    /// target is null for manager commands, which skips the support check. Section order is fixed:
    /// title, support note, aliases, usage, the optional now form, values, details, the now note,
    /// access, reply and examples.
    /// </summary>
    public static string Detail(string prefix, DiscordCommandDefinition definition, DiscordGameCommandRegistration? target)
    {
        var lines = new List<string>
        {
            $"{prefix} {definition.Name} – {definition.Summary}"
        };

        if (target != null && !DiscordCommandCatalog.IsSupported(definition, target))
        {
            lines.Add(NotSupported);
        }

        if (definition.Aliases.Count > 0)
        {
            lines.Add("Aliases for this command: " + string.Join(", ", definition.Aliases.Select(
                @alias => prefix + " " + @alias)));
        }

        lines.Add("Usage:");
        // An empty usage entry prints as the bare prefix, e.g. "" under prefix !pd becomes "!pd".
        lines.AddRange(definition.Usage.Select(usage => usage.Length == 0 ? prefix : prefix + " " + usage));

        // Help is excluded even when AcceptsNow is set, so its page never shows "help now" or the
        // matching note below.
        if (definition.AcceptsNow && definition.Kind != DiscordCommandKind.Help)
        {
            lines.Add(prefix + " " + definition.Name + " now");
        }

        if (definition.Values.Count > 0)
        {
            lines.Add("Values:");
            lines.AddRange(definition.Values.Select(value => value.Word + " – " + value.Meaning));
        }

        lines.AddRange(definition.Details);

        if (definition.AcceptsNow && definition.Kind != DiscordCommandKind.Help)
        {
            lines.Add("A trailing now is accepted for DSM compatibility and changes nothing.");
        }

        lines.Add("Who can use it:");
        lines.Add(definition.Access);
        lines.Add("Reply:");
        lines.Add(definition.Reply);
        lines.Add("Examples:");
        // Examples are stored without a prefix and get the prefix passed in, so a game page shows
        // that game's own prefix.
        lines.AddRange(definition.Examples.Select(example => prefix + " " + example));

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Picks the most specific message. A suggested prefix comes first, then a named command whose
    /// arguments failed, else a generic message. HelpPrefix falls back to the manager prefix: with
    /// topic override, no HelpPrefix and manager !pd, the reply begins "!pd override did not accept
    /// those arguments".
    /// </summary>
    public static string Hint(DiscordCommand command, string managerPrefix)
    {
        var suggestion = command.SuggestedPrefix;

        if (suggestion != null)
        {
            return $"Command not recognized. Did you mean {suggestion}? Use {suggestion} help for available commands.";
        }

        var help = command.HelpPrefix ?? managerPrefix;
        var topic = command.HelpTopic;

        if (topic == null)
        {
            return $"Command not recognized or invalid arguments. Use {help} help for available commands.";
        }

        return $"{help} {topic} did not accept those arguments. Use {help} {topic} help to see what it accepts.";
    }

    /// <summary>
    /// Example: a command with no values gives "&lt;prefix&gt; status". Override gives its value
    /// words joined by "|" inside brackets.
    /// </summary>
    private static string ListSyntax(string prefix, DiscordCommandDefinition definition)
    {
        return definition.Values.Count == 0
            ? $"{prefix} {definition.Name}"
            : $"{prefix} {definition.Name} [{string.Join("|", definition.Values.Select(value => value.Word))}]";
    }

    /// <summary>
    /// Package ids are compared with ordinal, case-sensitive ==, while prefixes are compared
    /// case-insensitively. The result keeps the order of the registrations list, which is why
    /// Reply's aliases[0] is the first registration for the package.
    /// </summary>
    private static DiscordGameCommandRegistration[] GameAliases(
        string packageId,
        string managerPrefix,
        IReadOnlyList<DiscordGameCommandRegistration> registrations)
    {
        return registrations
            .Where(item => item.PackageId == packageId &&
                           !item.Prefix.Equals(managerPrefix, StringComparison.OrdinalIgnoreCase))
            .ToArray();
    }
}
