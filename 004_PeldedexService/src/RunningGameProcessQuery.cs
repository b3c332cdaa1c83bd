using System.ComponentModel;
using System.Diagnostics;
using Peldedex.Service.Hosting;
using Peldedex.Service.Supervisor;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service;

/// <summary>
/// Point-in-time evidence for a running process: its ID, start time and full executable path.
/// </summary>
internal sealed record RunningGameProcessSnapshot(
    int ProcessId,
    DateTimeOffset StartedAtUtc,
    string ExecutablePath);

internal readonly record struct RunningGameProcessQueryResult(
    RunningGameProcessQueryOutcome Outcome,
    RunningGameProcessSnapshot? Snapshot)
{
    public static RunningGameProcessQueryResult Found(RunningGameProcessSnapshot snapshot) =>
        new(RunningGameProcessQueryOutcome.Found, snapshot);

    public static RunningGameProcessQueryResult NotFound() =>
        new(RunningGameProcessQueryOutcome.NotFound, null);

    public static RunningGameProcessQueryResult InspectionFailed() =>
        new(RunningGameProcessQueryOutcome.InspectionFailed, null);
}

/// <summary>
/// Reads a process identity twice through one kernel identity handle and reports the process only when
/// both reads agree on its ID, start time, session and executable path and both observe it running.
/// A process that disappears is a normal zero-authority observation; query failures are ambiguous and
/// are never treated as proof that the process exited.
/// </summary>
internal sealed class WindowsRunningGameProcessQuery : IRunningGameProcessQuery
{
    private readonly IKernelProcessIdentityReader _reader;

    public WindowsRunningGameProcessQuery()
        : this(new WindowsKernelProcessIdentityReader())
    {
    }

    internal WindowsRunningGameProcessQuery(IKernelProcessIdentityReader reader)
    {
        _reader = reader ?? throw new ArgumentNullException(nameof(reader));
    }

    public ValueTask<RunningGameProcessQueryResult> QueryAsync(
        int processId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Zero and negative IDs never name a running game process, so they are absent without
        // opening anything.
        if (processId <= 0)
        {
            return ValueTask.FromResult(RunningGameProcessQueryResult.NotFound());
        }

        try
        {
            using IKernelProcessIdentityHandle first = _reader.Open(checked((uint)processId));
            KernelProcessIdentitySnapshot firstSnapshot = first.ReadIdentity();
            KernelProcessIdentitySnapshot secondSnapshot = first.ReadIdentity();
            // Any disagreement between the two reads, a missing start time, a negative session or
            // a path that is not fully qualified means the identity cannot be trusted, which is
            // ambiguous rather than absent.
            if (firstSnapshot.ProcessId != (uint)processId
                || secondSnapshot.ProcessId != firstSnapshot.ProcessId
                || firstSnapshot.StartedAtFileTimeUtc <= 0
                || secondSnapshot.StartedAtFileTimeUtc != firstSnapshot.StartedAtFileTimeUtc
                || firstSnapshot.SessionId < 0
                || secondSnapshot.SessionId != firstSnapshot.SessionId
                || string.IsNullOrWhiteSpace(firstSnapshot.ExecutablePath)
                || !Path.IsPathFullyQualified(firstSnapshot.ExecutablePath)
                || string.IsNullOrWhiteSpace(secondSnapshot.ExecutablePath)
                || !Path.IsPathFullyQualified(secondSnapshot.ExecutablePath)
                || !StringComparer.OrdinalIgnoreCase.Equals(
                    Path.GetFullPath(firstSnapshot.ExecutablePath),
                    Path.GetFullPath(secondSnapshot.ExecutablePath)))
            {
                return ValueTask.FromResult(RunningGameProcessQueryResult.InspectionFailed());
            }

            // Identity is settled before this check, so a process seen as stopped by either read
            // is reported absent rather than failed.
            if (!firstSnapshot.IsRunning || !secondSnapshot.IsRunning)
            {
                return ValueTask.FromResult(RunningGameProcessQueryResult.NotFound());
            }

            // Cancellation is checked again after the reads so a late cancel is not answered with
            // a result.
            cancellationToken.ThrowIfCancellationRequested();
            return ValueTask.FromResult(RunningGameProcessQueryResult.Found(
                new RunningGameProcessSnapshot(
                    processId,
                    new DateTimeOffset(
                        DateTime.FromFileTimeUtc(firstSnapshot.StartedAtFileTimeUtc),
                        TimeSpan.Zero),
                    Path.GetFullPath(firstSnapshot.ExecutablePath))));
        }
        catch (Exception exception) when (
            exception is ArgumentException
                or InvalidOperationException
                or Win32Exception
                or NotSupportedException
                or OverflowException)
        {
            // A process that has truly exited is reported as ordinary absence; a live or unknown
            // process remains an ambiguous inspection failure.
            return ValueTask.FromResult(IsDefinitelyAbsent(processId)
                ? RunningGameProcessQueryResult.NotFound()
                : RunningGameProcessQueryResult.InspectionFailed());
        }
    }

    /// <summary>
    /// Returns true only when Windows reports the ID unknown or the process exited; any doubt
    /// returns false so the caller stays with an inspection failure.
    /// </summary>
    private static bool IsDefinitelyAbsent(int processId)
    {
        try
        {
            using Process process = Process.GetProcessById(processId);
            return process.HasExited;
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has this ID.
            return true;
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or NotSupportedException)
        {
            // Access denial, a stale handle, or another Windows error leaves running status unknown.
            return false;
        }
    }
}

internal sealed class WindowsRunningGameFileSystemQuery : IRunningGameFileSystemQuery
{
    public FileAttributes? TryGetAttributes(string fullPath)
    {
        try
        {
            return File.GetAttributes(fullPath);
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException or IOException)
        {
            // Missing, inaccessible or otherwise unreadable paths report no attributes.
            return null;
        }
    }
}

/// <summary>
/// Either verified with a snapshot and no failure, or rejected with a failure reason and no
/// snapshot.
/// </summary>
internal readonly record struct RunningGameProcessIdentityVerification(
    bool IsVerified,
    RunningGameProcessIdentityFailure Failure,
    RunningGameProcessSnapshot? Snapshot)
{
    public static RunningGameProcessIdentityVerification Verified(RunningGameProcessSnapshot snapshot) =>
        new(true, RunningGameProcessIdentityFailure.None, snapshot);

    public static RunningGameProcessIdentityVerification Rejected(RunningGameProcessIdentityFailure failure) =>
        new(false, failure, null);
}
