using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Peldedex.Service.Supervisor;

/// <summary>
/// Opens the process that started a given process, read from the kernel's basic process
/// information. Null when the parent is gone, its id was never recorded, or Windows refuses.
/// The caller verifies the parent's identity before trusting it.
/// </summary>
internal static class WindowsLauncherParent
{
    private const int ProcessBasicInformation = 0;

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessBasicInformationData
    {
        public IntPtr ExitStatus;
        public IntPtr PebBaseAddress;
        public IntPtr AffinityMask;
        public IntPtr BasePriority;
        public IntPtr UniqueProcessId;
        public IntPtr InheritedFromUniqueProcessId;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(
        IntPtr processHandle, int processInformationClass, out ProcessBasicInformationData processInformation,
        int processInformationLength, out int returnLength);

    internal static Process? Open(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);
        var status = NtQueryInformationProcess(
            process.Handle, ProcessBasicInformation, out var information,
            Marshal.SizeOf<ProcessBasicInformationData>(), out _);
        var parentId = information.InheritedFromUniqueProcessId.ToInt64();
        if (status != 0 || parentId <= 0 || parentId > int.MaxValue)
        {
            return null;
        }
        try
        {
            return Process.GetProcessById((int)parentId);
        }
        catch (ArgumentException)
        {
            // The parent has already exited.
            return null;
        }
    }
}
