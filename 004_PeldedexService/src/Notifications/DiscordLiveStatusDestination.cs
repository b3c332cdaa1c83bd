using System.Security.Cryptography;
using System.Text;

namespace Peldedex.Service.Notifications;

/// <summary>
/// The Discord destination that owns a persisted live-status row.
/// </summary>
/// <param name="Key">A stable local key that binds a row to this destination.</param>
/// <param name="WebhookUrl">The destination's Discord webhook URL.</param>
internal sealed record DiscordLiveStatusDestination(string Key, string WebhookUrl)
{
    /// <summary>
    /// The "webhook" prefix keeps keys from this kind of value apart from keys built from other
    /// kinds.
    /// </summary>
    public static DiscordLiveStatusDestination ForWebhook(string webhookUrl) =>
        new(KeyFor("webhook\n" + webhookUrl), webhookUrl);

    private static string KeyFor(string value)
    {
        var bytes = Encoding.UTF8.GetBytes("peldedex-live-status-v1\n" + value);
        // The first 16 bytes of the hash give a 32-character lowercase hex key.
        return Convert.ToHexStringLower(SHA256.HashData(bytes)[..16]);
    }
}
