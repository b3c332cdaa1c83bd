/*
 * Turns the separate JSON answers from the OPNsense API into one snapshot of the router's
 * interfaces and its Dnsmasq and Kea DHCP configuration and leases. Every lookup goes through
 * Property, which yields an undefined element for a missing key or a non-object, so Rows,
 * Selected, IsOn and Text see a missing or unread answer as empty or switched off rather than
 * failing. Kea subnets are read before the reservations because each reservation's subnet text is
 * turned into a subnet uuid by looking it up in that list.
 */
using System.Text.Json;

namespace Peldedex.Service.ManagedPorts;

/// <summary>The OPNsense API paths read by more than one call.</summary>
internal static class OpnSenseDhcpPaths
{
    internal const string KeaSettings = "/api/kea/dhcpv4/get";
}

/// <summary>
/// What OPNsense's two DHCP services hold, read in one pass: the router's interfaces, Dnsmasq's
/// switch, interfaces, ranges, hosts and leases, and Kea's switch, interfaces, subnets,
/// reservations and leases.
/// </summary>
internal sealed record OpnSenseDhcpState(
    IReadOnlyList<OpnSenseInterface> Interfaces,
    bool DnsmasqEnabled,
    IReadOnlyList<string> DnsmasqListenInterfaces,
    IReadOnlyList<string> DnsmasqNoDhcpInterfaces,
    IReadOnlyList<OpnSenseDnsmasqRange> DnsmasqRanges,
    IReadOnlyList<OpnSenseDnsmasqHost> DnsmasqHosts,
    IReadOnlyList<ManagedPortsDhcpLease> DnsmasqLeases,
    bool KeaEnabled,
    IReadOnlyList<string> KeaInterfaces,
    IReadOnlyList<OpnSenseKeaSubnet> KeaSubnets,
    IReadOnlyList<OpnSenseKeaReservation> KeaReservations,
    IReadOnlyList<ManagedPortsDhcpLease> KeaLeases);

/// <summary>
/// Reads the OPNsense API's answers into <see cref="OpnSenseDhcpState"/>. A service whose settings
/// were not read (an undefined element) counts as absent and switched off.
/// </summary>
internal static class OpnSenseDhcpResponses
{
    /// <summary>
    /// Each argument is one API answer, taken as is. Any of them may be the default element, and
    /// that part of the state then comes out as an empty list or false.
    /// </summary>
    internal static OpnSenseDhcpState Parse(
        JsonElement interfaces,
        JsonElement dnsmasq,
        JsonElement ranges,
        JsonElement hosts,
        JsonElement dnsmasqLeases,
        JsonElement kea,
        JsonElement subnets,
        JsonElement reservations,
        JsonElement keaLeases)
    {
        JsonElement dnsmasqSettings = Property(dnsmasq, "dnsmasq");
        // Kea's switch and interfaces sit two levels down, under dhcpv4 and then general. If
        // either level is missing, keaGeneral is undefined.
        JsonElement keaGeneral = Property(Property(kea, "dhcpv4"), "general");
        // Built first and kept as an array because SubnetUuid searches it once per reservation row
        // below.
        OpnSenseKeaSubnet[] keaSubnets = Rows(subnets)
            .Select(row => new OpnSenseKeaSubnet(Text(row, "uuid"), Text(row, "subnet")))
            .ToArray();
        return new OpnSenseDhcpState(
            Rows(interfaces).Select(ReadInterface).ToArray(),
            IsOn(Property(dnsmasqSettings, "enable")),
            Selected(Property(dnsmasqSettings, "interface")),
            Selected(Property(dnsmasqSettings, "no_dhcp_interface")),
            Rows(ranges).Select(row => new OpnSenseDnsmasqRange(Text(row, "interface"), Text(row, "start_addr"))).ToArray(),
            Rows(hosts).Select(row => new OpnSenseDnsmasqHost(
                Text(row, "uuid"),
                Text(row, "host"),
                List(Text(row, "ip")),
                List(Text(row, "hwaddr")),
                Text(row, "descr"))).ToArray(),
            Leases(dnsmasqLeases),
            IsOn(Property(keaGeneral, "enabled")),
            Selected(Property(keaGeneral, "interfaces")),
            keaSubnets,
            Rows(reservations).Select(row => new OpnSenseKeaReservation(
                Text(row, "uuid"),
                SubnetUuid(Text(row, "subnet"), keaSubnets),
                Text(row, "ip_address"),
                Text(row, "hw_address"),
                Text(row, "hostname"),
                Text(row, "description"))).ToArray(),
            Leases(keaLeases));
    }

