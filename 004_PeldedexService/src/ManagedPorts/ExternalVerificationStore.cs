using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// Stores the outcome of the last external test of each server's ports: up to 16
/// endpoints, each a lower-case protocol and a port joined by a colon.
/// </summary>
internal sealed class ExternalVerificationStore
{
    private readonly PeldedexPaths paths;
    private readonly AtomicJsonStore json;
    private readonly SemaphoreSlim gate;
    /// <summary>
    /// Null until the first successful load. After that, reads come from here and the file is not
    /// read again.
    /// </summary>
    private Dictionary<Guid, Verification>? cache;
    /// <summary>
    /// Held in memory only, so the ordering of decisions starts afresh when the process restarts.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset> decidedAt = [];

    public ExternalVerificationStore(PeldedexPaths paths)
    {
        this.paths = paths;
        this.json = new AtomicJsonStore();
        gate = new SemaphoreSlim(1, 1);
    }

    private string FilePath => Path.Combine(paths.RemotePortalStateDirectory, "external-verified.json");

    /// <summary>
    /// Uses the enum member name in lower case, so renaming a NetworkProtocol member changes keys
    /// already stored.
    /// </summary>
    internal static string EndpointKey(NetworkProtocol protocol, int port) =>
        $"{protocol.ToString().ToLowerInvariant()}:{port}";

    /// <summary>
    /// Returns null both when the server has no entry and when the file could not be read.
    /// </summary>
    internal async Task<Verification?> GetAsync(Guid profileId, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            var all = await LoadUnderGateAsync(cancellationToken).ConfigureAwait(false);

            return all?.GetValueOrDefault(profileId);
        }
        finally
        {
            gate.Release();
        }
    }

    internal async Task SetAsync(Guid profileId, Verification? verification, DateTimeOffset decidedAtUtc, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            // A decision older than the last one applied for this server is dropped, so a
            // slow caller cannot undo a newer decision.
            if (decidedAt.TryGetValue(profileId, out var earlier) && decidedAtUtc < earlier)
            {
                return;
            }

            var all = await LoadUnderGateAsync(cancellationToken).ConfigureAwait(false);

            // The file could not be read. Writing now would replace it with only this entry, so
            // nothing is written and decidedAt is left unchanged.
            if (all is null)
            {
                return;
            }

            var current = all.GetValueOrDefault(profileId);

            // A check older than the stored one never replaces it.
            if (verification is not null && current is not null && verification.CheckedAtUtc < current.CheckedAtUtc)
            {
                return;
            }

            // Recorded before the no-change return, so a repeated identical decision still
            // advances the watermark.
            decidedAt[profileId] = decidedAtUtc;

            // Same is false when either side is null, so a new verification with no current entry
            // always gets written.
            if (verification is null ? current is null : Same(current, verification))
            {
                return;
            }

            // Works on a copy so the cache is swapped only after the write succeeds. If WriteAsync
            // throws, the cache still matches the file.
            var next = new Dictionary<Guid, Verification>(all);

            if (verification is null)
            {
                next.Remove(profileId);
            }
            else
            {
                next[profileId] = verification;
            }

            await json.WriteAsync(FilePath, new Document(1, next), cancellationToken).ConfigureAwait(false);
            cache = next;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Writes the entry only if what was read is still stored unchanged, so a test
    /// recorded meanwhile is not overwritten.
    /// </summary>
    internal async Task<bool> ReplaceIfUnchangedAsync(Guid profileId, Verification? expected, Verification? replacement, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);

        try
        {
            var all = await LoadUnderGateAsync(cancellationToken).ConfigureAwait(false);

            if (all is null || (expected is null ? all.ContainsKey(profileId) : !Same(all.GetValueOrDefault(profileId), expected)))
            {
                return false;
            }

            var next = new Dictionary<Guid, Verification>(all);

            if (replacement is null)
            {
                next.Remove(profileId);
            }
            else
            {
                next[profileId] = replacement;
            }

            await json.WriteAsync(FilePath, new Document(1, next), cancellationToken).ConfigureAwait(false);
            cache = next;

            return true;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Endpoints is an array, and record equality would compare it by reference. SequenceEqual
    /// compares its contents in order.
    /// </summary>
    private static bool Same(Verification? left, Verification? right) =>
        left is not null
            && right is not null
            && left.CheckedAtUtc == right.CheckedAtUtc
            && left.RecordedAtUtc == right.RecordedAtUtc
            && left.ProcessId == right.ProcessId
            && left.ProcessStartedAtUtc == right.ProcessStartedAtUtc
            && left.Endpoints.SequenceEqual(right.Endpoints);

    private async Task<Dictionary<Guid, Verification>?> LoadUnderGateAsync(CancellationToken cancellationToken)
    {
        if (cache is not null)
        {
            return cache;
        }

        try
        {
            var document = await json.ReadAsync<Document>(FilePath, cancellationToken).ConfigureAwait(false);

            // Any other schema version, or a missing Servers map, loads as empty. The next write
            // then replaces the file with version 1.
            cache = document is { SchemaVersion: 1, Servers: not null }
                ? document.Servers
                    // An entry whose endpoint list is empty or too long is dropped and the
                    // rest kept, so one bad entry does not hide the others.
                    .Where(pair => pair.Value is { Endpoints: { Length: > 0 and <= 16 } })
                    .ToDictionary(pair => pair.Key, pair => pair.Value)
                : [];

            return cache;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Nothing is cached, so the next call reads the file again.
            return null;
        }
        catch (Exception exception) when (exception is InvalidDataException or System.Text.Json.JsonException)
        {
            // An unparseable file is cached as empty, so it is not retried, and the next write
            // overwrites it.
            cache = [];

            return cache;
        }
    }

    internal sealed record Verification(
        DateTimeOffset CheckedAtUtc,
        string[] Endpoints,
        DateTimeOffset? RecordedAtUtc = null,
        int? ProcessId = null,
        DateTimeOffset? ProcessStartedAtUtc = null)
    {
        /// <summary>
        /// When the result was recorded, or when the check ran if that is not known.
        /// </summary>
        internal DateTimeOffset TestedAtUtc => RecordedAtUtc ?? CheckedAtUtc;

        /// <summary>
        /// True once the record names the game process it was confirmed for.
        /// </summary>
        internal bool IsBound => ProcessId is not null && ProcessStartedAtUtc is not null;
    }

    private sealed record Document(int SchemaVersion, Dictionary<Guid, Verification> Servers);
}
