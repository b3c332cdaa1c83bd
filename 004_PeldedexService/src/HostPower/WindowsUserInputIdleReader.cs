/*
 * Reports how long ago the interactive session last received input on Windows, or null on other
 * systems or when the native query fails.
 */
using System.Runtime.InteropServices;

namespace Peldedex.Service.HostPower;

/// <summary>Reads the interactive session's last-input tick count on Windows.</summary>
internal sealed class WindowsUserInputIdleReader : IUserInputIdleReader
{
    public TimeSpan? SinceLastInput()
    {
        if (!OperatingSystem.IsWindows()) return null;

        var info = new NativeMethods.LastInputInfo { Size = (uint)Marshal.SizeOf<NativeMethods.LastInputInfo>() };
        if (!NativeMethods.GetLastInputInfo(ref info)) return null;
        // Unchecked 32-bit subtraction survives tick-counter wraparound: last input 4294967291
        // casts to -5, and at tick 5 yields 10 ms.
        return TimeSpan.FromMilliseconds(unchecked((uint)(Environment.TickCount - (int)info.Time)));
    }
}
