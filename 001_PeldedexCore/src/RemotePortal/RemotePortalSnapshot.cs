/*
 * A single record that gathers a host's state for the remote portal into one JSON document:
 * machine identity, daily schedule and wake mode, an optional empty-sleep countdown, servers,
 * jobs, performance, statistics, backup catalogs by key, external port tests, managed ports and UI
 * text. Init-only properties with defaults let a builder set only what it knows. Lists and
 * dictionaries that are left unset serialize as empty collections rather than null. Four optional
 * members are left out of the output when null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Peldedex.Core.Ipc;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Core.RemotePortal;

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
    /// With nothing set, the snapshot reads as all-day with empty DailyStart and DailyEnd strings.
    /// </summary>
    [JsonPropertyName("AllDay")]
    public bool AllDay { get; init; } = true;

    /// <summary>
    /// The wake mode is carried as text, and this default applies whenever a builder does not set
    /// it.
    /// </summary>
    [JsonPropertyName("WakeMode")]
    public string WakeMode { get; init; } = "ExternalWakeOnLan";

    /// <summary>
    /// Defaults to an override built with false, so the key is present and non-null unless a caller
    /// assigns null.
    /// </summary>
    [JsonPropertyName("ScheduleOverride")]
    public RemotePortalScheduleOverrideSnapshot ScheduleOverride { get; init; } = new(false);

    /// <summary>
    /// Omitted from JSON when null, so consumers see no EmptySleep key at all rather than a null
    /// value.
    /// </summary>
    [JsonPropertyName("EmptySleep")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RemotePortalEmptySleepSnapshot? EmptySleep { get; init; }

    [JsonPropertyName("Servers")]
    public IReadOnlyList<RemotePortalServerSnapshot> Servers { get; init; } = Array.Empty<RemotePortalServerSnapshot>();

    [JsonPropertyName("Jobs")]
    public IReadOnlyList<RemotePortalJobSnapshot> Jobs { get; init; } = Array.Empty<RemotePortalJobSnapshot>();

    [JsonPropertyName("Performance")]
    public RemotePortalPerformanceSnapshot? Performance { get; init; }

    [JsonPropertyName("Statistics")]
    public RemotePortalStatisticsSnapshot? Statistics { get; init; }

    /// <summary>
    /// The default empty dictionary compares keys ordinally, so lookups by key are case-sensitive.
    /// </summary>
    [JsonPropertyName("Backups")]
    public IReadOnlyDictionary<string, RemotePortalBackupCatalogSnapshot> Backups { get; init; } =
        new Dictionary<string, RemotePortalBackupCatalogSnapshot>(StringComparer.Ordinal);

    [JsonPropertyName("ExternalPortTests")]
    public IReadOnlyList<ServerExternalPortTestStatus> ExternalPortTests { get; init; } =
        Array.Empty<ServerExternalPortTestStatus>();

    /// <summary>
    /// Unlike the members marked WhenWritingNull, this is written as an explicit null when unset.
    /// </summary>
    [JsonPropertyName("ManagedPorts")]
    public ManagedPortsStatus? ManagedPorts { get; init; }

    /// <summary>
    /// PackageArtwork, UiLanguage and Translations are all dropped from output when null, which
    /// keeps payloads without them smaller.
    /// </summary>
    [JsonPropertyName("PackageArtwork")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, string>? PackageArtwork { get; init; }

    [JsonPropertyName("UiLanguage")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UiLanguage { get; init; }

    [JsonPropertyName("Translations")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, string>? Translations { get; init; }
}

/// <summary>
/// The three timestamps are nullable, and only those that are set carry a value in JSON.
/// DelayMinutes is a whole number of minutes.
/// </summary>
public sealed record RemotePortalEmptySleepSnapshot(
    [property: JsonPropertyName("Phase")] string Phase,
    [property: JsonPropertyName("DelayMinutes")] int DelayMinutes,
    [property: JsonPropertyName("SleepAtUtc")] DateTimeOffset? SleepAtUtc,
    [property: JsonPropertyName("CountdownStartedUtc")] DateTimeOffset? CountdownStartedUtc,
    [property: JsonPropertyName("Blocker")] string? Blocker,
    [property: JsonPropertyName("BlockerSubject")] string? BlockerSubject,
    [property: JsonPropertyName("LastPlayerLeftUtc")] DateTimeOffset? LastPlayerLeftUtc,
    [property: JsonPropertyName("WaitingForFirstPlayer")] bool WaitingForFirstPlayer);
