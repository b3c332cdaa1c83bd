/*
 * Runs a change operation while polling its progress in the background. The change and every
 * progress read share one generated operation id. A watcher loop passes each result to a display
 * callback until the change finishes, then is stopped and awaited.
 */
using Peldedex.Core.Ipc;

namespace Peldedex.Desktop;

internal static class OperationProgressWatcher
{
    internal static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    public static async Task<T> RunAsync<T>(
        Func<Guid, Task<T>> change,
        Func<Guid, CancellationToken, Task<OperationProgressResult>> readProgress,
        Action<OperationProgressResult> show,
        TimeSpan? pollInterval = null)
    {
        // The same id goes to the change and to every progress read, so each read asks about this
        // operation only.
        var operationId = Guid.NewGuid();
        using var stop = new CancellationTokenSource();
        var watch = WatchAsync(token => readProgress(operationId, token), show,
            stop.Token, pollInterval ?? PollInterval);
        // The finally block runs on success and on failure alike. It cancels the watcher and waits
        // for it to finish, so polling has ended before the result or exception reaches the
        // caller.
        try { return await change(operationId); }
        finally { stop.Cancel(); await watch; }
    }

    internal static async Task WatchAsync(
        Func<CancellationToken, Task<OperationProgressResult>> readProgress,
        Action<OperationProgressResult> show,
        CancellationToken token,
        TimeSpan pollInterval)
    {
        try
        {
            while (!token.IsCancellationRequested)
            {
                // Each poll waits first, so the first read comes one interval after the start. A
                // cancel during the wait throws OperationCanceledException, which ends the loop
                // quietly.
                await Task.Delay(pollInterval, token);
                OperationProgressResult progress;
                // Any failure to read progress just stops the watching. The change itself keeps
                // running and its outcome is not affected.
                try { progress = await readProgress(token); }
                catch (Exception) { return; }
                // A result that arrives after stop was requested is dropped rather than shown.
                if (token.IsCancellationRequested) return;
                show(progress);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
