/*
 * Bounds how long an elevated helper may run. The first wait is cancelled by whichever comes
 * first, the caller's token or the operation timeout. Either way the helper's process tree is
 * killed and a separate confirmation window waits for it to exit. The outcome then maps to one
 * exception: unconfirmed termination, timeout, or cancellation. A normal exit within the operation
 * timeout returns without error.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Peldedex.Core.WindowsIntegration;

/// <summary>Bounds the short-lived elevated helper and removes the asynchronous-start race.</summary>
public static class ElevatedProcessLifetime
{
    /// <summary>
    /// Default confirmation window used by the shorter overload.
    /// </summary>
    public static readonly TimeSpan TerminationConfirmationTimeout = TimeSpan.FromSeconds(10);

    public static async Task WaitForExitOrTerminateAsync(
        IElevatedProcessHandle process,
        TimeSpan operationTimeout,
        CancellationToken cancellationToken = default)
    {
        await WaitForExitOrTerminateAsync(
            process, operationTimeout, TerminationConfirmationTimeout, cancellationToken).ConfigureAwait(false);
    }

    public static async Task WaitForExitOrTerminateAsync(
        IElevatedProcessHandle process,
        TimeSpan operationTimeout,
        TimeSpan terminationConfirmationTimeout,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(process);
        // Both spans must be positive; zero or a negative span throws before any waiting.
        if (operationTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(operationTimeout));
        if (terminationConfirmationTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(terminationConfirmationTimeout));

        using var operationDeadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        operationDeadline.CancelAfter(operationTimeout);
        Exception? terminationRequestFailure = null;

        try
        {
            await process.WaitForExitAsync(operationDeadline.Token).ConfigureAwait(false);
            return;
        }
        catch (OperationCanceledException) when (
            operationDeadline.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Fall through to deadline termination.
        }
        catch (OperationCanceledException)
        {
            // Caller cancellation also terminates the helper before cancellation is reported.
        }

        // A request denied by a helper self-watchdog may still be racing toward exit. Continue
        // only so that the underlying access-denied failure wins instead of being masked.
        try
        {
            // The kill is skipped if the process already exited. Any other kill failure is kept
            // rather than thrown, so exit can still be confirmed below.
            if (!process.HasExited) process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException) when (process.HasExited)
        {
            // The process disappeared after the pre-check. Waiting normally completes at once.
        }
        catch (Exception ex)
        {
            terminationRequestFailure = ex;
        }

        // Not linked to the caller's token, so an already-cancelled caller still gets the full
        // confirmation wait.
        using var terminationDeadline = new CancellationTokenSource(terminationConfirmationTimeout);
        try
        {
            await process.WaitForExitAsync(terminationDeadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException ex) when (terminationDeadline.IsCancellationRequested)
        {
            // If the kill also failed, both failures are wrapped together as the inner exception.
            Exception? observed = terminationRequestFailure is null
                ? ex
                : new AggregateException(terminationRequestFailure, ex);
            throw new ElevatedHelperTerminationUnconfirmedException(
                "The elevated helper exceeded its hard lifetime and Windows did not confirm termination.",
                observed);
        }

        if (terminationRequestFailure is not null)
        {
            throw new TimeoutException(
                "The elevated helper exceeded its hard lifetime; its self-watchdog confirmed exit after the parent termination request was denied.",
                terminationRequestFailure);
        }
        if (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(
                "The elevated helper was terminated and confirmed after cancellation.", cancellationToken);
        }

        // For example, a 50-second timeout yields the text 50-second; the 0 format rounds to whole
        // seconds.
        throw new TimeoutException(
            $"The elevated helper exceeded its hard {operationTimeout.TotalSeconds:0}-second operation lifetime and was terminated.");
    }
}

/// <summary>
/// Derives from TimeoutException, so handlers that catch timeouts also receive this case; catch it
/// first to tell unconfirmed termination apart.
/// </summary>
public sealed class ElevatedHelperTerminationUnconfirmedException(string message, Exception innerException)
    : TimeoutException(message, innerException);
