using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Peldedex.Desktop;

/// <summary>
/// Reads the PID of the process that started a process, from its basic information. Null when the
/// process is gone or can't be queried.
/// </summary>
internal static class ProcessParentId
{
    internal static int? TryGet(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            // PROCESS_BASIC_INFORMATION is six pointer-sized fields; the parent PID is the last.
            var size = (uint)(6 * IntPtr.Size);
            var buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                if (NativeMethods.NtQueryInformationProcess(process.SafeHandle, 0, buffer, size, out _) != 0)
                    return null;
                return (int)Marshal.ReadIntPtr(buffer, 5 * IntPtr.Size);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException
            or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return null;
        }
    }
}
