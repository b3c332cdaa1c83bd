using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Peldedex.Desktop;

/// <summary>
/// Detects another Peldedex running in this session and names the folder it
/// runs from, so the notice can name the one action that clears it: close the
/// other copy.
/// </summary>
internal static class OtherPeldedexRunning
{
    /// <summary>
    /// The notice's heading.
    /// </summary>
    internal const string Heading = "Peldedex is already running";

    /// <summary>
    /// The format is translated before the folder is inserted, so every translation must keep the
    /// {0} placeholder.
    /// </summary>
    internal const string MessageFormat =
        "Another Peldedex is running from {0}. Only one Peldedex can run on this PC at a time. "
        + "Close that Peldedex, then start this one.";

    /// <summary>
    /// The notice for a known other root, in the language the caller resolved.
    /// </summary>
    internal static string Message(string folder, Func<string, string> translate)
        => string.Format(CultureInfo.CurrentCulture, translate(MessageFormat), folder);

    /// <summary>
    /// The root of another Peldedex that is running right now, or null when
    /// there is none, or when one is running but its root cannot be named.
    /// </summary>
    internal static string? Detect(string thisRoot)
    {
        var paths = new List<string>();
        int mySession;
        // Only the session id is needed, and the using block releases the process handle at once.
        using (var me = Process.GetCurrentProcess()) mySession = me.SessionId;

        foreach (string name in ProcessNames)
        {
            foreach (Process process in Process.GetProcessesByName(name))
            {
                // Every process from the snapshot is disposed, including the ones skipped below.
                using (process)
                {
                    try
                    {
                        // Another windows session is another person at the
                        // same PC, and not a Peldedex there.
                        if (process.HasExited || process.SessionId != mySession) continue;

                        string? path = ProcessImagePath.TryGet(process.Id);
                        // A process whose image path cannot be read contributes nothing. If every
                        // other copy is like that, Detect returns null.
                        if (!string.IsNullOrWhiteSpace(path)) paths.Add(path!);
                    }
                    catch (Exception ex)
                        when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
                    {
                        // Exited between the snapshot and the lookup, or one
                        // that will not say.
                    }
                }
            }
        }

        return FindOtherRoot(paths, thisRoot);
    }

    /// <summary>
    /// The pure half of detection: which of these image paths is another
    /// Peldedex, and the root it runs from.
    ///
    /// When the executable lives under <c>App\</c>, the root is two levels
    /// above the image. Anything outside that layout yields the executable's
    /// own folder.
    /// </summary>
    internal static string? FindOtherRoot(IEnumerable<string> executablePaths, string thisRoot)
    {
        // The trailing separator stops a sibling folder from matching. With this root at "C:\Sol",
        // an image under "C:\Sol2" is still treated as another copy.
        string mine = Path.TrimEndingDirectorySeparator(Path.GetFullPath(thisRoot)) + Path.DirectorySeparatorChar;

        // The first image outside this root decides the answer, and any later ones are not
        // examined.
        foreach (string image in executablePaths)
        {
            string full;
            // A malformed path is skipped so it does not end detection for the remaining images.
            try { full = Path.GetFullPath(image); }
            catch (Exception ex)
                when (ex is ArgumentException or NotSupportedException or PathTooLongException) { continue; }

            // This copy itself can appear in the snapshot: the service is a
            // Peldedex process too.
            if (full.StartsWith(mine, StringComparison.OrdinalIgnoreCase)) continue;

            string? folder = Path.GetDirectoryName(full);
            if (folder is null) continue;

            string? parent = Path.GetDirectoryName(folder);
            // For "D:\Sol\App\Desktop\Peldedex.Desktop.exe" the parent is "D:\Sol\App", so the
            // root is "D:\Sol". An image directly inside "App" yields the "App" folder itself.
            if (parent is not null
                && string.Equals(Path.GetFileName(parent), "App", StringComparison.OrdinalIgnoreCase))
            {
                string? root = Path.GetDirectoryName(parent);
                // When "App" sits at a drive root there is no folder above it, so the image's own
                // folder is returned.
                if (root is not null) return root;
            }

            return folder;
        }

        return null;
    }

    /// <summary>
    /// The Peldedex entry points: the background worker and the desktop shell.
    /// </summary>
    private static readonly string[] ProcessNames = ["Peldedex.Service", "Peldedex.Desktop"];
}
