/*
 * Reports whether any process named CoreKeeperServer is still alive, turning a failure to list or
 * inspect processes into InvalidOperationException so an error is never read as "stopped".
 */
using System.ComponentModel;
using System.Diagnostics;
using Peldedex.Service.Supervisor;

namespace Peldedex.Service.Games;

internal sealed class SystemCoreKeeperProcessQuery : ICoreKeeperProcessQuery
{
    public bool IsAnyServerRunning()
    {
        Process[] processes;
        try
        {
            processes = Process.GetProcessesByName("CoreKeeperServer");
        }
        catch (Exception exception)
        when (exception is InvalidOperationException or Win32Exception)
        {
            throw new InvalidOperationException(
                "Peldedex could not verify that every Core Keeper server process is stopped.",
                exception);
        }

        // Exited processes are skipped, so the result is true at the first live one and false only
        // after every match has exited.
        foreach (var process in processes)
            using (process)
                try
                {
                    if (!process.HasExited) return true;
                }
                catch (Exception exception)
                when (exception is InvalidOperationException or Win32Exception)
                {
                    throw new InvalidOperationException(
                        "Peldedex could not verify that every Core Keeper server process is stopped.",
                        exception);
                }

        return false;
    }
}
