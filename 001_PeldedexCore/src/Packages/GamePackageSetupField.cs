using System.Text.Json.Serialization;

namespace Peldedex.Core.Packages;

/// <summary>
/// One field of the Game Gallery setup form. Minimum and Maximum bound an integer's value or a
/// text's length; PortSpan is the number of consecutive ports a port field takes.
/// </summary>
public sealed record GamePackageSetupField
{
    public required string Id { get; init; }

    public required string DisplayName { get; init; }

    public string HelpText { get; init; } = string.Empty;

    public GamePackageSetupFieldKind Kind { get; init; }

    public string DefaultValue { get; init; } = string.Empty;

    public int? Minimum { get; init; }

    public int? Maximum { get; init; }

    public bool IsPassword { get; init; }

    public bool IsReadOnly { get; init; }

    public bool RequiresExplicitAcceptance { get; init; }

    public bool ChoicesOnly { get; init; }

    /// <summary>The field holds a map list: its choices are maps, several of which may be picked.</summary>
    public bool IsMapList { get; init; }

    /// <summary>The Steam app whose Workshop maps a map-list field may also offer.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public uint? WorkshopMapsAppId { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<GameAdapterSettingChoice>? Choices { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PortSpan { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterCondition? When { get; init; }
}
