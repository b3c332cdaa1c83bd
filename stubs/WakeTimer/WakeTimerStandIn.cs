// Stand-in for Windows' waitable wake timer (kernel32's CreateWaitableTimer and SetWaitableTimer),
// which this machine lacks. It holds the wake time it is given, or none when disarmed, and writes
// it to the Service log. The start used here registers it in place of WindowsScheduledWakeTimer.
using Microsoft.Extensions.Logging;
using Peldedex.Service.HostPower;

namespace Peldedex.Stubs;

internal sealed class WakeTimerStandIn(ILogger<WakeTimerStandIn> logger) : IScheduledWakeTimer
{
    internal DateTimeOffset? WakeAtUtc { get; private set; }

    public void Configure(DateTimeOffset? wakeAtUtc)
    {
        WakeAtUtc = wakeAtUtc;
        if (wakeAtUtc is { } at)
            logger.LogInformation("Wake timer armed for {WakeAtUtc:O}", at);
        else
            logger.LogInformation("Wake timer disarmed");
    }
}
