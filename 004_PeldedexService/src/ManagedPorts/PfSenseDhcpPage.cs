/*
 * Reads pfSense web UI HTML with regular expressions. It lists the DHCP interface tabs, and for
 * one interface it reads the enable flag, subnet, address pools and static mappings. It also reads
 * active leases from the lease page and collects form error messages. FormFields rebuilds the
 * name/value pairs a browser would submit for a form, and Set replaces one of them, so a caller
 * can read a page's fields, change some and post them back. Most parsers throw
 * InvalidOperationException when the expected markup is missing. Text, Cells, Attribute and
 * HasAttribute are the shared helpers that strip tags and decode entities.
 */
using System.Net;
using System.Text.RegularExpressions;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

internal static partial class PfSenseDhcpPage
{
    /// <summary>
    /// A lowercase letter followed by up to 31 lowercase letters, digits or underscores, so at most
    /// 32 characters: "opt1" passes, "LAN" and "1wan" fail.
    /// </summary>
    [GeneratedRegex("^[a-z][a-z0-9_]{0,31}$")]
    private static partial Regex InterfaceNamePattern();

    /// <summary>
    /// Returns the name unchanged when it matches, so a caller can check and use it in one
    /// expression.
    /// </summary>
    internal static string RequireInterfaceName(string name) =>
        InterfaceNamePattern().IsMatch(name) ? name : throw new InvalidOperationException("The pfSense interface name is not valid.");

    internal static IReadOnlyList<string> InterfaceNames(string page)
    {
        // Either the static mappings heading or a reference to services_dhcp.php is enough to
        // accept the page.
        if (!page.Contains("DHCP Static Mappings", StringComparison.Ordinal) && !page.Contains("services_dhcp.php", StringComparison.Ordinal)) throw new InvalidOperationException("The pfSense DHCP server page was not recognized.");
        // The lazy match stops at the first nav-pills list; without one, the whole page is
        // searched for tab links.
        Match menu = Regex.Match(page, @"(?s)<ul class=""nav nav-pills"">(.*?)</ul>");
        // The closing quote right after the name keeps the "&amp;id=" edit links out. Repeated
        // tabs collapse to one name.
        string[] names = Regex.Matches(menu.Success ? menu.Groups[1].Value : page, @"services_dhcp\.php\?if=([a-z][a-z0-9_]{0,31})""")
            .Select(match => match.Groups[1].Value).Distinct(StringComparer.Ordinal).ToArray();
        // A page with no tab menu but with a mappings section is treated as a single-interface
        // page, and the interface name comes from the form's action URL.
        if (names.Length == 0 && !menu.Success && page.Contains("DHCP Static Mappings", StringComparison.Ordinal))
        {
            Match form = Regex.Match(page, @"action=""/services_dhcp\.php\?if=([a-z][a-z0-9_]{0,31})""");
            if (form.Success) names = [form.Groups[1].Value];
        }
        // The result can be empty when neither the tabs nor the form action yield a name.
        return names;
    }

    internal static PfSenseDhcpInterface Parse(string name, string page)
    {
        if (!page.Contains("DHCP Static Mappings", StringComparison.Ordinal)) throw new InvalidOperationException("The pfSense DHCP server page was not recognized.");
        // InputTag gives an empty string when there is no enable input, which reads as disabled.
        // The whitespace before "checked" and the delimiter after it keep other attributes from
        // matching.
        bool enabled = Regex.IsMatch(InputTag(page, "enable"), "\\schecked(\\s|>|=|/)");
        Match subnet = Regex.Match(page, @"(?s)<span>Subnet</span>\s*</label>\s*<div[^>]*>\s*(\d{1,3}(?:\.\d{1,3}){3}/\d{1,2})\s*");
        List<ManagedPortsDhcpPool> pools = [];
        string first = InputValue(page, "range_from"), last = InputValue(page, "range_to");
        // The main range is added only when both ends pass IsHostIpv4, so missing or empty range
        // inputs are skipped silently.
        if (ManagedPortsHardwareAddress.IsHostIpv4(first) && ManagedPortsHardwareAddress.IsHostIpv4(last)) pools.Add(new ManagedPortsDhcpPool(first, last));
        // Extra pools come from the table headed "Pool Start". Unlike the main range, any row in
        // it that does not parse throws.
        Match table = Regex.Match(page, @"(?s)<th>Pool Start</th>.*?<tbody>(.*?)</tbody>");
        if (table.Success)
            foreach (Match row in Regex.Matches(table.Groups[1].Value, @"(?s)<tr>(.*?)</tr>"))
            {
                List<string> cells = Cells(row.Groups[1].Value);
                if (cells.Count < 2 || !ManagedPortsHardwareAddress.IsHostIpv4(cells[0]) || !ManagedPortsHardwareAddress.IsHostIpv4(cells[1])) throw new InvalidOperationException("A pfSense address pool row was not recognized.");
                pools.Add(new ManagedPortsDhcpPool(cells[0], cells[1]));
            }
        // Mappings is parsed from the same page, so Parse also throws when the static mapping
        // table is missing.
        return new PfSenseDhcpInterface(name, enabled, subnet.Success ? subnet.Groups[1].Value : null, pools, Mappings(name, page));
    }

