/*
 * Provides Discord-facing checks. Present cleans and clips message text, IsDiscordWebhookUri
 * accepts only HTTPS webhook URLs on discord.com or discordapp.com hosts, and IsSnowflake checks
 * that an id is 16 to 24 ASCII digits.
 */
using System;
using System.Linq;

namespace Peldedex.Discord;

public static class DiscordSafety
{
    public const int MaximumMessageLength = 1_800;

    public static string Present(
        string? value,
        string fallback = "The request could not be completed.")
    {
        // Null, empty or whitespace-only input returns the fallback without trimming it.
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        // Control characters other than line breaks and tabs are dropped.
        var clean = new string(value.Where(c => !char.IsControl(c) || c is '\n' or '\r' or '\t').ToArray()).Trim();
        // A 2,000-character value keeps 1,799 characters plus "…", 1,800 in total.
        return clean.Length <= MaximumMessageLength ? clean : clean[..(MaximumMessageLength - 1)] + "…";
    }

    public static bool IsDiscordWebhookUri(string? value)
    {
        // URLs with any query string or fragment are rejected, as are those with any scheme other
        // than https.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            !string.IsNullOrEmpty(uri.Query) ||
            !string.IsNullOrEmpty(uri.Fragment))
        {
            return false;
        }

        var host = uri.Host.ToLowerInvariant();
        // Subdomains such as canary.discord.com pass, while notdiscord.com fails because the
        // suffix check includes the leading dot.
        return (host == "discord.com" || host.EndsWith(".discord.com", StringComparison.Ordinal)
            || host == "discordapp.com" || host.EndsWith(".discordapp.com", StringComparison.Ordinal))
            && uri.AbsolutePath.StartsWith("/api/webhooks/", StringComparison.Ordinal);
    }

    public static bool IsSnowflake(string value) =>
        value.Length is >= 16 and <= 24 && value.All(char.IsAsciiDigit);
}
