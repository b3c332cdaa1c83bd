/*
 * Holds, as immutable init-only settings, how a router package's port forward table is described:
 * the table, its field names, protocol mappings and optional flags. Table, Fields and Protocols
 * are required, so construction or JSON deserialization fails without them. The rest default to
 * empty dictionaries, false, null or the shown strings.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.ManagedPorts;

public sealed record RouterPackageForwardTable
{
    public required RouterPackageTable Table { get; init; }
    public required RouterPackageForwardFields Fields { get; init; }
    public required IReadOnlyDictionary<string, string> Protocols { get; init; }
    public IReadOnlyDictionary<string, string> EnabledValues { get; init; } = new Dictionary<string, string>();
    public string RangeSeparator { get; init; } = "-";
    public string RangeInternalPort { get; init; } = "Start";
    public bool OnePortPerRow { get; init; }
    /// <summary>
    /// System.Text.Json leaves UniqueNames out of written JSON while it is false, its default.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool UniqueNames { get; init; }
    public string? ProtocolNumberField { get; init; }
    public IReadOnlyDictionary<string, string> ProtocolNumbers { get; init; } = new Dictionary<string, string>();
    public bool PercentEncodedNames { get; init; }
    public bool OwnRowsOnly { get; init; }
    public string? VolatileField { get; init; }
    /// <summary>
    /// Dictionary-of-lists members that are not supplied start empty rather than null.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> KeepUnless { get; init; }
        = new Dictionary<string, IReadOnlyList<string>>();
    public string? SinglePortEnd { get; init; }
    public IReadOnlyDictionary<string, IReadOnlyList<string>> SystemRows { get; init; }
        = new Dictionary<string, IReadOnlyList<string>>();
    public bool EnabledWhenUnset { get; init; }
    public IReadOnlyDictionary<string, IReadOnlyList<string>> DisabledWhen { get; init; }
        = new Dictionary<string, IReadOnlyList<string>>();
    public bool UnreadableRowsLeftOut { get; init; }
    public RouterPackageRequirement? AddRequires { get; init; }
}
