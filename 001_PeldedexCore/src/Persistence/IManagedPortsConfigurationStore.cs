/*
 * Reads and saves the managed ports configuration asynchronously. SaveAsync returns a
 * configuration rather than nothing, so the caller gets back what the store produced.
 */
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Core.Persistence;

public interface IManagedPortsConfigurationStore
{
    Task<ManagedPortsConfiguration> GetAsync(CancellationToken cancellationToken = default);

    Task<ManagedPortsConfiguration> SaveAsync(
        ManagedPortsConfiguration configuration,
        CancellationToken cancellationToken = default);
}
