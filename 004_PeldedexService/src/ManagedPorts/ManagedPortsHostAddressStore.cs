/*
 * Keeps, for each router address, the last host IPv4 recorded for it in a versioned JSON file
 * under the data directory. A single-slot semaphore serializes every read and write on an
 * instance, so the read-compare-write in SetAsync cannot interleave with another call. Malformed
 * JSON, another schema version or missing Addresses all read as an empty map.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Service.ManagedPorts;

// Remembers the host address recorded for each router.
internal sealed class ManagedPortsHostAddressStore
{
    private readonly PeldedexPaths paths;
    private readonly AtomicJsonStore json;
    private readonly SemaphoreSlim gate;

    public ManagedPortsHostAddressStore(PeldedexPaths paths)
    {
        this.paths = paths;
        json = new();
        gate = new(1, 1);
    }

    internal string FilePath => Path.Combine(paths.DataDirectory, "ManagedPorts", "host-address.json");

    internal async Task<string?> GetAsync(string routerAddress, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // Returns null when the router has no recorded address.
            return (await ReadAsync(cancellationToken).ConfigureAwait(false)).GetValueOrDefault(routerAddress);
        }
        finally
        {
            gate.Release();
        }
    }

    internal async Task SetAsync(string routerAddress, string ipv4, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            var addresses = await ReadAsync(cancellationToken).ConfigureAwait(false);

            // Skips the write when the value is unchanged, so repeated calls with the same address
            // leave the file untouched.
            if (addresses.TryGetValue(routerAddress, out var recorded) && recorded == ipv4)
                return;

            addresses[routerAddress] = ipv4;
            // The caller's token is not passed, so once the map has changed a cancellation cannot
            // stop it being written; the whole map is saved with schema version 1.
            await json.WriteAsync(FilePath, new Document(1, addresses), CancellationToken.None).ConfigureAwait(false);
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<Dictionary<string, string>> ReadAsync(CancellationToken cancellationToken)
    {
        try
        {
            var document = await json.ReadAsync<Document>(FilePath, cancellationToken).ConfigureAwait(false);

            // Keys compare ordinally, so router addresses differing only in case are separate
            // entries.
            return document is { SchemaVersion: 1 } && document.Addresses is { } addresses
                ? new(addresses, StringComparer.Ordinal)
                : new(StringComparer.Ordinal);
        }
        catch (System.Text.Json.JsonException)
        {
            // The next SetAsync then overwrites the malformed file with a fresh map holding only
            // its own entry.
            return new(StringComparer.Ordinal);
        }
    }

    private sealed record Document(int SchemaVersion, Dictionary<string, string> Addresses);
}
