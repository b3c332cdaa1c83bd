/*
 * Declares the Windows GetFileInformationByHandle call under its own name, with a sequential
 * struct that mirrors the native record. An open handle yields attributes, times, volume serial,
 * size, link count and file index.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service;

/// <summary>The Windows call that pins a diagnostic input file: its attributes and link count.</summary>
internal static partial class NativeMethods
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct FeedbackDiagnosticPreviewStoreFileInformation
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
        public uint VolumeSerialNumber;
        /// <summary>
        /// The size arrives as two 32-bit halves: size = FileSizeHigh × 2^32 + FileSizeLow, so high
        /// 1 and low 0 give 4,294,967,296 bytes.
        /// </summary>
        public uint FileSizeHigh;
        public uint FileSizeLow;
        public uint Links;
        public uint FileIndexHigh;
        public uint FileIndexLow;
    }

    [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static extern bool GetFileInformationByHandleIntoFeedbackDiagnosticPreviewStoreFileInformation(
        SafeFileHandle file, out FeedbackDiagnosticPreviewStoreFileInformation information);
}
