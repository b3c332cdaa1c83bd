/*
 * Decides which server profiles can show a message to their players and sends that message through
 * the game's own console. Whether a server can warn depends only on its resolved package declaring
 * a player message definition; whether a send happens also needs a running process and a stop kind
 * that carries a console. Listing and state checks treat a package that cannot be read as unable
 * to warn. Sending resolves the profile, reads the runtime status and writes one line under a
 * single timeout, returning false instead of throwing whenever the message cannot go out.
 */
using System.Text;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Notifications;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Supervisor;

namespace Peldedex.Service.Notifications;

/// <summary>
/// The game-backed <see cref="IPlayerWarningServers"/>: a server can be warned when its signed
/// package declares a player message, which goes out on the console its stop kind carries.
/// </summary>
internal sealed class GamePlayerWarningServers : IPlayerWarningServers
{
    /// <summary>
    /// One limit serves twice: as the deadline for the whole TrySendAsync and as the timeout handed
    /// to the TCP console send.
    /// </summary>
    internal static readonly TimeSpan SendTimeout = TimeSpan.FromSeconds(15);

    private readonly ServerProfileStore _profileStore;
    private readonly ServerRuntimeStateStore _runtimeStore;
    private readonly GameAdapterRuntimeProfileResolver _runtimeProfileResolver;
    private readonly GameServerSupervisor _supervisor;

    public GamePlayerWarningServers(ServerProfileStore profileStore, ServerRuntimeStateStore runtimeStore, GameAdapterRuntimeProfileResolver runtimeProfileResolver, GameServerSupervisor supervisor)
    {
        _profileStore = profileStore;
        _runtimeStore = runtimeStore;
        _runtimeProfileResolver = runtimeProfileResolver;
        _supervisor = supervisor;
    }

    public async Task<IReadOnlyList<PlayerWarningServer>> ListAsync(CancellationToken cancellationToken)
    {
        var servers = new List<PlayerWarningServer>();
        // Every stored profile gets an entry, even one whose package cannot be read, so the list
        // always shows all servers.
        foreach (var profile in await _profileStore.ListAsync(cancellationToken).ConfigureAwait(false))
        {
            var process = await TryReadProcessAsync(profile, cancellationToken).ConfigureAwait(false);
            var canWarn = process?.PlayerMessage is not null;
            servers.Add(new PlayerWarningServer(
                profile.Id,
                profile.DisplayName,
                profile.Package.DisplayName,
                canWarn,
                process is null
                    ? PlayerWarningPlan.ServerDetailUnreadable
                    : canWarn ? PlayerWarningPlan.ServerDetailCanWarn : PlayerWarningPlan.ServerDetailCannotWarn));
        }

        return servers;
    }

    /// <summary>
    /// False when the profile is unknown or its package cannot be read or lacks a player message
    /// definition.
    /// </summary>
    public async Task<bool> CanWarnAsync(Guid profileId, CancellationToken cancellationToken) =>
        await _profileStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false) is { } profile
        && (await TryReadProcessAsync(profile, cancellationToken).ConfigureAwait(false))?.PlayerMessage is not null;

    public async Task<PlayerWarningServerState> GetStateAsync(Guid profileId, CancellationToken cancellationToken)
    {
        if (await _profileStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false) is not { } profile)
        {
            // An unknown profile reports every flag false and zero players.
            return new PlayerWarningServerState(false, false, false, 0, false);
        }

        var canWarn = (await TryReadProcessAsync(profile, cancellationToken).ConfigureAwait(false))?.PlayerMessage is not null;
        var status = await _runtimeStore.GetAsync(profileId, cancellationToken).ConfigureAwait(false);
        // A server counts as running only with state Running and a recorded process id; otherwise
        // it reports not running with no player count.
        if (status is not { State: ServerState.Running, ProcessId: not null })
        {
            return new PlayerWarningServerState(true, canWarn, false, 0, false);
        }

        // An unreliable count is reported as unknown, never as zero players.
        var activity = (await _supervisor.GetTelemetrySnapshotAsync(profileId, cancellationToken).ConfigureAwait(false)).PlayerActivity;
        return activity is { IsReliable: true, OnlineCount: int online }
            ? new PlayerWarningServerState(true, canWarn, true, online, true)
            : new PlayerWarningServerState(true, canWarn, true, 0, false);
    }

    /// <summary>
    /// The line is the package's command prefix, the message and its optional suffix. Only the
    /// stdin and TCP console stop kinds carry it; any other kind, a missing definition or a
    /// server without a process sends nothing and returns false.
    /// </summary>
    public async Task<bool> TrySendAsync(Guid profileId, string message, CancellationToken cancellationToken)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The cap covers profile resolution, the status read and the send together.
        deadline.CancelAfter(SendTimeout);
        try
        {
            if (await _profileStore.GetAsync(profileId, deadline.Token).ConfigureAwait(false) is not { } profile)
            {
                return false;
            }

            // Unlike the listing methods, this resolution is not wrapped, so a package read
            // failure other than the timeout reaches the caller.
            var resolved = await _runtimeProfileResolver.ResolveAsync(profile, deadline.Token).ConfigureAwait(false);
            var process = resolved.CompiledPackageV2?.Manifest.Process;
            if (process?.PlayerMessage is not { } definition)
            {
                return false;
            }

            var status = await _runtimeStore.GetAsync(profileId, deadline.Token).ConfigureAwait(false);
            if (status is not { State: ServerState.Running, ProcessId: int processId })
            {
                return false;
            }

            // The line is built with no separator added; for example, prefix "say ", message
            // "Restart soon" and an empty suffix give "say Restart soon".
            var line = definition.CommandPrefix + message + definition.CommandSuffix;
            switch (process.StopKind)
            {
                case GameAdapterStopKind.StdinCommandSaveExit when process.StdinCommandStop is { } stop:
                    var newline = stop.LineEnding == GameAdapterLineEnding.CrLf ? "\r\n" : "\n";
                    // Encoding.ASCII writes each character outside ASCII as '?'.
                    return await GameStdinStopChannels.TryWriteLineAsync(processId, Encoding.ASCII.GetBytes(line + newline), deadline.Token).ConfigureAwait(false);
                // The TCP branch needs the console's port id in the profile's ports; without it
                // the default case returns false.
                case GameAdapterStopKind.TcpConsoleCommandSaveExit when process.TcpConsoleStop is { } console
                    && resolved.Profile.Network.Ports.TryGetValue(console.PortId, out var port):
                    string? password = null;
                    // A console with no password setting sends a null password, but a named
                    // setting that the profile lacks stops the send.
                    if (console.PasswordSettingId is { } passwordSettingId
                        && !resolved.Profile.GameSettings.TryGetValue(passwordSettingId, out password))
                    {
                        return false;
                    }

                    return await WindowsGameProcessStopper.TrySendTcpConsolePlayerMessageAsync(port, password, console, line, SendTimeout, deadline.Token).ConfigureAwait(false);
                default:
                    return false;
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// The signed package's process section, or null when the package cannot be read.
    /// </summary>
    private async Task<GameAdapterProcessDefinition?> TryReadProcessAsync(ServerProfile profile, CancellationToken cancellationToken)
    {
        try
        {
            var resolved = await _runtimeProfileResolver.ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
            return resolved.CompiledPackageV2?.Manifest.Process;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or ArgumentException or InvalidOperationException or NotSupportedException)
        {
            return null;
        }
    }
}
