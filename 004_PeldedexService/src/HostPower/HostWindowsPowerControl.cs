using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Peldedex.Service.HostPower;

/// <summary>Puts the host to sleep.</summary>
internal interface IHostPowerController
{
    Task RequestSleepAsync(CancellationToken cancellationToken);

    /// <summary>Holds the system awake, or releases the hold. By default
    /// this does nothing.</summary>
    void HoldAwake(bool hold) { }
}

internal sealed class WindowsHostPowerController : IHostPowerController
{
    /// <summary>
    /// Each controller owns its own stay-awake hold.
    /// </summary>
    private readonly WindowsStayAwakeRequest _awake = new();

    public Task RequestSleepAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Host sleep is available only on Windows.");

        // Our own sleep hold would keep the request from being honoured.
        bool held = _awake.IsHeld;
        // The hold is dropped for the request and put back afterwards, even if Windows refuses.
        _awake.Set(false);
        try
        {
            // Requests sleep rather than hibernation, without forcing, and leaves wake events
            // enabled so wake timers can still wake the host.
            if (!NativeMethods.SetSuspendState(false, force: false, disableWakeEvents: false))
                throw new Win32Exception(Marshal.GetLastWin32Error(),
                    "Windows rejected the host sleep request.");
        }
        finally { _awake.Set(held); }

        return Task.CompletedTask;
    }

    public void HoldAwake(bool hold) => _awake.Set(hold);
}