    internal static IReadOnlyList<PfSenseStaticMapping> Mappings(string name, string page)
    {
        // Group 1 holds the header row and group 2 the body rows of the first table after the
        // heading.
        Match table = Regex.Match(page, @"(?s)DHCP Static Mappings</h2>.*?<thead>(.*?)</thead>\s*<tbody>(.*?)</tbody>");
        if (!table.Success) throw new InvalidOperationException("The pfSense static mapping table was not recognized.");
        List<string> headers = [.. Regex.Matches(table.Groups[1].Value, @"(?s)<th[^>]*>(.*?)</th>").Select(match => Text(match.Groups[1].Value))];
        // Columns are found by header text, ignoring case, so their order on the page does not
        // matter.
        int Column(string header) => headers.FindIndex(item => string.Equals(item, header, StringComparison.OrdinalIgnoreCase));
        int mac = Column("MAC address"), ip = Column("IP address"), host = Column("Hostname"), description = Column("Description");
        if (mac < 0 || ip < 0 || host < 0 || description < 0) throw new InvalidOperationException("The pfSense static mapping table columns were not recognized.");
        List<PfSenseStaticMapping> mappings = [];
        foreach (Match row in Regex.Matches(table.Groups[2].Value, @"(?s)<tr[^>]*>(.*?)</tr>"))
        {
            // Every row needs an edit link for this interface. The "&amp;" is matched as it
            // appears in the HTML source.
            Match edit = Regex.Match(row.Value, @"services_dhcp_edit\.php\?if=" + Regex.Escape(name) + @"&amp;id=(\d+)");
            List<string> cells = Cells(row.Groups[1].Value);
            // The row must reach the highest needed column: with columns 1, 2, 3 and 4 it needs at
            // least 5 cells.
            if (!edit.Success || cells.Count <= Math.Max(Math.Max(mac, ip), Math.Max(host, description))) throw new InvalidOperationException("A pfSense static mapping row was not recognized.");
            mappings.Add(new PfSenseStaticMapping(int.Parse(edit.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), cells[mac], cells[ip], cells[host], cells[description]));
        }
        return mappings;
    }

    internal static IReadOnlyList<ManagedPortsDhcpLease> ActiveLeases(string page)
    {
        // The lease table is identified by its tbody id "leaselist".
        Match table = Regex.Match(page, @"(?s)<thead>(.*?)</thead>\s*<tbody id=""leaselist"">(.*?)</tbody>");
        if (!table.Success) throw new InvalidOperationException("The pfSense DHCP lease page was not recognized.");
        List<string> headers = [.. Regex.Matches(table.Groups[1].Value, @"(?s)<th[^>]*>(.*?)</th>").Select(match => Text(match.Groups[1].Value))];
        int ip = headers.FindIndex(item => string.Equals(item, "IP Address", StringComparison.OrdinalIgnoreCase));
        int mac = headers.FindIndex(item => string.Equals(item, "MAC Address", StringComparison.OrdinalIgnoreCase));
        if (ip < 0 || mac < 0) throw new InvalidOperationException("The pfSense DHCP lease columns were not recognized.");
        List<ManagedPortsDhcpLease> leases = [];
        foreach (Match row in Regex.Matches(table.Groups[2].Value, @"(?s)<tr[^>]*>(.*?)</tr>"))
        {
            // Only rows carrying the active status icon count; expired or offline rows are
            // skipped.
            if (!Regex.IsMatch(row.Value, @"class=""fa [^""]*\bact"" title=""active""")) continue;
            List<string> cells = Cells(row.Groups[1].Value);
            // ElementAtOrDefault yields null when the row is short, and the empty fallback makes
            // the match fail. The MAC is searched within the cell, so extra text around it is
            // tolerated.
            Match address = Regex.Match(cells.ElementAtOrDefault(mac) ?? string.Empty, "(?i)\\b[0-9a-f]{2}(?::[0-9a-f]{2}){5}\\b");
            // Rows with a bad IP or MAC, or one that Normalize rejects, are dropped instead of
            // throwing, unlike the mapping rows.
            if (cells.Count > Math.Max(ip, mac) && ManagedPortsHardwareAddress.IsHostIpv4(cells[ip]) && address.Success &&
                ManagedPortsHardwareAddress.Normalize(address.Value) is { } normalized)
                leases.Add(new ManagedPortsDhcpLease(normalized, cells[ip]));
        }
        return leases;
    }

    internal static string InputErrors(string page)
    {
        // The messages are joined with single spaces, and blank items are left out. The result is
        // an empty string when the page has no error block.
        Match block = Regex.Match(page, @"(?s)<div class=""alert alert-danger input-errors"">.*?<ul>(.*?)</ul>");
        return block.Success ? string.Join(" ", Regex.Matches(block.Groups[1].Value, @"(?s)<li>(.*?)</li>").Select(match => Text(match.Groups[1].Value)).Where(text => text.Length > 0)) : string.Empty;
    }

