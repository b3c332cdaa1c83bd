/*
 * Holds raw Win32 constants and the DeviceIoControl import. All marshalling is left to the caller:
 * the input is a byte array with its size, and the output is a raw pointer with its size.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service;

/// <summary>
/// The Windows call DirectoryJunction makes to write a junction's mount-point data.
/// </summary>
internal static partial class NativeMethods
{
    internal const uint FsctlSetReparsePoint = 0x000900A4;
    internal const uint IoReparseTagMountPoint = 0xA0000003;
    internal const uint FileFlagBackupSemantics = 0x02000000;
    internal const uint FileFlagOpenReparsePoint = 0x00200000;
    internal const uint GenericWrite = 0x40000000;

    /// <summary>
    /// SetLastError = true keeps the Win32 error, so a caller can read it with
    /// Marshal.GetLastWin32Error after a false return.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool DeviceIoControl(SafeFileHandle device, uint ioControlCode, byte[] inBuffer, int inBufferSize,
        IntPtr outBuffer, int outBufferSize, out int bytesReturned, IntPtr overlapped);
}
