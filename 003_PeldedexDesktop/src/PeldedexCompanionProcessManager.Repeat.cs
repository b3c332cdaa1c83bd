/*
 * Finds running Peldedex Web and Service processes by name and keeps only those whose snapshot
 * passes the trust checks. Each kept process is wrapped with its identity and must be disposed by
 * the receiver, while rejected ones are disposed at once. The Web drain repeatedly finds, kills
 * and recounts Web processes until a quiescence counter sees enough consecutive empty polls. A
 * hard shutdown walks Web then Service and re-verifies each process just before killing it. A
 * start gate decides starts against shutdown requests under one lock.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace Peldedex.Desktop;

internal sealed class PeldedexCompanionProcessManager
{
    /// <summary>
    /// A drain finishes normally only after three consecutive polls that find no verified Web
    /// companion and no process at the Web path.
    /// </summary>
    private const int WebDrainQuietObservations = 3;
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan WebDrainTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan WebDrainPollInterval = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Web processes are added before Service ones, so callers see them in that order.
    /// </summary>
    internal IReadOnlyList<PeldedexCompanionProcess> FindPortableCompanions()
    {
        var companions = new List<PeldedexCompanionProcess>();
        AddPortableProcesses(companions, PeldedexCompanionKind.Web);
        AddPortableProcesses(companions, PeldedexCompanionKind.Service);
        return companions;
    }

    internal IReadOnlyList<PeldedexCompanionProcess> FindExpectedCompanions(
        PeldedexCompanionKind kind,
        string expectedExecutable,
        string expectedRoot)
    {
        var companions = new List<PeldedexCompanionProcess>();
        // The process name only narrows the candidates; acceptance rests on the snapshot, the
        // expected executable and the expected root. Rejected or unreadable processes are disposed
        // here, and accepted ones pass to the caller.
        foreach (var process in Process.GetProcessesByName(GetProcessName(kind)))
        {
            if (TryReadSnapshot(process, out var snapshot) &&
                PeldedexCompanionTrust.TryCreateExpectedIdentity(
                    snapshot,
                    kind,
                    expectedExecutable,
                    expectedRoot,
                    out var expected) &&
                expected is not null)
            {
                companions.Add(new PeldedexCompanionProcess(process, expected));
            }
            else
            {
                process.Dispose();
            }
        }

        // When several Service processes match, any whose parent is another match is dropped and
        // disposed as a helper. Example: Service 10 with a later child 20 leaves only 10.
        if (kind == PeldedexCompanionKind.Service && companions.Count > 1)
        {
            var lineages = companions
                .Select(static companion => new CompanionLineage(
                    companion.Process.Id,
                    ProcessParentId.TryGet(companion.Process.Id),
                    companion.Identity.StartTimeUtc))
                .ToArray();
            var helpers = FindServiceOwnedHelpers(lineages);

            foreach (var companion in companions.Where(companion => helpers.Contains(companion.Process.Id)).ToArray())
            {
                companions.Remove(companion);
                companion.Dispose();
            }
        }

        return companions;
    }

    /// <summary>
    /// A child counts as a helper only if its parent PID is a different list entry that started no
    /// later than the child, because a listed process that started after the child cannot be its
    /// real parent. Example: (10, parent 4, t=1) and (20, parent 10, t=2) yield {20}, but if 20 had
    /// started at t=0 the set would be empty.
    /// </summary>
    internal static IReadOnlySet<int> FindServiceOwnedHelpers(
        IReadOnlyList<CompanionLineage> companions) =>
        companions
            .Where(child =>
                child.ParentProcessId is { } parentId &&
                companions.Any(parent =>
                    parent.ProcessId == parentId &&
                    parent.ProcessId != child.ProcessId &&
                    parent.StartTimeUtc <= child.StartTimeUtc))
            .Select(child => child.ProcessId)
            .ToHashSet();

    /// <summary>
    /// Loops through find, stop and recount until the quiescence counter is satisfied or the
    /// timeout passes, and checks the timeout only after a full poll. Processes matched only by
    /// image path are counted but not killed, so an unverifiable process at that path keeps the
    /// drain waiting and finally makes it throw.
    /// </summary>
    internal async Task DrainVerifiedWebCompanionsAsync(
        string expectedExecutable,
        string expectedRoot,
        CancellationToken cancellationToken = default,
        TimeSpan? timeout = null,
        TimeSpan? pollInterval = null)
    {
        var effectiveTimeout = timeout ?? WebDrainTimeout;
        var effectivePollInterval = pollInterval ?? WebDrainPollInterval;
        if (effectiveTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }
        if (effectivePollInterval <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(pollInterval));
        }

        var elapsed = Stopwatch.StartNew();
        var quiescence = new PeldedexCompanionDrainQuiescence(WebDrainQuietObservations);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var companions = FindExpectedCompanions(
                PeldedexCompanionKind.Web,
                expectedExecutable,
                expectedRoot);
            // Recorded before stopping, so a poll that killed something never counts as quiet,
            // even if everything is gone by the recount.
            var foundVerifiedCompanion = companions.Count > 0;
            try
            {
                foreach (var companion in companions)
                {
                    await StopVerifiedWebAsync(companion, cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                foreach (var companion in companions)
                {
                    companion.Dispose();
                }
            }

            // Counted by image path alone, without the identity checks. The count therefore
            // includes Web processes that FindExpectedCompanions rejected or that appeared after
            // it ran.
            var samePath = FindSamePathProcessIds(PeldedexCompanionKind.Web, expectedExecutable);
            if (quiescence.Observe(foundVerifiedCompanion, samePath.Count))
            {
                return;
            }

            // At the timeout, a zero same-path count still ends the drain, even if fewer than
            // three quiet polls were seen.
            if (elapsed.Elapsed >= effectiveTimeout)
            {
                if (samePath.Count == 0)
                {
                    return;
                }

                throw new InvalidOperationException(
                    $"Peldedex Web companion process(es) {string.Join(", ", samePath)} " +
                    $"remained at the exact portable Web path after {effectiveTimeout.TotalSeconds:0} seconds, " +
                    "but could not be safely verified and drained.");
            }

            await Task.Delay(effectivePollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Only Web may be killed here. The identity is re-read just before the kill, so the PID is
    /// stopped only if its current snapshot still matches the identity recorded when it was found.
    /// </summary>
    internal async Task StopVerifiedWebAsync(
        PeldedexCompanionProcess companion,
        CancellationToken cancellationToken = default)
    {
        if (companion.Identity.Kind != PeldedexCompanionKind.Web)
        {
            throw new InvalidOperationException(
                "Only a verified Peldedex Web companion may be terminated directly. Peldedex Service must accept its " +
                "safety-controlled ShutdownService operation.");
        }

        if (companion.Process.HasExited)
        {
            return;
        }

        if (!TryReadSnapshot(companion.Process, out var currentSnapshot) ||
            !PeldedexCompanionTrust.MatchesOriginalProcess(currentSnapshot, companion.Identity))
        {
            throw new InvalidOperationException(
                $"Peldedex refused to stop PID {companion.Identity.ProcessId} because its verified companion identity changed.");
        }

        try
        {
            // Children are not killed; later drain polls pick up any of them that run as Web
            // processes.
            companion.Process.Kill(entireProcessTree: false);
        }
        catch (InvalidOperationException) when (companion.Process.HasExited)
        {
            // Normal graceful shutdown can win the race immediately after an identity snapshot.
            return;
        }

        // Waits up to the default 30-second stop timeout. A caller cancellation propagates instead
        // of becoming a TimeoutException.
        await WaitForExitAsync(companion, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Both paths pass through Path.GetFullPath and are compared case-insensitively, so letter case
    /// and relative segments do not prevent a match. Each Process is disposed after its check.
    /// </summary>
    private static IReadOnlyList<int> FindSamePathProcessIds(
        PeldedexCompanionKind kind,
        string expectedExecutable)
    {
        var expectedPath = Path.GetFullPath(expectedExecutable);
        var processIds = new List<int>();
        foreach (var process in Process.GetProcessesByName(GetProcessName(kind)))
        {
            using (process)
            {
                try
                {
                    var executablePath = ProcessImagePath.TryGet(process.Id);
                    if (!string.IsNullOrWhiteSpace(executablePath) &&
                        string.Equals(Path.GetFullPath(executablePath), expectedPath, StringComparison.OrdinalIgnoreCase))
                    {
                        processIds.Add(process.Id);
                    }
                }
                catch (Exception exception) when (
                    exception is Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    // Exited since enumeration; it cannot survive the drain observation.
                }
            }
        }

        return processIds;
    }

    /// <summary>
    /// Waits on a token linking the caller's token with a timeout. The exception filter turns only
    /// the timeout case into a TimeoutException, after one last HasExited check. Caller
    /// cancellation escapes as OperationCanceledException, and if both tokens fire, the filter
    /// fails and cancellation wins.
    /// </summary>
    internal static async Task WaitForExitAsync(
        PeldedexCompanionProcess companion,
        CancellationToken cancellationToken = default,
        TimeSpan? timeout = null)
    {
        if (companion.Process.HasExited)
        {
            return;
        }

        var effectiveTimeout = timeout ?? StopTimeout;
        if (effectiveTimeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }

        using var timeoutSource = new CancellationTokenSource(effectiveTimeout);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);
        try
        {
            await companion.Process.WaitForExitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException exception)
            when (timeoutSource.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            if (companion.Process.HasExited)
            {
                return;
            }

            throw new TimeoutException(
                $"Verified {companion.Identity.Kind} companion PID {companion.Identity.ProcessId} did not exit within " +
                $"{effectiveTimeout.TotalSeconds:0} seconds.",
                exception);
        }
    }

    /// <summary>
    /// Unlike FindExpectedCompanions, the identity here comes from the snapshot alone, with no
    /// expected executable or root.
    /// </summary>
    private static void AddPortableProcesses(
        ICollection<PeldedexCompanionProcess> destination,
        PeldedexCompanionKind kind)
    {
        foreach (var process in Process.GetProcessesByName(GetProcessName(kind)))
        {
            if (TryReadSnapshot(process, out var snapshot) &&
                PeldedexCompanionTrust.TryCreatePortableIdentity(snapshot, out var identity) &&
                identity is not null)
            {
                destination.Add(new PeldedexCompanionProcess(process, identity));
            }
            else
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns false when the process has exited, its image path cannot be read, or one of the
    /// listed exceptions is thrown. Missing version fields become empty strings, and the start time
    /// is stored in UTC.
    /// </summary>
    private static bool TryReadSnapshot(Process process, out PeldedexCompanionProcessSnapshot? snapshot)
    {
        snapshot = null;
        try
        {
            if (process.HasExited || ProcessImagePath.TryGet(process.Id) is not { } executablePath)
            {
                return false;
            }

            var version = FileVersionInfo.GetVersionInfo(executablePath);
            snapshot = new PeldedexCompanionProcessSnapshot(
                process.Id,
                process.ProcessName,
                process.StartTime.ToUniversalTime(),
                executablePath,
                version.ProductName ?? string.Empty,
                version.FileDescription ?? string.Empty,
                version.CompanyName ?? string.Empty,
                version.OriginalFilename ?? string.Empty,
                version.ProductVersion ?? string.Empty);
            return true;
        }
        catch (Exception exception) when (
            exception is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            return false;
        }
    }

    private static string GetProcessName(PeldedexCompanionKind kind) =>
        kind == PeldedexCompanionKind.Service ? "Peldedex.Service" : "Peldedex.Web";

    /// <summary>
    /// Counts a process as stopped when it is killed and exits within three seconds. A process that
    /// fails a check or throws is counted as unconfirmed. Exited processes and those whose command
    /// line is not an ordinary role are skipped and counted in neither. No cancellation token is
    /// taken, so each wait is bounded only by its three-second timeout.
    /// </summary>
    internal async Task<PeldedexHardShutdownResult> HardShutdownCurrentBundleAsync(
        string root, string serviceExecutable, string webExecutable)
    {
        var sid = WindowsIdentity.GetCurrent().User?.Value ?? throw new InvalidOperationException(
            "Current Windows account could not be verified.");
        var stopped = 0; var unconfirmed = 0;
        foreach (var kind in new[] { PeldedexCompanionKind.Web, PeldedexCompanionKind.Service })
        {
            var companions = FindExpectedCompanions(kind,
                kind == PeldedexCompanionKind.Web ? webExecutable : serviceExecutable, root);
            try
            {
                foreach (var companion in companions)
                {
                    try
                    {
                        if (companion.Process.HasExited) continue;
                        // Reading Handle makes the process handle be obtained now. A failure
                        // throws into the catch below and counts as unconfirmed.
                        _ = companion.Process.Handle;
                        if (!TryReadSnapshot(companion.Process, out var live)) { unconfirmed++; continue; }
                        var identityArguments = PeldedexHardShutdownNative.ReadArguments(companion.Process);
                        if (!PeldedexHardShutdownTrust.IsOrdinaryRole(identityArguments, companion.Identity)) continue;
                        if (!PeldedexHardShutdownTrust.IsAllowed(live!, companion.Identity, root, sid, PeldedexHardShutdownNative.ReadOwnerSid(companion.Process), identityArguments)) { unconfirmed++; continue; }

                        // Exit and identity are checked again immediately before Kill, because
                        // reading the arguments and owner takes time in which the process may have
                        // exited or changed.
                        if (companion.Process.HasExited) continue;
                        if (!TryReadSnapshot(companion.Process, out live) || !PeldedexCompanionTrust.MatchesOriginalProcess(live!, companion.Identity))
                        { unconfirmed++; continue; }
                        companion.Process.Kill(entireProcessTree: false);
                        // A TimeoutException here counts the process as unconfirmed even though
                        // Kill succeeded.
                        await WaitForExitAsync(companion, timeout: TimeSpan.FromSeconds(3)).ConfigureAwait(false);
                        stopped++;
                    }
                    catch (Exception exception) when (exception is Win32Exception or InvalidOperationException or
                        IOException or UnauthorizedAccessException or TimeoutException or ArgumentException) { unconfirmed++; }
                }
            }
            finally { foreach (var companion in companions) companion.Dispose(); }
        }
        return new(stopped, unconfirmed);
    }

    /// <summary>
    /// ParentProcessId is null when the parent could not be read, and a null parent never marks a
    /// process as a helper.
    /// </summary>
    internal sealed record CompanionLineage(
        int ProcessId, int? ParentProcessId, DateTime StartTimeUtc);
}

/// <summary>Keeps temporary shutdown and user intent monotonic across delayed start callbacks.</summary>
internal sealed class PeldedexCompanionStartGate
{
    private readonly object _sync = new();
    private bool _shutdownRequested;
    private bool _hardShutdownRequested;

    /// <summary>
    /// Also sets the ordinary flag. Nothing clears either flag once this runs, so every later start
    /// and coordinator start on this gate returns false.
    /// </summary>
    internal void RequestHardShutdown()
    {
        lock (_sync)
        {
            _hardShutdownRequested = true;
            _shutdownRequested = true;
        }
    }

    internal void RequestShutdown()
    {
        lock (_sync)
        {
            _shutdownRequested = true;
        }
    }

    /// <summary>
    /// Clears only the ordinary shutdown flag; after a hard shutdown request this does nothing.
    /// </summary>
    internal void ResumeStarts()
    {
        lock (_sync)
        {
            if (!_hardShutdownRequested)
            {
                _shutdownRequested = false;
            }
        }
    }

    internal bool TryStart(Action start)
    {
        return TryStartIfAbsent(() => false, start);
    }

    /// <summary>
    /// The check and the start both run inside the lock, so no shutdown request can land between
    /// them. Other gate calls wait until start returns.
    /// </summary>
    internal bool TryStartIfAbsent(Func<bool> isAlreadyRunning, Action start)
    {
        ArgumentNullException.ThrowIfNull(isAlreadyRunning);
        ArgumentNullException.ThrowIfNull(start);

        lock (_sync)
        {
            if (_shutdownRequested || isAlreadyRunning())
            {
                return false;
            }

            start();
            return true;
        }
    }

    /// <summary>
    /// Starts only while an ordinary shutdown is pending and no hard one is. The callbacks run
    /// under the lock in order and stop at the first failure, so later callbacks are not called.
    /// </summary>
    internal bool TryStartShutdownCoordinatorIfAbsent(
        Func<bool> shutdownIsStillRequested,
        Func<bool> executableIsStillTrusted,
        Func<bool> isAlreadyRunning,
        Action start)
    {
        ArgumentNullException.ThrowIfNull(shutdownIsStillRequested);
        ArgumentNullException.ThrowIfNull(executableIsStillTrusted);
        ArgumentNullException.ThrowIfNull(isAlreadyRunning);
        ArgumentNullException.ThrowIfNull(start);
        lock (_sync)
        {
            if (_hardShutdownRequested || !_shutdownRequested || !shutdownIsStillRequested() || !executableIsStillTrusted() || isAlreadyRunning())
            {
                return false;
            }
            start();
            return true;
        }
    }
}

/// <summary>Counts of companions stopped and left unconfirmed by a hard shutdown.</summary>
internal sealed record PeldedexHardShutdownResult(int StoppedCompanions, int UnconfirmedCompanions);

/// <summary>Decides whether a process snapshot may be stopped by a hard shutdown.</summary>
internal static class PeldedexHardShutdownTrust
{
    /// <summary>
    /// Requires all of the following: a non-empty current SID equal to the owner SID by ordinal
    /// comparison, the given root equal to the portable root, an unchanged snapshot, and an
    /// ordinary command line.
    /// </summary>
    internal static bool IsAllowed(
        PeldedexCompanionProcessSnapshot snapshot, PeldedexCompanionIdentity identity,
        string root, string currentSid, string ownerSid, IReadOnlyList<string> arguments) =>
        currentSid.Length != 0 && ownerSid == currentSid && PeldedexCompanionTrust.PathsEqual(root, identity.PortableRoot) &&
        PeldedexCompanionTrust.MatchesOriginalProcess(snapshot, identity) && IsOrdinaryRole(arguments, identity);

    /// <summary>
    /// Accepts the executable alone, or the executable plus --home and a fully qualified path equal
    /// to the portable root. Web is also allowed a fourth argument that must be exactly
    /// --loopback-only=true. Example: [exe, --home, root] passes for both kinds, adding
    /// --loopback-only=true passes only for Web, and [exe, --home] fails on the count.
    /// </summary>
    internal static bool IsOrdinaryRole(IReadOnlyList<string> args, PeldedexCompanionIdentity identity)
    {
        if (identity.Kind is not (PeldedexCompanionKind.Service or PeldedexCompanionKind.Web) ||
            args.Count == 0 || !PeldedexCompanionTrust.PathsEqual(args[0], identity.ExecutablePath)) return false;
        if (args.Count == 1) return true;
        return args.Count is 3 or 4 && args[1] == "--home" && Path.IsPathFullyQualified(args[2]) &&
            PeldedexCompanionTrust.PathsEqual(args[2], identity.PortableRoot) &&
            (args.Count == 3 || (identity.Kind == PeldedexCompanionKind.Web && args[3] == "--loopback-only=true"));
    }
}
