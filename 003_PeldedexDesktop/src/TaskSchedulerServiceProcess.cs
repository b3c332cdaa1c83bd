/*
 * Looks up the process ID of the service named Schedule through the Service Control Manager. It
 * returns null if the manager or service can't be opened, the status query fails, the service
 * isn't running, or the service reports ID 0.
 */
using System.Runtime.InteropServices;

namespace Peldedex.Desktop;

internal static class TaskSchedulerServiceProcess
{
    /// <summary>
    /// Win32 access rights and codes; connect-only and query-status access are all the lookup
    /// needs.
    /// </summary>
    private const uint ScManagerConnect = 0x0001;
    private const uint ServiceQueryStatus = 0x0004;
    private const int ScStatusProcessInfo = 0;
    private const uint ServiceRunning = 0x00000004;

    public static int? TryGetId()
    {
        var scm = NativeMethods.OpenSCManager(null, null, ScManagerConnect);
        if (scm == nint.Zero) return null;
        try
        {
            var service = NativeMethods.OpenService(
                scm, "Schedule", ServiceQueryStatus);
            if (service == nint.Zero) return null;
            // Handles are closed in reverse order of opening: the service first, then the manager.
            try
            {
                var size = (uint)Marshal.SizeOf<NativeMethods.ServiceStatusProcess>();
                if (!NativeMethods.QueryServiceStatusEx(
                        service, ScStatusProcessInfo, out var status,
                        size, out _) ||
                    status.CurrentState != ServiceRunning ||
                    status.ProcessId == 0)
                    return null;
                // The cast is checked, so an ID above int.MaxValue throws OverflowException
                // instead of wrapping.
                return checked((int)status.ProcessId);
            }
            finally { NativeMethods.CloseServiceHandle(service); }
        }
        finally { NativeMethods.CloseServiceHandle(scm); }
    }
}
