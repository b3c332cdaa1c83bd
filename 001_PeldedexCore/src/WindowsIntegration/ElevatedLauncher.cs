/*
 * Abstracts launching an elevated process from a ProcessStartInfo into a disposable handle that
 * can be polled for exit, awaited with cancellation, and killed alone or with its process tree.
 */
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
        System.Diagnostics.ProcessStartInfo startInfo,
        CancellationToken cancellationToken);
}
