/*
 * Update handoff data persisted by ServiceUpdateHandoffStore: the portable root path, UTC creation
 * time and running server statuses. The schema version defaults to 1 and the server list to empty.
 */
using Peldedex.Core.Runtime;

namespace Peldedex.Service;

/// <summary>
/// One-shot, current-root release handoff.
/// </summary>
internal sealed record ServiceUpdateHandoffManifest
{
    public int SchemaVersion { get; init; } = 1;
    public required string PortableRootPath { get; init; }
    public required System.DateTimeOffset CreatedAtUtc { get; init; }
    public System.Collections.Generic.IReadOnlyList<ServerStatus> RunningServers { get; init; }
        = System.Array.Empty<ServerStatus>();
}
