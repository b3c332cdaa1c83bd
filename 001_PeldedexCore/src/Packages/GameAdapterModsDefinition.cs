/*
 * Immutable record for how a game adapter handles mods: content and config locations, file
 * extension, source, loader display name, startup timeout, and optional deployment, mod list, load
 * order and player download settings.
 */
namespace Peldedex.Core.Packages;

using System.Text.Json.Serialization;

public sealed record GameAdapterModsDefinition {
    required public string ContentRelativePath { get; init; }
    required public string FileExtension { get; init; }
    required public IReadOnlyList<string> ConfigRelativePaths { get; init; }
    required public GameAdapterModSourceDefinition Source { get; init; }
    required public string LoaderDisplayName { get; init; }
    /// <summary>
    /// Not required and never omitted from JSON, so it is written as 0 when unset.
    /// </summary>
    public int StartupTimeoutSeconds { get; init; }
    /// <summary>
    /// Left out of JSON when it holds the enum's default, as are LoadOrder and PlayerDownloads.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public GameAdapterModDeploymentKind Deployment { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ModListRelativePath { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public GameAdapterModLoadOrder LoadOrder { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public GameAdapterModPlayerDownloads PlayerDownloads { get; init; }
}
