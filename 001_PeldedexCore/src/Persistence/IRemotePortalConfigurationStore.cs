/*
 * Loads and saves the remote portal configuration asynchronously. SaveAsync returns a
 * configuration object, so the caller gets back what the store produced.
 */
using Peldedex.Core.RemotePortal;

namespace Peldedex.Core.Persistence;

public interface IRemotePortalConfigurationStore
{
    Task<RemotePortalConfiguration> GetAsync(CancellationToken cancellationToken = default);
    Task<RemotePortalConfiguration> SaveAsync(
        RemotePortalConfiguration configuration,
        CancellationToken cancellationToken = default);
}
