/*
 * Decides whether the Remote Portal can host a players' page. It returns the portal URL together
 * with a message for the user, and the message is null when the page can be shared. The checks run
 * in a fixed order: the configuration must be enabled first, and only then is the persisted portal
 * state read to see whether its version supports player pages.
 */
using Peldedex.Core.Persistence;
using Peldedex.Service.RemotePortal;

namespace Peldedex.Service.Mods;

/// <summary>
/// Reports whether the Remote Portal can host a players' page.
/// </summary>
internal sealed class RemotePortalPlayerPagePortal : IPlayerPagePortal
{
    private readonly IRemotePortalConfigurationStore configuration;
    private readonly RemotePortalStateStore state;
    private readonly TimeProvider time;

    public RemotePortalPlayerPagePortal(
        IRemotePortalConfigurationStore configuration,
        RemotePortalStateStore state,
        TimeProvider time)
    {
        this.configuration = configuration;
        this.state = state;
        this.time = time;
    }

    public async Task<PlayerPagePortalInfo> GetAsync(CancellationToken cancellationToken)
    {
        Core.RemotePortal.RemotePortalConfiguration settings = await configuration
            .GetAsync(cancellationToken)
            .ConfigureAwait(false);

        // A disabled portal returns no URL at all, and the persisted state is never read.
        if (!settings.Enabled)
        {
            return new PlayerPagePortalInfo(
                null,
                "Turn on the Remote Portal first: the players' page lives there.");
        }

        // The current UTC time from the injected TimeProvider is passed along with the read of the
        // persisted state.
        Core.RemotePortal.RemotePortalPersistentState remote = await state.GetAsync(time.GetUtcNow(), cancellationToken)
            .ConfigureAwait(false);

        if (!RemotePortal.RemotePortalSnapshotBuilder.SupportsPlayerPages(remote.PortalVersion))
        {
            // An outdated portal still hands back its URL, with a hint that names the minimum
            // supported version.
            return new PlayerPagePortalInfo(
                settings.PortalUrl,
                $"Update the Remote Portal to {RemotePortal.RemotePortalSnapshotBuilder.PlayerPagesMinimumPortalVersion} " +
                "or newer to share a players' page.");
        }

        // Both checks passed, so the URL comes with no message.
        return new PlayerPagePortalInfo(settings.PortalUrl, null);
    }
}
