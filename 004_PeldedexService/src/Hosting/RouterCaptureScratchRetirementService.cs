using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Paths;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Hosting;

/// <summary>
/// One-shot startup retirement of the scratch parent that router-page capture browsers used
/// for their disposable headless Edge profiles. Edge browser processes whose user-data
/// directory is a GUID-named folder directly under the parent are ended, then the tree is
/// removed, skipping entries that cannot be removed; they are retried at the next start.
/// A retirement failure never stops the host.
/// </summary>
internal sealed class RouterCaptureScratchRetirementService : IHostedService
{
    private PeldedexPaths _paths;
    private ILogger<RouterCaptureScratchRetirementService> _logger;

    /// <summary>The root-relative (<see cref="PeldedexPaths.ResolveRootRelative"/>) scratch parent.</summary>
    internal const string ScratchRelativePath = "Data/State/ManagedPorts/CaptureRenderer";

    /// <summary>
    /// No null checks are made; a null argument fails inside StartAsync and only produces the
    /// warning.
    /// </summary>
    public RouterCaptureScratchRetirementService(
        PeldedexPaths paths,
        ILogger<RouterCaptureScratchRetirementService> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            var parent = _paths.ResolveRootRelative(ScratchRelativePath);
            // A missing folder returns without logging anything.
            if (!Directory.Exists(parent))
            {
                // Nothing to retire.
                return;
            }

            OwnedArtifactRetention.EnsurePlainPath(_paths.RootDirectory, parent);
            // Browsers are ended first because a running browser holds files inside its profile
            // folder, which would block removal.
            var ended = EndRenderersUnder(parent);
            if (ended > 0)
            {
                // Give the ended browsers a moment to release their profile handles.
                await Task.Delay(500, cancellationToken)
                    .ConfigureAwait(false);
            }

            var remaining = RemoveTree(_paths.RootDirectory, parent);
            // The warning is logged only when nothing was ended and entries remain. A full removal
            // or any ended browser logs at information level.
            if (ended > 0 || remaining == 0)
            {
                _logger.LogInformation(
                    "Retired the router page capture scratch folder: {Ended} stranded Edge browser(s) ended, {Remaining} entr(ies) still locked",
                    ended,
                    remaining);
            }
            else
            {
                _logger.LogWarning(
                    "The retired router page capture scratch folder still has {Remaining} locked entr(ies); retried at the next Service start",
                    remaining);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Retirement is best effort and must never stop the host.
            _logger.LogWarning(
                "Retiring the router page capture scratch folder failed ({ExceptionType})",
                ex.GetType().Name);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// Ends every Edge browser process whose user-data directory sits directly under the
    /// scratch parent, including its process tree, and returns how many were ended.
    /// Processes that vanished, were recycled or cannot be accessed are skipped.
    /// </summary>
    internal static int EndRenderersUnder(string scratchParent)
    {
        if (!OperatingSystem.IsWindows())
        {
            return 0;
        }

        var ended = 0;
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'msedge.exe'");
            foreach (ManagementBaseObject process in searcher.Get())
            {
                using (process)
                {
                    // The command line is matched before the PID is opened, so unrelated browsers
                    // are never touched.
                    if (!IsRendererUnder(process["CommandLine"] as string, scratchParent))
                    {
                        continue;
                    }

                    var pid = Convert.ToInt32(process["ProcessId"], CultureInfo.InvariantCulture);
                    try
                    {
                        using var browser = Process.GetProcessById(pid);
                        // The PID may have been reused between the query and this open, so the
                        // image name is checked again.
                        if (!string.Equals(browser.ProcessName, "msedge", StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }

                        // Killing the whole tree also ends the renderer and helper children, which
                        // the --type= filter excludes from matching.
                        browser.Kill(entireProcessTree: true);
                        // The wait result is ignored, and the process is counted as ended even if
                        // it outlives the two seconds.
                        browser.WaitForExit(2000);
                        ended++;
                    }
                    catch (Exception ex) when (
                        ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception
                            or SystemException)
                    {
                        // Gone already, recycled or denied — skip it; the removal below reports
                        // what truly stayed.
                    }
                }
            }
        }
        catch (Exception ex) when (
            ex is ManagementException or COMException or UnauthorizedAccessException
                or TypeInitializationException or PlatformNotSupportedException)
        {
            // Process enumeration is unavailable; nothing is ended.
        }

        return ended;
    }

    /// <summary>
    /// <c>true</c> when the command line is a Chromium browser process (no <c>--type=</c>
    /// switch) whose <c>--user-data-dir</c> value resolves DIRECTLY under the scratch parent as
    /// a 32-digit GUID name — the parent itself and foreign sibling folders are never matches.
    /// </summary>
    internal static bool IsRendererUnder(string? commandLine, string scratchParent)
    {
        // A --type= switch marks a child process. Only the top browser process is matched, and its
        // tree kill covers the children.
        if (string.IsNullOrEmpty(commandLine) || commandLine.Contains("--type=", StringComparison.Ordinal))
        {
            return false;
        }

        const string switchName = "--user-data-dir=";
        var index = commandLine.IndexOf(switchName, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return false;
        }

        // A quoted value runs to the closing quote, or to the end if there is none. An unquoted
        // value stops at the first space or quote, so a path containing spaces matches only when
        // quoted.
        var value = commandLine[(index + switchName.Length)..];
        if (value.StartsWith('"'))
        {
            var close = value.IndexOf('"', 1);
            value = close < 0 ? value[1..] : value.Substring(1, close - 1);
        }
        else
        {
            var end = value.IndexOfAny(['"', ' ']);
            if (end >= 0)
            {
                value = value[..end];
            }
        }

        // The trailing separator is trimmed so that "X\CaptureRenderer\<guid>\" yields
        // "X\CaptureRenderer" as its directory, not "X\CaptureRenderer\<guid>".
        value = Path.TrimEndingDirectorySeparator(value.Trim().TrimEnd('"'));
        var scratch = Path.TrimEndingDirectorySeparator(Path.GetFullPath(scratchParent));
        // The value is not made full, so a relative user-data path never matches. "N" requires
        // exactly 32 hex digits with no hyphens.
        return string.Equals(Path.GetDirectoryName(value), scratch, StringComparison.OrdinalIgnoreCase)
            && Guid.TryParseExact(Path.GetFileName(value), "N", out _);
    }

    /// <summary>
    /// Depth-first removal of every file and directory under <paramref name="parent"/>,
    /// including the parent itself, checking the ownership predicate before each deletion.
    /// Reparse points are never followed, and an entry that cannot be removed only delays the
    /// sweep to the next startup instead of failing it. Returns the count of entries that
    /// could not be removed.
    /// </summary>
    internal static int RemoveTree(string root, string parent)
    {
        var undeleted = 0;
        var directories = new Stack<string>();
        var removal = new List<string>();
        // Files are deleted as they are found. Directories are only collected here and deleted
        // afterwards.
        directories.Push(parent);

        while (directories.TryPop(out var current))
        {
            removal.Add(current);
            foreach (var child in Directory.EnumerateFileSystemEntries(current))
            {
                FileAttributes attributes;
                try
                {
                    attributes = File.GetAttributes(child);
                }
                catch (Exception)
                {
                    undeleted++;
                    continue;
                }

                // A reparse point is neither deleted nor entered, so its target is never touched.
                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    // Never followed.
                    undeleted++;
                }
                else if ((attributes & FileAttributes.Directory) != 0)
                {
                    directories.Push(child);
                }
                else
                {
                    try
                    {
                        OwnedArtifactRetention.EnsurePlainPath(root, child);
                        File.Delete(child);
                    }
                    catch (Exception)
                    {
                        undeleted++;
                    }
                }
            }
        }

        // Children before parents: longer paths are removed first.
        foreach (var directory in removal.OrderByDescending(static value => value.Length))
        {
            // A child path is always longer than its parent, so descending length removes children
            // first. One locked file in A\B counts 1 for the file, plus one each for B, A and the
            // parent, which all stay non-empty.
            try
            {
                OwnedArtifactRetention.EnsurePlainPath(root, directory);
                Directory.Delete(directory, recursive: false);
            }
            catch (Exception)
            {
                undeleted++;
            }
        }

        // Zero means the parent itself is gone.
        return undeleted;
    }
}
