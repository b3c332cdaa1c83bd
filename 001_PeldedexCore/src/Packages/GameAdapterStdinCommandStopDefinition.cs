/*
 * Immutable record of stdin commands, their line ending and an exit timeout.
 */
namespace Peldedex.Core.Packages;

public sealed record GameAdapterStdinCommandStopDefinition
{
    public required IReadOnlyList<string> Commands { get; init; }
    public GameAdapterLineEnding LineEnding { get; init; }
    public int ExitTimeoutSeconds { get; init; }
}
