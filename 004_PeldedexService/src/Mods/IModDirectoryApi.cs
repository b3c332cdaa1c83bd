using Peldedex.Core.Mods;

namespace Peldedex.Service.Mods;

/// <summary>
/// Peldedex's own mod directory: popular lists and search over Steam Workshop and CurseForge
/// items, with the Workshop items each one requires.
/// </summary>
internal interface IModDirectoryApi
{
    Task<IReadOnlyList<ModDirectoryItem>> ListWorkshopAsync(
        long appId, string query, ModSearchSort sort, CancellationToken cancellationToken);

    Task<IReadOnlyList<ModDirectoryItem>> ListWorkshopTaggedAsync(
        long appId, string query, ModSearchSort sort, IReadOnlyList<string> tags, CancellationToken cancellationToken);

    Task<IReadOnlyList<ModDirectoryItem>> GetWorkshopItemsAsync(
        long appId, IReadOnlyList<string> ids, CancellationToken cancellationToken);

    Task<IReadOnlyList<ModDirectoryItem>> ListCurseForgeAsync(
        string query, ModSearchSort sort, CancellationToken cancellationToken);

    Task<IReadOnlyList<ModDirectoryItem>> GetCurseForgeItemsAsync(
        IReadOnlyList<string> ids, CancellationToken cancellationToken);
}

/// <summary>One item the mod directory lists.</summary>
internal sealed record ModDirectoryItem(
    string Id,
    string Title,
    string Summary,
    long Popularity,
    long? AppId,
    DateTimeOffset? UpdatedAtUtc,
    IReadOnlyList<string> RequiredIds,
    bool? Crossplay);
