/*
 * Declares the kernel32 and advapi32 calls the console owner uses. With them it reads a process's
 * creation, exit, kernel and user times, opens files and reads their identity and security
 * descriptors. Each call sets the last error, so a false or invalid result can be explained with
 * Marshal.GetLastWin32Error.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service;

/// <summary>The Windows calls the console owner uses to read a retained process's times and to pin its files.</summary>
internal static partial class NativeMethods
{
    /// <summary>
    /// Windows FILETIME split into halves: ((ulong)High &lt;&lt; 32) | Low gives 100-nanosecond
    /// intervals since 1601, or a duration for kernel and user time.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct KernelFileTime
    {
        public uint Low;
        public uint High;
    }

    /// <summary>
    /// Reads a process's creation, exit, kernel and user times through its handle; a false return
    /// means none of the outputs can be relied on.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetProcessTimes(
        SafeProcessHandle process,
        out KernelFileTime creationTime,
        out KernelFileTime exitTime,
        out KernelFileTime kernelTime,
        out KernelFileTime userTime);
    /// <summary>
    /// Mirrors BY_HANDLE_FILE_INFORMATION field for field. VolumeSerial together with IndexHigh and
    /// IndexLow identifies a file on its volume, and Links is its hard-link count.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ConsoleOwnerFileInformation
    {
        public uint Attributes;
        public KernelFileTime CreationTime;
        public KernelFileTime LastAccessTime;
        public KernelFileTime LastWriteTime;
        public uint VolumeSerial;
        public uint SizeHigh;
        public uint SizeLow;
        public uint Links;
        public uint IndexHigh;
        public uint IndexLow;
    }

    /// <summary>
    /// Returns a SafeFileHandle, which closes itself; callers must check IsInvalid because failure
    /// does not throw.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern SafeFileHandle CreateFileWSafe(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        nint securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        nint templateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetFileInformationByHandle(SafeFileHandle file, out ConsoleOwnerFileInformation information);

    // Raw-handle forms for pins that keep their own handle lifetime (ConsoleOwnerCreatedMetadataPin).
    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    internal static extern nint CreateFileW(
        string fileName,
        uint desiredAccess,
        uint shareMode,
        nint securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        nint templateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetFileInformationByHandle(nint file, out ConsoleOwnerFileInformation information);

    /// <summary>
    /// Binds GetFileInformationByHandleEx to a fixed file-ID result; size must be that struct's
    /// byte size.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandleEx", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetFileId(nint file, int informationClass, out ConsoleOwnerFileIdInfo info, uint size);

    /// <summary>
    /// The byte-array form lets a caller pass an information class whose result has a variable
    /// length.
    /// </summary>
    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandleEx", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetFileInformationByHandleEx(nint file, int informationClass, byte[] buffer, uint size);

    /// <summary>
    /// A call with a too-small buffer fails and reports the needed size in lengthNeeded, so a
    /// caller can size the descriptor and call again.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetKernelObjectSecurity(nint handle, uint requestedInformation, byte[] descriptor, uint length, out uint lengthNeeded);
}
