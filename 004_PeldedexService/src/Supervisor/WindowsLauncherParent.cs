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
    internal static Process? Open(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);
        var information = default(Peldedex.Core.IO.NativeMethods.ProcessBasicInformation);
        var status = Peldedex.Core.IO.NativeMethods.NtQueryInformationProcess(
            process.Handle, Peldedex.Core.IO.NativeMethods.BasicInformation, ref information,
            Marshal.SizeOf<Peldedex.Core.IO.NativeMethods.ProcessBasicInformation>(), out _);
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
