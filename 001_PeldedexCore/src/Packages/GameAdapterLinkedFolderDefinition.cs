/*
 * Immutable record pairing a folder id with a path relative to the game and one relative to data.
 */
namespace Peldedex.Core.Packages;

public sealed record GameAdapterLinkedFolderDefinition
{
    public required string Id { get; init; }

    /// <summary>
    /// Unlike the other members, Base is not required, so an initializer may omit it.
    /// </summary>
    public GameAdapterClientSaveBase Base { get; init; }

    public required string GameRelativePath { get; init; }

    public required string DataRelativePath { get; init; }
}
