using Peldedex.Core.Discord;

namespace Peldedex.Discord;

/// <summary>
/// Turns a chat message into a command, purely: the same message and the same installed games
/// always yield the same command or no command at all. Commands exist only behind the manager
/// prefix or one installed game's prefix; the wake and mods commands are exact full-message
/// conveniences.
///
/// Input is read with straight character slicing, never regular expressions: the text comes from
/// a public chat channel, and slicing is bounded by the message length while an ambiguous
/// expression over the same text can be expensive to evaluate.
///
/// Manager commands with values take an optional override value and duration; game commands are
/// namespace-and-action only and accept an explicit server number from 1 to 16. Help either
/// follows a namespace with no further words or asks for a known command's help with help first
/// or last. A selector such as "@HOSTNAME" may prefix the message; selected text is classified
/// before normal command parsing. An unrecognized prefix may become a single suggestion, but not
/// after a selector has been stripped.
/// </summary>
public static class DiscordCommandParser
{
    private const int MaximumWords = 3;
    /// <summary>The highest server number a game command accepts.</summary>
    public const int MaximumServerNumber = 16;
    /// <summary>Human-readable wake command; it is matched case-insensitively and needs no
    /// server in front of it.</summary>
    public const string WakeCommand = "!wake";
    /// <summary>Reply given when the manager itself receives this while it is running.</summary>
    public const string AlreadyAwakeReply = "This PC is already awake. While it sleeps, typing !wake here wakes it when wake through Peldedex Waker is set up.";
    /// <summary>Human-readable mods command; it is matched case-insensitively and needs no
    /// server in front of it.</summary>
    public const string ModsCommand = "!mods";

    public static bool TryParse(
        string content,
        string managerPrefix,
        IReadOnlyList<DiscordGameCommandRegistration> registrations,
        out DiscordCommand command)
    {
        // The help hints used for replies are discarded here, so a failed parse yields a plain
        // Unknown.
        var parsed = TryParseCore(content, managerPrefix, registrations, out command, out _, out _);
        if (!parsed)
        {
            command = Unknown(null, null);
        }

        return parsed;
    }

    /// <summary>True when the trimmed content reads exactly as the wake command.</summary>
    public static bool IsWake(string? content) => string.Equals(content?.Trim(), WakeCommand, StringComparison.OrdinalIgnoreCase);

