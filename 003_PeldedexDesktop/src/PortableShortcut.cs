using System.IO;

namespace Peldedex.Desktop;

/// <summary>
/// Keeps a "Peldedex" shortcut in the portable root that starts the Desktop, so the folder can be
/// opened and started without looking for the executable.
/// </summary>
internal static class PortableShortcut
{
    internal const string FileName = "Peldedex.lnk";

    /// <summary>
    /// Best effort: an empty executable path, or a shortcut Windows cannot write, leaves the folder
    /// as it is.
    /// </summary>
    internal static void Ensure(string portableRoot, string executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            return;
        try
        {
            var shellType = Type.GetTypeFromProgID("WScript.Shell");
            if (shellType is null)
                return;
            dynamic shell = Activator.CreateInstance(shellType)!;
            dynamic shortcut = shell.CreateShortcut(Path.Combine(portableRoot, FileName));
            if (string.Equals((string)shortcut.TargetPath, executablePath, StringComparison.OrdinalIgnoreCase))
                return;
            shortcut.TargetPath = executablePath;
            shortcut.WorkingDirectory = portableRoot;
            shortcut.Save();
        }
        catch (Exception exception) when (exception is System.Runtime.InteropServices.COMException or UnauthorizedAccessException or IOException or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
        }
    }
}
