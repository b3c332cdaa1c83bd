/*
 * Runs once when the host starts, with nothing to do at stop. It resolves the scratch parent under
 * the data root and checks that no ancestor is redirected. EndRenderersUnder then asks WMI for
 * msedge.exe processes, and IsRendererUnder keeps only those whose profile folder is a GUID-named
 * child of that parent. After any kill and a short pause, RemoveTree deletes entries bottom-up and
 * returns a failure count, which decides whether an information or a warning line is logged.
 */
using System.ComponentModel;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Paths;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

/// <summary>
/// Retires the per-run router page capture scratch folders left under Data/State/ManagedPorts/CaptureRenderer.
/// A stranded Edge browser may still hold such a folder exclusively locked, so every browser whose user data
/// directory lies directly under the scratch folder is ended with its process tree first and the folder is
/// removed afterwards, inside one bounded attempt at Service start. A folder that still refuses deletion is
/// left in place and retried at the next start.
/// </summary>
internal sealed class RouterCaptureScratchRetirementService : IHostedService
{
    internal const string ScratchRelativePath = "Data/State/ManagedPorts/CaptureRenderer";

    private readonly PeldedexPaths _paths;
    private readonly ILogger<RouterCaptureScratchRetirementService> _logger;

    public RouterCaptureScratchRetirementService(PeldedexPaths paths, ILogger<RouterCaptureScratchRetirementService> logger)
    {
        _paths = paths;
        _logger = logger;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            string parent = _paths.ResolveRootRelative(ScratchRelativePath);
            if (!Directory.Exists(parent))
            {
                // A missing folder means there is nothing to retire, so nothing is logged.
                return;
            }

            // ResolveRootRelative rejects escapes but not reparse points: refuse to operate on a
            // redirected ancestor so the scratch parent is provably on the retained-state volume.
            OwnedArtifactRetention.EnsurePlainPath(_paths.RootDirectory, parent);
            int endedRenderers = EndRenderersUnder(parent);
            // Zero is also the result off Windows or when WMI fails, so the pause is skipped in
            // those cases.
            if (endedRenderers > 0)
            {
                // A forcibly ended Chromium process tree can keep its profile handles for a moment.
                await Task.Delay(500, cancellationToken).ConfigureAwait(false);
            }

            int failed = RemoveTree(_paths.RootDirectory, parent);
            // A warning is logged only when no browser was ended and entries still remain;
            // otherwise one information line reports both counts.
            if (endedRenderers > 0 || failed == 0)
            {
                _logger.LogInformation(
                    "Retired the router page capture scratch folder: {Ended} stranded Edge browser(s) ended, {Remaining} entr(ies) still locked",
                    endedRenderers,
                    failed);
            }
            else
            {
                _logger.LogWarning(
                    "The retired router page capture scratch folder still has {Remaining} locked entr(ies); retried at the next Service start",
                    failed);
            }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Cancellation escapes this handler, including cancellation during the pause. Any
            // other error, such as an enumeration failure inside RemoveTree, is logged by
            // exception type only.
            _logger.LogWarning("Retiring the router page capture scratch folder failed ({ExceptionType})", exception.GetType().Name);
        }
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    internal static bool IsRendererUnder(string? commandLine, string scratchParent)
    {
        // Chromium child processes carry a --type= switch. Only the top-level browser matches, and
        // killing its whole tree also ends the children.
        if (string.IsNullOrEmpty(commandLine) || commandLine.Contains("--type=", StringComparison.Ordinal))
        {
            return false;
        }

        const string Switch = "--user-data-dir=";
        int index = commandLine.IndexOf(Switch, StringComparison.OrdinalIgnoreCase);
        if (index < 0)
        {
            return false;
        }

        string value = commandLine[(index + Switch.Length)..];
        if (value.StartsWith('"'))
        {
            // A quoted value runs to the closing quote; with no closing quote, everything after
            // the opening quote is kept.
            int end = value.IndexOf('"', 1);
            value = end < 0 ? value[1..] : value[1..end];
        }
        else
        {
            // An unquoted value ends at the first space or quote.
            int end = value.IndexOfAny(['"', ' ']);
            if (end >= 0)
            {
                value = value[..end];
            }
        }

        // Whitespace, a stray trailing quote and a trailing separator are stripped so that
        // GetDirectoryName yields the bare parent. For example, --user-data-dir="<parent>\<32 hex
        // digits>" --headless matches, while a hyphenated GUID or a deeper folder does not.
        value = Path.TrimEndingDirectorySeparator(value.Trim().TrimEnd('"'));
        string parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(scratchParent));
        return string.Equals(Path.GetDirectoryName(value), parent, StringComparison.OrdinalIgnoreCase)
            && Guid.TryParseExact(Path.GetFileName(value), "N", out _);
    }

    internal static int EndRenderersUnder(string scratchParent)
    {
        if (!OperatingSystem.IsWindows())
        {
            return 0;
        }

        int ended = 0;
        try
        {
            // CommandLine can be null for processes whose arguments cannot be read, and
            // IsRendererUnder rejects those.
            using var searcher = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'msedge.exe'");
            foreach (ManagementBaseObject managementObject in searcher.Get())
            {
                using ManagementBaseObject process = managementObject;
                if (!IsRendererUnder(process["CommandLine"] as string, scratchParent))
                {
                    continue;
                }

                int processIdentifier = Convert.ToInt32(process["ProcessId"], CultureInfo.InvariantCulture);
                try
                {
                    using System.Diagnostics.Process running = System.Diagnostics.Process.GetProcessById(processIdentifier);
                    // The PID is re-resolved and its name checked again because it may have been
                    // reused after the WMI snapshot.
                    if (!string.Equals(running.ProcessName, "msedge", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    running.Kill(entireProcessTree: true);
                    // The count increases even if the tree has not exited within the 2000 ms wait.
                    running.WaitForExit(2000);
                    ended++;
                }
                catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception or SystemException)
                {
                }
            }
        }
        catch (Exception exception) when (
            exception is ManagementException or COMException or UnauthorizedAccessException
                or TypeInitializationException or PlatformNotSupportedException)
        {
        }

        return ended;
    }

    // Walks the owned tree with explicit containment evidence before every deletion.
    internal static int RemoveTree(string root, string parent)
    {
        // Failures counted here include unreadable attributes, skipped reparse points, undeletable
        // files and undeletable directories.
        int failed = 0;
        var directories = new Stack<string>();
        var owned = new List<string>();
        directories.Push(parent);
        while (directories.TryPop(out string? directory))
        {
            // The parent itself is recorded, so on success it is removed along with its contents.
            owned.Add(directory);
            // Enumeration errors are not caught here and leave the whole method.
            foreach (string entry in Directory.EnumerateFileSystemEntries(directory))
            {
                FileAttributes attributes;
                try
                {
                    attributes = File.GetAttributes(entry);
                }
                catch (Exception)
                {
                    failed++;
                    continue;
                }

                if ((attributes & FileAttributes.ReparsePoint) != 0)
                {
                    // Directory junctions stay untouched; never recursed or unlinked.
                    failed++;
                    continue;
                }

                if ((attributes & FileAttributes.Directory) != 0)
                {
                    // Subdirectories are only queued here; their containment is checked just
                    // before they are deleted.
                    directories.Push(entry);
                }
                else
                {
                    try
                    {
                        OwnedArtifactRetention.EnsurePlainPath(root, entry);
                        File.Delete(entry);
                    }
                    catch (Exception)
                    {
                        failed++;
                    }
                }
            }
        }

        // A child path is always longer than its parent, so children are removed first and each
        // non-recursive delete finds its folder already empty. One locked file in parent\a gives 3
        // failures: the file, a and parent.
        foreach (string directory in owned.OrderByDescending(value => value.Length))
        {
            try
            {
                OwnedArtifactRetention.EnsurePlainPath(root, directory);
                Directory.Delete(directory, recursive: false);
            }
            catch (Exception)
            {
                failed++;
            }
        }

        return failed;
    }
}
