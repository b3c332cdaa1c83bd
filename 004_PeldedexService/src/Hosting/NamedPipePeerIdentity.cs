/*
 * Checks that the process on the other end of a named pipe is this portable root's exact Service
 * executable, running in the observer's own Windows session. The pipe entry points get the peer's
 * process id from the pipe handle and inspect that process through a kernel reader. They then
 * query the pipe again, so a different endpoint process found after inspection is rejected.
 * Inspection keeps one process handle open, reads the identity twice, validates each read and
 * requires both to agree. Every rejection surfaces as UnauthorizedAccessException, and
 * RequireSameServiceProcess later compares a fresh identity with the authorized one.
 */
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Peldedex.Core.Paths;
using Peldedex.Service.ConsoleOwner;
using Peldedex.Service.Firewall;

namespace Peldedex.Service.Hosting;

internal sealed record NamedPipePeerProcessIdentity(
    uint ProcessId,
    DateTimeOffset StartedAtUtc,
    int SessionId,
    string ExecutablePath)
{
    /// <summary>
    /// Windows file time, so it compares exactly with the kernel snapshot values the identity was
    /// built from.
    /// </summary>
    internal long StartedAtFileTimeUtc => StartedAtUtc.ToFileTime();
}

/// <summary>
/// One read of an open process handle; IsRunning is true only if the process was running both
/// before and after the read.
/// </summary>
internal sealed record KernelProcessIdentitySnapshot(
    uint ProcessId,
    long StartedAtFileTimeUtc,
    int SessionId,
    string ExecutablePath,
    bool IsRunning);

internal static class NamedPipePeerIdentity
{
    /// <summary>
    /// Used by the two-argument overload; the overload that takes a reader accepts any other
    /// implementation.
    /// </summary>
    private static readonly IKernelProcessIdentityReader KernelProcessReader =
        new WindowsKernelProcessIdentityReader();

    public static NamedPipePeerProcessIdentity RequireServiceClient(
        NamedPipeServerStream pipe,
        PeldedexPaths paths)
    {
        if (!NativeMethods.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out uint processId))
            throw new UnauthorizedAccessException(
                "The firewall broker could not identify its connected client.");

        NamedPipePeerProcessIdentity identity = RequireExactServiceProcess(
            processId,
            paths);
        // Repeated after inspection: if the query fails or now reports another id, the inspected
        // process may not be the one on the pipe.
        if (!NativeMethods.GetNamedPipeClientProcessId(
                pipe.SafePipeHandle,
                out uint endpointProcessId) ||
            endpointProcessId != processId)
        {
            throw new UnauthorizedAccessException(
                "The firewall broker client changed while its identity was being inspected.");
        }

