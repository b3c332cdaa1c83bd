/*
 * Fixed sample values for the Discord settings, with a test for whether a value is still exactly
 * one of them.
 */
namespace Peldedex.Core.Discord;

public static class DiscordConfigurationPlaceholders
{
    public const string WebhookUrl = "https://discord.com/api/webhooks/000000000000000000/EXAMPLE_WEBHOOK_DO_NOT_USE";
    public const string BotToken = "BotToken.EXAMPLE_DO_NOT_USE";
    public const string GuildId = "000000000000000001";
    public const string ChannelId = "000000000000000002";
    public const string UserIds = "everyone or 000000000000000003,000000000000000004";

    /// <summary>
    /// Trims before comparing, and null gives false. The comparison is ordinal, so a value
    /// differing only in letter case is not a placeholder.
    /// </summary>
    public static bool IsPlaceholder(string? value) =>
        string.Equals(value?.Trim(), WebhookUrl, StringComparison.Ordinal)
        || string.Equals(value?.Trim(), BotToken, StringComparison.Ordinal)
        || string.Equals(value?.Trim(), GuildId, StringComparison.Ordinal)
        || string.Equals(value?.Trim(), ChannelId, StringComparison.Ordinal)
        || string.Equals(value?.Trim(), UserIds, StringComparison.Ordinal);
}
