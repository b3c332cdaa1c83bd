/*
 * Runs the Remote Portal bridge as a periodic worker. Each cycle checks that the bridge is
 * enabled, gathers unacknowledged command results, asks a sync gate whether a full snapshot may
 * go, and runs one bridge exchange carrying either that snapshot or a probe. On success it queues
 * returned commands, starts a command task if the previous one has finished, acknowledges
 * delivered results and starts an external-port test if none is running. Two failure counters
 * coexist: the worker's own one stretches the delay between cycles, while the gate's one stretches
 * a separate holdoff on full snapshots only.
 */
using Peldedex.Core.Power;
using Peldedex.Core.RemotePortal;
using Peldedex.Service.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.RemotePortal;

/// <summary>
/// Outbound pull loop only. The Portal response may contain commands, but
/// normal status synchronization never waits for their execution; status is
/// sent before commands are processed, including commands returned by that
/// cycle. When the worker is busy, received commands remain queued so status
/// synchronization always returns to its regular cycle.
/// </summary>
internal sealed class RemotePortalBackgroundService : PeriodicWorker
{
    /// <summary>
    /// Base delay between cycle starts; failures multiply it linearly up to MaximumBackoff.
    /// </summary>
    internal static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(5);
    internal static readonly TimeSpan MaximumBackoff = TimeSpan.FromSeconds(20);

    private readonly RemotePortalCoordinator _coordinator;
    private readonly RemotePortalSnapshotBuilder _snapshotBuilder;
    private readonly RemotePortalCommandProcessor _commandProcessor;
    private readonly ILogger<RemotePortalBackgroundService> _logger;
    private readonly RemotePortalSyncGate _syncGate;
    private readonly RemotePortalWaitingCommands _waitingCommands;
    /// <summary>
    /// Cleared only by a failed ledger check at startup and never set again here, so one startup
    /// failure disables reading results, queuing and executing commands for the rest of the
    /// process.
    /// </summary>
    private bool _commandDispatchEnabled = true;
    /// <summary>
    /// Starts false, so the first enabled cycle sends a probe; each successful cycle then sets it
    /// from the portal's reply.
    /// </summary>
    private bool _fullSnapshotRequested;
    /// <summary>
    /// Capped at 12 at both increment sites; only GetCycleDelay reads it, where anything from 4 up
    /// already hits the 20 s ceiling.
    /// </summary>
    private int _consecutiveFailures;
    /// <summary>
    /// Starts completed so the first successful cycle can launch a batch immediately; replaced only
    /// after the previous task has been observed.
    /// </summary>
    private Task _commandWork = Task.CompletedTask;
    private Task _externalTestWork = Task.CompletedTask;

    public RemotePortalBackgroundService(
        RemotePortalCoordinator coordinator,
        RemotePortalSnapshotBuilder snapshotBuilder,
        RemotePortalCommandProcessor commandProcessor,
        TimeProvider timeProvider,
        ILogger<RemotePortalBackgroundService> logger)
        : base(timeProvider)
    {
        _coordinator = coordinator;
        _snapshotBuilder = snapshotBuilder;
        _commandProcessor = commandProcessor;
        _logger = logger;
        _syncGate = new RemotePortalSyncGate(timeProvider);
        _waitingCommands = new RemotePortalWaitingCommands(_logger);
    }

    /// <summary>
    /// Linear backoff: 0 or 1 failures give 5 s, 2 give 10 s, 3 give 15 s, and 4 or more are
    /// clamped to 20 s.
    /// </summary>
    internal static TimeSpan GetCycleDelay(int consecutiveFailures)
    {
        if (consecutiveFailures <= 0)
        {
            return PollInterval;
        }

        return TimeSpan.FromSeconds(Math.Min(
            PollInterval.TotalSeconds * consecutiveFailures,
            MaximumBackoff.TotalSeconds));
    }

    protected override TimeSpan Interval => PollInterval;

    protected override PeriodicCadence Cadence => PeriodicCadence.FromRunStart;

    protected override TimeSpan NextDelay(bool lastRunFailed) => GetCycleDelay(_consecutiveFailures);

