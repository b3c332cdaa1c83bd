/*
 * Runs a hosted polling loop against the Remote Portal bridge and holds its helper types. On
 * startup the service reconciles interrupted commands. Each cycle it then checks whether the
 * portal is enabled, gathers pending command results and, when asked, a full snapshot, and runs
 * one bridge cycle. Results are acknowledged only after the portal confirms them. Received
 * commands go into a bounded waiting queue, and one worker task at a time drains it in batches
 * while an automatic external-port test runs alongside, also one at a time. A lock-guarded meter
 * adds up bridge byte and request counts with saturation, and an interface describes the client
 * calls the bridge makes.
 */
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Threading;
using Peldedex.Core;
using Peldedex.Core.RemotePortal;
using Peldedex.Core.WindowsIntegration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

internal sealed class RemotePortalBackgroundService : BackgroundService
{
    /// <summary>
    /// Delay between cycles while nothing is failing, measured from the start of the cycle rather
    /// than its end.
    /// </summary>
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Upper bound on the failure delay. The delay is 5 seconds per consecutive failure, and the
    /// failure count is capped at 12, so the cap is reached at exactly 12 failures.
    /// </summary>
    internal static readonly TimeSpan MaximumBackoff = TimeSpan.FromSeconds(60);
    private readonly RemotePortalCoordinator _coordinator;
    private readonly RemotePortalSnapshotBuilder _snapshotBuilder;
    private readonly RemotePortalCommandProcessor _commandProcessor;
    private readonly TimeProvider _timeProvider;
    private readonly ILogger<RemotePortalBackgroundService> _logger;

    public RemotePortalBackgroundService(
        RemotePortalCoordinator coordinator,
        RemotePortalSnapshotBuilder snapshotBuilder,
        RemotePortalCommandProcessor commandProcessor,
        TimeProvider timeProvider,
        ILogger<RemotePortalBackgroundService> logger)
    {
        _coordinator = coordinator;
        _snapshotBuilder = snapshotBuilder;
        _commandProcessor = commandProcessor;
        _timeProvider = timeProvider;
        _logger = logger;
    }

    /// <summary>
    /// Startup reconciliation must finish before the loop, so commands left over from a previous
    /// run are settled before new ones can be dispatched.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var commandDispatchEnabled = true;
        try
        {
            var interrupted = await _commandProcessor.ReconcileInterruptedAsync(stoppingToken).ConfigureAwait(false);
            if (interrupted != 0)
                _logger.LogWarning("Reconciled {Count} interrupted Remote Portal command(s) to an ambiguous terminal failure", interrupted);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Shutdown during reconciliation exits at once, and no bridge cycle ever runs.
            return;
        }
        catch (Exception ex)
        {
            // A failed reconciliation disables commands for the rest of this run. Pending results
            // are replaced by an empty list and received commands are never queued, but bridge
            // cycles and external tests keep running.
            commandDispatchEnabled = false;
            _logger.LogError(
                "Remote Portal command ledger startup validation failed with {ExceptionType}; bridge status continues but command execution is fail-closed",
                ex.GetType().Name);
        }