        return identity;
    }

    public static NamedPipePeerProcessIdentity RequireServiceServer(
        NamedPipeClientStream pipe,
        PeldedexPaths paths)
    {
        // Mirror of the client check, seen from the client side, where the peer is the pipe
        // server.
        if (!NativeMethods.GetNamedPipeServerProcessId(pipe.SafePipeHandle, out uint processId))
            throw new UnauthorizedAccessException(
                "The firewall broker could not identify its authorizing parent.");

        NamedPipePeerProcessIdentity identity = RequireExactServiceProcess(
            processId,
            paths);
        if (!NativeMethods.GetNamedPipeServerProcessId(
                pipe.SafePipeHandle,
                out uint endpointProcessId) ||
            endpointProcessId != processId)
        {
            throw new UnauthorizedAccessException(
                "The firewall broker parent changed while its identity was being inspected.");
        }

        return identity;
    }

    internal static NamedPipePeerProcessIdentity RequireExactServiceProcess(
        uint processId,
        PeldedexPaths paths)
    {
        return RequireExactServiceProcess(processId, paths, KernelProcessReader);
    }

    internal static NamedPipePeerProcessIdentity RequireExactServiceProcess(
        uint processId,
        PeldedexPaths paths,
        IKernelProcessIdentityReader reader)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(reader);
        // Zero is rejected before any handle is opened.
        if (processId == 0)
            throw new UnauthorizedAccessException("The firewall broker peer process is invalid.");

        try
        {
            using IKernelProcessIdentityHandle handle = reader.Open(processId);
            // The observer's session is the expected session, so a peer in any other session fails
            // validation.
            int observerSessionId = reader.GetCurrentSessionId();

            KernelProcessIdentitySnapshot first = handle.ReadIdentity();
            string firstExecutablePath = ValidateSnapshot(
                first,
                processId,
                observerSessionId,
                paths);

            KernelProcessIdentitySnapshot second = handle.ReadIdentity();
            string secondExecutablePath = ValidateSnapshot(
                second,
                processId,
                observerSessionId,
                paths);
            // Process id was already checked per snapshot, so only start time, session and path
            // (case-insensitively) are compared here.
            if (second.StartedAtFileTimeUtc != first.StartedAtFileTimeUtc ||
                second.SessionId != first.SessionId ||
                !StringComparer.OrdinalIgnoreCase.Equals(
                    secondExecutablePath,
                    firstExecutablePath))
            {
                throw new UnauthorizedAccessException(
                    "The firewall broker peer identity changed while it was being inspected.");
            }

            // Built from the first snapshot; the file time is read as UTC with a zero offset.
            return new NamedPipePeerProcessIdentity(
                processId,
                new DateTimeOffset(
                    DateTime.FromFileTimeUtc(first.StartedAtFileTimeUtc),
                    TimeSpan.Zero),
                first.SessionId,
                firstExecutablePath);
        }
        catch (UnauthorizedAccessException)
        {
            // Rethrown unchanged so the specific message from validation is not wrapped.
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException or
                                         InvalidOperationException or
                                         NotSupportedException or
                                         OverflowException or
                                         Win32Exception)
        {
            throw new UnauthorizedAccessException(
                "The firewall broker could not safely inspect its peer process.",
                exception);
        }
    }

    /// <summary>
    /// All four fields must match, the path case-insensitively; a restarted process with the same
    /// id fails on start time.
    /// </summary>
    internal static void RequireSameServiceProcess(
        NamedPipePeerProcessIdentity authorized,
        NamedPipePeerProcessIdentity current)
    {
        ArgumentNullException.ThrowIfNull(authorized);
        ArgumentNullException.ThrowIfNull(current);
        if (current.ProcessId != authorized.ProcessId ||
            current.StartedAtFileTimeUtc != authorized.StartedAtFileTimeUtc ||
            current.SessionId != authorized.SessionId ||
            !StringComparer.OrdinalIgnoreCase.Equals(
                current.ExecutablePath,
                authorized.ExecutablePath))
        {
            throw new UnauthorizedAccessException(
                "The firewall broker authorizing Service process changed.");
        }
    }

    private static string ValidateSnapshot(
        KernelProcessIdentitySnapshot snapshot,
        uint expectedProcessId,
        int expectedSessionId,
        PeldedexPaths paths)
    {
        // Checks run in this order, so an exited peer is reported before any mismatch.
        if (!snapshot.IsRunning)
            throw new UnauthorizedAccessException(
                "The firewall broker peer exited while its identity was being inspected.");
        if (snapshot.ProcessId != expectedProcessId)
            throw new UnauthorizedAccessException(
                "The firewall broker peer process identity does not match its pipe identity.");
        // Zero or negative creation times are rejected as unreadable.
        if (snapshot.StartedAtFileTimeUtc <= 0)
            throw new UnauthorizedAccessException(
                "The firewall broker peer creation time is invalid.");
        if (snapshot.SessionId != expectedSessionId)
            throw new UnauthorizedAccessException(
                "The firewall broker peer belongs to another Windows session.");
        // Relative paths are refused here because Path.GetFullPath would otherwise resolve them
        // against the current directory.
        if (string.IsNullOrWhiteSpace(snapshot.ExecutablePath) ||
            !Path.IsPathFullyQualified(snapshot.ExecutablePath))
            throw new UnauthorizedAccessException(
                "The firewall broker peer executable could not be inspected.");

        string actualPath = Path.GetFullPath(snapshot.ExecutablePath);
        // Runs on the normalized path before the comparison; an exception from it of a type caught
        // by the caller becomes UnauthorizedAccessException.
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, actualPath);
        // For root C:\P the expected path is C:\P\App\Service\Peldedex.Service.exe; the match
        // ignores case and the file must also exist.
        string expectedPath = Path.GetFullPath(
            Path.Combine(paths.RootDirectory, "App", "Service", "Peldedex.Service.exe"));
        if (!StringComparer.OrdinalIgnoreCase.Equals(actualPath, expectedPath) ||
            !File.Exists(actualPath))
            throw new UnauthorizedAccessException(
                "The firewall broker accepts only this portable root's exact Peldedex.Service executable.");
        return actualPath;
    }
}

internal sealed class WindowsKernelProcessIdentityReader : IKernelProcessIdentityReader
{
    /// <summary>
    /// The two access rights requested: limited query for the name, times and id, and synchronize
    /// for the zero-timeout wait in IsRunning.
    /// </summary>
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const uint Synchronize = 0x00100000;

