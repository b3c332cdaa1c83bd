/*
 * Declares the Windows calls that find which process is at the other end of a named pipe, and read
 * that process's session, executable path, start time and whether it has exited. The pipe calls
 * give a process id, OpenProcess turns an id into a handle, and the remaining calls read from that
 * handle.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service;

/// <summary>
/// The Windows calls that identify a pipe peer process. Other parts of the Service declare theirs
/// in their own parts of this class.
/// </summary>
internal static partial class NativeMethods
{
    /// <summary>
    /// Mirrors FILETIME: one 64-bit count of 100-nanosecond intervals split into two 32-bit halves,
    /// recombined as High shifted left 32 bits OR Low.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct NamedPipePeerIdentityFileTime
    {
        public uint Low;
        public uint High;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint serverProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

    [DllImport("kernel32.dll")]
    internal static extern uint GetCurrentProcessId();

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern SafeProcessHandle OpenProcess(uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, uint processId);

    /// <summary>
    /// size is both in and out, counted in characters: on entry it is the StringBuilder's capacity,
    /// and on return it is the length written without the terminator.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, StringBuilder exeName, ref int size);

    [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "GetProcessTimes")]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetProcessTimesIntoNamedPipePeerIdentityFileTime(
        SafeProcessHandle process,
        out NamedPipePeerIdentityFileTime creationTime,
        out NamedPipePeerIdentityFileTime exitTime,
        out NamedPipePeerIdentityFileTime kernelTime,
        out NamedPipePeerIdentityFileTime userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern uint GetProcessId(SafeProcessHandle process);

    /// <summary>
    /// Returns a wait code: 0 once the process has ended, or WAIT_TIMEOUT (0x102) if the
    /// milliseconds pass first.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);
}