    internal static List<KeyValuePair<string, string>> FormFields(string page, string action)
    {
        // The action must match exactly after escaping, and only the first matching form is read.
        Match form = Regex.Match(page, @"(?s)<form\b[^>]*action=""" + Regex.Escape(action) + @"""[^>]*>(.*?)</form>");
        if (!form.Success) throw new InvalidOperationException("The pfSense form was not recognized.");
        List<KeyValuePair<string, string>> fields = [];
        foreach (Match match in Regex.Matches(form.Groups[1].Value, @"(?s)<input\b[^>]*>|<select\b[^>]*>.*?</select>|<textarea\b[^>]*>.*?</textarea>"))
        {
            // The opening tag is everything up to the first '>', which is where name, disabled and
            // multiple are looked for.
            string element = match.Value, opening = element[..(element.IndexOf('>') + 1)];
            string? field = Attribute(opening, "name");
            // Nameless and disabled controls are left out because a browser does not submit them.
            if (field is null || HasAttribute(opening, "disabled")) continue;
            if (element.StartsWith("<input", StringComparison.OrdinalIgnoreCase))
            {
                string type = (Attribute(element, "type") ?? "text").ToLowerInvariant();
                if (type is "button" or "submit" or "reset" or "image" or "file") continue;
                if (type is "checkbox" or "radio")
                {
                    // A checked box or radio with no value attribute sends "on", the browser
                    // default; unchecked ones send nothing.
                    if (HasAttribute(element, "checked")) fields.Add(new(field, Attribute(element, "value") ?? "on"));
                    continue;
                }
                fields.Add(new(field, Attribute(element, "value") ?? string.Empty));
                continue;
            }
            if (element.StartsWith("<select", StringComparison.OrdinalIgnoreCase))
            {
                // A multiple select adds one pair per selected option, or none at all. A single
                // select uses the first selected option, or else the first option.
                string[] options = Regex.Matches(element, "<option\\b[^>]*>").Select(item => item.Value).ToArray(), selected = options.Where(option => HasAttribute(option, "selected")).ToArray();
                if (HasAttribute(opening, "multiple"))
                    fields.AddRange(selected.Select(option => new KeyValuePair<string, string>(field, Attribute(option, "value") ?? string.Empty)));
                else if ((selected.FirstOrDefault() ?? options.FirstOrDefault()) is { } chosen)
                    fields.Add(new(field, Attribute(chosen, "value") ?? string.Empty));
                continue;
            }
            // The remaining case is a textarea: its decoded text runs from the end of the opening
            // tag to the last '<', the start of its closing tag.
            fields.Add(new(field, WebUtility.HtmlDecode(element[opening.Length..element.LastIndexOf('<')])));
        }
        return fields;
    }

    internal static void Set(List<KeyValuePair<string, string>> fields, string name, string value)
    {
        // All pairs with this key are removed, compared ordinally, before one is appended. A
        // multi-valued field thus becomes single-valued and moves to the end of the list.
        fields.RemoveAll(item => item.Key == name);
        fields.Add(new(name, value));
    }

    /// <summary>
    /// Returns the first input whose name matches exactly, or an empty string when there is none.
    /// </summary>
    private static string InputTag(string page, string name) => Regex.Match(page, "<input\\b[^>]*\\sname=\"" + Regex.Escape(name) + @"""[^>]*>").Value;
    private static string InputValue(string page, string name) => Attribute(InputTag(page, name), "value") ?? string.Empty;
    private static List<string> Cells(string row) => [.. Regex.Matches(row, @"(?s)<td[^>]*>(.*?)</td>").Select(match => Text(match.Groups[1].Value))];
    /// <summary>
    /// Comments and tags become spaces, runs of whitespace collapse, entities are decoded, and the
    /// ends are trimmed: "&lt;b&gt;A&lt;/b&gt;&amp;amp; B" becomes "A &amp; B".
    /// </summary>
    private static string Text(string html) => WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "(?s)<!--.*?-->|<[^>]+>", " "), @"\s+", " ")).Trim();

    private static string? Attribute(string tag, string name)
    {
        // Accepts double-quoted, single-quoted or bare values, ignoring case. The leading \s keeps
        // "name" from matching inside "data-name".
        Match match = Regex.Match(tag, "\\s" + Regex.Escape(name) + @"\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase);
        return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Success ? match.Groups[2].Value : match.Groups[3].Value) : null;
    }

    /// <summary>
    /// Needs whitespace before the name and a delimiter after it, so bare boolean attributes such
    /// as "checked&gt;" match but longer names do not.
    /// </summary>
    private static bool HasAttribute(string tag, string name) => Regex.IsMatch(tag, "\\s" + Regex.Escape(name) + "(\\s|=|/|>)", RegexOptions.IgnoreCase);
}
