using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// The NAT-PMP/PCP mappings this PC holds, kept on disk because neither protocol lists a
/// gateway's mappings back: the store is the driver's only read of what it put in place.
/// </summary>
internal sealed class PortMappingLeaseStore
{
    private readonly PeldedexPaths paths;
    private readonly AtomicJsonStore json = new();
    /// <summary>Serializes each read-modify-write.</summary>
    private readonly SemaphoreSlim gate = new(1, 1);

    public PortMappingLeaseStore(PeldedexPaths paths)
    {
        this.paths = paths;
    }

    internal string FilePath => Path.Combine(paths.DataDirectory, "ManagedPorts", "port-mapping-leases.json");

    /// <summary>One mapping on a gateway is one protocol and port, whatever address or generation made it.</summary>
    internal static bool Same(PortMappingLease left, PortMappingLease right) =>
        string.Equals(left.Gateway, right.Gateway, StringComparison.Ordinal)
        && left.Protocol == right.Protocol
        && left.Port == right.Port;

    internal async Task<IReadOnlyList<PortMappingLease>> ForGatewayAsync(string gateway, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return (await ReadAsync(cancellationToken).ConfigureAwait(false))
                .Where(lease => string.Equals(lease.Gateway, gateway, StringComparison.Ordinal))
                .ToArray();
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Drops every lease <paramref name="remove"/> matches, then adds <paramref name="add"/>, in one write.</summary>
    internal async Task ChangeAsync(
        Func<PortMappingLease, bool> remove,
        IReadOnlyList<PortMappingLease> add,
        CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            List<PortMappingLease> leases = await ReadAsync(cancellationToken).ConfigureAwait(false);
            int before = leases.Count;
            leases.RemoveAll(lease => remove(lease));
            if (leases.Count == before && add.Count == 0)
                return;

            leases.AddRange(add);
            await json.WriteAsync(FilePath, new Document(1, leases), CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<List<PortMappingLease>> ReadAsync(CancellationToken cancellationToken)
    {
        try
        {
            Document? document = await json.ReadAsync<Document>(FilePath, cancellationToken).ConfigureAwait(false);
            return document is { SchemaVersion: 1, Leases: { } leases } ? [.. leases] : [];
        }
        catch (System.Text.Json.JsonException)
        {
            return [];
        }
    }

    private sealed record Document(int SchemaVersion, List<PortMappingLease>? Leases);
}
