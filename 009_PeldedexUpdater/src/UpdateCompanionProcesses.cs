/*
 * Finds running Desktop, Service and Web processes by name and classifies each one by the full
 * path of its executable. A copy whose path is not among the expected paths is reported as not
 * part of this installation. Observe produces the observations. AnyRunning and Describe summarise
 * them for waiting and messages, and FormatElapsed renders how long the wait has lasted. A service
 * process whose path matches but whose full query access is denied is reported as the firewall
 * helper.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using Peldedex.Core.IO;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Updater;

internal sealed record UpdateCompanionSeen(
    string ProcessName,
    int ProcessId,
    UpdateCompanionObservation Observation);

/// <summary>
/// Identifies Peldedex's companion processes belonging to this installation without treating a same-named copy
/// elsewhere as one of them. When full query access to the service executable is denied, that process is
/// reported as the firewall helper.
/// </summary>
internal static class UpdateCompanionProcesses
{
    private const uint ProcessQueryInformation = 0x0400;
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private const int MaximumWin32PathCharacters = 32_768;

    internal static bool AnyRunning(
        IReadOnlyCollection<UpdateCompanionObservation> observations,
        out bool onlyFirewallHelper)
    {
        // Unreadable processes count as active, because they cannot be ruled out.
        var active = observations.Where(observation => observation != UpdateCompanionObservation.NotRunning).ToArray();
        // This is true only when at least one process is active and every active one is the
        // firewall helper. For example, {NotRunning, FirewallHelper} gives true, and an empty
        // collection gives false.
        onlyFirewallHelper = active.Length != 0 && active.All(observation => observation == UpdateCompanionObservation.FirewallHelper);
        return active.Length != 0;
    }

    internal static UpdateCompanionObservation Classify(
        string? imagePath,
        bool fullQueryDenied,
        IReadOnlySet<string> expectedPaths,
        string serviceExecutable)
    {
        // The checks run in order: unreadable first, then whether the path belongs to this
        // installation, then the firewall-helper case. A foreign copy of the service is never
        // reported as the helper. Path membership uses the set's own comparer, while the service
        // comparison ignores case.
        if (string.IsNullOrWhiteSpace(imagePath)) return UpdateCompanionObservation.Unreadable;
        var fullPath = Path.GetFullPath(imagePath);
        if (!expectedPaths.Contains(fullPath)) return UpdateCompanionObservation.NotThisInstallation;
        if (fullQueryDenied && string.Equals(fullPath, Path.GetFullPath(serviceExecutable), StringComparison.OrdinalIgnoreCase))
            return UpdateCompanionObservation.FirewallHelper;
        return UpdateCompanionObservation.Companion;
    }

    /// <summary>
    /// NotRunning entries are dropped. The output reads like "Peldedex Web (PID 1234), Peldedex's
    /// firewall helper (PID 88)".
    /// </summary>
    internal static string Describe(IReadOnlyCollection<UpdateCompanionSeen> seen) =>
        string.Join(", ", seen.Where(process => process.Observation != UpdateCompanionObservation.NotRunning)
            .Select(process => $"{DisplayName(process)} (PID {process.ProcessId})"));

    /// <summary>
    /// "Peldedex.Web" displays as "Peldedex Web". Unreadable processes keep their raw name.
    /// </summary>
    internal static string DisplayName(UpdateCompanionSeen process) => process.Observation switch
    {
        UpdateCompanionObservation.FirewallHelper => "Peldedex's firewall helper",
        UpdateCompanionObservation.Unreadable => process.ProcessName,
        _ => process.ProcessName.Replace("Peldedex.", "Peldedex ", StringComparison.Ordinal)
    };

    /// <summary>
    /// 45 seconds gives "45 s", and negative spans show "0 s". 125 seconds gives "2 min 05 s".
    /// Hours fold into minutes, so 3700 seconds gives "61 min 40 s".
    /// </summary>
    internal static string FormatElapsed(TimeSpan elapsed) =>
        elapsed < TimeSpan.FromMinutes(1) ? $"{Math.Max(0, (int)elapsed.TotalSeconds)} s" :
        $"{(int)elapsed.TotalMinutes} min {elapsed.Seconds:00} s";

    internal static IReadOnlyList<UpdateCompanionSeen> Observe(
        IReadOnlySet<string> expectedPaths,
        string serviceExecutable)
    {
        var seen = new List<UpdateCompanionSeen>();
        foreach (var name in new[] { "Peldedex.Desktop", "Peldedex.Service", "Peldedex.Web" })
            foreach (var process in System.Diagnostics.Process.GetProcessesByName(name))
            {
                using (process)
                {
                    try
                    {
                        // If HasExited cannot be read, the process is still examined instead of
                        // being skipped.
                        if (process.HasExited) continue;
                    }
                    catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
                    {
                    }
                    var imagePath = TryGetImagePath(process.Id);
                    // Only a process that cannot be read and has also exited is dropped. One that
                    // is still running but unreadable is kept as Unreadable.
                    if (imagePath is null && HasExitedQuietly(process)) continue;
                    var observation = Classify(imagePath, IsFullQueryDenied(process.Id), expectedPaths, serviceExecutable);
                    seen.Add(new UpdateCompanionSeen(name, process.Id, observation));
                }
            }
        return seen;
    }

    private static bool HasExitedQuietly(Process process)
    {
        try
        {
            return process.HasExited;
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            // Returns false when the state cannot be read, so the process is kept and reported
            // rather than silently ignored.
            return false;
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? TryGetImagePath(int processId)
    {
        using SafeProcessHandle process = NativeMethods.OpenProcessSafe(ProcessQueryLimitedInformation, false, processId);
        if (process.IsInvalid) return null;
        // The buffer is sized for the longest Win32 path, and size comes back as the characters
        // written.
        var size = MaximumWin32PathCharacters;
        var buffer = new StringBuilder(size);
        return NativeMethods.QueryFullProcessImageName(process, 0, buffer, ref size) ? buffer.ToString() : null;
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static bool IsFullQueryDenied(int processId)
    {
        using SafeProcessHandle process = NativeMethods.OpenProcessSafe(ProcessQueryInformation, false, processId);
        // The helper case is recognised only by an access-denied failure to open; other open
        // failures do not count.
        return process.IsInvalid && System.Runtime.InteropServices.Marshal.GetLastWin32Error() ==
            UpdateBlockerDiagnostics.ErrorAccessDenied;
    }
}
