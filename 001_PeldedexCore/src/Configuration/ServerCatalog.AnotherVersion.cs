/*
 * Records the catalog schema version, whether initial provisioning finished, and the ordering of
 * profile IDs.
 */
namespace Peldedex.Core.Configuration;

public sealed record ServerCatalog
{
    public int SchemaVersion { get; init; } = 1;
    public bool InitialProvisioningCompleted { get; init; }
    public IReadOnlyList<Guid> ProfileOrder { get; init; } = Array.Empty<Guid>();
}
