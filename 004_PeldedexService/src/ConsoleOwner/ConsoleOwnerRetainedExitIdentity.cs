/*
 * Reads a retained process handle's exit identity without blocking. An unsignaled handle yields a
 * snapshot with false and zeros. A signaled handle yields its process id plus creation and exit
 * times converted to managed file-time values. Signaled polls WaitForSingleObject with a zero
 * timeout: WAIT_OBJECT_0 means true, WAIT_TIMEOUT means false, and WAIT_FAILED raises a
 * Win32Exception.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service.ConsoleOwner;

internal sealed record KernelProcessExitIdentitySnapshot(bool Signaled,
    uint ProcessId, long StartedAtFileTimeUtc, long ExitedAtFileTimeUtc);

internal static class ConsoleOwnerRetainedExitIdentity
{
    internal static KernelProcessExitIdentitySnapshot Read(SafeProcessHandle handle)
    {
        if (!Signaled(handle)) { return new(false, 0, 0, 0); }
        uint descendant = NativeMethods.GetProcessId(handle);
        if (descendant == 0) { throw new Win32Exception(Marshal.GetLastWin32Error()); }
        if (!NativeMethods.GetProcessTimes(handle, out var creation,
            out var exit, out _, out _)) { throw new Win32Exception(Marshal.GetLastWin32Error()); }
        // The signal is checked again after the queries, so the snapshot is returned only if the
        // handle is still signaled.
        if (!Signaled(handle)) { throw new UnauthorizedAccessException("Retained exit signal changed."); }
        return new(true, descendant,
            ConsoleOwnerKernelFileTime.ToManaged(creation.Low, creation.High),
            ConsoleOwnerKernelFileTime.ToManaged(exit.Low, exit.High));
    }

    private static bool Signaled(SafeProcessHandle handle)
    {
        uint result = NativeMethods.WaitForSingleObject(handle, 0);
        if (result == 0) { return true; }
        if (result == 0x102) { return false; }
        if (result == uint.MaxValue) { throw new Win32Exception(Marshal.GetLastWin32Error()); }
        throw new InvalidOperationException("Retained process wait result invalid.");
    }
}
