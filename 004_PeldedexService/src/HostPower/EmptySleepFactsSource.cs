using System.Linq;
using Peldedex.Core.Activity;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Service.Backups;
using Peldedex.Service.Supervisor;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.HostPower;

/// <summary>Gathers the single consistent fact set for one empty-host sleep evaluation (AD-260).</summary>
internal sealed class EmptySleepFactsSource : IEmptySleepFactsSource
{
    private readonly GameServerSupervisor _supervisor;
    private readonly PeldedexActivityStore _activityStore;
    private readonly OffsiteBackupSignal _offsite;
    private readonly IUserInputIdleReader _inputIdle;
    private readonly ILogger<EmptySleepFactsSource> _logger;

    public EmptySleepFactsSource(
        GameServerSupervisor supervisor,
        PeldedexActivityStore activityStore,
        OffsiteBackupSignal offsite,
        IUserInputIdleReader inputIdle,
        ILogger<EmptySleepFactsSource> logger)
    {
        _supervisor = supervisor;
        _activityStore = activityStore;
        _offsite = offsite;
        _inputIdle = inputIdle;
        _logger = logger;
    }

    /// <summary>Whether an operation keeps the host awake (AD-260). Operations not listed
    /// here do not keep the host awake.</summary>
    internal static bool KeepsAwake(PeldedexActivityOperation operation) => operation switch
    {
        // Server maintenance and file operations.
        PeldedexActivityOperation.ServerInstall or
        PeldedexActivityOperation.ServerRemove or
        PeldedexActivityOperation.ServerStart or
        PeldedexActivityOperation.ServerStop or
        PeldedexActivityOperation.ServerRestart or
        PeldedexActivityOperation.ServerSettings or
        PeldedexActivityOperation.WorldImport or
        PeldedexActivityOperation.Backup or
        PeldedexActivityOperation.Restore or
        PeldedexActivityOperation.ServerUpdate => true,
        // Reading information changes nothing.
        PeldedexActivityOperation.PackageUpdateCheck => false,
        _ => false,
    };

    /// <summary>
    /// Builds one fact set. Each server and the operation list are read in their own try, so one
    /// failed read never aborts the whole pass.
    /// </summary>
    public async Task<EmptySleepFacts> ReadAsync(CancellationToken cancellationToken)
    {
        var servers = new List<EmptySleepServer>();
        // Unlike the per-server and operation reads, a failure listing profiles is not caught and
        // propagates to the caller.
        var profiles = await _supervisor.ListProfilesInTileOrderAsync(cancellationToken).ConfigureAwait(false);
        foreach (var profile in profiles)
        {
            // Checked between servers so a long list stops promptly. The catch filters below let
            // cancellation propagate instead of recording it as a failed read.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // The one supervisor-mediated path (AD-260): never the store directly, never the runner.
                var snapshot = await _supervisor.GetTelemetrySnapshotAsync(profile.Id, cancellationToken).ConfigureAwait(false);
                servers.Add(new EmptySleepServer(
                    profile.Id,
                    profile.DisplayName,
                    snapshot.State,
                    KnownPlayers(snapshot.State, snapshot.PlayerActivity)));
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A pipe failure counts as running (AD-260): unknown work must never permit sleep.
                _logger.LogDebug("Empty-server sleep could not read one server ({ExceptionType})", ex.GetType().Name);
                servers.Add(new EmptySleepServer(profile.Id, profile.DisplayName, ServerState.Running, null));
            }
        }

        // Stays null when no running keep-awake operation has a non-blank title, or when reading
        // operations fails.
        string? operation = null;
        try
        {
            var recent = await _activityStore.GetRecentAsync(cancellationToken).ConfigureAwait(false);
            // The most recently updated running keep-awake operation with a non-blank title wins.
            // Blank-titled entries are skipped, not reported.
            operation = recent.Activities
                .Where(item => item.Status == PeldedexActivityStatus.Running && KeepsAwake(item.Operation))
                .OrderByDescending(item => item.UpdatedAtUtc)
                .Select(item => item.Title)
                .FirstOrDefault(title => !string.IsNullOrWhiteSpace(title));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug("Empty-server sleep could not read operations ({ExceptionType})", ex.GetType().Name);
        }

        // SinceLastInput is null off Windows or when the native query fails.
        return new EmptySleepFacts(servers, operation, _offsite.PassRunning, _inputIdle.SinceLastInput());
    }

    /// <summary>Players visible right now — only when the telemetry is reliably attributed.
    /// PROXY sessions add connections without identities (Contract 11), so they are not counted
    /// and do not block the option.</summary>
    internal static int? KnownPlayers(ServerState state, PlayerActivitySnapshot? players)
    {
        // Stopped, unreliable or uncounted telemetry yields null rather than zero. Negative counts
        // clamp to zero, so an OnlineCount of -1 reads as 0.
        return state == ServerState.Running && players is { IsReliable: true, OnlineCount: { } visible }
            ? Math.Max(0, visible)
            : null;
    }
}
