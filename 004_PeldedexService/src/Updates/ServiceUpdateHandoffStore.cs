/*
 * Keeps the servers that were running before an update in one JSON file under the portable root,
 * written through AtomicJsonStore. SaveAsync accepts only Running entries from this root.
 * ReadAsync rejects manifests with a bad schema, a timestamp that is default or not UTC, an
 * unqualified root, or more than four servers. IsForCurrentRoot lets callers skip a handoff
 * written for another root, and Delete removes the file.
 */
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;

namespace Peldedex.Service.Updates;

internal sealed class ServiceUpdateHandoffStore : IServiceUpdateHandoffStore
{
    private readonly PeldedexPaths _paths;
    private readonly AtomicJsonStore _jsonStore;
    private readonly string _path;

    public ServiceUpdateHandoffStore(PeldedexPaths paths, AtomicJsonStore? jsonStore = null)
    {
        _paths = paths;
        _jsonStore = jsonStore ?? new AtomicJsonStore();
        _path = _paths.ResolveRootRelative("Data/State/service-update-handoff.json");
    }

    public async Task SaveAsync(IReadOnlyList<ServerStatus> runningServers, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(runningServers);
        // For example, an entry root of "D:\Peldedex\" becomes "D:\Peldedex" before a
        // case-insensitive comparison with RootDirectory; one bad entry rejects the whole save.
        if (runningServers.Any(status => status.State != ServerState.Running ||
                !string.Equals(Path.TrimEndingDirectorySeparator(
                        Path.GetFullPath(status.PortableRootPath ?? string.Empty)),
                    _paths.RootDirectory, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("An update handoff may contain only verified Running identities from this portable root.");

        await _jsonStore.WriteAsync(_path,
            new ServiceUpdateHandoffManifest
            {
                PortableRootPath = _paths.RootDirectory,
                CreatedAtUtc = DateTimeOffset.UtcNow,
                RunningServers = runningServers.ToArray()
            }, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServiceUpdateHandoffManifest?> ReadAsync(CancellationToken cancellationToken)
    {
        var manifest = await _jsonStore.ReadAsync<ServiceUpdateHandoffManifest>(_path, cancellationToken).ConfigureAwait(false);
        // A null read passes through unchecked; only the shape is validated here, not the root
        // match.
        if (manifest is not null && (manifest.SchemaVersion != 1 ||
            manifest.CreatedAtUtc == default ||
            manifest.CreatedAtUtc.Offset != TimeSpan.Zero ||
            !Path.IsPathFullyQualified(manifest.PortableRootPath) ||
            manifest.RunningServers.Count > 4))
            throw new InvalidDataException("The Service update handoff manifest is invalid.");
        return manifest;
    }

    /// <summary>
    /// Applies the same trim and case-insensitive comparison used by SaveAsync, since ReadAsync
    /// only requires the root to be fully qualified.
    /// </summary>
    public bool IsForCurrentRoot(ServiceUpdateHandoffManifest manifest)
        => string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(manifest.PortableRootPath)),
            _paths.RootDirectory, StringComparison.OrdinalIgnoreCase);

    public void Delete() => File.Delete(_path);
}
