/*
 * A single cancellable delay for a given TimeSpan, named for the Icarus watchdog.
 */
namespace Peldedex.Service.Games;

internal interface IIcarusWatchdogDelay
{
    Task DelayAsync(TimeSpan delay, CancellationToken cancellationToken);
}
