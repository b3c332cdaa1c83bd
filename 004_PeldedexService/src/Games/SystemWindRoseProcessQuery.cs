/*
 * Reports whether any WindRose server process is still running on this machine under either of two
 * image names, and turns process-inspection failures into a single InvalidOperationException.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace Peldedex.Service.Games;

internal sealed class SystemWindRoseProcessQuery : IWindRoseProcessQuery
{
    private static readonly string[] ProcessNames =
    [
        "WindroseServer",
        "WindroseServer-Win64-Shipping"
    ];

    public bool IsAnyServerRunning()
    {
        try
        {
            foreach (string name in ProcessNames)
            {
                foreach (Process process in Process.GetProcessesByName(name))
                {
                    using (process)
                    {
                        // Returns on the first live process; a process of the same name that has
                        // already exited does not count.
                        if (!process.HasExited) return true;
                    }
                }
            }
            return false;
        }
        catch (Exception exception)
            when (exception is InvalidOperationException or Win32Exception)
        {
            // Failures become an error instead of false, so a process that cannot be inspected
            // never reads as stopped.
            throw new InvalidOperationException(
                "Peldedex could not verify that every WindRose server process is stopped.",
                exception);
        }
    }
}
