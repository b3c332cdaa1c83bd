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

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<GameAdapterSettingChoice>? Choices { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PortSpan { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterCondition? When { get; init; }
}
