namespace Peldedex.Service.SteamCmd;

using System.Diagnostics.CodeAnalysis;

/// <summary>Run Valve's official PowerShell bootstrap with an argv-safe process interface in a trusted Windows scratch root.</summary>
internal interface ISteamCmdProcessRunner
{
    /// <summary>
    /// Returns the process exit code; output lines stream through the callback.
    /// </summary>
    Task<int> RunAsync(SteamCmdInstallPlan plan, Func<string, Task> output, CancellationToken cancellationToken);
}

internal interface IPortableSteamCmdProcessQuery
{
    /// <summary>
    /// InspectionFailed is not NotRunning: an unreadable process list proves nothing.
    /// </summary>
    PortableSteamCmdProcessState GetState(string expectedExecutable);
}
internal enum PortableSteamCmdProcessState { NotRunning, Running, InspectionFailed }
