/*
 * Declares immutable, init-only record shapes for game adapter settings: a live rollback method,
 * save folders with their glob filters and required files, and firewall rules. They carry no logic
 * and are read and written with System.Text.Json. Optional lists and flags carry ignore
 * attributes, so nulls and false are left out of the written JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Packages;

public sealed record GameAdapterLiveRollbackDefinition
{
    public GameAdapterLiveRollbackMethod Method
    {
        get;
        init;
    }

    /// <summary>
    /// A null SaveCommands is omitted on write and reads back as null, so callers must handle null
    /// separately from an empty list.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? SaveCommands
    {
        get;
        init;
    }

    /// <summary>
    /// Non-nullable values such as SettleSeconds have no ignore attribute, so they are written even
    /// when zero.
    /// </summary>
    public int SettleSeconds
    {
        get;
        init;
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? SqliteGlobs
    {
        get;
        init;
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? IncludeGlobs
    {
        get;
        init;
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? ExcludeGlobs
    {
        get;
        init;
    }
}

public sealed record GameAdapterSaveRootDefinition
{
    /// <summary>
    /// Required members must be set in any C# object initializer, or the code does not compile.
    /// </summary>
    public required string Id
    {
        get;
        init;
    }

    public required string DisplayName
    {
        get;
        init;
    }

    public GameAdapterSaveProviderKind Provider
    {
        get;
        init;
    }

    public required string RelativePath
    {
        get;
        init;
    }

    /// <summary>
    /// Record equality compares these lists by reference, so two roots with equal glob contents in
    /// separate list instances are not equal.
    /// </summary>
    public required IReadOnlyList<string> IncludeGlobs
    {
        get;
        init;
    }

    public required IReadOnlyList<string> ExcludeGlobs
    {
        get;
        init;
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ImportSubdirectorySettingId
    {
        get;
        init;
    }

    /// <summary>
    /// False is omitted on write and a missing value reads back as false, so round trips keep the
    /// same value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool SelectImportedSubdirectory
    {
        get;
        init;
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<GameAdapterRequiredSaveFile>? RequiredFiles
    {
        get;
        init;
    }
}

public sealed record GameAdapterRequiredSaveFile
{
    public required string RelativePath
    {
        get;
        init;
    }

    /// <summary>
    /// When MinimumBytes is absent from an initializer it stays 0.
    /// </summary>
    public long MinimumBytes
    {
        get;
        init;
    }
}

public sealed record GameAdapterFirewallDefinition
{
    public required string Id
    {
        get;
        init;
    }

    public required string DisplayName
    {
        get;
        init;
    }

    public GameAdapterNetworkProtocol Protocol
    {
        get;
        init;
    }

    public GameAdapterFirewallDirection Direction
    {
        get;
        init;
    }

    public required string PortId
    {
        get;
        init;
    }

    public int StartOffset
    {
        get;
        init;
    }

    public int EndOffset
    {
        get;
        init;
    }

    public required string ExecutableRelativePath
    {
        get;
        init;
    }

    public required IReadOnlyList<GameAdapterFirewallProfile> NetworkProfiles
    {
        get;
        init;
    }

    public GameAdapterExternalProbeKind ExternalProbe
    {
        get;
        init;
    }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool LiveExternalCheck
    {
        get;
        init;
    }

    /// <summary>
    /// When has no ignore attribute, unlike the other nullable members.
    /// </summary>
    public GameAdapterCondition? When
    {
        get;
        init;
    }
}
