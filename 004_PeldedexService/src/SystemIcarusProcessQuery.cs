/*
 * Reports whether any Icarus server process is still running by looking up each listed process
 * name. The first live process found returns true. Process-API failures become an
 * InvalidOperationException, so callers cannot mistake a state that could not be checked for a
 * stopped server.
 */
namespace Peldedex.Service;

internal sealed class SystemIcarusProcessQuery : IIcarusProcessQuery
{
    public bool IsAnyServerRunning()
        => SystemReviewedGameProcessQuery.IsAnyRunning("Icarus", ["IcarusServer", "IcarusServer-Win64-Shipping"]);
}

internal static class SystemReviewedGameProcessQuery
{
    public static bool IsAnyRunning(string displayName, IReadOnlyList<string> processNames)
    {
        try
        {
            foreach (var processName in processNames)
            {
                var processes = System.Diagnostics.Process.GetProcessesByName(processName);
                foreach (var process in processes)
                {
                    // Disposes each process object once its exit state has been read.
                    using (process)
                    {
                        if (!process.HasExited)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            throw new InvalidOperationException(
                $"Peldedex could not verify that every {displayName} server process is stopped.",
                exception);
        }
    }
}
