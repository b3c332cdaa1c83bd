/*
 * Loads and saves the managed-ports configuration as JSON at a fixed path through an atomic JSON
 * store. Every loaded or saved value first passes through the validator's normalization. A missing
 * file yields a default configuration. SaveAsync returns the normalized copy it wrote, so callers
 * should keep that value rather than their input.
 */
using System.Text.Json.Serialization.Metadata;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Paths;

namespace Peldedex.Core.Persistence;

public interface IManagedPortsConfigurationStore
{
    Task<ManagedPortsConfiguration> GetAsync(CancellationToken cancellationToken = default);

    Task<ManagedPortsConfiguration> SaveAsync(
        ManagedPortsConfiguration configuration,
        CancellationToken cancellationToken = default);
}

public sealed class ManagedPortsConfigurationStore : IManagedPortsConfigurationStore
{
    private readonly PeldedexPaths _paths;
    private readonly AtomicJsonStore _json;

    public ManagedPortsConfigurationStore(PeldedexPaths paths)
    {
        _paths = paths;
        _json = new AtomicJsonStore();
    }

    public async Task<ManagedPortsConfiguration> GetAsync(
        CancellationToken cancellationToken = default)
    {
        var stored = await _json.ReadAsync<ManagedPortsConfiguration>(
            _paths.ManagedPortsConfigurationPath,
            cancellationToken).ConfigureAwait(false);
        // A null read (no stored file) yields a fresh default that is not validated. A stored
        // value is normalized and validated before it is returned.
        return stored is null
            ? new ManagedPortsConfiguration()
            : ManagedPortsConfigurationValidator.NormalizeAndValidate(stored);
    }

    public async Task<ManagedPortsConfiguration> SaveAsync(
        ManagedPortsConfiguration configuration,
        CancellationToken cancellationToken = default)
    {
        // Normalization runs before the write, so if it throws, the file on disk is left
        // unchanged.
        var normalized = ManagedPortsConfigurationValidator.NormalizeAndValidate(configuration);
        await _json.WriteAsync(
            _paths.ManagedPortsConfigurationPath,
            normalized,
            cancellationToken).ConfigureAwait(false);
        return normalized;
    }
}
