using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service;

/// <summary>The Windows calls the console owner uses to read a retained process's times.</summary>
internal static partial class NativeMethods
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct KernelFileTime
    {
        public uint Low;
        public uint High;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetProcessTimes(
        SafeProcessHandle process,
        out KernelFileTime creationTime,
        out KernelFileTime exitTime,
        out KernelFileTime kernelTime,
        out KernelFileTime userTime);
}
