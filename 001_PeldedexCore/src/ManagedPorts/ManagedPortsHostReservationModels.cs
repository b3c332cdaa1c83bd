/*
 * Records describing a host network adapter, an existing reservation, and the status reported for
 * them. The status leaves an absent adapter or reservation out of JSON. It derives whether
 * reserving or removing is allowed from State and from which of those parts are present.
 */
using System.Text.Json.Serialization;

namespace Peldedex.Core.ManagedPorts;

public sealed record ManagedPortsHostAdapter(
    string Name,
    string Description,
    string HardwareAddress,
    string Ipv4,
    bool IsDhcp,
    string DhcpServerIpv4,
    bool IsWireless)
{
    /// <summary>
    /// Recomputed from HardwareAddress on each read; an address that cannot be parsed gives false.
    /// </summary>
    public bool IsLocallyAdministered =>
        ManagedPortsHardwareAddress.IsLocallyAdministered(HardwareAddress);
}

public sealed record ManagedPortsHostReservation(
    string Name,
    string HardwareAddress,
    string Ipv4,
    bool IsPeldedexMarked);

public sealed record ManagedPortsHostReservationStatus(
    ManagedPortsHostReservationState State,
    string Detail)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ManagedPortsHostAdapter? Adapter { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ManagedPortsHostReservation? Reservation { get; init; }

    /// <summary>
    /// Reserving needs the NotReserved state and a known adapter; the value is derived, so it is
    /// kept out of JSON.
    /// </summary>
    [JsonIgnore]
    public bool CanReserve =>
        State == ManagedPortsHostReservationState.NotReserved && Adapter is not null;

    /// <summary>
    /// Only reservations carrying the Peldedex mark can be removed, and only while the adapter is
    /// known.
    /// </summary>
    [JsonIgnore]
    public bool CanRemove =>
        State == ManagedPortsHostReservationState.Reserved &&
        Reservation?.IsPeldedexMarked == true &&
        Adapter is not null;
}
