using System.Text.Json.Serialization;

namespace Peldedex.Core.Packages;

/// <summary>
/// Save definition of a game adapter.
/// </summary>
public sealed record GameAdapterSaveDefinition
{
    public bool SupportsBackup { get; init; }
    public bool SupportsRestore { get; init; }
    public bool SupportsImport { get; init; }
    public bool RequiresStoppedServer { get; init; }
    public GameAdapterSaveRestoreKind RestoreKind { get; init; }
    /// <summary>
    /// Required, so deserializing a manifest without this property fails, though an empty list is
    /// accepted.
    /// </summary>
    public required IReadOnlyList<GameAdapterSaveRootDefinition> Roots { get; init; }
}

/// <summary>
/// Save or settings root of a game adapter.
/// </summary>
public sealed record GameAdapterSaveRootDefinition
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public GameAdapterSaveProviderKind Provider { get; init; }
    public required string RelativePath { get; init; }
    public required IReadOnlyList<string> IncludeGlobs { get; init; }
    public required IReadOnlyList<string> ExcludeGlobs { get; init; }

    /// <summary>
    /// Optional runtime setting that points this root at the imported
    /// subdirectory selected by the user.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ImportSubdirectorySettingId { get; init; }

    /// <summary>
    /// Omitted from the written JSON while false, so manifests only carry this flag when it is set;
    /// reading a manifest without it yields false.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SelectImportedSubdirectory { get; init; }

    /// <summary>
    /// Omitted when null, which is kept distinct from an empty list: null writes no property, an
    /// empty list writes an empty array.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<GameAdapterRequiredSaveFile>? RequiredFiles { get; init; }
}

/// <summary>
/// File that must have a minimum size inside the configured save root.
/// </summary>
public sealed record GameAdapterRequiredSaveFile
{
    public required string RelativePath { get; init; }
    /// <summary>
    /// Defaults to zero when absent from the manifest.
    /// </summary>
    public long MinimumBytes { get; init; }
}

/// <summary>
/// Firewall rule declared by a game adapter.
/// </summary>
public sealed record GameAdapterFirewallDefinition
{
    public required string Id { get; init; }
    public required string DisplayName { get; init; }
    public GameAdapterNetworkProtocol Protocol { get; init; }
    public GameAdapterFirewallDirection Direction { get; init; }
    public required string PortId { get; init; }
    /// <summary>
    /// Both offsets are plain ints with no range check here, so a start above the end is not
    /// rejected by this record.
    /// </summary>
    public int StartOffset { get; init; }
    public int EndOffset { get; init; }
    public required string ExecutableRelativePath { get; init; }
    public required IReadOnlyList<GameAdapterFirewallProfile> NetworkProfiles { get; init; }
    public GameAdapterExternalProbeKind ExternalProbe { get; init; }

    /// <summary>
    /// Enables a real connection test through an external service.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool LiveExternalCheck { get; init; }
    /// <summary>
    /// Not marked to be ignored, so a null condition is still written.
    /// </summary>
    public GameAdapterCondition? When { get; init; }
}
