/*
 * A positional record giving Discord status: bot-token presence, target counts, connection state
 * and detail, attempt and success times, and a security notice.
 */
namespace Peldedex.Core.Discord;
public sealed record DiscordStatusResult(DiscordConfiguration Configuration,bool HasBotToken,int ConfiguredWebhookCount,int ConfiguredChannelCount,int ConfiguredGuildCount,int ConfiguredMutatingUserCount,DiscordConnectionState ConnectionState,string ConnectionDetail,DateTimeOffset?LastAttemptAtUtc,DateTimeOffset?LastSuccessAtUtc,string SecurityNotice);
