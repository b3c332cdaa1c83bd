using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json.Nodes;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

// The part of the general reader that says what a forward is: in the edited file,
// and as the whole set that makes up the device's port forwarding.
internal static class RouterPackageForwards
{
    // The marker Peldedex puts in front of a forward that is not its own.
    internal const string ForeignPrefix = "(other) ";

    /// <summary>
    /// One router row becomes one rule per range and protocol. A row with an unknown protocol label
    /// becomes a TCP and a UDP rule, both under the foreign marker. A row whose ports cannot be
    /// read throws, unless its protocol is unknown, in which case it yields nothing.
    /// </summary>
    internal static IReadOnlyList<ManagedPortRule> ToRules(
        RouterPackageForwardTable forward, JsonObject row)
    {
        var answer = forward.Fields;

        var name = RouterPackageTables.Text(row[answer.Name]);
        if (forward.PercentEncodedNames)
        {
            name = PercentDecode(name);
        }

        var word = RouterPackageTables.Text(row[answer.Protocol]);

        // Where the router keeps a protocol number beside the label, a row whose number
        // does not match its label speaks no protocol Peldedex knows.
        var owned = forward.Protocols.FirstOrDefault(pair => string.Equals(pair.Value, word, StringComparison.Ordinal));
        // When no label matches, the default pair's key is null, and every later step reads that
        // as an unknown protocol.
        var protocol = owned.Key;
        var numberField = forward.ProtocolNumberField;
        if (protocol is not null && numberField is not null
            && !string.Equals(RouterPackageTables.Text(row[numberField]), forward.ProtocolNumbers![protocol], StringComparison.Ordinal))
        {
            protocol = null;
        }

        ValueTuple<int, int>[] ranges;
        try
        {
            // A ports field holds comma-separated entries such as "80,8000-8010". Reading splits
            // on the first character of RangeSeparator only, while FromRule writes the whole
            // string.
            ranges = answer.Ports is not null
                ? RouterPackageTables.Text(row[answer.Ports]).Split(',').Select(part =>
                    Range(part, forward.RangeSeparator[0])).ToArray()
                : [(Port(RouterPackageTables.Text(row[answer.ExternalStart])), EndPort(forward, row))];
        }
        catch (InvalidDataException) when (protocol is null)
        {
            // A forward which speaks no protocol is not a forward Peldedex speaks; it is
            // set up on the router, and Peldedex neither removes it nor carries it.
            return [];
        }

        // Port already keeps each end within 1 to 65535, so this catches a reversed range such as
        // "100-50".
        if (ranges.Any(range => range.Item1 < 1 || range.Item2 < range.Item1))
        {
            throw new InvalidDataException("A forward on the router has ports Peldedex cannot read.");
        }

        var start = ranges[0].Item1;
        var target = RouterPackageTables.Text(row[answer.Target]);

        // A forward with several ranges, or whose internal port is not its external
        // start, is no range Peldedex can answer for.
        var internalText = answer.InternalPort is not null ? RouterPackageTables.Text(row[answer.InternalPort])
            : answer.InternalStart is not null ? RouterPackageTables.Text(row[answer.InternalStart])
            : string.Empty;
        // An internal port counts as the rule's own when it is empty, repeats the ports text
        // exactly, or equals the start. These are the three shapes FromRule writes, so a row
        // Peldedex wrote reads back as its own.
        var foreign = ranges.Length > 1
            || internalText.Length > 0
                && internalText != (answer.Ports is null ? null : RouterPackageTables.Text(row[answer.Ports]))
                && (!int.TryParse(internalText.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var internalPort) || internalPort != start);

        // With no table of values, the field must hold a JSON Boolean true to count as enabled; a
        // missing field reads as disabled.
        var enabled = answer.Enabled is null
            || (forward.EnabledValues is null
                ? row[answer.Enabled] is JsonValue flag && flag.TryGetValue<bool>(out var on) && on
                : string.Equals(RouterPackageTables.Text(row[answer.Enabled]), forward.EnabledValues["True"], StringComparison.Ordinal));

        // What the router records for a port Peldedex did not make is carried as it stands,
        // under the marker Peldedex reads it by: renaming it would hide what may be somebody's service.
        var application = foreign || protocol is null ? ForeignPrefix + name : name;

        NetworkProtocol[] protocols = protocol switch
        {
            "Tcp" => [NetworkProtocol.Tcp],
            "Udp" => [NetworkProtocol.Udp],
            _ => [NetworkProtocol.Tcp, NetworkProtocol.Udp],
        };

        return ranges.SelectMany(range => protocols.Select(value =>
            new ManagedPortRule(application, range.Item1, range.Item2, value, target, enabled))).ToArray();
    }

