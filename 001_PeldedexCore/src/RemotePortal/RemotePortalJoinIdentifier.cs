using System.Text.Json.Serialization;

namespace Peldedex.Core.RemotePortal;

/// <summary>
/// How players join a server, as the portal shows it: the identifier's kind, its label and its
/// value (empty while none is known).
/// </summary>
public sealed record RemotePortalJoinIdentifier(
    [property: JsonPropertyName("Kind")] string Kind,
    [property: JsonPropertyName("Label")] string Label,
    [property: JsonPropertyName("Value")] string Value);
