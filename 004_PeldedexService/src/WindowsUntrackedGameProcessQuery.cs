/*
 * Checks the given process names in order and returns on the first conclusive result: a trusted
 * match, or an inspection failure on a live process that cannot be read. Only when every matching
 * process has been cleared does it report NoTrustedProcess, so an early failure ends the scan even
 * if a later process would have matched. Each Process object is disposed once it has been
 * inspected.
 */
using System.Diagnostics;

namespace Peldedex.Service;

/// <summary>
/// Snapshots processes by name first, then verifies only that already-captured process object
/// through its MainModule. This deliberately has no descendant traversal or termination
/// behavior, and unrelated disappearance during the iteration is not treated as a match.
/// </summary>
internal sealed class WindowsUntrackedGameProcessQuery : IUntrackedGameProcessQuery
{
    public UntrackedGameProcessState GetState(
        IReadOnlyList<string> processNames,
        Func<string, bool> isTrustedExecutable)
    {
        ArgumentNullException.ThrowIfNull(processNames);
        ArgumentNullException.ThrowIfNull(isTrustedExecutable);

        foreach (var processName in processNames)
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                using (process)
                {
                    try
                    {
                        // Processes that already exited are ignored, since they cannot be a
                        // running game.
                        if (process.HasExited)
                        {
                            continue;
                        }

                        // A missing or blank module path cannot be judged, so it counts as a
                        // failure rather than a non-match.
                        var fileName = process.MainModule?.FileName;
                        if (string.IsNullOrWhiteSpace(fileName))
                        {
                            return UntrackedGameProcessState.InspectionFailed;
                        }

                        // The predicate always receives a full path.
                        if (isTrustedExecutable(Path.GetFullPath(fileName)))
                        {
                            return UntrackedGameProcessState.TrustedProcessFound;
                        }
                    }
                    catch (Exception exception) when (
                        exception is ArgumentException or IOException or InvalidOperationException or NotSupportedException
                            or System.ComponentModel.Win32Exception)
                    {
                        // After an inspection error, a process that has since exited is skipped. A
                        // process whose exit check throws InvalidOperationException is also
                        // skipped. A process that throws Win32Exception here, or is still running,
                        // makes the result InspectionFailed.
                        try
                        {
                            if (process.HasExited)
                            {
                                continue;
                            }
                        }
                        catch (InvalidOperationException)
                        {
                            continue;
                        }
                        catch (System.ComponentModel.Win32Exception)
                        {
                            return UntrackedGameProcessState.InspectionFailed;
                        }

                        return UntrackedGameProcessState.InspectionFailed;
                    }
                }
            }
        }

        return UntrackedGameProcessState.NoTrustedProcess;
    }
}
