/*
 * Immutable record of TCP console stop settings; the port id and commands are required.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.Packages;

public sealed record GameAdapterTcpConsoleStopDefinition
{
    public required string PortId { get; init; }
    public string? PasswordSettingId { get; init; }
    public required IReadOnlyList<string> Commands { get; init; }
    public GameAdapterLineEnding LineEnding { get; init; }
    public int ExitTimeoutSeconds { get; init; }
    /// <summary>
    /// A null password setting id is still written to JSON, but a null protocol is omitted.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterConsoleProtocol? Protocol { get; init; }
}
