/*
 * Counts admitted operations through a gate and runs terminal shutdowns behind it. Each admitted
 * operation holds a lease, and when the count falls back to zero the gate completes its drain
 * signal. The shutdown coordinator keeps one current transaction. It closes the gate, waits for
 * the drain, fixes the mode and then runs the supplied shutdown delegate. Callers asking for a
 * matching mode share one completion task, and a conflicting mode is refused.
 */
using Peldedex.Core.Configuration;

namespace Peldedex.Service;

internal sealed class CompatibleOperationAdmissionGate
{
    /// <summary>
    /// Guards the count, the accepting flag and the drain signal together, so the 0-to-1 and 1-to-0
    /// transitions can never interleave with closing.
    /// </summary>
    private readonly object _sync = new();
    private int _activeOperations;
    private bool _accepting = true;
    /// <summary>
    /// Starts completed, so closing a gate that has never admitted anything drains at once.
    /// </summary>
    private TaskCompletionSource _drained = CreateCompletedSignal();

    /// <summary>
    /// Returns null once the gate is closed. Otherwise the slot is held until the returned lease is
    /// disposed.
    /// </summary>
    internal IDisposable? TryEnter()
    {
        lock (_sync)
        {
            if (!_accepting)
            {
                return null;
            }

            // Only the first operation of a busy period gets a fresh, unsignaled signal and later
            // entries reuse it, so a drain started mid-period waits for every operation of that
            // period.
            if (_activeOperations == 0)
            {
                _drained = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
            }

            _activeOperations++;
            return new Lease(this);
        }
    }

    /// <summary>
    /// Closing happens under the lock, so no entry can slip in afterwards. The returned task is
    /// already complete when nothing is active.
    /// </summary>
    internal Task CloseAndDrainAsync()
    {
        lock (_sync)
        {
            _accepting = false;
            return _drained.Task;
        }
    }

    internal void Reopen()
    {
        lock (_sync)
        {
            if (_activeOperations != 0)
            {
                throw new InvalidOperationException(
                    "Compatible operation admission cannot reopen before its drain completes.");
            }

            _accepting = true;
        }
    }

    private void Exit()
    {
        lock (_sync)
        {
            _activeOperations--;
            if (_activeOperations == 0)
            {
                _drained.TrySetResult();
            }
        }
    }

    private static TaskCompletionSource CreateCompletedSignal()
    {
        var signal = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        signal.SetResult();
        return signal;
    }

    private sealed class Lease(CompatibleOperationAdmissionGate owner) : IDisposable
    {
        public void Dispose()
        {
            // Swapping the owner to null makes a second Dispose do nothing, so one lease can never
            // decrement the count twice.
            var current = Interlocked.Exchange(ref owner, null);
            current?.Exit();
        }
    }
}

internal sealed class TerminalShutdownCoordinator(
    CompatibleOperationAdmissionGate admission,
    Func<NamedPipeService.TerminalShutdownMode, Task> executeAsync)
{
    private readonly object _sync = new();
    private Transaction? _current;

    /// <summary>
    /// A new transaction starts when there is none, or when the last one failed with a compatible
    /// mode. A running transaction with the same mode is joined, and a succeeded one with the same
    /// mode returns its task. Every other case throws, except the StopOnly switch below.
    /// </summary>
    internal Task ExecuteAsync(NamedPipeService.TerminalShutdownMode requestedMode)
    {
        Transaction transaction;
        var shouldStart = false;
        lock (_sync)
        {
            if (_current is null)
            {
                transaction = new Transaction(requestedMode);
                _current = transaction;
                shouldStart = true;
            }
            else if (!_current.Completion.Task.IsCompleted)
            {
                transaction = _current;
                if (transaction.Mode == requestedMode)
                {
                    return transaction.Completion.Task;
                }
                // For example, an update shutdown still waiting for the drain receives StopOnly:
                // the mode becomes StopOnly and both callers await one task. Once the mode is
                // committed, the same request throws.
                if (requestedMode == NamedPipeService.TerminalShutdownMode.StopOnly &&
                    transaction.Mode == NamedPipeService.TerminalShutdownMode.LeaveGamesRunningForUpdate &&
                    !transaction.ModeCommitted)
                {
                    transaction.Mode = requestedMode;
                    return transaction.Completion.Task;
                }
                throw DifferentModeFailure();
            }
            else if (_current.Completion.Task.IsCompletedSuccessfully)
            {
                return _current.Mode == requestedMode
                    ? _current.Completion.Task
                    : throw DifferentModeFailure();
            }
            else if (_current.Mode != requestedMode &&
                (requestedMode != NamedPipeService.TerminalShutdownMode.StopOnly ||
                    _current.Mode != NamedPipeService.TerminalShutdownMode.LeaveGamesRunningForUpdate))
            {
                throw DifferentModeFailure();
            }
            else
            {
                transaction = new Transaction(requestedMode);
                _current = transaction;
                shouldStart = true;
            }
        }

        if (shouldStart)
        {
            // Started outside the lock and not awaited. RunAsync catches every exception and
            // reports it through the completion task.
            _ = RunAsync(transaction);
        }

        return transaction.Completion.Task;
    }

    private async Task RunAsync(Transaction transaction)
    {
        try
        {
            await admission.CloseAndDrainAsync().ConfigureAwait(false);
            NamedPipeService.TerminalShutdownMode effectiveMode;
            lock (_sync)
            {
                // Committing under the same lock that ExecuteAsync uses means a StopOnly switch
                // can't change the mode after it has been read here.
                transaction.ModeCommitted = true;
                effectiveMode = transaction.Mode;
            }
            await executeAsync(effectiveMode).ConfigureAwait(false);
            transaction.Completion.TrySetResult();
        }
        catch (Exception exception)
        {
            lock (_sync)
            {
                // Only a failed ReplaceStoppedService that is still current reopens admission and
                // clears the transaction, so the next request starts fresh. Other failed modes
                // leave the gate closed and the faulted transaction in place.
                if (transaction.Mode == NamedPipeService.TerminalShutdownMode.ReplaceStoppedService &&
                    ReferenceEquals(_current, transaction))
                {
                    admission.Reopen();
                    _current = null;
                }
            }
            transaction.Completion.TrySetException(exception);
        }
    }

    private static InvalidOperationException DifferentModeFailure()
    {
        return new InvalidOperationException(
            "Peldedex.Service already committed to a different terminal operation.");
    }

    private sealed class Transaction(NamedPipeService.TerminalShutdownMode mode)
    {
        internal NamedPipeService.TerminalShutdownMode Mode { get; set; } = mode;
        internal bool ModeCommitted { get; set; }
        internal TaskCompletionSource Completion { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
