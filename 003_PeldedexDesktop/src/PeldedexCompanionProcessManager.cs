/*
 * Locates Peldedex Web and Service processes by process name and verifies each one from a snapshot
 * of its image path, version metadata and start time. It stops only verified Web copies directly,
 * and for Service copies it reports what is left at the executable path. Lookups hand back
 * PeldedexCompanionProcess objects that own their Process handles, which callers must dispose. Any
 * Process that fails verification is disposed at once. Service processes judged to be children of
 * another verified Service are recorded in an instance-wide helper set, which later remnant
 * classification consults. A separate quiescence counter ends Web draining, and a lock-based gate
 * orders start callbacks against shutdown flags.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Peldedex.Desktop;

/// <summary>
/// Finds and stops verified companion processes and never terminates by name alone.
/// </summary>
internal sealed class PeldedexCompanionProcessManager
{
    /// <summary>
    /// Used as a concurrent set, so the byte value carries nothing. Keys pair PID with start time,
    /// so a reused PID with a different start time does not match. Entries are only ever added
    /// here.
    /// </summary>
    private readonly ConcurrentDictionary<CompanionProcessKey, byte> _knownServiceHelpers = new();

    /// <summary>
    /// Copies the keys into a new HashSet, so a caller's set does not change when helpers are
    /// recorded later.
    /// </summary>
    internal IReadOnlySet<CompanionProcessKey> KnownServiceHelpers =>
        _knownServiceHelpers.Keys.ToHashSet();

    /// <summary>
    /// Finds every current portable Web and Service companion copy.
    /// </summary>
    internal IReadOnlyList<PeldedexCompanionProcess> FindPortableCompanions()
    {
        // Web copies are gathered first, then Service copies, into one list that the caller owns
        // and must dispose.
        var portable = new List<PeldedexCompanionProcess>();
        AddPortableProcesses(portable, PeldedexCompanionKind.Web);
        AddPortableProcesses(portable, PeldedexCompanionKind.Service);
        return portable;
    }

    /// <summary>
    /// Returns the exact, verified companion processes of one kind for one extracted bundle.
    /// </summary>
    internal IReadOnlyList<PeldedexCompanionProcess> FindExpectedCompanions(
        PeldedexCompanionKind kind,
        string expectedExecutable,
        string expectedRoot)
    {
        var matches = new List<PeldedexCompanionProcess>();
        // Each matched Process moves into the returned companion. Every other Process is disposed
        // in the else branch so no handle leaks.
        foreach (var process in Process.GetProcessesByName(GetProcessName(kind)))
        {
            if (TryReadSnapshot(process, out var snapshot) &&
                PeldedexCompanionTrust.TryCreateExpectedIdentity(snapshot, kind,
                    expectedExecutable, expectedRoot, out var identity) && identity is not null)
            {
                matches.Add(new PeldedexCompanionProcess(process, identity));
            }
            else
            {
                process.Dispose();
            }
        }

        // The helper filter runs only when more than one verified Service exists. A single Service
        // match is always returned.
        if (kind == PeldedexCompanionKind.Service && matches.Count > 1)
        {
            // Builds one lineage per match from its PID, its parent PID (which may be null) and
            // its verified start time. The task scheduler service PID is passed so
            // scheduler-launched children can be recognised.
            var helpers = FindServiceOwnedHelpers(matches
                .Select(companion => new CompanionLineage(
                    companion.Process.Id,
                    ProcessParentId.TryGet(companion.Process.Id),
                    companion.Identity.StartTimeUtc))
                .ToArray(), TaskSchedulerServiceProcess.TryGetId());
            // ToArray snapshots the helpers first, because the loop removes items from matches.
            foreach (var helper in matches.Where(companion => helpers.Contains(companion.Process.Id)).ToArray())
            {
                // The helper is recorded before disposal, so later remnant checks count it as a
                // known helper rather than an unknown process.
                _knownServiceHelpers.TryAdd(
                    new CompanionProcessKey(helper.Process.Id, helper.Identity.StartTimeUtc),
                    0);
                matches.Remove(helper);
                helper.Dispose();
            }
        }

        return matches;
    }

    internal sealed record CompanionLineage(
        int ProcessId,
        int? ParentProcessId,
        DateTime StartTimeUtc);

    /// <summary>
    /// A child counts as a helper only when its parent PID is known and either of two cases holds.
    /// In the first, its parent is another listed process that started no later than the child. In
    /// the second, its parent is the task scheduler and some other listed process, started no later
    /// and with a non-scheduler parent, exists. The start-time test rejects a "parent" that began
    /// after the child. For example, A (pid 10, parent 4, t=1) and B (pid 20, parent 10, t=2) give
    /// {20}. Adding C (parent = scheduler, t=3) also adds C, because A qualifies as the service.
    /// </summary>
    internal static IReadOnlySet<int> FindServiceOwnedHelpers(
        IReadOnlyList<CompanionLineage> companions,
        int? taskSchedulerProcessId = null)
    {
        return companions.Where(child =>
                child.ParentProcessId is int parentId &&
                (companions.Any(parent =>
                        parent.ProcessId == parentId &&
                        parent.ProcessId != child.ProcessId &&
                        parent.StartTimeUtc <= child.StartTimeUtc) ||
                    taskSchedulerProcessId is int scheduler &&
                    parentId == scheduler &&
                    companions.Any(service =>
                        service.ProcessId != child.ProcessId &&
                        service.ParentProcessId is int serviceParent &&
                        serviceParent != scheduler &&
                        service.StartTimeUtc <= child.StartTimeUtc)))
            .Select(child => child.ProcessId)
            .ToHashSet();
    }

    /// <summary>
    /// Repeatedly drains verified copied Web companions for one extracted bundle
    /// until no process remains at the exact Web path.
    /// </summary>
    internal async Task DrainVerifiedWebCompanionsAsync(
        string expectedExecutable,
        string expectedRoot,
        System.Threading.CancellationToken cancellationToken = default,
        TimeSpan? timeout = null,
        TimeSpan? pollInterval = null)
    {
        // Falls back to a 30 s timeout and a 100 ms poll. Zero or negative values are rejected.
        var effectiveTimeout = timeout ?? WebDrainTimeout;
        var effectivePollInterval = pollInterval ?? WebDrainPollInterval;
        if (effectiveTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout));
        if (effectivePollInterval <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(pollInterval));

        var elapsed = Stopwatch.StartNew();
        // Drain ends only after 3 consecutive passes that find neither a verified companion nor
        // any process at the Web path.
        var quiescence = new PeldedexCompanionDrainQuiescence(WebDrainQuietObservations);
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var companions = FindExpectedCompanions(
                PeldedexCompanionKind.Web,
                expectedExecutable,
                expectedRoot);
            // Captured before stopping, so a pass that stopped something still counts as busy and
            // forces further passes to confirm nothing restarted.
            var foundVerifiedCompanion = companions.Count > 0;
            try
            {
                foreach (var companion in companions)
                {
                    await StopVerifiedWebAsync(
                        companion,
                        cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                // Disposes every companion even if a stop throws partway through the list.
                foreach (var companion in companions) companion.Dispose();
            }

            // This check goes by path alone, so it also sees copies that failed verification and
            // were never stopped.
            var samePathProcessIds = FindSamePathProcessIds(
                PeldedexCompanionKind.Web,
                expectedExecutable);
            if (quiescence.Observe(foundVerifiedCompanion, samePathProcessIds.Count))
            {
                return;
            }
            // At timeout, an empty path ends quietly even without enough quiet passes. Unverified
            // processes still at the path raise an error listing their PIDs.
            if (elapsed.Elapsed >= effectiveTimeout)
            {
                if (samePathProcessIds.Count == 0) return;
                throw new InvalidOperationException(
                    $"Peldedex Web companion process(es) {string.Join(", ", samePathProcessIds)} remained at the exact portable Web path after {effectiveTimeout.TotalSeconds:0} seconds, but could not be safely verified and drained.");
            }

            // Cancellation during the delay throws rather than returning.
            await Task.Delay(effectivePollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Stops one exact verified Web process. Service companions are refused.
    /// </summary>
    internal async Task StopVerifiedWebAsync(
        PeldedexCompanionProcess companion,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Service must shut itself down through its own operation, so only Web companions may be
        // killed here.
        if (companion.Identity.Kind != PeldedexCompanionKind.Web)
        {
            throw new InvalidOperationException(
                $"Only a verified Peldedex Web companion may be terminated directly. Peldedex Service must accept its safety-controlled ShutdownService operation.");
        }

        if (companion.Process.HasExited) return;
        // The snapshot is read again just before the kill, so a process whose identity no longer
        // matches the one verified earlier is refused rather than killed.
        if (!TryReadSnapshot(companion.Process, out var snapshot) ||
            !PeldedexCompanionTrust.MatchesOriginalProcess(snapshot, companion.Identity))
        {
            throw new InvalidOperationException(
                $"Peldedex refused to stop PID {companion.Identity.ProcessId} because its verified companion identity changed.");
        }

        // Kill throws InvalidOperationException if the process exits first. That case is treated
        // as already stopped, and any other failure propagates.
        try
        {
            // Only this process is killed, not its children.
            companion.Process.Kill(entireProcessTree: false);
        }
        catch (InvalidOperationException) when (companion.Process.HasExited)
        {
            return;
        }

        // Waits up to the 30 s StopTimeout default.
        await WaitForExitAsync(companion, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true when a Service process at the expected path is not a known helper.
    /// </summary>
    internal bool HasNonHelperServiceProcess(string expectedExecutable)
    {
        // False both when nothing runs at the path and when every process there is a recorded
        // helper.
        return ClassifyServiceRemnants(FindSamePathProcesses(
                PeldedexCompanionKind.Service,
                expectedExecutable),
            KnownServiceHelpers) == ServiceRemnant.Unknown;
    }

    /// <summary>
    /// None means nothing runs at the path. KnownHelpers means every process there is a recorded
    /// helper. Unknown means at least one is not.
    /// </summary>
    internal enum ServiceRemnant
    {
        None,
        KnownHelpers,
        Unknown
    }

    internal ServiceRemnant ClassifyServiceRemnants(string expectedExecutable)
    {
        return ClassifyServiceRemnants(
            FindSamePathProcesses(PeldedexCompanionKind.Service, expectedExecutable),
            KnownServiceHelpers);
    }

    internal Task<ServiceRemnant> WaitForServiceHelpersToExitAsync(
        string expectedExecutable,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // The probe lambda rescans on every poll. The helper set, however, is copied once here, so
        // helpers recorded during the wait are not seen.
        return WaitForServiceHelpersAsync(
            () => FindSamePathProcesses(PeldedexCompanionKind.Service, expectedExecutable),
            KnownServiceHelpers,
            ServiceHelperExitTimeout,
            ServiceHelperPollInterval,
            cancellationToken);
    }

    internal static ServiceRemnant ClassifyServiceRemnants(
        IReadOnlyCollection<CompanionProcessKey> samePathProcesses,
        IReadOnlySet<CompanionProcessKey> knownHelpers)
    {
        // An empty probe result is None, so All is never evaluated on an empty set.
        if (samePathProcesses.Count == 0) return ServiceRemnant.None;
        // Matches on both PID and start time. A process keyed with DateTime.MinValue, because its
        // start time was unreadable, matches only a helper recorded with that same value.
        return samePathProcesses.All(knownHelpers.Contains)
            ? ServiceRemnant.KnownHelpers
            : ServiceRemnant.Unknown;
    }

    internal static async Task<ServiceRemnant> WaitForServiceHelpersAsync(
        Func<IReadOnlyCollection<CompanionProcessKey>> probe,
        IReadOnlySet<CompanionProcessKey> knownHelpers,
        TimeSpan timeout,
        TimeSpan pollInterval,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(probe);
        ArgumentNullException.ThrowIfNull(knownHelpers);

        var elapsed = Stopwatch.StartNew();
        while (true)
        {
            var remnant = ClassifyServiceRemnants(probe(), knownHelpers);
            // Polling continues only while every remnant is a known helper. None and Unknown
            // return at once, and after the timeout KnownHelpers is returned even though helpers
            // still run.
            if (remnant != ServiceRemnant.KnownHelpers || elapsed.Elapsed >= timeout)
            {
                return remnant;
            }

            // Cancellation surfaces as an exception from the delay, not as a result.
            await Task.Delay(pollInterval, cancellationToken).ConfigureAwait(false);
        }
    }

    private static IReadOnlyList<int> FindSamePathProcessIds(
        PeldedexCompanionKind kind,
        string expectedExecutable)
    {
        return FindSamePathProcesses(kind, expectedExecutable)
            .Select(process => process.ProcessId)
            .ToArray();
    }

    internal static IReadOnlyList<CompanionProcessKey> FindSamePathProcesses(
        PeldedexCompanionKind kind,
        string expectedExecutable)
    {
        // Both paths are made absolute and compared ordinally ignoring case, so relative or
        // differently cased forms of the same executable match.
        var expectedFullPath = Path.GetFullPath(expectedExecutable);
        var matches = new List<CompanionProcessKey>();
        foreach (var process in Process.GetProcessesByName(GetProcessName(kind)))
        {
            // Each Process is disposed here, since only the PID and start-time key leave this
            // method.
            using (process)
            {
                try
                {
                    if (process.HasExited) continue;
                    var actualImage = ProcessImagePath.TryGet(process.Id);
                    if (!string.IsNullOrWhiteSpace(actualImage) &&
                        string.Equals(Path.GetFullPath(actualImage), expectedFullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        DateTime startedUtc;
                        // If the start time cannot be read, the process is still counted as
                        // present, keyed with DateTime.MinValue.
                        try { startedUtc = process.StartTime.ToUniversalTime(); }
                        catch (Exception exception) when (exception is Win32Exception or NotSupportedException)
                        {
                            startedUtc = DateTime.MinValue;
                        }
                        matches.Add(new CompanionProcessKey(process.Id, startedUtc));
                    }
                }
                catch (Exception exception) when (
                    exception is Win32Exception or InvalidOperationException or NotSupportedException)
                {
                    // Processes that exit or deny access during the check are skipped.
                    continue;
                }
            }
        }

        return matches;
    }

    internal static async Task WaitForExitAsync(
        PeldedexCompanionProcess companion,
        System.Threading.CancellationToken cancellationToken = default,
        TimeSpan? timeout = null)
    {
        // An already exited process returns before the timeout is validated.
        if (companion.Process.HasExited) return;
        var effectiveTimeout = timeout ?? StopTimeout;
        if (effectiveTimeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout));

        // The linked token fires on either the caller's cancellation or the timeout.
        using var timeoutSource = new System.Threading.CancellationTokenSource(effectiveTimeout);
        using var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            timeoutSource.Token);
        try
        {
            await companion.Process.WaitForExitAsync(linked.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException exception)
            when (timeoutSource.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            // Only a timeout becomes TimeoutException, since the caller's own cancellation
            // propagates unchanged. The exit check covers a process that ended just as the timeout
            // fired.
            if (companion.Process.HasExited) return;
            throw new TimeoutException(
                $"Verified {companion.Identity.Kind} companion PID {companion.Identity.ProcessId} did not exit within {effectiveTimeout.TotalSeconds:0} seconds.",
                exception);
        }
    }

    /// <summary>
    /// Uses portable-identity rules instead of a fixed bundle path. Unmatched Process objects are
    /// disposed, and matched ones go to the caller.
    /// </summary>
    private static void AddPortableProcesses(ICollection<PeldedexCompanionProcess> destination, PeldedexCompanionKind kind)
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
    /// The number of consecutive quiet drain passes that ends DrainVerifiedWebCompanionsAsync.
    /// </summary>
    private const int WebDrainQuietObservations = 3;
    private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(30);
    internal static readonly TimeSpan ServiceHelperExitTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ServiceHelperPollInterval = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan WebDrainTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan WebDrainPollInterval = TimeSpan.FromMilliseconds(100);

    private static bool TryReadSnapshot(
        Process process,
        out PeldedexCompanionProcessSnapshot? snapshot)
    {
        // Null on every false path, so callers read the snapshot only after a true result.
        snapshot = null;
        try
        {
            if (process.HasExited) return false;
            var path = ProcessImagePath.TryGet(process.Id);
            if (path is null) return false;
            // Missing version fields become empty strings, so the snapshot never carries null
            // metadata.
            var info = FileVersionInfo.GetVersionInfo(path);
            snapshot = new PeldedexCompanionProcessSnapshot(
                process.Id,
                process.ProcessName,
                process.StartTime.ToUniversalTime(),
                path,
                info.ProductName ?? string.Empty,
                info.FileDescription ?? string.Empty,
                info.CompanyName ?? string.Empty,
                info.OriginalFilename ?? string.Empty,
                info.ProductVersion ?? string.Empty);
            return true;
        }
        catch (Exception exception) when (
            exception is Win32Exception or InvalidOperationException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Every kind other than Service maps to the Web process name.
    /// </summary>
    private static string GetProcessName(PeldedexCompanionKind kind) => kind switch
    {
        PeldedexCompanionKind.Service => "Peldedex.Service",
        _ => "Peldedex.Web"
    };

    internal async Task<PeldedexHardShutdownResult> HardShutdownCurrentBundleAsync(
        string root, string serviceExecutable, string webExecutable)
    {
        // The current account SID is required and is passed to each allowance check. Without it,
        // the whole method throws before anything is stopped.
        var sid = System.Security.Principal.WindowsIdentity.GetCurrent().User?.Value
            ?? throw new InvalidOperationException("Current Windows account could not be verified.");
        var stopped = 0;
        var unconfirmed = 0;
        // Web copies are handled before Service copies.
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
                        // Reading Handle opens the process and throws if access is denied, which
                        // the catch below counts as unconfirmed.
                        _ = companion.Process.Handle;
                        if (!TryReadSnapshot(companion.Process, out var snapshot)) { unconfirmed++; continue; }
                        var arguments = PeldedexHardShutdownNative.ReadArguments(companion.Process);
                        // Processes not in an ordinary role are skipped without being counted.
                        if (!PeldedexHardShutdownTrust.IsOrdinaryRole(arguments, companion.Identity)) continue;
                        if (!PeldedexHardShutdownTrust.IsAllowed(snapshot!, companion.Identity, root, sid,
                            PeldedexHardShutdownNative.ReadOwnerSid(companion.Process), arguments)) { unconfirmed++; continue; }
                        // The exit check and snapshot are repeated right before the kill, so a
                        // process whose identity changed after the allowance check is not killed.
                        if (companion.Process.HasExited) continue;
                        if (!TryReadSnapshot(companion.Process, out snapshot) ||
                            !PeldedexCompanionTrust.MatchesOriginalProcess(snapshot!, companion.Identity))
                        { unconfirmed++; continue; }
                        companion.Process.Kill(false);
                        // Only 3 s is allowed. A TimeoutException lands in the catch, counting the
                        // process as unconfirmed instead of stopped.
                        await WaitForExitAsync(companion, timeout: TimeSpan.FromSeconds(3))
                            .ConfigureAwait(false);
                        stopped++;
                    }
                    catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or
                        InvalidOperationException or IOException or UnauthorizedAccessException or TimeoutException or ArgumentException)
                    { unconfirmed++; }
                }
            }
            finally { foreach (var companion in companions) companion.Dispose(); }
        }
        // The result pairs the count of processes stopped with the count that could not be
        // confirmed. Skipped or already exited processes appear in neither count.
        return new PeldedexHardShutdownResult(stopped, unconfirmed);
    }
}
/// <summary>
/// Counts consecutive quiet observations, and any activity resets the count. With a requirement of
/// 3, the sequence quiet, quiet, busy, quiet, quiet, quiet returns true only on the sixth call.
/// </summary>
internal sealed class PeldedexCompanionDrainQuiescence
{
    private readonly int _requiredQuietObservations;
    private int _quietObservations;

    internal PeldedexCompanionDrainQuiescence(int requiredQuietObservations)
    {
        if (requiredQuietObservations <= 0) throw new ArgumentOutOfRangeException(nameof(requiredQuietObservations));
        _requiredQuietObservations = requiredQuietObservations;
    }

    internal bool Observe(bool foundVerifiedCompanion, int samePathProcessCount)
    {
        if (samePathProcessCount < 0) throw new ArgumentOutOfRangeException(nameof(samePathProcessCount));
        if (foundVerifiedCompanion || samePathProcessCount > 0)
        {
            _quietObservations = 0;
            return false;
        }

        // Increments before comparing, so the required number of quiet calls, including this one,
        // returns true.
        return ++_quietObservations >= _requiredQuietObservations;
    }
}
/// <summary>
/// Serializes Service/Web startup attempts against shutdown requests.
/// </summary>
internal sealed class PeldedexCompanionStartGate
{
    /// <summary>
    /// One lock guards both flags and every start callback, so a start cannot interleave with a
    /// shutdown request.
    /// </summary>
    private readonly object _sync = new();
    private bool _shutdownRequested;
    private bool _hardShutdownRequested;

    internal void RequestHardShutdown()
    {
        lock (_sync)
        {
            // Both flags are set, and ResumeStarts never clears the shutdown flag while the hard
            // flag is set, so a hard shutdown permanently blocks starts on this gate.
            _hardShutdownRequested = true;
            _shutdownRequested = true;
        }
    }

    internal void RequestShutdown()
    {
        lock (_sync) _shutdownRequested = true;
    }

    internal void ResumeStarts()
    {
        lock (_sync)
        {
            // Only a soft shutdown can be undone.
            if (!_hardShutdownRequested) _shutdownRequested = false;
        }
    }

    /// <summary>
    /// Passes a check that always reports absent, so only the shutdown flag can block the start.
    /// </summary>
    internal bool TryStart(Action start) => TryStartIfAbsent(() => false, start);

    internal bool TryStartIfAbsent(Func<bool> isAlreadyRunning, Action start)
    {
        ArgumentNullException.ThrowIfNull(isAlreadyRunning);
        ArgumentNullException.ThrowIfNull(start);
        lock (_sync)
        {
            // The running check and start both execute inside the lock, so two concurrent callers
            // cannot both start.
            if (_shutdownRequested || isAlreadyRunning()) return false;
            start();
            return true;
        }
    }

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
            // Allowed only during a soft shutdown. Short-circuit order means a failing earlier
            // predicate skips the later callbacks, and all of them run inside the lock together
            // with start.
            if (_hardShutdownRequested || !_shutdownRequested || !shutdownIsStillRequested() ||
                !executableIsStillTrusted() || isAlreadyRunning()) return false;
            start();
            return true;
        }
    }
}
