/*
 * Holds the managed-port settings as a record that System.Text.Json can read and write. Unset
 * properties take the initializer values: schema version 3, disabled, user name "admin", Auto
 * selection mode and empty driver ids. A separate record describes a router driver's name and
 * whether it was detected and is writable.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.ManagedPorts;

public sealed record ManagedPortsConfiguration
{
    public int SchemaVersion { get; init; } = 3;
    public bool Enabled { get; init; } = false;

    public string RouterAddress { get; init; } = string.Empty;
    public string RouterUserName { get; init; } = "admin";

    public string LastMatchedRouterDriverId { get; init; } = string.Empty;

    /// <summary>
    /// The Auto default is left out when written and restored on read.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ManagedPortsRouterSelectionMode RouterSelectionMode { get; init; } = ManagedPortsRouterSelectionMode.Auto;

    /// <summary>
    /// When null, this property is left out of the written JSON, and it reads back as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ManualRouterDriverId { get; init; }

    public string ReportedWrongRouterDriverId { get; init; } = string.Empty;
    public string AllowedUntestedRouterPackageId { get; init; } = string.Empty;
}

public sealed partial record ManagedPortsRouterIdentity(
    string DriverId,
    string DisplayName,
    bool IsDetected,
    bool IsWritable,
    string Detail);
