/*
 * Immutable record for an HTTP stop request, with its port id and path required.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.Packages;

public sealed record GameAdapterHttpStopDefinition
{
    public required string PortId { get; init; }
    public required string Path { get; init; }
    public int ExitTimeoutSeconds { get; init; }
    /// <summary>
    /// Each optional field from here down is omitted from written JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? UserName { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? PasswordSettingId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SavePath { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? JsonBody { get; init; }
}
