/*
 * Lists, adds, deletes and applies pfSense NAT port-forward rules by reading and posting the
 * router's HTML forms. ListAsync collects rule ids from the edit links on the listing page,
 * fetches each edit page, and turns it into a PfSensePortForward through ParseRule. ParseRule
 * relies on regex helpers that read a select's chosen option or an input's value. Every POST
 * carries a token taken from a page fetched just before it, and ApplyAsync makes pending changes
 * take effect.
 */
using System.Globalization;
using System.Net;
using System.Text.RegularExpressions;

namespace Peldedex.Service.ManagedPorts;

internal sealed partial class PfSensePortForwardClient
{
    public async Task<IReadOnlyList<PfSensePortForward>> ListAsync(PfSenseSession session, CancellationToken cancellationToken)
    {
        var html = await GetStringAsync(session, "/firewall_nat.php", cancellationToken).ConfigureAwait(false);
        // A page without this heading, such as a login page or an error page, stops the listing
        // instead of producing an empty rule list.
        if (!Regex.IsMatch(html, "(?i)NAT: Port Forward"))
        {
            throw new InvalidOperationException("The pfSense NAT port-forward page was not recognized.");
        }

        // Each rule can be linked more than once, so ids are deduplicated and sorted; links to ids
        // 2, 0 and 2 give 0 then 2, and each edit page is fetched once.
        var ids = Regex.Matches(html, @"firewall_nat_edit\.php\?id=(\d+)")
            .Select(m => int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture))
            .Distinct()
            .OrderBy(id => id);

