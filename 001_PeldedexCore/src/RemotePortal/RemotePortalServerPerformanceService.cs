/*
 * Immutable records carry setting descriptions and change-history entries as JSON. Each property's
 * wire name is fixed by JsonPropertyName, so renaming a C# parameter leaves the serialized form
 * unchanged.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.RemotePortal;

/// <summary>
/// One selectable option. Value is the stored setting text and Label is its human-readable text.
/// </summary>
public sealed record RemotePortalSettingChoiceSnapshot(
    [property: JsonPropertyName("Value")] string Value,
    [property: JsonPropertyName("Label")] string Label);

/// <summary>
/// Minimum and Maximum may be null. When serialized, DisplayValue and Choices are dropped if null
/// and ChoicesOnly is dropped if false, so readers must treat a missing field as that default.
/// IsPassword is always written.
/// </summary>
public sealed record RemotePortalServerSettingSnapshot(
    [property: JsonPropertyName("Id")] string Id,
    [property: JsonPropertyName("DisplayName")] string DisplayName,
    [property: JsonPropertyName("HelpText")] string HelpText,
    [property: JsonPropertyName("InputKind")] string InputKind,
    [property: JsonPropertyName("Value")] string Value,
    [property: JsonPropertyName("Minimum")] int? Minimum,
    [property: JsonPropertyName("Maximum")] int? Maximum,
    [property: JsonPropertyName("CanEdit")] bool CanEdit,
    [property: JsonPropertyName("DisabledReason")] string DisabledReason,
    [property: JsonPropertyName("IsPassword")] bool IsPassword = false,
    [property: JsonPropertyName("DisplayValue"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DisplayValue = null,
    [property: JsonPropertyName("ChoicesOnly"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] bool ChoicesOnly = false,
    [property: JsonPropertyName("Choices"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<RemotePortalSettingChoiceSnapshot>? Choices = null);

/// <summary>
/// System.Text.Json writes StartedAt as an ISO 8601 string that keeps its UTC offset.
/// </summary>
public sealed record RemotePortalModHistorySnapshot(
    [property: JsonPropertyName("StartedAt")] DateTimeOffset StartedAt,
    [property: JsonPropertyName("RequestedBy")] string RequestedBy,
    [property: JsonPropertyName("IsRollback")] bool IsRollback,
    [property: JsonPropertyName("Outcome")] string Outcome,
    [property: JsonPropertyName("Changes")] IReadOnlyList<string> Changes,
    [property: JsonPropertyName("Detail")] string Detail);
