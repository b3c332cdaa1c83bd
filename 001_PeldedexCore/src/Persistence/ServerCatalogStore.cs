/*
 * Reads and writes the server catalog as JSON at a fixed path through an AtomicJsonStore,
 * validating it in both directions. SaveAsync checks the catalog before writing, so it writes
 * nothing for an invalid catalog. GetAsync checks after reading and passes through a null result
 * from the store. Validation accepts only schema version 1 and a profile order with no empty or
 * duplicate IDs.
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
        // Passing null uses a new default AtomicJsonStore.
        _jsonStore = jsonStore ?? new AtomicJsonStore();
    }

    public Task SaveAsync(ServerCatalog catalog, CancellationToken cancellationToken = default)
    {
        // This method is not async, so validation errors are thrown directly to the caller instead
        // of through the returned Task.
        Validate(catalog);
        return _jsonStore.WriteAsync(_paths.ServerCatalogPath, catalog, cancellationToken);
    }

    public async Task<ServerCatalog?> GetAsync(CancellationToken cancellationToken = default)
    {
        ServerCatalog? catalog = await _jsonStore.ReadAsync<ServerCatalog>(
            _paths.ServerCatalogPath, cancellationToken).ConfigureAwait(false);
        if (catalog is not null)
        {
            // A stored catalog that fails validation throws InvalidDataException instead of being
            // returned.
            Validate(catalog);
        }

        return catalog;
    }

    private static void Validate(ServerCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        if (catalog.SchemaVersion != 1)
        {
            throw new InvalidDataException($"Unsupported server catalog schema version {catalog.SchemaVersion}.");
        }

        // A Distinct count equal to the total means no repeats. For example, three IDs with one
        // repeated give 2 against 3 and fail. An empty list passes.
        if (catalog.ProfileOrder is null
            || catalog.ProfileOrder.Any(id => id == Guid.Empty)
            || catalog.ProfileOrder.Count != catalog.ProfileOrder.Distinct().Count())
        {
            throw new InvalidDataException("Server catalog profile order contains invalid or duplicate IDs.");
        }
    }
}