    /// <summary>True when the trimmed content reads exactly as the mods command.</summary>
    public static bool IsMods(string? content) => string.Equals(content?.Trim(), ModsCommand, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Whether the content is a wake request that names a machine, as read by the PC selector.
    /// </summary>
    public static bool IsWakeRequest(string? content)
        => DiscordPcSelector.TryReadWake(content, out _);

    /// <summary>
    /// Classification of message text for a reply: an optional leading selector must match this
    /// PC, then wake, mods, known commands, namespace help, and a single suggestion for a
    /// mistyped prefix.
    /// </summary>
    public static bool TryClassifyForReply(
        string content,
        string managerPrefix,
        IReadOnlyList<DiscordGameCommandRegistration> registrations,
        out DiscordCommand command,
        string? pcName = null)
    {
        command = Unknown(null, null);
        // Empty or over-2000-character text is rejected before any selector is read. The core
        // parser applies its own 512-character limit to the remaining text.
        if (string.IsNullOrWhiteSpace(content) || content.Length > 2000)
        {
            return false;
        }

        var selected = false;
        if (DiscordPcSelector.TrySplit(content, out var selector, out var body))
        {
            if (!DiscordPcSelector.Matches(selector, pcName))
            {
                return false;
            }

            selected = true;
            content = body;
        }

        // A wake targeted at another machine is not ours to answer.
        if (!selected && !IsWake(content) && DiscordPcSelector.TryReadWake(content, out var wakeTarget))
        {
            if (!DiscordPcSelector.Matches(wakeTarget, pcName))
            {
                return false;
            }

            content = WakeCommand;
        }

        if (IsWake(content))
        {
            command = new DiscordCommand(DiscordCommandKind.Wake, DiscordCommandNamespace.Manager, null, null, null);
            return true;
        }

        if (IsMods(content))
        {
            command = new DiscordCommand(DiscordCommandKind.Mods, DiscordCommandNamespace.Manager, null, null, null);
            return true;
        }

        var candidate = content.TrimStart();
        // Text that does not start with '!' gets no reply and no suggestion.
        if (!candidate.StartsWith('!'))
        {
            return false;
        }

        if (!TryParseCore(candidate, managerPrefix, registrations, out var parsed, out var hintPrefix, out var hintTopic))
        {
            // A suggestion is offered only when no prefix was recognized, and never after a
            // selector was stripped. Once a namespace matched, its help hint is more useful than
            // guessing another prefix.
            if (hintPrefix is null && !selected)
            {
                var suggestion = NearestPrefix(candidate, managerPrefix, registrations);
                if (suggestion is not null)
                {
                    command = Unknown(null, null) with { SuggestedPrefix = suggestion };
                    return true;
                }
            }

            // A failed parse still returns true. The Unknown result carries the matched prefix and
            // command topic, so the reply can point at the right help.
            command = Unknown(hintPrefix, hintTopic);
            return true;
        }

        command = parsed;
        return true;
    }

    public static string UnknownCommandReply(string managerPrefix) => DiscordCommandHelp.Hint(Unknown(null, null), managerPrefix);

    public static string UnknownCommandReply(DiscordCommand command, string managerPrefix) => DiscordCommandHelp.Hint(command, managerPrefix);

    /// <summary>
    /// Wake, Mods, Help and Unknown are not among these kinds.
    /// </summary>
    public static bool IsMutating(DiscordCommandKind kind) => kind is DiscordCommandKind.Start or DiscordCommandKind.Stop or DiscordCommandKind.Restart or DiscordCommandKind.Backup or DiscordCommandKind.Update or DiscordCommandKind.ScheduleOverride;

    /// <summary>
    /// The single command prefix within the typo threshold (one edit for prefixes up to six
    /// characters, two for longer ones) of the candidate's first word, or null when none is close,
    /// the word already is a prefix, or two are tied. The word must start with '!' and be 3..40
    /// characters long.
    /// </summary>
    internal static string? NearestPrefix(
        string candidate,
        string managerPrefix,
        IReadOnlyList<DiscordGameCommandRegistration> registrations)
    {
        var spaceIndex = candidate.IndexOf(' ');
        var word = (spaceIndex < 0 ? candidate : candidate[..spaceIndex]).ToLowerInvariant();
        if (word.Length < 3 || word.Length > 40 || !word.StartsWith('!'))
        {
            return null;
        }

        string? best = null;
        var bestDistance = int.MaxValue;
        var tied = false;
        // Distinct ignores case, so the same prefix registered twice is not treated as a tie with
        // itself. The tie check below compares the same way.
        foreach (var prefix in registrations.Select(item => item.Prefix).Append(managerPrefix)
            .Where(prefix => !string.IsNullOrWhiteSpace(prefix))
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var comparedPrefix = prefix.ToLowerInvariant();
            // If the word already is a prefix, the message failed for another reason, so no prefix
            // is suggested.
            if (comparedPrefix == word)
            {
                return null;
            }

            // Example: "!vh" (3 characters) allows 1 edit, and "!valheim" (8 characters) allows 2.
            var threshold = comparedPrefix.Length <= 6 ? 1 : 2;
            var distance = TypoDistance(word, comparedPrefix);
            if (distance > threshold)
            {
                continue;
            }

            // A strictly closer prefix clears any earlier tie. Two prefixes tied at the best
            // distance suppress the suggestion.
            if (distance < bestDistance)
            {
                best = prefix;
                bestDistance = distance;
                tied = false;
            }
            else if (distance == bestDistance && !string.Equals(best, prefix, StringComparison.OrdinalIgnoreCase))
            {
                tied = true;
            }
        }

        return tied ? null : best;
    }

    /// <summary>
    /// Edit distance where insert, delete, substitute and adjacent swap each cost 1.
    /// </summary>
    private static int TypoDistance(string a, string b)
    {
        // No threshold exceeds 2, so a length gap above 2 can never match. int.MaxValue is above
        // every threshold, and with the 40-character word limit this keeps the matrix within 41 by
        // 43 cells.
        if (Math.Abs(a.Length - b.Length) > 2)
        {
            return int.MaxValue;
        }

        var cells = new int[a.Length + 1, b.Length + 1];
        for (var row = 0; row <= a.Length; row++)
        {
            cells[row, 0] = row;
        }

        for (var column = 0; column <= b.Length; column++)
        {
            cells[0, column] = column;
        }

        for (var row = 1; row <= a.Length; row++)
        {
            for (var column = 1; column <= b.Length; column++)
            {
                var cost = a[row - 1] == b[column - 1] ? 0 : 1;
                cells[row, column] = Math.Min(Math.Min(cells[row - 1, column] + 1, cells[row, column - 1] + 1), cells[row - 1, column - 1] + cost);
                if (row > 1 && column > 1 && a[row - 1] == b[column - 2] && a[row - 2] == b[column - 1])
                {
                    // Adjacent transposition ("!status" for "!satus") is one mistake, not two.
                    cells[row, column] = Math.Min(cells[row, column], cells[row - 2, column - 2] + 1);
                }
            }
        }

        return cells[a.Length, b.Length];
    }

    private static DiscordCommand Unknown(string? helpPrefix, string? helpTopic)
        => new(DiscordCommandKind.Unknown, DiscordCommandNamespace.Manager, null, null, null, helpTopic, helpPrefix);

    private static bool TryParseCore(
        string content,
        string managerPrefix,
        IReadOnlyList<DiscordGameCommandRegistration> registrations,
        out DiscordCommand command,
        out string? hintPrefix,
        out string? hintTopic)
    {
        command = Unknown(null, null);
        hintPrefix = hintTopic = null;
        // A blank manager prefix rejects every message, including game-namespace commands.
        if (string.IsNullOrWhiteSpace(content) || string.IsNullOrWhiteSpace(managerPrefix) || content.Length > 512)
        {
            return false;
        }

        if (!TryGetNamespace(content, managerPrefix, registrations, out var commandNamespace, out var packageId, out var hintedPrefix, out var remainder))
        {
            return false;
        }

        hintPrefix = hintedPrefix;
        var catalogScope = commandNamespace == DiscordCommandNamespace.Manager ? DiscordCommandScope.Manager : DiscordCommandScope.Game;
        // Words split on spaces only. Tabs or newlines inside the remainder stay part of a word,
        // and repeated spaces collapse.
        var words = remainder.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Any(word => word.Length > 128))
        {
            return false;
        }

        int? serverNumber = null;
        // Only one or two ASCII digits after a game prefix count as a server number, so int.Parse
        // cannot overflow and "03" reads as 3. A number outside 1..16, or a number with no action
        // after it such as "!vh 3", rejects the message instead of becoming namespace help.
        if (catalogScope == DiscordCommandScope.Game && words.Length > 0 && words[0].Length is >= 1 and <= 2 && words[0].All(character => character is >= '0' and <= '9'))
        {
            var number = int.Parse(words[0], System.Globalization.CultureInfo.InvariantCulture);
            if (number is < 1 or > MaximumServerNumber || words.Length == 1)
            {
                return false;
            }

            serverNumber = number;
            words = words[1..];
        }

        var definition = words.Length == 0 ? null : DiscordCommandCatalog.Find(catalogScope, words[0]);
        // The topic hint is set before the word-count and arity checks. Over-long or malformed
        // uses of a known command therefore still hint that command's help.
        if (definition?.Kind is not (null or DiscordCommandKind.Help))
        {
            hintTopic = definition?.Name;
        }

        // The word limit is counted after the prefix and any server number are removed.
        if (words.Length > MaximumWords)
        {
            return false;
        }

        // A prefix with nothing after it asks for that namespace's help.
        if (words.Length == 0)
        {
            command = Help(commandNamespace, packageId, null);
            return true;
        }

        if (definition?.Kind == DiscordCommandKind.Help)
        {
            // Game scope accepts "help now" as plain namespace help, matching the optional "now"
            // after game actions.
            if (words.Length == 1 || words.Length == 2 && catalogScope == DiscordCommandScope.Game && IsWord(words[1], "now"))
            {
                command = Help(commandNamespace, packageId, null);
                return true;
            }

            if (words.Length == 2)
            {
                var topic = DiscordCommandCatalog.Find(catalogScope, words[1]);
                if (topic is not null)
                {
                    command = Help(commandNamespace, packageId, topic.Name);
                    return true;
                }
            }

            return false;
        }

        if (definition is null)
        {
            return false;
        }

        // Help given last is checked before game arity and override values are parsed. "!vh 2
        // start help" yields help on start, and the server number is dropped.
        if (words.Length >= 2 && IsWord(words[^1], "help"))
        {
            command = Help(commandNamespace, packageId, definition.Name);
            return true;
        }

        if (catalogScope == DiscordCommandScope.Game)
        {
            // A game action takes at most the word "now" after it; any server number read earlier
            // is kept.
            if (words.Length > 2 || words.Length == 2 && !IsWord(words[1], "now"))
            {
                return false;
            }

            command = new DiscordCommand(definition.Kind, commandNamespace, packageId, null, null, ServerNumber: serverNumber);
            return true;
        }

        if (definition.Values.Count == 0)
        {
            if (words.Length != 1)
            {
                return false;
            }

            command = new DiscordCommand(definition.Kind, commandNamespace, null, null, null);
            return true;
        }

        // A bare command that takes values carries no override value or duration.
        if (words.Length == 1)
        {
            command = new DiscordCommand(definition.Kind, commandNamespace, null, null, null);
            return true;
        }

        // Two words take the value directly. Three words must be "on" followed by the value, and
        // the flag tells the catalog which form was used.
        var value = words.Length == 2
            ? DiscordCommandCatalog.FindOverrideValue(words[1], false)
            : IsWord(words[1], "on") ? DiscordCommandCatalog.FindOverrideValue(words[2], true) : null;
        if (value is null)
        {
            return false;
        }

        command = new DiscordCommand(definition.Kind, commandNamespace, null, value.Enables, value.Hours);
        return true;
    }

