/*
 * Reports whether any running process with one of the given names has an image path the caller's
 * predicate accepts, and does this without acting on those processes. Candidates are gathered one
 * name at a time. Inspection stops at the first accepted path, or at the first process that cannot
 * be inspected and is still alive after the exit grace. A single stopwatch spans the whole call,
 * so the grace is a shared budget rather than a per-process allowance. Each name's candidates are
 * disposed after inspection, including on early returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Peldedex.Service.SelfUpdate;

namespace Peldedex.Service.Supervisor;

/// <summary>Windows implementation of the read-only untracked process query.</summary>
internal sealed class WindowsUntrackedGameProcessQuery : IUntrackedGameProcessQuery
{
    internal static readonly TimeSpan DefaultExitGrace = TimeSpan.FromMilliseconds(250);
    private readonly Func<string, IEnumerable<IUntrackedProcessCandidate>> _getCandidates;
    private readonly TimeSpan _exitGrace;

    public WindowsUntrackedGameProcessQuery()
        : this(GetWindowsCandidates, DefaultExitGrace)
    {
    }

    internal WindowsUntrackedGameProcessQuery(
        Func<string, IEnumerable<IUntrackedProcessCandidate>> getCandidates,
        TimeSpan exitGrace)
    {
        ArgumentNullException.ThrowIfNull(getCandidates);
        // Zero is allowed and means only processes that have already exited are excused.
        ArgumentOutOfRangeException.ThrowIfLessThan(exitGrace, TimeSpan.Zero);
        _getCandidates = getCandidates;
        _exitGrace = exitGrace;
    }

    public UntrackedGameProcessState GetState(
        IReadOnlyList<string> processNames,
        Func<string, bool> isTrustedExecutable)
    {
        ArgumentNullException.ThrowIfNull(processNames);
        ArgumentNullException.ThrowIfNull(isTrustedExecutable);

        // With the default 250 ms, if the first uncertain candidate consumes 200 ms, every later
        // candidate in the same call gets at most 50 ms.
        var exitWait = Stopwatch.StartNew();
        foreach (var processName in processNames)
        {
            // Materializing the sequence means the finally block disposes exactly the instances
            // that were inspected.
            var candidates = _getCandidates(processName).ToList();
            try
            {
                foreach (var candidate in candidates)
                {
                    try
                    {
                        if (candidate.HasExited)
                        {
                            continue;
                        }

                        var imagePath = candidate.MainModuleFileName;
                        // A process without a readable image path cannot be judged. It is excused
                        // only if it exits within the remaining grace; otherwise the whole query
                        // reports an inspection failure.
                        if (string.IsNullOrWhiteSpace(imagePath))
                        {
                            if (ExitedWithinGrace(candidate, exitWait))
                            {
                                continue;
                            }

                            return UntrackedGameProcessState.InspectionFailed;
                        }

                        // The path is normalized to a full path before the caller's predicate sees
                        // it.
                        if (isTrustedExecutable(Path.GetFullPath(imagePath)))
                        {
                            return UntrackedGameProcessState.TrustedProcessFound;
                        }
                    }
                    catch (Exception exception) when (IsInspectionException(exception))
                    {
                        // The listed inspection exceptions are handled like a missing path. Any
                        // other exception type propagates after the candidates are disposed.
                        if (ExitedWithinGrace(candidate, exitWait))
                        {
                            continue;
                        }

                        return UntrackedGameProcessState.InspectionFailed;
                    }
                }
            }
            finally
            {
                // This runs on every exit from the loop body, including the early returns, so no
                // Process handle is left open.
                foreach (var candidate in candidates)
                {
                    candidate.Dispose();
                }
            }
        }

        return UntrackedGameProcessState.NoTrustedProcess;
    }

    /// <summary>
    /// Returns true when the candidate has exited or ends within the remaining grace. An
    /// InvalidOperationException counts as exited, while Win32Exception and NotSupportedException
    /// count as still running.
    /// </summary>
    private bool ExitedWithinGrace(IUntrackedProcessCandidate candidate, Stopwatch exitWait)
    {
        try
        {
            if (candidate.HasExited)
            {
                return true;
            }

            var remaining = _exitGrace - exitWait.Elapsed;
            // Less than 1 ms of budget left becomes a zero timeout, which turns the wait into a
            // non-blocking exit check.
            return candidate.WaitForExit(remaining >= TimeSpan.FromMilliseconds(1) ? remaining : TimeSpan.Zero);
        }
        catch (InvalidOperationException)
        {
            return true;
        }
        catch (Exception exception) when (exception is Win32Exception or NotSupportedException)
        {
            return false;
        }
    }

    private static bool IsInspectionException(Exception exception) =>
        exception is ArgumentException or IOException or InvalidOperationException or
            NotSupportedException or Win32Exception;

    /// <summary>
    /// Each Process returned for the name is wrapped so that GetState can dispose it through the
    /// candidate interface.
    /// </summary>
    private static IEnumerable<IUntrackedProcessCandidate> GetWindowsCandidates(string processName) =>
        Process.GetProcessesByName(processName).Select(process => new WindowsProcessCandidate(process));

    private sealed class WindowsProcessCandidate : IUntrackedProcessCandidate
    {
        private readonly Process _process;

        public WindowsProcessCandidate(Process process) => _process = process;

        public bool HasExited => _process.HasExited;

        public string? MainModuleFileName
        {
            get
            {
                // Prefer the image path queried by process ID, then fall back to MainModule.
                return InstallFolderProcesses.ImagePath(_process.Id) ?? _process.MainModule?.FileName;
            }
        }

        public bool WaitForExit(TimeSpan timeout) => _process.WaitForExit(timeout);

        public void Dispose() => _process.Dispose();
    }
}
