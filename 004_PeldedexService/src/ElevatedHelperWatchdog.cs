/*
 * Arms a one-shot timer that, once the given lifetime passes, ends the process with
 * Environment.FailFast or calls a supplied action. Disposing the watchdog before then cancels the
 * timer.
 */
namespace Peldedex.Service;

internal sealed class ElevatedHelperWatchdog : IDisposable
{
    private readonly Timer _timer;
    private int _disposed;

    private ElevatedHelperWatchdog(TimeSpan lifetime, Action terminateProcess)
    {
        if (lifetime <= TimeSpan.Zero) { throw new ArgumentOutOfRangeException(nameof(lifetime)); }
        ArgumentNullException.ThrowIfNull(terminateProcess);
        // An infinite period makes the callback fire once. The action is passed as timer state,
        // which keeps the lambda static.
        _timer = new Timer(static state => ((Action)state!).Invoke(), terminateProcess, lifetime, Timeout.InfiniteTimeSpan);
    }

    public static ElevatedHelperWatchdog Start(TimeSpan lifetime) =>
        new(lifetime, static () => Environment.FailFast("An elevated Peldedex helper exceeded its hard operation lifetime."));

    internal static ElevatedHelperWatchdog Start(TimeSpan lifetime, Action terminateProcess) =>
        new(lifetime, terminateProcess);

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) == 0) { _timer.Dispose(); }
    }
}
