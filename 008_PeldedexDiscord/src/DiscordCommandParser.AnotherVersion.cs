/*
 * Turns Discord chat messages into DiscordCommand values. TryParse matches the message against the
 * manager prefix and then each game registration prefix, splits what follows into at most three
 * words, and passes them to the manager or game word parser. Override arguments go through
 * TryOverride, which checks the hours against ScheduleOverrideDurationPolicy. TryClassifyForReply
 * wraps TryParse so that any message starting with '!' counts as a command, and a failed parse
 * stays Unknown for the fallback reply. Help and IsMutating supply the help text and the
 * state-changing check for a parsed kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Peldedex.Core.Power;

namespace Peldedex.Discord;

public static class DiscordCommandParser
{
    /// <summary>
    /// Built from four fixed package ids, each flagged as supporting backup and update. It is used
    /// by the overload that takes no registrations.
    /// </summary>
    private static readonly IReadOnlyList<DiscordGameCommandRegistration> LegacyRegistrations = DiscordGameCommandRegistry.Create(new[] { "icarus", "core-keeper", "valheim", "windrose" }.Select(id => new DiscordGameCommandPackage(id, true, true)));

    public static bool TryParse(string? content, string managerPrefix, out DiscordCommand command) => TryParse(content, managerPrefix, LegacyRegistrations, out command);

    public static bool TryParse(string? content, string managerPrefix, IReadOnlyList<DiscordGameCommandRegistration> registrations, out DiscordCommand command)
    {
        // The command is preset to Unknown so the out value is assigned on every false return.
        command = new DiscordCommand(DiscordCommandKind.Unknown, DiscordCommandNamespace.Manager, null, null, null);
        // Rejects null or blank input, a blank manager prefix, and messages longer than 512
        // characters.
        if (string.IsNullOrWhiteSpace(content) || string.IsNullOrWhiteSpace(managerPrefix) || content.Length > 512) return false;
        if (!TryGetNamespace(content, managerPrefix, registrations, out var ns, out var packageId, out var remainder)) return false;
        // Splits only on the space character, so a tab inside the arguments stays part of a word.
        var words = remainder.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Three words is the longest accepted form, for example "override on 24". Any word over
        // 128 characters also fails the parse.
        if (words.Length > 3 || words.Any(word => word.Length > 128)) return false;
        // A bare prefix such as "!valheim" becomes Help in that namespace.
        if (words.Length == 0) { command = new DiscordCommand(DiscordCommandKind.Help, ns, packageId, null, null); return true; }
        return ns != DiscordCommandNamespace.Manager ? TryParseGame(words, ns, packageId!, out command) : TryParseManager(words, out command);
    }

    public static bool TryClassifyForReply(string? content, string managerPrefix, IReadOnlyList<DiscordGameCommandRegistration> registrations, out DiscordCommand command)
    {
        command = new DiscordCommand(DiscordCommandKind.Unknown, DiscordCommandNamespace.Manager, null, null, null);
        // Messages up to 2000 characters are accepted here, so a '!' message of 513 to 2000
        // characters fails TryParse and is classified as Unknown.
        if (string.IsNullOrWhiteSpace(content) || content.Length > 2000) return false;
        var trimmed = content.TrimStart(); if (!trimmed.StartsWith('!')) return false;
        // Returns true even when parsing fails, leaving command as Unknown so the caller can send
        // UnknownCommandReply.
        if (!TryParse(trimmed, managerPrefix, registrations, out var parsed)) return true;
        command = parsed; return true;
    }

    public static string UnknownCommandReply(string managerPrefix) => $"Command not recognized or invalid arguments. Use {managerPrefix} help for available commands.";
    /// <summary>
    /// True for start, stop, restart, backup, update and schedule override; all other kinds return
    /// false.
    /// </summary>
    public static bool IsMutating(DiscordCommandKind kind) => kind is DiscordCommandKind.Start or DiscordCommandKind.Stop or DiscordCommandKind.Restart or DiscordCommandKind.Backup or DiscordCommandKind.Update or DiscordCommandKind.ScheduleOverride;
    public static string Help(DiscordCommandNamespace commandNamespace) => commandNamespace == DiscordCommandNamespace.Manager
        ? "Peldedex manager commands:\n!peldedex\n!peldedex help\n!peldedex status\n!peldedex servers\n!peldedex override [on|off|1|2|4|24|48|never]\n!peldedex sleep\n!peldedex updates\nGame commands: !icarus, !corekeeper, !valheim, !windrose"
        : $"{PrefixFor(commandNamespace)} commands:\n{PrefixFor(commandNamespace)}\n{PrefixFor(commandNamespace)} help\n{PrefixFor(commandNamespace)} status\n{PrefixFor(commandNamespace)} players\n{PrefixFor(commandNamespace)} start\n{PrefixFor(commandNamespace)} stop\n{PrefixFor(commandNamespace)} restart\n{PrefixFor(commandNamespace)} backup\n{PrefixFor(commandNamespace)} update";
    /// <summary>
    /// Returns the manager help text whatever prefix is passed in.
    /// </summary>
    public static string Help(string managerPrefix) => Help(DiscordCommandNamespace.Manager);

    private static bool TryGetNamespace(string content, string managerPrefix, IReadOnlyList<DiscordGameCommandRegistration> registrations, out DiscordCommandNamespace commandNamespace, out string? packageId, out string remainder)
    {
        // The manager prefix is tried first, then the registrations in order, and the first match
        // wins. The prefix comparison ignores case, and the prefix must be followed by the end of
        // the message or whitespace, so "!valheimx" does not match "!valheim".
        foreach (var (prefix, ns, package) in new[] { (managerPrefix, DiscordCommandNamespace.Manager, (string?)null) }.Concat(registrations.Select(item => (item.Prefix, NamespaceFor(item.PackageId), (string?)item.PackageId))))
            if (content.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && (content.Length == prefix.Length || char.IsWhiteSpace(content[prefix.Length]))) { commandNamespace = ns; packageId = package; remainder = content[prefix.Length..]; return true; }
        commandNamespace = DiscordCommandNamespace.Manager; packageId = null; remainder = string.Empty; return false;
    }

    /// <summary>
    /// Unlisted package ids map to the generic Package namespace, whose help text falls back to the
    /// "!peldedex" prefix.
    /// </summary>
    private static DiscordCommandNamespace NamespaceFor(string packageId) => packageId switch { "icarus" => DiscordCommandNamespace.Icarus, "core-keeper" => DiscordCommandNamespace.CoreKeeper, "valheim" => DiscordCommandNamespace.Valheim, "windrose" => DiscordCommandNamespace.WindRose, _ => DiscordCommandNamespace.Package };

    private static bool TryParseManager(IReadOnlyList<string> words, out DiscordCommand command)
    {
        command = new DiscordCommand(DiscordCommandKind.Unknown, DiscordCommandNamespace.Manager, null, null, null);
        // Several words are aliases, such as "server"/"servers" and "override"/"schedule".
        var kind = words[0].ToLowerInvariant() switch { "help" => DiscordCommandKind.Help, "status" or "manager" => DiscordCommandKind.ManagerStatus, "server" or "servers" => DiscordCommandKind.ServerReport, "sleep" => DiscordCommandKind.SleepStatus, "update" or "updates" => DiscordCommandKind.UpdateStatus, "override" or "schedule" => DiscordCommandKind.ScheduleOverride, _ => DiscordCommandKind.Unknown };
        if (kind == DiscordCommandKind.Unknown) return false;
        // Every manager command except override must be a single word.
        if (kind != DiscordCommandKind.ScheduleOverride) { if (words.Count != 1) return false; command = new DiscordCommand(kind, DiscordCommandNamespace.Manager, null, null, null); return true; }
        // A bare "override" leaves both Enabled and DurationHours null.
        if (words.Count == 1) { command = new DiscordCommand(kind, DiscordCommandNamespace.Manager, null, null, null); return true; }
        if (!TryOverride(words, out var enabled, out var duration)) return false;
        command = new DiscordCommand(kind, DiscordCommandNamespace.Manager, null, enabled, duration); return true;
    }

    private static bool TryParseGame(IReadOnlyList<string> words, DiscordCommandNamespace commandNamespace, string packageId, out DiscordCommand command)
    {
        command = new DiscordCommand(DiscordCommandKind.Unknown, commandNamespace, packageId, null, null);
        var kind = words[0].ToLowerInvariant() switch { "help" => DiscordCommandKind.Help, "status" => DiscordCommandKind.Status, "player" or "players" => DiscordCommandKind.Players, "start" => DiscordCommandKind.Start, "stop" => DiscordCommandKind.Stop, "restart" => DiscordCommandKind.Restart, "backup" => DiscordCommandKind.Backup, "update" => DiscordCommandKind.Update, _ => DiscordCommandKind.Unknown };
        // Game commands accept only "now" as an optional second word. The parsed command does not
        // record it, so "restart now" and "restart" give the same result.
        if (kind == DiscordCommandKind.Unknown || words.Count > 2 || (words.Count == 2 && !words[1].Equals("now", StringComparison.OrdinalIgnoreCase))) return false;
        command = new DiscordCommand(kind, commandNamespace, packageId, null, null); return true;
    }

    /// <summary>
    /// Uses hard-coded prefixes rather than the registration prefixes, and the Package namespace
    /// falls back to "!peldedex".
    /// </summary>
    private static string PrefixFor(DiscordCommandNamespace commandNamespace) => commandNamespace switch { DiscordCommandNamespace.Icarus => "!icarus", DiscordCommandNamespace.CoreKeeper => "!corekeeper", DiscordCommandNamespace.Valheim => "!valheim", DiscordCommandNamespace.WindRose => "!windrose", _ => "!peldedex" };

    private static bool TryOverride(IReadOnlyList<string> words, out bool enabled, out int? durationHours)
    {
        enabled = false; durationHours = null;
        // "off" is accepted only as the sole argument. "off 24" reaches the value step with an
        // empty string and fails.
        if (words.Count == 2 && words[1].Equals("off", StringComparison.OrdinalIgnoreCase)) return true;
        enabled = true;
        // With two words the value is words[1]; with three words the middle word must be "on". For
        // example, "override on 24" yields "24", and any other shape yields an empty value that
        // fails the parse.
        var value = words.Count switch { 2 => words[1], 3 when words[1].Equals("on", StringComparison.OrdinalIgnoreCase) => words[2], _ => string.Empty };
        // "on" and "never" both enable the override with no duration.
        if (value.Equals("on", StringComparison.OrdinalIgnoreCase) || value.Equals("never", StringComparison.OrdinalIgnoreCase)) return true;
        // NumberStyles.None rejects signs and whitespace, so "+4" and "-1" fail. The allowed-hours
        // check then decides whether a value such as 24 is accepted.
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var hours) || !ScheduleOverrideDurationPolicy.IsAllowed(hours)) return false;
        durationHours = hours; return true;
    }
}
