/*
 * Starts an elevated process one launch at a time. LaunchAsync takes a one-slot semaphore, runs
 * the start function on a dedicated task that ignores cancellation, and awaits that task with the
 * caller's token. Success or failure releases the semaphore at once. On cancellation the semaphore
 * passes to ObserveLateLaunchAsync, which holds it until the abandoned start ends and disposes any
 * handle it produced.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Peldedex.Core.WindowsIntegration;

public sealed class AsyncElevatedProcessLauncher : IElevatedProcessLauncher
{
    private readonly Func<ProcessStartInfo, IElevatedProcessHandle> _start;
    /// <summary>
    /// One slot, so a new launch waits while an earlier, abandoned start is still pending.
    /// </summary>
    private readonly SemaphoreSlim _launchGate = new(1, 1);

    public AsyncElevatedProcessLauncher() : this(StartProcess) { }
    internal AsyncElevatedProcessLauncher(Func<ProcessStartInfo, IElevatedProcessHandle> start)
    {
        ArgumentNullException.ThrowIfNull(start);
        _start = start;
    }

    public async Task<IElevatedProcessHandle> LaunchAsync(ProcessStartInfo startInfo, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(startInfo);
        // If cancellation happens here, the slot was never taken, so nothing is released.
        await _launchGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        Task<IElevatedProcessHandle> launch;
        try
        {
            // From here on, each exit path must release the slot exactly once, either directly or
            // through ObserveLateLaunchAsync.
            cancellationToken.ThrowIfCancellationRequested();
            // LongRunning gives the blocking start its own thread, and CancellationToken.None
            // keeps a queued start from being skipped, so its outcome can always be observed.
            launch = Task.Factory.StartNew(
                () =>
                {
                    return _start(startInfo);
                },
                CancellationToken.None,
                TaskCreationOptions.LongRunning | TaskCreationOptions.DenyChildAttach,
                TaskScheduler.Default);
        }
        catch
        {
            _launchGate.Release();
            throw;
        }

        try
        {
            // WaitAsync cannot cancel Process.Start itself, but callers must be able to
            // continue teardown while the CancellationToken.None start remains inspectable.
            var handle = await launch.WaitAsync(cancellationToken).ConfigureAwait(false);
            _launchGate.Release();
            return handle;
        }
        catch (OperationCanceledException)
        {
            // The caller may retry while this launch remains blocked. Preserve so any eventual
            // successful launch can be disposed instead of becoming an unextractable orphan.
            _ = ObserveLateLaunchAsync(launch, _launchGate);
            throw;
        }
        catch
        {
            _launchGate.Release();
            throw;
        }
    }

    private static IElevatedProcessHandle StartProcess(ProcessStartInfo startInfo)
    {
        var process = Process.Start(startInfo) ??
            throw new InvalidOperationException("Windows did not start the elevated helper.");
        return new SystemElevatedProcessHandle(process);
    }

    private static async Task ObserveLateLaunchAsync(
        Task<IElevatedProcessHandle> launch,
        SemaphoreSlim launchGate)
    {
        try
        {
            // The using disposes a handle that arrived after the caller gave up waiting.
            using var late = await launch.ConfigureAwait(false);
        }
        catch
        {
            // A blocked system launch can still fail later; there is then no handle to dispose.
        }
        finally
        {
            launchGate.Release();
        }
    }

    /// <summary>
    /// Forwards each member to the wrapped Process.
    /// </summary>
    private sealed class SystemElevatedProcessHandle(Process process) : IElevatedProcessHandle
    {
        public bool HasExited => process.HasExited;
        public int ExitCode => process.ExitCode;
        public Task WaitForExitAsync(CancellationToken cancellationToken) => process.WaitForExitAsync(cancellationToken);
        public void Kill(bool entireProcessTree) => process.Kill(entireProcessTree);
        public void Dispose() => process.Dispose();
    }
}