    // The port which ends a range, or the port a forward with no second one forwards to.
    private static int EndPort(RouterPackageForwardTable forward, JsonObject row)
    {
        var answer = forward.Fields;

        // An end equal to SinglePortEnd, compared after trimming, stands for a single port and
        // reads as the start port.
        return answer.ExternalEnd is null
            ? Port(RouterPackageTables.Text(row[answer.ExternalStart]))
            : RouterPackageTables.Text(row[answer.ExternalEnd]).Trim() switch
            {
                var end when forward.SinglePortEnd is not null && end == forward.SinglePortEnd => Port(RouterPackageTables.Text(row[answer.ExternalStart])),
                var end => Port(end),
            };
    }

    // A forward built for a rule, in the shape the device's table keeps, whatever that shape is.
    internal static JsonObject FromRule(
        RouterPackageForwardTable forward, RouterPackageTable table, ManagedPortRule rule)
    {
        var answer = forward.Fields;
        // Numbers go out as JSON numbers only for a JSON table without StringValues; every other
        // table gets invariant digits as text.
        var json = table.Format == RouterPackageTableFormat.JsonArray && !table.StringValues;

        JsonNode Number(int value) => json
            ? JsonValue.Create(value)!
            : JsonValue.Create(value.ToString(CultureInfo.InvariantCulture))!;

        var row = RouterPackageForwards.Start(table);
        row[answer.Name] = forward.PercentEncodedNames ? PercentEncode(rule.Application) : rule.Application;
        // Each rule carries one protocol, and anything but Udp is written as Tcp.
        row[answer.Protocol] = forward.Protocols[rule.Protocol == NetworkProtocol.Udp ? "Udp" : "Tcp"];
        if (forward.ProtocolNumberField is { } numberField)
        {
            row[numberField] = forward.ProtocolNumbers![rule.Protocol == NetworkProtocol.Udp ? "Udp" : "Tcp"];
        }

        if (answer.Ports is not null)
        {
            row[answer.Ports] = rule.StartPort == rule.EndPort
                ? rule.StartPort.ToString(CultureInfo.InvariantCulture)
                : $"{rule.StartPort.ToString(CultureInfo.InvariantCulture)}{forward.RangeSeparator}{rule.EndPort.ToString(CultureInfo.InvariantCulture)}";
        }
        else
        {
            // The external port is the one that is asked for; where the second port
            // exists, a one-port entry writes what the table keeps for a single port.
            row[answer.ExternalStart] = Number(rule.StartPort);
            if (answer.ExternalEnd is not null)
            {
                // SinglePortEnd is parsed with NumberStyles.None, so it must be plain digits or
                // this throws. EndPort reads the same value back as a one-port forward.
                row[answer.ExternalEnd] = rule.StartPort == rule.EndPort && forward.SinglePortEnd is { } single
                    ? Number(int.Parse(single, NumberStyles.None, CultureInfo.InvariantCulture))
                    : Number(rule.EndPort);
            }
            else if (rule.StartPort != rule.EndPort)
            {
                throw new InvalidOperationException("This router keeps one port per forward; Peldedex would not add a range here.");
            }
        }

        if (answer.InternalPort is not null)
        {
            // The "Same" case copies the ports text written just above, so this step must stay
            // after the Ports step. A range with neither "Start" nor a ports field gets an empty
            // internal port.
            row[answer.InternalPort] = rule.StartPort == rule.EndPort || forward.RangeInternalPort == "Start"
                ? Number(rule.StartPort)
                : forward.RangeInternalPort == "Same" && answer.Ports is not null ? RouterPackageTables.Text(row[answer.Ports])! : string.Empty;
        }

        if (answer.InternalStart is not null)
        {
            row[answer.InternalStart] = Number(rule.StartPort);
        }

        if (answer.InternalEnd is not null)
        {
            row[answer.InternalEnd] = Number(rule.EndPort);
        }

        row[answer.Target] = rule.TargetIpv4;

        // A Boolean value, but shaped as this table shapes one.
        if (answer.Enabled is not null)
        {
            row[answer.Enabled] = forward.EnabledValues is null
                ? JsonValue.Create(rule.Enabled)!
                : forward.EnabledValues[rule.Enabled ? "True" : "False"];
        }

        return RouterPackageForwards.Complete(table, row);
    }

