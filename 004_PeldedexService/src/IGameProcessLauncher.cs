/*
 * Abstracts how a game server process is started. Launching with native file output throws
 * NotSupportedException unless an implementation overrides it. The system launcher turns a null
 * result from Process.Start into an exception and passes native-output launches, with their stdout
 * and stderr paths and portable root, to WindowsNativeFileOutputLauncher.
 */
using System.Diagnostics;
using Peldedex.Core.Platform;

namespace Peldedex.Service;

internal interface IGameProcessLauncher
{
    Process Start(ProcessStartInfo startInfo);

    NativeFileOutputLaunchResult StartWithNativeFileOutput(
        ProcessStartInfo startInfo,
        string stdoutPath,
        string stderrPath,
        string portableRoot)
        => throw new NotSupportedException("This process launcher does not support direct native file output.");
}

internal sealed class SystemGameProcessLauncher : IGameProcessLauncher
{
    public Process Start(ProcessStartInfo startInfo) =>
        Process.Start(startInfo) ?? throw new InvalidOperationException("The managed game server could not be started.");

    public NativeFileOutputLaunchResult StartWithNativeFileOutput(
        ProcessStartInfo startInfo,
        string stdoutPath,
        string stderrPath,
        string portableRoot) =>
        WindowsNativeFileOutputLauncher.StartWithIdentity(startInfo, stdoutPath, stderrPath, portableRoot);
}