    private static DiscordCommand Help(DiscordCommandNamespace commandNamespace, string? packageId, string? topic)
        => new(DiscordCommandKind.Help, commandNamespace, packageId, null, null, topic);

    private static bool IsWord(string value, string word) => value.Equals(word, StringComparison.OrdinalIgnoreCase);

    // Case-insensitive prefixes, manager first. An exact prefix is a namespace with an empty
    // remainder; anything else must be separated from the next word by whitespace.
    private static bool TryGetNamespace(
        string content,
        string managerPrefix,
        IReadOnlyList<DiscordGameCommandRegistration> registrations,
        out DiscordCommandNamespace commandNamespace,
        out string? packageId,
        out string matchedPrefix,
        out string remainder)
    {
        // The manager prefix is tried first and the first match wins. Because whitespace or the
        // end of the text must follow the prefix, a short prefix such as "!s" never captures "!sv
        // start".
        foreach (var prefix in new[] { (managerPrefix, DiscordCommandNamespace.Manager, null as string) }
            .Concat(registrations.Select(item => (item.Prefix, NamespaceFor(item.PackageId), (string?)item.PackageId))))
        {
            // Text that equals the prefix exactly is a match with an empty remainder.
            if (content.StartsWith(prefix.Item1, StringComparison.OrdinalIgnoreCase) &&
                (content.Length <= prefix.Item1.Length || char.IsWhiteSpace(content[prefix.Item1.Length])))
            {
                commandNamespace = prefix.Item2;
                packageId = prefix.Item3;
                matchedPrefix = prefix.Item1;
                remainder = content[prefix.Item1.Length..];
                return true;
            }
        }

        commandNamespace = DiscordCommandNamespace.Manager;
        packageId = null;
        matchedPrefix = string.Empty;
        remainder = string.Empty;
        return false;
    }

    // User-chosen prefixes cannot identify a built-in game, so known package names get their
    // canonical namespace. Unknown packages map to the generic package namespace.
    private static DiscordCommandNamespace NamespaceFor(string packageId) => packageId switch
    {
        "icarus" => DiscordCommandNamespace.Icarus,
        "core-keeper" => DiscordCommandNamespace.CoreKeeper,
        "valheim" => DiscordCommandNamespace.Valheim,
        "windrose" => DiscordCommandNamespace.WindRose,
        _ => DiscordCommandNamespace.Package
    };
}
