/*
 * Persists each profile's latest ServerStatus as JSON, and keeps in a separate observation file
 * the latest UTC time the server was seen Running. SaveAsync reads the previous status and
 * observation, advances the observation if needed, then writes the new status; the readers compute
 * their answers from the same two files. All three public methods take a per-profile SemaphoreSlim
 * keyed by the full status path, so operations on one profile run one at a time within this
 * process. Files that fail validation raise InvalidDataException instead of being skipped.
 */
using System.Collections.Concurrent;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;

namespace Peldedex.Core.Persistence;

public sealed class ServerRuntimeStateStore
{
    /// <summary>
    /// Static, so every store instance in the process shares one lock per profile. Keys compare
    /// case-insensitively on Windows, where paths that differ only in case name the same file.
    /// Under a race GetOrAdd may run the factory more than once, but all callers receive the single
    /// stored semaphore.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> ObservationLocks = new(
        OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
    private readonly AtomicJsonStore _jsonStore;
    private readonly PeldedexPaths _paths;

    public ServerRuntimeStateStore(PeldedexPaths paths, AtomicJsonStore? jsonStore = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _jsonStore = jsonStore ?? new AtomicJsonStore();
    }

    /// <summary>
    /// Persists the current session and, when the previous or current status is Running, its UTC observation.
    /// Both writes use the same per-profile lock as <see cref="GetLastRunningAtUtcAsync"/>,
    /// so readers cannot combine two snapshots or see one write without the other.
    /// </summary>
    public async Task SaveAsync(ServerStatus status, CancellationToken cancellationToken = default)
    {
        // Validation runs before the lock is taken, so an invalid status throws without touching
        // either file.
        ServerStatusValidator.ValidateAndThrow(status);

        string fullPath = Path.GetFullPath(_paths.GetServerRuntimeStatePath(status.ProfileId));
        SemaphoreSlim observationLock = ObservationLocks.GetOrAdd(fullPath, static _ => new SemaphoreSlim(1, 1));
        await observationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ServerStatus? previous = await ReadStatusAsync(status.ProfileId, cancellationToken).ConfigureAwait(false);
            RunningObservation? observation = await ReadObservationAsync(status.ProfileId, cancellationToken).ConfigureAwait(false);
            // latest becomes the newest of three candidates: the stored observation, the previous
            // status's UpdatedAtUtc if it was Running, and the new status's UpdatedAtUtc if it is
            // Running. For example, an observation of 10:00, a previous Running status at 10:05
            // and a new Stopped status at 10:10 give 10:05, so leaving Running still records when
            // Running was last seen.
            DateTimeOffset? latest = observation?.LastRunningAtUtc;

            if (previous is not null && previous.State == ServerState.Running &&
                (latest is null || previous.UpdatedAtUtc > latest.Value))
            {
                latest = previous.UpdatedAtUtc;
            }

            if (status.State == ServerState.Running &&
                (latest is null || status.UpdatedAtUtc > latest.Value))
            {
                latest = status.UpdatedAtUtc;
            }

            // The observation is rewritten only when its value changed, and it is written before
            // the status. A non-UTC timestamp throws at this point, before the status is written,
            // so neither file changes.
            if (latest is { } start && observation?.LastRunningAtUtc != start)
            {
                RequireUtcObservation(start);
                await _jsonStore.WriteAsync(
                    ObservationPath(status.ProfileId),
                    new RunningObservation { ProfileId = status.ProfileId, LastRunningAtUtc = start },
                    cancellationToken).ConfigureAwait(false);
            }

            await _jsonStore.WriteAsync(fullPath, status, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            observationLock.Release();
        }
    }

    public async Task<ServerStatus?> GetAsync(Guid profileId, CancellationToken cancellationToken = default)
    {
        string fullPath = Path.GetFullPath(_paths.GetServerRuntimeStatePath(profileId));
        SemaphoreSlim observationLock = ObservationLocks.GetOrAdd(fullPath, static _ => new SemaphoreSlim(1, 1));
        await observationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await ReadStatusAsync(profileId, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            observationLock.Release();
        }
    }

