using System.ComponentModel;
using System.Diagnostics;
using Peldedex.Service.Hosting;

namespace Peldedex.Service.SteamCmd;

/// <summary>
/// Runs the portable SteamCMD for one plan: every argument is one argv entry, both output streams
/// are read line by line into the callback, and the process (with its children) is ended when the
/// run is cancelled.
/// </summary>
internal sealed class SystemSteamCmdProcessRunner : ISteamCmdProcessRunner
{
    public async Task<int> RunAsync(SteamCmdInstallPlan plan, Func<string, Task> output, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(output);
        var info = new ProcessStartInfo
        {
            FileName = plan.ExecutablePath,
            WorkingDirectory = plan.WorkingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8
        };
        foreach (var argument in plan.Arguments)
        {
            info.ArgumentList.Add(argument);
        }

        using var process = Process.Start(info)
            ?? throw new InvalidOperationException("SteamCMD could not be started.");
        PeldedexHelperProcesses.Adopt(process, "SteamCMD", true);
        try
        {
            // SteamCMD never reads a prompt from Peldedex; closing stdin ends any wait for one.
            process.StandardInput.Close();
            LowerSteamCmdPriority(process);
            // Both pumps write through the callback, one line at a time.
            var gate = new SemaphoreSlim(1, 1);
            async Task Write(string line)
            {
                await gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
                try
                {
                    await output(line).ConfigureAwait(false);
                }
                finally
                {
                    gate.Release();
                }
            }

            var stdout = PumpAsync(process.StandardOutput, Write, cancellationToken);
            var stderr = PumpAsync(process.StandardError, Write, cancellationToken);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            await Task.WhenAll(stdout, stderr).ConfigureAwait(false);
            return process.ExitCode;
        }
        finally
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                await process.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
            }
            PeldedexHelperProcesses.Release(process);
        }
    }

    /// <summary>
    /// A download runs below normal priority so the running game servers keep the CPU. A process
    /// that already ended keeps nothing to lower.
    /// </summary>
    internal static void LowerSteamCmdPriority(Process process)
    {
        try
        {
            process.PriorityClass = ProcessPriorityClass.BelowNormal;
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
        }
    }

    /// <summary>
    /// Hands every line of the stream to the callback until the stream ends.
    /// </summary>
    internal static async Task PumpAsync(StreamReader reader, Func<string, Task> line, CancellationToken cancellationToken)
    {
        while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } text)
        {
            await line(text).ConfigureAwait(false);
        }
    }
}
