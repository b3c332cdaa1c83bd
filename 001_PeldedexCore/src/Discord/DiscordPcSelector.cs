namespace Peldedex.Core.Discord;

public static class DiscordPcSelector
{
    public const string WakeCommand = "!wake";
    public const int MaximumNameLength = 64;
    public const int MaximumDisplayLength = 40;

    // Lowercased, punctuation and spaces removed, so "WIN - 11", "win 11" and "win-11" are the same PC by construction.
    public static string Normalize(string name) =>
        new((name ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());

    public static bool Matches(string typed, string pcName)
    {
        var wanted = Normalize(typed);
        // An empty normalized input never matches, so "!--" cannot select a PC whose own name
        // normalizes to nothing.
        return wanted.Length > 0 && string.Equals(wanted, Normalize(pcName), StringComparison.Ordinal);
    }

    // The registered name as it is shown to people: truncated, and reduced to the punctuation people actually type, since `*`, `` ` `` and `_` are Discord markdown and a name reaching the announcement must not be able to format it. Null when nothing on the name may be shown.
    public static string? Display(string pcName)
    {
        var shown = new string((pcName ?? string.Empty).Where(character =>
            char.IsLetterOrDigit(character) || character is ' ' or '-' or '.').ToArray()).Trim();
        if (shown.Length > MaximumDisplayLength)
        {
            // Trimming again after the cut keeps a truncated name from ending in a space.
            shown = shown[..MaximumDisplayLength].TrimEnd();
        }

        return shown.Length == 0 ? null : shown;
    }

    // Splits a body that starts with `!` into the selector before the first interior `!` that follows whitespace, and the rest from that `!` on. Returns false when the body is not selector-shaped or the selector is too long or has no letters or digits.
    public static bool TrySplit(string? content, out string selector, out string rest)
    {
        selector = rest = string.Empty;
        var text = (content ?? string.Empty).Trim();
        // "!a !" is the shortest split form: the bang, one selector character, whitespace, then
        // the second bang.
        if (text.Length < 4 || text[0] != '!')
        {
            return false;
        }

        for (var index = 2; index < text.Length; index++)
        {
            // Only a "!" preceded by whitespace ends the selector. "!Gaming PC !wake" gives
            // "Gaming PC" and "!wake", while "!win!11 !wake" keeps "win!11" as the selector.
            if (text[index] == '!' && char.IsWhiteSpace(text[index - 1]))
            {
                var name = text[1..index].Trim();
                if (name.Length > MaximumNameLength || Normalize(name).Length == 0)
                {
                    return false;
                }

                selector = name;
                rest = text[index..];
                return true;
            }
        }

        return false;
    }

    // "!wake" with neither a delimited selector nor a plain space-separated name yields null, the universal form: any running agent may answer.
    public static bool TryReadWake(string? content, out string? pcSelector)
    {
        pcSelector = null;
        var text = (content ?? string.Empty).Trim();
        // Longer bodies are rejected before any parsing.
        if (text.Length > 128)
        {
            return false;
        }

        // The delimited form is tried first, so "!wake !wake" selects a PC named "wake".
        if (TrySplit(text, out var selector, out var trailing))
        {
            // A delimited body whose remainder is anything other than "!wake" is rejected
            // outright, without falling back to the plain form. "!office !wake now" fails here.
            if (!string.Equals(trailing.Trim(), WakeCommand, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            pcSelector = selector;
            return true;
        }

        if (string.Equals(text, WakeCommand, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Here the text is longer than "!wake", so indexing just past it is in range. "!wakeful"
        // fails the whitespace check.
        if (!text.StartsWith(WakeCommand, StringComparison.OrdinalIgnoreCase)
            || !char.IsWhiteSpace(text[WakeCommand.Length]))
        {
            return false;
        }

        // "!wake Gaming PC" gives the selector "Gaming PC".
        var name = text[WakeCommand.Length..].Trim();
        if (name.Length > MaximumNameLength || Normalize(name).Length == 0)
        {
            return false;
        }

        pcSelector = name;
        return true;
    }

    /// <summary>
    /// The universal form matches every pcName.
    /// </summary>
    public static bool IsWakeFor(string? content, string pcName) =>
        TryReadWake(content, out var selector) && (selector is null || Matches(selector, pcName));
}