    /// <summary>
    /// Gets the persisted UTC first-observation lower bound for a profile's latest running window.
    /// Treat this value as a freshness-window lower bound only, never as the server's actual start time.
    /// </summary>
    public async Task<DateTimeOffset?> GetLastRunningAtUtcAsync(Guid profileId, CancellationToken cancellationToken = default)
    {
        string fullPath = Path.GetFullPath(_paths.GetServerRuntimeStatePath(profileId));
        SemaphoreSlim observationLock = ObservationLocks.GetOrAdd(fullPath, static _ => new SemaphoreSlim(1, 1));
        await observationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            ServerStatus? status = await ReadStatusAsync(profileId, cancellationToken).ConfigureAwait(false);
            // With no status file the result is null, even if an observation file remains.
            if (status is null)
            {
                return null;
            }

            RunningObservation? observation = await ReadObservationAsync(profileId, cancellationToken).ConfigureAwait(false);
            DateTimeOffset? earliest = observation?.LastRunningAtUtc;

            // While the server is Running, the lower bound cannot predate the session that moved to Running.
            if (status.State == ServerState.Running &&
                (earliest is null || status.UpdatedAtUtc > earliest.Value))
            {
                earliest = status.UpdatedAtUtc;
            }

            // This check is repeated because earliest may now come from status.UpdatedAtUtc rather
            // than from the already-checked observation.
            if (earliest is { } start)
            {
                RequireUtcObservation(start);
            }

            return earliest;
        }
        finally
        {
            observationLock.Release();
        }
    }

    /// <summary>
    /// Takes no lock itself; every caller already holds the profile's semaphore.
    /// </summary>
    private async Task<ServerStatus?> ReadStatusAsync(Guid profileId, CancellationToken cancellationToken)
    {
        ServerStatus? status = await _jsonStore.ReadAsync<ServerStatus>(_paths.GetServerRuntimeStatePath(profileId), cancellationToken)
            .ConfigureAwait(false);
        if (status is null) return null;

        ServerStatusValidator.ValidateAndThrow(status);
        // A file whose stored ProfileId differs from the GUID in its file name is treated as
        // corrupt, rather than being returned for the wrong profile.
        if (status.ProfileId != profileId)
        {
            throw new InvalidDataException("The runtime profile ID does not match its file name.");
        }

        return status;
    }

    /// <summary>
    /// ReadObservationAsync accepts only SchemaVersion 1, and only with a ProfileId equal to the
    /// requested one.
    /// </summary>
    private sealed record RunningObservation
    {
        public int SchemaVersion { get; init; } = 1;
        public Guid ProfileId { get; init; }
        public DateTimeOffset LastRunningAtUtc { get; init; }
    }

    private string ObservationPath(Guid profileId)
    {
        // The observation is kept under Data\Servers\{id}, apart from the status file in
        // Data\State\Servers. The path is checked with EnsurePlainPath against RootDirectory
        // before any read or write uses it.
        string directory = Path.Combine(_paths.DataDirectory, "Servers", profileId.ToString("D"));
        string fullPath = Path.Combine(directory, "last-running-observation.v1.json");
        Peldedex.Core.Diagnostics.OwnedArtifactRetention.EnsurePlainPath(_paths.RootDirectory, fullPath);
        return fullPath;
    }

    private async Task<RunningObservation?> ReadObservationAsync(Guid profileId, CancellationToken cancellationToken)
    {
        string path = ObservationPath(profileId);
        try
        {
            FileAttributes attributes = File.GetAttributes(path);
            var file = new FileInfo(path);
            // The || short-circuits, so Length is read only for entries that are neither
            // directories nor reparse points. Sizes below 2 bytes or above 1024 bytes are rejected
            // before any JSON parsing.
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 ||
                file.Length is < 2 or > 1024)
            {
                throw new InvalidDataException("The running observation is not a bounded ordinary file.");
            }
        }
        catch (FileNotFoundException)
        {
            // A missing file or missing profile directory means no observation has been recorded
            // yet.
            return null;
        }
        catch (DirectoryNotFoundException)
        {
            return null;
        }

        // A null result after the file passed the checks above is treated as corrupt, as the
        // message says, not as a missing observation.
        RunningObservation value = await _jsonStore.ReadAsync<RunningObservation>(path, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The running observation disappeared during its read.");
        if (value.SchemaVersion != 1 || value.ProfileId != profileId)
        {
            throw new InvalidDataException("The running observation schema or profile is invalid.");
        }
        RequireUtcObservation(value.LastRunningAtUtc);
        return value;
    }

    private static void RequireUtcObservation(DateTimeOffset value)
    {
        // The offset must be exactly zero, so a value with offset +02:00 throws even when it
        // denotes the same instant as a UTC value.
        if (value == default || value.Offset != TimeSpan.Zero)
        {
            throw new InvalidDataException("The running observation requires a non-default UTC timestamp.");
        }
    }
}
