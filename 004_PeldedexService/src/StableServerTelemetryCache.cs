/*
 * Caches the last telemetry sample for each profile and returns it only while the same server
 * process is still running. Record stores or clears a profile's entry based on the status it is
 * given. TryGet checks the current status against the stored process identity and refreshes the
 * fields that depend on time. Remove drops a profile outright.
 */
using System;
using System.Collections.Concurrent;
using Peldedex.Core.Ipc;
using Peldedex.Core.Runtime;

namespace Peldedex.Service;

internal sealed class StableServerTelemetryCache
{
    private readonly ConcurrentDictionary<Guid, Entry> _entries = new();

    public void Record(ServerStatus status, ServerTelemetryResult telemetry)
    {
        ArgumentNullException.ThrowIfNull(status);
        ArgumentNullException.ThrowIfNull(telemetry);

        // An entry is kept only when the status carries the full identity of the process: its id,
        // start time, executable path and root path. Any other status, such as a stopped server,
        // clears the profile's entry instead.
        if (status.State == ServerState.Running &&
            status.ProcessId is { } processId &&
            status.ProcessStartedAtUtc is { } processStartedAtUtc &&
            !string.IsNullOrWhiteSpace(status.ExecutablePath) &&
            !string.IsNullOrWhiteSpace(status.PortableRootPath))
        {
            _entries[status.ProfileId] = new Entry(
                processId,
                processStartedAtUtc,
                status.ExecutablePath,
                status.PortableRootPath,
                telemetry);
            return;
        }

        _entries.TryRemove(status.ProfileId, out _);
    }

    public bool TryGet(
        ServerStatus status,
        DateTimeOffset sampledAtUtc,
        out ServerTelemetryResult? telemetry)
    {
        ArgumentNullException.ThrowIfNull(status);
        telemetry = null;
        // A hit needs every identity field to match. A reused process id with a different start
        // time misses, and so do changed paths. Paths are compared ignoring case.
        if (status.State != ServerState.Running ||
            status.ProcessId is not { } processId ||
            status.ProcessStartedAtUtc is not { } processStartedAtUtc ||
            string.IsNullOrWhiteSpace(status.ExecutablePath) ||
            string.IsNullOrWhiteSpace(status.PortableRootPath) ||
            !_entries.TryGetValue(status.ProfileId, out var entry) ||
            entry.ProcessId != processId ||
            entry.ProcessStartedAtUtc != processStartedAtUtc ||
            !string.Equals(entry.ExecutablePath, status.ExecutablePath, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(entry.PortableRootPath, status.PortableRootPath, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The copy keeps the cached readings but restamps the sample time, uptime and process id,
        // so a hit never reports the original sample's time.
        telemetry = entry.Telemetry with
        {
            SampledAtUtc = sampledAtUtc,
            Uptime = status.GetUptime(sampledAtUtc),
            ProcessId = processId
        };
        return true;
    }

    public void Remove(Guid profileId)
    {
        _entries.TryRemove(profileId, out _);
    }

    private sealed record Entry(
        int ProcessId,
        DateTimeOffset ProcessStartedAtUtc,
        string ExecutablePath,
        string PortableRootPath,
        ServerTelemetryResult Telemetry);
}
