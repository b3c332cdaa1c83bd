/*
 * Turns the router's port-mapping script, made of a LAN address line plus addCfg lines, into a
 * fixed snapshot of 32 slots by ten fields, checks that the used slots form a gapless prefix, and
 * parses those slots into rows. A SHA-256 digest over every raw value identifies the snapshot.
 * PlanCreate, PlanUpdate and PlanDelete require the caller's digest to match, edit a copy of the
 * values, and let Build list only the fields that differ. Simulate regenerates the script from
 * such a change and runs Parse on it, so a plan must pass the same checks as a table read from the
 * router.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Peldedex.Service;

internal sealed partial class ArcadyanPortMapTable
{
    internal const int SupportedCapacity = 32;
    internal const string Command = "ui_nat_port_mapping";
    internal const string CommandParameter = "forwarding_mod";

    /// <summary>
    /// The order of this list sets the order of lines in Simulate's script and of entries in
    /// EvidenceDigest, so reordering it changes every digest.
    /// </summary>
    internal static readonly IReadOnlyList<(string Name, string Id)> Fields =
    [
        ("enable", "786433"), ("description", "786434"), ("private_ip", "786435"),
        ("private_mac", "786436"), ("protocol", "786437"),
        ("private_port_start", "786438"), ("private_port_end", "786439"),
        ("public_port_start", "786440"), ("public_port_end", "786441"),
        ("RemoteHost", "786443")
    ];

    /// <summary>
    /// After Parse this holds all 320 entries, empty slots included. It is never modified after
    /// construction, and the planning methods edit copies of it.
    /// </summary>
    private readonly Dictionary<(string Field, int Slot), string> values;
    private ArcadyanPortMapTable(
        string lanIpv4,
        Dictionary<(string Field, int Slot), string> values,
        IReadOnlyList<ArcadyanPortMapRow> rows)
    {
        LanIpv4 = lanIpv4;
        this.values = values;
        Rows = rows;
    }

    internal string LanIpv4 { get; }
    internal int Capacity => SupportedCapacity;
    internal IReadOnlyList<ArcadyanPortMapRow> Rows { get; }
    /// <summary>
    /// The lookup never misses for a known field name and a slot from 0 to 31, because Parse
    /// requires all 320 entries.
    /// </summary>
    internal string RawValue(string field, int slot) => values[(field, slot)];

    internal ArcadyanPortMapTable Simulate(ArcadyanPortMapChange change)
    {
        RequireFresh(change.EvidenceDigest);
        // The change must name the single supported command and list each native ID only once,
        // because a duplicate would make the ToDictionary call below throw.
        if (change.Command != Command || change.CommandParameter != CommandParameter
            || change.ChangedFields.Select(f => f.Id).Distinct(StringComparer.Ordinal).Count()
                != change.ChangedFields.Count)
        {
            throw new InvalidDataException("The native change plan is invalid.");
        }

        Dictionary<string, ArcadyanPortMapField> changedById =
            change.ChangedFields.ToDictionary(f => f.Id, StringComparer.Ordinal);
        var script = new StringBuilder()
            .Append("var gszLanIP='").Append(LanIpv4).AppendLine("';");
        for (int slot = 0; slot < Capacity; slot++)
        {
            foreach (var (field, id) in Fields)
            {
                // Each slot and field takes the planned value when the change carries its ID, and
                // otherwise keeps the current raw value.
                string next = changedById.TryGetValue(FieldId(field, slot), out ArcadyanPortMapField? changed)
                    ? changed.Value
                    : RawValue(field, slot);
                // && binds tighter than ||. A changed field must carry the name pm_{field}_{slot},
                // and any value, changed or not, is refused if it holds a line break, quote or
                // backslash, which would split the generated line or fail AddCfgLine's value
                // pattern.
                if (changed is not null && changed.Name != $"pm_{field}_{slot}"
                    || next.Any(static c => c is '\n' or '\r' or '"' or '\\'))
                {
                    throw new InvalidDataException("The native change field is invalid.");
                }

                script.Append("addCfg(\"pm_").Append(field).Append('_').Append(slot)
                    .Append("\", \"").Append(FieldId(field, slot)).Append("\", \"")
                    .Append(next).AppendLine("\");");
            }
        }

        // Re-parsing applies the gapless-slot rule, the enable and protocol checks, the port
        // ranges and the LAN target rule to the planned result.
        return Parse(script.ToString());
    }

    /// <summary>
    /// Builds the 12-digit native ID from the field's base ID, then the one-based slot in three
    /// digits, then "000". For example, enable in slot 0 gives 786433001000 and RemoteHost in slot
    /// 31 gives 786443032000. An unknown field name makes Single throw.
    /// </summary>
    internal static string FieldId(string field, int slot) =>
        Fields.Single(item => item.Name == field).Id
        + (slot + 1).ToString("000", CultureInfo.InvariantCulture) + "000";

    /// <summary>
    /// Writes one slot|field=value line per slot and field, in slot order and then Fields order,
    /// and returns the SHA-256 as uppercase hex. Any change to a raw value, even in an empty slot,
    /// changes the digest.
    /// </summary>
    internal string EvidenceDigest()
    {
        var serialized = new StringBuilder();
        for (int slot = 0; slot < Capacity; slot++)
        {
            foreach (var (field, _) in Fields)
            {
                serialized.Append(slot).Append('|').Append(field).Append('=')
                    .Append(values[(field, slot)]).Append('\n');
            }
        }

        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(serialized.ToString())));
    }

    /// <summary>
    /// The lazy field group lets field names contain underscores. For pm_private_port_start_3 it
    /// grows until _3 followed by a quote can match, which gives field private_port_start and slot
    /// 3.
    /// </summary>
    [GeneratedRegex("^addCfg\\(\"pm_(?<field>[A-Za-z_]+?)_(?<slot>\\d{1,2})\",\\s*\"(?<id>\\d{12})\",\\s*\"(?<value>[^\"\\\\]*)\"\\);$")]
    private static partial Regex AddCfgLine();
    /// <summary>
    /// Only the shape of the address is checked here. Parse validates the address itself later.
    /// </summary>
    [GeneratedRegex("^var gszLanIP='(?<ip>[0-9.]{7,15})';$")]
    private static partial Regex LanIpLine();
    /// <summary>
    /// Matches the short 0.0.0.N form, in which a target is stored as a host number on the router's
    /// LAN.
    /// </summary>
    [GeneratedRegex(@"^0\.0\.0\.(?<host>\d{1,3})$")]
    private static partial Regex HostPartIp();

    internal static ArcadyanPortMapTable Parse(string script)
    {
        ArgumentNullException.ThrowIfNull(script);
        if (script.Length > 256 * 1024)
        {
            throw new InvalidDataException("The port-mapping script is unexpectedly large.");
        }

        string? lanIp = null;
        var values = new Dictionary<(string Field, int Slot), string>();
        foreach (string rawLine in script.Split('\n'))
        {
            // Trimming also removes the carriage return left behind when CRLF text is split on
            // newlines.
            string line = rawLine.Trim();
            Match ipMatch = LanIpLine().Match(line);
            if (ipMatch.Success)
            {
                if (lanIp is not null)
                {
                    throw new InvalidDataException("The port-mapping script declares the LAN address twice.");
                }

                lanIp = ipMatch.Groups["ip"].Value;
                continue;
            }

            // Other script lines are skipped, but any line that starts like a pm_ addCfg call must
            // match AddCfgLine completely.
            if (!line.StartsWith("addCfg(\"pm_", StringComparison.Ordinal))
            {
                continue;
            }

            Match match = AddCfgLine().Match(line);
            if (!match.Success)
            {
                throw new InvalidDataException("An unrecognized port-mapping configuration line was found.");
            }

            string field = match.Groups["field"].Value;
            int slot = int.Parse(match.Groups["slot"].Value, CultureInfo.InvariantCulture);
            if (!Fields.Any(item => item.Name == field))
            {
                throw new InvalidDataException($"Unknown port-mapping field '{field}'.");
            }
            if (slot >= SupportedCapacity)
            {
                throw new InvalidDataException("A port-mapping slot exceeds the supported capacity.");
            }
            // The ID must equal FieldId for that name and slot, so a line with the right name but
            // another slot's ID is refused.
            if (match.Groups["id"].Value != FieldId(field, slot))
            {
                throw new InvalidDataException($"Port-mapping field '{field}' slot {slot} has an unexpected native ID.");
            }
            if (!values.TryAdd((field, slot), match.Groups["value"].Value))
            {
                throw new InvalidDataException($"Port-mapping field '{field}' slot {slot} is duplicated.");
            }
        }

        if (lanIp is null || !System.Net.IPAddress.TryParse(lanIp, out System.Net.IPAddress? parsedLan)
            || parsedLan.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            throw new InvalidDataException("The port-mapping script does not declare a valid LAN IPv4 address.");
        }
        // Together with the per-line checks, a count of 320 means every field of every slot
        // appeared exactly once.
        if (values.Count != SupportedCapacity * Fields.Count)
        {
            throw new InvalidDataException(
                $"The port-mapping script is incomplete ({values.Count} of {SupportedCapacity * Fields.Count} fields).");
        }

        var rows = new List<ArcadyanPortMapRow>();
        // Slots must be used from 0 upward with no gap. Slots 0–2 used and slot 3 empty is fine,
        // but a used slot 5 after that throws. Rows therefore holds only the leading used slots,
        // and Rows.Count is the first empty slot.
        bool reachedEmptyRow = false;
        for (int slot = 0; slot < SupportedCapacity; slot++)
        {
            bool empty = IsEmpty(values, slot);
            if (empty)
            {
                reachedEmptyRow = true;
                continue;
            }

            if (reachedEmptyRow)
            {
                throw new InvalidDataException($"Port-mapping slot {slot} follows an empty slot; the native table is not compact.");
            }

            rows.Add(ParseRow(values, slot, lanIp));
        }

        return new ArcadyanPortMapTable(lanIp, values, rows);
    }

    /// <summary>
    /// A slot is empty when enable is empty or 0 and the nine other fields are all empty. A
    /// disabled rule with any other field set still counts as a row.
    /// </summary>
    private static bool IsEmpty(Dictionary<(string Field, int Slot), string> values, int slot) =>
        values[("enable", slot)] is "" or "0"
        && Fields.Where(item => item.Name != "enable").All(item => values[(item.Name, slot)].Length == 0);

    private static ArcadyanPortMapRow ParseRow(
        Dictionary<(string Field, int Slot), string> values,
        int slot,
        string lanIp)
    {
        string V(string field) => values[(field, slot)];
        // Inside a used slot, an empty enable value is refused, because only 1 and 0 are accepted.
        bool enabled = V("enable") switch
        {
            "1" => true,
            "0" => false,
            _ => throw new InvalidDataException($"Port-mapping slot {slot} has an unrecognized enabled state.")
        };
        ArcadyanPortMapProtocol protocol = V("protocol") switch
        {
            "tcp" => ArcadyanPortMapProtocol.Tcp,
            "udp" => ArcadyanPortMapProtocol.Udp,
            "both" => ArcadyanPortMapProtocol.Both,
            _ => throw new InvalidDataException($"Port-mapping slot {slot} has an unrecognized protocol.")
        };

        var row = new ArcadyanPortMapRow(
            slot, enabled, protocol,
            V("private_ip"), NormalizeTarget(V("private_ip"), lanIp, slot),
            V("private_mac"),
            Port(V("private_port_start"), slot), Port(V("private_port_end"), slot),
            Port(V("public_port_start"), slot), Port(V("public_port_end"), slot),
            V("description"), V("RemoteHost"));
        if (row.PrivateStartPort > row.PrivateEndPort || row.PublicStartPort > row.PublicEndPort)
        {
            throw new InvalidDataException($"Port-mapping slot {slot} has a reversed port range.");
        }

        return row;
    }

    private static int Port(string value, int slot)
    {
        // NumberStyles.None accepts digits only, so signs, spaces and an empty value fail, and so
        // do 0 and anything above 65535.
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int port)
            || port is < 1 or > 65535)
        {
            throw new InvalidDataException($"Port-mapping slot {slot} has an invalid port.");
        }

        return port;
    }

    private static string NormalizeTarget(string raw, string lanIp, int slot)
    {
        string subnet = lanIp[..(lanIp.LastIndexOf('.') + 1)];
        Match hostPart = HostPartIp().Match(raw);
        if (hostPart.Success)
        {
            int host = int.Parse(hostPart.Groups["host"].Value, CultureInfo.InvariantCulture);
            if (host is < 1 or > 254)
            {
                throw new InvalidDataException($"Port-mapping slot {slot} has an invalid host part.");
            }

            return subnet + host.ToString(CultureInfo.InvariantCulture);
        }

        // A full address must be IPv4, written exactly as IPAddress formats it, and must begin
        // with the LAN's first three parts.
        if (System.Net.IPAddress.TryParse(raw, out var address)
            && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
            && address.ToString() == raw
            && raw.StartsWith(subnet, StringComparison.Ordinal))
        {
            return raw;
        }

        throw new InvalidDataException($"Port-mapping slot {slot} has a target outside the router's LAN /24.");
    }

    // ---- Rule planning ---------------------------------------------------

    internal ArcadyanPortMapChange PlanCreate(
        ArcadyanPortMapRuleSpec spec, string expectedEvidenceDigest)
    {
        RequireFresh(expectedEvidenceDigest);
        // Because the used rows have no gaps, Rows.Count is the first empty slot. When all 32
        // slots are used, the table is full.
        int slot = Rows.Count;
        if (slot >= Capacity)
        {
            throw new InvalidOperationException(
                "The router's port-forwarding table is full. No router rule was changed.");
        }

        // The values are copied so this snapshot stays unchanged. WriteSpec edits the copy, and
        // Build compares it with the original.
        return Build(expectedEvidenceDigest, WriteSpec(
            new Dictionary<(string Field, int Slot), string>(values), slot, spec));
    }

    internal ArcadyanPortMapChange PlanUpdate(
        ArcadyanPortMapRow expected, ArcadyanPortMapRuleSpec spec,
        string expectedEvidenceDigest)
    {
        RequireFresh(expectedEvidenceDigest);
        RequireEditable(expected);
        // Only the expected row's slot is rewritten. Every other slot keeps its raw values, so
        // Build reports differences in that slot alone.
        return Build(expectedEvidenceDigest, WriteSpec(
            new Dictionary<(string Field, int Slot), string>(values), expected.Slot, spec));
    }

    internal ArcadyanPortMapChange PlanDelete(
        ArcadyanPortMapRow expected, string expectedEvidenceDigest)
    {
        RequireFresh(expectedEvidenceDigest);
        RequireEditable(expected);
        // The router's native table is positional: every later slot shifts up
        // and the whole table is submitted back. Shifting rows that are not
        // editable here is refused instead.
        foreach (ArcadyanPortMapRow later in Rows.Where(row => row.Slot > expected.Slot))
        {
            if (!later.IsRequirementComparable)
            {
                throw new InvalidOperationException(
                    $"Deleting slot {expected.Slot} would shift third-party slot {later.Slot}. "
                    + "No router rule was changed.");
            }
        }

        // Every slot from the deleted one through slot 30 takes the next slot's values, and slot
        // 31 is cleared. Deleting slot 2 of five rows moves slot 3 to 2 and slot 4 to 3, and
        // copies empty slot 5 into slot 4.
        var next = new Dictionary<(string Field, int Slot), string>(values);
        for (int slot = expected.Slot; slot < Capacity - 1; slot++)
        {
            foreach (var (field, _) in Fields)
            {
                next[(field, slot)] = values[(field, slot + 1)];
            }
        }

        foreach (var (field, _) in Fields)
        {
            next[(field, Capacity - 1)] = "";
        }

        return Build(expectedEvidenceDigest, next);
    }

    private void RequireFresh(string expectedEvidenceDigest)
    {
        // The table is a fixed snapshot, so a matching digest shows the caller reviewed exactly
        // this content. The comparison is ordinal, and therefore case-sensitive, against uppercase
        // hex.
        if (!string.Equals(expectedEvidenceDigest, EvidenceDigest(), StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The router table changed since it was reviewed. Refresh and review again. "
                + "No router rule was changed.");
        }
    }

    private void RequireEditable(ArcadyanPortMapRow expected)
    {
        // The reviewed row must still sit at its slot, must compare equal to the current row
        // there, and must also be editable here.
        ArcadyanPortMapRow? current = Rows.FirstOrDefault(row => row.Slot == expected.Slot);
        if (current is null || current != expected)
        {
            throw new InvalidOperationException(
                "The reviewed router row is no longer at that position. No router rule was changed.");
        }

        if (!expected.IsRequirementComparable)
        {
            throw new InvalidOperationException(
                "That router row is third-party (ISP-managed, port-translated, or not editable here) "
                + "and stays read-only. No router rule was changed.");
        }
    }

    private Dictionary<(string Field, int Slot), string> WriteSpec(
        Dictionary<(string Field, int Slot), string> next,
        int slot,
        ArcadyanPortMapRuleSpec spec)
    {
        string subnet = LanIpv4[..(LanIpv4.LastIndexOf('.') + 1)];
        if (!System.Net.IPAddress.TryParse(spec.TargetIpv4, out var address)
            || address.ToString() != spec.TargetIpv4
            || !spec.TargetIpv4.StartsWith(subnet, StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "The target must be an IPv4 address in the router's LAN /24. No router rule was changed.");
        }

        // The text after the subnet is the host number. Only 1–254 is allowed, and the router's
        // own address is refused.
        int host = int.Parse(spec.TargetIpv4[subnet.Length..], CultureInfo.InvariantCulture);
        if (host is < 1 or > 254 || spec.TargetIpv4 == LanIpv4)
        {
            throw new InvalidOperationException(
                "The target host is not a valid LAN client. No router rule was changed.");
        }

        foreach (var port in new[] { spec.PrivateStartPort, spec.PrivateEndPort, spec.PublicStartPort, spec.PublicEndPort })
        {
            if (port is < 1 or > 65535)
            {
                throw new InvalidOperationException(
                    "A port is outside 1-65535. No router rule was changed.");
            }
        }

        if (spec.PrivateStartPort > spec.PrivateEndPort
            || spec.PublicStartPort > spec.PublicEndPort)
        {
            throw new InvalidOperationException(
                "A port range is reversed. No router rule was changed.");
        }

        // A range is applied once to both sides, so both sides must agree.
        if (spec.PrivateStartPort != spec.PublicStartPort
            || spec.PrivateEndPort != spec.PublicEndPort)
        {
            throw new InvalidOperationException(
                "Peldedex forwards the same port range on both sides. No router rule was changed.");
        }

        if (spec.Protocol
            is not (ArcadyanPortMapProtocol.Tcp or ArcadyanPortMapProtocol.Udp
                or ArcadyanPortMapProtocol.Both))
        {
            throw new InvalidOperationException(
                "The router protocol is unsupported. No router rule was changed.");
        }

        // A description is at most 12 printable ASCII characters and, when it is non-empty, must
        // start with '*'.
        if (spec.Description.Length > 12
            || spec.Description.Any(static c => c < 0x20 || c > 0x7e)
            || spec.Description.Length != 0 && !spec.Description.StartsWith('*'))
        {
            throw new InvalidOperationException(
                "A new description must be a short Peldedex marker. No router rule was changed.");
        }

        next[("enable", slot)] = spec.Enabled ? "1" : "0";
        next[("protocol", slot)] = spec.Protocol switch
        {
            ArcadyanPortMapProtocol.Tcp => "tcp",
            ArcadyanPortMapProtocol.Udp => "udp",
            _ => "both"
        };
        next[("private_ip", slot)] = $"0.0.0.{host.ToString(CultureInfo.InvariantCulture)}";
        next[("private_mac", slot)] = "";
        next[("private_port_start", slot)] = spec.PrivateStartPort.ToString(CultureInfo.InvariantCulture);
        next[("private_port_end", slot)] = spec.PrivateEndPort.ToString(CultureInfo.InvariantCulture);
        next[("public_port_start", slot)] = spec.PublicStartPort.ToString(CultureInfo.InvariantCulture);
        next[("public_port_end", slot)] = spec.PublicEndPort.ToString(CultureInfo.InvariantCulture);
        next[("description", slot)] = spec.Description;
        next[("RemoteHost", slot)] = "";
        return next;
    }

    private ArcadyanPortMapChange Build(
        string digest,
        Dictionary<(string Field, int Slot), string> next)
    {
        var changed = new List<ArcadyanPortMapField>();
        for (int slot = 0; slot < Capacity; slot++)
        {
            foreach (var (field, id) in Fields)
            {
                // Each slot and field is compared ordinally, and each difference becomes a field
                // carrying its script name, native ID and new value.
                if (!string.Equals(values[(field, slot)], next[(field, slot)], StringComparison.Ordinal))
                {
                    changed.Add(new ArcadyanPortMapField(
                        $"pm_{field}_{slot}", FieldId(field, slot), next[(field, slot)]));
                }
            }
        }

        // A plan that changes nothing, such as an update that writes the same values back, is
        // refused.
        if (changed.Count == 0)
        {
            throw new InvalidOperationException(
                "The reviewed change would not alter the router. No router rule was changed.");
        }

        // The digest travels with the change so that Simulate can require the same snapshot.
        return new ArcadyanPortMapChange(Command, CommandParameter, changed, digest);
    }
}
