/*
 * Ties a named-pipe peer to an expected process identity and keeps a kernel process handle to it.
 * RequireClient and RequireServer read the peer PID from the pipe, then open and check that
 * process twice through RequireExact. Reading the PID again afterwards shows the pipe still
 * connects to the same process. Recheck and ProveExited compare later snapshots from the same
 * handle with the stored identity, and each comparison also requires the executable image to exist
 * with no links.
 */
using System.IO.Pipes;
using Peldedex.Service.Hosting;

namespace Peldedex.Service.ConsoleOwner;

internal sealed class ConsoleOwnerPeerLease : IDisposable
{
    private readonly IKernelProcessIdentityHandle _handle;
    internal ConsoleOwnerProcessIdentity Identity { get; }
    private ConsoleOwnerPeerLease(IKernelProcessIdentityHandle handle, ConsoleOwnerProcessIdentity identity) { _handle = handle; Identity = identity; }
    internal static ConsoleOwnerPeerLease RequireClient(NamedPipeServerStream pipe, ConsoleOwnerProcessIdentity expected)
    {
        // The PID reported by the pipe must equal expected.Pid, and RequireExact checks this.
        if (!NativeMethods.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var pid)) throw new UnauthorizedAccessException("Console-owner client PID unavailable.");
        var lease = RequireExact(pid, expected, new WindowsKernelProcessIdentityReader());
        // The PID is read again after the handle is open, so a reconnect to another process
        // between the two reads is rejected.
        try { if (!NativeMethods.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var after) || after != pid) throw new UnauthorizedAccessException("Console-owner connected client changed."); lease.Recheck(); return lease; }
        catch { lease.Dispose(); throw; }
    }
    internal static ConsoleOwnerPeerLease RequireServer(NamedPipeClientStream pipe, ConsoleOwnerProcessIdentity expected)
    {
        if (!NativeMethods.GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var pid)) throw new UnauthorizedAccessException("Console-owner server PID unavailable.");
        var lease = RequireExact(pid, expected, new WindowsKernelProcessIdentityReader());
        try { if (!NativeMethods.GetNamedPipeServerProcessId(pipe.SafePipeHandle, out var after) || after != pid) throw new UnauthorizedAccessException("Console-owner connected server changed."); lease.Recheck(); return lease; }
        catch { lease.Dispose(); throw; }
    }
    internal static ConsoleOwnerPeerLease RequireExact(uint pid, ConsoleOwnerProcessIdentity expected, IKernelProcessIdentityReader reader)
    {
        ConsoleOwnerJson.Validate(expected);
        if (pid != expected.Pid || expected.WindowsSession != reader.GetCurrentSessionId()) throw new UnauthorizedAccessException("Console-owner kernel peer/session mismatch.");
        // The lease takes the handle right away. If either check throws, only the handle is
        // released.
        var handle = reader.Open(pid); try { var lease = new ConsoleOwnerPeerLease(handle, expected); lease.Recheck(); lease.Recheck(); return lease; }
        catch { handle.Dispose(); throw; }
    }
    internal void Recheck() => RequireSnapshot(_handle.ReadIdentity(), true);
    /// <summary>
    /// Returns false while the process still runs, after rechecking it. It returns true only when
    /// the exit looks the same on two reads and the image file still exists.
    /// </summary>
    internal bool ProveExited()
    {
        if (_handle is IKernelProcessExitIdentityHandle exitHandle)
        {
            var first = exitHandle.ReadExitIdentity();
            if (!first.Signaled) { Recheck(); return false; }
            RequireExit(first);
            var second = exitHandle.ReadExitIdentity(); RequireExit(second);
            if (first != second) throw new UnauthorizedAccessException("Retained process exit identity changed.");
            RequireImageFile(); return true;
        }
        // Without exit data, a stopped process must show the same PID, start time, session and
        // image in two snapshots in a row.
        var running = _handle.ReadIdentity(); if (running.IsRunning) { RequireSnapshot(running, true); return false; }
        RequireSnapshot(running, false); var after = _handle.ReadIdentity(); RequireSnapshot(after, false); return true;
    }
    private void RequireExit(KernelProcessExitIdentitySnapshot snapshot)
    {
        // The exit time must be positive, not earlier than the start time, and no later than
        // DateTimeOffset.MaxValue as a file time.
        if (!snapshot.Signaled || snapshot.ProcessId != Identity.Pid || snapshot.StartedAtFileTimeUtc != Identity.StartedAtFileTimeUtc || snapshot.ExitedAtFileTimeUtc < snapshot.StartedAtFileTimeUtc || snapshot.ExitedAtFileTimeUtc <= 0 || snapshot.ExitedAtFileTimeUtc > DateTimeOffset.MaxValue.ToFileTime()) throw new UnauthorizedAccessException("Retained process exit tuple invalid.");
    }
    private void RequireSnapshot(KernelProcessIdentitySnapshot snapshot, bool expectedRunning)
    {
        // The image path is compared without regard to case after being made absolute. A relative
        // or empty path fails.
        if (snapshot.ProcessId != Identity.Pid || snapshot.StartedAtFileTimeUtc != Identity.StartedAtFileTimeUtc || snapshot.SessionId != Identity.WindowsSession || snapshot.IsRunning != expectedRunning || string.IsNullOrEmpty(snapshot.ExecutablePath) || !Path.IsPathFullyQualified(snapshot.ExecutablePath) || !string.Equals(Path.GetFullPath(snapshot.ExecutablePath), Identity.Image, StringComparison.OrdinalIgnoreCase)) throw new UnauthorizedAccessException("Console-owner retained kernel peer identity changed.");
        RequireImageFile();
    }
    private void RequireImageFile() { ConsoleOwnerFileSafety.NoLinks(Identity.Image); if (!File.Exists(Identity.Image)) throw new UnauthorizedAccessException("Console-owner peer executable is absent."); }
    public void Dispose() => _handle.Dispose();
}
