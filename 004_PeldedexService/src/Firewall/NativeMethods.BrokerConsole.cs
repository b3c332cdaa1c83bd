using System.Runtime.InteropServices;

namespace Peldedex.Service;

/// <summary>The Windows console calls the elevated firewall broker uses to let go of its own console.</summary>
internal static partial class NativeMethods
{
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern uint GetConsoleProcessList([Out] uint[] processList, uint processCount);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool FreeConsole();
}
