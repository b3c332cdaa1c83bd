using System.Text.Json.Serialization;

namespace Peldedex.Core.ManagedPorts;

/// <summary>
/// Fields selected in Peldedex's reviewed host-reservation command.
/// </summary>
public sealed record ManagedPortsHostReservationPayload(
    [property: JsonRequired]
    string HardwareAddress,
    [property: JsonRequired]
    string Ipv4)
{
    /// <summary>
    /// Optional, unlike the required fields; false when absent from the JSON.
    /// </summary>
    public bool AcceptDroppingPlayers { get; init; }
}
