using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Peldedex.Core.Ipc;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Core.RemotePortal;

/// <summary>
/// Immutable snapshot of host state for the remote status page. Every JSON name is pinned
/// explicitly, so renaming a C# property leaves the wire format unchanged.
/// </summary>
public sealed record RemotePortalSnapshot
{
    [JsonPropertyName("GeneratedAt")]
    public DateTimeOffset GeneratedAt { get; init; }

    [JsonPropertyName("ComputerName")]
    public string ComputerName { get; init; } = string.Empty;

    [JsonPropertyName("LanIpv4")]
    public string? LanIpv4 { get; init; }

    [JsonPropertyName("ManagerVersion")]
    public string ManagerVersion { get; init; } = string.Empty;

    [JsonPropertyName("DailyStart")]
    public string DailyStart { get; init; } = string.Empty;

    [JsonPropertyName("DailyEnd")]
    public string DailyEnd { get; init; } = string.Empty;

    /// <summary>
    /// Defaults to true, so a snapshot built without schedule data reports an always-on host, and
    /// DailyStart and DailyEnd stay empty.
    /// </summary>
    [JsonPropertyName("AllDay")]
    public bool AllDay { get; init; } = true;

    [JsonPropertyName("WakeMode")]
    public string WakeMode { get; init; } = "ExternalWakeOnLan";

    [JsonPropertyName("ScheduleOverride")]
    public RemotePortalScheduleOverrideSnapshot ScheduleOverride { get; init; } = new(false);

    [JsonPropertyName("Servers")]
    public IReadOnlyList<RemotePortalServerSnapshot> Servers { get; init; } = Array.Empty<RemotePortalServerSnapshot>();

    [JsonPropertyName("Jobs")]
    public IReadOnlyList<RemotePortalJobSnapshot> Jobs { get; init; } = Array.Empty<RemotePortalJobSnapshot>();

    /// <summary>
    /// Null means no performance data was included in this snapshot.
    /// </summary>
    [JsonPropertyName("Performance")]
    public RemotePortalPerformanceSnapshot? Performance { get; init; }

    [JsonPropertyName("Statistics")]
    public RemotePortalStatisticsSnapshot? Statistics { get; init; }

    [JsonPropertyName("Backups")]
    public IReadOnlyDictionary<string, RemotePortalBackupCatalogSnapshot> Backups { get; init; } =
        new Dictionary<string, RemotePortalBackupCatalogSnapshot>(StringComparer.Ordinal);

    [JsonPropertyName("ExternalPortTests")]
    public IReadOnlyList<ServerExternalPortTestStatus> ExternalPortTests { get; init; } =
        Array.Empty<ServerExternalPortTestStatus>();

    [JsonPropertyName("ManagedPorts")]
    public ManagedPortsStatus? ManagedPorts { get; init; }
}
