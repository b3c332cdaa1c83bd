/*
 * Counts in-flight compatible operations under one lock and lets a closer wait until that count
 * reaches zero. Each admitted caller holds a lease whose disposal lowers the count. The first
 * entry from zero swaps in a fresh pending drain signal, and the last exit completes it. The
 * expected order is close, await the drain, then optionally Reopen.
 */
namespace Peldedex.Service.Pipe;

using System.Threading.Tasks;

internal sealed class CompatibleOperationAdmissionGate
{
    private readonly object _sync = new();
    private int _activeOperations;
    private bool _accepting = true;
    /// <summary>
    /// Starts already completed, so closing before any operation was ever admitted drains at once.
    /// </summary>
    private TaskCompletionSource _drained = CreateCompletedSignal();

    /// <summary>
    /// Joins admission while it is open and returns null once it has been closed. The caller
    /// disposes the returned lease when its compatible operation ends.
    /// </summary>
    internal IDisposable TryEnter()
    {
        lock (_sync)
        {
            if (!_accepting)
            {
                return null;
            }
            if (_activeOperations == 0)
            {
                // Only the zero-to-one step replaces the signal. A second concurrent entry keeps
                // the pending one, so a closer waits for both.
                _drained = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            }
            _activeOperations++;
            return new Lease(this);
        }
    }

    internal Task CloseAndDrainAsync()
    {
        lock (_sync)
        {
            _accepting = false;
            // No entry can follow this, so the returned task completes when the count next reaches
            // zero, or is already complete if it is zero now.
            return _drained.Task;
        }
    }

    internal void Reopen()
    {
        lock (_sync)
        {
            // Reopening while leases are still out would let new entries join a drain that a
            // closer may still be awaiting.
            if (_activeOperations != 0)
            {
                throw new InvalidOperationException("Compatible operation admission cannot reopen before its drain completes.");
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
        var signal = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        signal.SetResult();
        return signal;
    }

    private sealed class Lease(CompatibleOperationAdmissionGate owner) : IDisposable
    {
        public void Dispose()
        {
            // The exchange clears the owner on the first Dispose, so a repeated Dispose never
            // lowers the count twice.
            Interlocked.Exchange(ref owner, null)?.Exit();
        }
    }
}
