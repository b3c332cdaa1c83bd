/*
 * Plain records hold a WindRose world's island id, name and description path, pair that snapshot
 * with its parsed JSON document, and form a rename recovery marker with original and intended
 * names and descriptor hashes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Peldedex.Service;

internal sealed record WindRoseWorldSnapshot(
    string WorldIslandId,
    string WorldName,
    string WorldDescriptionPath);

internal sealed record WindRoseWorldDocumentState(
    WindRoseWorldSnapshot Snapshot,
    JsonObject Document);

internal sealed record WindRoseWorldRenameRecoveryMarker
{
    internal const int CurrentSchemaVersion = 2;

    /// <summary>
    /// New markers take CurrentSchemaVersion, currently 2, unless an initializer sets another
    /// value.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public Guid ProfileId { get; init; }

    public required string WorldIslandId { get; init; }

    public required string OriginalWorldName { get; init; }

    public required string IntendedWorldName { get; init; }

    public required string OriginalDescriptorSha256 { get; init; }

    public required string IntendedDescriptorSha256 { get; init; }

    /// <summary>
    /// The signed declaration hash is left out of the written JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? SignedDeclarationSha256 { get; init; }
}
