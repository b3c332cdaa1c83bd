/*
 * Ends a running game server process by the stop policy its signed adapter package declares.
 * StopAsync resolves the server profile into a launch plan and checks that the live process runs
 * one of the plan's executables. It then dispatches on the plan's StopKind: save commands written
 * to retained stdin, a console break, a non-forced taskkill, a loopback line or Source RCON
 * console, an HTTP POST, a main-window close, or an outright kill of the verified process tree.
 * Most branches go through StopAfterGracefulRequestAsync, which bounds the graceful wait and then
 * kills the tree under a second bounded wait. The TerrariaStdinSaveExit stop is shared per process
 * through a weak table, so concurrent callers await one attempt.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using Peldedex.Core.Packages;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.ConsoleOwner;
using Peldedex.Service.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Supervisor;

/// <summary>Stops packaged processes with process-appropriate graceful requests and bounded force.</summary>
internal sealed class WindowsGameProcessStopper : IGameProcessStopper
{
    private readonly PeldedexPaths _paths;
    private readonly ILogger<GameServerSupervisor> _logger;
    /// <summary>
    /// Optional in the constructor, but StopAsync throws without it.
    /// </summary>
    private readonly GameAdapterRuntimeProfileResolver? _runtimeProfileResolver;
    /// <summary>
    /// When null, StopAsync builds a fresh runtime from _paths on each call.
    /// </summary>
    private readonly GameAdapterV2ProcessRuntime? _packageV2ProcessRuntime;
    /// <summary>
    /// Graceful wait for StopAsync's final CloseMainWindowThenKill branch.
    /// </summary>
    internal static readonly TimeSpan CoreKeeperGracefulStopTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Second wait after a forced tree kill. If the process is still alive when it expires, the
    /// stop fails with TimeoutException.
    /// </summary>
    internal static readonly TimeSpan ForcedStopTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Limits how long the non-forced taskkill helper may run before it is killed itself and the
    /// forced fallback is used.
    /// </summary>
    private static readonly TimeSpan TaskkillCommandTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// One budget covering the stdin write, the flush and the exit wait of the
    /// TerrariaStdinSaveExit stop, counted from its first caller.
    /// </summary>
    internal static readonly TimeSpan TerrariaSaveExitTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Fixed graceful waits for the named break and close kinds. The generic stdin, TCP, HTTP and
    /// console-break policies take their wait from the signed definition's ExitTimeoutSeconds
    /// instead.
    /// </summary>
    internal static readonly TimeSpan ValheimSaveExitTimeout = TimeSpan.FromSeconds(90);
    internal static readonly TimeSpan EnshroudedSaveExitTimeout = TimeSpan.FromSeconds(90);
    internal static readonly TimeSpan CoreKeeperSaveExitTimeout = TimeSpan.FromSeconds(90);
    /// <summary>
    /// Win32 CTRL_BREAK_EVENT, passed to GenerateConsoleCtrlEvent.
    /// </summary>
    private const uint CtrlBreakEvent = 1;
    /// <summary>
    /// One shared client serves every HTTP stop. Loopback targets need no proxy, and redirects and
    /// cookies are off so only the signed URL is requested. Connect time and whole-request time are
    /// both capped by the console query timeout. A response body over 64 KiB fails the buffered
    /// read, which the sender reports as false.
    /// </summary>
    private static readonly HttpClient HttpStopClient = new(new SocketsHttpHandler
    {
        UseProxy = false,
        AllowAutoRedirect = false,
        UseCookies = false,
        ConnectTimeout = GameConsoleQueryClient.Timeout
    }) { Timeout = GameConsoleQueryClient.Timeout, MaxResponseContentBufferSize = 64 * 1024 };

    /// <summary>
    /// Keys one lazily started stop task to each Process without keeping the Process alive.
    /// ExecutionAndPublication makes concurrent StopAsync calls for one process run
    /// StopTerrariaStdinOnceAsync once and share its task and deadline.
    /// </summary>
    private readonly ConditionalWeakTable<Process, Lazy<Task>> _terrariaStops = [];

    /// <summary>
    /// Both adapter dependencies are optional here, but StopAsync cannot proceed without a runtime
    /// profile resolver.
    /// </summary>
    public WindowsGameProcessStopper(
        PeldedexPaths paths,
        ILogger<GameServerSupervisor> logger,
        GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null,
        GameAdapterV2ProcessRuntime? packageV2ProcessRuntime = null)
    {
        _paths = paths;
        _logger = logger;
        _runtimeProfileResolver = runtimeProfileResolver;
        _packageV2ProcessRuntime = packageV2ProcessRuntime;
    }

    /// <summary>
    /// Resolves the signed plan before touching the process, so a profile that no longer resolves
    /// fails the stop without sending anything. The caller's token is honoured during resolution
    /// and while awaiting the shared Terraria stop. Every other branch runs to completion under its
    /// own bounded timeouts.
    /// </summary>
    public async Task StopAsync(ServerProfile profile, Process process, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(process);
        cancellationToken.ThrowIfCancellationRequested();

        // A missing resolver is raised as a data error, like the other refusal paths, not as a
        // null argument.
        var resolver = _runtimeProfileResolver ?? throw new InvalidDataException(
            "The signed adapter runtime resolver is unavailable for process stop.");
        var resolved = await resolver.ResolveAsync(profile, cancellationToken).ConfigureAwait(false);
        // The plan carries the executable sets, the stop kind and the stop definitions that every
        // branch below checks against.
        var plan = (_packageV2ProcessRuntime ?? new GameAdapterV2ProcessRuntime(_paths)).PrepareLaunch(resolved);
        // Runs before any branch, so no stop request reaches a process outside the plan's runtime
        // executables.
        EnsureTrustedV2Identity(plan, process);
        if (plan.StopKind == GameAdapterStopKind.TerrariaStdinSaveExit)
        {
            // The StartInfo comparison proves this Process object was launched here with
            // redirected stdin. Any mismatch throws, and this branch has no forced fallback.
            RequireTerrariaStdinStartInfo(plan, process.StartInfo);
            var input = process.StandardInput;
            // Checks the writer actually attached to the process, not only the requested StartInfo
            // encoding. Code page 1200 is UTF-16LE; exception fallbacks make unencodable text
            // throw instead of being replaced; an empty preamble means no byte-order mark precedes
            // the commands.
            if (input.Encoding is not { CodePage: 1200 } encoding
                || encoding.EncoderFallback is not EncoderExceptionFallback
                || encoding.DecoderFallback is not DecoderExceptionFallback
                || input.Encoding.GetPreamble().Length != 0)
            {
                throw new InvalidOperationException(
                    "The retained Terraria stdin encoding differs from the fixed UTF-16LE protocol.");
            }

            // GetValue creates the Lazy only for the first caller, and later callers get the same
            // task. WaitAsync lets each caller's token end its own wait without cancelling the
            // shared stop or its deadline.
            await _terrariaStops.GetValue(process, _ => new Lazy<Task>(() => StopTerrariaStdinOnceAsync(
                    process,
                    input),
                LazyThreadSafetyMode.ExecutionAndPublication))!.Value
                .WaitAsync(cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // KillProcessTree has no graceful step. It kills the verified process and, when one is
        // proven, its launcher parent.
        if (plan.StopKind == GameAdapterStopKind.KillProcessTree)
        {
            await StopVerifiedV2TreeAsync(plan, process).ConfigureAwait(false);
            return;
        }
        if (plan.StopKind == GameAdapterStopKind.StdinCommandSaveExit)
        {
            await StopWithStdinCommandsAsync(plan, process).ConfigureAwait(false);
            return;
        }
        if (plan.StopKind == GameAdapterStopKind.ValheimBreakSaveExit)
        {
            await StopWithConsoleBreakAsync(plan, process, "Valheim", ValheimSaveExitTimeout)
                .ConfigureAwait(false);
            return;
        }
        if (plan.StopKind == GameAdapterStopKind.EnshroudedBreakSaveExit)
        {
            await StopWithConsoleBreakAsync(plan, process, "Enshrouded", EnshroudedSaveExitTimeout)
                .ConfigureAwait(false);
            return;
        }
        if (plan.StopKind == GameAdapterStopKind.TcpConsoleCommandSaveExit)
        {
            // The console declaration comes from the compiled package manifest. A plan asking for
            // this stop without one is rejected before any connection is opened.
            var console = resolved.CompiledPackageV2?.Manifest.Process.TcpConsoleStop
                ?? throw new InvalidDataException("The signed TCP console stop has no console declaration.");
            // PortId names a profile port, so the actual number comes from the server's current
            // network settings.
            if (!resolved.Profile.Network.Ports.TryGetValue(console.PortId, out var port))
            {
                throw new InvalidDataException(
                    "The signed TCP console port is not in the server profile.");
            }
            // The password stays null when the declaration names no setting. A setting that is
            // named but absent fails the stop.
            string? password = null;
            if (console.PasswordSettingId is { } passwordSettingId
                && !resolved.Profile.GameSettings.TryGetValue(passwordSettingId, out password))
            {
                throw new InvalidDataException(
                    "The signed TCP console password is not in the server profile.");
            }
            var sent = false;
            // The send ignores the caller's token and is bounded only by the deadline inside
            // SendTcpConsoleLinesAsync. A false result skips the graceful wait and forces at once.
            await StopAfterGracefulRequestAsync(
                async () => sent = await TrySendTcpConsoleCommandsAsync(
                    port,
                    password!,
                    console,
                    cancellationToken: default).ConfigureAwait(false),
                process.WaitForExitAsync,
                () => process.HasExited,
                () =>
                {
                    // sent tells an ignored request apart from an unreachable console. The logged
                    // seconds are the same declaration value used as the graceful wait.
                    _logger.LogWarning(
                        sent
                            ? "The game server did not save and exit within {Seconds} seconds of its console stop; Peldedex is forcing it to stop"
                            : "Peldedex could not reach the game server's console to ask it to save; Peldedex is forcing it to stop ({Seconds} s)",
                        console.ExitTimeoutSeconds);
                    ForceProcessTree(process);
                },
                TimeSpan.FromSeconds(console.ExitTimeoutSeconds),
                ForcedStopTimeout).ConfigureAwait(false);
            return;
        }
        if (plan.StopKind == GameAdapterStopKind.HttpPostSaveExit)
        {
            // As with the TCP stop, both the HTTP declaration and its profile port must exist
            // before anything is sent.
            var httpStop = resolved.CompiledPackageV2?.Manifest.Process.HttpStop
                ?? throw new InvalidDataException("The signed HTTP stop has no declaration.");
            if (!resolved.Profile.Network.Ports.TryGetValue(httpStop.PortId, out var port))
            {
                throw new InvalidDataException("The signed HTTP stop port is not in the server profile.");
            }
            var sent = false;
            // Only a 2xx reply counts as sent. Any other status, a connection failure or the
            // client timeout forces the tree immediately.
            await StopAfterGracefulRequestAsync(
                async () => sent = await TrySendHttpStopAsync(port, httpStop).ConfigureAwait(false),
                process.WaitForExitAsync,
                () => process.HasExited,
                () =>
                {
                    _logger.LogWarning(
                        sent
                            ? "The game server did not save and exit within {Seconds} seconds of its HTTP stop; Peldedex is forcing it to stop"
                            : "Peldedex could not reach the game server's HTTP API to ask it to save; Peldedex is forcing it to stop ({Seconds} s)",
                        httpStop.ExitTimeoutSeconds);
                    ForceProcessTree(process);
                },
                TimeSpan.FromSeconds(httpStop.ExitTimeoutSeconds),
                ForcedStopTimeout).ConfigureAwait(false);
            return;
        }

        if (plan.StopKind == GameAdapterStopKind.ConsoleBreakSaveExit)
        {
            // The generic console break takes its wait from the plan, unlike the two named break
            // kinds, which use fixed fields.
            var breakStop = plan.ConsoleBreakStop
                ?? throw new InvalidDataException("The signed console break stop has no exit time.");
            await StopWithConsoleBreakAsync(
                plan,
                process,
                "The game server",
                TimeSpan.FromSeconds(breakStop.ExitTimeoutSeconds)).ConfigureAwait(false);
            return;
        }

        if (plan.StopKind == GameAdapterStopKind.CoreKeeperCloseSaveExit)
        {
            // This kind asks through a non-forced taskkill and reads no stop definition from the
            // plan.
            await StopCoreKeeperV2Async(process).ConfigureAwait(false);
            return;
        }
        // Any StopKind not matched above, other than CloseMainWindowThenKill, is rejected without
        // stopping the process.
        if (plan.StopKind != GameAdapterStopKind.CloseMainWindowThenKill)
        {
            throw new InvalidDataException(
                "The signed adapter requested an unsupported process stop policy.");
        }

        // CloseMainWindow returns false when no main window takes the close message. In that case
        // the 30-second wait is skipped and the tree is killed directly.
        await StopAfterGracefulRequestAsync(
            () => Task.FromResult(process.CloseMainWindow()),
            process.WaitForExitAsync,
            () => process.HasExited,
            () => ForceProcessTree(process),
            CoreKeeperGracefulStopTimeout,
            ForcedStopTimeout).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws unless StartInfo matches the plan exactly. It needs no shell execute, redirected
    /// stdin, the same full executable and working-directory paths (compared case-insensitively),
    /// the same argument list (compared ordinally) and the fixed UTF-16LE encoding. StopAsync runs
    /// this before reading StandardInput, so a process launched another way never receives the
    /// commands.
    /// </summary>
    internal static void RequireTerrariaStdinStartInfo(
        GameAdapterV2ProcessLaunchPlan plan,
        ProcessStartInfo info)
    {
        if (plan.StopKind != GameAdapterStopKind.TerrariaStdinSaveExit
            || info.UseShellExecute
            || !info.RedirectStandardInput
            || !string.Equals(Path.GetFullPath(info.FileName), plan.ExecutablePath, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Path.GetFullPath(info.WorkingDirectory), plan.WorkingDirectory, StringComparison.OrdinalIgnoreCase)
            || !info.ArgumentList.SequenceEqual(plan.ArgumentList, StringComparer.Ordinal)
            || info.StandardInputEncoding is not { CodePage: 1200 } encoding
            || encoding.EncoderFallback is not EncoderExceptionFallback
            || encoding.DecoderFallback is not DecoderExceptionFallback
            || encoding.GetPreamble().Length != 0)
        {
            throw new InvalidOperationException(
                "Terraria save and exit requires this Service's retained UTF-16LE stdin; adopted or lost stdin cannot be recovered.");
        }
    }

    /// <summary>Runs once per process; all callers share the one original deadline.</summary>
    private static async Task StopTerrariaStdinOnceAsync(Process process, StreamWriter input)
    {
        // The timer starts when the first caller's Lazy runs, so a later caller gets only what
        // remains of the 60 seconds.
        using var deadline = new CancellationTokenSource(TerrariaSaveExitTimeout);
        await WriteTerrariaSaveExitAndWaitAsync(
            input,
            process.WaitForExitAsync,
            deadline.Token).ConfigureAwait(false);
        // A nonzero exit code counts as a failed save even though the process has ended. No forced
        // kill follows on this path.
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException("Terraria did not complete its saving exit with a zero exit code.");
        }
    }

    /// <summary>
    /// One deadline covers writing, flushing and waiting, so a blocked pipe uses up the exit budget
    /// instead of adding to it. Cancellation surfaces as OperationCanceledException, with no forced
    /// fallback here.
    /// </summary>
    internal static async Task WriteTerrariaSaveExitAndWaitAsync(
        TextWriter input,
        Func<CancellationToken, Task> waitForExit,
        CancellationToken originalDeadline)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(waitForExit);
        originalDeadline.ThrowIfCancellationRequested();
        // Both commands go out in one write with CRLF line ends, save before exit.
        await input.WriteAsync("save\r\nexit\r\n".AsMemory(), originalDeadline).ConfigureAwait(false);
        await input.FlushAsync(originalDeadline).ConfigureAwait(false);
        await waitForExit(originalDeadline).ConfigureAwait(false);
    }

    /// <summary>
    /// requested records whether taskkill accepted the request, so the forcing warning is logged
    /// only when a delivered request was ignored. A failed delivery has already logged its own
    /// warning.
    /// </summary>
    private async Task StopCoreKeeperV2Async(Process process)
    {
        var requested = false;
        await StopAfterGracefulRequestAsync(
            async () =>
            {
                requested = await RequestCoreKeeperStopAsync(process).ConfigureAwait(false);
                if (requested)
                {
                    _logger.LogInformation("Asked Core Keeper to save its world and exit");
                }
                return requested;
            },
            process.WaitForExitAsync,
            () => process.HasExited,
            () =>
            {
                if (requested)
                {
                    _logger.LogWarning(
                        "Core Keeper did not save and exit within {Seconds} seconds; Peldedex is forcing it to stop",
                        CoreKeeperSaveExitTimeout.TotalSeconds);
                }
                ForceProcessTree(process);
            },
            CoreKeeperSaveExitTimeout,
            ForcedStopTimeout).ConfigureAwait(false);
    }
    /// <summary>
    /// Consumes the process's stdin stop channel and disposes it whatever the outcome. A second
    /// stop of the same process therefore finds no channel and goes straight to the forced kill.
    /// </summary>
    private async Task StopWithStdinCommandsAsync(
        GameAdapterV2ProcessLaunchPlan plan,
        Process process)
    {
        var stop = plan.StdinCommandStop
            ?? throw new InvalidDataException("The signed stdin stop commands are absent.");
        // Take only the handle created for this Service-owned process. If it was adopted, has
        // exited, or was already disposed, skip the write and use the bounded forced-stop path.
        var input = GameStdinStopChannels.TryTake(process);
        if (input is null)
        {
            _logger.LogWarning(
                "The server was not started by this Peldedex.Service instance, so it cannot be asked to save; Peldedex will force it to stop");
        }
        // The graceful wait comes from the signed definition rather than a fixed field.
        var timeout = TimeSpan.FromSeconds(stop.ExitTimeoutSeconds);
        var requested = false;
        try
        {
            await StopAfterGracefulRequestAsync(
                async () =>
                {
                    // A null channel returns false without writing, which sends
                    // StopAfterGracefulRequestAsync straight to the forced kill.
                    var wrote = input is not null && await WriteStdinStopCommandsAsync(input, stop)
                        .ConfigureAwait(false);
                    requested = wrote;
                    if (wrote)
                    {
                        _logger.LogInformation("Asked the server to save and exit");
                    }
                    return requested;
                },
                process.WaitForExitAsync,
                () => process.HasExited,
                () =>
                {
                    if (requested)
                    {
                        _logger.LogWarning(
                            "The server did not save and exit within {Seconds} seconds; Peldedex is forcing it to stop",
                            timeout.TotalSeconds);
                    }
                    ForceProcessTree(process);
                },
                timeout,
                ForcedStopTimeout).ConfigureAwait(false);
        }
        finally
        {
            // Releases the taken channel only after the graceful wait and any forced kill have
            // finished.
            input?.Dispose();
        }
    }

    /// <summary>
    /// Builds one ASCII payload from the signed commands and writes it in a single call. For
    /// example, commands save and quit with CrLf give the 12 bytes "save\r\nquit\r\n". A pipe
    /// failure or a closed stream returns false so the caller can force. A malformed definition
    /// throws and propagates out of the stop instead.
    /// </summary>
    internal static async Task<bool> WriteStdinStopCommandsAsync(
        Stream input,
        GameAdapterStdinCommandStopDefinition stop)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(stop);
        // Only the two declared line endings are accepted; any other enum value is a data error.
        var newline = stop.LineEnding switch
        {
            GameAdapterLineEnding.Lf => "\n",
            GameAdapterLineEnding.CrLf => "\r\n",
            _ => throw new InvalidDataException("The signed stdin line ending is unsupported."),
        };
        // Allows one to four commands, each accepted by the codec's stdin command check, before
        // any byte is encoded.
        if (stop.Commands.Count is < 1 or > 4
            || stop.Commands.Any(command => !GameAdapterPackageV2Codec.IsStdinStopCommand(command)))
        {
            throw new InvalidDataException("The signed stdin stop commands are invalid.");
        }
        var payload = Encoding.ASCII.GetBytes(string.Concat(stop.Commands.Select(line => line + newline)));
        try
        {
            await input.WriteAsync(payload).ConfigureAwait(false);
            await input.FlushAsync().ConfigureAwait(false);
            return true;
        }
        catch (IOException)
        {
            return false;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    /// <summary>Changes how a console break is addressed and announced but not whether a host may save.</summary>
    private async Task StopWithConsoleBreakAsync(
        GameAdapterV2ProcessLaunchPlan plan,
        Process process,
        string game,
        TimeSpan saveExitTimeout)
    {
        // A host that did not leave the launcher-created console group cannot even receive the
        // break, so skip the doomed attempt and warn once for it.
        var ownGroup = IsOwnBreakProcessGroup(plan, process);
        if (!ownGroup)
        {
            _logger.LogWarning(
                "{Game} was not started by this Peldedex.Service instance, so it cannot be asked to save; Peldedex will force it to stop",
                game);
        }
        // requested stays false for a process outside the console group, so the forcing warning
        // below does not repeat the warning above.
        var requested = false;
        await StopAfterGracefulRequestAsync(
            () => Task.FromResult(requested = ownGroup && RequestBreakSaveExit(process, game)),
            process.WaitForExitAsync,
            () => process.HasExited,
            () =>
            {
                if (requested)
                {
                    _logger.LogWarning("{Game} did not save and exit within {Seconds} seconds; Peldedex is forcing it to stop", game, saveExitTimeout.TotalSeconds);
                }
                ForceProcessTree(process);
            },
            saveExitTimeout,
            ForcedStopTimeout).ConfigureAwait(false);
    }

    /// <summary>Mirrors the start-time proof of console ownership, so a process this Service instance adopted is never asked to save.</summary>
    internal static bool IsOwnBreakProcessGroup(GameAdapterV2ProcessLaunchPlan plan, Process process)
    {
        // StartInfo throws InvalidOperationException for a Process this instance did not start,
        // such as one obtained by id. That case is reported as not owned.
        try
        {
            return IsBreakProcessGroupStartInfo(plan, process.StartInfo);
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    internal static bool IsBreakProcessGroupStartInfo(GameAdapterV2ProcessLaunchPlan plan, ProcessStartInfo info)
    {
        // The pattern binds before &&, so every condition must hold: a break stop kind, a new
        // process group, no shell, and the plan's full executable path and ordinal argument list.
        // The process-group flag matters because the break is addressed to the group whose id is
        // this process id.
        return plan.StopKind is GameAdapterStopKind.ValheimBreakSaveExit
                or GameAdapterStopKind.EnshroudedBreakSaveExit
                or GameAdapterStopKind.ConsoleBreakSaveExit
            && info.CreateNewProcessGroup
            && !info.UseShellExecute
            && !string.IsNullOrEmpty(info.FileName)
            && string.Equals(Path.GetFullPath(info.FileName), plan.ExecutablePath, StringComparison.OrdinalIgnoreCase)
            && info.ArgumentList.SequenceEqual(plan.ArgumentList, StringComparer.Ordinal);
    }

    /// <summary>
    /// Returns true when the process has already exited, so the caller's exit wait completes at
    /// once instead of forcing. A failed break is logged with the last P/Invoke error and returns
    /// false, which forces the tree without a graceful wait.
    /// </summary>
    private bool RequestBreakSaveExit(Process process, string game)
    {
        if (process.HasExited)
        {
            return true;
        }
        if (TrySendConsoleBreak(process))
        {
            _logger.LogInformation("Asked {Game} to save its world and exit", game);
            return true;
        }

        _logger.LogWarning("Windows could not deliver the {Game} save-and-exit request (error {Error}); Peldedex will force it to stop", game, Marshal.GetLastPInvokeError());
        return false;
    }

    internal static bool TrySendConsoleBreak(Process process)
    {
        // A process created with CreateNewProcessGroup leads a group whose id is its own process
        // id, so the id serves as the group id. unchecked keeps the int-to-uint cast from throwing
        // in a checked context.
        return NativeMethods.GenerateConsoleCtrlEvent(CtrlBreakEvent, unchecked((uint)process.Id));
    }

    private void EnsureTrustedCoreKeeperIdentity(ServerProfile profile, Process process)
    {
        if (process.HasExited)
        {
            throw new InvalidOperationException("Peldedex cannot request a graceful Core Keeper stop because the recorded process has already exited.");
        }

        string actualExecutable;
        try
        {
            actualExecutable = Path.GetFullPath(process.MainModule?.FileName ?? string.Empty);
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            throw new InvalidOperationException("Peldedex could not verify the recorded Core Keeper executable before requesting a graceful stop.", exception);
        }

        var expectedExecutable = Path.GetFullPath(ProfileResolution.ResolveExecutable(profile, _paths));
        if (!IsTrustedCoreKeeperExecutable(expectedExecutable, actualExecutable))
        {
            throw new InvalidOperationException("Peldedex refused to send a graceful Core Keeper stop request to an executable outside the trusted package path.");
        }
    }

    /// <summary>
    /// Stops exactly the runtime executable and its first proven launcher parent.
    /// </summary>
    internal static async Task StopVerifiedV2TreeAsync(
        GameAdapterV2ProcessLaunchPlan plan,
        Process process)
    {
        EnsureTrustedV2Identity(plan, process);
        // The launcher is opened before the child is killed, because OpenVerifiedLauncherParent
        // needs the live child's module and start time and returns null once the child has exited.
        var launcher = OpenVerifiedLauncherParent(plan, process);
        try
        {
            // Waits up to ForcedStopTimeout. If the child survives, TimeoutException is thrown and
            // the launcher is not attempted.
            await ForceAndWaitAsync(process).ConfigureAwait(false);
            // The launcher may end by itself once the child dies. If it is still running, it is
            // verified again before being killed.
            if (launcher is not null && !launcher.HasExited)
            {
                EnsureTrustedV2Identity(plan, launcher);
                await ForceAndWaitAsync(launcher).ConfigureAwait(false);
            }
        }
        finally
        {
            // This method owns the opened parent and disposes it whether or not the kills succeed.
            launcher?.Dispose();
        }
    }

    /// <summary>
    /// Returns the launcher parent only when the plan allows a launcher handoff, the child is still
    /// running, the child's image differs from the launched executable, and the parent passes
    /// IsVerifiedLauncherParent. The caller owns and disposes the returned Process.
    /// </summary>
    private static Process? OpenVerifiedLauncherParent(
        GameAdapterV2ProcessLaunchPlan plan,
        Process process)
    {
        if (plan.LauncherHandoffTimeout <= TimeSpan.Zero
            || process.HasExited
            // A direct executable start normally has no retained parent object.
            || string.Equals(Path.GetFullPath(process.MainModule!.FileName), plan.ExecutablePath, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        var parent = WindowsLauncherParent.Open(process);
        if (parent is null)
        {
            return null;
        }
        try
        {
            // Reading SafeHandle makes the Process object open its native handle now, before the
            // exit and start-time checks, so those checks and any later kill use one held handle.
            _ = parent.SafeHandle;
            if (!parent.HasExited)
            {
                if (IsVerifiedLauncherParent(
                    plan,
                    process.MainModule!.FileName,
                    process.StartTime.ToUniversalTime(),
                    parent.MainModule!.FileName,
                    parent.StartTime.ToUniversalTime()))
                {
                    return parent;
                }
            }
            parent.Dispose();
            return null;
        }
        catch (InvalidOperationException) when (parent.HasExited)
        {
            parent.Dispose();
            return null;
        }
        catch
        {
            parent.Dispose();
            throw;
        }
    }

    internal static bool IsVerifiedLauncherParent(
        GameAdapterV2ProcessLaunchPlan plan,
        string childExecutable,
        DateTimeOffset childStart,
        string parentExecutable,
        DateTimeOffset parentStart)
    {
        // Here plan.ExecutablePath is the launcher. The child must be a runtime executable other
        // than it, the parent must be it, and the parent must have started first. Example: with a
        // 10-second handoff, a parent at t=0 and a child at t=4 s pass, because 4 s fits within 10
        // s plus the timestamp tolerance. A child at t=30 s, or one started before its parent,
        // fails.
        return plan.LauncherHandoffTimeout > TimeSpan.Zero
            && IsTrustedV2RuntimeExecutable(plan, childExecutable)
            && !string.Equals(Path.GetFullPath(childExecutable), Path.GetFullPath(plan.ExecutablePath), StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetFullPath(parentExecutable), Path.GetFullPath(plan.ExecutablePath), StringComparison.OrdinalIgnoreCase)
            && parentStart <= childStart
            && childStart - parentStart
                <= plan.LauncherHandoffTimeout + GameAdapterV2ProcessRuntime.ProcessTimestampTolerance;
    }

    /// <summary>
    /// Accepts only the resolved Core Keeper dedicated-server executable path.
    /// </summary>
    internal static bool IsTrustedCoreKeeperExecutable(string expectedExecutable, string actualExecutable)
    {
        // Blank paths throw rather than comparing as unequal.
        ArgumentException.ThrowIfNullOrWhiteSpace(expectedExecutable);
        ArgumentException.ThrowIfNullOrWhiteSpace(actualExecutable);

        var expectedPath = Path.GetFullPath(expectedExecutable);
        var actualPath = Path.GetFullPath(actualExecutable);
        // The full paths must be equal case-insensitively and the file name must be
        // CoreKeeperServer.exe. A profile resolving to a differently named executable is refused
        // even when the paths match.
        return string.Equals(expectedPath, actualPath, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetFileName(actualPath), "CoreKeeperServer.exe", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Matches the path against the package's managed executables only.</summary>
    internal static bool IsTrustedV2ManagedExecutable(
        GameAdapterV2ProcessLaunchPlan plan,
        string actualExecutable)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentException.ThrowIfNullOrWhiteSpace(actualExecutable);
        // Normalising both sides with GetFullPath lets relative or differently cased forms of the
        // same path match.
        var actual = Path.GetFullPath(actualExecutable);
        return plan.ManagedExecutablePaths.Any(expected =>
            string.Equals(Path.GetFullPath(expected), actual, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Widens the managed set with the plan's auxiliary executables. This is the set used by
    /// EnsureTrustedV2Identity and by the launcher-parent check.
    /// </summary>
    internal static bool IsTrustedV2RuntimeExecutable(
        GameAdapterV2ProcessLaunchPlan plan,
        string actualExecutable)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentException.ThrowIfNullOrWhiteSpace(actualExecutable);
        var actual = Path.GetFullPath(actualExecutable);
        return plan.ManagedExecutablePaths.Concat(plan.AuxiliaryExecutablePaths)
            .Any(expected => string.Equals(
                Path.GetFullPath(expected), actual, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Called before any stop and again before a launcher parent is killed. An exited process, an
    /// unreadable main module, or an executable outside the runtime set throws
    /// InvalidOperationException, so nothing is signalled or killed.
    /// </summary>
    private static void EnsureTrustedV2Identity(
        GameAdapterV2ProcessLaunchPlan plan,
        Process process)
    {
        if (process.HasExited)
        {
            throw new InvalidOperationException(
                "Peldedex cannot stop the signed adapter process because it has already exited.");
        }
        string actualExecutable;
        try
        {
            actualExecutable = process.MainModule?.FileName ?? string.Empty;
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or Win32Exception)
        {
            throw new InvalidOperationException(
                "Peldedex could not verify the signed adapter process before stopping it.", exception);
        }
        if (!IsTrustedV2RuntimeExecutable(plan, actualExecutable))
        {
            throw new InvalidOperationException(
                "Peldedex refused to stop a process outside the signed adapter's runtime executable set.");
        }
    }

    /// <summary>
    /// Starts the system taskkill with /PID and no /F, so Windows asks the process to close instead
    /// of terminating it. Returns true when taskkill exits with code 0 or the target is already
    /// gone. Returns false when the helper fails to start, returns a nonzero code, or exceeds its
    /// 10-second limit.
    /// </summary>
    private async Task<bool> RequestCoreKeeperStopAsync(Process process)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = Path.Combine(Environment.SystemDirectory, "taskkill.exe"),
            WorkingDirectory = PeldedexHelperProcesses.NeutralWorkingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        startInfo.ArgumentList.Add("/PID");
        startInfo.ArgumentList.Add(process.Id.ToString(CultureInfo.InvariantCulture));
        try
        {
            using var taskkill = Process.Start(startInfo)
                ?? throw new InvalidOperationException("Windows did not start the Core Keeper graceful-stop helper.");
            PeldedexHelperProcesses.Adopt(taskkill);
            using var timeout = new CancellationTokenSource(TaskkillCommandTimeout);
            try
            {
                await taskkill.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (timeout.IsCancellationRequested)
            {
                // A stuck helper is killed along with its tree and fully reaped before failure is
                // reported.
                if (!taskkill.HasExited)
                {
                    taskkill.Kill(true);
                    await taskkill.WaitForExitAsync(CancellationToken.None).ConfigureAwait(false);
                }
                _logger.LogWarning("The non-forced Core Keeper taskkill request timed out; Peldedex will use its bounded forced fallback");
                return false;
            }
            // A target that has already exited also counts as success, whatever code the helper
            // returned.
            if (taskkill.ExitCode == 0 || process.HasExited)
            {
                return true;
            }
            _logger.LogWarning("The non-forced Core Keeper taskkill request returned code {ExitCode}; Peldedex will use its bounded forced fallback", taskkill.ExitCode);
            return false;
        }
        catch (Exception exception) when (exception is InvalidOperationException or Win32Exception)
        {
            _logger.LogWarning(exception, "Windows could not deliver the non-forced Core Keeper stop request; Peldedex will use its bounded forced fallback");
            return false;
        }
    }


    /// <summary>
    /// Used by the kill-tree policy, which has no graceful step. A process still alive after
    /// ForcedStopTimeout becomes a TimeoutException.
    /// </summary>
    private static async Task ForceAndWaitAsync(Process process)
    {
        ForceProcessTree(process);
        using var timeout = new CancellationTokenSource(ForcedStopTimeout);
        try
        {
            await process.WaitForExitAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (timeout.IsCancellationRequested)
        {
            throw new TimeoutException("The managed game process did not exit after Peldedex forced its process tree to stop.");
        }
    }

    /// <summary>
    /// Kills the whole tree rooted at this process, and skips the call when the process has already
    /// exited.
    /// </summary>
    private static void ForceProcessTree(Process process)
    {
        try
        {
            if (!process.HasExited)
            {
                process.Kill(true);
            }
        }
        catch (InvalidOperationException) when (process.HasExited)
        {
            // Another caller won the race; successful exit is the contract being satisfied.
        }
    }

    /// <summary>
    /// Requests graceful exit once, waits through that request's configured timeout, then forces
    /// the tree and waits only briefly for Windows to reap it. No graceful result proves exit.
    /// </summary>
    internal static async Task StopAfterGracefulRequestAsync(
        Func<Task<bool>> requestGracefulStop,
        Func<CancellationToken, Task> waitForExit,
        Func<bool> hasExited,
        Action forceStop,
        TimeSpan gracefulTimeout,
        TimeSpan forcedTimeout,
        Func<TimeSpan, CancellationTokenSource>? timeoutFactory = null)
    {
        ArgumentNullException.ThrowIfNull(requestGracefulStop);
        ArgumentNullException.ThrowIfNull(waitForExit);
        ArgumentNullException.ThrowIfNull(hasExited);
        ArgumentNullException.ThrowIfNull(forceStop);
        if (gracefulTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(gracefulTimeout));
        if (forcedTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(forcedTimeout));
        // Tests can inject deadlines through timeoutFactory. Otherwise each phase gets a fresh
        // timer.
        timeoutFactory ??= timeout => new CancellationTokenSource(timeout);

        // A false request means nothing was asked, so the graceful wait is skipped. Example with
        // 90 s graceful and 30 s forced: an exit at 40 s returns; no exit by 90 s forces the tree
        // and waits up to 30 s more; still running at 120 s throws TimeoutException.
        if (await requestGracefulStop().ConfigureAwait(false))
        {
            using var gracefulDeadline = timeoutFactory(gracefulTimeout);
            try
            {
                await waitForExit(gracefulDeadline.Token).ConfigureAwait(false);
                return;
            }
            catch (OperationCanceledException) when (gracefulDeadline.IsCancellationRequested)
            {
                // Covers the race where the exit lands just as the graceful deadline fires. Wait
                // failures other than this phase's own deadline propagate without forcing.
                if (hasExited())
                {
                    return;
                }
            }
        }

        // Checked again so a process that exited between the two phases is not killed.
        if (!hasExited())
        {
            forceStop();
        }
        // The forced phase gets its own deadline, however much graceful time was used.
        using var forcedDeadline = timeoutFactory(forcedTimeout);
        try
        {
            await waitForExit(forcedDeadline.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (forcedDeadline.IsCancellationRequested)
        {
            if (hasExited())
            {
                return;
            }
            throw new TimeoutException(
                "The managed game process did not exit after Peldedex forced its process tree to stop.");
        }
    }

    /// <summary>Posts an empty-body save request with no redirects or deserialization surface.</summary>
    internal static async Task<bool> TrySendHttpStopAsync(
        int port,
        GameAdapterHttpStopDefinition stop,
        CancellationToken cancellationToken = default)
    {
        var uri = new Uri($"http://127.0.0.1:{port}{stop.Path}");
        using var request = new HttpRequestMessage(HttpMethod.Post, uri);
        try
        {
            using var response = await HttpStopClient.SendAsync(request, cancellationToken)
                .ConfigureAwait(false);
            // Only a 2xx status is success; the response content is never parsed.
            return response.IsSuccessStatusCode;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
    }

    /// <summary>
    /// Sends the signed fixed lines to the game's loopback console over one bounded TCP connection.
    /// The public helpers bind to the exact signed command classes before this private primitive runs.
    /// </summary>
    internal static Task<bool> TrySendTcpConsoleCommandsAsync(
        int port,
        string password,
        GameAdapterTcpConsoleStopDefinition console,
        CancellationToken cancellationToken = default)
    {
        // If any command fails the codec's stdin command check, the whole send is false before a
        // connection is opened. Passing null selects the default console query timeout.
        return console.Commands.Any(command => !GameAdapterPackageV2Codec.IsStdinStopCommand(command))
            ? Task.FromResult(false)
            : SendTcpConsoleLinesAsync(port, password, console, console.Commands, null, cancellationToken);
    }

    internal static Task<bool> TrySendTcpConsolePlayerMessageAsync(
        int port,
        string password,
        GameAdapterTcpConsoleStopDefinition console,
        string line,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        // Accepts one line of 1 to 200 printable ASCII characters, space through tilde, so the
        // message cannot contain a newline that would start another console line.
        return line is { Length: >= 1 and <= 200 }
            && !line.Any(static character => character is < ' ' or > '~')
            ? SendTcpConsoleLinesAsync(port, password, console, [line], timeout, cancellationToken)
            : Task.FromResult(false);
    }

    internal static Task<bool> TrySendTcpConsoleCommandLinesAsync(
        int port,
        string password,
        GameAdapterTcpConsoleStopDefinition console,
        IReadOnlyList<string> lines,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        // Sends caller-chosen lines only when there is at least one and each passes the same codec
        // check as the signed stop commands.
        return lines.Count > 0
            && !lines.Any(line => !GameAdapterPackageV2Codec.IsStdinStopCommand(line))
            ? SendTcpConsoleLinesAsync(port, password, console, lines, timeout, cancellationToken)
            : Task.FromResult(false);
    }

    private static async Task<bool> SendTcpConsoleLinesAsync(
        int port,
        string password,
        GameAdapterTcpConsoleStopDefinition console,
        IReadOnlyList<string> commands,
        TimeSpan? timeout,
        CancellationToken cancellationToken)
    {
        // Opens one loopback connection, then either runs an RCON session or writes
        // newline-terminated ASCII lines. The deadline and the caller's token are linked into one
        // token for connecting, writing and reading. The listed I/O, cancellation and data
        // failures, including the caller's own cancellation, return false rather than throw.
        using var client = new TcpClient();
        using var deadline = timeout is null
            ? new CancellationTokenSource(GameConsoleQueryClient.Timeout)
            : new CancellationTokenSource(timeout.Value);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            deadline.Token, cancellationToken);
        try
        {
            await GameConsoleQueryClient.OpenLoopbackAsync(
                client, port, linked.Token).ConfigureAwait(false);
            using var stream = client.GetStream();
            // Every protocol other than Lines is treated as Source RCON.
            if (console.Protocol != GameAdapterConsoleProtocol.Lines)
            {
                return await SendSourceRconAsync(
                    stream, password, commands, linked.Token).ConfigureAwait(false);
            }
            // The Lines protocol is plain newline-terminated ASCII with no login, so the
            // password is not used on this branch.
            var newline = "\n";
            foreach (var payload in commands.Select(line => Encoding.ASCII.GetBytes(line + newline)))
            {
                await stream.WriteAsync(payload, linked.Token).ConfigureAwait(false);
            }
            // true means the bytes were flushed to the socket, not that the game acted on them.
            await stream.FlushAsync(linked.Token).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is IOException or SocketException
            or OperationCanceledException or ArgumentException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Authenticates with request id 1 and packet type 3 (SERVERDATA_AUTH), then sends each command
    /// as type 2 (SERVERDATA_EXECCOMMAND) with ids counting up from 10. Returns false only when
    /// authentication is not confirmed. After that, any command outcome short of a thrown error
    /// counts as success.
    /// </summary>
    private static async Task<bool> SendSourceRconAsync(
        Stream stream,
        string password,
        IReadOnlyList<string> commands,
        CancellationToken token)
    {
        await WriteRconPacketAsync(stream, 1, 3, password, token).ConfigureAwait(false);
        var response = await ReadRconPacketAsync(stream, token).ConfigureAwait(false);
        // Servers may send an empty type-0 response ahead of the auth reply, so one such packet is
        // skipped.
        if (response?.Type == 0)
        {
            response = await ReadRconPacketAsync(stream, token).ConfigureAwait(false);
        }
        // The auth reply must be type 2 and echo id 1. A rejected password is answered with id -1
        // and fails here.
        if (response is null || response.Value.Type != 2 || response.Value.Id != 1)
        {
            return false;
        }
        var nextId = 10;
        foreach (var command in commands)
        {
            await WriteRconPacketAsync(stream, nextId, 2, command, token).ConfigureAwait(false);
            try
            {
                // One reply is read per command to keep the stream in step, and its id and type
                // are not checked. End of stream means the server closed the connection, which is
                // taken as the stop being accepted.
                if (await ReadRconPacketAsync(stream, token).ConfigureAwait(false) is null)
                {
                    return true;
                }
            }
            catch (IOException)
            {
                // A server may apply the save command and close the socket before its echo.
                return true;
            }
            nextId++;
        }
        return true;
    }

    /// <summary>
    /// Frames one Source RCON packet: a little-endian size, then id, type, the ASCII body and two
    /// zero bytes. The size excludes its own four bytes, so it is 10 plus the body length. Example:
    /// the body save gives size 14 and an 18-byte packet. The two trailing zeros are the fresh
    /// array's default contents.
    /// </summary>
    private static async Task WriteRconPacketAsync(
        Stream stream,
        int id,
        int type,
        string body,
        CancellationToken token)
    {
        var bodyBytes = Encoding.ASCII.GetBytes(body);
        var bytes = new byte[14 + bodyBytes.Length];
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(0), 10 + bodyBytes.Length);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(4), id);
        BinaryPrimitives.WriteInt32LittleEndian(bytes.AsSpan(8), type);
        bodyBytes.CopyTo(bytes, 12);
        await stream.WriteAsync(bytes, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Upper bound on the size field a reply may declare: 14 + 4096 = 4110 bytes.
    /// </summary>
    private const int MaximumRconPacketBytes = 14 + 4_096;

    /// <summary>
    /// Returns only the id and type and discards the rest of the body. Null means the stream ended
    /// before a full packet arrived. A size below 10 (too small for id, type and terminators) or
    /// above the limit throws InvalidDataException, which SendTcpConsoleLinesAsync turns into
    /// false.
    /// </summary>
    private static async Task<(int Id, int Type)?> ReadRconPacketAsync(
        Stream stream,
        CancellationToken token)
    {
        var header = new byte[4];
        if (!await ReadExactlyOrEndAsync(stream, header, token).ConfigureAwait(false))
        {
            return null;
        }
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length is < 10 or > MaximumRconPacketBytes)
        {
            throw new InvalidDataException("The game console sent an invalid RCON packet.");
        }
        var body = new byte[length];
        if (!await ReadExactlyOrEndAsync(stream, body, token).ConfigureAwait(false))
        {
            return null;
        }
        return (BinaryPrimitives.ReadInt32LittleEndian(body), BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(4)));
    }

    /// <summary>
    /// Loops because one stream read may return fewer bytes than asked. A zero-byte read means the
    /// peer closed, and returning false abandons any bytes already read.
    /// </summary>
    private static async Task<bool> ReadExactlyOrEndAsync(
        Stream stream,
        byte[] buffer,
        CancellationToken token)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var count = await stream.ReadAsync(buffer.AsMemory(read), token).ConfigureAwait(false);
            if (count == 0)
            {
                return false;
            }
            read += count;
        }
        return true;
    }
}
