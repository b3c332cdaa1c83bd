/*
 * Talks to an OPNsense router's Destination NAT API over HTTPS. Connect builds an authenticated
 * HttpClient inside a session, and the list, add, delete and apply calls all send through
 * GetJsonAsync or PostJsonAsync. Both of those hand the response to ReadJsonAsync, which returns a
 * JsonDocument or throws. ListAsync keeps only rows that ParseRow can map to an IPv4 TCP/UDP port
 * forward, while AddAsync sends fields built by BuildRuleFields. Every failure surfaces as
 * InvalidOperationException, with the router's own reason appended where Describe finds one.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Peldedex.Service;

internal sealed class OpnSenseDnatClient : IOpnSenseDnatClient
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// When set, this handler replaces the one Connect would build. The HttpClient does not dispose
    /// it, so a test can reuse it across sessions.
    /// </summary>
    private readonly HttpMessageHandler? testHandler;

    public OpnSenseDnatClient()
    {
    }

    internal OpnSenseDnatClient(HttpMessageHandler handler)
    {
        testHandler = handler;
    }

    public OpnSenseSession Connect(Core.ManagedPorts.ManagedPortsConfiguration configuration, string apiSecret)
    {
        // Only an IPv4 literal is accepted. A host name fails TryParse, and an IPv6 literal fails
        // the family check.
        if (!IPAddress.TryParse(configuration.RouterAddress, out var ipv4) ||
            ipv4.AddressFamily != AddressFamily.InterNetwork)
        {
            throw new InvalidOperationException("The OPNsense router address must be a valid IPv4 address.");
        }

        var baseAddress = new Uri($"https://{ipv4}");
        var handler = testHandler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = static (_, _, _, _) => true,
        };
        // disposeHandler is true only for the handler created here, so a supplied test handler
        // stays owned by its caller.
        var http = new HttpClient(handler, disposeHandler: testHandler is null)
        {
            BaseAddress = baseAddress,
            Timeout = RequestTimeout,
        };
        // The user name and secret are joined with a colon, encoded as UTF-8 and then Base64.
        // Because this is a default header, every request made through the session carries it.
        var credential = Convert.ToBase64String(
            Encoding.UTF8.GetBytes(configuration.RouterUserName + ":" + apiSecret));
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
            "Basic",
            credential);
        return new OpnSenseSession(http, baseAddress);
    }

    public async Task<IReadOnlyList<OpnSenseDnatRule>> ListAsync(
        OpnSenseSession session,
        CancellationToken cancellationToken)
    {
        using var document = await GetJsonAsync(
            session,
            "/api/firewall/d_nat/searchRule?current=1&rowCount=-1",
            cancellationToken).ConfigureAwait(false);
        // Without a rows array the whole listing is refused rather than returned empty.
        if (!document.RootElement.TryGetProperty("rows", out var rows) || rows.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException("The OPNsense Destination NAT search response was not recognized.");
        }

        var rules = new List<OpnSenseDnatRule>();
        // Rows that ParseRow rejects are skipped silently. The result is therefore a filtered
        // view, not every rule on the router.
        foreach (var row in rows.EnumerateArray())
        {
            if (ParseRow(row) is { } rule)
            {
                rules.Add(rule);
            }
        }

        return rules;
    }

    public async Task<string> AddAsync(
        OpnSenseSession session,
        OpnSenseDnatRule rule,
        CancellationToken cancellationToken)
    {
        var body = new Dictionary<string, object>
        {
            ["rule"] = BuildRuleFields(rule),
        };
        using var document = await PostJsonAsync(
            session,
            "/api/firewall/d_nat/addRule",
            body,
            cancellationToken).ConfigureAwait(false);
        // Success means a string result equal to "saved", ignoring case. Anything else throws with
        // the validation or error text that Describe extracts.
        if (!string.Equals(Result(document.RootElement), "saved", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "OPNsense rejected the Destination NAT rule: " + Describe(document.RootElement));
        }

        var uuid = document.RootElement.TryGetProperty("uuid", out var value)
            ? value.GetString() ?? ""
            : "";
        // A missing or null uuid becomes the empty string and is treated as a failure, even though
        // the save was reported.
        if (uuid.Length == 0)
        {
            throw new InvalidOperationException("OPNsense saved the Destination NAT rule but returned no uuid.");
        }

        return uuid;
    }

    public async Task DeleteAsync(OpnSenseSession session, string uuid, CancellationToken cancellationToken)
    {
        // The id becomes part of the request path, so empty ids and ids with '/' or '?' are
        // refused. EscapeDataString then encodes whatever remains.
        if (string.IsNullOrWhiteSpace(uuid) || uuid.Contains('/') || uuid.Contains('?'))
        {
            throw new InvalidOperationException("The OPNsense Destination NAT rule id is not valid.");
        }

        using var document = await PostJsonAsync(
            session,
            "/api/firewall/d_nat/delRule/" + Uri.EscapeDataString(uuid),
            new Dictionary<string, object>(),
            cancellationToken).ConfigureAwait(false);
        if (!string.Equals(Result(document.RootElement), "deleted", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"OPNsense did not delete Destination NAT rule {uuid}: " + Describe(document.RootElement));
        }
    }

    public async Task ApplyAsync(OpnSenseSession session, CancellationToken cancellationToken)
    {
        using var document = await PostJsonAsync(
            session,
            "/api/firewall/d_nat/apply",
            new Dictionary<string, object>(),
            cancellationToken).ConfigureAwait(false);
        // A missing or non-string status becomes empty and fails the check. Leading whitespace
        // before "OK" is tolerated.
        var status = document.RootElement.TryGetProperty("status", out var value) &&
                     value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
        if (!status.TrimStart().StartsWith("OK", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "OPNsense did not apply the firewall ruleset: " + Describe(document.RootElement));
        }
    }

    /// <summary>
    /// Interface, address family, source and destination network are fixed; only protocol, ports,
    /// target, local port, description and enabled vary. The disabled flag is the inverse of
    /// Enabled. Ports 8000 to 8010 are sent as "8000-8010", while 8000 to 8000 is sent as "8000".
    /// </summary>
    internal static Dictionary<string, object> BuildRuleFields(OpnSenseDnatRule rule)
    {
        return new Dictionary<string, object>
        {
            ["disabled"] = rule.Enabled ? "0" : "1",
            ["interface"] = "wan",
            ["ipprotocol"] = "inet",
            ["protocol"] = rule.Protocol,
            ["source"] = new Dictionary<string, object> { ["network"] = "any" },
            ["destination"] = new Dictionary<string, object>
            {
                ["network"] = "wanip",
                ["port"] = PortText(rule.DestinationStartPort, rule.DestinationEndPort),
            },
            ["target"] = rule.TargetIp,
            ["local-port"] = rule.LocalPort.ToString(CultureInfo.InvariantCulture),
            ["pass"] = "pass",
            ["descr"] = rule.Description,
        };
    }

    /// <summary>
    /// Returns null for rows this client cannot represent: automatic rules, rows whose nordr is
    /// "1", protocols other than tcp, udp or tcp/udp, an invalid destination port range, or a
    /// target that is not a canonical IPv4 string.
    /// </summary>
    internal static OpnSenseDnatRule? ParseRow(JsonElement row)
    {
        if (row.TryGetProperty("is_automatic", out var automatic) && automatic.ValueKind == JsonValueKind.True)
        {
            return null;
        }

        if (Str(row, "nordr") == "1")
        {
            return null;
        }

        var protocol = Str(row, "protocol").ToLowerInvariant();
        if (protocol is not ("tcp" or "udp" or "tcp/udp"))
        {
            return null;
        }

        var (startPort, endPort) = SplitPort(Str(row, "destination.port"));
        // A reversed range such as "9000-8000" is rejected along with an unparsable one.
        if (startPort == 0 || endPort < startPort)
        {
            return null;
        }

        var target = Str(row, "target");
        if (!IsIpv4(target))
        {
            return null;
        }

        // Only the first part of local-port is used, so "80-90" yields 80. A blank or invalid
        // value falls back to the start port: destination "8080" with an empty local-port gives
        // 8080.
        var localPort = SplitPort(Str(row, "local-port")).Item1;
        if (localPort == 0)
        {
            localPort = startPort;
        }

        return new OpnSenseDnatRule(
            Str(row, "uuid"),
            protocol,
            startPort,
            endPort,
            target,
            localPort,
            Str(row, "descr"),
            Str(row, "disabled") != "1");
    }

    /// <summary>
    /// Splits at the first '-' or ':' into at most two parts, and a single port maps to itself.
    /// "443" gives (443, 443) and "1000:2000" gives (1000, 2000). "1-2-3" leaves "2-3" as the end,
    /// which fails to parse, so the result is (0, 0).
    /// </summary>
    private static (int Start, int End) SplitPort(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return (0, 0);
        }

        var parts = value.Split(['-', ':'], 2);
        var start = ParsePort(parts[0]);
        var end = parts.Length == 2 ? ParsePort(parts[1]) : start;
        return start == 0 || end == 0 ? (0, 0) : (start, end);
    }

    private static int ParsePort(string value)
    {
        // NumberStyles.None rejects signs, separators and inner spaces; Trim only removes outer
        // whitespace. Values outside 1 to 65535 return 0, which every caller treats as invalid.
        return int.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port) &&
               port is >= 1 and <= 65535
            ? port
            : 0;
    }

    private static string PortText(int start, int end)
    {
        return start == end
            ? start.ToString(CultureInfo.InvariantCulture)
            : $"{start}-{end}";
    }

    private static bool IsIpv4(string value)
    {
        // The round-trip comparison rejects strings that TryParse accepts but that do not print
        // back identically, such as shortened forms.
        return IPAddress.TryParse(value, out var address) &&
               address.AddressFamily == AddressFamily.InterNetwork &&
               address.ToString() == value;
    }

    private static string Str(JsonElement row, string name)
    {
        // Names are matched exactly, so "destination.port" is one literal property name, not a
        // nested path. Numbers use their raw text, so a numeric 1 compares equal to "1". Booleans,
        // null, objects and missing properties all give "".
        return row.TryGetProperty(name, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString() ?? "",
                JsonValueKind.Number => value.ToString(),
                _ => "",
            }
            : "";
    }

    private static string Result(JsonElement root)
    {
        return root.TryGetProperty("result", out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
    }

    /// <summary>
    /// Checks in order: validations (returned as raw JSON text), then errorMessage, then result,
    /// and finally a fixed fallback.
    /// </summary>
    private static string Describe(JsonElement root)
    {
        if (root.TryGetProperty("validations", out var validations))
        {
            return validations.ToString();
        }

        if (root.TryGetProperty("errorMessage", out var message))
        {
            return message.ToString();
        }

        var result = Result(root);
        return result.Length == 0 ? "unexpected response" : result;
    }

    private static async Task<JsonDocument> GetJsonAsync(
        OpnSenseSession session,
        string path,
        CancellationToken cancellationToken)
    {
        // The response is disposed on return, which is safe because ReadJsonAsync has already read
        // the whole body.
        using var response = await session.Http.GetAsync(path, cancellationToken).ConfigureAwait(false);
        return await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<JsonDocument> PostJsonAsync(
        OpnSenseSession session,
        string path,
        IReadOnlyDictionary<string, object> body,
        CancellationToken cancellationToken)
    {
        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await session.Http.PostAsync(path, content, cancellationToken).ConfigureAwait(false);
        return await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<JsonDocument> ReadJsonAsync(
        HttpResponseMessage response,
        CancellationToken cancellationToken)
    {
        // Only 401 and 403 get a dedicated message. Other error statuses fall through to parsing,
        // so a JSON error body is judged by the caller's result or status check.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            throw new InvalidOperationException("OPNsense rejected the API key or secret.");
        }

        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The caller owns the returned document and disposes it with using.
            return JsonDocument.Parse(text);
        }
        catch (JsonException)
        {
            throw new InvalidOperationException(
                "The OPNsense API did not return JSON; the origin may not be an OPNsense API.");
        }
    }
}
