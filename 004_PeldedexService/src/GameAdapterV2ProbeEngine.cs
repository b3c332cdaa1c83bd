using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using Peldedex.Core.Paths;

namespace Peldedex.Service;

/// <summary>
/// Reads the signed adapter's probe sources for one run. The per-run boundary lives in
/// PeldedexGameAdapterV2ProbeEngine.Boundary.cs.
/// </summary>
internal sealed partial class GameAdapterV2ProbeEngine
{
    /// <summary>
    /// Read position of one native event log within a run boundary.
    /// </summary>
    internal sealed class NativeEventLogSourceState
    {
    }

    /// <summary>
    /// A value a game reports (a world or map name) may be shown only when it is present, no longer
    /// than the caller's bound, and holds no control or formatting characters that could rewrite
    /// what is shown around it.
    /// </summary>
    internal static bool IsSafeDisplayCapture(string? value, int maximumLength)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximumLength)
        {
            return false;
        }

        foreach (char character in value)
        {
            if (char.IsControl(character) || char.IsSurrogate(character) ||
                CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.Format)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The volume, file index and creation time of a regular file inside the portable root, or null
    /// when it is absent. A path outside the root, a reparse point or a directory is refused.
    /// </summary>
    internal static NativeProbeFileIdentity? ReadNativeLogFileIdentity(PeldedexPaths paths, string path)
    {
        ArgumentNullException.ThrowIfNull(paths);
        string root = Path.GetFullPath(paths.RootDirectory);
        string fullPath = Path.GetFullPath(path);
        if (!fullPath.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("A native log path is outside the Peldedex root.");
        }

        if (!File.Exists(fullPath))
        {
            return null;
        }

        if ((File.GetAttributes(fullPath) & (FileAttributes.ReparsePoint | FileAttributes.Directory)) != 0)
        {
            throw new InvalidDataException("A native log path is not a regular file.");
        }

        using var handle = File.OpenHandle(fullPath, FileMode.Open, FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        if (!NativeMethods.GetFileInformationByHandleIntoByHandleFileInformation(handle, out var information))
        {
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        return new NativeProbeFileIdentity(
            information.VolumeSerialNumber,
            information.FileIndexHigh,
            information.FileIndexLow,
            information.CreationTime.HighDateTime,
            information.CreationTime.LowDateTime);
    }
}
