namespace Peldedex.Service.Supervisor;

using System.Diagnostics.CodeAnalysis;

/// <summary>OS process snapshot without reading CommandLine, environment, console, memory, or world files.</summary>
internal interface IUntrackedProcessCandidate : IDisposable
{
    bool HasExited { get; }
    string MainModuleFileName { get; }
    /// <summary>
    /// Returns false if the process is still running when the timeout elapses.
    /// </summary>
    bool WaitForExit(TimeSpan timeout);
}
