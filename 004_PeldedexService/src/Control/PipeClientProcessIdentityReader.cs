/*
 * Identifies the local process on the client end of a named pipe and turns any doubt about it into
 * an UnauthorizedAccessException. Read takes the client process id from the pipe, opens that
 * process, and takes one identity snapshot. It then reads the pipe's id again and takes a second
 * snapshot, and accepts only when both snapshots pass the same checks and agree with each other.
 * The result carries the baseline snapshot's start time, session and full executable path, plus a
 * kind found by matching that path against fixed locations under the root directory. The public
 * constructor uses the Windows kernel reader and the native pipe id lookup, while the internal one
 * lets both be replaced.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using Peldedex.Service.Firewall;
using Peldedex.Service.Hosting;

namespace Peldedex.Service.Control;

internal sealed record PipeClientProcessIdentity(
    uint ProcessId,
    DateTimeOffset StartedAtUtc,
    int SessionId,
    string ExecutablePath,
    PipeClientKind Kind);

internal sealed class PipeClientProcessIdentityReader
{
    private readonly Peldedex.Core.Paths.PeldedexPaths _paths;
    private readonly IKernelProcessIdentityReader _processReader;
    /// <summary>
    /// Returns the pipe's client process id; the default implementation throws instead of returning
    /// zero.
    /// </summary>
    private readonly Func<NamedPipeServerStream, uint> _pipeProcessIdReader;

    public PipeClientProcessIdentityReader(Peldedex.Core.Paths.PeldedexPaths paths)
        : this(paths, new WindowsKernelProcessIdentityReader(), ReadPipeProcessId) { }

    internal PipeClientProcessIdentityReader(
        Peldedex.Core.Paths.PeldedexPaths paths,
        IKernelProcessIdentityReader processReader,
        Func<NamedPipeServerStream, uint> pipeProcessIdReader)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _processReader = processReader ?? throw new ArgumentNullException(nameof(processReader));
        _pipeProcessIdReader = pipeProcessIdReader ?? throw new ArgumentNullException(nameof(pipeProcessIdReader));
    }

    public PipeClientProcessIdentity Read(NamedPipeServerStream pipe)
    {
        ArgumentNullException.ThrowIfNull(pipe);
        try
        {
            var pipeProcess = _pipeProcessIdReader(pipe);
            // Guards injected id readers, which may return zero where the default one would throw.
            if (pipeProcess == 0)
            {
                throw new UnauthorizedAccessException("Peldedex could not identify the connected local client process.");
            }

            using var process = _processReader.Open(pipeProcess);
            // Both snapshots must report this same session id, otherwise the client is rejected.
            var currentSession = _processReader.GetCurrentSessionId();
            var baseline = process.ReadIdentity();
            var baselineExecutable = ValidateSnapshot(baseline, pipeProcess, currentSession);
            // Re-reading the id after the first snapshot confirms the pipe still belongs to the
            // opened process. The second snapshot then shows whether the start time, session or
            // path moved, so a different process that now holds the same id is caught.
            if (_pipeProcessIdReader(pipe) != pipeProcess)
            {
                throw new UnauthorizedAccessException("The connected local client changed while Peldedex was inspecting it.");
            }

            var verification = process.ReadIdentity();
            var verificationExecutable = ValidateSnapshot(verification, pipeProcess, currentSession);
            // Paths are compared case-insensitively, so only a real change in location fails here.
            if (verification.StartedAtFileTimeUtc != baseline.StartedAtFileTimeUtc
                || verification.SessionId != baseline.SessionId
                || !StringComparer.OrdinalIgnoreCase.Equals(verificationExecutable, baselineExecutable))
            {
                throw new UnauthorizedAccessException("The connected local client identity changed while Peldedex was inspecting it.");
            }

            return new PipeClientProcessIdentity(
                pipeProcess,
                new DateTimeOffset(DateTime.FromFileTimeUtc(baseline.StartedAtFileTimeUtc), TimeSpan.Zero),
                baseline.SessionId,
                baselineExecutable,
                ClassifyExecutable(_paths.RootDirectory, baselineExecutable));
        }
        catch (UnauthorizedAccessException)
        {
            throw;
        }
        catch (Exception ex) when (
            ex is ArgumentException
            or InvalidOperationException
            or NotSupportedException
            or OverflowException
            or Win32Exception)
        {
            throw new UnauthorizedAccessException("Peldedex could not safely inspect the connected local client process.", ex);
        }
    }

    private string ValidateSnapshot(KernelProcessIdentitySnapshot snapshot, uint processId, int sessionId)
    {
        // Rejects a process that has exited, reports another id, has a non-positive start time,
        // runs in another or negative session, or has a blank or relative path.
        if (!snapshot.IsRunning
            || snapshot.ProcessId != processId
            || snapshot.StartedAtFileTimeUtc <= 0
            || snapshot.SessionId < 0
            || snapshot.SessionId != sessionId
            || string.IsNullOrWhiteSpace(snapshot.ExecutablePath)
            || !Path.IsPathFullyQualified(snapshot.ExecutablePath))
        {
            throw new UnauthorizedAccessException("The connected local client identity could not be verified.");
        }

        // The result is discarded. A start time beyond DateTime's range throws
        // ArgumentOutOfRangeException, which Read converts to UnauthorizedAccessException.
        _ = DateTime.FromFileTimeUtc(snapshot.StartedAtFileTimeUtc);
        var executablePath = Path.GetFullPath(snapshot.ExecutablePath);
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, executablePath);
        if (!File.Exists(executablePath))
        {
            throw new UnauthorizedAccessException("The connected local client executable is no longer present.");
        }

        return executablePath;
    }

    private static uint ReadPipeProcessId(NamedPipeServerStream pipe)
    {
        // Off Windows, on a failed native call or on a zero id, this throws rather than returning
        // a value.
        if (!OperatingSystem.IsWindows()
            || !NativeMethods.GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var processId)
            || processId == 0)
        {
            throw new UnauthorizedAccessException("Peldedex could not identify the connected local client process.");
        }

        return processId;
    }

    internal static PipeClientKind ClassifyExecutable(string rootDirectory, string executablePath)
    {
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootDirectory));
        var candidate = Path.GetFullPath(executablePath);
        // Desktop locations are tested first and Web locations second, and a path matching neither
        // is Unknown. For example, with root C:\P, the path C:\P\App\Desktop\Peldedex.Desktop.exe
        // is classed as Desktop.
        if (CandidateExecutables(root, "Desktop", "Peldedex.Desktop").Contains(candidate, StringComparer.OrdinalIgnoreCase))
        {
            return PipeClientKind.Desktop;
        }

        return CandidateExecutables(root, "Web", "Peldedex.Web").Contains(candidate, StringComparer.OrdinalIgnoreCase)
            ? PipeClientKind.Web
            : PipeClientKind.Unknown;
    }

    /// <summary>
    /// Yields five full paths: the published App folder, plus the Debug and Release build outputs
    /// for both target frameworks.
    /// </summary>
    private static IReadOnlyList<string> CandidateExecutables(
        string root,
        string publishedDirectory,
        string projectName) =>
        new[]
        {
            Path.GetFullPath(Path.Combine(root, "App", publishedDirectory, projectName + ".exe")),
            Path.GetFullPath(Path.Combine(root, "src", projectName, "bin", "Debug", "net10.0-windows", projectName + ".exe")),
            Path.GetFullPath(Path.Combine(root, "src", projectName, "bin", "Release", "net10.0-windows", projectName + ".exe")),
            Path.GetFullPath(Path.Combine(root, "src", projectName, "bin", "Debug", "net10.0", projectName + ".exe")),
            Path.GetFullPath(Path.Combine(root, "src", projectName, "bin", "Release", "net10.0", projectName + ".exe"))
        };
}
