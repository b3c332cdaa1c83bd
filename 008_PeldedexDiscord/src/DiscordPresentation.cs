/*
 * Builds Discord webhook messages in Markdown: an optional alert heading, a coloured square
 * marker, a bold title, the body inside a text code block, and an italic footer, all sent under a
 * username taken from the PC name. Server messages use the palette marker nearest the package
 * colour, and manager and digest messages use purple. When Translator supplies a catalog, the
 * banner, title, footer and each body line are translated before the body is fenced and clipped.
 * SplitLines packs separate lines into messages that stay within the length limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Peldedex.Core.Packages;

namespace Peldedex.Discord;

public sealed record DiscordFormattedMessage(string Username, string Content);

public static class DiscordPresentation
{
    public const string ManagerTitle = "Peldedex Dedicated Server Manager";
    public const string WebhookUsername = "Peldedex Dedicated Server Manager";

    // The marker is chosen by palette distance to the package colour.
    private static readonly (TrustedPackageColor Color, string Marker)[] Palette =
    [
        (new(130, 146, 173), "⬜"),
        (new(245, 245, 245), "⬜"),
        (new(35, 40, 48), "⬛"),
        (new(101, 168, 255), "🟦"),
        (new(72, 201, 139), "🟩"),
        (new(255, 151, 48), "🟧"),
        (new(250, 220, 60), "🟨"),
        (new(235, 64, 52), "🟥"),
        (new(167, 106, 218), "🟪"),
        (new(184, 115, 51), "🟫")
    ];
    /// <summary>
    /// Caps the body inside the code block and leaves about 400 of the 2,000 characters for the
    /// banner, title, fences and footer.
    /// </summary>
    private const int MaximumBodyLength = 1600;

    // Discord allows 2,000 characters per message.
    public const int MaximumMessageCharacters = 2000;

    /// <summary>
    /// Uses the fixed name when the selector returns no PC name, or a name that contains "discord"
    /// or "clyde" in any letter case. Otherwise it returns "Peldedex · " followed by the name.
    /// </summary>
    public static string WebhookUsernameFor(string? pcName)
    {
        var selected = Core.Discord.DiscordPcSelector.Display(pcName);
        return selected is null || selected.Contains("discord", StringComparison.OrdinalIgnoreCase) ||
            selected.Contains("clyde", StringComparison.OrdinalIgnoreCase)
            ? WebhookUsername
            : $"Peldedex · {selected}";
    }

    /// <summary>
    /// Puts the selected PC name before the footer; for example, "Desk" and "Version 1.2" become
    /// "Desk · Version 1.2".
    /// </summary>
    public static string Footer(string? pcName, string footer)
    {
        var selected = Core.Discord.DiscordPcSelector.Display(pcName);
        return selected is null ? footer : $"{selected} · {footer}";
    }

    public static string NamePrefix(string? pcName)
    {
        var selected = Core.Discord.DiscordPcSelector.Display(pcName);
        return selected is null ? string.Empty : $"**{selected}**";
    }

    public static DiscordFormattedMessage Manager(string message, string version, string? pcName = null) =>
        Format("🟪", ManagerTitle, message, "Version " + NormalizeVersion(version), DiscordAlert.None, pcName);

    /// <summary>
    /// Differs from Manager only in the alert, which adds the weekly digest banner.
    /// </summary>
    public static DiscordFormattedMessage Digest(string message, string version, string? pcName = null) =>
        Format("🟪", ManagerTitle, message, "Version " + NormalizeVersion(version), DiscordAlert.Digest, pcName);

    public static DiscordFormattedMessage Server(
        string packageId,
        string displayName,
        string message,
        string version,
        TrustedPackageColor projectedColor,
        DiscordAlert alert = DiscordAlert.None,
        string? pcName = null)
    {
        // A blank or control-only display name falls back to "Dedicated Server", and the footer
        // reads "Peldedex V" followed by the version.
        var marker = MarkerForColor(projectedColor);
        return Format(marker, NormalizeInline(displayName, "Dedicated Server"), message,
            "Peldedex V" + NormalizeVersion(version), alert, pcName);
    }

    /// <summary>
    /// Returns a Markdown level-two heading, or null for None and for any undefined value, and
    /// Format then emits no banner line.
    /// </summary>
    public static string? AlertBanner(DiscordAlert alert) => alert switch
    {
        DiscordAlert.Warning => "## ⚠️ Warning · Players affected",
        DiscordAlert.Resolved => "## ✅ Resolved",
        DiscordAlert.Crash => "## 🚨 Crash",
        DiscordAlert.Digest => "## 📊 Weekly digest",
        _ => null
    };

    /// <summary>
    /// A negative count is shown as 0. If the formatted name is empty once control characters are
    /// removed, it shows as "Unknown player".
    /// </summary>
    public static string PlayerConnected(string? playerName, int onlineCount) =>
        $"Player connected: {NormalizeInline(Core.Runtime.PlayerDisplayNames.Format(playerName ?? string.Empty), "Unknown player")}. Players online: {Math.Max(0, onlineCount)}.";

    public static string PlayerDisconnected(string? playerName, int onlineCount) =>
        $"Player disconnected: {NormalizeInline(Core.Runtime.PlayerDisplayNames.Format(playerName ?? string.Empty), "Unknown player")}. Players online: {Math.Max(0, onlineCount)}.";

    /// <summary>
    /// Read on every Format call; a null delegate or a null result leaves all text untranslated.
    /// </summary>
    public static Func<Core.Localization.CatalogTranslator?>? Translator { get; set; }

    private static DiscordFormattedMessage Format(
        string marker,
        string title,
        string message,
        string footer,
        DiscordAlert alert = DiscordAlert.None,
        string? pcName = null)
    {
        // Present runs first, so the body is already capped at 1,800 characters and has lost
        // control characters other than line breaks and tabs. CRLF and lone CR become LF so that
        // TranslateBody can split on '\n'.
        var body = DiscordSafety.Present(message)
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n');
        var banner = AlertBanner(alert);
        var catalog = Translator?.Invoke();
        if (catalog is not null)
        {
            banner = banner is null ? null : catalog.Translate(banner);
            title = catalog.Translate(title);
            footer = catalog.Translate(footer);
            body = TranslateBody(body, catalog);
        }

        // Runs after translation, because TranslateLine needs the "; " separators. Triple
        // backticks become quotes so the body cannot close the text fence early, and each "; "
        // then starts a new line.
        var text = body.Replace("```", "'''", StringComparison.Ordinal).Replace("; ", "\n", StringComparison.Ordinal).Trim();
        if (text.Length > MaximumBodyLength)
        {
            // Keeps 1,599 characters plus an ellipsis, 1,600 in total.
            text = text[..(MaximumBodyLength - 1)] + "…";
        }

        // The content is the banner line if there is one, then the marker and bold title, the
        // fenced body, and the footer in italics, each on its own line.
        return new DiscordFormattedMessage(
            WebhookUsernameFor(pcName),
            $"{(banner is null ? string.Empty : banner + "\n")}{marker} **{title}**\n```text\n{text}\n```\n*{Footer(pcName, footer)}*");
    }

    /// <summary>
    /// Splits only on '\n', so it expects LF-normalised text, as Format supplies; each line is
    /// translated on its own and the lines are rejoined.
    /// </summary>
    public static string TranslateBody(string body, Core.Localization.CatalogTranslator catalog) =>
        string.Join('\n',
            body.Split('\n').Select(line => TranslateLine(line, catalog)));

    /// <summary>
    /// Blank lines pass through unchanged, and a match for the whole line wins. Otherwise a line
    /// containing "; " is translated part by part with its separators kept, and any other line goes
    /// to Translate.
    /// </summary>
    private static string TranslateLine(string line, Core.Localization.CatalogTranslator catalog)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return line;
        }

        if (catalog.TryTranslateWhole(line, out var whole))
        {
            return whole;
        }

        return line.Contains("; ", StringComparison.Ordinal)
            ? string.Join("; ", line.Split("; ").Select(part => TranslatePart(part, catalog)))
            : catalog.Translate(line);
    }

    // Discord lines join facts with "; ". A part that is not known on its own
    // is tried again with a trailing ";" before falling back to the original.
    private static string TranslatePart(string part, Core.Localization.CatalogTranslator catalog)
    {
        var translated = catalog.Translate(part);
        // A changed result counts as a hit; a part that already ends in ';' has no other form to
        // try.
        if (!string.Equals(translated, part, StringComparison.Ordinal) || part.EndsWith(';'))
        {
            return translated;
        }

        var sentence = catalog.Translate(part + ";");
        // If the ';' form is also unknown, the part comes back untouched. Otherwise trailing
        // semicolons are trimmed from the translation.
        return string.Equals(sentence, part + ";", StringComparison.Ordinal)
            ? part
            : sentence.TrimEnd(';');
    }

    /// <summary>
    /// Greedily joins lines with '\n' into messages of at most maximumCharacters. Blank lines and
    /// any single line longer than the limit are skipped, not split. With a limit of 10 and the
    /// lines "abcd", "efgh" and "ij", the first message is "abcd\nefgh" (9 characters), because
    /// adding "ij" would reach 12.
    /// </summary>
    public static IReadOnlyList<string> SplitLines(
        IEnumerable<string> lines,
        int maximumCharacters = MaximumMessageCharacters)
    {
        ArgumentNullException.ThrowIfNull(lines);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumCharacters, 1);

        var messages = new List<string>();
        var current = new StringBuilder();
        foreach (var line in lines)
        {
            if (string.IsNullOrWhiteSpace(line) || line.Length > maximumCharacters)
            {
                continue;
            }

            // The 1 counts the newline that would join the line to the current message.
            if (current.Length > 0 && current.Length + 1 + line.Length > maximumCharacters)
            {
                messages.Add(current.ToString());
                current.Clear();
            }

            if (current.Length > 0)
            {
                current.Append('\n');
            }

            current.Append(line);
        }

        if (current.Length > 0)
        {
            messages.Add(current.ToString());
        }

        return messages;
    }

    /// <summary>
    /// Uses squared RGB distance, at most 3 × 255², which fits in an int. The strict less-than
    /// keeps the earlier palette entry on a tie; for example, (100, 170, 250) lies 30 from the blue
    /// entry and gets 🟦.
    /// </summary>
    private static string MarkerForColor(TrustedPackageColor color)
    {
        var best = int.MaxValue;
        var marker = "⬜";
        foreach (var candidate in Palette)
        {
            var red = color.Red - candidate.Color.Red;
            var green = color.Green - candidate.Color.Green;
            var blue = color.Blue - candidate.Color.Blue;
            var distance = (red * red) + (green * green) + (blue * blue);
            if (distance < best)
            {
                best = distance;
                marker = candidate.Marker;
            }
        }

        return marker;
    }

    /// <summary>
    /// Unlike Present, this removes every control character, including line breaks, so the value
    /// stays on one line. A blank result takes the fallback, and anything over 120 characters
    /// becomes 119 plus "…".
    /// </summary>
    private static string NormalizeInline(string? value, string fallback)
    {
        var clean = new string((value ?? string.Empty).Where(character => !char.IsControl(character)).ToArray())
            .Replace("```", "'''", StringComparison.Ordinal)
            .Trim();
        if (string.IsNullOrWhiteSpace(clean))
        {
            clean = fallback;
        }

        return clean.Length <= 120 ? clean : clean[..119] + "…";
    }

    private static string NormalizeVersion(string? version)
    {
        // A null or blank version becomes "unknown", which has no leading v to strip.
        var clean = NormalizeInline(version, "unknown");
        // A leading 'v' or 'V' is removed because callers add "Version " or "Peldedex V". For
        // example, "v1.2" becomes "Peldedex V1.2".
        return clean.StartsWith("v", StringComparison.OrdinalIgnoreCase) ? clean[1..] : clean;
    }
}
