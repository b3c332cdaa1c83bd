/*
 * Supervises game-server processes around launch and exit. It waits for a first-run bootstrap to
 * write a complete server identity and then tears that bootstrap down. It watches each launched
 * process until it exits and allows one automatic restart per profile while that profile's entry
 * stays in the attempts map. It archives the previous run's game log and records per-profile log
 * cursors. Exit handling flows from TrackExitObserver into ObserveExitAsync, which drains the
 * output pump before TryRecoverUnexpectedExitAsync restarts under the profile's command gate;
 * cursors store an end offset, last-write time and SHA-256 of the bytes before that offset, all
 * read from one open handle.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Peldedex.Core.Configuration;
using Peldedex.Core.Activity;
using Peldedex.Core.Persistence;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service;

internal sealed partial class CoreKeeperSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Polls until the bootstrap has written its identity files, then stops its remaining
    /// processes, confirms the bootstrap process exited and that no shipping process survives, and
    /// returns. It throws on cancellation, on a failed cleanup, or once the deadline passes. The
    /// deadline is anchored to the durable provisioning start, so a service restart during the
    /// bootstrap cannot extend the window.
    /// </summary>
    private async Task CompleteWindRoseFirstRunBootstrapAsync(
        ServerProfile profile,
        Process bootstrap,
        DateTimeOffset provisioningStartedAtUtc,
        CancellationToken cancellationToken)
    {
        // A non-UTC offset or a future start would let the deadline drift beyond the timeout, so
        // both are rejected rather than clamped.
        if (provisioningStartedAtUtc.Offset != TimeSpan.Zero || provisioningStartedAtUtc > DateTimeOffset.UtcNow)
            throw new InvalidDataException("WindRose's durable first-run provisioning timestamp is invalid; Peldedex refused to grant an unbounded recovery window.");
        DateTimeOffset deadline = provisioningStartedAtUtc + WindRoseFirstRunBootstrapTimeout;
        // The budget is clamped into the range from zero to the full timeout; if the timeout were
        // 90 s and provisioning started 30 s ago, the budget is 60 s, and a clock set backwards
        // cannot push it past 90 s.
        TimeSpan invocationBudget = deadline - DateTimeOffset.UtcNow;
        if (invocationBudget < TimeSpan.Zero) invocationBudget = TimeSpan.Zero;
        else if (invocationBudget > WindRoseFirstRunBootstrapTimeout) invocationBudget = WindRoseFirstRunBootstrapTimeout;
        // The stopwatch bounds the loop independently of wall-clock time, so a system clock change
        // can shorten the wait but never lengthen it.
        Stopwatch monotonic = Stopwatch.StartNew();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (await IsWindRoseFirstRunBootstrapReadyAsync(cancellationToken).ConfigureAwait(false))
            {
                // Cleanup receives the same provisioning stamp and deadline as this wait.
                await StopWindRoseRemaindersAsync(
                    profile,
                    cancellationToken,
                    expectedProvisioningStartedAtUtc: provisioningStartedAtUtc,
                    deadlineUtc: deadline).ConfigureAwait(false);
                // A stop that reports failure, or one that reports success while the process still
                // looks alive, both throw, so settings are never applied while the bootstrap may
                // still be running.
                if (!HasProcessDefinitelyExited(bootstrap)
                    && (!await _partialStartProcessCleanup.TryStopAndConfirmExitedAsync(
                            bootstrap,
                            PartialStartCleanupTimeout,
                            cancellationToken).ConfigureAwait(false)
                        || !HasProcessDefinitelyExited(bootstrap)))
                {
                    throw new InvalidOperationException(
                        "Peldedex could not confirm that WindRose's first-run bootstrap process stopped before applying the configured server settings.");
                }

                using Process? surviving = await FindExistingWindRoseProcessAsync(
                    profile,
                    0,
                    requireVisualStudioHostRegistration: true,
                    cancellationToken,
                    expectedProvisioningStartedAtUtc: provisioningStartedAtUtc,
                    deadlineUtc: deadline).ConfigureAwait(false);
                // A shipping process still found after cleanup blocks the handoff instead of being
                // ignored.
                if (surviving is not null)
                    throw new InvalidOperationException(
                        "A WindRose first-run shipping process survived cleanup, so Peldedex preserved a blocking process identity instead of applying settings while it was running.");
                cix.LogInformation(
                    "Generated and stopped WindRose's native first-run identity for profile {ProfileId}; applying its configured local settings before the managed start",
                    profile.Id);
                return;
            }

            // The smaller of the wall-clock and monotonic remainders wins; 20 s left by the clock
            // but 15 s by the stopwatch gives 15 s.
            TimeSpan wallRemaining = deadline - DateTimeOffset.UtcNow;
            TimeSpan monotonicRemaining = invocationBudget - monotonic.Elapsed;
            TimeSpan remaining = wallRemaining < monotonicRemaining ? wallRemaining : monotonicRemaining;
            // Breaking out leads to the TimeoutException below.
            if (remaining <= TimeSpan.Zero) break;
            if (HasProcessDefinitelyExited(bootstrap))
            {
                using Process? surviving = await FindExistingWindRoseProcessAsync(
                    profile,
                    0,
                    requireVisualStudioHostRegistration: true,
                    cancellationToken,
                    expectedProvisioningStartedAtUtc: provisioningStartedAtUtc,
                    deadlineUtc: deadline).ConfigureAwait(false);
            }
            // The last sleep is shortened to the remaining time, so the loop wakes at the deadline
            // rather than a full poll interval later.
            await Task.Delay(remaining < WindRoseHandoffPollInterval ? remaining : WindRoseHandoffPollInterval, cancellationToken).ConfigureAwait(false);
        }
        throw new TimeoutException(
            "WindRose did not generate its complete native server identity and first world within 90 seconds.");
    }

    /// <summary>
    /// Returns true once the platform configuration directory, the specification file and a server
    /// configuration exist, and that configuration's JSON holds a non-empty server GUID and a world
    /// whose save-profile directory exists. Every path checked must be a regular, non-reparse-point
    /// descendant of its root.
    /// </summary>
    private async Task<bool> IsWindRoseFirstRunBootstrapReadyAsync(CancellationToken cancellationToken)
    {
        // The name is used as a search pattern below, so it must be a single safe path component.
        if (!PeldedexPaths.IsSafePathComponent(WindRoseProvider.ServerConfigurationFileName))
            throw new InvalidOperationException("WindRose's server-config file name is unsafe.");

        // True only when path lies strictly inside root, exists as a file or directory, and is not
        // a reparse point such as a symlink or junction.
        bool RegularDescendant(string root, string path)
        {
            FileSystemInfo info = File.Exists(path)
                ? new FileInfo(path) : new DirectoryInfo(path);
            return IsPathWithinDirectory(root, path) &&
                info.Exists &&
                (info.Attributes & FileAttributes.ReparsePoint) == 0;
        }

        string installRoot = ciu.ResolveRootRelative(WindRoseProvider.RequiredInstallRelativePath);
        string configurationDirectory = Path.GetDirectoryName(
            ciu.ResolveRootRelative(WindRoseProvider.DescriptorConfigurationRelativePath))!;
        // Both directories resolve under the service root; the configuration directory is the
        // parent of the descriptor path.
        string windows = Path.Combine(configurationDirectory, WindRoseProvider.WindowsPlatform);
        // Both the Windows configuration directory and the Peldedex specification file must exist
        // before any server configuration file is inspected.
        if (!RegularDescendant(installRoot, windows) ||
            !RegularDescendant(configurationDirectory, Path.Combine(windows, Core.Configuration.PeldedexServerSpecification.FileName)))
            return false;

        string[] serverConfigurations;
        try
        {
            // Searches the whole install tree recursively; IO or access failures are raised as
            // InvalidOperationException instead of being reported as not ready.
            serverConfigurations = Directory.GetFiles(
                installRoot,
                WindRoseProvider.ServerConfigurationFileName,
                SearchOption.AllDirectories);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new InvalidOperationException("WindRose's first-run identity could not be inspected.", ex);
        }
        foreach (string candidate in serverConfigurations)
        {
            // Candidates outside the root, removed since enumeration, or that are reparse points
            // are skipped.
            if (!IsPathWithinDirectory(installRoot, candidate) || !File.Exists(candidate) ||
                (new FileInfo(candidate).Attributes & FileAttributes.ReparsePoint) != 0) continue;
            try
            {
                // Oversized files are skipped before any parsing.
                if (new FileInfo(candidate).Length > WindRoseProvider.MaximumServerConfigurationBytes) continue;
                await using FileStream identityStream = File.Open(candidate, FileMode.Open, FileAccess.Read, FileShare.Read);
                using JsonDocument document = await JsonDocument.ParseAsync(identityStream, cancellationToken: cancellationToken).ConfigureAwait(false);
                // A length that no longer matches the read position means the file changed while
                // it was parsed, so that candidate is skipped.
                if (identityStream.Length != identityStream.Position) continue;
                JsonElement root = document.RootElement;
                // The world name must be a safe path component before it is joined into the
                // save-profile path, and the parsed server GUID must not be Guid.Empty.
                if (root.ValueKind == JsonValueKind.Object &&
                    root.TryGetProperty("ConfigDedicated", out JsonElement dedicatedIdentity) &&
                    dedicatedIdentity.ValueKind == JsonValueKind.Object &&
                    dedicatedIdentity.TryGetProperty("UserSelectedWorldToLoad", out JsonElement worldIdentity) &&
                    worldIdentity.ValueKind == JsonValueKind.String &&
                    root.TryGetProperty("ServerDescription_Persistent", out JsonElement serverIdentity) &&
                    serverIdentity.ValueKind == JsonValueKind.String &&
                    Guid.TryParse(serverIdentity.GetString(), out Guid nativeServerId) &&
                    nativeServerId != Guid.Empty &&
                    PeldedexPaths.IsSafePathComponent(worldIdentity.GetString()) &&
                    RegularDescendant(
                        installRoot,
                        Path.Combine(installRoot, "R5", "Saved", "SaveProfiles", worldIdentity.GetString()!)))
                    return true;
            }
            catch (JsonException ex)
            {
                // A malformed or partly written candidate is not fatal; the next poll reads it
                // again.
                cix.LogDebug(ex,
                    "Skipping malformed WindRose server configuration candidate");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                // A read or permission failure on one candidate only skips that candidate.
                cix.LogDebug(ex,
                    "Could not confirm a WindRose server configuration candidate");
            }
        }
        // No candidate qualified, so the bootstrap is not ready yet.
        return false;
    }

    /// <summary>
    /// Compares full paths with a trailing separator appended, so a sibling sharing a prefix fails:
    /// root C:\a does not contain C:\ab\x, and a directory is not within itself. The comparison
    /// ignores case and does not resolve reparse points, which callers check separately.
    /// </summary>
    private static bool IsPathWithinDirectory(string directory, string candidate)
    {
        string normalizedDirectory = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(directory));
        string normalizedCandidate = Path.GetFullPath(candidate);
        return normalizedCandidate.StartsWith(
            normalizedDirectory + Path.DirectorySeparatorChar,
            StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsLauncherHandoffPackage(ServerProfile profile)
        => TrustedServerProfile.IsWindRose(profile) || TrustedServerProfile.IsIcarus(profile);

    /// <summary>
    /// Returns process names without extensions; the helper list adds a crash-reporting process for
    /// the two handoff kinds. Other profiles fall back to the executable's file name, so
    /// Bin/Server.exe gives Server.
    /// </summary>
    private static IReadOnlyList<string> GetTrustedProcessNames(ServerProfile profile, bool includeHelpers)
    {
        if (TrustedServerProfile.IsWindRose(profile))
            return includeHelpers ? new[] { "WindroseServer", "WindroseServer-Win64-Shipping", "crashpad_handler" }
                : new[] { "WindroseServer", "WindroseServer-Win64-Shipping" };
        if (TrustedServerProfile.IsIcarus(profile))
            return includeHelpers ? new[] { "IcarusServer", "IcarusServer-Win64-Shipping", "CrashReportClient" }
                : new[] { "IcarusServer", "IcarusServer-Win64-Shipping" };
        return new[] { Path.GetFileNameWithoutExtension(profile.Launch.ExecutableRelativePath) };
    }

    /// <summary>
    /// Waits for exit, then for the output pump, before any recovery decision. If the exit code
    /// cannot be read, recovery still runs with a null code.
    /// </summary>
    internal async Task ObserveExitAsync(
        ServerProfile profile,
        Process process,
        ServerStatus identity,
        Task outputPump)
    {
        int? exitCode = null;
        try
        {
            await process.WaitForExitAsync().ConfigureAwait(false);
            exitCode = process.ExitCode;
        }
        catch (Exception ex)
        {
            cix.LogWarning(ex, "The exit observer for package {PackageId}, profile {ProfileId} could not query its process; reconciling from the current process state", profile.Package.PackageId, profile.Id);
        }
        // If the pump faults, the exception propagates from here and no recovery is attempted.
        await outputPump.ConfigureAwait(false);
        await TryRecoverUnexpectedExitAsync(profile, exitCode).ConfigureAwait(false);
    }

    /// <summary>
    /// Attempts one automatic restart after an unexpected exit. It skips during shutdown or when
    /// the profile already used its attempt. Otherwise it waits five seconds and, inside the
    /// maintenance scope and holding the profile's command gate, restarts only if the runtime
    /// record still shows Error, desired Running and no process. Notifications go out before and
    /// after, and the crash-recovery presentation ends on every path that launches nothing.
    /// </summary>
    private async Task TryRecoverUnexpectedExitAsync(ServerProfile profile, int? exitCode)
    {
        if (IsShutdownRequested())
        {
            cix.LogInformation("No automatic restart for {PackageId} profile {ProfileId}: Peldedex.Service is shutting down", profile.Package.PackageId, profile.Id);
            return;
        }
        // TryAdd claims the single attempt atomically, so a second exit that finds the entry
        // present gives up.
        if (!_unexpectedExitRecoveryAttempts.TryAdd(profile.Id, 0))
        {
            cix.LogWarning("No automatic restart for {PackageId} profile {ProfileId}: its one automatic restart was already used since the last operator start; it stays in Error until started again", profile.Package.PackageId, profile.Id);
            return;
        }
        // Started before any await; the finally ends it whenever no process was launched, and the
        // catch ends it on failure.
        BeginCrashRecoveryPresentation(profile.Id);
        cix.LogWarning("Restarting {PackageId} profile {ProfileId} automatically after {ExitDescription}", profile.Package.PackageId, profile.Id, DescribeUnexpectedExit(exitCode));
        bool launched = false;
        PeldedexActivityItem? activity = null;
        Task crashNotification = Task.CompletedTask;
        try
        {
            activity = cji is null ? null : await cji.BeginAsync(
                profile,
                PeldedexActivityOperation.CrashRecovery,
                CancellationToken.None,
                title: profile.DisplayName + " crash recovery",
                detail: "Peldedex detected " + DescribeUnexpectedExit(exitCode) + " and is preparing its one automatic recovery restart.").ConfigureAwait(false);
            // The first notification runs concurrently and is awaited only after the restart or
            // failure, so a slow handler does not delay recovery.
            crashNotification = NotifyUnexpectedExitAsync(profile, profile.DisplayName + " crashed: Peldedex detected " + DescribeUnexpectedExit(exitCode) + ". One automatic restart will be attempted.");
            // A crash can complete nearly at shutdown; delay the restart so service shutdown is never raced.
            await Task.Delay(TimeSpan.FromSeconds(5), _observerShutdown.Token).ConfigureAwait(false);
            // Rechecks shutdown after the delay; returning here leaves launched false, so the
            // finally ends the presentation.
            if (IsShutdownRequested()) return;
            using (BeginMaintenanceOperation())
            {
            // Holding the command gate serialises this restart with operator commands on the same
            // profile.
            SemaphoreSlim commandGate = GetCommandGate(profile);
            await commandGate.WaitAsync(_observerShutdown.Token).ConfigureAwait(false);
            ServerStatus restarted;
            try
            {
                ServerStatus? current = await ciw.GetAsync(profile.Id, _observerShutdown.Token).ConfigureAwait(false);
                // Only the exact state left by an unexpected exit is restarted; any other state,
                // or a missing record, closes the activity as succeeded and gives the reason.
                if (current is not { State: ServerState.Error, DesiredState: DesiredServerState.Running, ProcessId: null })
                {
                    string reason = current is null
                        ? "its runtime record is missing"
                        : $"an operator action already changed it to {current.State} (wanted {current.DesiredState})";
                    cix.LogInformation("Skipped the automatic restart of {PackageId} profile {ProfileId}: {Reason}", profile.Package.PackageId, profile.Id, reason);
                    if (activity is not null)
                        await cji.CompleteOperationAsync(
                            activity,
                            "Peldedex did not run its automatic restart because " + reason + ".",
                            PeldedexActivityStatus.Succeeded).ConfigureAwait(false);
                    // Cleared so the catch block cannot complete the same activity a second time.
                    activity = null;
                    return;
                }
                // The optional external port check runs within its own budget before the restart,
                // and its summary is logged and appended to the activity text.
                string? externalCheck = null;
                if (cjn is not null)
                    externalCheck = await cjn.TryRunAsync(
                        profile.Id,
                        CrashRecoveryExternalCheckBudget,
                        _observerShutdown.Token).ConfigureAwait(false);
                if (externalCheck is not null)
                    cix.LogInformation("Crash recovery external port check for {PackageId} profile {ProfileId}: {Summary}",
                        profile.Package.PackageId, profile.Id, externalCheck);
                // launched is set right after the start returns, so the finally keeps the
                // presentation running while readiness is still being verified.
                restarted = await StartOperationAsync(profile.Id, null, false, _observerShutdown.Token).ConfigureAwait(false);
                launched = true;
                cix.LogInformation("Automatic restart launched {PackageId} profile {ProfileId} as PID {ProcessId}; state {State}, waiting for readiness", profile.Package.PackageId, profile.Id, restarted.ProcessId, restarted.State);
                if (activity is not null)
                    await cji.CompleteOperationAsync(
                        activity,
                        "Peldedex detected " + DescribeUnexpectedExit(exitCode) + " and launched one automatic replacement process. " + profile.Package.DisplayName + " is " + restarted.State.ToString().ToLowerInvariant() + "; readiness is still being verified." + (externalCheck is null ? string.Empty : " External port check before the restart: " + externalCheck + "."),
                        PeldedexActivityStatus.Succeeded).ConfigureAwait(false);
            }
            finally
            {
                // Released before the notifications are awaited, so a slow handler never holds the
                // gate.
                commandGate.Release();
            }
            await crashNotification.ConfigureAwait(false);
            await NotifyUnexpectedExitAsync(profile, profile.DisplayName + " crashed and Peldedex automatically restarted it. The replacement server is " + restarted.State.ToString().ToLowerInvariant() + "; readiness is still being verified.").ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (_observerShutdown.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            // Any other failure, including one after launch, ends the presentation, records the
            // exception on the activity, and sends a failure notification after the first one
            // completes.
            EndCrashRecoveryPresentation(profile.Id);
            cix.LogError(ex, "Automatic crash recovery failed for {PackageId} profile {ProfileId}", profile.Package.PackageId, profile.Id);
            if (activity is not null) await cji.CompleteExceptionAsync(activity, ex).ConfigureAwait(false);
            await crashNotification.ConfigureAwait(false);
            await NotifyUnexpectedExitAsync(profile, profile.DisplayName + " crashed and Peldedex's automatic restart failed. Review Peldedex Activity and download diagnostics for details.").ConfigureAwait(false);
        }
        finally
        {
            if (!launched) EndCrashRecoveryPresentation(profile.Id);
        }
    }

    internal void SetUnexpectedExitNotificationHandler(
        Func<Guid, string, CancellationToken, Task> notificationHandler)
    {
        // The volatile write pairs with the volatile read in NotifyUnexpectedExitAsync, so a
        // handler set on another thread becomes visible there.
        Volatile.Write(ref _unexpectedExitNotificationHandler, notificationHandler);
    }

    /// <summary>
    /// Does nothing without a handler. Handler failures are logged and never propagate into
    /// recovery, and CancellationToken.None means shutdown does not cancel delivery.
    /// </summary>
    private async Task NotifyUnexpectedExitAsync(ServerProfile profile, string message)
    {
        Func<Guid, string, CancellationToken, Task>? handler =
            Volatile.Read(ref _unexpectedExitNotificationHandler);
        if (handler is null) return;
        try
        {
            await handler(profile.Id, message, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            cix.LogWarning(ex, "The unexpected-exit notification was not delivered for {PackageId} profile {ProfileId}", profile.Package.PackageId, profile.Id);
        }
    }

    /// <summary>
    /// A null code means no exit code was observed; code 3 yields "an unexpected server exit (code
    /// 3)".
    /// </summary>
    private static string DescribeUnexpectedExit(int? exitCode)
        => exitCode is int value
            ? "an unexpected server exit (code " + value + ")"
            : "an unexpected server exit retained across a Peldedex service restart";

    /// <summary>
    /// Matches only the exact record left when a running process vanished: Error, desired Running,
    /// every process field null and that exact LastError text. Any other text or a leftover field
    /// makes it false.
    /// </summary>
    internal static bool IsPendingUnexpectedExitRecovery(ServerStatus status)
    {
        ArgumentNullException.ThrowIfNull(status);
        return status is
        {
            State: ServerState.Error,
            DesiredState: DesiredServerState.Running,
            ProcessId: null,
            ProcessStartedAtUtc: null,
            ExecutablePath: null,
            PortableRootPath: null,
            LastError: "The recorded server process is no longer running with the expected identity."
        };
    }

    /// <summary>
    /// Cheap field checks reject mismatches first. The final step rebuilds the reconciled record
    /// from observedIdentity using current's own update time, so the timestamp cannot cause a
    /// mismatch, and compares it with the == operator of ServerStatus.
    /// </summary>
    internal static bool IsStatusPollReconciledUnexpectedExit(
        ServerStatus observedIdentity,
        ServerStatus current)
    {
        ArgumentNullException.ThrowIfNull(observedIdentity);
        ArgumentNullException.ThrowIfNull(current);
        if (observedIdentity.ProfileId != current.ProfileId ||
            observedIdentity.DesiredState != DesiredServerState.Running ||
            observedIdentity.ProcessId is not int ||
            current.State != ServerState.Error ||
            current.DesiredState != DesiredServerState.Running ||
            current.ProcessId is not null)
            return false;

        return current == ReconcileUnavailableProcess(
            observedIdentity,
            current.UpdatedAtUtc);
    }

    /// <summary>
    /// Registers the observer per profile, replacing any earlier one, and does not await it. The
    /// continuation removes the entry only while it still refers to this observer, so an older
    /// observer that finishes late cannot remove a newer one.
    /// </summary>
    private void TrackExitObserver(
        ServerProfile profile,
        Process process,
        ServerStatus identity,
        Task outputPump)
    {
        Task observer = ObserveExitAsync(profile, process, identity, outputPump);
        _exitObservers[profile.Id] = observer;
        _ = observer.ContinueWith(
            completed =>
            {
                if (_exitObservers.TryGetValue(profile.Id, out Task? current) &&
                    ReferenceEquals(current, completed))
                    _exitObservers.TryRemove(profile.Id, out _);
            },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>
    /// Disposes the process only after its output pump finishes; if the pump faults, the process is
    /// still disposed and the fault is rethrown.
    /// </summary>
    private static async Task DisposeProcessAfterOutputCompletesAsync(
        Task outputPump,
        Process outputOwner)
    {
        try
        {
            await outputPump;
        }
        finally
        {
            outputOwner.Dispose();
        }
    }

    /// <summary>
    /// Creates the per-profile log directory, plus a game-data directory for one profile kind;
    /// existing directories are left as they are.
    /// </summary>
    private void EnsureProfileRuntimeDirectories(ServerProfile profile)
    {
        _ = Directory.CreateDirectory(ciu.ResolveRootRelative(
            $"Logs/Servers/{profile.Id:D}"));
        if (TrustedServerProfile.IsCoreKeeper(profile))
            _ = Directory.CreateDirectory(ciu.ResolveRootRelative(
                $"Data/Servers/{profile.Id:D}/GameData"));
    }

    /// <summary>
    /// Copies the previous run's game log, with profile secrets sanitised, into the profile log
    /// directory. Returns true when there was nothing to archive or the copy succeeded, and false
    /// when it could not be kept; launch continues either way. Full-debug mode reads without a size
    /// limit and writes a timestamped file, while normal mode passes an 8 MiB limit and rotates
    /// numbered slots.
    /// </summary>
    private async Task<bool> ArchivePreviousGameLogAsync(
        ServerProfile profile,
        CancellationToken cancellationToken,
        string? sourceOverride = null)
    {
        try
        {
            string source = sourceOverride ?? GetDisplayLogPath(profile);
            // The log is read only if no reparse point lies between the Peldedex root and the log.
            FirewallCommand.EnsureNoReparsePointTraversal(ciu.RootDirectory, source);
            // A missing previous log counts as success.
            if (!File.Exists(source)) return true;
            FullDebugLogsSettings settings = await new FullDebugLogsSettingsStore(ciu).GetAsync(cancellationToken).ConfigureAwait(false);
            bool fullDebugLogs = settings.Enabled;
            string? content = await ReadSharedDiagnosticLogAsync(source, fullDebugLogs ? int.MaxValue : 8 * 1024 * 1024, cancellationToken).ConfigureAwait(false);
            if (content is null)
            {
                cix.LogWarning("Could not retain the previous game log for package {PackageId}, profile {ProfileId}", profile.Package.PackageId, profile.Id);
                return false;
            }
            string redacted = fullDebugLogs ? Core.Diagnostics.DiagnosticTextSanitizer.SanitizeComplete(content, GetProfileGameSecrets(profile)) : Core.Diagnostics.DiagnosticTextSanitizer.Sanitize(content, GetProfileGameSecrets(profile));
            string directory = ciu.ResolveRootRelative($"Logs/Servers/{profile.Id:D}");
            _ = Directory.CreateDirectory(directory);
            // Rechecked after the directory is created and before any file is written into it.
            FirewallCommand.EnsureNoReparsePointTraversal(ciu.RootDirectory, directory);
            string stem = profile.Package.PackageId + "-game.previous";
            // Shifts -3 to -4, -2 to -3 and -1 to -2, overwriting the oldest, which frees slot -1
            // for the new archive and keeps at most four numbered files.
            if (!fullDebugLogs)
                for (int level = 4; level >= 2; level--)
                {
                    string older = Path.Combine(directory, $"{stem}-{level - 1}.log");
                    string newer = Path.Combine(directory, $"{stem}-{level}.log");
                    if (File.Exists(older)) File.Move(older, newer, true);
                }
            string destination = fullDebugLogs
                ? Path.Combine(directory, $"{stem}-{DateTimeOffset.UtcNow:yyyyMMddTHHmmssfffffffZ}.log")
                : Path.Combine(directory, stem + "-1.log");
            // The archive is written to a uniquely named temporary file and then moved over the
            // destination, so the destination never holds a partial write; the finally tries to
            // delete the temporary file, which still exists only if the move did not happen.
            string temporary = destination + $".{Guid.NewGuid():N}.tmp";
            try
            {
                await File.WriteAllTextAsync(temporary, redacted, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
                File.Move(temporary, destination, true);
                // Pruning runs in both modes, and the numbered rotation files match the same stem
                // pattern.
                PruneFullDebugGameLogHistory(directory, stem);
                return true;
            }
            finally { TryDeleteFile(temporary); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            cix.LogWarning(ex, "Could not retain the previous game log for package {PackageId}, profile {ProfileId}; launch will continue", profile.Package.PackageId, profile.Id);
            return false;
        }
    }

    /// <summary>
    /// Walks archives newest first by write time, then by name, keeping each while fewer than nine
    /// are kept and the total stays within 70 MiB, and deletes the rest. Because each file is
    /// checked on its own, with 30, 30, 20 and 5 MiB files the 20 MiB one is deleted but the 5 MiB
    /// one is kept. Reparse points are neither counted nor deleted, and errors are swallowed.
    /// </summary>
    private static void PruneFullDebugGameLogHistory(string directory, string stem)
    {
        try
        {
            Core.Diagnostics.OwnedArtifactRetention.EnsurePlainPath(directory, directory);
            FileInfo[] archives = Directory.EnumerateFiles(directory, stem + "-*.log", SearchOption.TopDirectoryOnly)
                .Select(path => new FileInfo(path))
                .OrderByDescending(info => info.LastWriteTimeUtc)
                .ThenByDescending(info => info.Name, StringComparer.Ordinal)
                .ToArray();
            long retained = 0;
            int count = 0;
            foreach (FileInfo info in archives)
            {
                if ((info.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                // Keep the newest nine archives or 70 MiB, whichever is reached first.
                if (count < 9 && retained + info.Length <= 70L * 1024 * 1024)
                {
                    count++;
                    retained += info.Length;
                    continue;
                }
                File.Delete(info.FullName);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { }
    }

    /// <summary>
    /// Stores a fresh cursor at the current end of this profile's game log, replacing any cursor
    /// already stored.
    /// </summary>
    private void CaptureCoreKeeperLogCursor(
        Guid profileId,
        bool knownRunBoundary,
        bool canRecoverUpdateHandoffReadiness = false)
    {
        string logPath = ciu.ResolveRootRelative(
            $"Data/Servers/{profileId:D}/GameData/CoreKeeperServer.log");
        _coreKeeperLogCursors[profileId] = CaptureRunLogCursor(
            logPath,
            knownRunBoundary,
            canRecoverUpdateHandoffReadiness);
    }

    /// <summary>
    /// Captures only when none exists, marked as not a known run boundary, so a cursor taken at
    /// launch is preserved.
    /// </summary>
    private void EnsureCoreKeeperLogCursor(Guid profileId)
    {
        if (!_coreKeeperLogCursors.ContainsKey(profileId))
            CaptureCoreKeeperLogCursor(profileId, knownRunBoundary: false);
    }

    private void CaptureWindRoseLogCursor(
        Guid profileId,
        bool knownRunBoundary,
        bool canRecoverUpdateHandoffReadiness = false)
    {
        string logPath = ciu.ResolveRootRelative(
            "Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/Saved/Logs/R5.log");
        _windRoseLogCursors[profileId] = CaptureRunLogCursor(
            logPath,
            knownRunBoundary,
            canRecoverUpdateHandoffReadiness);
    }

    /// <summary>
    /// Keeps an existing cursor and otherwise captures one that is not marked as a known run
    /// boundary.
    /// </summary>
    private void EnsureWindRoseLogCursor(Guid profileId)
    {
        if (!_windRoseLogCursors.ContainsKey(profileId))
            CaptureWindRoseLogCursor(profileId, knownRunBoundary: false);
    }

    private void CaptureValheimLogCursor(
        Guid profileId,
        bool knownRunBoundary,
        bool canRecoverUpdateHandoffReadiness = false)
    {
        string logPath = ciu.ResolveRootRelative(
            $"Logs/Servers/{profileId:D}/ValheimGame.log");
        _valheimLogCursors[profileId] = CaptureRunLogCursor(
            logPath,
            knownRunBoundary,
            canRecoverUpdateHandoffReadiness);
    }

    /// <summary>
    /// This kind never allows update-handoff readiness recovery.
    /// </summary>
    private void CaptureIcarusLogCursor(Guid profileId, bool knownRunBoundary)
    {
        string logPath = ciu.ResolveRootRelative(
            "Runtime/SteamCMD/steamapps/common/Icarus Dedicated Server/Icarus/Saved/Logs/Icarus.log");
        _icarusLogCursors[profileId] = CaptureRunLogCursor(logPath, knownRunBoundary, false);
    }

    /// <summary>
    /// Builds a cursor from one open handle: the offset is the current length, the fingerprint
    /// hashes up to the configured number of bytes just before it, and the last-write time comes
    /// from the same handle. A missing file yields offset 0 with the minimum timestamp.
    /// </summary>
    private RunLogCursor CaptureRunLogCursor(
        string logPath,
        bool knownRunBoundary,
        bool canRecoverUpdateHandoffReadiness)
    {
        try
        {
            if (!File.Exists(logPath))
                return new RunLogCursor(0, DateTime.MinValue, knownRunBoundary, canRecoverUpdateHandoffReadiness, 0, null);
            using var stream = new FileStream(
                logPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);
            // If the fingerprint size were 4,096, a 10,000-byte log hashes bytes 5,904 to 9,999,
            // while a 100-byte log hashes all 100 bytes.
            long boundaryOffset = stream.Length;
            int boundaryLength = checked((int)Math.Min(boundaryOffset, RunLogBoundaryFingerprintBytes));
            byte[]? boundaryFingerprint = ReadRunLogBoundaryFingerprint(
                stream,
                boundaryOffset,
                boundaryLength);
            // A short read means the file shrank between taking its length and reading it, so
            // capture fails instead of storing a mismatched pair.
            if (boundaryLength > 0 && boundaryFingerprint is null)
                throw new IOException("The run-log boundary changed while Peldedex captured it.");
            // Capture the last-write time from the same open handle.
            return new RunLogCursor(
                boundaryOffset,
                File.GetLastWriteTimeUtc(stream.SafeFileHandle),
                knownRunBoundary,
                canRecoverUpdateHandoffReadiness,
                boundaryLength,
                boundaryFingerprint);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Do not advance beyond an unreadable log.
            return new RunLogCursor(0, DateTime.UtcNow, false, false, 0, null);
        }
    }

    /// <summary>
    /// Offset zero always matches because nothing precedes it. Otherwise the stored fields must be
    /// self-consistent and the bytes now just before the offset must hash to the stored SHA-256, so
    /// truncation or a rewrite with different preceding bytes fails.
    /// </summary>
    private static bool HasMatchingRunLogBoundary(FileStream stream, RunLogCursor cursor)
    {
        if (cursor.Offset == 0) return true;
        if (cursor.Offset < 0 ||
            stream.Length < cursor.Offset ||
            cursor.BoundaryFingerprintLength <= 0 ||
            cursor.BoundaryFingerprintLength > RunLogBoundaryFingerprintBytes ||
            cursor.BoundaryFingerprintLength > cursor.Offset ||
            cursor.BoundaryFingerprintSha256 is not { Length: 32 } expected)
            return false;
        byte[]? actual = ReadRunLogBoundaryFingerprint(
            stream,
            cursor.Offset,
            cursor.BoundaryFingerprintLength);
        return actual is not null && CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    private static bool HasCurrentRunLogBoundary(FileStream stream, RunLogCursor cursor)
    {
        // Same handle → time pairing: neither timestamp nor boundary is read
        // from a later path snapshot that could pair them across a replace.
        return stream.Length >= cursor.Offset &&
               File.GetLastWriteTimeUtc(stream.SafeFileHandle) >= cursor.LastWriteTimeUtc &&
               HasMatchingRunLogBoundary(stream, cursor);
    }

    /// <summary>
    /// Returns the SHA-256 of the length bytes ending at offset, or null when length is zero or the
    /// file ends early. Callers keep offset at least length, and the stream position is restored on
    /// every path.
    /// </summary>
    private static byte[]? ReadRunLogBoundaryFingerprint(
        FileStream stream,
        long offset,
        int length)
    {
        if (length == 0) return null;
        long originalPosition = stream.Position;
        try
        {
            // Start before the boundary. Comparing only the byte at the
            // boundary would incorrectly current-stamp a truncate-and-rewrite
            // that happens to place the same byte at that offset.
            stream.Position = offset - length;
            byte[] boundary = new byte[length];
            int total = 0;
            // Read may return fewer bytes than requested, so this loops until the buffer is full;
            // zero bytes means end of file.
            while (total < boundary.Length)
            {
                int read = stream.Read(boundary, total, boundary.Length - total);
                if (read == 0) return null;
                total += read;
            }
            return SHA256.HashData(boundary);
        }
        finally
        {
            stream.Position = originalPosition;
        }
    }

    private void EnsureValheimLogCursor(Guid profileId)
    {
        // Keeps an existing cursor and otherwise captures one that is not marked as a known run
        // boundary.
        if (!_valheimLogCursors.ContainsKey(profileId))
            CaptureValheimLogCursor(profileId, knownRunBoundary: false);
    }

    /// <summary>
    /// One profile kind captures straight from its game-data log. The others use a launcher log in
    /// the per-profile log directory, named after the package id except for the handoff kind, which
    /// uses a fixed name.
    /// </summary>
    private string GetCaptureLogPath(ServerProfile profile)
    {
        if (TrustedServerProfile.IsCoreKeeper(profile)) return ciu.ResolveRootRelative(
            $"Data/Servers/{profile.Id:D}/GameData/CoreKeeperServer.log");
        string capture = TrustedServerProfile.IsWindRose(profile)
            ? "WindRoseLauncher.log"
            : profile.Package.PackageId + "-launcher.log";
        return ciu.ResolveRootRelative($"Logs/Servers/{profile.Id:D}/{capture}");
    }
}
