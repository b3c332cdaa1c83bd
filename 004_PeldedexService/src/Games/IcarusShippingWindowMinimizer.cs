/*
 * Repeatedly asks the window poller to minimise a specific Icarus process and stops at the first
 * outcome other than WaitingForWindow. With 40 polls and 250 ms between them, it waits at most 39
 * delays, about 9.75 seconds, before giving up with WaitingForWindow.
 */
using Peldedex.Core.Ipc;

namespace Peldedex.Service.Games;

internal sealed class IcarusShippingWindowMinimizer
{
    internal const int MaximumPolls = 40;
    internal static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    private readonly IIcarusWindowPoller _poller;
    private readonly IIcarusWatchdogDelay _delay;

    public IcarusShippingWindowMinimizer(IIcarusWindowPoller poller, IIcarusWatchdogDelay delay)
    {
        _poller = poller;
        _delay = delay;
    }

    public async Task<IcarusWindowPollResult> TryMinimizeAsync(
        IcarusProcessRunIdentity identity,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(identity);
        for (int attempt = 0; attempt < MaximumPolls; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var result = _poller.PollAndMinimize(identity);
            if (result != IcarusWindowPollResult.WaitingForWindow)
            {
                return result;
            }

            // No delay follows the last poll, so the method returns as soon as the final attempt
            // reports no window.
            if (attempt + 1 < MaximumPolls)
            {
                await _delay.DelayAsync(PollInterval, cancellationToken).ConfigureAwait(false);
            }
        }

        return IcarusWindowPollResult.WaitingForWindow;
    }
}
