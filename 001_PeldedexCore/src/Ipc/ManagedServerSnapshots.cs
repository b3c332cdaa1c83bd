using Peldedex.Core.Runtime;

namespace Peldedex.Core.Ipc;

/// <summary>Live performance data captured for one managed-plane server.</summary>
/// <param name="SampledAtUtc">UTC timestamp of the sample.</param>
/// <param name="State">Runtime state at sample time.</param>
/// <param name="ProcessId">Operating-system process identifier.</param>
/// <param name="CpuPercent">Normalized near-real-time CPU percentage. <see langword="null" /> means unavailable.</param>
/// <param name="WorkingSetBytes">Resident memory bytes. <see langword="null" /> means unavailable.</param>
/// <param name="ThreadCount">Operating-system thread count. <see langword="null" /> means unavailable.</param>
/// <param name="Uptime">Elapsed process or managed-session time. <see langword="null" /> means unavailable.</param>
/// <param name="OnlinePlayers">Reliable online count. <see langword="null" /> intentionally means unavailable.</param>
/// <param name="PlayersReliable">Whether <paramref name="OnlinePlayers" /> is a game-plane count.</param>
public sealed record ServerPerformanceSample(DateTimeOffset SampledAtUtc, ServerState State, int? ProcessId, double? CpuPercent, long? WorkingSetBytes, int? ThreadCount, TimeSpan? Uptime, int? OnlinePlayers, bool PlayersReliable);

/// <summary>Current metrics plus the last in-memory metric window for one server profile.</summary>
/// <param name="ProfileId">Profile identifier.</param>
/// <param name="DisplayName">Operator-facing profile name.</param>
/// <param name="PackageId">Package identifier when known.</param>
/// <param name="WorldName">World name when known.</param>
/// <param name="ConnectionIdentifier">Configured external connection identifier.</param>
/// <param name="ConnectionIdentifierLabel">Operator-facing meaning of <paramref name="ConnectionIdentifier" />.</param>
/// <param name="Current">Latest sample.</param>
/// <param name="History">Retained sample window, including the current point.</param>
public sealed record ServerPerformanceSnapshot(Guid ProfileId, string DisplayName, string PackageId, string WorldName, string ConnectionIdentifier, string ConnectionIdentifierLabel, ServerPerformanceSample Current, IReadOnlyList<ServerPerformanceSample> History)
{
    /// <summary>Accent color for the server, neutral by default.</summary>
    public string AccentColor { get; init; } = "#8292ad";

    /// <summary>Display name of the server's game package.</summary>
    public string PackageDisplayName { get; init; } = string.Empty;
}

/// <summary>One process row from the local host process list.</summary>
/// <param name="ProcessId">Operating-system process identifier.</param>
/// <param name="ProcessName">Process name.</param>
/// <param name="CpuPercent">Normalized CPU percentage when sampleable.</param>
/// <param name="WorkingSetBytes">Resident memory bytes.</param>
/// <param name="ThreadCount">Thread count when accessible.</param>
/// <param name="IsManagedServer">Whether Peldedex manages a server for this process.</param>
/// <param name="ProfileId">Matching managed profile identifier when Peldedex manages the process.</param>
public sealed record TopProcessSnapshot(int ProcessId, string ProcessName, double? CpuPercent, long WorkingSetBytes, int? ThreadCount, bool IsManagedServer, Guid? ProfileId);

/// <summary>One drive exposed by the operating system.</summary>
/// <param name="Name">Drive root name.</param>
/// <param name="DriveType">Device class.</param>
/// <param name="IsReady">Whether the drive is ready and queryable.</param>
/// <param name="FileSystem">File-system name when ready.</param>
/// <param name="TotalBytes">Total capacity when ready.</param>
/// <param name="AvailableBytes">Available capacity for the current process when ready.</param>
public sealed record StorageVolumeSnapshot(string Name, string DriveType, bool IsReady, string FileSystem, long? TotalBytes, long? AvailableBytes);
