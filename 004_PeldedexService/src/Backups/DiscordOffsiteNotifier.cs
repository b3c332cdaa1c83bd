using Peldedex.Service.Notifications;

namespace Peldedex.Service.Backups;

/// <summary>
/// Adapts the Discord coordinator to the narrow notifier offsite backup depends on, so the
/// scheduler reports to the channel a manager already configured rather than learning how that
/// works.
/// </summary>
internal sealed class DiscordOffsiteNotifier : IOffsiteNotifier
{
    private readonly DiscordCoordinator discord;

    public DiscordOffsiteNotifier(DiscordCoordinator discord)
    {
        this.discord = discord;
    }

    /// <summary>
    /// Forwards the message and the token unchanged. Where the message ends up is decided by the
    /// Discord coordinator's existing setup.
    /// </summary>
    public Task NotifyAsync(string message, CancellationToken cancellationToken)
    {
        return discord.NotifyManagerAsync(message, cancellationToken);
    }
}
