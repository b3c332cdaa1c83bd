/*
 * Deletes a fixed list of outdated launcher files under a portable install root and returns how
 * many were deleted.
 */
using System;
using System.IO;

namespace Peldedex.Desktop;

/// <summary>Removes launcher files made obsolete by the native executable.</summary>
internal static class ObsoleteLauncherCleanup
{
    internal static readonly string[] ObsoleteRelativePaths =
    [
        "Start-Peldedex.vbs",
        "Start-Peldedex.cmd",
        Path.Combine("Tools", "Install-Peldedex-Prerequisites.ps1")
    ];

    internal static int Run(string portableRoot)
    {
        int removed = 0;
        // Nothing is touched unless the root contains the marker file; otherwise the result is 0.
        if (!File.Exists(Path.Combine(portableRoot, ".peldedex-root")))
            return removed;

        foreach (string relativePath in ObsoleteRelativePaths)
        {
            // An I/O or access error on one file is swallowed, and the loop moves on to the next
            // path.
            try
            {
                var file = new FileInfo(Path.Combine(portableRoot, relativePath));
                // Missing files and reparse points such as symbolic links are skipped instead of
                // deleted.
                if (!file.Exists ||
                    (file.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }

                file.Delete();
                removed++;
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        return removed;
    }
}
