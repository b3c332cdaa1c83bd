namespace Peldedex.Service.Supervisor;

/// <summary>
/// Counts running maintenance operations and pending operator lifecycle commands, and holds the
/// service's shutdown reservation. A reservation refuses new maintenance and waits for the running
/// operations to drain.
/// </summary>
internal sealed class GameServerMaintenanceGate
{
    private readonly object _sync = new();
    private int _activeMaintenanceOperations;
    private int _pendingOperatorLifecycleCommands;
    private TaskCompletionSource _maintenanceDrained = CompletedDrainSignal();
    private ShutdownReservationMode _shutdownMode;
    private bool _stopGamesShutdownCommitted;

    internal bool HasActiveMaintenanceOperations
    {
        get { lock (_sync) return _activeMaintenanceOperations != 0; }
    }

    internal bool HasPendingOperatorLifecycleCommands => Volatile.Read(ref _pendingOperatorLifecycleCommands) != 0;

    internal bool IsShutdownRequested
    {
        get { lock (_sync) return _shutdownMode != ShutdownReservationMode.None; }
    }

    internal IDisposable BeginMaintenanceOperation()
    {
        lock (_sync)
        {
            if (_shutdownMode != ShutdownReservationMode.None)
                throw new InvalidOperationException("Peldedex is shutting down. Server maintenance is no longer accepted.");
            if (_activeMaintenanceOperations++ == 0) _maintenanceDrained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        return new Lease(this, maintenance: true);
    }

    internal IDisposable BeginOperatorLifecycleCommand()
    {
        Interlocked.Increment(ref _pendingOperatorLifecycleCommands);
        return new Lease(this, maintenance: false);
    }

    /// <summary>
    /// The first reservation wins; a later one of another mode is refused. The returned task ends
    /// when no maintenance operation is running.
    /// </summary>
    internal Task ReserveShutdown(ShutdownReservationMode mode)
    {
        lock (_sync)
        {
            if (_shutdownMode != ShutdownReservationMode.None && _shutdownMode != mode)
                throw new InvalidOperationException("Peldedex is already shutting down in another mode.");
            _shutdownMode = mode;
            return _maintenanceDrained.Task;
        }
    }

    /// <summary>
    /// The stopped-only replacement commits here with no earlier reservation; only a reserved
    /// update handoff refuses it.
    /// </summary>
    internal void CommitStopGamesShutdown()
    {
        lock (_sync)
        {
            if (_shutdownMode == ShutdownReservationMode.LeaveGamesRunningForUpdate)
                throw new InvalidOperationException("Peldedex is already shutting down in another mode.");
            _shutdownMode = ShutdownReservationMode.StopGames;
            _stopGamesShutdownCommitted = true;
        }
    }

    private static TaskCompletionSource CompletedDrainSignal()
    {
        var signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        signal.TrySetResult();
        return signal;
    }

    private sealed class Lease(GameServerMaintenanceGate owner, bool maintenance) : IDisposable
    {
        private GameServerMaintenanceGate _owner = owner;

        public void Dispose()
        {
            // Exchange makes a repeated Dispose a no-op, so each count drops once per lease.
            var gate = Interlocked.Exchange(ref _owner, null);
            if (gate is null) return;
            if (!maintenance)
            {
                Interlocked.Decrement(ref gate._pendingOperatorLifecycleCommands);
                return;
            }
            lock (gate._sync)
            {
                if (--gate._activeMaintenanceOperations == 0) gate._maintenanceDrained.TrySetResult();
            }
        }
    }
}
