/*
 * Immutable record holding one probe's settings: a required id and pattern list, a source, match
 * and result kind, and optional JSON-pointer, INI and binary-string fields.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.Packages;

public sealed record GameAdapterProbeDefinition
{
    public required string Id { get; init; }

    public GameAdapterProbeSourceKind SourceKind { get; init; }

    public string? SourceRelativePath { get; init; }

    public string? PortId { get; init; }

    /// <summary>
    /// When serialized with System.Text.Json, a zero offset is left out of the output; reading JSON
    /// without it still yields zero.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int PortOffset { get; init; }

    public GameAdapterProbeMatchKind MatchKind { get; init; }

    /// <summary>
    /// Left out of serialized JSON when null, like the two optional line lists below.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GameAdapterBinaryStringDefinition? BinaryString { get; init; }

    public string? JsonPointer { get; init; }

    public string? IniSection { get; init; }

    public string? IniKey { get; init; }

    public string? ExpectedValue { get; init; }

    public GameAdapterProbeValuePredicate ValuePredicate { get; init; }

    public int MinimumLength { get; init; }

    public int MaximumLength { get; init; }

    public string? CaptureName { get; init; }

    public required IReadOnlyList<GameAdapterPatternPart> Pattern { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? AmbiguousLinePrefixes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? ClearLines { get; init; }

    public GameAdapterProbeResultKind Result { get; init; }

    public bool CurrentRunOnly { get; init; }
}
