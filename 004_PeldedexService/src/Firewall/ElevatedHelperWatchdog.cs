/*
 * Ends the process when an elevated operation outlives a wall-clock limit. A one-shot timer runs
 * the termination action once the lifetime passes, unless Dispose stops it first.
 */
namespace Peldedex.Service.Firewall;

internal sealed class ElevatedHelperWatchdog : IDisposable
{
    private readonly Timer _timer;
    private int _disposed;

    private ElevatedHelperWatchdog(TimeSpan lifetime, Action terminateProcess)
    {
        if (lifetime <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(lifetime));
        ArgumentNullException.ThrowIfNull(terminateProcess);
        // With an infinite period, the timer fires at most once.
        _timer = new Timer(static state =>
        {
            ((Action)state!)();
        }, terminateProcess, lifetime, Timeout.InfiniteTimeSpan);
    }

    public static ElevatedHelperWatchdog Start(TimeSpan lifetime)
    {
        return new ElevatedHelperWatchdog(lifetime, static () => Environment.FailFast("An elevated Peldedex helper exceeded its hard operation lifetime."));
    }

    internal static ElevatedHelperWatchdog Start(TimeSpan lifetime, Action terminateProcess)
    {
        return new ElevatedHelperWatchdog(lifetime, terminateProcess);
    }

    public void Dispose()
    {
        // The exchange makes repeated or concurrent Dispose calls dispose the timer only once.
        if (Interlocked.Exchange(ref _disposed, 1) == 0) _timer.Dispose();
    }
}
