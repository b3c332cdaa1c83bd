/*
 * Turns the router's DHCP reservation script of addCfg lines into a fixed table of 32 reservation
 * slots. It checks the field schema and every row strictly before any change is planned. Parse
 * calls ReadFields, checks the fixed field IDs, then reads the slots in order. PlanAdd and
 * PlanRemove copy every current value and alter only the slots involved, so each plan is a
 * complete field map. ExpectedRows builds the map a given row list should produce, and
 * EqualsValues compares a map with the values that were read.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Networking;

namespace Peldedex.Service.ManagedPorts;

internal sealed class ArcadyanNh20aDhcpTable
{
    internal const int Capacity = 32;
    /// <summary>
    /// Each entry is a row field and the prefix of its ID; Parse appends the slot number plus one
    /// as three digits, so mac in slot 0 must carry "131088001001".
    /// </summary>
    internal static readonly (string Field, string Id)[] RowFields =
    {
        ("active", "131086001"),
        ("name", "131087001"),
        ("mac", "131088001"),
        ("ip", "131089001")
    };

    /// <summary>
    /// Keyed by field name; each entry keeps the 12-digit ID and the raw value exactly as read.
    /// </summary>
    internal Dictionary<string, (string Id, string Value)> Fields { get; }
    internal IReadOnlyList<ArcadyanDhcpRow> Rows { get; }
    internal string Enabled => Fields["static_enable"].Value;
    private ArcadyanNh20aDhcpTable(Dictionary<string, (string Id, string Value)> fields, IReadOnlyList<ArcadyanDhcpRow> rows) { Fields = fields; Rows = rows; }

    internal static Dictionary<string, (string Id, string Value)> ReadFields(string script)
    {
        // The size bound is checked before splitting, so an oversized response is rejected without
        // being scanned.
        if (script.Length > 524_288) throw new InvalidDataException("The DHCP response exceeded its bound.");
        var fields = new Dictionary<string, (string Id, string Value)>(StringComparer.Ordinal);
        // Lines are trimmed first, so indentation or a trailing carriage return cannot break the
        // anchored pattern below.
        foreach (string line in script.Split('\n').Select(l => l.Trim()))
        {
            if (!line.StartsWith("addCfg(\"", StringComparison.Ordinal)) continue;
            // The value may not contain a quote, backslash, CR or LF, so no escape sequences ever
            // need decoding.
            var match = Regex.Match(line, "^addCfg\\(\"(?<name>[A-Za-z0-9_]+)\",\\s*\"(?<id>[0-9]{12})\",\\s*\"(?<value>[^\"\\\\\\r\\n]*)\"\\);$");
            // TryAdd makes a repeated field name fail here rather than overwrite the earlier
            // value.
            if (!match.Success || !fields.TryAdd(match.Groups["name"].Value, (match.Groups["id"].Value, match.Groups["value"].Value)))
                throw new InvalidDataException("The DHCP response contains an unsupported or duplicate field.");
        }
        return fields;
    }

    internal static ArcadyanNh20aDhcpTable Parse(string script)
    {
        Dictionary<string, (string Id, string Value)> fields = ReadFields(script);
        // A field passes only if it exists and carries exactly the expected ID.
        void Require(string name, string id)
        {
            if (!fields.TryGetValue(name, out var field) || field.Id != id) throw new InvalidDataException("The native DHCP field schema is incomplete or unrecognized.");
        }
        Require("lan_ip", "131076001000"); Require("lan_mask", "131077001000"); Require("static_enable", "131085001000");
        // Exactly 3 + 32 × 4 = 131 fields are required, so any field outside the known schema also
        // rejects the table.
        if (fields.Count != 3 + (Capacity * RowFields.Length) || fields["static_enable"].Value is not ("0" or "1") || !ManagedPortsHardwareAddress.IsHostIpv4(fields["lan_ip"].Value) || !IPAddress.TryParse(fields["lan_mask"].Value, out _))
            throw new InvalidDataException("The native DHCP inventory is not a supported complete table.");
        var rows = new List<ArcadyanDhcpRow>();
        bool ended = false;
        // The slot variable is declared outside the loop so the local Value function reads the
        // slot currently being checked.
        int slot;
        string Value(string field) => fields[Key(field, slot)].Value;
        for (slot = 0; slot < Capacity; slot++)
        {
            // 'active' is zero in every empty slot, so emptiness cannot be inferred from it.
            foreach (var (field, id) in RowFields) Require(Key(field, slot), id + (slot + 1).ToString("000", CultureInfo.InvariantCulture));
            var row = new ArcadyanDhcpRow(Value("mac"), Value("ip"), Value("name"), Value("active"));
            // An empty MAC marks an empty slot; once one is seen, any later filled slot is
            // rejected as a gap, so reservations always occupy slots 0 to Rows.Count − 1.
            if (row.Mac.Length == 0)
            {
                if (row.Ip.Length != 0 || row.Name.Length != 0 || row.Active is not ("" or "0")) throw new InvalidDataException("An empty DHCP slot carries unsupported values.");
                ended = true;
                continue;
            }
            // The MAC must already be in normalized form, the entry must be active, and the name
            // must be at most 39 printable ASCII characters with no MAC or IP repeated.
            if (ended || ManagedPortsHardwareAddress.Normalize(row.Mac) != row.Mac || !ManagedPortsHardwareAddress.IsHostIpv4(row.Ip) ||
                row.Active != "1" || row.Name.Length > 39 || row.Name.Any(c => c < ' ' || c > '~') || rows.Any(r => r.Mac == row.Mac || r.Ip == row.Ip))
                throw new InvalidDataException("The NH20A reservation table has a gap, a duplicate, a disabled entry or a value Peldedex does not support, so Peldedex will not change it.");
            rows.Add(row);
        }
        // Stored reservations with the global switch at "0" are refused rather than silently
        // re-enabled by a later plan.
        if (rows.Count > 0 && fields["static_enable"].Value != "1") throw new InvalidDataException("The NH20A holds reservations but has them switched off, so Peldedex will not change them.");
        return new ArcadyanNh20aDhcpTable(fields, rows);
    }

    /// <summary>Builds a complete change that cannot alter any other row.</summary>
    internal Dictionary<string, string> PlanAdd(string mac, string ip, string name)
    {
        // The IP must lie in the LAN subnet, the name must already have the Marker form, and the
        // table must have a free slot.
        if (!ManagedPortsHardwareAddress.IsCanonical(mac) || !ManagedPortsHardwareAddress.IsHostIpv4(ip) ||
            !LocalLanIpv4Resolver.SameSubnet(IPAddress.Parse(Fields["lan_ip"].Value), IPAddress.Parse(ip), IPAddress.Parse(Fields["lan_mask"].Value)) ||
            !name.StartsWith("peldedex-", StringComparison.Ordinal) || name.Length > 39 || !Regex.IsMatch(name, "^[a-z0-9-]+$") || Rows.Count == Capacity ||
            Rows.Any(r => r.Mac == mac || r.Ip == ip)) throw new InvalidOperationException("This reservation cannot be added without changing an existing one on the NH20A.");
        var values = Fields.ToDictionary(p => p.Key, p => p.Value.Value, StringComparer.Ordinal);
        values["static_enable"] = "1";
        // Rows are packed, so slot Rows.Count is the first free one; with 3 rows the new entry
        // fills static_*_0_3.
        values[Key("mac", Rows.Count)] = mac; values[Key("ip", Rows.Count)] = ip; values[Key("name", Rows.Count)] = name; values[Key("active", Rows.Count)] = "1";
        return values;
    }

    /// <summary>Removes one row and packs the rest; freed slots are blanked, not guessed.</summary>
    internal Dictionary<string, string> PlanRemove(ManagedPortsDhcpReservation expected)
    {
        // Only a single exact match of the full reservation is removed, so a row changed on the
        // router blocks the removal.
        ArcadyanDhcpRow[] matches = Rows.Where(r => r.Reservation == expected).ToArray();
        if (!expected.IsPeldedexMarked || matches.Length != 1) throw new InvalidOperationException("The reservation changed on the router. Refresh and review it again; nothing was removed.");
        var values = Fields.ToDictionary(p => p.Key, p => p.Value.Value, StringComparer.Ordinal);
        int index = Rows.ToList().IndexOf(matches[0]);
        // Every later slot moves up by one; removing index 1 of 3 rows copies slot 2 into 1 and
        // the empty slot 3 into 2.
        for (int slot = index; slot < Capacity - 1; slot++)
            foreach (var (field, _) in RowFields) values[Key(field, slot)] = Fields[Key(field, slot + 1)].Value;
        // The last slot has nothing after it to copy, so all four of its fields are set to empty
        // strings.
        foreach (var (field, _) in RowFields) values[Key(field, Capacity - 1)] = "";
        // Removing the only reservation also turns the global switch off.
        if (Rows.Count == 1) values["static_enable"] = "0";
        return values;
    }

    internal Dictionary<string, string> ExpectedRows(IReadOnlyList<ArcadyanDhcpRow> rows)
    {
        var expected = Fields.ToDictionary(p => p.Key, p => p.Value.Value, StringComparer.Ordinal);
        expected["static_enable"] = rows.Count == 0 ? "0" : "1";
        for (int slot = 0; slot < Capacity; slot++)
        {
            // Slots beyond the given rows are expected to read "0" for active and empty strings
            // for the other fields.
            if (slot >= rows.Count) foreach (var (field, _) in RowFields) expected[Key(field, slot)] = field == "active" ? "0" : "";
            else { var row = rows[slot]; expected[Key("mac", slot)] = row.Mac; expected[Key("ip", slot)] = row.Ip; expected[Key("name", slot)] = row.Name; expected[Key("active", slot)] = row.Active; }
        }
        return expected;
    }

    /// <summary>
    /// Equal only when both maps have the same number of keys and every read value matches
    /// ordinally.
    /// </summary>
    internal bool EqualsValues(IReadOnlyDictionary<string, string> values) => Fields.Count == values.Count && Fields.All(p => values.TryGetValue(p.Key, out string? v) && v == p.Value.Value);
    /// <summary>
    /// For example, Key("ip", 5) gives "static_ip_0_5".
    /// </summary>
    internal static string Key(string field, int slot) => $"static_{field}_0_{slot}";
    /// <summary>
    /// "My PC" becomes "peldedex-my-pc"; a name with no usable characters becomes "peldedex-host",
    /// and the 39-character cap matches the limit Parse accepts.
    /// </summary>
    internal static string Marker(string hostName) { string m = "peldedex-" + Regex.Replace(hostName.ToLowerInvariant(), "[^a-z0-9-]", "-").Trim('-'); if (m == "peldedex-") m += "host"; return m[..Math.Min(39, m.Length)].TrimEnd('-'); }
}
