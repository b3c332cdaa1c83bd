/*
 * Reports whether any process with one of the given names is still running, as a stop check before
 * save data changes.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace Peldedex.Service.Backups;

internal static class SystemReviewedGameProcessQuery
{
    /// <summary>Indeterminate inspection is a hard no-mutation gate.</summary>
    public static bool IsAnyRunning(string displayName, IReadOnlyList<string> processNames)
    {
        try
        {
            foreach (var name in processNames)
            {
                foreach (var process in Process.GetProcessesByName(name))
                {
                    using var observed = process;
                    // Returns on the first live process, and an empty name list yields false.
                    if (!observed.HasExited)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        catch (Exception failure) when (failure is InvalidOperationException or Win32Exception)
        {
            // Inspection errors become one message that names the game, so callers cannot mistake
            // a failed check for "not running".
            throw new InvalidOperationException(
                $"Peldedex could not verify that every {displayName} server process is stopped.", failure);
        }
    }
}