        var rules = new List<PfSensePortForward>();
        foreach (var id in ids)
        {
            var editHtml = await GetStringAsync(session, $"/firewall_nat_edit.php?id={id}", cancellationToken).ConfigureAwait(false);
            var rule = ParseRule(id, editHtml);
            // Rules whose external start port cannot be read are left out of the result.
            if (rule is not null)
            {
                rules.Add(rule);
            }
        }
        return rules;
    }

    public async Task AddAsync(PfSenseSession session, PfSensePortForward rule, CancellationToken cancellationToken)
    {
        // The empty edit page is fetched only for its CSRF token.
        var csrf = await GetStringAsync(session, "/firewall_nat_edit.php", cancellationToken).ConfigureAwait(false);
        // The form always forwards on the wan interface over IPv4 from any source to the WAN
        // address, with custom port numbers, one local IP, and a request for an associated
        // firewall rule. Only the internal start port is sent.
        var form = new Dictionary<string, string>
        {
            ["__csrf_magic"] = ExtractCsrf(csrf),
            ["interface"] = "wan",
            ["proto"] = rule.Protocol,
            ["ipprotocol"] = "inet",
            ["srctype"] = "any",
            ["src"] = "",
            ["srcmask"] = "",
            ["srcbeginport"] = "any",
            ["srcendport"] = "any",
            ["dsttype"] = "wanip",
            ["dst"] = "",
            ["dstmask"] = "",
            ["dstbeginport"] = "",
            ["dstbeginport_cust"] = rule.ExternalStartPort.ToString(CultureInfo.InvariantCulture),
            ["dstendport"] = "",
            ["dstendport_cust"] = rule.ExternalEndPort.ToString(CultureInfo.InvariantCulture),
            ["localtype"] = "single",
            ["localip"] = rule.TargetIp,
            ["localbeginport"] = "",
            ["localbeginport_cust"] = rule.InternalStartPort.ToString(CultureInfo.InvariantCulture),
            ["descr"] = rule.Description,
            ["filter-rule-association"] = "add-associated",
            ["save"] = "Save"
        };
        // The disabled field is added only for disabled rules, because an unchecked box is simply
        // absent from a posted form.
        if (!rule.Enabled)
        {
            form["disabled"] = "yes";
        }

        // The response is not inspected, so a rejected rule is not reported here.
        await PostAsync(session, "/firewall_nat_edit.php", form, cancellationToken).ConfigureAwait(false);
    }

    public async Task DeleteAsync(PfSenseSession session, int id, CancellationToken cancellationToken)
    {
        // The listing page is fetched only for a fresh token to go with the deletion.
        var list = await GetStringAsync(session, "/firewall_nat.php", cancellationToken).ConfigureAwait(false);
        var form = new Dictionary<string, string>
        {
            ["__csrf_magic"] = ExtractCsrf(list),
            ["act"] = "del",
            ["id"] = id.ToString(CultureInfo.InvariantCulture)
        };
        await PostAsync(session, "/firewall_nat.php", form, cancellationToken).ConfigureAwait(false);
    }

    public async Task ApplyAsync(PfSenseSession session, CancellationToken cancellationToken)
    {
        var page = await GetStringAsync(session, "/firewall_nat.php", cancellationToken).ConfigureAwait(false);
        if (!Regex.IsMatch(page, "name=\"apply\""))
        {
            return;
        }
        var form = new Dictionary<string, string>
        {
            ["__csrf_magic"] = ExtractCsrf(page),
            ["apply"] = "Apply Changes"
        };
        await PostAsync(session, "/firewall_nat.php", form, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when the external start port is unreadable, and otherwise fills in defaults for
    /// anything else that is missing.
    /// </summary>
    internal static PfSensePortForward? ParseRule(int id, string editHtml)
    {
        var protocol = SelectedOption(editHtml, "proto");
        // With no selected protocol option, the rule is treated as tcp.
        if (protocol.Length == 0)
        {
            protocol = "tcp";
        }

        var (start, end) = PortRange(editHtml, "dstbeginport", "dstendport");
        if (start == 0)
        {
            return null;
        }

        var target = InputValue(editHtml, "localip");
        // Passing the same name twice makes PortRange read a single field and return it as both
        // ends.
        var internalStart = PortRange(editHtml, "localbeginport", "localbeginport").Item1;
        if (internalStart == 0)
        {
            // If the internal port is unreadable, it defaults to the external start port.
            internalStart = start;
        }
        // The internal end keeps the width of the external range: external 8000–8010 with internal
        // start 9000 gives 9000–9010. A rule counts as enabled unless a disabled tag with
        // "checked" after its name is found.
        return new PfSensePortForward(
            id,
            protocol,
            start,
            end,
            target,
            internalStart,
            internalStart + (end - start),
            InputValue(editHtml, "descr"),
            !Regex.IsMatch(editHtml, "name=\"disabled\"[^>]*checked"));
    }

    /// <summary>
    /// An unreadable end port collapses the range to its start: begin 443 with no readable end
    /// gives (443, 443). A begin of 0 is passed through for the caller to reject.
    /// </summary>
    private static (int Begin, int End) PortRange(string html, string beginName, string endName)
    {
        var begin = PortField(html, beginName);
        var end = beginName == endName ? begin : PortField(html, endName);
        return (begin, end == 0 ? begin : end);
    }

    /// <summary>
    /// The dropdown's selected value is used first. If it is not a number from 1 to 65535, the
    /// "_cust" text input is tried instead. NumberStyles.None rejects signs and spaces, and 0 means
    /// no usable port.
    /// </summary>
    private static int PortField(string html, string name)
    {
        var named = SelectedOption(html, name);
        if (int.TryParse(named, NumberStyles.None, CultureInfo.InvariantCulture, out var fromOption)
            && fromOption is >= 1 and <= 65535)
        {
            return fromOption;
        }
        var custom = InputValue(html, name + "_cust");
        return int.TryParse(custom, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value is >= 1 and <= 65535
            ? value
            : 0;
    }

    private static string SelectedOption(string html, string selectName)
    {
        // The (?s) option lets the lazy .*? span lines, and it stops at the first </select> after
        // the name.
        var select = Regex.Match(html, "(?s)name=\"" + Regex.Escape(selectName) + "\".*?</select>");
        if (!select.Success)
        {
            return string.Empty;
        }
        // This needs the value attribute followed directly by " selected"; with no match,
        // Groups[1].Value is the empty string.
        var selected = Regex.Match(select.Value, "<option value=\"([^\"]*)\" selected");
        return selected.Groups[1].Value;
    }

    private static string InputValue(string html, string name)
    {
        // The name-before-value order is tried first, then value-before-name, both within one tag;
        // the value is HTML-decoded, and a missing input yields an empty string.
        var match = Regex.Match(html, "name=\"" + Regex.Escape(name) + "\"[^>]*value=\"([^\"]*)\"");
        if (match.Success)
        {
            return WebUtility.HtmlDecode(match.Groups[1].Value);
        }
        match = Regex.Match(html, "value=\"([^\"]*)\"[^>]*name=\"" + Regex.Escape(name) + "\"");
        return match.Success ? WebUtility.HtmlDecode(match.Groups[1].Value) : string.Empty;
    }
}
