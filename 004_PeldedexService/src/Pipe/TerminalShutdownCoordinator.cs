namespace Peldedex.Service.Pipe;

using System.Threading.Tasks;
using Peldedex.Service.Hosting;

internal sealed class TerminalShutdownCoordinator(
    CompatibleOperationAdmissionGate admission,
    Func<NamedPipeService.TerminalShutdownMode, Task> executeAsync)
{
    private readonly object _sync = new();
    private Transaction _current;

    /// <summary>
    /// Runs one terminal shutdown at a time. A request for the mode already in progress joins it.
    /// A stop-games request may replace a keep-running mode that has not been committed yet; any
    /// other different mode is refused. After a success only the same mode is accepted; after a
    /// failure the same mode, or stop-games after keep-running, starts a new transaction.
    /// </summary>
    internal Task ExecuteAsync(NamedPipeService.TerminalShutdownMode requestedMode)
    {
        Transaction transaction;
        // RunAsync starts outside the lock. If the drain is already complete it runs straight into
        // executeAsync, which must not run while _sync is held.
        var mustStart = false;

        lock (_sync)
        {
            if (_current is null)
            {
                transaction = new Transaction(requestedMode);
                _current = transaction;
                mustStart = true;
            }
            else if (!_current.Completion.Task.IsCompleted)
            {
                transaction = _current;
                if (transaction.Mode == requestedMode)
                {
                    // The same mode joins the running transaction and shares its outcome.
                    return transaction.Completion.Task;
                }
                // An upgrade to StopGames is allowed only before RunAsync commits. After that,
                // executeAsync has already received the old mode.
                if (requestedMode == NamedPipeService.TerminalShutdownMode.StopGames
                    && transaction.Mode == NamedPipeService.TerminalShutdownMode.LeaveGamesRunningForUpdate
                    && !transaction.ModeCommitted)
                {
                    transaction.Mode = requestedMode;
                    return transaction.Completion.Task;
                }
                throw DifferentModeFailure();
            }
            else
            {
                // After a success, a repeat of the same mode gets the completed task instead of
                // running again.
                if (_current.Completion.Task.IsCompletedSuccessfully)
                {
                    if (_current.Mode == requestedMode)
                    {
                        return _current.Completion.Task;
                    }
                    throw DifferentModeFailure();
                }
                // After a failure the gate is left closed unless the failed mode was
                // ReplaceStoppedService. Either way no leases remain, so a retry's drain completes
                // at once.
                if (_current.Mode != requestedMode
                    && !(requestedMode == NamedPipeService.TerminalShutdownMode.StopGames
                        && _current.Mode == NamedPipeService.TerminalShutdownMode.LeaveGamesRunningForUpdate))
                {
                    throw DifferentModeFailure();
                }

                transaction = new Transaction(requestedMode);
                _current = transaction;
                mustStart = true;
            }
        }

        if (mustStart)
        {
            // Not awaited. Failures from the drain and from executeAsync are routed into
            // Completion inside RunAsync.
            RunAsync(transaction);
        }
        return transaction.Completion.Task;
    }

    private async Task RunAsync(Transaction transaction)
    {
        try
        {
            await admission.CloseAndDrainAsync().ConfigureAwait(false);
            NamedPipeService.TerminalShutdownMode mode;
            lock (_sync)
            {
                // Set under the lock that ExecuteAsync reads. From here a StopGames upgrade is
                // refused, and the mode read here is the one that runs.
                transaction.ModeCommitted = true;
                mode = transaction.Mode;
            }
            await executeAsync(mode).ConfigureAwait(false);
            transaction.Completion.TrySetResult();
        }
        catch (Exception exception)
        {
            lock (_sync)
            {
                // Only a failed ReplaceStoppedService reopens admission and clears _current, so
                // the next request of any mode starts fresh.
                if (transaction.Mode == NamedPipeService.TerminalShutdownMode.ReplaceStoppedService
                    && ReferenceEquals(_current, transaction))
                {
                    admission.Reopen();
                    _current = null;
                }
            }
            // Faulted only after the state reset, so a caller retrying on failure already sees it.
            transaction.Completion.TrySetException(exception);
        }
    }

    private static InvalidOperationException DifferentModeFailure()
    {
        return new InvalidOperationException("Peldedex.Service already committed to a different terminal operation.");
    }

    private sealed class Transaction(NamedPipeService.TerminalShutdownMode mode)
    {
        internal NamedPipeService.TerminalShutdownMode Mode { get; set; } = mode;
        // Cumulative ordering only: once execution has observed any part of this transaction, a
        // later weaker caller refuses instead of rewriting the desired state out from underneath it.
        internal bool ModeCommitted { get; set; }

        /// <summary>
        /// Keeps callers' continuations from running inline inside RunAsync when the result is set.
        /// </summary>
        internal TaskCompletionSource Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