    // Ports apart, for a router whose row holds one port: Peldedex never adds a second
    // row, nor goes without a thing for lacking one.
    internal static IReadOnlyList<ManagedPortRule> Expand(IEnumerable<ManagedPortRule> rules, int maximumRows)
    {
        // For example, 8000-8002 becomes three rules of one port each. The limit is checked
        // against each rule alone; a rule over it throws, and the list built so far is never
        // returned.
        var expanded = new List<ManagedPortRule>();
        foreach (var rule in rules)
        {
            if (rule.EndPort - rule.StartPort + 1 > maximumRows)
            {
                throw new InvalidOperationException(
                    $"This router keeps one port per forward, and {rule.StartPort}-{rule.EndPort} is more ports than its table holds. Nothing was changed.");
            }

            for (var port = rule.StartPort; port <= rule.EndPort; port++)
            {
                expanded.Add(rule with { StartPort = port, EndPort = port });
            }
        }

        return expanded;
    }

    // A range read back as its ports, once each: carried apart they mean what a range
    // means, and diff one to one with what this asks for.
    internal static IReadOnlyList<ManagedPortRule> Fold(IEnumerable<ManagedPortRule> rules)
    {
        // Owned single ports with the same key are gathered into runs of consecutive ports, placed
        // where the key's first rule stood; later rules of that key are skipped. For example 80,
        // 81, 82 and 90 fold to 80-82 and 90-90. Other rules pass through in their order.
        var all = rules.ToArray();
        var folded = new List<ManagedPortRule>();
        var placed = new HashSet<(string, NetworkProtocol, string, bool)>();

        foreach (var rule in all)
        {
            // Only single ports Peldedex owns are folded; anything else is left as the
            // router holds it.
            if (!Expand(rule))
            {
                folded.Add(rule);
            }
            else if (placed.Add(Key(rule)))
            {
                var ports = all
                    .Where(other => Expand(other) && Key(other) == Key(rule))
                    .Select(other => other.StartPort)
                    .Order()
                    .ToArray();
                var start = ports[0];
                // The loop runs one past the last port so that the final run is always emitted.
                for (var index = 1; index <= ports.Length; index++)
                {
                    if (index >= ports.Length || ports[index] != ports[index - 1] + 1)
                    {
                        folded.Add(rule with { StartPort = start, EndPort = ports[index - 1] });
                        if (index < ports.Length)
                        {
                            start = ports[index];
                        }
                    }
                }
            }
        }

        return folded;
    }

    // What a new row holds before any of its values: the table's defaults.
    internal static JsonObject Start(RouterPackageTable table)
    {
        var row = new JsonObject();
        foreach (var (field, value) in table.Defaults)
        {
            row[field] = value;
        }

        return row;
    }

