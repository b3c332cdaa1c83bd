/*
 * Describes how to start a game: executable and working directory paths, window state, and an
 * ordered argument list.
 */
namespace Peldedex.Core.Packages;

public sealed record GameAdapterLaunchDefinition
{
    public required string ExecutableRelativePath { get; init; }

    public required string WorkingDirectoryRelativePath { get; init; }

    public GameAdapterWindowState WindowState { get; init; }

    public required IReadOnlyList<GameAdapterLaunchValue> Arguments { get; init; }
}
