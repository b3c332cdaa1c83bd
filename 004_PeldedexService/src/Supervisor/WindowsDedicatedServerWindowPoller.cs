/*
 * Confirms that the process with the recorded id still has the recorded start time and executable
 * path. It then walks every top-level window and asks each visible window owned by that process to
 * minimize. The outcome is Minimized once all such windows are iconic, and Waiting while a request
 * is still settling or no visible window exists yet. It reports IdentityMismatch for a different
 * process under the same id, and Unavailable when not on Windows, when the process has exited, or
 * when an inspection error is caught.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace Peldedex.Service.Supervisor;

// Exact-process inspection only. Window titles are never queried; only visible
// windows owned by the already-accepted Server process identity are minimized.
internal sealed record DedicatedServerWindowIdentity(
    int ProcessId, DateTimeOffset StartedAtUtc, string ExecutablePath);

internal sealed class WindowsDedicatedServerWindowPoller : IDedicatedServerWindowPoller
{
    /// <summary>
    /// Win32 show command for minimizing a window.
    /// </summary>
    private const int ShowMinimize = 6;

    public DedicatedServerWindowResult Poll(DedicatedServerWindowIdentity identity)
    {
        if (!OperatingSystem.IsWindows())
            return DedicatedServerWindowResult.Unavailable;
        try
        {
            // Throws ArgumentException when no process has this id, which ends in Unavailable.
            using var process = Process.GetProcessById(identity.ProcessId);
            // Reading Handle opens the process up front, so denied access surfaces as a caught
            // exception that maps to Unavailable.
            _ = process.Handle;
            if (process.HasExited)
                return DedicatedServerWindowResult.Unavailable;
            // Start time and path together reject a recycled process id that now belongs to
            // another program.
            if (process.StartTime.ToUniversalTime() != identity.StartedAtUtc.UtcDateTime ||
                !string.Equals(process.MainModule?.FileName, identity.ExecutablePath,
                    StringComparison.OrdinalIgnoreCase))
                return DedicatedServerWindowResult.IdentityMismatch;

            var found = false;
            var pending = false;
            // No title or class check is attempted; ownership alone selects the window.
            NativeMethods.EnumWindows(delegate(IntPtr handle, IntPtr _)
            {
                NativeMethods.GetWindowThreadProcessId(handle, out var owner);
                if (owner != (uint)identity.ProcessId ||
                    !NativeMethods.IsWindowVisible(handle))
                    return true;
                found = true;
                if (!NativeMethods.IsIconic(handle))
                {
                    // The async call only posts the request, so the window may not be iconic yet
                    // on the recheck; pending then turns the result into Waiting for a later poll.
                    NativeMethods.ShowWindowAsync(handle, ShowMinimize);
                    if (!NativeMethods.IsIconic(handle))
                        pending = true;
                }
                return true;
            }, IntPtr.Zero);
            // The process may exit during enumeration, and this recheck keeps a dead process from
            // reporting Minimized.
            if (process.HasExited)
                return DedicatedServerWindowResult.Unavailable;
            // No visible window also yields Waiting, not Minimized.
            return found && !pending ? DedicatedServerWindowResult.Minimized : DedicatedServerWindowResult.Waiting;
        }
        catch (ArgumentException)
        {
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or NotSupportedException)
        {
        }
        return DedicatedServerWindowResult.Unavailable;
    }
}
