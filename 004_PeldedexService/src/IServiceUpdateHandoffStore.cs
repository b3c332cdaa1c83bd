/*
 * Declares a store that takes running server statuses, reads back a handoff manifest, checks a
 * manifest against the current root, and deletes it.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Runtime;
using Peldedex.Core.Updates;

namespace Peldedex.Service;

internal interface IServiceUpdateHandoffStore
{
    Task SaveAsync(IReadOnlyList<ServerStatus> runningServers, CancellationToken cancellationToken);
    Task<ServiceUpdateHandoffManifest> ReadAsync(CancellationToken cancellationToken);
    bool IsForCurrentRoot(ServiceUpdateHandoffManifest manifest);
    void Delete();
}
