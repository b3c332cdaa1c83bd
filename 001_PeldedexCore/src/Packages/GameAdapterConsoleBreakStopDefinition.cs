/*
 * Immutable record holding the settings for a console-break stop.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.Packages;

public sealed record GameAdapterConsoleBreakStopDefinition
{
    public int ExitTimeoutSeconds { get; init; }

    /// <summary>
    /// False, the default, is left out of written JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool GameOwnsConsole { get; init; }
}
