/*
 * A request to save Discord settings, with optional bot token, clear flag, GUID-keyed webhook
 * URLs, and allowed ID lists.
 */
namespace Peldedex.Core.Discord;
public sealed record SaveDiscordConfigurationPayload(DiscordConfiguration Configuration,string?BotToken=null,bool ClearBotToken=false,IReadOnlyDictionary<Guid,string>?WebhookUrls=null,IReadOnlyList<string>?AllowedChannelIds=null,IReadOnlyList<string>?AllowedGuildIds=null,IReadOnlyList<string>?AllowedMutatingUserIds=null);
