/*
 * Guards per-profile work with a locked set of busy ids. RunAsync claims the id, reports the
 * change, awaits the operation, and then releases the id and reports again, even if the operation
 * fails.
 */
namespace Peldedex.Desktop;

internal sealed class NativeProfileOperations {
    private readonly HashSet<Guid> _pending = new();

    internal bool Contains(Guid id) {
        lock (_pending) return _pending.Contains(id);
    }

    internal bool Add(Guid id) {
        lock (_pending) return _pending.Add(id);
    }

    internal void Remove(Guid id) {
        lock (_pending) _pending.Remove(id);
    }

    internal async Task<bool> RunAsync(Guid id, Func<Task> operation, Action changed) {
        if (!Add(id)) return false;
        try {
            changed();
            await operation();
            return true;
        } finally {
            Remove(id);
            changed();
        }
    }
}
