using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace Peldedex.Service.Packages;

/// <summary>
/// NTFS directory junctions: a server's folder that stands for the first server's folder of the
/// same name. A junction needs no privilege, unlike a symbolic link, and removing it leaves the
/// folder it points at untouched.
/// </summary>
internal static class DirectoryJunction
{
    /// <summary>
    /// Whether the path is a linked folder (a junction), dangling or not. Directory.Exists does not
    /// report a dangling one, so the attributes of the entry itself are read.
    /// </summary>
    internal static bool IsJunction(string path)
    {
        FileAttributes attributes;
        try
        {
            attributes = File.GetAttributes(path);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return false;
        }
        const FileAttributes Linked = FileAttributes.Directory | FileAttributes.ReparsePoint;
        return (attributes & Linked) == Linked && new DirectoryInfo(path).LinkTarget is not null;
    }

    /// <summary>The absolute folder the junction points at.</summary>
    internal static string ReadTarget(string path) =>
        new DirectoryInfo(path).LinkTarget
            ?? throw new IOException("'" + path + "' is not a directory junction.");

    /// <summary>Whether two folder paths name the same folder once made absolute.</summary>
    internal static bool PathsMatch(string left, string right) =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(left)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(right)),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>Removes the junction only; the folder it points at keeps its files.</summary>
    internal static void Delete(string path)
    {
        if (!IsJunction(path))
        {
            throw new IOException("'" + path + "' is not a directory junction.");
        }
        Directory.Delete(path, false);
    }

    /// <summary>
    /// Makes an empty folder at <paramref name="path"/> and turns it into a junction to
    /// <paramref name="target"/>. A folder that cannot take the junction is removed again.
    /// </summary>
    internal static void Create(string path, string target)
    {
        var absoluteTarget = Path.GetFullPath(target);
        Directory.CreateDirectory(path);
        try
        {
            using var handle = NativeMethods.CreateFileW(
                path,
                NativeMethods.GenericWrite,
                FileShare.None,
                IntPtr.Zero,
                FileMode.Open,
                NativeMethods.FileFlagBackupSemantics | NativeMethods.FileFlagOpenReparsePoint,
                IntPtr.Zero);
            if (handle.IsInvalid)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            var buffer = MountPointData(absoluteTarget);
            if (!NativeMethods.DeviceIoControl(handle, NativeMethods.FsctlSetReparsePoint, buffer, buffer.Length,
                    IntPtr.Zero, 0, out _, IntPtr.Zero))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        catch
        {
            Directory.Delete(path, false);
            throw;
        }
    }

    /// <summary>
    /// REPARSE_DATA_BUFFER for a mount point: the substitute name (\??\ form) and the print name,
    /// each ending in a null character.
    /// </summary>
    private static byte[] MountPointData(string target)
    {
        var substitute = Encoding.Unicode.GetBytes(@"\??\" + target);
        var print = Encoding.Unicode.GetBytes(target);
        var pathBytes = substitute.Length + 2 + print.Length + 2;
        var dataLength = 8 + pathBytes;
        var buffer = new byte[8 + dataLength];
        BitConverter.TryWriteBytes(buffer.AsSpan(0), NativeMethods.IoReparseTagMountPoint);
        BitConverter.TryWriteBytes(buffer.AsSpan(4), (ushort)dataLength);
        BitConverter.TryWriteBytes(buffer.AsSpan(8), (ushort)0);
        BitConverter.TryWriteBytes(buffer.AsSpan(10), (ushort)substitute.Length);
        BitConverter.TryWriteBytes(buffer.AsSpan(12), (ushort)(substitute.Length + 2));
        BitConverter.TryWriteBytes(buffer.AsSpan(14), (ushort)print.Length);
        substitute.CopyTo(buffer, 16);
        print.CopyTo(buffer, 16 + substitute.Length + 2);
        return buffer;
    }
}
