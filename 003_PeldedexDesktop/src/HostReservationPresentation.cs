/*
 * Turns a host reservation status from the core library into what the Managed Ports page shows: a
 * chip word with a brush resource key, a detail line, a tooltip facts block, and which of the
 * reserve, remove and copy actions appear. Present maps the state to chip text and colour, takes
 * the reserve and remove flags from the status, and calls Facts for the tooltip. CopyText and
 * ConfirmReserveBody build the text for the copy action and the reserve confirmation. Nothing here
 * holds state between calls.
 */
using System.Collections.Generic;

namespace Peldedex.Desktop;
using PeldedexCore = Peldedex.Core;

/// <summary>
/// How this PC's reservation reads on the Managed Ports page: a word in the toolbar and the whole
/// story in its tooltip. Pure and separate from <see cref="HostReservationRules"/> which decides
/// what the router needs.
/// </summary>
sealed record HostReservationPresentation(
    bool IsVisible,
    string ChipText,
    string ChipBrushKey,
    string Detail,
    string Facts,
    string? ReserveButtonText,
    bool ShowRemove,
    bool ShowCopy);

static class HostReservationPresentationRules
{
    /// <summary>
    /// Shared result for a null status: invisible, with empty texts, no reserve button, no remove
    /// or copy, and the muted brush.
    /// </summary>
    internal static readonly HostReservationPresentation Hidden = new(
        IsVisible: false, ChipText: "", ChipBrushKey: "MutedBrush",
        Detail: "", Facts: "", ReserveButtonText: null, ShowRemove: false, ShowCopy: false);

    internal static HostReservationPresentation Present(PeldedexCore.ManagedPorts.ManagedPortsHostReservationStatus? status)
    {
        if (status is null)
        {
            return Hidden;
        }

        // Any state not listed here, Unavailable included, falls through to "Unavailable" with the
        // warning brush.
        var (chip, brushKey) = status.State switch
        {
            PeldedexCore.ManagedPorts.ManagedPortsHostReservationState.Reserved => ("Reserved", "GoodBrush"),
            PeldedexCore.ManagedPorts.ManagedPortsHostReservationState.NotReserved => ("Not reserved", "WarningBrush"),
            PeldedexCore.ManagedPorts.ManagedPortsHostReservationState.ReservedDifferentAddress => ("Reserved for another address", "WarningBrush"),
            PeldedexCore.ManagedPorts.ManagedPortsHostReservationState.AddressTaken => ("Address conflict", "BadBrush"),
            PeldedexCore.ManagedPorts.ManagedPortsHostReservationState.FixedInWindows => ("Set in Windows", "MutedBrush"),
            PeldedexCore.ManagedPorts.ManagedPortsHostReservationState.OtherDhcpServer => ("Another DHCP server", "WarningBrush"),
            PeldedexCore.ManagedPorts.ManagedPortsHostReservationState.RouterNotServing => ("Router doesn't run DHCP here", "MutedBrush"),
            PeldedexCore.ManagedPorts.ManagedPortsHostReservationState.Unsupported => ("Set it on the router", "MutedBrush"),
            _ => ("Unavailable", "WarningBrush"),
        };

        var canReserve = status.CanReserve;
        var canRemove = status.CanRemove;
        var hasAdapter = status.Adapter is not null;
        // Copy is offered only when an adapter is known and the state is Unavailable or
        // Unsupported; every other state, or a missing adapter, hides it.
        var showsAtRisk = hasAdapter && status.State is
            PeldedexCore.ManagedPorts.ManagedPortsHostReservationState.Unavailable
            or PeldedexCore.ManagedPorts.ManagedPortsHostReservationState.Unsupported;

        // A null ReserveButtonText means no reserve button. Because Adapter is dereferenced with
        // the null-forgiving operator, a status with CanReserve true must carry an adapter or this
        // throws.
        return new HostReservationPresentation(
            IsVisible: true,
            ChipText: chip,
            ChipBrushKey: brushKey,
            Detail: status.Detail,
            Facts: Facts(status),
            ReserveButtonText: canReserve
                ? $"Reserve {status.Adapter!.Ipv4} for this PC"
                : null,
            ShowRemove: canRemove,
            ShowCopy: showsAtRisk);
    }

    /// <summary>
    /// Builds one padded label and value per line, joined with "\n": adapter lines first, then the
    /// router record. Returns an empty string when both the adapter and the reservation are null.
    /// </summary>
    internal static string Facts(PeldedexCore.ManagedPorts.ManagedPortsHostReservationStatus status)
    {
        var lines = new List<string>();
        var adapter = status.Adapter;
        if (adapter is not null)
        {
            // The description is added in parentheses only when it is non-empty and differs from
            // the name, so "Ethernet" with "Intel NIC" reads "Ethernet (Intel NIC)", while a
            // matching description is dropped.
            lines.Add("Network adapter    " + adapter.Name + (adapter.Description.Length == 0 || adapter.Description == adapter.Name ? "" : $" ({adapter.Description})"));
            lines.Add("Hardware address   " + adapter.HardwareAddress);
            lines.Add("Current address    " + adapter.Ipv4 + (adapter.IsDhcp ? " (from DHCP)" : " (set in Windows)"));
        }
        var reservation = status.Reservation;
        if (reservation is not null)
        {
            // An empty reservation name shows as "(unnamed)" so the line never starts with a bare
            // separator.
            lines.Add($"Router record      {(reservation.Name.Length == 0 ? "(unnamed)" : reservation.Name)} · {reservation.HardwareAddress} → {reservation.Ipv4}");
        }
        return string.Join("\n", lines);
    }

    /// <summary>Copiable, because the user has to carry it to the other device themselves.</summary>
    internal static string CopyText(PeldedexCore.ManagedPorts.ManagedPortsHostAdapter adapter) =>
        $"Hardware (MAC) address: {adapter.HardwareAddress}\nIP address: {adapter.Ipv4}";

    /// <summary>
    /// Requires status.Adapter to be non-null, as it is dereferenced twice. routerName is inserted
    /// as given.
    /// </summary>
    internal static string ConfirmReserveBody(
        PeldedexCore.ManagedPorts.ManagedPortsHostReservationStatus status,
        string routerName) =>
        $"Peldedex will add one DHCP reservation on {routerName} and change nothing else.\n\n" +
        $"Hardware address  {status.Adapter!.HardwareAddress}\n" +
        $"Address           {status.Adapter!.Ipv4}\n\n" +
        "Afterwards Peldedex reads the router back to confirm the reservation is there and every other reservation is unchanged. This PC keeps its current address, so nothing disconnects.";
}
