/*
 * Declares immutable records holding a router package profile's field names for port forwards and
 * its description of a DHCP reservation table, with System.Text.Json attributes deciding which
 * optional members are written.
 */
namespace Peldedex.Core.ManagedPorts;

using System.Collections.Generic;
using System.Text.Json.Serialization;

/// <summary>
/// Name, Protocol and Target are required, so they must be set at construction; the other members
/// may stay null.
/// </summary>
public sealed record RouterPackageForwardFields
{
    public required string Name { get; init; }
    public required string Protocol { get; init; }
    public required string Target { get; init; }
    public string? Enabled { get; init; }
    public string? Ports { get; init; }
    public string? ExternalStart { get; init; }
    public string? ExternalEnd { get; init; }
    public string? InternalPort { get; init; }
    public string? InternalStart { get; init; }
    public string? InternalEnd { get; init; }
}

public sealed record RouterPackageReservationTable
{
    public required RouterPackageTable Table { get; init; }
    public required string NameField { get; init; }
    public required string HardwareAddressField { get; init; }
    public required string Ipv4Field { get; init; }
    public RouterPackageRequest? DhcpRead { get; init; }
    public string? DhcpEnabledPath { get; init; }
    public string? DhcpEnabledValue { get; init; }
    public RouterPackageServingServer? ServingServer { get; init; }
    /// <summary>
    /// A null ServingRoutine, ServingField or HostNameField is left out of serialized JSON rather
    /// than written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public RouterPackageServingRoutine? ServingRoutine { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ServingField { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? HostNameField { get; init; }
    /// <summary>
    /// NameStyle and NameMaxLength are left out when they hold their default, so a length of zero
    /// or the enum's zero member never appears in the output.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public RouterPackageReservationNameStyle NameStyle { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int NameMaxLength { get; init; }
    /// <summary>
    /// Collections start empty, so readers can enumerate them unset without a null check.
    /// </summary>
    public IReadOnlyList<string> IdentityFields { get; init; } = [];
    public IReadOnlyDictionary<string, IReadOnlyList<string>> ActiveRows { get; init; } =
        new Dictionary<string, IReadOnlyList<string>>();
    public bool DhcpOnWhenUnset { get; init; }
    /// <summary>
    /// Defaults to a colon when the profile gives none.
    /// </summary>
    public string HardwareAddressSeparator { get; init; } = ":";
    public bool ClientRows { get; init; }
    public RouterPackageRequest Update { get; init; } = null!;
    public string? ReservedField { get; init; }
    public string? ReservedValue { get; init; }
    public string? UnreservedValue { get; init; }
}
