/*
 * Tracks profile ids that have an operation in progress. RunAsync runs an operation only for an id
 * that is not yet tracked, so a repeat request returns false without running anything.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Peldedex.Desktop;

/// <summary>
/// Makes repeated requests for a profile that is already busy a harmless no-op.
/// </summary>
internal sealed class NativeProfileOperations
{
    /// <summary>
    /// This set is also the lock object for every member, so callers on different threads see it in
    /// a consistent state.
    /// </summary>
    private readonly HashSet<Guid> _pending = new();

    internal bool Contains(Guid id)
    {
        lock (_pending)
        {
            return _pending.Contains(id);
        }
    }

    internal bool Add(Guid id)
    {
        lock (_pending)
        {
            return _pending.Add(id);
        }
    }

    internal void Remove(Guid id)
    {
        lock (_pending)
        {
            _pending.Remove(id);
        }
    }

    internal async Task<bool> RunAsync(Guid id, Func<Task> operation, Action changed)
    {
        if (!Add(id))
        {
            return false;
        }

        try
        {
            changed();
            await operation();
            return true;
        }
        finally
        {
            // This runs even when the operation throws, so the id is freed and the change is
            // reported before the exception propagates.
            Remove(id);
            changed();
        }
    }
}
