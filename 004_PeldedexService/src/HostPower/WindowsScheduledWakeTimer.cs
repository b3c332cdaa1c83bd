using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service.HostPower;

/// <summary>A Windows waitable timer that resumes the PC from sleep at the scheduled instant.</summary>
internal sealed class WindowsScheduledWakeTimer : IScheduledWakeTimer, IDisposable
{
    private readonly object _sync = new();
    private SafeWaitHandle? _timer;

    public void Configure(DateTimeOffset? wakeAtUtc)
    {
        lock (_sync)
        {
            _timer ??= NativeMethods.CreateWaitableTimerW(IntPtr.Zero, true, null);
            if (_timer.IsInvalid)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows could not create the wake timer.");
            if (wakeAtUtc is not { } at)
            {
                NativeMethods.CancelWaitableTimer(_timer);
                return;
            }
            long due = at.UtcDateTime.ToFileTimeUtc();
            if (!NativeMethods.SetWaitableTimer(_timer, ref due, 0, IntPtr.Zero, IntPtr.Zero, true))
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Windows rejected the wake timer.");
        }
    }

    public void Dispose()
    {
        lock (_sync) _timer?.Dispose();
    }
}