    // Every field the table keeps, in its order; one the row does not carry is sent empty.
    internal static JsonObject Complete(RouterPackageTable table, JsonObject row)
    {
        // A JSON table takes the row as built, with no padding.
        if (table.Format == RouterPackageTableFormat.JsonArray)
        {
            return row;
        }

        var padded = new JsonObject();
        foreach (var field in table.Fields)
        {
            // Each node is cloned because a JsonNode can belong to only one parent.
            padded[field] = row[field]?.DeepClone() ?? JsonValue.Create(string.Empty)!;
        }

        // A name stands under a name the device keeps by too, what the router made of it notwithstanding.
        if (table.KeptNameField is { } kept)
        {
            // This is set after padding, so the field is present even when Fields does not list
            // it. A row without it gets JSON null here rather than an empty string.
            padded[kept] = row[kept]?.DeepClone();
        }

        return padded;
    }

    // A name written the way the device writes one.
    internal static string PercentEncode(string text)
    {
        var output = new StringBuilder();
        // Each UTF-8 byte is judged on its own, and only unreserved ASCII is kept. "My App"
        // becomes "My%20App", and "é" becomes "%C3%A9".
        foreach (var wide in Encoding.UTF8.GetBytes(text))
        {
            var single = (char)wide;
            if (wide < 128 && (char.IsAsciiLetterOrDigit(single) || single is '*' or '-' or '.' or '_'))
            {
                output.Append(single);
            }
            else
            {
                output.Append('%').Append(wide.ToString("X2", CultureInfo.InvariantCulture));
            }
        }

        return output.ToString();
    }

    // A name the device writes percent-encoded, unless it was never written that way.
    internal static string PercentDecode(string text)
    {
        if (!text.Contains('%'))
        {
            return text;
        }

        var bytes = new List<byte>();
        for (var index = 0; index < text.Length; index++)
        {
            // Only a percent sign followed by two hex digits is an escape, so "100%" or "%zz"
            // stays as written.
            if (text[index] == '%' && index + 2 < text.Length && Uri.IsHexDigit(text[index + 1]) && Uri.IsHexDigit(text[index + 2]))
            {
                bytes.Add(Convert.ToByte(text.Substring(index + 1, 2), 16));
                index += 2;
            }
            else
            {
                // Plain characters go back to UTF-8 bytes so that escapes and text decode together
                // into one string.
                bytes.AddRange(Encoding.UTF8.GetBytes(text[index].ToString()));
            }
        }

        return Encoding.UTF8.GetString([.. bytes]);
    }

    /// <summary>
    /// "8000-8010" reads as (8000, 8010) and "80" as (80, 80); text with more than one separator
    /// cannot be read.
    /// </summary>
    private static ValueTuple<int, int> Range(string text, char separator)
    {
        var parts = text.Split(separator);
        return parts.Length switch
        {
            1 => (Port(parts[0]), Port(parts[0])),
            2 => (Port(parts[0]), Port(parts[1])),
            _ => throw new InvalidDataException("A forward on the router has ports Peldedex cannot read."),
        };
    }

    /// <summary>
    /// NumberStyles.None, applied after trimming, rejects signs, inner spaces and group separators.
    /// </summary>
    private static int Port(string text) =>
        int.TryParse(text.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port) && port is >= 1 and <= 65535
            ? port
            : throw new InvalidDataException("A forward on the router has ports Peldedex cannot read.");

    internal static bool Expand(ManagedPortRule rule) =>
        ManagedPortsReconcilePlanner.IsOwned(rule) && rule.StartPort == rule.EndPort;

    /// <summary>
    /// Single ports fold into one range only when all four of these agree.
    /// </summary>
    internal static (string, NetworkProtocol, string, bool) Key(ManagedPortRule rule) =>
        (rule.Application, rule.Protocol, rule.TargetIpv4, rule.Enabled);
}