        var fullSnapshotRequested = false;
        var consecutiveFailures = 0;
        var commandWork = Task.CompletedTask;
        var externalTestWork = Task.CompletedTask;
        var waitingCommands = new RemotePortalWaitingCommands(_logger);
        // Observes a worker task and logs only its exception type, so a failed batch never ends
        // the loop. Cancellation caused by shutdown is swallowed without a log entry.
        async Task Settle(Task work)
        {
            try { await work.ConfigureAwait(false); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
            catch (Exception ex)
            {
                _logger.LogWarning("Remote Portal command worker ended with {ExceptionType}", ex.GetType().Name);
            }
        }
        async Task SettleExternalTest(Task work)
        {
            try { await work.ConfigureAwait(false); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
            catch (Exception ex)
            {
                _logger.LogWarning("Automatic external-port test did not complete with {ExceptionType}", ex.GetType().Name);
            }
        }
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                // Captured before any work, so the wait computed below shrinks by however long the
                // cycle took.
                var started = _timeProvider.GetTimestamp();
                try
                {
                    if (!await _coordinator.IsEnabledAsync(stoppingToken).ConfigureAwait(false))
                    {
                        // A disabled portal clears the backoff and any snapshot request, so
                        // re-enabling resumes at the normal interval with no snapshot.
                        consecutiveFailures = 0;
                        fullSnapshotRequested = false;
                    }
                    else
                    {
                        var pending = commandDispatchEnabled
                            ? await _commandProcessor.GetPendingResultsAsync(stoppingToken).ConfigureAwait(false)
                            : [];
                        // A snapshot is built only when the previous successful cycle asked for
                        // one, so the first enabled cycle always sends null.
                        var snapshot = fullSnapshotRequested
                            ? await _snapshotBuilder.BuildAsync(stoppingToken).ConfigureAwait(false)
                            : null;
                        var result = await _coordinator.RunBridgeCycleAsync(
                            fullSnapshotRequested,
                            snapshot,
                            pending,
                            stoppingToken).ConfigureAwait(false);

                        if (result.Success)
                        {
                            consecutiveFailures = 0;
                            if (result.ResultsAcknowledged)
                            {
                                // Unacknowledged results stay pending in the processor and are
                                // fetched again on the next cycle.
                                await _commandProcessor.AcknowledgePendingResultsAsync(
                                    pending,
                                    stoppingToken).ConfigureAwait(false);
                            }
                            if (commandDispatchEnabled)
                            {
                                // Commands are queued even while the worker is busy and wait
                                // there. A new batch starts only once the previous task has
                                // completed, so at most one batch runs at a time.
                                waitingCommands.Add(result.Commands, workerBusy: !commandWork.IsCompleted);
                                if (commandWork.IsCompleted)
                                {
                                    // The task is already complete here, so awaiting it only
                                    // observes and logs a failure before it is replaced.
                                    await Settle(commandWork).ConfigureAwait(false);
                                    // At most five waiting commands are handed over, and the rest
                                    // stay for later successful cycles. When nothing is waiting,
                                    // an empty batch is passed.
                                    commandWork = _commandProcessor.ProcessAsync(waitingCommands.TakeBatch(), stoppingToken);
                                }
                            }
                            if (externalTestWork.IsCompleted)
                            {
                                await SettleExternalTest(externalTestWork).ConfigureAwait(false);
                                // Restarted on every successful cycle once the previous test has
                                // finished, so tests never overlap.
                                externalTestWork = _coordinator.RunAutomaticExternalTestCycleAsync(stoppingToken);
                            }
                            // The next cycle sends a full snapshot when the portal requested a
                            // sync or reports at least one active viewer.
                            fullSnapshotRequested = result.SyncRequested
                                || result.ActiveViewers > 0;
                        }
                        else
                        {
                            // Capping at 12 keeps the computed backoff within 60 seconds and stops
                            // the counter from growing without end.
                            consecutiveFailures = Math.Min(consecutiveFailures + 1, 12);
                            fullSnapshotRequested = false;
                        }
                    }
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    consecutiveFailures = Math.Min(consecutiveFailures + 1, 12);
                    fullSnapshotRequested = false;
                    _logger.LogWarning(
                        "Remote Portal background cycle failed with {ExceptionType}",
                        ex.GetType().Name);
                }

                // For example, three failures give 15 seconds, and a cycle that took 2 seconds
                // then waits 13. With no failures the wait is 5 seconds minus the elapsed time. If
                // the cycle overran that, no delay is taken and the next cycle starts at once.
                var delay = (consecutiveFailures == 0
                    ? PollInterval
                    : TimeSpan.FromSeconds(Math.Min(5 * consecutiveFailures, MaximumBackoff.TotalSeconds)))
                    - _timeProvider.GetElapsedTime(started);
                if (delay > TimeSpan.Zero)
                {
                    try
                    {
                        await Task.Delay(delay, _timeProvider, stoppingToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                    {
                        break;
                    }
                }
            }
        }
        finally
        {
            // Waits for any in-flight batch and external test, so neither is left running
            // unobserved when the service stops.
            await Settle(commandWork).ConfigureAwait(false);
            await SettleExternalTest(externalTestWork).ConfigureAwait(false);
        }
    }
}

/// <summary>
/// Arrival-ordered holding list for commands between bridge cycles, bounded at 20 and free of
/// duplicates by Id. It has no locking of its own.
/// </summary>
internal sealed class RemotePortalWaitingCommands
{
    internal const int MaximumWaiting = 20;
    internal const int MaximumBatch = 5;
    private readonly List<RemotePortalCommand> _waiting = [];
    private readonly ILogger _logger;

    public RemotePortalWaitingCommands(ILogger logger)
    {
        _logger = logger;
    }

    public int Count => _waiting.Count;

    public void Add(
        IReadOnlyList<RemotePortalCommand> received,
        bool workerBusy)
    {
        foreach (var command in received)
        {
            // Ids are compared ordinally against commands still waiting only, so a command resent
            // while it waits is queued once. One already handed to a batch is not matched.
            if (command is not null && _waiting.Any(queued => string.Equals(queued?.Id, command.Id, StringComparison.Ordinal)))
                continue;
            // Once 20 commands wait, further ones are dropped with a warning instead of growing
            // the list.
            if (_waiting.Count >= MaximumWaiting)
            {
                _logger.LogWarning(
                    "Remote Portal command {CommandId} ({Action}) was not queued because {Count} commands are already waiting; the Portal will send it again",
                    command?.Id,
                    command?.Action,
                    _waiting.Count);
                continue;
            }
            _waiting.Add(command!);
            if (workerBusy && command is not null)
            {
                _logger.LogInformation(
                    "Remote Portal command {CommandId} ({Action}) received; it runs after the command already in progress",
                    command.Id,
                    command.Action);
            }
        }
    }

