/*
 * The production delay for the Icarus watchdog, which forwards directly to Task.Delay.
 */
namespace Peldedex.Service.Games;

internal sealed class SystemIcarusWatchdogDelay : IIcarusWatchdogDelay
{
    public Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken)
    {
        return Task.Delay(delay, cancellationToken);
    }
}
