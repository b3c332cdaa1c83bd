/*
 * Profile-keyed server operations used by world rollback. They list and resolve servers, check
 * running state and online players, and send save commands. They also stop and start servers, list
 * processes running from the install, and restore while stopped.
 */
namespace Peldedex.Service.Backups;

// Process-affecting rollback delegates to the existing game-specific
// service operations instead of resolving root or PID natively.
internal interface IWorldRollbackServers
{
	Task<IReadOnlyList<Guid>> ListAsync(CancellationToken cancellationToken);
	Task<WorldRollbackTarget> ResolveAsync(Guid profileId, CancellationToken cancellationToken);
	Task<bool> IsRunningAsync(Guid profileId, CancellationToken cancellationToken);
	Task<int?> OnlinePlayersAsync(Guid profileId, CancellationToken cancellationToken);
	Task<bool> TrySendSaveCommandsAsync(Guid profileId, IReadOnlyList<string> commands, CancellationToken cancellationToken);
	/// <summary>
	/// Runs the operation under the implementation's exclusivity and also takes a fallback value of
	/// the same type.
	/// </summary>
	Task<T> TryRunExclusiveAsync<T>(Func<CancellationToken, Task<T>> operation, T busy, CancellationToken cancellationToken);
	Task StopAsync(Guid profileId, CancellationToken cancellationToken);
	Task StartAsync(Guid profileId, CancellationToken cancellationToken);
	Task<IReadOnlyList<string>> RunningInstallProcessesAsync(Guid profileId, CancellationToken cancellationToken);
	/// <summary>
	/// Takes the restore step plus two parameterless callbacks named for the safety backup and
	/// apply stages, and returns a string.
	/// </summary>
	Task<string> RestoreWhileStoppedAsync(Guid profileId, Func<CancellationToken, Task> apply, Action beforeSafetyBackup, Action beforeApply, CancellationToken cancellationToken);
}
