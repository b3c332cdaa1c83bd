/*
 * Holds the per-run state that probe reads of game sources are checked against: the source
 * boundaries fixed at construction, plus the scan, log-read and stall state that callers change
 * during the run. The dictionaries and sets are not synchronized themselves, and the gate objects
 * exposed here are for callers to lock around them. The class locks only for two things: binding
 * the process start and binding created sources. A verified process start can be bound once, and
 * later calls must name the same instant. A source recorded as absent can be bound to one created
 * file identity, and after that only that identity is accepted.
 */
using System.Collections.Immutable;
using Peldedex.Core.Packages;
using Peldedex.Service.GameAdapters;

namespace Peldedex.Service;

internal sealed class GameAdapterV2RunProbeBoundary
{
    private readonly object _createdSourceGate = new();
    private readonly Dictionary<ProbeSourceKey, NativeProbeFileIdentity> _createdSourceIdentities
        = [];
    /// <summary>
    /// Stored as an int so Interlocked and Volatile can be used on it. Nonzero means some output
    /// was not fully captured, and nothing here clears it again.
    /// </summary>
    private int _outputCaptureIncomplete;
    internal bool OutputCaptureIncomplete =>
        Volatile.Read(ref _outputCaptureIncomplete) != 0;

    internal void MarkOutputCaptureIncomplete()
    {
        Interlocked.Exchange(ref _outputCaptureIncomplete, 1);
    }

    internal GameAdapterV2RunProbeBoundary(
        ImmutableArray<byte> bindingSha256,
        ImmutableDictionary<ProbeSourceKey, ProbeSourceBoundary> sources,
        DateTimeOffset? verifiedProcessStartedAtUtc = null
        , bool isPostAdoption = false
        , ImmutableDictionary<ProbeSourceKey, ProbeSourceBoundary>? unrealReadySources = null)
    {
        BindingSha256 = bindingSha256;
        Sources = sources;
        // When no separate set is given, the unreal-ready checks use the same boundaries as
        // Sources.
        UnrealReadySources = unrealReadySources ?? sources;
        VerifiedProcessStartedAtUtc = verifiedProcessStartedAtUtc;
        IsPostAdoption = isPostAdoption;
    }

    internal ImmutableArray<byte> BindingSha256 { get; }
    internal ImmutableDictionary<ProbeSourceKey, ProbeSourceBoundary> Sources { get; }
    internal ImmutableDictionary<ProbeSourceKey, ProbeSourceBoundary> UnrealReadySources { get; }
    internal DateTimeOffset? VerifiedProcessStartedAtUtc { get; private set; }
    internal bool IsPostAdoption { get; }
    internal object WorldLogScanGate { get; } = new();
    /// <summary>
    /// Guards StallDetector: one detector per boundary lifetime, created on the first sample.
    /// </summary>
    internal object StallGate { get; } = new();
    internal Peldedex.Core.Runtime.GameStallDetector? StallDetector { get; set; }
    /// <summary>
    /// Guarded by StallGate: per console stall rule, the queries without a usable answer since its
    /// probe first answered in this run; a rule is absent until then.
    /// </summary>
    internal Dictionary<string, long> ConsoleStallMisses { get; } = [];
    internal Dictionary<string, WorldLogScanState> WorldLogScans { get; } = [];
    internal Dictionary<ProbeSourceKey, UnrealReadyLogSourceState> UnrealReadyLogs { get; } = [];
    internal object LogReadGate { get; } = new();
    internal HashSet<ProbeSourceKey> IncompleteLogs { get; } = [];
    internal Dictionary<ProbeSourceKey, LogReadFingerprint> LogReads { get; } = [];
    internal Dictionary<ProbeSourceKey, GameAdapterV2ProbeEngine.NativeEventLogSourceState> NativeEventLogs { get; } = [];

    /// <summary>
    /// A null start is ignored, so callers without a verified start leave an earlier binding as it
    /// is. Binding the same instant twice succeeds, but a different instant throws, so one boundary
    /// never mixes two process runs. The lock on WorldLogScanGate makes the check and the set one
    /// step for code holding that gate.
    /// </summary>
    internal void BindVerifiedProcessStart(DateTimeOffset? startedAtUtc)
    {
        if (startedAtUtc is null)
        {
            return;
        }

        lock (WorldLogScanGate)
        {
            if (VerifiedProcessStartedAtUtc is { } existing
                && existing != startedAtUtc)
            {
                throw new InvalidDataException(
                    "The map observation boundary belongs to a different verified process run.");
            }

            VerifiedProcessStartedAtUtc = startedAtUtc;
        }
    }

    /// <summary>
    /// Accepts an identity only for a known key whose boundary state is Absent, and it must match
    /// any identity the boundary already carries. The first accepted identity per key is
    /// remembered. For example, binding A returns true, binding A again returns true, and binding B
    /// afterwards returns false.
    /// </summary>
    internal bool TryBindCreatedSource(
        ProbeSourceKey key,
        NativeProbeFileIdentity identity)
    {
        lock (_createdSourceGate)
        {
            if (!Sources.TryGetValue(key, out var source))
            {
                return false;
            }

            if (source.State != ProbeSourceBoundaryState.Absent)
            {
                return false;
            }

            if (source.Identity is { } boundIdentity
                && boundIdentity != identity)
            {
                return false;
            }

            if (_createdSourceIdentities.TryGetValue(key, out var existing))
            {
                return existing == identity;
            }

            _createdSourceIdentities.Add(key, identity);
            return true;
        }
    }
}

/// <summary>
/// Record struct equality compares both Kind and RelativePath, so a path seen under two kinds gives
/// two distinct keys.
/// </summary>
internal readonly record struct ProbeSourceKey(
    GameAdapterProbeSourceKind Kind,
    string RelativePath);

internal sealed record WorldLogScanState(
    NativeProbeFileIdentity Identity,
    long Offset,
    int HeadLength,
    ImmutableArray<byte> HeadSha256,
    ImmutableArray<byte> EndSha256,
    bool DiscardContinuation,
    string Value,
    int ReadyGeneration = 0);

internal sealed class UnrealReadyLogSourceState
{
    internal NativeProbeFileIdentity? Identity { get; set; }
    internal bool InitialResetUsed { get; set; }
    internal bool CurrentRunObserved { get; set; }
    internal bool Invalid { get; set; }
    internal int Generation { get; set; }
}

internal sealed record LogReadFingerprint(
    long Length,
    ImmutableArray<byte> HeadSha256,
    ImmutableArray<byte> EndSha256);

internal sealed record ProbeSourceBoundary(
    ProbeSourceBoundaryState State,
    NativeProbeFileIdentity? Identity,
    long Length,
    ImmutableArray<byte> BoundarySha256,
    ImmutableArray<byte> ContentSha256,
    bool EndedAtLineBoundary,
    DateTimeOffset? LastWriteAtUtc = null);
