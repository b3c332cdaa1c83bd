/*
 * Starts a process with elevated rights and returns a disposable handle. The caller uses the
 * handle to await the process, read its exit code, or kill it, optionally with its whole process
 * tree.
 */
using System.Diagnostics;

namespace Peldedex.Core.WindowsIntegration;

public interface IElevatedProcessHandle : IDisposable
{
    bool HasExited { get; }

    int ExitCode { get; }

    Task WaitForExitAsync(CancellationToken cancellationToken);

    void Kill(bool entireProcessTree);
}

public interface IElevatedProcessLauncher
{
    Task<IElevatedProcessHandle> LaunchAsync(
        ProcessStartInfo startInfo,
        CancellationToken cancellationToken);
}
