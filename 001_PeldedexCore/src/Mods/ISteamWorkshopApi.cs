/*
 * Contract for Steam Workshop lookups: fetch items for a set of ids, or the id list of one
 * collection.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Peldedex.Core.Mods;

public interface ISteamWorkshopApi
{
    Task<IReadOnlyList<SteamWorkshopItem>> GetItemsAsync(
        IReadOnlyCollection<string> ids,
        CancellationToken cancellationToken);

    Task<IReadOnlyList<string>> GetCollectionAsync(
        string collectionId,
        CancellationToken cancellationToken);
}
