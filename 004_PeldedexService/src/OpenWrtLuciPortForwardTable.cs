using System.Globalization;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service;

// Pure decoding of the OpenWrt LuCI RPC firewall answer into forward rules.
// A "redirect" section is the LuCI port-forward concept (Name + Port); plain
// dnat sections without src_dport are destination NAT, a different concept,
// and are skipped rather than imported. A port range enters as "5000-5010"
// and stays a Peldedex range rule acting on every port.
internal static class OpenWrtLuciPortForwardTable
{
    /// <summary>
    /// Sections whose type is not "redirect", whose target is set to something other than DNAT, or
    /// which have no src_dport are skipped. A missing or non-object answer yields an empty list.
    /// </summary>
    internal static IReadOnlyList<OpenWrtRedirect> Parse(JsonElement firewallValues)
    {
        var redirects = new List<OpenWrtRedirect>();
        if (firewallValues.ValueKind != JsonValueKind.Object)
        {
            return redirects;
        }

        foreach (var property in firewallValues.EnumerateObject())
        {
            var section = property.Value;
            if (section.ValueKind != JsonValueKind.Object ||
                !string.Equals(Str(section, ".type"), "redirect", StringComparison.Ordinal))
            {
                continue;
            }

            var target = Str(section, "target");
            // An empty target counts as DNAT, since a redirect that leaves the target unset is
            // still a port forward.
            if (target.Length > 0 && !string.Equals(target, "DNAT", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var external = Str(section, "src_dport");
            if (external.Length == 0)
            {
                continue;
            }

            // The ".name" section id is what later set and delete calls address; the JSON key
            // stands in only when that field is absent.
            var id = Str(section, ".name");
            if (id.Length == 0)
            {
                id = property.Name;
            }

            var name = Str(section, "name");
            var proto = Str(section, "proto");
            // Without dest_port the forward keeps the external port, so "8080" maps to "8080".
            var target2 = Str(section, "dest_port");
            if (target2.Length == 0)
            {
                target2 = external;
            }

            var (srcStart, srcEnd) = ParseRange(external);
            var (targetStart, targetEnd) = ParseRange(target2);
            redirects.Add(new OpenWrtRedirect(
                id,
                name,
                ParseProtocol(proto),
                srcStart,
                srcEnd,
                targetStart,
                targetEnd,
                Str(section, "dest_ip"),
                !string.Equals(Str(section, "enabled"), "0", StringComparison.Ordinal)));
        }

        return redirects;
    }

    internal static IReadOnlyList<ManagedPortRule> ToManagedRules(IReadOnlyList<OpenWrtRedirect> redirects)
    {
        // One redirect may yield more than one managed rule, so the result can be longer than the
        // input.
        return redirects.SelectMany(redirect => redirect.ToManagedRules()).ToArray();
    }

    // A UCI option answers as a string; list options answer as an array of
    // strings, which LuCI shows as a space separated value (the dest IP may be
    // a list). Anything else is empty.
    private static string Str(JsonElement section, string name)
    {
        if (!section.TryGetProperty(name, out var value))
        {
            return string.Empty;
        }

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.ToString(),
            JsonValueKind.Array when value.GetArrayLength() > 0
                && value[0].ValueKind == JsonValueKind.String =>
                    string.Join(' ', value.EnumerateArray().Select(static entry => entry.GetString())),
            _ => string.Empty,
        };
    }

    /// <summary>
    /// Matching is by substring, so "tcp udp" gives Both, and the numbers 6 and 17 count as well.
    /// Any "6" digit counts as TCP. Empty input or "all" gives Both; unknown input falls back to Tcp.
    /// </summary>
    private static OpenWrtRedirectProtocol ParseProtocol(string proto)
    {
        var lower = proto.ToLowerInvariant();
        if (lower.Trim().Length == 0 || lower.Trim() == "all")
        {
            return OpenWrtRedirectProtocol.Both;
        }

        var tcp = lower.Contains("tcp") || lower.Contains('6');
        var udp = lower.Contains("udp") || lower.Contains("17");
        return tcp && udp ? OpenWrtRedirectProtocol.Both
            : udp ? OpenWrtRedirectProtocol.Udp
            : OpenWrtRedirectProtocol.Tcp;
    }

    /// <summary>
    /// Accepts "5000-5010" or "5000:5010"; a single port gives start == end. An unparsable side
    /// becomes 0, so "abc" gives (0, 0).
    /// </summary>
    private static (int Start, int End) ParseRange(string value)
    {
        var separators = new[] { '-', ':' };
        var parts = value.Split(separators, 2);
        var start = PortOrZero(parts[0]);
        var end = parts.Length > 1 ? PortOrZero(parts[1]) : start;
        return (start, end);
    }

    private static int PortOrZero(string value)
    {
        // NumberStyles.None rejects signs, spaces inside the number and separators, and values
        // outside 0..65535 become 0 rather than failing.
        return int.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port) &&
            port >= 0 && port <= 65535 ? port : 0;
    }

    internal static bool IsValidLanIpv4(string value)
    {
        return System.Net.IPAddress.TryParse(value, out var address) &&
            address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
            address.ToString() == value;
    }
}