    /// <summary>
    /// Format "D" takes only the 8-4-4-4-12 hyphenated form of 32 hex digits. Braced, parenthesised
    /// or unhyphenated forms fail.
    /// </summary>
    internal static bool IsUuid(string value) => Guid.TryParseExact(value, "D", out _);

    /// <summary>An id is put into a request path only once it is a plain uuid.</summary>
    internal static string RequireUuid(string value) =>
        IsUuid(value) ? value : throw new InvalidOperationException("OPNsense returned an id that is not a uuid.");

    private static OpnSenseInterface ReadInterface(JsonElement row)
    {
        List<string> cidrs = [];
        if (Property(row, "ipv4") is { ValueKind: JsonValueKind.Array } ipv4)
            cidrs.AddRange(ipv4.EnumerateArray().Select(item => Text(item, "ipaddr")).Where(cidr => cidr.Contains('/')));
        // addr4 is added only when no entry from the ipv4 array already has that exact text.
        if (Text(row, "addr4") is { Length: > 0 } addr4 && addr4.Contains('/') && !cidrs.Contains(addr4))
            cidrs.Add(addr4);
        return new OpnSenseInterface(Text(row, "identifier"), cidrs);
    }

    /// <summary>Search grids name a reservation's subnet by its text; the settings name it by uuid.</summary>
    private static string SubnetUuid(string subnet, IReadOnlyList<OpnSenseKeaSubnet> subnets) =>
        IsUuid(subnet) ? subnet : subnets.FirstOrDefault(item => item.Subnet == subnet)?.Uuid ?? subnet;

    /// <summary>
    /// Rows that lack either the hardware address or the IPv4 address are dropped, so every lease
    /// returned has both.
    /// </summary>
    private static ManagedPortsDhcpLease[] Leases(JsonElement answer) =>
        Rows(answer)
            .Select(row => new ManagedPortsDhcpLease(Text(row, "hwaddr"), Text(row, "address")))
            .Where(lease => lease.HardwareAddress.Length > 0 && lease.Ipv4.Length > 0)
            .ToArray();

    /// <summary>
    /// An answer without a rows array, including an undefined one, gives no rows.
    /// </summary>
    private static IEnumerable<JsonElement> Rows(JsonElement answer) =>
        Property(answer, "rows") is { ValueKind: JsonValueKind.Array } rows ? rows.EnumerateArray() : [];

    /// <summary>An option list: the keys whose entry is selected.</summary>
    private static IReadOnlyList<string> Selected(JsonElement options) =>
        options.ValueKind == JsonValueKind.Object
            ? options.EnumerateObject()
                .Where(option => option.Name.Length > 0 && IsOn(Property(option.Value, "selected")))
                .Select(option => option.Name)
                .ToArray()
            : List(options.ValueKind == JsonValueKind.String ? options.GetString()! : "");

    /// <summary>
    /// String "1" and "true" and any nonzero integer count as on. "0", "false", 0, null and a
    /// missing value count as off.
    /// </summary>
    private static bool IsOn(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.Number => value.GetInt32() != 0,
        JsonValueKind.String => value.GetString() is "1" or "true",
        _ => false,
    };

    /// <summary>
    /// "lan, opt1,,wan" gives ["lan", "opt1", "wan"]. An empty string gives an empty array.
    /// </summary>
    private static string[] List(string value) =>
        value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Strings come back trimmed and numbers as their raw JSON text, so 42 becomes "42". Null,
    /// bool, object, array and missing values give an empty string.
    /// </summary>
    private static string Text(JsonElement row, string name) => Property(row, name) switch
    {
        { ValueKind: JsonValueKind.String } value => value.GetString()!.Trim(),
        { ValueKind: JsonValueKind.Number } value => value.GetRawText(),
        _ => "",
    };

    private static JsonElement Property(JsonElement element, string name) =>
        element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out JsonElement value) ? value : default;
}
