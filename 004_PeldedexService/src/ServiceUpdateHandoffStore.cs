/*
 * Persists one update handoff manifest as JSON at a fixed path under the portable root, creating
 * an AtomicJsonStore when none is supplied. SaveAsync accepts only Running statuses whose root
 * path matches this root, and it stamps the manifest with the current root and UTC time. ReadAsync
 * loads the manifest back and rejects malformed content. IsForCurrentRoot checks the manifest's
 * root separately, and Delete removes the file.
 */
using System.Linq;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;

namespace Peldedex.Service;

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

    public async System.Threading.Tasks.Task SaveAsync(
        System.Collections.Generic.IReadOnlyList<ServerStatus> runningServers,
        System.Threading.CancellationToken cancellationToken)
    {
        System.ArgumentNullException.ThrowIfNull(runningServers);
        // Each status path is made absolute and stripped of any trailing separator, then compared
        // case-insensitively with RootDirectory. A single stopped server, or one from another
        // root, fails the whole save, and nothing is written.
        if (runningServers.Any(status => status.State is not ServerState.Running
            || !string.Equals(System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(status.PortableRootPath ?? string.Empty)), _paths.RootDirectory, System.StringComparison.OrdinalIgnoreCase)))
        {
            throw new System.IO.InvalidDataException("An update handoff may contain only verified Running identities from this portable root.");
        }

        await _jsonStore.WriteAsync(_path, new ServiceUpdateHandoffManifest
        {
            PortableRootPath = _paths.RootDirectory,
            CreatedAtUtc = System.DateTimeOffset.UtcNow,
            RunningServers = runningServers.ToArray()
        }, cancellationToken).ConfigureAwait(false);
    }

    public async System.Threading.Tasks.Task<ServiceUpdateHandoffManifest?> ReadAsync(System.Threading.CancellationToken cancellationToken)
    {
        var manifest = await _jsonStore.ReadAsync<ServiceUpdateHandoffManifest>(_path, cancellationToken).ConfigureAwait(false);
        if (manifest is null)
            return null;
        // The version must be 1, the timestamp must be set and have a zero UTC offset, the root
        // must be fully qualified, and at most four servers may be listed. Whether the root is
        // this one is left to IsForCurrentRoot.
        if (manifest.SchemaVersion != 1 || manifest.CreatedAtUtc == default || manifest.CreatedAtUtc.Offset != System.TimeSpan.Zero
            || !System.IO.Path.IsPathFullyQualified(manifest.PortableRootPath) || manifest.RunningServers.Count > 4)
        {
            throw new System.IO.InvalidDataException("The Service update handoff manifest is invalid.");
        }

        return manifest;
    }

    public bool IsForCurrentRoot(ServiceUpdateHandoffManifest manifest)
        => string.Equals(
            System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(manifest.PortableRootPath)),
            _paths.RootDirectory,
            System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// File.Delete does nothing when the file is already absent.
    /// </summary>
    public void Delete() => System.IO.File.Delete(_path);
}
