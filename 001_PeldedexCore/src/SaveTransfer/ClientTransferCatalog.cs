using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldedex.Core.Packages;

namespace Peldedex.Core.SaveTransfer;

/// <summary>
/// The external catalog: every game Peldedex can move a player's save for,
/// without installing that game's code. Data, not source.
/// </summary>
public sealed record ClientTransferCatalogEntry(
    string PackageId,
    string DisplayName,
    string PackageVersion,
    GameAdapterClientTransferDefinition ClientTransfer);

public sealed record ClientTransferCatalogDocument(
    int Format,
    IReadOnlyList<ClientTransferCatalogEntry> Games);

public static class ClientTransferCatalog
{
    public const string ResourceName =
        "Peldedex.Core.SaveTransfer.client-transfer-catalog.json";

    /// <summary>
    /// Lazy loads the catalog once, on first use; with this constructor a load failure is cached,
    /// so every later access rethrows it.
    /// </summary>
    private static readonly Lazy<IReadOnlyList<ClientTransferDeclaration>> BuiltIn =
        new(LoadBuiltIn);

    /// <summary>The catalog shipped inside Peldedex itself.</summary>
    public static IReadOnlyList<ClientTransferDeclaration> Games => BuiltIn.Value;

    public static ClientTransferDeclaration? Find(string packageId)
    {
        // Ordinal and case-sensitive; null when no game matches.
        return Games.FirstOrDefault(game =>
            string.Equals(game.PackageId, packageId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Without case-insensitive matching, JSON keys must match the record property names exactly,
    /// and enums are read from their names.
    /// </summary>
    public static JsonSerializerOptions CatalogOptions { get; } = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        PropertyNameCaseInsensitive = false,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>
    /// Reads a catalog document. Unknown fields are refused, not ignored: a
    /// catalog you cannot fully read is not a catalog to trust, because a
    /// field this code does not understand is how a future catalog would
    /// quietly change what gets transferred.
    /// </summary>
    public static IReadOnlyList<ClientTransferDeclaration> Parse(string json)
    {
        var document = JsonSerializer.Deserialize<ClientTransferCatalogDocument>(
            json,
            CatalogOptions);
        if (document is null)
        {
            throw new InvalidDataException("The transfer catalog is empty.");
        }
        // Only format 1 is accepted; any other value, lower or higher, is refused.
        if (document.Format != 1)
        {
            throw new InvalidDataException(
                "The transfer catalog is from a newer Peldedex.");
        }

        var games = new List<ClientTransferDeclaration>();
        foreach (var entry in document.Games)
        {
            // Duplicates are matched ordinally and case-sensitively, against entries already kept,
            // so the first listing makes the second throw.
            if (games.Any(game => game.PackageId == entry.PackageId))
            {
                throw new InvalidDataException(
                    $"The transfer catalog lists a game twice: {entry.PackageId}");
            }
            // The split result is discarded; only its exception matters here.
            foreach (var location in entry.ClientTransfer.Locations)
            {
                // Refuse at load, not at use: a catalog entry whose locations
                // cannot be resolved is broken data, and finding that out in
                // the middle of a transfer would be the wrong moment.
                ClientWorldFinder.SplitLocation(location.RelativePath);
            }
            games.Add(new ClientTransferDeclaration(
                entry.PackageId,
                entry.DisplayName,
                entry.ClientTransfer));
        }

        // Sorting ignores case, and OrderBy is stable, so equal names keep their catalog order.
        return games
            .OrderBy(game => game.DisplayName, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static IReadOnlyList<ClientTransferDeclaration> LoadBuiltIn()
    {
        var assembly = Assembly.GetExecutingAssembly();
        using var stream = assembly.GetManifestResourceStream(ResourceName)
            ?? throw new InvalidOperationException(
                "The built-in transfer catalog is missing.");
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }
}
