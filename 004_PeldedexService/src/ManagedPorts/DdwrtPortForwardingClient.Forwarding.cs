/*
 * Reads and rewrites a DD-WRT router's port range forwarding table through its web interface.
 * ReadRulesAsync fetches Forward.asp, and Parse turns the form's fields into rules.
 * ApplyRulesAsync fetches and validates the page the same way, then builds a complete replacement
 * table and posts it to apply.cgi. Each request gets its own HttpClient with the configured
 * credentials, and a 401 from either request becomes RouterSignInRejectedException.
 */
using System.Net;
using System.Text.RegularExpressions;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// DD-WRT's port range forwarding page. The table travels as numbered fields (name0, from0, to0,
/// pro0, ip0, enable0) with its row count in forward_entries; a save posts the whole table back.
/// A row for both protocols reads as one rule per protocol; a blank row is no rule.
/// </summary>
internal sealed partial class DdwrtPortForwardingClient : IDdwrtPortForwardingClient
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Caps the buffered response at 1 MiB; a larger page fails the request instead of being read.
    /// </summary>
    private const int MaxPageBytes = 1024 * 1024;
    private const string ForwardPage = "Forward.asp";

    public async Task<IReadOnlyList<ManagedPortRule>> ReadRulesAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken) =>
        Parse(await GetPageAsync(configuration, password, cancellationToken).ConfigureAwait(false));

    public async Task ApplyRulesAsync(ManagedPortsConfiguration configuration, string password, IReadOnlyList<ManagedPortRule> rules, CancellationToken cancellationToken)
    {
        // The page is read first, so a router that does not show this form is never posted to.
        Parse(await GetPageAsync(configuration, password, cancellationToken).ConfigureAwait(false));
        // forward_entries is the row count, so the posted table replaces the router's whole table.
        // Two rules post forward_entries=2 with fields suffixed 0 and 1; an empty list posts 0 and
        // clears the table.
        var fields = new List<KeyValuePair<string, string>>
        {
            new("submit_button", "Forward"),
            new("action", "ApplyTake"),
            new("change_action", ""),
            new("submit_type", ""),
            new("forward_entries", rules.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)),
        };
        for (var index = 0; index < rules.Count; index++)
        {
            var rule = rules[index];
            fields.Add(new($"name{index}", rule.Application));
            fields.Add(new($"from{index}", rule.StartPort.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            fields.Add(new($"to{index}", rule.EndPort.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // Each rule posts as tcp or udp. A row read as both therefore comes back as two
            // separate rows after a read and apply.
            fields.Add(new($"pro{index}", rule.Protocol == NetworkProtocol.Udp ? "udp" : "tcp"));
            fields.Add(new($"ip{index}", rule.TargetIpv4));
            // Left out when off, as a browser leaves out an unchecked checkbox.
            if (rule.Enabled)
            {
                fields.Add(new($"enable{index}", "on"));
            }
        }

        await PostAsync(configuration, password, fields, cancellationToken).ConfigureAwait(false);
    }

    internal static IReadOnlyList<ManagedPortRule> Parse(string html)
    {
        var inputs = Inputs(html);
        // The page must be the Forward form with a row count from 0 to 512; otherwise nothing is
        // read or written.
        if (!inputs.TryGetValue("submit_button", out var button) || button != "Forward"
            || !inputs.TryGetValue("forward_entries", out var countValue)
            || !int.TryParse(countValue, out var count) || count is < 0 or > 512)
        {
            throw new InvalidDataException("This DD-WRT's port range forwarding page isn't a supported form.");
        }

        var rules = new List<ManagedPortRule>();
        for (var index = 0; index < count; index++)
        {
            var name = inputs.GetValueOrDefault($"name{index}", "");
            var ip = inputs.GetValueOrDefault($"ip{index}", "");
            // The non-short-circuit | runs both parses, so both ports are always assigned. If
            // either port is missing or not a number, both become 0.
            if (!int.TryParse(inputs.GetValueOrDefault($"from{index}"), out var from)
                | !int.TryParse(inputs.GetValueOrDefault($"to{index}"), out var to))
            {
                from = to = 0;
            }

            if (name.Length == 0 && from == 0 && to == 0 && ip is "" or "0.0.0.0")
            {
                continue;
            }

            var enabled = inputs.ContainsKey($"enable{index}");
            // The protocol is a select, not an input, so it is read from the selected option. With
            // no option selected, the row counts as both and gives a TCP rule and a UDP rule with
            // the same ports.
            var protocol = DdwrtStaticLeaseForm.SelectedOption(html, $"pro{index}") ?? "both";
            if (protocol is "tcp" or "both")
            {
                rules.Add(new ManagedPortRule(name, from, to, NetworkProtocol.Tcp, ip, enabled));
            }

            if (protocol is "udp" or "both")
            {
                rules.Add(new ManagedPortRule(name, from, to, NetworkProtocol.Udp, ip, enabled));
            }
        }

        return rules;
    }

    private static async Task<string> GetPageAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
    {
        using var client = Client(configuration, password);
        using var response = await client.GetAsync(ForwardPage, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new RouterSignInRejectedException("DD-WRT rejected the user name or password.");
        }

        // Any other non-success status throws HttpRequestException.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task PostAsync(ManagedPortsConfiguration configuration, string password, IReadOnlyList<KeyValuePair<string, string>> fields, CancellationToken cancellationToken)
    {
        using var client = Client(configuration, password);
        using var request = new HttpRequestMessage(HttpMethod.Post, "apply.cgi")
        {
            Content = new FormUrlEncodedContent(fields)
        };
        // The Referer names the forwarding page, as a browser posting from that page would send
        // it.
        request.Headers.Referrer = new Uri(client.BaseAddress!, ForwardPage);
        using var response = await client.SendAsync(request, cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new RouterSignInRejectedException("DD-WRT rejected the user name or password.");
        }

        // 302 and 303 count as success because redirects are not followed here.
        if (response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.Found or HttpStatusCode.SeeOther))
        {
            throw new InvalidOperationException($"DD-WRT refused the port forwarding form ({(int)response.StatusCode}).");
        }
    }

    private static HttpClient Client(ManagedPortsConfiguration configuration, string password)
    {
        // Only an IPv4 literal is accepted; host names and IPv6 addresses throw.
        if (!IPAddress.TryParse(configuration.RouterAddress, out var address) ||
            address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            throw new InvalidOperationException("The DD-WRT router address must be a valid IPv4 address.");
        }

        // Proxies are bypassed and automatic redirects are off, so a redirect reaches PostAsync as
        // its own 302 or 303 status.
        var handler = new HttpClientHandler
        {
            UseProxy = false,
            Credentials = new NetworkCredential(configuration.RouterUserName, password),
            PreAuthenticate = true,
            AllowAutoRedirect = false
        };
        return new HttpClient(handler, disposeHandler: true)
        {
            BaseAddress = new Uri($"http://{address}/"),
            Timeout = RequestTimeout,
            MaxResponseContentBufferSize = MaxPageBytes
        };
    }

    /// <summary>The form's fields as a browser would send them: unchecked boxes and buttons left out, the first of a name kept.</summary>
    private static Dictionary<string, string> Inputs(string html)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (Match input in InputTagRegex().Matches(html ?? ""))
        {
            var tag = input.Value;
            if (Attribute(tag, "name") is not { } name)
            {
                continue;
            }

            // An input without a type counts as text and is kept. Buttons of every kind are
            // dropped, and radios and checkboxes count only when they carry checked.
            var type = (Attribute(tag, "type") ?? "text").ToLowerInvariant();
            if (type is "button" or "submit" or "reset" or "image"
                || (type is "radio" or "checkbox" && !CheckedRegex().IsMatch(tag)))
            {
                continue;
            }

            // The value is HTML-decoded, so value="a&amp;b" reads as a&b; a missing value reads as
            // empty.
            fields.TryAdd(name, WebUtility.HtmlDecode(Attribute(tag, "value") ?? ""));
        }

        return fields;
    }

    private static string? Attribute(string tag, string name)
    {
        // The attribute must follow whitespace, so asking for name does not match inside
        // data-name=. The value may be double-quoted, single-quoted, or bare up to whitespace or
        // >. For <input name=from0 value="80">, asking for value gives 80.
        var match = Regex.Match(tag, @"\s" + name + @"\s*=\s*(?:""(?<v>[^""]*)""|'(?<v>[^']*)'|(?<v>[^\s>]+))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return match is { Success: true } ? match.Groups["v"].Value : null;
    }

    [GeneratedRegex("<input\\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex InputTagRegex();

    /// <summary>
    /// checked must stand as its own word, followed by whitespace, =, / or &gt;, so both
    /// checked="checked" and a bare checked count.
    /// </summary>
    [GeneratedRegex("\\schecked(?:\\s|=|/|>)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CheckedRegex();
}
