/*
 * Declares kernel32 imports with SetLastError, so callers can read the Win32 error after a
 * failure, and safe-handle return types, so the handles close on disposal.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service;

/// <summary>
/// The Windows calls InstallFolderProcesses makes to read a process image path and the final form
/// of a file or folder path.
/// </summary>
internal static partial class NativeMethods
{
    /// <summary>
    /// A failed open yields an invalid handle, which callers detect with IsInvalid.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern SafeProcessHandle OpenProcess(uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, int processId);

    /// <summary>
    /// The size argument carries the buffer's capacity in characters going in, and the number of
    /// characters written coming back.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool QueryFullProcessImageNameW(SafeProcessHandle process, uint flags, StringBuilder exeName, ref int size);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeFileHandle CreateFileW(string path, uint desiredAccess, FileShare share,
        IntPtr securityAttributes, FileMode creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

    /// <summary>
    /// A return of zero means failure. A return larger than pathCapacity is the buffer size needed.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, StringBuilder path, int pathCapacity, uint flags);
}
