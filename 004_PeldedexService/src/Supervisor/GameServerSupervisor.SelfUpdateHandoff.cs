/*
 * Checks every configured profile before Peldedex replaces its own executable and collects a
 * status for each game server that a new Service process can take over, without stopping any game
 * process. Each configured profile is resolved to its runtime form. Profiles for which the
 * console-owner check returns true are skipped, as are servers that are authoritatively stopped.
 * Any running server whose stop input, redirected output, native log, state, launcher phase,
 * portable root or identity cannot be carried over throws. One throw abandons the whole handoff,
 * so the caller never gets a partial list.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;

namespace Peldedex.Service.Supervisor;

internal sealed partial class GameServerSupervisor : IAsyncDisposable
{
	/// <summary>
	/// Verifies the running game servers and collects their handoff statuses before
	/// Peldedex prepares its own executable replacement. The game processes themselves
	/// are left running.
	/// </summary>
	public async Task<IReadOnlyList<ServerStatus>> HandOffRunningServersForSelfUpdateAsync(
		CancellationToken cancellationToken)
	{
		// Holds only servers that passed every check, and is returned only if the loop finishes
		// without throwing.
		var handedOff =
			new List<ServerStatus>();

		foreach (var configuredProfile in
			await _profiles.ListAsync(cancellationToken)
				.ConfigureAwait(false))
		{
			var profile =
				await ResolveRuntimeProfileAsync(
					configuredProfile,
					cancellationToken)
					.ConfigureAwait(false);

			if (await RequireConsoleOwnerSafeToLeaveIfSelectedAsync(
				profile,
				cancellationToken)
				.ConfigureAwait(false))
			{
				continue;
			}

			var previousStatus =
				await GetSchemaV2InventoryUnderLifecycleAsync(
					profile,
					cancellationToken)
					.ConfigureAwait(false);

			// A stopped server has nothing to hand off, so it is left out rather than rejected.
			if (IsAuthoritativelyStopped(previousStatus))
				continue;

			var adapter =
				await ResolveSchemaV2RuntimeAsync(
					profile,
					cancellationToken)
					.ConfigureAwait(false);

			// With no compiled package the null-conditional chain yields null, so this check and
			// the two after it do not apply.
			if (adapter.CompiledPackageV2
				?.Manifest.Process.StopKind
				== GameAdapterStopKind.TerrariaStdinSaveExit)
			{
				throw new InvalidOperationException(
					"Stop Terraria normally before updating Peldedex. Its saving-stop input channel cannot be transferred to another Service process.");
			}

			if (adapter.CompiledPackageV2?.Manifest.Process.OutputCapture
				is not null)
			{
				throw new InvalidOperationException(
					"Stop this server normally before updating Peldedex. Its original redirected output cannot be transferred to another Service process.");
			}

			// The native log is read only when the package declares native file output, so a null
			// here means either no such output or a failed read.
			var nativeLog =
				adapter.CompiledPackageV2?.Manifest.Process.NativeFileOutput
				is null
					? null
					: await new NativeFileOutputRunStore(_paths)
						.TryReadAsync(
							adapter,
							previousStatus,
							cancellationToken)
						.ConfigureAwait(false);
			if (adapter.CompiledPackageV2?.Manifest.Process.NativeFileOutput
				is not null && nativeLog is null)
			{
				throw new InvalidOperationException(
					"Native game log recovery could not verify the original run files. Stop this server before updating Peldedex; existing game data was preserved.");
			}

			// State is checked after the transfer checks, so a server that cannot be transferred
			// reports that reason even if it is not running.
			if (previousStatus.State != ServerState.Running ||
				previousStatus.DesiredState
					!= DesiredServerState.Running)
			{
				throw new InvalidOperationException(
					$"Peldedex cannot prepare an update while {
						profile.DisplayName
					} is {
						previousStatus.State
							.ToString()
							.ToLowerInvariant()
					}.");
			}

			if (IsLauncherHandoffPackage(profile) &&
				IsWindRoseLauncherIdentity(
					profile,
					previousStatus))
			{
				throw new InvalidOperationException(
					$"Peldedex cannot prepare an update while {
						profile.DisplayName
					} is still handing off from its launcher to the stable game-server process. Wait for startup to finish, then retry.");
			}

			// The recorded root is made absolute and its trailing separator trimmed, then compared
			// ignoring case with this instance's root. A null recorded root skips this check.
			if (previousStatus.PortableRootPath is not null &&
				!string.Equals(
					Path.TrimEndingDirectorySeparator(
						Path.GetFullPath(
							previousStatus.PortableRootPath)),
					_paths.RootDirectory,
					StringComparison.OrdinalIgnoreCase))
			{
				throw new InvalidOperationException(
					$"Peldedex refused to hand off {
						profile.DisplayName
					} because its process belongs to a different portable root.");
			}

			// A status with no recorded root gets this instance's root here, so the verifier
			// checks it against the current install.
			var authenticatedStatus =
				previousStatus with
				{
					PortableRootPath =
						_paths.RootDirectory
				};
			var identityVerification =
				await _runningProcessVerifier
					.VerifyAsync(
						profile,
						authenticatedStatus,
						cancellationToken)
					.ConfigureAwait(false);
			if (!identityVerification.IsVerified)
			{
				throw new InvalidOperationException(
					$"Peldedex refused to hand off {
						profile.DisplayName
					} because its PID, start time, executable, or trusted package path could not be verified ({
						identityVerification.Failure
					}).");
			}

			// Marks the status as running and desired running, stamps the current time and clears
			// any earlier error.
			handedOff.Add(
				authenticatedStatus with
				{
					State = ServerState.Running,
					DesiredState =
						DesiredServerState.Running,
					UpdatedAtUtc = _time.GetUtcNow(),
					PortableRootPath =
						_paths.RootDirectory,
					LastError = null
				});
		}

		return handedOff;
	}
}