    /// <summary>
    /// Before the first cycle, commands interrupted in a previous run are settled in the ledger.
    /// Cancellation during shutdown returns false; any other failure leaves the bridge running
    /// status-only by disabling command dispatch, and still returns true.
    /// </summary>
    protected override async Task<bool> StartingAsync(CancellationToken stoppingToken)
    {
        try
        {
            var reconciled = await _commandProcessor
                .ReconcileInterruptedAsync(stoppingToken)
                .ConfigureAwait(false);
            if (reconciled != 0)
            {
                _logger.LogWarning(
                    "Reconciled {Count} interrupted Remote Portal command(s) to an ambiguous terminal failure",
                    reconciled);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception exception)
        {
            _commandDispatchEnabled = false;
            _logger.LogError(
                "Remote Portal command ledger startup validation failed with {ExceptionType}; bridge status continues but command execution is fail-closed",
                exception.GetType().Name);
        }

        return true;
    }

    /// <summary>
    /// Called for cycles that throw; unsuccessful results returned by the coordinator raise the
    /// same counter inside RunOnceAsync instead.
    /// </summary>
    protected override void OnRunFailed(Exception exception)
    {
        _consecutiveFailures = Math.Min(_consecutiveFailures + 1, 12);
        _logger.LogWarning(
            "Remote Portal background cycle failed with {ExceptionType}",
            exception.GetType().Name);
    }

    /// <summary>
    /// Waits for any command batch and external test still running so their outcome is logged
    /// rather than lost.
    /// </summary>
    protected override async Task StoppedAsync(CancellationToken stoppingToken)
    {
        await ObserveCommandWorkAsync(_commandWork, stoppingToken).ConfigureAwait(false);
        await ObserveExternalTestWorkAsync(_externalTestWork, stoppingToken).ConfigureAwait(false);
    }

    protected override async Task RunOnceAsync(CancellationToken stoppingToken)
    {
        // A disabled bridge clears both the backoff and the snapshot request, so re-enabling
        // starts at the normal interval with a probe.
        if (!await _coordinator.IsEnabledAsync(stoppingToken).ConfigureAwait(false))
        {
            _consecutiveFailures = 0;
            _fullSnapshotRequested = false;
            return;
        }

        // With dispatch disabled no results are read, so nothing is reported or acknowledged.
        var pending = _commandDispatchEnabled
            ? await _commandProcessor.GetPendingResultsAsync(stoppingToken).ConfigureAwait(false)
            : [];

        // A full snapshot goes only when the last reply asked for one and the gate's holdoff has
        // run out; otherwise this cycle is a probe.
        var sendSync = _syncGate.ShouldSync(_fullSnapshotRequested);
        RemotePortalSnapshot? snapshot = null;
        if (sendSync)
        {
            try
            {
                snapshot = await _snapshotBuilder.BuildAsync(stoppingToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                _logger.LogWarning(
                    "Remote Portal snapshot could not be built ({ExceptionType}); sending a probe this cycle",
                    exception.GetType().Name);
                sendSync = false;
                // Passing true always raises the gate's count, so repeated build failures lengthen
                // the holdoff through 5, 10, 20, 40, then 60 s.
                _syncGate.RecordSyncFailure(previousCycleSucceeded: true);
            }
        }

        var result = await _coordinator
            .RunBridgeCycleAsync(sendSync, snapshot, pending, stoppingToken)
            .ConfigureAwait(false);
        if (result.Success)
        {
            _consecutiveFailures = 0;
            if (sendSync)
            {
                _syncGate.RecordSyncSuccess();
            }

            if (_commandDispatchEnabled)
            {
                // Commands pass through the bounded queue even when the worker is idle, so
                // duplicates and overflow are handled in one place.
                _waitingCommands.Add(result.Commands, workerBusy: !_commandWork.IsCompleted);
                if (_commandWork.IsCompleted)
                {
                    // The finished task is awaited first so any exception it ended with is logged
                    // before it is replaced.
                    await ObserveCommandWorkAsync(_commandWork, stoppingToken).ConfigureAwait(false);
                    // Taken even when this reply carried no commands, which is how commands queued
                    // during a busy period drain, at most five per cycle.
                    var batch = _waitingCommands.TakeBatch();
                    _commandWork = _commandProcessor.ProcessAsync(batch, stoppingToken);
                }
            }

            // Acknowledges the same pending list that was sent; a failure here leaves those
            // results pending for the next cycle.
            if (result.ResultsAcknowledged)
            {
                try
                {
                    await _commandProcessor
                        .AcknowledgePendingResultsAsync(pending, stoppingToken)
                        .ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is not OperationCanceledException)
                {
                    _logger.LogWarning(
                        "Remote Portal command results were delivered but not marked acknowledged ({ExceptionType}); they are sent again next cycle",
                        exception.GetType().Name);
                }
            }

            // Slow verification never blocks the bridge cycle.
            if (_externalTestWork.IsCompleted)
            {
                await ObserveExternalTestWorkAsync(_externalTestWork, stoppingToken).ConfigureAwait(false);
                _externalTestWork = _coordinator.RunAutomaticExternalTestCycleAsync(stoppingToken);
            }

            // Active viewers keep full snapshots requested every cycle, still subject to the
            // gate's holdoff.
            _fullSnapshotRequested = result.SyncRequested || result.ActiveViewers > 0;
        }
        else
        {
            if (sendSync)
            {
                // The first failure of a streak passes true; later ones pass false, so one outage
                // raises the gate's count by at most one while every failure still restarts its
                // holdoff clock.
                _syncGate.RecordSyncFailure(previousCycleSucceeded: _consecutiveFailures == 0);
            }

            // Same capped increment as OnRunFailed, keeping the counter bounded during long
            // outages.
            _consecutiveFailures = Math.Min(_consecutiveFailures + 1, 12);
        }
    }

    /// <summary>
    /// Awaiting an already finished task rethrows its failure; only the exception type is logged.
    /// Cancellation not caused by shutdown falls to the general handler and is logged too.
    /// </summary>
    private async Task ObserveCommandWorkAsync(Task work, CancellationToken stoppingToken)
    {
        try
        {
            await work.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // This cancellation is from service shutdown and is intentionally
            // absorbed.
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                "Remote Portal command worker ended with {ExceptionType}",
                exception.GetType().Name);
        }
    }

    /// <summary>
    /// Same observation pattern for the external-port test; the cleanup-unconfirmed case also logs
    /// its message and inner exception type.
    /// </summary>
    private async Task ObserveExternalTestWorkAsync(Task work, CancellationToken stoppingToken)
    {
        try
        {
            await work.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Cancellation from service shutdown is intentionally absorbed.
        }
        catch (TemporaryEndpointCleanupUnconfirmedException cleanupFailure)
        {
            _logger.LogWarning(
                "Automatic external-port test did not complete with {ExceptionType}: {Reason} ({InnerType})",
                cleanupFailure.GetType().Name,
                cleanupFailure.Message,
                cleanupFailure.InnerException?.GetType().Name ?? "none");
        }
        catch (Exception exception)
        {
            _logger.LogWarning(
                "Automatic external-port test did not complete with {ExceptionType}",
                exception.GetType().Name);
        }
    }
}

/// <summary>
/// Rate-limits full snapshots after failures: once a failure is recorded, ShouldSync refuses
/// requested syncs until the holdoff, measured from the last recorded failure, has passed; a
/// success clears both.
/// </summary>
internal sealed class RemotePortalSyncGate
{
    internal static readonly TimeSpan MaximumHoldoff = TimeSpan.FromSeconds(60);

