/*
 * Reads and rebuilds DD-WRT's static-lease form by running regular expressions over raw page HTML
 * and the LAN status text. Parse gathers the page's input fields through Inputs, accepts the page
 * only when it looks like the Services lease form, and returns its rows numbered from zero.
 * Reservations and RowASaveWouldLoseFrom work on those rows, and Fields turns a table and a row
 * list back into the fields of a form post. ServesHostNetwork and IsDhcpServer read the setup
 * page, and ActiveLeases reads the live leases from the status text. The class keeps no state
 * between calls.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Peldedex.Core.ManagedPorts;
using Peldedex.Core.Networking;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// DD-WRT's own static leases page. The table travels as numbered fields
/// (lease0_hostname, lease0_hwaddr, lease0_ip, lease0_time).
/// </summary>
internal static partial class DdwrtStaticLeaseForm
{
    /// <summary>
    /// Takes the build tag from the page title, so a title such as "Router (build 12345)" gives
    /// "12345"; returns null when the title has no build in parentheses.
    /// </summary>
    internal static string? Build(string html)
    {
        var match = BuildTitleRegex().Match(html);
        return match is { Success: true } ? match.Groups["build"].Value : null;
    }

    /// <summary>
    /// Reservations flags a row as carrying this prefix with an ordinal, case-sensitive comparison.
    /// </summary>
    internal const string ReservationPrefix = "peldedex-";
    /// <summary>
    /// ReservationName cuts names to this length.
    /// </summary>
    internal const int HostNameMaxLength = 24;

    /// <summary>
    /// The page is accepted only when submit_button is "Services", static_leases parses as an
    /// integer, and the page script calls lease_add_submit and either lease_del_submit or
    /// lease_remove_submit. Any other page throws.
    /// </summary>
    internal static DdwrtLeaseTable Parse(string html)
    {
        ArgumentNullException.ThrowIfNull(html);
        var inputs = Inputs(html);
        if (inputs.TryGetValue("submit_button", out var button)
            && button == "Services"
            && inputs.TryGetValue("static_leases", out var countValue)
            && int.TryParse(countValue, out var count)
            && html.Contains("lease_add_submit(", StringComparison.Ordinal)
            && (html.Contains("lease_del_submit(", StringComparison.Ordinal) || html.Contains("lease_remove_submit(", StringComparison.Ordinal)))
        {
            // True when the page has lease_remove_submit but no lease_del_submit; the flag is
            // passed on to the table.
            var saveTrims = !html.Contains("lease_del_submit(", StringComparison.Ordinal);
            // The action attribute of the form named "setup", HTML-decoded; empty when there is no
            // such form.
            var action = FormActionRegex().Match(html) is { Success: true } action1 ? WebUtility.HtmlDecode(action1.Groups["action"].Value) : "";
            var rows = new List<DdwrtLeaseRow>();
            // Indexes come only from the four lease field names, so a lone leaseN_nodhcp field
            // never creates a row. Distinct merges each row's four fields into one index, and
            // Order sorts the indexes ascending.
            foreach (var index in inputs.Keys.Select(LeaseIndex).OfType<int>().Distinct().Order())
            {
                if (!inputs.TryGetValue($"lease{index}_hostname", out var hostName)
                    || !inputs.TryGetValue($"lease{index}_hwaddr", out var hardwareAddress)
                    || !inputs.TryGetValue($"lease{index}_ip", out var ipv4)
                    || !inputs.TryGetValue($"lease{index}_time", out var time))
                {
                    // A partial row is refused rather than read, because writing it back would
                    // drop or shift its fields.
                    throw new InvalidDataException("A DD-WRT static-lease row is incomplete.");
                }
                // The no-DHCP flag is true only when the value is exactly "1". Inputs leaves out
                // unchecked checkboxes, so an unchecked box reads as false.
                rows.Add(new(index, hostName, hardwareAddress, ipv4, time, inputs.TryGetValue($"lease{index}_nodhcp", out var noDhcp) && noDhcp == "1"));
            }
            // The rows must be numbered from zero without a gap.
            if (rows.Select((row, position) => row.Index != position).Any(gap => gap))
            {
                // For example, indexes 0, 1 and 3 fail here, because position 2 holds index 3.
                throw new InvalidDataException("DD-WRT's static-lease rows are not numbered in order.");
            }
            // The count is kept as the raw string so that Fields posts it back unchanged.
            return new(action, countValue, rows, saveTrims);
        }
        throw new InvalidDataException("This DD-WRT's Services page isn't a supported static-lease form.");
    }

    /// <summary>
    /// Rows whose hardware address does not normalize, or whose IP is not a host IPv4 address, are
    /// skipped rather than rejected.
    /// </summary>
    internal static IReadOnlyList<ManagedPortsDhcpReservation> Reservations(DdwrtLeaseTable table) =>
        [.. table.Rows
            .Where(row => ManagedPortsHardwareAddress.Normalize(row.HardwareAddress) is not null && ManagedPortsHardwareAddress.IsHostIpv4(row.Ipv4))
            .Select(row =>
            {
                var address = ManagedPortsHardwareAddress.Normalize(row.HardwareAddress)!;
                // The key joins the normalized address, the IP and the name, so rows that differ
                // in any one of these get different keys.
                return new ManagedPortsDhcpReservation($"{address}|{row.Ipv4}|{row.HostName}", row.HostName, address, row.Ipv4, row.HostName.StartsWith(ReservationPrefix, StringComparison.Ordinal));
            })];

    /// <summary>
    /// The index of the first row missing a name, hardware address or IP address,
    /// when a row from there on is not wholly blank; otherwise null.
    /// </summary>
    internal static int? RowASaveWouldLoseFrom(IReadOnlyList<DdwrtLeaseRow> rows)
    {
        // The position of the first row with an empty name, hardware address or IP; null when
        // every row has all three.
        var blank = rows.Select((row, index) => (row, index)).Where(item => item.row.HostName.Length == 0 || item.row.HardwareAddress.Length == 0 || item.row.Ipv4.Length == 0).Select(item => (int?)item.index).FirstOrDefault();
        // Rows [full, name only, blank] give 1, because row 1 is not blank. If every row from the
        // first incomplete one onward has IsBlank set, the result is null.
        return blank is { } position && rows.Skip(position).Any(row => !row.IsBlank) ? position : null;
    }

    /// <summary>
    /// Shows the index counted from one, so index 2 reads as "Reservation 3".
    /// </summary>
    internal static string WouldLoseReason(int index) =>
        $"Reservation {index + 1} on the router has no name, hardware address or IP address, and DD-WRT's save would lose it and every reservation after it. "
        + "Complete or delete it on the router's Services page first; nothing was changed.";

    /// <summary>The form's own fields followed by each row's lease fields, with
    /// the no-DHCP flag only where it is set.</summary>
    internal static List<KeyValuePair<string, string>> Fields(DdwrtLeaseTable table, string action, string changeAction, string submitType, IReadOnlyList<DdwrtLeaseRow> rows)
    {
        // static_leases repeats the count read from the page and is not worked out from rows.
        var fields = new List<KeyValuePair<string, string>>
        {
            new("submit_button", "Services"),
            new("action", action),
            new("change_action", changeAction),
            new("submit_type", submitType),
            new("commit", "1"),
            new("static_leases", table.CountValue),
        };
        // Each row's fields are named by its Index, not by where it sits in rows.
        foreach (var row in rows)
        {
            fields.Add(new($"lease{row.Index}_hostname", row.HostName));
            fields.Add(new($"lease{row.Index}_hwaddr", row.HardwareAddress));
            fields.Add(new($"lease{row.Index}_ip", row.Ipv4));
            fields.Add(new($"lease{row.Index}_time", row.Time));
            if (row.NoDhcp)
            {
                fields.Add(new($"lease{row.Index}_nodhcp", "1"));
            }
        }
        return fields;
    }

    /// <summary>
    /// Takes the OpenWrt form of the name, cuts it to HostNameMaxLength, then trims trailing
    /// hyphens. A 30-character name whose 24th character is '-' comes out as 23 characters.
    /// </summary>
    internal static string ReservationName(string hostName)
    {
        var name = OpenWrtDhcpTable.ReservationName(hostName);
        return name.Length <= HostNameMaxLength ? name : name[..HostNameMaxLength].TrimEnd('-');
    }

    internal static bool ServesHostNetwork(string setupHtml, string lanStatus, string hostIpv4)
    {
        if (!Inputs(setupHtml).TryGetValue("lan_proto", out var protocol) || protocol != "dhcp")
        {
            return false;
        }
        // SelectedOption returns null when there is no such select, so a page without one counts
        // as not forwarding.
        if (SelectedOption(setupHtml, "dhcpfwd_enable") == "1")
        {
            return false;
        }
        // A value with no '/' splits into one part and fails the Length check.
        var main = StatusValue(lanStatus, "lan_ip").Split('/', 2);
        return main.Length == 2
            && IPAddress.TryParse(main[0], out var lanAddress) && lanAddress.AddressFamily == AddressFamily.InterNetwork
            && int.TryParse(main[1], out var prefix) && prefix is >= 1 and <= 32
            && IPAddress.TryParse(hostIpv4, out var host) && host.AddressFamily == AddressFamily.InterNetwork
            && LocalLanIpv4Resolver.SameSubnet(lanAddress, host, OpenWrtDhcpTable.PrefixMask(prefix));
    }

    /// <summary>Whether the LAN runs DD-WRT's own DHCP server rather than a
    /// DHCP forwarder.</summary>
    internal static bool IsDhcpServer(string setupHtml) =>
        Inputs(setupHtml).TryGetValue("lan_proto", out var protocol) && protocol == "dhcp" && SelectedOption(setupHtml, "dhcpfwd_enable") != "1";

    /// <summary>The live leases from the LAN status, read five quoted values at
    /// a time; a list that doesn't divide into fives is read as none.</summary>
    internal static IReadOnlyList<ManagedPortsDhcpLease> ActiveLeases(string lanStatus)
    {
        // A missing dhcp_leases key gives an empty string, which yields no matches and so no
        // leases.
        var values = QuotedRegex().Matches(StatusValue(lanStatus, "dhcp_leases")).Select(match => match.Groups[1].Value).ToArray();
        if (values.Length == 0 || values.Length % 5 != 0)
        {
            return [];
        }
        var leases = new List<ManagedPortsDhcpLease>();
        for (var offset = 0; offset < values.Length; offset += 5)
        {
            var group = values.AsSpan(offset, 5).ToArray();
            // In each group of five, the first host IPv4 value and the first value that normalizes
            // as a hardware address are used, whatever their positions. A group missing either one
            // is skipped.
            var address = group.FirstOrDefault(ManagedPortsHardwareAddress.IsHostIpv4);
            var hardwareAddress = group.Select(ManagedPortsHardwareAddress.Normalize).OfType<string>().FirstOrDefault();
            if (address is not null && hardwareAddress is not null)
            {
                leases.Add(new(hardwareAddress, address));
            }
        }
        return leases;
    }

    private static string StatusValue(string status, string key)
    {
        // Status entries have the form {key::value}, and the value ends at the first '}'. A null
        // status is read as empty.
        var match = Regex.Match(status ?? "", "\\{" + Regex.Escape(key) + "::(?<value>[^}]*)\\}", RegexOptions.CultureInvariant);
        return match is { Success: true } ? match.Groups["value"].Value : "";
    }

    private static int? LeaseIndex(string name)
    {
        var match = LeaseFieldRegex().Match(name);
        // Matches only the hostname, hwaddr, ip and time fields with a one- to three-digit index;
        // any other name gives null.
        return match is { Success: true } && int.TryParse(match.Groups["index"].Value, out var index) && index < 1000 ? index : null;
    }

    private static Dictionary<string, string> Inputs(string html)
    {
        // Keys are compared ordinally, so field names are case-sensitive.
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Match input in InputTagRegex().Matches(html ?? ""))
        {
            var tag = input.Value;
            var name = Attribute(tag, "name");
            if (name is null)
            {
                continue;
            }
            // Buttons, and an unchecked checkbox or radio, are left out the way
            // a browser leaves them out of a form's fields; a lease field given
            // twice is refused.
            var type = (Attribute(tag, "type") ?? "text").ToLowerInvariant();
            if (type is "button" or "submit" or "reset" or "image"
                || (type is ("radio" or "checkbox") && !CheckedRegex().IsMatch(tag)))
            {
                continue;
            }
            // The first value for a name wins. A later duplicate of an ordinary field, or a second
            // checked radio or checkbox, is dropped without error.
            if (fields.TryAdd(name, WebUtility.HtmlDecode(Attribute(tag, "value") ?? "")))
            {
                continue;
            }
            if (type is not ("radio" or "checkbox") && LeaseIndex(name) is not null)
            {
                throw new InvalidDataException("A DD-WRT static-lease field appears twice.");
            }
        }
        return fields;
    }

    private static string? Attribute(string tag, string name)
    {
        // The attribute name must follow whitespace, and its value may be double-quoted,
        // single-quoted or unquoted. Matching ignores case, and a missing attribute gives null.
        var match = Regex.Match(tag, @"\s" + name + @"\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s>]+))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return match is { Success: true } ? match.Groups["v"].Value : null;
    }

    /// <summary>The value of the named select's selected option, falling back
    /// to its first option as a browser does when none is selected.</summary>
    internal static string? SelectedOption(string html, string name)
    {
        // Escaped quotes are unescaped first so that a select written inside a script string still
        // matches. The match stops at the first </select> after the name.
        var select = Regex.Match((html ?? "").Replace("\\\"", "\"", StringComparison.Ordinal), "<select\\b[^>]*\\bname=\"?" + Regex.Escape(name) + @"\b[\s\S]*?</select>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (!select.Success)
        {
            return null;
        }
        var options = Regex.Matches(select.Value, @"<option\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Select(match => match.Value).ToArray();
        // Returns null when the select has no options, or when the chosen option has no value
        // attribute.
        return (options.FirstOrDefault(option => CheckedOrSelectedRegex().IsMatch(option)) ?? options.FirstOrDefault()) is { } chosen ? Attribute(chosen, "value") : null;
    }

    /// <summary>
    /// Requires whitespace, '=', '/' or '&gt;' after "selected", so a longer attribute name that
    /// starts with "selected" does not count.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("\\sselected(?:\\s|=|/|>)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex CheckedOrSelectedRegex();

    /// <summary>
    /// Matches a whole input tag; Attribute then reads its name, type and value.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("<input\\b[^>]*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex InputTagRegex();

    /// <summary>
    /// Uses the same boundary rule as the selected pattern, applied to "checked".
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("\\schecked(?:\\s|=|/|>)", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex CheckedRegex();

    /// <summary>
    /// Accepts a build of four to six digits with an optional letter, inside the title.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("<title>[^<]*\\(build\\s+(?<build>[0-9]{4,6}[A-Za-z]?)\\)[^<]*</title>", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex BuildTitleRegex();

    /// <summary>
    /// Three digits at most, so an index is always below 1000.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("^lease(?<index>[0-9]{1,3})_(?:hostname|hwaddr|ip|time)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex LeaseFieldRegex();

    /// <summary>
    /// Matches only when name="setup" comes before action in the form tag.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("<form\\b[^>]*\\bname=\"setup\"[^>]*\\baction=\"(?<action>[^\"]*)\"", System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex FormActionRegex();

    /// <summary>
    /// Captures each single-quoted value, without handling escaped quotes.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex("'([^']*)'", System.Text.RegularExpressions.RegexOptions.CultureInvariant)]
    private static partial System.Text.RegularExpressions.Regex QuotedRegex();
}
