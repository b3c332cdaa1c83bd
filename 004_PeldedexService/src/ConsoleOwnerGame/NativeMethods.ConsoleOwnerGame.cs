/*
 * Declares Windows interop for the game owner: pipes and handle inheritance, suspended process
 * creation, jobs reporting through an I/O completion port, job accounting, exit codes and
 * per-handle file information. The structures mirror their Win32 layouts in sequential order, and
 * every import sets SetLastError so callers can read the failure reason. Raw nint handles returned
 * in structures belong to the caller to close.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service;

/// <summary>
/// The Windows calls the console-owner game child uses: a suspended console process with
/// redirected standard handles, assigned to a job whose messages arrive on a completion port.
/// </summary>
internal static partial class NativeMethods
{
    /// <summary>
    /// SECURITY_ATTRIBUTES layout: Length must hold the structure's size, and InheritHandle is
    /// marshaled as a 4-byte BOOL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ConsoleOwnerGameSecurityAttributes
    {
        public int Length;
        public nint SecurityDescriptor;
        [MarshalAs(UnmanagedType.Bool)] public bool InheritHandle;
    }

    /// <summary>
    /// STARTUPINFOW layout: Cb must hold the structure's size, and the standard handles apply only
    /// when Flags requests them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct ConsoleOwnerGameStartupInfo
    {
        public int Cb;
        public string? Reserved;
        public string? Desktop;
        public string? Title;
        public int X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags;
        public short ShowWindow, Reserved2;
        public nint Reserved2Pointer;
        public nint StdInput, StdOutput, StdError;
    }

    /// <summary>
    /// PROCESS_INFORMATION: the process and thread handles come back raw and must be closed by
    /// whoever receives them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ConsoleOwnerGameProcessInformation
    {
        public nint Process;
        public nint Thread;
        public uint ProcessId;
        public uint ThreadId;
    }

    /// <summary>
    /// JOBOBJECT_ASSOCIATE_COMPLETION_PORT: the key is echoed in every job message posted to the
    /// port.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ConsoleOwnerGameJobCompletionPort
    {
        public nint CompletionKey;
        public nint CompletionPort;
    }

    /// <summary>
    /// JOBOBJECT_BASIC_ACCOUNTING_INFORMATION: times are in 100-nanosecond units, and
    /// ActiveProcesses counts processes still in the job.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ConsoleOwnerGameJobAccounting
    {
        public long TotalUserTime, TotalKernelTime, ThisPeriodTotalUserTime, ThisPeriodTotalKernelTime;
        public uint TotalPageFaultCount, TotalProcesses, ActiveProcesses, TotalTerminatedProcesses;
    }

    [DllImport("kernel32.dll", EntryPoint = "CreatePipe", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ConsoleOwnerGameCreatePipe(out SafeFileHandle read, out SafeFileHandle write,
        ref ConsoleOwnerGameSecurityAttributes attributes, uint size);

    /// <summary>
    /// Used with HANDLE_FLAG_INHERIT to decide which pipe ends a child can inherit.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "SetHandleInformation", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ConsoleOwnerGameSetHandleInformation(SafeHandle handle, uint mask, uint flags);

    /// <summary>
    /// The command line is passed as a mutable char array because CreateProcessW may write into
    /// that buffer.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateProcessW", CharSet = CharSet.Unicode, SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ConsoleOwnerGameCreateProcess(string applicationName, char[] commandLine,
        nint processAttributes, nint threadAttributes, [MarshalAs(UnmanagedType.Bool)] bool inheritHandles,
        uint creationFlags, string environment, string currentDirectory,
        ref ConsoleOwnerGameStartupInfo startupInfo, out ConsoleOwnerGameProcessInformation processInformation);

    [DllImport("kernel32.dll", EntryPoint = "CreateJobObjectW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeFileHandle ConsoleOwnerGameCreateJob(nint attributes, string? name);

    /// <summary>
    /// Passing INVALID_HANDLE_VALUE as the file with no existing port creates a new, unassociated
    /// port.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateIoCompletionPort", SetLastError = true)]
    internal static extern SafeFileHandle ConsoleOwnerGameCreatePort(nint file, nint existingPort, nuint key, uint threads);

    [DllImport("kernel32.dll", EntryPoint = "SetInformationJobObject", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ConsoleOwnerGameSetJobPort(SafeFileHandle job, int informationClass,
        ref ConsoleOwnerGameJobCompletionPort information, int length);

    [DllImport("kernel32.dll", EntryPoint = "QueryInformationJobObject", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ConsoleOwnerGameQueryJobAccounting(SafeFileHandle job, int informationClass,
        out ConsoleOwnerGameJobAccounting information, int length, nint returned);

    [DllImport("kernel32.dll", EntryPoint = "AssignProcessToJobObject", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ConsoleOwnerGameAssignToJob(SafeFileHandle job, SafeProcessHandle process);

    /// <summary>
    /// For job notifications, message is the job message id and value carries the process id
    /// involved.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetQueuedCompletionStatus", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ConsoleOwnerGameGetPortPacket(SafeFileHandle port, out uint message,
        out nuint key, out nint value, uint milliseconds);

    /// <summary>
    /// Posts a caller-made packet, which can wake a thread blocked on the port.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "PostQueuedCompletionStatus", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ConsoleOwnerGamePostPortPacket(SafeFileHandle port, uint message, nuint key, nint value);

    /// <summary>
    /// Returns the previous suspend count, or 0xFFFFFFFF on failure.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "ResumeThread", SetLastError = true)]
    internal static extern uint ConsoleOwnerGameResumeThread(SafeFileHandle thread);

    /// <summary>
    /// While the process is still running, the reported code is STILL_ACTIVE, not a real exit code.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetExitCodeProcess", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ConsoleOwnerGameGetExitCode(SafeProcessHandle process, out uint code);

    /// <summary>
    /// Byte-buffer form of GetFileInformationByHandleEx, used by RequireNoDirectoryStreams.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandleEx", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool ConsoleOwnerGameReadStreams(SafeFileHandle file, int informationClass,
        byte[] buffer, uint size);

    /// <summary>FILE_ID_INFO: the volume serial number and the 128-bit file id, low half first.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ConsoleOwnerFileIdInfo
    {
        public ulong Volume;
        public ulong Low;
        public ulong High;
    }

    /// <summary>
    /// Struct overload of the same entry point; size should be the size of ConsoleOwnerFileIdInfo.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandleEx", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int informationClass,
        out ConsoleOwnerFileIdInfo info, uint size);
}