    public IReadOnlyList<RemotePortalCommand> TakeBatch()
    {
        // Takes up to five from the front in arrival order. Removing by the actual batch length
        // keeps short or empty lists correct, and an empty list yields an empty array.
        var batch = _waiting.Take(MaximumBatch).ToArray();
        _waiting.RemoveRange(0, batch.Length);
        return batch;
    }
}

/// <summary>
/// Per-session totals for bridge traffic, with every counter guarded by one lock so a snapshot
/// never mixes values from two updates.
/// </summary>
internal sealed class RemotePortalBridgeSessionMeter
{
    /// <summary>
    /// Ceiling at which every accumulated total stops growing.
    /// </summary>
    internal const long MaximumProjectedValue = 9_007_199_254_740_991L;
    private readonly object _sync = new();
    private readonly TimeProvider _timeProvider;
    private DateTimeOffset _startedAtUtc;
    private long _requestBytes;
    private long _responseBytes;
    private long _lastRequestBytes;
    private long _lastResponseBytes;
    private long _presenceProbeCount;
    private long _fullSyncCount;

    public RemotePortalBridgeSessionMeter(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
        // Marks the start of the session. Reset moves it forward again.
        _startedAtUtc = _timeProvider.GetUtcNow().ToUniversalTime();
    }

    /// <summary>
    /// Only probe and sync requests are accepted. Request sizes are limited to 256 KiB and response
    /// sizes to 4 MiB, and invalid input throws before any counter changes.
    /// </summary>
    public void Record(string requestType, int requestBytes, int responseBytes)
    {
        if (requestType is not ("probe" or "sync"))
            throw new ArgumentException("A background bridge measurement must be a probe or sync.", nameof(requestType));
        if (requestBytes is < 0 or > 262_144)
            throw new ArgumentOutOfRangeException(nameof(requestBytes));
        if (responseBytes is < 0 or > 4_194_304)
            throw new ArgumentOutOfRangeException(nameof(responseBytes));

        lock (_sync)
        {
            // The last-request values are overwritten each time, while the totals accumulate.
            _lastRequestBytes = requestBytes;
            _lastResponseBytes = responseBytes;
            _requestBytes = SaturatingAdd(_requestBytes, requestBytes);
            _responseBytes = SaturatingAdd(_responseBytes, responseBytes);
            if (requestType == "sync")
                _fullSyncCount = SaturatingAdd(_fullSyncCount, 1);
            else
                _presenceProbeCount = SaturatingAdd(_presenceProbeCount, 1);
        }
    }

    /// <summary>
    /// Begins a new session at the current time with all counters at zero.
    /// </summary>
    public void Reset()
    {
        lock (_sync)
        {
            _startedAtUtc = _timeProvider.GetUtcNow().ToUniversalTime();
            _requestBytes = 0;
            _responseBytes = 0;
            _lastRequestBytes = 0;
            _lastResponseBytes = 0;
            _presenceProbeCount = 0;
            _fullSyncCount = 0;
        }
    }

    /// <summary>
    /// Copies all counters under the lock, so the returned totals, last sizes and counts belong to
    /// the same moment.
    /// </summary>
    public RemotePortalBridgeSessionTelemetry Snapshot()
    {
        lock (_sync)
        {
            return new RemotePortalBridgeSessionTelemetry
            {
                StartedAtUtc = _startedAtUtc,
                RequestBytes = _requestBytes,
                ResponseBytes = _responseBytes,
                LastRequestBytes = _lastRequestBytes,
                LastResponseBytes = _lastResponseBytes,
                PresenceProbeCount = _presenceProbeCount,
                FullSyncCount = _fullSyncCount
            };
        }
    }

    /// <summary>
    /// For example, with current at the ceiling minus 10 and an increment of 20, the test fails and
    /// the ceiling is returned instead of overflowing. Increments here are never negative.
    /// </summary>
    private static long SaturatingAdd(long current, long increment)
        => increment <= MaximumProjectedValue - current ? current + increment : MaximumProjectedValue;
}

internal interface IRemotePortalClient
{
    Task<PublicIpv4DiscoveryResponse> DiscoverPublicIpv4Async(RemotePortalConfiguration configuration, CancellationToken cancellationToken);
    Task<RemotePortalBridgeResponse> PostAsync(RemotePortalConfiguration configuration, string apiKey, RemotePortalBridgeRequest payload, CancellationToken cancellationToken);
    /// <summary>
    /// The default implementation returns a faulted task instead of throwing, so a client without
    /// update support fails only when the caller awaits it.
    /// </summary>
    Task<RemotePortalUpdateInstallResponse> InstallUpdateAsync(
        RemotePortalConfiguration configuration,
        string apiKey,
        string signingKeyId,
        string targetVersion,
        string packageSha256,
        ReadOnlyMemory<byte> package,
        CancellationToken cancellationToken)
        => Task.FromException<RemotePortalUpdateInstallResponse>(
            new InvalidOperationException("This Remote Portal client does not implement native updates."));
}
