/*
 * Reads and writes the server catalog JSON at a single path and validates on both sides, so a
 * catalog with an unsupported schema or a bad profile order is neither stored nor returned.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;

namespace Peldedex.Core.Persistence;

public sealed class ServerCatalogStore
{
    private readonly AtomicJsonStore _jsonStore;
    private readonly PeldedexPaths _paths;

    public ServerCatalogStore(PeldedexPaths paths, AtomicJsonStore? jsonStore = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _jsonStore = jsonStore ?? new AtomicJsonStore();
    }

    public Task SaveAsync(ServerCatalog catalog, CancellationToken cancellationToken = default)
    {
        Validate(catalog);
        return _jsonStore.WriteAsync(_paths.ServerCatalogPath, catalog, cancellationToken);
    }

    public async Task<ServerCatalog?> GetAsync(CancellationToken cancellationToken = default)
    {
        var catalog = await _jsonStore.ReadAsync<ServerCatalog>(_paths.ServerCatalogPath, cancellationToken).ConfigureAwait(false);
        // A null read result is returned as is, without validation.
        if (catalog is not null) Validate(catalog);
        return catalog;
    }

    private static void Validate(ServerCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        if (catalog.SchemaVersion != 1)
        {
            throw new InvalidDataException($"Unsupported server catalog schema version {catalog.SchemaVersion}.");
        }
        // Rejects a null list, Guid.Empty entries and repeats. For example, [a, b, a] has Count 3
        // but 2 distinct ids, so it throws.
        if (catalog.ProfileOrder is null
            || catalog.ProfileOrder.Any(id => id == Guid.Empty)
            || catalog.ProfileOrder.Count != catalog.ProfileOrder.Distinct().Count())
        {
            throw new InvalidDataException("Server catalog profile order contains invalid or duplicate IDs.");
        }
    }
}
