namespace Peldedex.Core.RemotePortal;

using System.Text.Json.Serialization;

/// <summary>One verified sparse date and its compact display label.</summary>
/// <param name="Date">Engine-local verified calendar date.</param>
/// <param name="Label">Compact formatted date.</param>
public sealed record RemotePortalPlayerActivityDateSnapshot(
    [property: JsonPropertyName("Date")] System.DateOnly Date,
    [property: JsonPropertyName("Label")] string Label);
