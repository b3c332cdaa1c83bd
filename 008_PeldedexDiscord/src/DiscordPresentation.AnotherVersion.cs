/*
 * Builds the Discord message for manager and game-server notices. Each message gets a coloured
 * square marker, a bold title, a body set inside a text code block, and an italic version footer.
 * Every dynamic value goes through the same steps: control characters are stripped, triple
 * backticks are turned into quotes, and the length is capped. Server picks its marker either from
 * a fixed package-ID table or from the palette entry nearest to a package colour. The player join
 * and leave lines give the plain text that callers pass in as the message.
 */
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;

namespace Peldedex.Discord;

/// <summary>
/// Centralized manager-style formatting for Discord. All dynamic values are bounded and rendered
/// as literal text inside a code block so manager and game wording cannot inject markdown.
/// </summary>
public static class DiscordPresentation
{
    public const string ManagerTitle = "Peldedex Dedicated Server Manager";
    public const string WebhookUsername = "Peldedex Dedicated Server Manager";
    /// <summary>
    /// This cap applies after DiscordSafety.Present has already cut the text to 1,800 characters,
    /// and it leaves room for the title, fences and footer.
    /// </summary>
    private const int MaximumBodyLength = 1_600;

    public static DiscordFormattedMessage Manager(string message, string version)
    {
        return Format("🟪", ManagerTitle, message, "Version " + NormalizeVersion(version));
    }

    /// <summary>
    /// The title is the cleaned display name; if that is blank, it falls back to the built-in name
    /// for a known package, or else to "Dedicated Server".
    /// </summary>
    public static DiscordFormattedMessage Server(
        string packageId,
        string displayName,
        string message,
        string version)
    {
        var marker = MarkerForPackage(packageId);
        var title = NormalizeInline(
            displayName,
            BuiltInGamePackageFacts.IsKnown(packageId)
                ? BuiltInGamePackageFacts.GetDisplayName(packageId)
                : "Dedicated Server");
        return Format(
            marker,
            title,
            message,
            "Peldedex V" + NormalizeVersion(version));
    }

    /// <summary>
    /// This overload differs only in taking its marker from the nearest palette colour rather than
    /// from the package ID.
    /// </summary>
    public static DiscordFormattedMessage Server(
        string packageId,
        string displayName,
        string message,
        string version,
        TrustedPackageColor projectedColor)
    {
        var marker = MarkerForColor(projectedColor);
        var title = NormalizeInline(
            displayName,
            BuiltInGamePackageFacts.IsKnown(packageId)
                ? BuiltInGamePackageFacts.GetDisplayName(packageId)
                : "Dedicated Server");
        return Format(
            marker,
            title,
            message,
            "Peldedex V" + NormalizeVersion(version));
    }

    /// <summary>
    /// Negative counts are shown as 0, and a blank name is shown as "Unknown player".
    /// </summary>
    public static string PlayerConnected(string playerName, int onlineCount)
    {
        return $"Player connected: {NormalizeInline(PlayerDisplayNames.Format(playerName ?? string.Empty), "Unknown player")}. Players online: {Math.Max(0, onlineCount)}.";
    }

    public static string PlayerDisconnected(string playerName, int onlineCount)
    {
        return $"Player disconnected: {NormalizeInline(PlayerDisplayNames.Format(playerName ?? string.Empty), "Unknown player")}. Players online: {Math.Max(0, onlineCount)}.";
    }

    private static DiscordFormattedMessage Format(
        string marker,
        string title,
        string message,
        string footer)
    {
        // Line breaks are kept in the body because it sits inside a code block. Each "; " becomes
        // a new line, so "Stopped; Backup saved" shows as two lines.
        var body = DiscordSafety.Present(message, "The request could not be completed.")
            .Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n')
            .Replace("```", "'''", StringComparison.Ordinal)
            .Replace("; ", "\n", StringComparison.Ordinal)
            .Trim();
        // 1,599 characters plus the ellipsis keeps the body at exactly 1,600.
        if (body.Length > MaximumBodyLength)
            body = body[..(MaximumBodyLength - 1)] + "…";

        return new DiscordFormattedMessage(
            ManagerTitle,
            $"{marker} **{title}**\n```text\n{body}\n```\n*{footer}*");
    }

    private static string MarkerForPackage(string packageId)
    {
        return packageId switch
        {
            "core-keeper" => "🟦",
            "windrose" => "🟩",
            "icarus" => "🟧",
            "valheim" => "🟫",
            _ => "⬜"
        };
    }

    /// <summary>
    /// Each entry pairs a reference RGB value with the marker chosen when a colour lands nearest to
    /// it; two light greys both map to the white square.
    /// </summary>
    private static readonly (TrustedPackageColor Color, string Marker)[] Palette = new[]
    {
        (new TrustedPackageColor(130, 146, 173), "⬜"),
        (new TrustedPackageColor(245, 245, 245), "⬜"),
        (new TrustedPackageColor(35, 40, 48), "⬛"),
        (new TrustedPackageColor(101, 168, 255), "🟦"),
        (new TrustedPackageColor(72, 201, 139), "🟩"),
        (new TrustedPackageColor(255, 151, 48), "🟧"),
        (new TrustedPackageColor(250, 220, 60), "🟨"),
        (new TrustedPackageColor(235, 64, 52), "🟥"),
        (new TrustedPackageColor(167, 106, 218), "🟪"),
        (new TrustedPackageColor(184, 115, 51), "🟫")
    };

    private static string MarkerForColor(TrustedPackageColor color)
    {
        var nearest = int.MaxValue;
        var marker = "⬜";
        foreach (var candidate in Palette)
        {
            var red = color.Red - candidate.Color.Red;
            var green = color.Green - candidate.Color.Green;
            var blue = color.Blue - candidate.Color.Blue;
            // This is the squared RGB distance, so no square root is needed; its largest value,
            // 3×255² = 195,075, fits easily in an int. For example, (255,150,50) against orange
            // (255,151,48) gives 0+1+4 = 5.
            var distance = red * red + green * green + blue * blue;
            // The strict comparison means that on a tie the earlier palette entry wins.
            if (distance >= nearest)
                continue;
            nearest = distance;
            marker = candidate.Marker;
        }

        return marker;
    }

    private static string NormalizeInline(string? value, string fallback)
    {
        // Unlike the body, inline text loses every control character, including line breaks, so a
        // title or footer stays on one line.
        var normalized = new string((value ?? string.Empty).Where(character => !char.IsControl(character)).ToArray())
            .Replace("```", "'''", StringComparison.Ordinal)
            .Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            normalized = fallback;
        // Longer values become 119 characters plus an ellipsis, 120 in total.
        return normalized.Length <= 120 ? normalized :
            normalized[..119] + "…";
    }

    private static string NormalizeVersion(string? version)
    {
        var normalized = NormalizeInline(version, "unknown");
        // A single leading "v" or "V" is removed so that the footer adds its own prefix: "v1.4"
        // shows as "Version 1.4" or "Peldedex V1.4".
        return normalized.StartsWith("v", StringComparison.OrdinalIgnoreCase)
            ? normalized[1..]
            : normalized;
    }
}

/// <summary>
/// This is the webhook username and the full Markdown content that Format produces.
/// </summary>
public sealed record DiscordFormattedMessage(string Username, string Content);
