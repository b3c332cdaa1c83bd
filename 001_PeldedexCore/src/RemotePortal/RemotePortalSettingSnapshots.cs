/*
 * Describes the JSON form of a server setting for renderers, with one record per setting and one
 * per selectable choice. The trailing parameters are optional, so callers that omit them get
 * IsPassword false, no DisplayValue, ChoicesOnly false and no Choices. DisplayValue and Choices
 * are dropped from the JSON when null, and ChoicesOnly is dropped when false, so a plain setting
 * serializes without those keys.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Peldedex.Core.RemotePortal;

/// <summary>
/// Sanitized view of a server setting descriptor for renderers.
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
    [property: JsonPropertyName("DisplayValue")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? DisplayValue = null,
    [property: JsonPropertyName("ChoicesOnly")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool ChoicesOnly = false,
    [property: JsonPropertyName("Choices")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<RemotePortalSettingChoiceSnapshot>? Choices = null);

/// <summary>
/// Pairs a Value with a Label for display, and both are always written.
/// </summary>
public sealed record RemotePortalSettingChoiceSnapshot(
    [property: JsonPropertyName("Value")] string Value,
    [property: JsonPropertyName("Label")] string Label);
