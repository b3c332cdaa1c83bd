/*
 * Gives the Discord checks shared by the rest of the code: capping and cleaning text for display,
 * accepting only HTTPS Discord webhook URLs, and recognising numeric snowflake IDs.
 */
namespace Peldedex.Discord;

/// <summary>
/// Bounded, display-safe Discord presentation helpers. They validate public values and limit message length.
/// </summary>
public static class DiscordSafety
{
    public const int MaximumMessageLength = 1_800;

    public static string Present(string? value, string fallback = "The request could not be completed.")
    {
        if (string.IsNullOrWhiteSpace(value))
            return fallback;
        // Remove control characters other than tabs and line breaks.
        var clean = new string(value.Where(c => !char.IsControl(c) || c is '\n' or '\r' or '\t').ToArray()).Trim();
        // Over-long text is cut to 1,799 characters plus an ellipsis, exactly the 1,800-character
        // limit.
        return clean.Length <= MaximumMessageLength ? clean : clean[..(MaximumMessageLength - 1)] + "…";
    }

    public static bool IsDiscordWebhookUri(string? value)
    {
        // The host must be discord.com, discordapp.com or a subdomain of either, compared in lower
        // case. The URL must use HTTPS, its path must begin with /api/webhooks/, and it may carry
        // no query string or fragment.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
            return false;
        var host = uri.Host.ToLowerInvariant();
        return uri.Scheme == Uri.UriSchemeHttps &&
            (host == "discord.com" || host.EndsWith(".discord.com", StringComparison.Ordinal) ||
             host == "discordapp.com" || host.EndsWith(".discordapp.com", StringComparison.Ordinal)) &&
            uri.AbsolutePath.StartsWith("/api/webhooks/", StringComparison.Ordinal) &&
            string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment);
    }

    public static bool IsSnowflake(string value)
    {
        // A snowflake here is 16 to 24 ASCII digits; signs, spaces and non-ASCII digits are
        // rejected.
        return value.Length is >= 16 and <= 24 && value.All(char.IsAsciiDigit);
    }
}
