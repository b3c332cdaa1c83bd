/*
 * Contract for posting and editing Discord messages at a destination. EditAsync addresses an
 * existing message by its id, and both calls return a DiscordMessageResult. DiscordMessageOutcome
 * names five coarse results.
 */
namespace Peldedex.Service.Notifications;

using System.Diagnostics.CodeAnalysis;

internal enum DiscordMessageOutcome { Ok, Missing, Forbidden, RateLimited, Failed }

/// <summary>Bounded, outbound-only message bridge.</summary>
internal interface IDiscordLiveStatusTransport
{
    Task<DiscordMessageResult> PostAsync(DiscordLiveStatusDestination destination, DiscordLiveStatusMessage message, CancellationToken cancellationToken);
    Task<DiscordMessageResult> EditAsync(DiscordLiveStatusDestination destination, string messageId, DiscordLiveStatusMessage message, CancellationToken cancellationToken);
}
