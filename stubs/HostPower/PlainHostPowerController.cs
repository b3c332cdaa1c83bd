// Stand-in for Windows power management on this machine (Linux). Windows keeps the host awake
// through SetThreadExecutionState and puts it to sleep through SetSuspendState (kernel32,
// powrprof), which this machine lacks. The stay-awake hold is the interface's own, which does
// nothing; the sleep request refuses as WindowsHostPowerController does off Windows. The start
// used here registers it in place of WindowsHostPowerController.
using Peldedex.Service.HostPower;

namespace Peldedex.Stubs;

internal sealed class PlainHostPowerController : IHostPowerController
{
    private readonly WindowsHostPowerController _windows = new();

    public Task RequestSleepAsync(CancellationToken cancellationToken) => _windows.RequestSleepAsync(cancellationToken);
}
