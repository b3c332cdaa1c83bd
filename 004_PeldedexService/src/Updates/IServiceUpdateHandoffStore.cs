/*
 * Saves running servers' statuses for an update handoff and reads them back as a manifest, or
 * null. It checks that the manifest belongs to the current root, and Delete removes the stored
 * state.
 */
namespace Peldedex.Service.Updates;

using System.Diagnostics.CodeAnalysis;
using Peldedex.Core.Runtime;

/// <summary>Service-owned, process-bound operation state.</summary>
internal interface IServiceUpdateHandoffStore
{
    Task SaveAsync(IReadOnlyList<ServerStatus> runningServers, CancellationToken cancellationToken);
    Task<ServiceUpdateHandoffManifest?> ReadAsync(CancellationToken cancellationToken);
    bool IsForCurrentRoot(ServiceUpdateHandoffManifest manifest);
    void Delete();
}
