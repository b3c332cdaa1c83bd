using System.Text.Json.Serialization;

namespace Peldedex.Core.Licensing;

/// <summary>A store ticket presented for activation, with the instant it was created.</summary>
public sealed record LicenceActivationTicket(
    [property: JsonPropertyName("steamTicket")] string SteamTicket,
    [property: JsonPropertyName("createdAtUtc")] DateTimeOffset CreatedAtUtc);
