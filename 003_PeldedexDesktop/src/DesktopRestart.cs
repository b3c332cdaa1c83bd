using System.Diagnostics;
using System.IO;

namespace Peldedex.Desktop;

/// <summary>
/// Starts the replacement process, releasing the single-instance ownership
/// just before so the new process can take it over. An invalid path or a
/// failed start returns false instead of throwing.
/// </summary>
internal static class DesktopRestart
{
    internal static bool TryStart(
        string? processPath,
        Action releaseSingleInstance,
        Func<ProcessStartInfo, bool>? start = null)
    {
        ArgumentNullException.ThrowIfNull(releaseSingleInstance);
        // Only an existing, fully qualified path is accepted, so the start never depends on the
        // current directory.
        if (string.IsNullOrWhiteSpace(processPath)
            || !Path.IsPathFullyQualified(processPath)
            || !File.Exists(processPath))
        {
            return false;
        }

        // Any exception, including one from the release callback, returns false. A failed start
        // still leaves ownership released.
        try
        {
            var startInfo = CreateStartInfo(processPath);
            releaseSingleInstance();
            return (start ?? StartProcess)(startInfo);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The working directory is the executable's own folder.
    /// </summary>
    internal static ProcessStartInfo CreateStartInfo(string processPath)
    {
        return new ProcessStartInfo(processPath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(processPath) ?? string.Empty
        };
    }

    private static bool StartProcess(ProcessStartInfo startInfo)
    {
        // Disposing only closes the handle; the child keeps running.
        using var child = Process.Start(startInfo);
        return child is not null;
    }
}
