/*
 * Checks on Windows whether a recorded Icarus process is still the same process and minimises its
 * main window. The check compares start time and executable path against the recorded identity.
 * Every outcome, including access failures, is reported as a poll result instead of an exception.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Peldedex.Core.Ipc;

namespace Peldedex.Service.Games;

internal sealed class WindowsIcarusWindowPoller : IIcarusWindowPoller
{
    private const int SwMinimize = 6;

    public IcarusWindowPollResult PollAndMinimize(IcarusProcessRunIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        try
        {
            // GetProcessById throws ArgumentException when no process has this ID, which the catch
            // below maps to ProcessUnavailable.
            using var process = Process.GetProcessById(identity.ProcessId);
            if (process.HasExited)
            {
                return IcarusWindowPollResult.ProcessUnavailable;
            }

            DateTime startTime = process.StartTime;
            DateTime utc = startTime.ToUniversalTime();
            string processPath = process.MainModule?.FileName
                ?? throw new InvalidOperationException(
                    "The Icarus shipping executable path is unavailable.");
            string executablePath = Path.GetFullPath(processPath);
            // Matching the start time and the path guards against the ID having been reused by an
            // unrelated process.
            if (new DateTimeOffset(utc) != identity.ProcessStartedAtUtc
                || !string.Equals(
                    executablePath,
                    identity.ExecutablePath,
                    StringComparison.OrdinalIgnoreCase))
            {
                return IcarusWindowPollResult.IdentityMismatch;
            }

            // Refresh drops the Process object's cached data so that MainWindowHandle reflects the
            // current window.
            process.Refresh();
            nint window = process.MainWindowHandle;
            if (window == nint.Zero)
            {
                return IcarusWindowPollResult.WaitingForWindow;
            }

            // The window's owning process is confirmed again before and after minimising, in case
            // the handle now belongs to another process.
            NativeMethods.GetWindowThreadProcessId(window, out uint windowProcess);
            if (windowProcess != identity.ProcessId)
            {
                return IcarusWindowPollResult.IdentityMismatch;
            }

            if (NativeMethods.IsIconic(window))
            {
                return IcarusWindowPollResult.Minimized;
            }

            // ShowWindowAsync does not wait for the window to react. If it is not yet iconic, the
            // result is WaitingForWindow and the next poll checks again.
            NativeMethods.ShowWindowAsync(window, SwMinimize);
            NativeMethods.GetWindowThreadProcessId(window, out windowProcess);
            if (windowProcess != identity.ProcessId)
            {
                return IcarusWindowPollResult.IdentityMismatch;
            }

            return NativeMethods.IsIconic(window)
                ? IcarusWindowPollResult.Minimized
                : IcarusWindowPollResult.WaitingForWindow;
        }
        catch (ArgumentException)
        {
            return IcarusWindowPollResult.ProcessUnavailable;
        }
        catch (Exception exception) when (
            exception is InvalidOperationException
            or NotSupportedException
            or Win32Exception)
        {
            return IcarusWindowPollResult.InspectionUnavailable;
        }
    }
}
