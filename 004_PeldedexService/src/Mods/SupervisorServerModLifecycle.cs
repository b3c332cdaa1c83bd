/*
 * Adapts the GameServerSupervisor and CoreKeeperBackupCoordinator to IServerModLifecycle. Mod code
 * can then query a profile's status and telemetry, start and stop it, take and restore world
 * backups, and run work while the server is stopped. Most members forward straight through.
 * StopAsync adds a check of the resulting state, and CreateWorldBackupAsync reduces the
 * coordinator's result to a backup id.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Runtime;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Games;
using Peldedex.Service.Supervisor;

namespace Peldedex.Service.Mods;

/// <summary>
/// The supervisor-backed <see cref="IServerModLifecycle"/>.
/// </summary>
internal sealed class SupervisorServerModLifecycle : IServerModLifecycle
{
    private readonly GameServerSupervisor supervisor;
    private readonly CoreKeeperBackupCoordinator backups;

    public SupervisorServerModLifecycle(
        GameServerSupervisor supervisor,
        CoreKeeperBackupCoordinator backups)
    {
        this.supervisor = supervisor;
        this.backups = backups;
    }

    /// <summary>
    /// A null admission is handed to the supervisor unchanged.
    /// </summary>
    public void SetStartAdmission(Func<ResolvedGameAdapterRuntimeProfile, CancellationToken, Task>? admission) =>
        supervisor.SetModStartAdmission(admission);

    public bool ShutdownRequested => supervisor.ShutdownRequested;

    public Task<ServerStatus> GetStatusAsync(Guid profileId, CancellationToken cancellationToken) =>
        supervisor.GetStatusAsync(profileId, cancellationToken);

    public Task<ServerTelemetryResult> GetTelemetryAsync(Guid profileId, CancellationToken cancellationToken) =>
        supervisor.GetTelemetrySnapshotAsync(profileId, cancellationToken);

    /// <summary>
    /// The server is always started with no transient password.
    /// </summary>
    public Task<ServerStatus> StartAsync(Guid profileId, CancellationToken cancellationToken) =>
        supervisor.StartAsync(profileId, transientPassword: null, cancellationToken);

    public async Task StopAsync(Guid profileId, CancellationToken cancellationToken)
    {
        // The stop is verified: any state other than Stopped, or a remaining process id, throws
        // even though the supervisor returned normally.
        ServerStatus status = await supervisor.StopAsync(profileId, cancellationToken).ConfigureAwait(false);

        if (status.State != ServerState.Stopped || status.ProcessId is not null)
        {
            throw new InvalidOperationException("The server did not stop.");
        }
    }

    public async Task<string> CreateWorldBackupAsync(Guid profileId, CancellationToken cancellationToken)
    {
        CreateServerBackupResult result = await backups
            .CreateAsync(profileId, cancellationToken)
            .ConfigureAwait(false);

        // Only the backup id is kept; callers pass it back to RestoreWorldBackupAsync.
        return result.Backup.BackupId;
    }

    /// <summary>
    /// The backup is restored into the same profile.
    /// </summary>
    public Task RestoreWorldBackupAsync(Guid profileId, string backupId, CancellationToken cancellationToken) =>
        backups.RestoreAsync(
            new RestoreServerBackupPayload(profileId, backupId),
            cancellationToken);

    /// <summary>
    /// The supervisor's callback takes two arguments; the first is discarded, and only the token
    /// reaches the caller's operation.
    /// </summary>
    public Task<T> ExecuteWhileStoppedAsync<T>(
        Guid profileId,
        Func<CancellationToken, Task<T>> operation,
        CancellationToken cancellationToken) =>
        supervisor.ExecuteServerOnlyWhileStoppedAsync(
            profileId,
            (_, token) => operation(token),
            cancellationToken);
}
