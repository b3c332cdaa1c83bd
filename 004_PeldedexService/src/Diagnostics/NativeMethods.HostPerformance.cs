/*
 * Declares the native calls for sampling host memory and processor power. GlobalMemoryStatusEx
 * fills a sequential struct, and CallNtPowerInformation writes into a caller-allocated buffer
 * whose layout depends on the information level.
 */
using System.Runtime.InteropServices;

namespace Peldedex.Service;

/// <summary>The Windows calls for host memory and processor frequency samples.</summary>
internal static partial class NativeMethods
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct MemoryStatusEx
    {
        /// <summary>
        /// GlobalMemoryStatusEx requires Length to hold the struct's size before the call, so
        /// callers must set it first.
        /// </summary>
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhysical;
        public ulong AvailablePhysical;
        public ulong TotalPageFile;
        public ulong AvailablePageFile;
        public ulong TotalVirtual;
        public ulong AvailableVirtual;
        public ulong AvailableExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [DllImport("powrprof.dll")]
    internal static extern uint CallNtPowerInformation(int informationLevel, IntPtr inputBuffer, uint inputBufferLength, IntPtr outputBuffer, uint outputBufferLength);
}
