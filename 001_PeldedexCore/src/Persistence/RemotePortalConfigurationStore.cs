/*
 * Reads and writes the remote portal configuration as JSON at a fixed path. GetAsync returns a
 * default configuration when the read yields null and otherwise normalizes and validates the
 * stored one. SaveAsync normalizes and validates before writing and returns the normalized value,
 * so the caller sees exactly what was stored.
 */
using System.Text.Json;
using Peldedex.Core.Paths;
using Peldedex.Core.RemotePortal;

namespace Peldedex.Core.Persistence;

public sealed class RemotePortalConfigurationStore(PeldedexPaths paths) : IRemotePortalConfigurationStore
{
    private readonly AtomicJsonStore _json = new();

    public async Task<RemotePortalConfiguration> GetAsync(
        CancellationToken cancellationToken = default)
    {
        var configuration = await _json.ReadAsync<RemotePortalConfiguration>(
                paths.RemotePortalConfigurationPath,
                cancellationToken)
            .ConfigureAwait(false);
        return configuration is null
            ? new RemotePortalConfiguration()
            : RemotePortalConfigurationValidator.NormalizeAndValidate(configuration);
    }

    public async Task<RemotePortalConfiguration> SaveAsync(
        RemotePortalConfiguration configuration,
        CancellationToken cancellationToken = default)
    {
        var normalized = RemotePortalConfigurationValidator.NormalizeAndValidate(configuration);
        await _json.WriteAsync(paths.RemotePortalConfigurationPath, normalized, cancellationToken)
            .ConfigureAwait(false);
        return normalized;
    }
}
