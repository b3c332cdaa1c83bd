/*
 * Immutable readiness settings for a game adapter, serialized with System.Text.Json: ready and
 * failure probe id lists, two messages, and two optional settings.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.Packages;

public sealed record GameAdapterReadinessDefinition
{
    /// <summary>
    /// A false value is left out of written JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool UnconfirmedOnly { get; init; }

    public required IReadOnlyList<string> ReadyProbeIds { get; init; }

    public required IReadOnlyList<string> FailureProbeIds { get; init; }

    public required string UnconfirmedMessage { get; init; }

    public required string ReadyMessage { get; init; }

    /// <summary>
    /// Left out of written JSON when it holds its type's default value.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public GameAdapterReadyProbeMatch ReadyProbeMatch { get; init; }
}