    public int GetCurrentSessionId()
    {
        // Session ids above int.MaxValue are rejected so the checked cast below cannot overflow.
        if (!NativeMethods.ProcessIdToSessionId(
                NativeMethods.GetCurrentProcessId(),
                out uint sessionId) ||
            sessionId > int.MaxValue)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        return checked((int)sessionId);
    }

    /// <summary>
    /// The returned handle owns the process handle; the caller disposes it.
    /// </summary>
    public IKernelProcessIdentityHandle Open(uint processId)
    {
        Microsoft.Win32.SafeHandles.SafeProcessHandle handle = NativeMethods.OpenProcess(
            ProcessQueryLimitedInformation | Synchronize,
            inheritHandle: false,
            processId);
        // The last error is read before Dispose so closing the handle cannot replace it.
        if (handle.IsInvalid)
        {
            int error = Marshal.GetLastWin32Error();
            handle.Dispose();
            throw new Win32Exception(error);
        }

        return new WindowsKernelProcessIdentityHandle(handle);
    }
}

/// <summary>
/// Owns the process handle passed in and releases it on Dispose.
/// </summary>
internal sealed class WindowsKernelProcessIdentityHandle(
    Microsoft.Win32.SafeHandles.SafeProcessHandle handle)
    : IKernelProcessIdentityHandle, IKernelProcessExitIdentityHandle
{
    private readonly Microsoft.Win32.SafeHandles.SafeProcessHandle _handle = handle;
    /// <summary>
    /// Buffer capacity in characters; the same variable is passed by ref and the native call
    /// updates it to the written length.
    /// </summary>
    private const int MaximumWin32PathCharacters = 32_768;
    private const uint WaitObject0 = 0;
    private const uint WaitTimeout = 0x00000102;
    private const uint WaitFailed = 0xFFFFFFFF;

    /// <summary>
    /// Exit identity reading is delegated to ConsoleOwnerRetainedExitIdentity using the same
    /// handle.
    /// </summary>
    public KernelProcessExitIdentitySnapshot ReadExitIdentity()
        => ConsoleOwnerRetainedExitIdentity.Read(_handle);

    public KernelProcessIdentitySnapshot ReadIdentity()
    {
        // Sampled before and after all queries; the snapshot reports running only if both samples
        // agree, so an exit during the read is seen.
        bool initiallyRunning = IsRunning();
        int pathCapacity = MaximumWin32PathCharacters;
        var pathBuffer = new System.Text.StringBuilder(pathCapacity);
        // Flag 0 asks for the Win32 path format rather than the native device form.
        if (!NativeMethods.QueryFullProcessImageName(
                _handle,
                0,
                pathBuffer,
                ref pathCapacity))
            throw new Win32Exception(Marshal.GetLastWin32Error());

        if (!NativeMethods.GetProcessTimesIntoNamedPipePeerIdentityFileTime(
                _handle,
                out var creationTime,
                out _,
                out _,
                out _))
            throw new Win32Exception(Marshal.GetLastWin32Error());

        // The id comes from the handle itself, so ValidateSnapshot can compare it with the id the
        // pipe reported.
        uint processId = NativeMethods.GetProcessId(_handle);
        if (processId == 0)
            throw new Win32Exception(Marshal.GetLastWin32Error());
        // The session is looked up by id, not through the handle.
        if (!NativeMethods.ProcessIdToSessionId(processId, out uint sessionId) ||
            sessionId > int.MaxValue)
            throw new Win32Exception(Marshal.GetLastWin32Error());

        bool finallyRunning = IsRunning();
        return new KernelProcessIdentitySnapshot(
            processId,
            ToFileTime(creationTime),
            checked((int)sessionId),
            pathBuffer.ToString(),
            initiallyRunning && finallyRunning);
    }

    public void Dispose() => _handle.Dispose();

    /// <summary>
    /// A zero timeout polls without blocking: a timeout means the process object is unsignaled and
    /// still running, signaled means it exited.
    /// </summary>
    private bool IsRunning() => NativeMethods.WaitForSingleObject(_handle, 0) switch
    {
        WaitTimeout => true,
        WaitObject0 => false,
        WaitFailed => throw new Win32Exception(Marshal.GetLastWin32Error()),
        _ => throw new InvalidOperationException("Windows returned an invalid process wait result.")
    };

    private static long ToFileTime(NativeMethods.NamedPipePeerIdentityFileTime value)
        => ToFileTime(value.Low, value.High);

    /// <summary>
    /// Combines the two 32-bit halves through ConsoleOwnerKernelFileTime.ToManaged.
    /// </summary>
    internal static long ToFileTime(uint low, uint high)
        => ConsoleOwnerKernelFileTime.ToManaged(low, high);
}
