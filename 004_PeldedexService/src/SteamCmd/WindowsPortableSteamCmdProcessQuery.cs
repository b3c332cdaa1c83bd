using System.ComponentModel;
using System.Diagnostics;

namespace Peldedex.Service.SteamCmd;

/// <summary>
/// Looks for a running steamcmd process whose executable is Peldedex's portable copy. A process of
/// that name whose path cannot be read counts as InspectionFailed, never as NotRunning.
/// </summary>
internal sealed class WindowsPortableSteamCmdProcessQuery : IPortableSteamCmdProcessQuery
{
    public PortableSteamCmdProcessState GetState(string expectedExecutable)
    {
        var expected = Path.GetFullPath(expectedExecutable);
        Process[] candidates;
        try
        {
            candidates = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(expected));
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            return PortableSteamCmdProcessState.InspectionFailed;
        }

        var state = PortableSteamCmdProcessState.NotRunning;
        foreach (var process in candidates)
        {
            using (process)
            {
                try
                {
                    if (process.HasExited)
                    {
                        continue;
                    }
                    var path = process.MainModule?.FileName;
                    if (path is null)
                    {
                        state = PortableSteamCmdProcessState.InspectionFailed;
                    }
                    else if (string.Equals(Path.GetFullPath(path), expected, StringComparison.OrdinalIgnoreCase))
                    {
                        return PortableSteamCmdProcessState.Running;
                    }
                }
                catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
                {
                    state = PortableSteamCmdProcessState.InspectionFailed;
                }
            }
        }
        return state;
    }
}
