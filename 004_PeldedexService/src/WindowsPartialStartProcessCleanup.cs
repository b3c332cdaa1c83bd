using System.ComponentModel;
using System.Diagnostics;
using Peldedex.Service.Supervisor;

namespace Peldedex.Service;

/// <summary>
/// Kills the given process together with its process tree and confirms that the process
/// exited within a caller-owned budget.
/// </summary>
internal sealed class WindowsPartialStartProcessCleanup : IPartialStartProcessCleanup
{
    /// <summary>
    /// Returns true only when the process is confirmed exited. A timeout, cancellation or failed
    /// kill yields the current HasExited, or false when that cannot be read; a non-positive timeout
    /// throws.
    /// </summary>
    public async Task<bool> TryStopAndConfirmExitedAsync(Process process, TimeSpan timeout, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(process);
        if (timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        try
        {
            if (process.HasExited)
            {
                return true;
            }

            // The whole tree is killed so children of a half-started launcher do not outlive it.
            process.Kill(entireProcessTree: true);
            // The linked source ends the wait at whichever comes first, the caller's cancellation
            // or the timeout.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(timeout);
            try
            {
                await process.WaitForExitAsync(deadline.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (deadline.IsCancellationRequested)
            {
                // The caller receives a definitive false and can retain its unresolved record.
            }

            return process.HasExited;
        }
        catch (Exception exception) when (
            exception is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            try
            {
                // The kill may fail because the process already exited, so exit is checked again
                // before reporting failure.
                return process.HasExited;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}