    private readonly TimeProvider _timeProvider;
    private int _failures;
    private long? _holdoffStarted;

    public RemotePortalSyncGate(TimeProvider timeProvider)
    {
        _timeProvider = timeProvider;
    }

    public int ConsecutiveFailures => _failures;

    public TimeSpan Holdoff
    {
        get
        {
            if (_failures <= 0)
            {
                return TimeSpan.Zero;
            }

            // Doubles from the poll interval: 1 failure gives 5 s, 2 give 10 s, 3 give 20 s, 4
            // give 40 s, and 5 or more clamp to 60 s.
            return TimeSpan.FromSeconds(Math.Min(
                RemotePortalBackgroundService.PollInterval.TotalSeconds * Math.Pow(2, Math.Min(_failures - 1, 8)),
                MaximumHoldoff.TotalSeconds));
        }
    }

    public bool ShouldSync(bool requested)
    {
        if (!requested)
        {
            return false;
        }

        var start = _holdoffStarted;
        // No recorded failure means no wait; elapsed time comes from TimeProvider timestamps, so
        // it follows the injected clock.
        return start is null ||
               _timeProvider.GetElapsedTime(start.GetValueOrDefault()) >= Holdoff;
    }

    public void RecordSyncFailure(bool previousCycleSucceeded)
    {
        // The count rises only when the caller reports a fresh failure or none is recorded yet,
        // but the holdoff timer restarts on every call.
        if (previousCycleSucceeded || _failures == 0)
        {
            _failures = Math.Min(_failures + 1, 12);
        }

        _holdoffStarted = _timeProvider.GetTimestamp();
    }

    public void RecordSyncSuccess()
    {
        _failures = 0;
        _holdoffStarted = null;
    }
}

/// <summary>
/// Holds portal commands while the command worker is busy. The queue is
/// deliberately small: a command that does not fit is not queued, and the
/// portal sends it again later.
/// </summary>
internal sealed class RemotePortalWaitingCommands
{
    /// <summary>
    /// Queue ceiling; commands arriving beyond it are dropped with a warning.
    /// </summary>
    internal const int MaximumWaiting = 20;
    /// <summary>
    /// Upper bound on commands handed to one ProcessAsync call.
    /// </summary>
    internal const int MaximumBatch = 5;

    private readonly List<RemotePortalCommand> _waiting = [];
    private readonly ILogger _logger;

    public RemotePortalWaitingCommands(ILogger logger)
    {
        _logger = logger;
    }

    public int Count => _waiting.Count;

    /// <summary>
    /// A command whose Id matches one already waiting (ordinal comparison) is skipped, which also
    /// drops repeats within the same list; only the queue is checked, not commands currently
    /// executing.
    /// </summary>
    public void Add(IReadOnlyList<RemotePortalCommand> received, bool workerBusy)
    {
        foreach (var command in received)
        {
            if (command is not null && _waiting.Any(
                    queued => string.Equals(queued?.Id, command.Id, StringComparison.Ordinal)))
            {
                continue;
            }

            if (_waiting.Count >= MaximumWaiting)
            {
                _logger.LogWarning(
                    "Remote Portal command {CommandId} ({Action}) was not queued because {Count} commands are already waiting; the Portal will send it again",
                    command?.Id,
                    command?.Action,
                    _waiting.Count);
                continue;
            }

            _waiting.Add(command);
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
        // Oldest first: with 7 waiting, the first 5 are returned and removed, leaving 2; an empty
        // queue yields an empty batch.
        var batch = _waiting.Take(MaximumBatch).ToArray();
        _waiting.RemoveRange(0, batch.Length);
        return batch;
    }
}
