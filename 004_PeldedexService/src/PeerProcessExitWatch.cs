using System.ComponentModel;
using System.Diagnostics;

namespace Peldedex.Service;

/// <summary>
/// Watches a pipe peer's process for exit, tied to the start time captured with its identity so
/// a reused process id is never taken for the peer. Where the process cannot be opened for
/// watching, the watch is not observable and the caller falls back to its own handle.
/// </summary>
internal sealed class PeerProcessExitWatch : IDisposable
{
    private readonly Process? process;
    private readonly bool exitedAtStart;
    private readonly CancellationTokenSource exited = new();

    private PeerProcessExitWatch(Process? process, bool exitedAtStart, bool observable)
    {
        this.process = process;
        this.exitedAtStart = exitedAtStart;
        IsObservable = observable;
        if (exitedAtStart)
        {
            exited.Cancel();
        }
        else if (process is not null)
        {
            process.EnableRaisingEvents = true;
            process.Exited += (_, _) => exited.Cancel();
            // An exit between the check above and the subscription still cancels the token.
            if (process.HasExited)
            {
                exited.Cancel();
            }
        }
    }

    /// <summary>Cancelled once the peer has exited; never, when the watch is not observable.</summary>
    public CancellationToken Exited => exited.Token;

    public bool IsObservable { get; }

    public bool HasExited => exitedAtStart || (process?.HasExited ?? true);

    public static PeerProcessExitWatch Start(int processId, DateTime startedAtUtc)
    {
        Process process;
        try
        {
            process = Process.GetProcessById(processId);
        }
        catch (ArgumentException)
        {
            // No process has the id any more: the peer is gone.
            return new PeerProcessExitWatch(null, true, true);
        }

        try
        {
            // A process with the id but another start time is not the peer, which has exited.
            if (process.StartTime.ToUniversalTime() != startedAtUtc)
            {
                process.Dispose();
                return new PeerProcessExitWatch(null, true, true);
            }

            _ = process.HasExited;
            return new PeerProcessExitWatch(process, false, true);
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            process.Dispose();
            return new PeerProcessExitWatch(null, false, false);
        }
    }

    public Task WaitAsync(CancellationToken cancellationToken) =>
        exitedAtStart || process is null ? Task.CompletedTask : process.WaitForExitAsync(cancellationToken);

    public void Dispose()
    {
        process?.Dispose();
        exited.Dispose();
    }
}
