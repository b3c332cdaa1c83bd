/*
 * Holds fixed example Discord values. IsPlaceholder trims its input and reports whether it
 * ordinally equals any one of them exactly. Null never matches, and partial or case-different text
 * does not count.
 */
namespace Peldedex.Core.Discord;
public static class DiscordConfigurationPlaceholders
{public const string WebhookUrl="https://discord.com/api/webhooks/000000000000000000/EXAMPLE_WEBHOOK_DO_NOT_USE";public const string BotToken="BotToken.EXAMPLE_DO_NOT_USE";public const string GuildId="000000000000000001";public const string ChannelId="000000000000000002";public const string UserIds="everyone or 000000000000000003,000000000000000004";public static bool IsPlaceholder(string?value)=>string.Equals(value?.Trim(),WebhookUrl,StringComparison.Ordinal)||string.Equals(value?.Trim(),BotToken,StringComparison.Ordinal)||string.Equals(value?.Trim(),GuildId,StringComparison.Ordinal)||string.Equals(value?.Trim(),ChannelId,StringComparison.Ordinal)||string.Equals(value?.Trim(),UserIds,StringComparison.Ordinal);
}
