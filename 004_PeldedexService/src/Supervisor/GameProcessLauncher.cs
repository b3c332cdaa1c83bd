/*
 * Starts game server processes for the supervisor. The two native file output methods have default
 * bodies that throw NotSupportedException, so a launcher supports them only by overriding them.
 * The system launcher overrides both and delegates to WindowsNativeFileOutputLauncher, passing
 * inputPipe false or true.
 */
using System.Diagnostics;
using System.Runtime.Versioning;

namespace Peldedex.Service.Supervisor;

internal interface IGameProcessLauncher
{
    Process Start(ProcessStartInfo startInfo);

    NativeFileOutputLaunchResult StartWithNativeFileOutput(
        ProcessStartInfo startInfo, string stdoutPath, string stderrPath,
        string portableRoot)
        => throw new NotSupportedException(
            "This process launcher does not support direct native file output.");

    NativeFileOutputLaunchResult StartWithNativeFileOutputAndInput(
        ProcessStartInfo startInfo, string stdoutPath, string stderrPath,
        string portableRoot)
        => throw new NotSupportedException(
            "This process launcher does not support a retained stdin stop channel.");
}

internal sealed class SystemGameProcessLauncher : IGameProcessLauncher
{
    /// <summary>
    /// Process.Start returns null when no new process is started, which is turned into an exception
    /// so callers always receive a process.
    /// </summary>
    public Process Start(ProcessStartInfo startInfo) =>
        Process.Start(startInfo) ??
        throw new InvalidOperationException("The managed game server could not be started.");

    public NativeFileOutputLaunchResult StartWithNativeFileOutput(
        ProcessStartInfo startInfo, string stdoutPath, string stderrPath,
        string portableRoot)
        => WindowsNativeFileOutputLauncher.StartWithIdentity(
            startInfo, stdoutPath, stderrPath, portableRoot, inputPipe: false);

    /// <summary>
    /// Differs from StartWithNativeFileOutput only by passing inputPipe: true.
    /// </summary>
    public NativeFileOutputLaunchResult StartWithNativeFileOutputAndInput(
        ProcessStartInfo startInfo, string stdoutPath, string stderrPath,
        string portableRoot)
        => WindowsNativeFileOutputLauncher.StartWithIdentity(
            startInfo, stdoutPath, stderrPath, portableRoot, inputPipe: true);
}
