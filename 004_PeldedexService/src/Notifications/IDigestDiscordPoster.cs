namespace Peldedex.Service.Notifications;

using System.Diagnostics.CodeAnalysis;

/// <summary>Abstract seam: real HTTP to Discord webhook for the front-page digest, outbound-only.</summary>
internal interface IDigestDiscordPoster
{
    Task<bool> IsOutboundReadyAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Takes the digest already split into parts, so splitting happens before this call.
    /// </summary>
    Task PostDigestAsync(IReadOnlyList<string> parts, CancellationToken cancellationToken);
}
