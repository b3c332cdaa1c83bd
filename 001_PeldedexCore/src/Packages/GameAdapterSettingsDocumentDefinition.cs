/*
 * Immutable records describing how a game adapter writes settings documents and handles saves,
 * shaped for System.Text.Json. A document definition carries a list of mappings, and each mapping
 * can point at an existing object through a selection record. A save definition groups capability
 * flags with a required list of roots and several optional features. Optional members are left out
 * of JSON output when they are null.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.Packages;

/// <summary>
/// Record equality compares every member, but Mappings is a list compared by reference, so two
/// definitions with equal but separate lists are not equal.
/// </summary>
public sealed record GameAdapterSettingsDocumentDefinition
{
    public required string Id { get; init; }

    /// <summary>
    /// Not required; if it is never set, it keeps the enum's zero value.
    /// </summary>
    public GameAdapterSettingsDocumentKind Kind { get; init; }

    public required string RelativePath { get; init; }

    public GameAdapterSettingsWriteMode WriteMode { get; init; }

    public string? Container { get; init; }

    public required IReadOnlyList<GameAdapterSettingsMapping> Mappings { get; init; }

    /// <summary>
    /// WhenWritingNull drops this key from serialized output when it is null, so round-tripped JSON
    /// stays minimal.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterRoleCredentialsDefinition? RoleCredentials { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? InitialJson { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? InitialCopyRelativePath { get; init; }
}

/// <summary>
/// Only SourceValue and Destination must be set; the optional string members stay null unless
/// given.
/// </summary>
public sealed record GameAdapterSettingsMapping
{
    public GameAdapterDocumentValueSourceKind SourceKind { get; init; }

    public required string SourceValue { get; init; }

    public required string Destination { get; init; }

    public GameAdapterDocumentValueKind ValueKind { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterExistingObjectSelection? ExistingObject { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TrueValue { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FalseValue { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? StructField { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Section { get; init; }
}

/// <summary>
/// All three strings are required, so a selection cannot exist with only part of its identity.
/// </summary>
public sealed record GameAdapterExistingObjectSelection
{
    public required string ArrayPointer { get; init; }

    public required string IdentityProperty { get; init; }

    public required string IdentityValue { get; init; }
}

/// <summary>
/// The bool flags default to false, so a definition that omits them declares no backup, restore or
/// import support.
/// </summary>
public sealed record GameAdapterSaveDefinition
{
    public bool SupportsBackup { get; init; }

    public bool SupportsRestore { get; init; }

    public bool SupportsImport { get; init; }

    public bool RequiresStoppedServer { get; init; }

    public GameAdapterSaveRestoreKind RestoreKind { get; init; }

    /// <summary>
    /// Required means it must be assigned, but an empty list still satisfies it.
    /// </summary>
    public required IReadOnlyList<GameAdapterSaveRootDefinition> Roots { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterLiveRollbackDefinition? LiveRollback { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterClientTransferDefinition? ClientTransfer { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<GameAdapterLinkedFolderDefinition>? LinkedFolders { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterStarterWorldDefinition? StarterWorld { get; init; }
}
