/*
 * Reports whether any process named CoreKeeperServer is still alive, returning as soon as it finds
 * one. A failure to list the processes or to read a process's exit state is rethrown as an
 * InvalidOperationException instead of being treated as stopped.
 */
using System.ComponentModel;
using System.Diagnostics;

namespace Peldedex.Service;

internal sealed class SystemCoreKeeperProcessQuery : ICoreKeeperProcessQuery
{
    public bool IsAnyServerRunning()
    {
        Process[] processes;
        try
        {
            processes = Process.GetProcessesByName("CoreKeeperServer");
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
        {
            throw new InvalidOperationException("Peldedex could not verify that every Core Keeper server process is stopped.", ex);
        }

        foreach (var process in processes)
        {
            // The using block disposes each Process it inspects, including the one that triggers
            // the early return.
            using (process)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        // A single live server is enough to make starting another unsafe.
                        // Stop scanning once the fact is known to avoid needless work.
                        return true;
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception)
                {
                    // If the exit state cannot be read, the process is not assumed to be stopped.
                    throw new InvalidOperationException("Peldedex could not verify that every Core Keeper server process is stopped.", ex);
                }
            }
        }

        return false;
    }
}
