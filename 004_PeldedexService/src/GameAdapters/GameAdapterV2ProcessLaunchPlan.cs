/*
 * Holds the values for one child process launch and turns them into a ProcessStartInfo.
 * CreateStartInfo first rejects inconsistent combinations of stop kind, output capture, native
 * file output and launcher handoff. It then sets stdin redirection and the process group from the
 * stop kind, and the pipe encodings from the capture definition. Finally it adds the arguments in
 * order and adjusts the child's environment. The candidate record pairs a process id with its
 * start time and executable path.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using Peldedex.Core.Packages;

namespace Peldedex.Service.GameAdapters;

internal sealed record GameAdapterV2ProcessCandidate(
    int ProcessId,
    DateTimeOffset StartedAtUtc,
    string? ExecutablePath);

/// <summary>
/// Carries the ordered, already validated values that the service transfers to a child process.
/// </summary>
internal sealed class GameAdapterV2ProcessLaunchPlan
{
    /// <summary>
    /// The compatibility-layer variable is set in the child's environment only when RunAsInvoker is
    /// true.
    /// </summary>
    internal const string RunAsInvokerVariable = "__COMPAT_LAYER";
    internal const string RunAsInvokerValue = "RunAsInvoker";
    /// <summary>
    /// Matched case-insensitively as prefixes, so both DOTNET_ROOT and dotnet_root are removed
    /// under PinnedDotNetRuntime.
    /// </summary>
    internal static readonly string[] DotNetVariablePrefixes = ["DOTNET_", "COREHOST_", "CORECLR_", "COMPlus_"];
    internal required Guid ProfileId { get; init; }
    internal required string ExecutablePath { get; init; }
    /// <summary>The exact installed root read from the signed manifest, including signed files outside the explicit executable allowlist.</summary>
    internal required string InstallationRoot { get; init; }
    internal required string WorkingDirectory { get; init; }
    /// <summary>
    /// Each entry goes into ProcessStartInfo.ArgumentList on its own, so it reaches the child as
    /// one argument without being joined into a command line.
    /// </summary>
    internal required IReadOnlyList<string> ArgumentList { get; init; }
    internal required ProcessWindowStyle WindowStyle { get; init; }
    internal required IReadOnlyList<string> ManagedExecutablePaths { get; init; }
    internal required IReadOnlyList<string> AuxiliaryExecutablePaths { get; init; }
    internal required TimeSpan StartupTimeout { get; init; }
    /// <summary>
    /// Any nonzero value rules out both output capture and native file output.
    /// </summary>
    internal required TimeSpan LauncherHandoffTimeout { get; init; }
    internal required GameAdapterStopKind StopKind { get; init; }
    internal GameAdapterOutputCaptureDefinition? OutputCapture { get; init; }
    internal GameAdapterNativeFileOutputDefinition? NativeFileOutput { get; init; }
    internal GameAdapterStdinCommandStopDefinition? StdinCommandStop { get; init; }
    internal GameAdapterConsoleBreakStopDefinition? ConsoleBreakStop { get; init; }
    /// <summary>Uses the EA App's fixed Windows compatibility opt-out, applied only when its adapter explicitly requests it.</summary>
    internal bool RunAsInvoker { get; init; }
    /// <summary>Pins an ordinary self-contained .NET child, clearing inherited hosting directories and startup hooks before launch.</summary>
    internal bool PinnedDotNetRuntime { get; init; }

    internal ProcessStartInfo CreateStartInfo()
    {
        // The stop kind must pass RequireOrdinaryStopKind before anything else is checked or
        // built.
        GameAdapterV2ProcessRuntime.RequireOrdinaryStopKind(StopKind);
        if (OutputCapture is not null && LauncherHandoffTimeout != TimeSpan.Zero)
        {
            throw new InvalidDataException("Redirected output belongs only to the original launched process.");
        }
        // Native file output needs no pipe capture, no launcher handoff, and a ProcessTree or
        // StdinCommandSaveExit stop.
        if (NativeFileOutput is not null && (
            OutputCapture is not null || LauncherHandoffTimeout != TimeSpan.Zero ||
            StopKind is not (GameAdapterStopKind.ProcessTree or GameAdapterStopKind.StdinCommandSaveExit)))
        {
            throw new InvalidDataException(
                "Direct native file output requires its ordinary process-tree or stdin-command stop policy and no pipe capture.");
        }
        // StdinCommandSaveExit needs both native file output and its stdin commands. Together with
        // the check above, this stop kind therefore never has pipe capture or a handoff.
        if (StopKind == GameAdapterStopKind.StdinCommandSaveExit &&
            (NativeFileOutput is null || StdinCommandStop is null))
        {
            throw new InvalidDataException("A stdin-command stop requires native file output and its signed commands.");
        }
        // A console break stop allows neither output form, so its child writes to its own console.
        if (StopKind == GameAdapterStopKind.ConsoleBreakSaveExit &&
            (ConsoleBreakStop is null || NativeFileOutput is not null || OutputCapture is not null))
        {
            throw new InvalidDataException("A console break stop requires its signed exit time and a direct launch.");
        }
        // A new process group is created only for the Valheim, Enshrouded and console break
        // stops. Stdin is redirected only for StdinClose.
        var startInfo = new ProcessStartInfo
        {
            FileName = ExecutablePath,
            WorkingDirectory = WorkingDirectory,
            UseShellExecute = false,
            CreateNoWindow = false,
            WindowStyle = WindowStyle,
            RedirectStandardInput = StopKind == GameAdapterStopKind.StdinClose,
            CreateNewProcessGroup = StopKind == GameAdapterStopKind.ValheimBreakSaveExit ||
                StopKind == GameAdapterStopKind.EnshroudedBreakSaveExit || StopKind == GameAdapterStopKind.ConsoleBreakSaveExit,
            RedirectStandardOutput = OutputCapture is not null,
            RedirectStandardError = OutputCapture is not null,
        };
        if (startInfo.RedirectStandardInput)
        {
            // UTF-16LE without a byte order mark; throwOnInvalidBytes makes an unpaired surrogate
            // in a written command throw instead of being replaced.
            startInfo.StandardInputEncoding = new UnicodeEncoding(bigEndian: false, byteOrderMark: false, throwOnInvalidBytes: true);
        }
        if (OutputCapture is not null)
        {
            // UTF-8 without a preamble or UTF-16LE without a byte order mark; any other value
            // throws before the process is started.
            Encoding encoding = OutputCapture.Encoding switch
            {
                GameAdapterOutputEncoding.Utf8 => new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
                GameAdapterOutputEncoding.Utf16Le => new UnicodeEncoding(bigEndian: false, byteOrderMark: false),
                _ => throw new InvalidDataException("The signed output decoding is unsupported."),
            };
            startInfo.StandardOutputEncoding = encoding;
            startInfo.StandardErrorEncoding = encoding;
        }
        foreach (string argument in ArgumentList)
        {
            startInfo.ArgumentList.Add(argument);
        }
        if (RunAsInvoker)
        {
            // The Environment dictionary starts from the service's own environment, so this change
            // reaches only the child.
            startInfo.Environment[RunAsInvokerVariable] = RunAsInvokerValue;
        }
        if (PinnedDotNetRuntime)
        {
            // ToArray copies the matching keys first, because removing entries while enumerating
            // Keys would break the enumeration.
            foreach (string name in startInfo.Environment.Keys
                .Where(name => DotNetVariablePrefixes.Any(prefix =>
                    name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                .ToArray())
            {
                // Remove the complete family. A signed child must not receive a hostpolicy/startup hook merely because the
                // service process happened to inherit one.
                startInfo.Environment.Remove(name);
            }
        }
        return startInfo;
    }
}
