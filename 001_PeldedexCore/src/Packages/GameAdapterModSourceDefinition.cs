/*
 * Immutable record naming the provider kind that supplies a game adapter's mods, plus an optional
 * game version, loader, loader version and workshop app id, each left out of written JSON when
 * null.
 */
namespace Peldedex.Core.Packages;

using System.Text.Json.Serialization;

public sealed record GameAdapterModSourceDefinition {
    public GameAdapterModSourceProviderKind Provider { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? GameVersion { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Loader { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LoaderVersion { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? WorkshopAppId { get; init; }
}
