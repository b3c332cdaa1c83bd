/*
 * Adapts the profile store, runtime state store, runtime profile resolver, supervisor and backup
 * coordinator to the world rollback server interface. Most lookups go through ResolveRuntimeAsync,
 * which loads a profile and resolves its compiled package. That package's manifest decides the
 * rollback target, the allowed save commands, how they are delivered and the install folder. Save
 * commands go only to a process whose runtime state is Running with a process id. Exclusive runs
 * and restores are handed straight to the backup coordinator.
 */
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Games;
using Peldedex.Service.SelfUpdate;
using Peldedex.Service.Supervisor;
using System.Text;

namespace Peldedex.Service.Backups;

internal sealed class SupervisorWorldRollbackServers : IWorldRollbackServers
{
    /// <summary>
    /// Caps the whole save-command send through a linked token, and is also passed on to the TCP
    /// console sender.
    /// </summary>
    internal static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(15);

    private PeldedexPaths _paths;
    private ServerProfileStore _profileStore;
    private ServerRuntimeStateStore _runtimeStore;
    private GameAdapterRuntimeProfileResolver _runtimeProfileResolver;
    private GameServerSupervisor _supervisor;
    private CoreKeeperBackupCoordinator _backups;

    public SupervisorWorldRollbackServers(PeldedexPaths paths, ServerProfileStore profileStore, ServerRuntimeStateStore runtimeStore, GameAdapterRuntimeProfileResolver runtimeProfileResolver, GameServerSupervisor supervisor, CoreKeeperBackupCoordinator backups)
    {
        _paths = paths;
        _profileStore = profileStore;
        _runtimeStore = runtimeStore;
        _runtimeProfileResolver = runtimeProfileResolver;
        _supervisor = supervisor;
        _backups = backups;
    }

    public async Task<IReadOnlyList<Guid>> ListAsync(CancellationToken cancellationToken)
    {
        IReadOnlyList<ServerProfile> profiles = await _profileStore.ListAsync(cancellationToken).ConfigureAwait(false);
        return profiles.Select(profile => profile.Id).ToArray();
    }

    public async Task<WorldRollbackTarget?> ResolveAsync(Guid profileId, CancellationToken cancellationToken)
    {
        ResolvedGameAdapterRuntimeProfile? resolved = await ResolveRuntimeAsync(profileId, cancellationToken).ConfigureAwait(false);
        // A target exists only when the package supports rollback, declares live rollback and has
        // exactly one save root; the list pattern rejects zero or several roots.
        if (WorldRollbackCoordinator.PackageSupports(resolved?.CompiledPackageV2?.Manifest)
            && resolved!.CompiledPackageV2!.Manifest.SaveData is { LiveRollback: { } rollback, Roots: [var root] })
        {
            // "{profile-id}" is replaced by the hyphenated id form, so "worlds/{profile-id}"
            // becomes "worlds/" plus the 36-character id before it is resolved against the root.
            var worldPath = _paths.ResolveRootRelative(root.RelativePath.Replace("{profile-id}", profileId.ToString("D"), StringComparison.Ordinal));
            return new WorldRollbackTarget(
                profileId,
                resolved.Profile.DisplayName,
                rollback,
                worldPath,
                WorldRollbackSelection.For(root, rollback),
                WorldRollbackCoordinator.PackageCountsPlayers(resolved.CompiledPackageV2.Manifest.Players));
        }

        return null;
    }

    public async Task<bool> IsRunningAsync(Guid profileId, CancellationToken cancellationToken)
    {
        ServerStatus? status = await _runtimeStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
        // A Running state with a null process id still counts as not running.
        return status is { State: ServerState.Running, ProcessId: not null };
    }

    public async Task<int?> OnlinePlayersAsync(Guid profileId, CancellationToken cancellationToken)
    {
        PlayerActivitySnapshot? activity = (await _supervisor.GetTelemetrySnapshotAsync(profileId, cancellationToken).ConfigureAwait(false)).PlayerActivity;
        // Null whenever telemetry has no activity, marks it unreliable, or gives no count.
        return activity is { IsReliable: true, OnlineCount: int online } ? online : null;
    }

