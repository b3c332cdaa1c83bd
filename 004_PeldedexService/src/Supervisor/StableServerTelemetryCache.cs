/*
 * Caches the last telemetry sample for each profile Id and returns it only while the current
 * status still describes the same running process. Record stores a complete running status and
 * evicts the entry for any other state. TryGet checks the process Id, process start time and both
 * paths against the stored entry. On a match it returns a copy whose timing fields are recomputed
 * for the caller's sample time. The concurrent dictionary lets recording, reading and Remove run
 * from different threads without extra locking.
 */
using System;
using System.Collections.Concurrent;
using Peldedex.Core.Ipc;
using Peldedex.Core.Runtime;

namespace Peldedex.Service.Supervisor;

/// <summary>
/// Reuses the last complete telemetry sample for the same live process and installed
/// executable. Process IDs can be recycled, so the process start time and path
/// are part of the identity. Every read receipt is freshened so the client can
/// still detect a stalled service publication.
/// </summary>
internal sealed class StableServerTelemetryCache
{
    private readonly ConcurrentDictionary<Guid, Entry> _entries = new();

    public void Record(ServerStatus status, ServerTelemetryResult telemetry)
    {
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(telemetry);

        // Only a fully identified running status is cached. A stopped state, or a missing process
        // Id, start time or path, removes the previous entry so that a later process cannot be
        // served the old sample.
        if (status.State == ServerState.Running &&
            status.ProcessId.HasValue &&
            status.ProcessStartedAtUtc.HasValue &&
            !string.IsNullOrWhiteSpace(status.ExecutablePath) &&
            !string.IsNullOrWhiteSpace(status.PortableRootPath))
        {
            _entries[status.ProfileId] = new Entry(
                status.ProcessId.Value,
                status.ProcessStartedAtUtc.Value,
                status.ExecutablePath,
                status.PortableRootPath,
                telemetry);
        }
        else
        {
            _entries.TryRemove(status.ProfileId, out _);
        }
    }

    public bool TryGet(
        ServerStatus status,
        DateTimeOffset sampledAtUtc,
        out ServerTelemetryResult telemetry)
    {
        ArgumentNullException.ThrowIfNull(status);

        telemetry = null!;
        // Every identity field must match. Paths compare without regard to case, while the process
        // Id and start time must be exactly equal, so a recycled process Id with a new start time
        // misses the cache.
        if (status.State != ServerState.Running ||
            status.ProcessId is not { } processId ||
            status.ProcessStartedAtUtc is not { } startedAtUtc ||
            string.IsNullOrWhiteSpace(status.ExecutablePath) ||
            string.IsNullOrWhiteSpace(status.PortableRootPath) ||
            !_entries.TryGetValue(status.ProfileId, out var entry) ||
            entry.ProcessId != processId ||
            entry.ProcessStartedAtUtc != startedAtUtc ||
            !string.Equals(entry.ExecutablePath, status.ExecutablePath, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(entry.PortableRootPath, status.PortableRootPath, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Only the timing fields change. For a sample recorded 30 seconds ago, the copy reports
        // the new sample time and an uptime computed from the status at that instant, not the
        // values from 30 seconds earlier.
        telemetry = entry.Telemetry with
        {
            SampledAtUtc = sampledAtUtc,
            Uptime = status.GetUptime(sampledAtUtc),
            ProcessId = processId
        };
        return true;
    }

    public void Remove(Guid profileId) => _entries.TryRemove(profileId, out _);

    private sealed record Entry(
        int ProcessId,
        DateTimeOffset ProcessStartedAtUtc,
        string ExecutablePath,
        string PortableRootPath,
        ServerTelemetryResult Telemetry);
}
