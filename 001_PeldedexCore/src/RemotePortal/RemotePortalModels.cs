/*
 * Defines immutable records that together form the JSON status document of the remote portal.
 * RemotePortalSnapshot is the root, and it nests server, job, backup, performance, statistics,
 * schedule and port-test records. Most nested records send their JSON through
 * RemotePortalJsonConverter, each paired with its own patch type. Single members use dedicated
 * converters for percentages, second counts and IP addresses. The managed-ports converter at the
 * end adds two derived flags when writing and strips them again when reading.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Peldedex.Core.Ipc;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Core.RemotePortal;

using InstanceArtworkCatalog = IReadOnlyDictionary<string, string>;

/// <summary>
/// JSON for this record is handed to RemotePortalJsonConverter paired with RemotePortalServerPatch,
/// so the property attributes below take effect only as far as that converter honours them.
/// </summary>
[JsonConverter(typeof(RemotePortalJsonConverter<RemotePortalServerSnapshot, RemotePortalServerPatch>))]
public sealed record RemotePortalServerSnapshot
{
    [JsonPropertyName("InstanceName")]
    public string InstanceName { get; init; } = string.Empty;

    /// <summary>
    /// WhenWritingNull drops the key entirely while no signature is set, so readers must treat a
    /// missing ArtworkSignature as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("ArtworkSignature")]
    public string? ArtworkSignature { get; init; }

    [JsonPropertyName("PackageId")]
    public string PackageId { get; init; } = string.Empty;

    [JsonPropertyName("Name")]
    public string Name { get; init; } = string.Empty;

    [JsonPropertyName("ServerFile")]
    public string ServerFile { get; init; } = string.Empty;

    [JsonPropertyName("Directory")]
    public string Directory { get; init; } = string.Empty;

    [JsonPropertyName("Port")]
    public int Port { get; init; }

    /// <summary>
    /// Default query state when none is supplied: both flags false, the three numbers zero and an
    /// empty list.
    /// </summary>
    [JsonPropertyName("Query")]
    public RemotePortalQuerySnapshot Query { get; init; } = new(false, false, 0, 0, 0, []);

    [JsonPropertyName("Lifecycle")]
    public RemotePortalLifecycleSnapshot Lifecycle { get; init; } = new();

    /// <summary>
    /// Both port-test members, like Lifecycle, start as fresh instances, so an object built without
    /// them still holds non-null values.
    /// </summary>
    [JsonPropertyName("GeneralExternalPortTest")]
    public RemotePortalExternalPortTestSnapshot GeneralExternalPortTest { get; init; } = new();

    [JsonPropertyName("QueryExternalPortTest")]
    public RemotePortalExternalPortTestSnapshot QueryExternalPortTest { get; init; } = new();
}

/// <summary>
/// Uses the same generic converter as the server record, this time paired with
/// RemotePortalJobPatch.
/// </summary>
[JsonConverter(typeof(RemotePortalJsonConverter<RemotePortalJobSnapshot, RemotePortalJobPatch>))]
public sealed record RemotePortalJobSnapshot
{
    [JsonPropertyName("Name")]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// These optional fields are left out while null, so a job with none of them set writes only
    /// Name, Configured and Remaining.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("InstanceName")]
    public string? InstanceName { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("ArtworkSignature")]
    public string? ArtworkSignature { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("PackageId")]
    public string? PackageId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("ServerName")]
    public string? ServerName { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("Port")]
    public int? Port { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("QueryPort")]
    public int? QueryPort { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("Kind")]
    public string? Kind { get; init; }

    [JsonPropertyName("Configured")]
    public bool Configured { get; init; }

    /// <summary>
    /// Unlike InitialDelay and Interval, Remaining has no ignore condition, so an unset value is
    /// written as an explicit null rather than omitted.
    /// </summary>
    [JsonPropertyName("Remaining")]
    public TimeSpan? Remaining { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("InitialDelay")]
    public TimeSpan? InitialDelay { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("Interval")]
    public TimeSpan? Interval { get; init; }
}

[JsonConverter(typeof(RemotePortalJsonConverter<RemotePortalBackupCatalogSnapshot, RemotePortalBackupCatalogPatch>))]
public sealed record RemotePortalBackupCatalogSnapshot
{
    /// <summary>
    /// WhenWritingDefault skips GeneratedAt while it holds default(DateTimeOffset), so a catalog
    /// that was never stamped carries no GeneratedAt key.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [JsonPropertyName("GeneratedAt")]
    public DateTimeOffset GeneratedAt { get; init; }

    [JsonPropertyName("InstanceName")]
    public string InstanceName { get; init; } = string.Empty;

    /// <summary>
    /// Item and Error are each omitted when null; nothing here forces exactly one of them to be
    /// set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("Item")]
    public RemotePortalBackupItemSnapshot? Item { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("Error")]
    public string? Error { get; init; }
}

[JsonConverter(typeof(RemotePortalJsonConverter<RemotePortalBackupItemSnapshot, RemotePortalBackupItemPatch>))]
public sealed record RemotePortalBackupItemSnapshot
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("Id")]
    public string? Id { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("PackageFingerprint")]
    public string? PackageFingerprint { get; init; }

    /// <summary>
    /// A zero ChangeRevision, a default CreatedAt and a false IsBase are all omitted, so a reader
    /// cannot tell these default values from absent ones.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [JsonPropertyName("ChangeRevision")]
    public long ChangeRevision { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("Path")]
    public string? Path { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("DisplayName")]
    public string? DisplayName { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("Description")]
    public string? Description { get; init; }

    [JsonPropertyName("Type")]
    public string Type { get; init; } = string.Empty;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [JsonPropertyName("CreatedAt")]
    public DateTimeOffset CreatedAt { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("BaseId")]
    public string? BaseId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [JsonPropertyName("IsBase")]
    public bool IsBase { get; init; }
}

/// <summary>
/// Positional record: the property: target puts each JsonPropertyName on the generated property
/// rather than on the constructor parameter.
/// </summary>
public sealed record RemotePortalScheduleOverrideSnapshot(
    [property: JsonPropertyName("Active")] bool Active,
    [property: JsonPropertyName("AcceptedUntilUtc")] DateTimeOffset? AcceptedUntilUtc,
    [property: JsonPropertyName("RevertsAtUtc")] DateTimeOffset? RevertsAtUtc,
    [property: JsonPropertyName("RecurringForwardTimeActive")] bool RecurringForwardTimeActive,
    [property: JsonPropertyName("RecurringWindowEndUtc")] DateTimeOffset? RecurringWindowEndUtc);

/// <summary>
/// The nullable timestamps and blocker fields carry no ignore condition, so they are written as
/// null when absent.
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

[JsonConverter(typeof(RemotePortalJsonConverter<RemotePortalPerformanceSnapshot, RemotePortalPerformancePatch>))]
public sealed record RemotePortalPerformanceSnapshot
{
    /// <summary>
    /// WhenWritingDefault compares against default(string), which is null rather than the
    /// empty-string initializer, so an unset Scope is still written as "".
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    [JsonPropertyName("Scope")]
    public string Scope { get; init; } = string.Empty;

    /// <summary>
    /// The four percentage fields get their JSON form from
    /// RemotePortalNullableTotalRatioPercentageJsonConverter, while the byte-rate fields beside
    /// them carry no converter attribute.
    /// </summary>
    [JsonPropertyName("Cpu")]
    [JsonConverter(typeof(RemotePortalNullableTotalRatioPercentageJsonConverter))]
    public double? Cpu { get; init; }

    [JsonPropertyName("Disk")]
    [JsonConverter(typeof(RemotePortalNullableTotalRatioPercentageJsonConverter))]
    public double? Disk { get; init; }

    [JsonPropertyName("Ram")]
    [JsonConverter(typeof(RemotePortalNullableTotalRatioPercentageJsonConverter))]
    public double? Ram { get; init; }

    [JsonPropertyName("DiskReadBytesPerSecond")]
    public long? DiskReadBytesPerSecond { get; init; }

    [JsonPropertyName("DiskWriteBytesPerSecond")]
    public long? DiskWriteBytesPerSecond { get; init; }

    [JsonPropertyName("Network")]
    [JsonConverter(typeof(RemotePortalNullableTotalRatioPercentageJsonConverter))]
    public double? Network { get; init; }

    [JsonPropertyName("NetworkUploadBytesPerSecond")]
    public long? NetworkUploadBytesPerSecond { get; init; }

    [JsonPropertyName("NetworkDownloadBytesPerSecond")]
    public long? NetworkDownloadBytesPerSecond { get; init; }
}

[JsonConverter(typeof(RemotePortalJsonConverter<RemotePortalStatisticsSnapshot, RemotePortalStatisticsPatch>))]
public sealed record RemotePortalStatisticsSnapshot
{
    /// <summary>
    /// The JSON key ends in Seconds while the property is a TimeSpan;
    /// RemotePortalTotalSecondsJsonConverter converts between the two, as it does for
    /// MostUsedServerTotalSessionSpan.
    /// </summary>
    [JsonPropertyName("ManagerRunningSpanSeconds")]
    [JsonConverter(typeof(RemotePortalTotalSecondsJsonConverter))]
    public TimeSpan ManagerRunningSpan { get; init; }

    [JsonPropertyName("MostUsedServerInstance")]
    public string? MostUsedServerInstance { get; init; }

    [JsonPropertyName("MostUsedServerTotalSessionSpanSeconds")]
    [JsonConverter(typeof(RemotePortalTotalSecondsJsonConverter))]
    public TimeSpan MostUsedServerTotalSessionSpan { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a statistics object without samples still exposes a non-null
    /// Timeline.
    /// </summary>
    [JsonPropertyName("Timeline")]
    public IReadOnlyList<RemotePortalManagerStatisticsPointSnapshot> Timeline { get; init; } = [];
}

public sealed record RemotePortalManagerStatisticsPointSnapshot(
    [property: JsonPropertyName("Timestamp")] DateTimeOffset Timestamp,
    [property: JsonPropertyName("OnlinePlayers")] int OnlinePlayers,
    [property: JsonPropertyName("RunningServers")] int RunningServers);

[JsonConverter(typeof(RemotePortalJsonConverter<RemotePortalExternalPortTestResultSnapshot, RemotePortalExternalPortTestResultPatch>))]
public sealed record RemotePortalExternalPortTestResultSnapshot
{
    [JsonPropertyName("Status")]
    public string Status { get; init; } = string.Empty;

    [JsonPropertyName("CheckedAt")]
    public DateTimeOffset CheckedAt { get; init; }

    [JsonPropertyName("RouterPublicAddress")]
    public string? RouterPublicAddress { get; init; }

    /// <summary>
    /// IPAddress has no built-in System.Text.Json converter, so both router addresses go through
    /// RemotePortalIpAddressJsonConverter.
    /// </summary>
    [JsonPropertyName("RouterPublicIpv4")]
    [JsonConverter(typeof(RemotePortalIpAddressJsonConverter))]
    public IPAddress? RouterPublicIpv4 { get; init; }

    [JsonPropertyName("RouterPublicIpv6")]
    [JsonConverter(typeof(RemotePortalIpAddressJsonConverter))]
    public IPAddress? RouterPublicIpv6 { get; init; }

    [JsonPropertyName("Protocol")]
    public string? Protocol { get; init; }

    [JsonPropertyName("Port")]
    public int? Port { get; init; }

    [JsonPropertyName("Method")]
    public string? Method { get; init; }

    /// <summary>
    /// OpenConfidence and Diagnostics are omitted when null, whereas the other nullable fields of
    /// this record are written as explicit nulls.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("OpenConfidence")]
    public string? OpenConfidence { get; init; }

    [JsonPropertyName("Message")]
    public string? Message { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonPropertyName("Diagnostics")]
    public IReadOnlyList<string>? Diagnostics { get; init; }

    [JsonPropertyName("OpenedByUpnp")]
    public bool OpenedByUpnp { get; init; }
}

/// <summary>
/// Root record; unlike most nested records it carries no type-level converter attribute.
/// </summary>
public sealed record RemotePortalSnapshot
{
    [JsonPropertyName("GeneratedAt")]
    public DateTimeOffset GeneratedAt { get; init; }

    [JsonPropertyName("ComputerName")]
    public string ComputerName { get; init; } = string.Empty;

    [JsonPropertyName("LanIpv4")]
    public string LanIpv4 { get; init; }

    [JsonPropertyName("ManagerVersion")]
    public string ManagerVersion { get; init; } = string.Empty;

    [JsonPropertyName("DailyStart")]
    public string DailyStart { get; init; } = string.Empty;

    [JsonPropertyName("DailyEnd")]
    public string DailyEnd { get; init; } = string.Empty;

    /// <summary>
    /// With nothing supplied, the schedule defaults to all day with WakeMode "ExternalWakeOnLan",
    /// and DailyStart and DailyEnd stay empty strings.
    /// </summary>
    [JsonPropertyName("AllDay")]
    public bool AllDay { get; init; } = true;

    [JsonPropertyName("WakeMode")]
    public string WakeMode { get; init; } = "ExternalWakeOnLan";

    /// <summary>
    /// The default override is inactive, has no timestamps and has the recurring flag off.
    /// </summary>
    [JsonPropertyName("ScheduleOverride")]
    public RemotePortalScheduleOverrideSnapshot ScheduleOverride { get; init; } = new(false, null, null, false, null);

    /// <summary>
    /// EmptySleep is omitted when null, whereas Performance and Statistics below have no ignore
    /// condition and are written as null.
    /// </summary>
    [JsonPropertyName("EmptySleep")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RemotePortalEmptySleepSnapshot? EmptySleep { get; init; }

    [JsonPropertyName("Servers")]
    public IReadOnlyList<RemotePortalServerSnapshot> Servers { get; init; } = [];

    [JsonPropertyName("Jobs")]
    public IReadOnlyList<RemotePortalJobSnapshot> Jobs { get; init; } = [];

    [JsonPropertyName("Performance")]
    public RemotePortalPerformanceSnapshot? Performance { get; init; }

    [JsonPropertyName("Statistics")]
    public RemotePortalStatisticsSnapshot? Statistics { get; init; }

    /// <summary>
    /// In an object built in code, the default empty dictionary compares instance keys ordinally,
    /// so names that differ only in case are separate entries.
    /// </summary>
    [JsonPropertyName("Backups")]
    public IReadOnlyDictionary<string, RemotePortalBackupCatalogSnapshot> Backups { get; init; } =
        new Dictionary<string, RemotePortalBackupCatalogSnapshot>(StringComparer.Ordinal);

    [JsonPropertyName("ExternalPortTests")]
    public IReadOnlyList<ServerExternalPortTestStatus> ExternalPortTests { get; init; } = [];

    /// <summary>
    /// Goes through RemotePortalManagedPortsJsonConverter, which adds derived flags on write and
    /// strips them on read.
    /// </summary>
    [JsonPropertyName("ManagedPorts")]
    [JsonConverter(typeof(RemotePortalManagedPortsJsonConverter))]
    public ManagedPortsStatus? ManagedPorts { get; init; }

    /// <summary>
    /// The InstanceArtworkCatalog alias stands for IReadOnlyDictionary&lt;string, string&gt;; the
    /// whole map is omitted when null.
    /// </summary>
    [JsonPropertyName("PackageArtwork")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public InstanceArtworkCatalog? PackageArtwork { get; init; }

    [JsonPropertyName("UiLanguage")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UiLanguage { get; init; }

    [JsonPropertyName("Translations")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyDictionary<string, string>? Translations { get; init; }
}

/// <summary>
/// Converts ManagedPortsStatus by letting the serializer handle the type itself and then editing
/// the resulting JSON object.
/// </summary>
public sealed class RemotePortalManagedPortsJsonConverter : JsonConverter<ManagedPortsStatus>
{
    public override ManagedPortsStatus? Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // Parsing into a JsonNode consumes the whole value from the reader, as a converter's Read
        // must; an array, string or number is rejected with JsonException.
        if (JsonNode.Parse(ref reader) is not JsonObject node)
        {
            throw new JsonException("Managed Ports must be an object.");
        }

        // The derived keys are removed before deserializing so they never reach
        // ManagedPortsStatus, which means a round trip discards them and the next write recomputes
        // them.
        node.Remove("Enabled");
        node.Remove("RouterReachable");
        // The trimmed object is deserialized with the caller's options, so the same naming and
        // converter settings apply.
        return JsonSerializer.Deserialize<ManagedPortsStatus>(node, options);
    }

    public override void Write(
        Utf8JsonWriter writer,
        ManagedPortsStatus value,
        JsonSerializerOptions options)
    {
        // Serializing to a node first makes room to add keys; a result that is not a JSON object
        // raises JsonException instead of writing malformed output.
        var node = JsonSerializer.SerializeToNode(value, options) as JsonObject
            ?? throw new JsonException("Managed Ports did not serialize as an object.");
        // Indexer assignment adds the key or replaces one of the same name. For example,
        // Configuration.Enabled true with IsReachable false yields "Enabled": true and
        // "RouterReachable": false next to the serialized fields.
        node["Enabled"] = value.Configuration.Enabled;
        node["RouterReachable"] = value.IsReachable;
        // Writes the edited object as the property's value in place of the plain serialization.
        node.WriteTo(writer, options);
    }
}
