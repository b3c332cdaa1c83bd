using Peldedex.Core.ManagedPorts;

namespace Peldedex.Core.Persistence;

public interface IManagedPortsConfigurationStore
{
    Task<ManagedPortsConfiguration> GetAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// SaveAsync returns a configuration rather than void, so the saved form comes back to the
    /// caller.
    /// </summary>
    Task<ManagedPortsConfiguration> SaveAsync(
        ManagedPortsConfiguration configuration,
        CancellationToken cancellationToken = default);
}
