namespace Peldedex.Service.ManagedPorts;

using System.Text.Json.Nodes;
using Peldedex.Core.ManagedPorts;

// The part of the general reader that says what a reservation is: in the edited file,
// and as the whole set in the device's own DHCP leases.
internal static class RouterPackageReservations
{
    // What Peldedex says in front of a name it asked the router for; a name without it is
    // the router's own, and is kept whatever is said about it.
    internal const string Marker = "peldedex-";

    internal static ManagedPortsDhcpReservation ToReservation(
        RouterPackageReservationTable reservations, JsonObject row)
    {
        var name = RouterPackageTables.Text(row[reservations.NameField]);
        var hardware = RouterPackageTables.Text(row[reservations.HardwareAddressField]);

        // An address in another notation reads as the one it is; one not recognised is
        // kept as it is.
        var address = ManagedPortsHardwareAddress.Normalize(hardware) ?? hardware;
        var ipv4 = RouterPackageTables.Text(row[reservations.Ipv4Field]);
        var id = reservations.ClientRows ? ClientIdentity(reservations, row) : RouterPackageTables.Identity(reservations.Table, row);

        // The marker is matched case-sensitively, and only at the start of the name.
        return new ManagedPortsDhcpReservation(id, name, address, ipv4, name.StartsWith(Marker, StringComparison.Ordinal));
    }

    // A client row is told apart by the fields a reservation sets, not by whatever else
    // the device keeps on it.
    private static string ClientIdentity(RouterPackageReservationTable reservations, JsonObject row)
    {
        // Only these fields make the identity, as text and in this order, and a null field is
        // skipped. Two rows alike in them share one id.
        string?[] own = [
            reservations.Table.KeyField,
            reservations.HardwareAddressField,
            reservations.NameField,
            reservations.Ipv4Field,
            reservations.ReservedField,
        ];
        var copy = new JsonObject();
        foreach (var field in own)
        {
            if (field is not null)
            {
                copy[field] = RouterPackageTables.Text(row[field]);
            }
        }

        return copy.ToJsonString();
    }

    // A client row is a reservation only while it holds an address and, where the
    // table keeps such a flag, is marked reserved.
    internal static bool IsReserved(RouterPackageReservationTable reservations, JsonObject row)
    {
        // An address made only of whitespace counts as none.
        if (RouterPackageTables.Text(row[reservations.Ipv4Field]).Trim().Length == 0)
        {
            return false;
        }

        var reserved = reservations.ReservedField;
        return reserved is null || RouterPackageTables.Text(row[reserved]) == reservations.ReservedValue;
    }

    // In a table of client rows only the reserved rows are reservations; any other
    // table is read as it stands.
    internal static RouterPackageTableData Visible(RouterPackageReservationTable reservations, RouterPackageTableData read) =>
        reservations.ClientRows
            ? new RouterPackageTableData
            {
                Table = read.Table,
                Answer = read.Answer,
                Document = read.Document,
                Rows = read.Rows.Where(row => IsReserved(reservations, row)).ToArray(),
            }
            : read;

    // The same row, saying what Peldedex asks of it, built from the device's own copy of it
    // rather than in place of it, whatever the shape of the rest of it is.
    internal static string ClientChange(
        RouterPackageReservationTable reservations, JsonObject client, string name, string ipv4, bool reserved)
    {
        var table = reservations.Table;
        var json = table.Format == RouterPackageTableFormat.JsonArray;

        // A JSON table takes "true" and "false" as Booleans, unless it keeps its values as text.
        JsonNode Value(string text) => json && !table.StringValues && text is "true" or "false"
            ? JsonValue.Create(text == "true")!
            : JsonValue.Create(text)!;

        JsonObject own = new()
        {
            [reservations.NameField] = name,
            [reservations.Ipv4Field] = ipv4,
        };
        if (reservations.ReservedField is { } reservedField)
        {
            own[reservedField] = Value(reserved ? reservations.ReservedValue : reservations.UnreservedValue);
        }

        // A JSON table is sent only the fields Peldedex sets. Other tables get the whole client
        // row with those fields replaced, so nothing else the device keeps on it is dropped.
        if (json)
        {
            return own.ToJsonString();
        }

        var copy = (JsonObject)client.DeepClone();
        foreach (var (field, value) in own)
        {
            // Each value is cloned because it already belongs to own, and a JsonNode can have only
            // one parent.
            copy[field] = value?.DeepClone();
        }

        return RouterPackageXml.Elements(copy, table.Fields);
    }

    // The row as the device holds it, in the shape a change to it is sent in.
    internal static string ClientOriginal(RouterPackageReservationTable reservations, JsonObject client) =>
        ClientChange(reservations, client, RouterPackageTables.Text(client[reservations.NameField]),
            RouterPackageTables.Text(client[reservations.Ipv4Field]),
            reservations.ReservedField is not { } reserved || RouterPackageTables.Text(client[reserved]) == reservations.ReservedValue);

    // A row the device makes of the one asked for: what its table keeps, the hardware
    // address in the interface's own shape; whatever else the table keeps is added, as
    // the interface writes it beside everything else it makes of a reservation.
    internal static JsonObject FromReservation(
        RouterPackageReservationTable reservations, string name, string hardwareAddress, string ipv4)
    {
        // Defaults go in first so that the fields set here override them.
        var row = RouterPackageForwards.Start(reservations.Table);
        row[reservations.NameField] = name;
        // The address is expected with colons, which become the table's separator. With "-",
        // "aa:bb:cc:dd:ee:ff" is written as "aa-bb-cc-dd-ee-ff".
        row[reservations.HardwareAddressField] = hardwareAddress.Replace(":", reservations.HardwareAddressSeparator, StringComparison.Ordinal);
        row[reservations.Ipv4Field] = ipv4;

        return RouterPackageForwards.Complete(reservations.Table, row);
    }

    // Whether the DHCP server is on, read from the answer the table was read with.
    internal static bool DhcpServerOn(RouterPackageReservationTable reservations, RouterPackageTableData read) =>
        DhcpOn(reservations, read.Answer);

    private static bool DhcpOn(RouterPackageReservationTable reservations, JsonNode? answer)
    {
        // The path is dotted, and the fallback below takes its parent, so "lan.dhcp.enabled" falls
        // back to "lan.dhcp". With DhcpOnWhenUnset set, a path without a dot makes that slice
        // throw.
        var path = reservations.DhcpEnabledPath;
        if (RouterPackageJson.Find(answer, path) is { } flag)
        {
            // The flag is compared as exact text with DhcpEnabledValue, so any other value reads
            // as off.
            return RouterPackageTables.Text(flag) == reservations.DhcpEnabledValue;
        }

        // Where the flag is left out while the server is on, the server is on when the
        // object that would hold the flag is there.
        return reservations.DhcpOnWhenUnset
            && RouterPackageJson.Find(answer, path[..path.LastIndexOf('.')]) is JsonObject;
    }

    // Whether the DHCP server is on, read with the table's own request where it names one.
    internal static async Task<bool> DhcpServerOnAsync(
        RouterPackageSession session, RouterPackageReservationTable reservations, RouterPackageTableData read, CancellationToken cancellationToken)
    {
        if (reservations.DhcpRead is not { } request)
        {
            return DhcpServerOn(reservations, read);
        }

        // A table that names its own request costs a second round trip. Its reply is read as a
        // tree where possible, otherwise through JsArrays on the body.
        var response = await session.SendAsync(request, null, cancellationToken).ConfigureAwait(false);
        return DhcpOn(reservations, session.Tree(response) ?? RouterPackageTables.JsArrays(response.Body));
    }
}
