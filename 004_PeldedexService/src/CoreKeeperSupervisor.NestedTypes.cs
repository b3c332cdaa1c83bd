/*
 * Holds the supervisor's nested helper types. A lease decrements the owner's pending operator
 * lifecycle command counter at most once when disposed. Two immutable records capture a run-log
 * read position and a CPU time sample. Two mutable classes keep per-game player activity state
 * parsed from logs, and one of them carries its own single-holder gate.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Peldedex.Core.Cli;
using Peldedex.Core.Catalog;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Logging;
using Peldedex.Core.Management;
using Peldedex.Core.Performance;
using Peldedex.Core.Runtime;
using Peldedex.Core.Packages;
using Peldedex.Core.Secrets;
using Peldedex.Discord;
using SystemPath = System.IO.Path;

namespace Peldedex.Service;

internal sealed partial class CoreKeeperSupervisor : IAsyncDisposable
{
    private sealed partial class OperatorLifecycleCommandLease : IDisposable
    {
        public OperatorLifecycleCommandLease(CoreKeeperSupervisor owner) { _owner = owner; }
        public void Dispose()
        {
            // Swapping the owner to null atomically means only the first Dispose call sees a
            // non-null owner, so repeated or concurrent disposes decrement the counter once.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is not null) Interlocked.Decrement(ref owner._pendingOperatorLifecycleCommands);
        }
    }

    /// <summary>
    /// Equality on this record compares BoundaryFingerprintSha256 by array reference, not by
    /// content, so two cursors with equal hash bytes in different arrays are unequal.
    /// </summary>
    private sealed record RunLogCursor(
        long Offset,
        DateTime LastWriteTimeUtc,
        bool KnownRunBoundary,
        bool CanRecoverUpdateHandoffReadiness,
        int BoundaryFingerprintLength,
        byte[] BoundaryFingerprintSha256);

    private sealed record CpuSample(DateTimeOffset SampledAtUtc, TimeSpan TotalProcessorTime);

    /// <summary>
    /// Every collection here uses ordinal ignore-case comparison, so keys differing only in letter
    /// case map to the same entry.
    /// </summary>
    internal sealed class WindRosePlayerLogState
    {
        internal bool Overflowed;
        internal Dictionary<string, string> SessionToAccount { get; } = new(StringComparer.OrdinalIgnoreCase);
        internal HashSet<string> Reservations { get; } = new(StringComparer.OrdinalIgnoreCase);
        internal HashSet<string> Logins { get; } = new(StringComparer.OrdinalIgnoreCase);
        internal HashSet<string> Ready { get; } = new(StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, string> Candidates { get; } = new(StringComparer.OrdinalIgnoreCase);
        internal Dictionary<string, string> Online { get; } = new(StringComparer.OrdinalIgnoreCase);
        internal Queue<PlayerActivityEvent> Recent { get; } = new();
    }

    private sealed class IcarusPlayerActivityLogState
    {
        public bool Initialized { get; private set; }

        public bool Overflowed { get; set; }

        public long Offset { get; set; }

        public DateTime FileCreationTimeUtc { get; private set; }

        /// <summary>
        /// The initial and maximum count of 1 allow a single holder at a time.
        /// </summary>
        public SemaphoreSlim Gate { get; } = new(1, 1);

        /// <summary>
        /// Unlike the WindRose state, keys here are case-sensitive.
        /// </summary>
        public Dictionary<string, string> Online { get; } = new(StringComparer.Ordinal);

        public Queue<PlayerActivityEvent> Recent { get; } = new();

        public string PendingText { get; set; } = string.Empty;

        /// <summary>
        /// Gate is left untouched, so a caller holding the gate keeps it across a reset.
        /// </summary>
        public void Reset(DateTime fileCreationTimeUtc)
        {
            Online.Clear();
            Recent.Clear();
            Overflowed = false;
            Offset = 0;
            PendingText = string.Empty;
            FileCreationTimeUtc = fileCreationTimeUtc;
            Initialized = true;
        }
    }
}