    public async Task<bool> TrySendSaveCommandsAsync(Guid profileId, IReadOnlyList<string> commands, CancellationToken cancellationToken)
    {
        // The token fires on caller cancellation or after SendTimeout, whichever comes first; the
        // finally block disposes it.
        var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            deadline.CancelAfter(SendTimeout);
            ResolvedGameAdapterRuntimeProfile? resolved = await ResolveRuntimeAsync(profileId, deadline.Token).ConfigureAwait(false);
            GameAdapterPackageV2Manifest? manifest = resolved?.CompiledPackageV2?.Manifest;
            IReadOnlyList<string>? signed = manifest?.SaveData.LiveRollback?.SaveCommands;

            // The caller's commands must match the manifest's list exactly, in order and
            // case-sensitively; otherwise nothing is sent. Only the manifest's own list is sent
            // after that.
            if (manifest is null || signed is null || !signed.SequenceEqual(commands, StringComparer.Ordinal))
            {
                return false;
            }

            ServerStatus? status = await _runtimeStore.GetAsync(profileId, deadline.Token).ConfigureAwait(false);
            // The stdin channel is keyed by this process id, so a non-running server or a missing
            // id ends the send.
            if (status is not { State: ServerState.Running, ProcessId: int processId })
            {
                return false;
            }

            GameAdapterProcessDefinition process = manifest.Process;

            try
            {
                switch (process.StopKind)
                {
                    case GameAdapterStopKind.StdinCommandSaveExit:
                        {
                            if (process.StdinCommandStop is { } stop)
                            {
                                // With CrLf and the command "save", the bytes written are
                                // "save\r\n", six ASCII bytes.
                                var newline = stop.LineEnding == GameAdapterLineEnding.CrLf ? "\r\n" : "\n";
                                foreach (var command in signed)
                                {
                                    // Sending stops at the first failed write, so commands written
                                    // before it have already gone out.
                                    if (!await GameStdinStopChannels.TryWriteLineAsync(processId, Encoding.ASCII.GetBytes(command + newline), deadline.Token).ConfigureAwait(false))
                                    {
                                        return false;
                                    }
                                }

                                return true;
                            }
                        }

                        // Reached when the stop kind is stdin but no stdin stop settings exist; it
                        // falls through to return false.
                        break;
                    case GameAdapterStopKind.TcpConsoleCommandSaveExit:
                        {
                            // The console port is looked up in the profile's network ports by the
                            // manifest's port id; an unknown id sends nothing.
                            if (process.TcpConsoleStop is { } console && resolved!.Profile.Network.Ports.TryGetValue(console.PortId, out var port))
                            {
                                string? password;
                                // A named password setting must exist in the profile's game
                                // settings. If it is missing, the InvalidDataException is not
                                // caught here and reaches the caller.
                                if (console.PasswordSettingId is { } passwordSettingId)
                                {
                                    if (resolved.Profile.GameSettings.TryGetValue(passwordSettingId, out string? resolvedPassword))
                                    {
                                        password = resolvedPassword;
                                    }
                                    else
                                    {
                                        throw new System.IO.InvalidDataException("The signed console password is not in the server profile.");
                                    }
                                }
                                else
                                {
                                    password = null;
                                }

                                return await WindowsGameProcessStopper.TrySendTcpConsoleCommandLinesAsync(port, password, console, signed, SendTimeout, deadline.Token).ConfigureAwait(false);
                            }
                        }

                        break;
                }

                // Any other stop kind cannot carry save commands, so it reports false.
                return false;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return false;
            }
        }
        finally
        {
            deadline?.Dispose();
        }
    }

    public Task<T?> TryRunExclusiveAsync<T>(Func<CancellationToken, Task<T>> operation, T busy, CancellationToken cancellationToken)
        => _backups.TryRunExclusiveAsync(operation, busy, cancellationToken);

    public async Task StopAsync(Guid profileId, CancellationToken cancellationToken)
    {
        ServerStatus status = await _supervisor.StopAsync(profileId, cancellationToken).ConfigureAwait(false);
        // Both checks must hold: a Stopped state that still has a process id also throws, which
        // keeps the rollback from going ahead.
        if (status.State is not ServerState.Stopped || status.ProcessId is not null)
        {
            throw new InvalidOperationException("The server did not stop, so nothing was rolled back.");
        }
    }

    public async Task StartAsync(Guid profileId, CancellationToken cancellationToken)
        => await _supervisor.StartAsync(profileId, (string?)null, cancellationToken).ConfigureAwait(false);

    public async Task<IReadOnlyList<string>> RunningInstallProcessesAsync(Guid profileId, CancellationToken cancellationToken)
    {
        // Throws when the profile is missing or its runtime profile cannot be resolved.
        ResolvedGameAdapterRuntimeProfile resolved = await ResolveRuntimeAsync(profileId, cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidOperationException("Peldedex could not read this server's game package to check that it has stopped.");

        // Lists what InstallFolderProcesses finds running under the game's install folder.
        return InstallFolderProcesses.RunningUnder(InstallFolderOf(_paths, resolved));
    }

    internal static string InstallFolderOf(PeldedexPaths paths, ResolvedGameAdapterRuntimeProfile resolved)
    {
        // Throws unless a compiled package manifest was resolved.
        GameAdapterPackageV2Manifest manifest = resolved.CompiledPackageV2?.Manifest
            ?? throw new System.IO.InvalidDataException("Exact signed package absent.");

        // A non-empty install directory wins. Otherwise the executable's folder is used:
        // "game/bin/server.exe" becomes "game\bin" on Windows after the separator swap, which
        // GetDirectoryName needs. A null folder throws.
        var declared = manifest.Distribution.InstallDirectoryRelativePath is { Length: > 0 } directory
            ? directory
            : System.IO.Path.GetDirectoryName(manifest.Launch.ExecutableRelativePath.Replace('/', System.IO.Path.DirectorySeparatorChar))
                ?? throw new System.IO.InvalidDataException("The signed package names no game folder.");

        // Backslashes go back to '/', so "game\bin" becomes "game/bin" before the placeholder is
        // replaced and the path is resolved.
        return paths.ResolveRootRelative(declared.Replace('\\', '/').Replace("{profile-id}", resolved.Profile.Id.ToString("D"), StringComparison.Ordinal));
    }

    /// <summary>
    /// Wraps apply into the coordinator's two-argument callback, discarding its first argument. The
    /// coordinator takes the token before the two optional hooks.
    /// </summary>
    public Task<string> RestoreWhileStoppedAsync(
        Guid profileId,
        Func<CancellationToken, Task> apply,
        Action? beforeSafetyBackup,
        Action? beforeApply,
        CancellationToken cancellationToken)
        => _backups.RestoreRollbackPointAsync(
        profileId,
        (_, token) => apply(token),
        cancellationToken,
        beforeSafetyBackup,
        beforeApply);

    /// <summary>
    /// Null when the profile does not exist; otherwise whatever the resolver returns, which may
    /// also be null.
    /// </summary>
    private async Task<ResolvedGameAdapterRuntimeProfile?> ResolveRuntimeAsync(Guid profileId, CancellationToken cancellationToken)
    {
        ServerProfile? loaded = await _profileStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
        return loaded is null ? null : await _runtimeProfileResolver.ResolveAsync(loaded, cancellationToken).ConfigureAwait(false);
    }
}
