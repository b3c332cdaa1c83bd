/*
 * Talks to an OPNsense appliance's JSON REST API to list, add, delete and apply Destination NAT
 * port forwards, to read DHCP state, and to add or delete Dnsmasq static hosts and Kea
 * reservations. Connect validates the address, builds an HttpClient carrying Basic credentials and
 * returns an OpnSenseSession, and every other public method takes that session, so Connect comes
 * first. All requests go through GetJsonAsync or PostJsonAsync into ReadJsonAsync, which maps
 * 401/403 to RouterSignInRejectedException and non-JSON bodies to InvalidOperationException.
 * Writes are checked against the result or status marker in the reply, and ApplyAsync and
 * ReconfigureAsync are separate calls that reload the firewall ruleset or the DHCP service.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// Manages OPNsense Destination NAT rules through the firewall's own REST API, authenticated with the
/// configured API key and secret as HTTP Basic.
///
/// The router address must be an IPv4 literal. Requests go out without a proxy, redirects are not followed,
/// and the appliance's certificate is accepted as presented.
///
/// The API key carries effectively root access to the appliance. It travels base64-encoded in the
/// Authorization header of every request; it is never logged.
///
/// Only Destination NAT is handled.
/// <list type="bullet">
///     <item><description>Rules the appliance generated itself, rules without redirection and rules that are
///     not TCP or UDP are skipped when listing.</description></item>
///     <item><description><c>disabled</c> is sent as <c>"1"</c>/<c>"0"</c>.</description></item>
///     <item><description><c>delRule</c> takes the uuid as a POST path parameter, not in the body, and answers
///     <c>{"result":"deleted"}</c>.</description></item>
///     <item><description>Only the monolithic <c>apply</c> is exposed, so a change reloads the whole
///     ruleset.</description></item>
/// </list>
/// The DHCP routines at the bottom read the Dnsmasq and Kea state and add or delete static host entries and
/// reservations.
/// </summary>
internal sealed class OpnSenseDnatClient : IOpnSenseDnatClient, IOpnSenseDhcpClient
{
    /// <summary>
    /// Set as HttpClient.Timeout, so it bounds each single request rather than a whole listing or
    /// DHCP read; on expiry HttpClient cancels the request with a TaskCanceledException.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Replaces the network handler for tests; the address literal, base URL, and Authorization header still
    /// run through the same code a real enrolment uses.
    /// </summary>
    private readonly HttpMessageHandler? testHandler;

    /// <summary>
    /// With no test handler, Connect creates its own HttpClientHandler for each session.
    /// </summary>
    public OpnSenseDnatClient()
    {
    }

    internal OpnSenseDnatClient(HttpMessageHandler handler)
    {
        // Connect reuses this one handler for every session and never lets the HttpClient dispose
        // it, so the test keeps ownership.
        testHandler = handler;
    }

    /// <inheritdoc />
    public OpnSenseSession Connect(ManagedPortsConfiguration configuration, string apiSecret)
    {
        // Hostnames fail TryParse and IPv6 literals fail the family check, so only a dotted IPv4
        // address reaches the base URL.
        if (!IPAddress.TryParse(configuration.RouterAddress, out var host) || host.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            throw new InvalidOperationException("The OPNsense router address must be a valid IPv4 address.");
        }

        var baseAddress = new Uri($"https://{host}");
        var handler = testHandler ?? new HttpClientHandler
        {
            UseProxy = false, // a proxy would re-resolve and defeat IPv4 pinning
            AllowAutoRedirect = false, // a 30x back to the open internet must not carry the API key
            ServerCertificateCustomValidationCallback = (_, _, _, _) => true, // OPNsense uses a factory cert
        };
        // The client disposes the handler only when it created it, so the session's HttpClient
        // owns a real handler but never a test one.
        var http = new HttpClient(handler, disposeHandler: testHandler is null)
        {
            BaseAddress = baseAddress,
            Timeout = RequestTimeout,
        };
        // HTTP Basic form "user:secret" in UTF-8, then Base64; with user "key" and secret "s" the
        // header value is "Basic a2V5OnM=".
        var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{configuration.RouterUserName}:{apiSecret}"));
        http.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", credentials);
        return new OpnSenseSession(http, baseAddress);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<OpnSenseDnatRule>> ListAsync(OpnSenseSession session, CancellationToken cancellationToken)
    {
        // The document is disposed at the end of the method, so rows are turned into
        // OpnSenseDnatRule values before returning.
        using var document = await GetJsonAsync(session, "/api/firewall/d_nat/searchRule?current=1&rowCount=-1", cancellationToken).ConfigureAwait(false);
        // A reply without a "rows" array is treated as an unknown response instead of an empty
        // list, so a wrong endpoint is not read as "no rules".
        if (!document.RootElement.TryGetProperty("rows", out var rows) || rows.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException("The OPNsense Destination NAT search response was not recognized.");
        }
        var rules = new List<OpnSenseDnatRule>();
        foreach (var row in rows.EnumerateArray())
        {
            // Rows that ParseRow returns null for are skipped silently; the list holds only rules
            // it could fully parse.
            if (ParseRow(row) is { } rule)
            {
                rules.Add(rule);
            }
        }
        return rules;
    }

    /// <inheritdoc />
    public async Task<string> AddAsync(OpnSenseSession session, OpnSenseDnatRule rule, CancellationToken cancellationToken)
    {
        // addRule expects the fields nested under a "rule" object.
        var body = new Dictionary<string, object?>
        {
            ["rule"] = BuildRuleFields(rule),
        };
        using var document = await PostJsonAsync(session, "/api/firewall/d_nat/addRule", body, cancellationToken).ConfigureAwait(false);
        // Only a result of "saved", case-insensitive, counts as success; any other or missing
        // result throws with the detail Describe extracts.
        if (!string.Equals(Result(document.RootElement), "saved", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("OPNsense rejected the Destination NAT rule: " + Describe(document.RootElement));
        }
        // A missing uuid becomes an empty string, which the next check rejects, so callers always
        // get a non-empty id back.
        var uuid = document.RootElement.TryGetProperty("uuid", out var uuidElement) ? uuidElement.GetString() ?? "" : "";
        if (uuid.Length == 0)
        {
            throw new InvalidOperationException("OPNsense saved the Destination NAT rule but returned no uuid.");
        }
        return uuid;
    }

    /// <inheritdoc />
    public async Task DeleteAsync(OpnSenseSession session, string uuid, CancellationToken cancellationToken)
    {
        // The id goes into the URL path, so slashes and question marks are refused before escaping
        // to keep it a single segment of delRule.
        if (string.IsNullOrWhiteSpace(uuid) || uuid.Contains('/') || uuid.Contains('?'))
        {
            throw new InvalidOperationException("The OPNsense Destination NAT rule id is not valid.");
        }
        // An empty JSON object is posted as the body, since the uuid travels only in the path.
        using var document = await PostJsonAsync(session, "/api/firewall/d_nat/delRule/" + Uri.EscapeDataString(uuid), new Dictionary<string, object?>(), cancellationToken).ConfigureAwait(false);
        if (!string.Equals(Result(document.RootElement), "deleted", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"OPNsense did not delete Destination NAT rule " + uuid + ": " + Describe(document.RootElement));
        }
    }

    /// <inheritdoc />
    public async Task ApplyAsync(OpnSenseSession session, CancellationToken cancellationToken)
    {
        using var document = await PostJsonAsync(session, "/api/firewall/d_nat/apply", new Dictionary<string, object?>(), cancellationToken).ConfigureAwait(false);
        // Success needs a string "status" whose text, after leading whitespace, starts with "OK"
        // case-insensitively; " OK" and "ok done" pass, while a missing or numeric status reads as
        // "" and throws.
        if (!(document.RootElement.TryGetProperty("status", out var status) && status.ValueKind == JsonValueKind.String ? status.GetString() ?? "" : "").TrimStart().StartsWith("OK", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("OPNsense did not apply the firewall ruleset: " + Describe(document.RootElement));
        }
    }

    /// <summary>
    /// The rule fields OPNsense's <c>d_nat/addRule</c> expects.
    /// </summary>
    internal static Dictionary<string, object?> BuildRuleFields(OpnSenseDnatRule rule)
    {
        // Only protocol, destination ports, target, local port, description and enabled state come
        // from the rule; interface "wan", IPv4, source "any", destination "wanip" and the pass
        // action are fixed. A TCP rule for 8000-8010 to port 8000 sends port "8000-8010",
        // local-port "8000", and disabled "0" when enabled.
        var body = new Dictionary<string, object?>
        {
            ["disabled"] = rule.Enabled ? "0" : "1",
            ["interface"] = "wan",
            ["ipprotocol"] = "inet",
            ["protocol"] = rule.Protocol,
            ["source"] = new Dictionary<string, object?> { ["network"] = "any" },
            ["destination"] = new Dictionary<string, object?>
            {
                ["network"] = "wanip",
                ["port"] = PortText(rule.DestinationStartPort, rule.DestinationEndPort),
            },
            ["target"] = rule.TargetIp,
            ["local-port"] = rule.LocalPort.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ["pass"] = "pass",
            ["descr"] = rule.Description,
        };
        return body;
    }

    /// <summary>
    /// One <c>searchRule</c> row. Rules OPNsense generated itself and non-IPv4 rules are not Peldedex's and
    /// are left alone.
    /// </summary>
    internal static OpnSenseDnatRule? ParseRow(JsonElement row)
    {
        // Only a JSON true counts; a missing flag or a string "1" does not skip the row.
        if (row.TryGetProperty("is_automatic", out var automatic) && automatic.ValueKind == JsonValueKind.True)
        {
            return null;
        }
        // Rows whose nordr field is "1" are skipped.
        if (Str(row, "nordr") == "1")
        {
            return null;
        }
        // Lower-cased so "TCP" and "tcp" match, and the stored protocol is always one of "tcp",
        // "udp" or "tcp/udp".
        var protocol = Str(row, "protocol").ToLowerInvariant();
        if (protocol != "tcp" && protocol != "udp" && protocol != "tcp/udp")
        {
            return null;
        }
        // The key is the literal property name "destination.port"; TryGetProperty does not walk
        // nested objects.
        var (start, end) = SplitPort(Str(row, "destination.port"));
        // SplitPort returns (0, 0) for anything unparsable, and a reversed range such as "90-80"
        // is refused here.
        if (start == 0 || end < start)
        {
            return null;
        }
        var target = Str(row, "target");
        if (!IsIpv4(target))
        {
            return null;
        }
        // Only the first port of the local-port text is kept; a missing or invalid local port
        // falls back to the destination start, so "8080" with no local port maps to 8080.
        var localPort = SplitPort(Str(row, "local-port")).Item1;
        if (localPort == 0)
        {
            localPort = start;
        }
        // A missing uuid or description becomes "", and the rule is enabled unless disabled is
        // exactly "1".
        return new OpnSenseDnatRule(Str(row, "uuid"), protocol, start, end, target, localPort, Str(row, "descr"), Str(row, "disabled") != "1");
    }

    /// <summary>
    /// Splits on the first '-' or ':' only; "8000-8010" gives (8000, 8010), "80:90" gives (80, 90),
    /// "443" gives (443, 443), and "0-10" or "80-abc" give (0, 0) because either half failing voids
    /// the whole range.
    /// </summary>
    private static (int Start, int End) SplitPort(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return (0, 0);
        }
        // With a count of 2, a value such as "1-2-3" leaves "2-3" as the second part, which
        // ParsePort rejects.
        var parts = value.Split(['-', ':'], 2);
        var start = ParsePort(parts[0]);
        var end = parts.Length == 2 ? ParsePort(parts[1]) : start;
        return start == 0 || end == 0 ? (0, 0) : (start, end);
    }

    private static int ParsePort(string value)
    {
        // NumberStyles.None refuses signs, thousands separators and inner spaces, so "+80" and "8
        // 0" fail; outer spaces are trimmed first, and 0 or anything above 65535 also yields 0,
        // the "no port" value.
        if (!int.TryParse(value.Trim(), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var number) || number is < 1 or > 65535)
        {
            return 0;
        }
        return number;
    }

    /// <summary>
    /// Inverse of SplitPort for the values sent to addRule: (80, 80) gives "80" and (8000, 8010)
    /// gives "8000-8010".
    /// </summary>
    private static string PortText(int start, int end) => start == end
        ? start.ToString(System.Globalization.CultureInfo.InvariantCulture)
        : $"{start}-{end}";

    private static bool IsIpv4(string value) =>
        IPAddress.TryParse(value, out var address)
        && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
        && address.ToString() == value; // IPAddress.TryParse accepts shorthand forms such as "10.1"

    /// <summary>
    /// Numbers are returned as their raw JSON text, so 1 and "1" both read as "1"; booleans, nulls,
    /// objects and missing properties all read as "".
    /// </summary>
    private static string Str(JsonElement row, string name) => row.TryGetProperty(name, out var value)
        ? value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? "",
            JsonValueKind.Number => value.ToString(),
            _ => "",
        }
        : "";

    /// <summary>
    /// The service's own <c>result</c> marker, <c>saved</c>/<c>deleted</c>, that OPNsense's controllers
    /// answer with; see <see cref="Describe"/> when it is anything else.
    /// </summary>
    private static string Result(JsonElement root) => root.TryGetProperty("result", out var result) && result.ValueKind == JsonValueKind.String
        ? result.GetString() ?? ""
        : "";

    /// <summary>
    /// Whatever the rejection carries — validation failures first, then an error message, then the result
    /// marker.
    /// </summary>
    private static string Describe(JsonElement root)
    {
        // Validation details are returned as their raw JSON text, whatever their shape, and take
        // priority over any error message or result.
        if (root.TryGetProperty("validations", out var validations))
        {
            return validations.ToString();
        }
        if (root.TryGetProperty("errorMessage", out var message))
        {
            return message.ToString();
        }
        var result = Result(root);
        // An empty result is replaced with "unexpected response" so exception messages never end
        // in a bare colon.
        return result.Length == 0 ? "unexpected response" : result;
    }

    private static async Task<JsonDocument> GetJsonAsync(OpnSenseSession session, string path, CancellationToken cancellationToken)
    {
        // The caller owns and disposes the returned JsonDocument; the response can be disposed
        // here because the body is fully read into a string first.
        using var response = await session.Http.GetAsync(path, cancellationToken).ConfigureAwait(false);
        return await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<JsonDocument> PostJsonAsync(OpnSenseSession session, string path, IReadOnlyDictionary<string, object?> body, CancellationToken cancellationToken)
    {
        // Every POST sends a JSON body, an empty object "{}" when there are no fields, since
        // OPNsense's write endpoints take JSON.
        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var response = await session.Http.PostAsync(path, content, cancellationToken).ConfigureAwait(false);
        return await ReadJsonAsync(response, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<JsonDocument> ReadJsonAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        // Only 401 and 403 are mapped to a sign-in failure; other error statuses fall through to
        // parsing, so an HTML error page ends in the "did not return JSON" exception.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            throw new RouterSignInRejectedException("OPNsense rejected the API key or secret.");
        }
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return JsonDocument.Parse(text);
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("The OPNsense API did not return JSON; the origin may not be an OPNsense API.");
        }
    }

    /// <summary>
    /// Reads every section one request at a time and hands the raw elements to
    /// OpnSenseDhcpResponses.Parse.
    /// </summary>
    public async Task<OpnSenseDhcpState> ReadDhcpStateAsync(OpnSenseSession session, CancellationToken cancellationToken)
    {
        // The root is cloned because the document is disposed when this helper returns, and the
        // clone stays valid after that.
        async Task<JsonElement> Get(string path)
        {
            using var document = await GetJsonAsync(session, path, cancellationToken).ConfigureAwait(false);
            return document.RootElement.Clone();
        }

        var interfaces = await Get("/api/interfaces/overview/interfacesInfo").ConfigureAwait(false);
        var dnsmasq = await Get("/api/dnsmasq/settings/get").ConfigureAwait(false);
        // The range, host and lease searches run only when the settings reply has a "dnsmasq"
        // section; otherwise default, an Undefined JsonElement, is passed on in their place.
        var hasDnsmasq = dnsmasq.TryGetProperty("dnsmasq", out _);
        var ranges = hasDnsmasq ? await Get("/api/dnsmasq/settings/searchRange?current=1&rowCount=-1").ConfigureAwait(false) : default;
        var hosts = hasDnsmasq ? await Get("/api/dnsmasq/settings/searchHost?current=1&rowCount=-1").ConfigureAwait(false) : default;
        var dnsmasqLeases = hasDnsmasq ? await Get("/api/dnsmasq/leases/search?current=1&rowCount=-1").ConfigureAwait(false) : default;
        var kea = await Get(OpnSenseDhcpPaths.KeaSettings).ConfigureAwait(false);
        // The same gate for Kea: subnets, reservations and leases are fetched only when the
        // settings reply contains "dhcpv4".
        var hasKea = kea.TryGetProperty("dhcpv4", out _);
        var subnets = hasKea ? await Get("/api/kea/dhcpv4/searchSubnet?current=1&rowCount=-1").ConfigureAwait(false) : default;
        var reservations = hasKea ? await Get("/api/kea/dhcpv4/searchReservation?current=1&rowCount=-1").ConfigureAwait(false) : default;
        var leases = hasKea ? await Get("/api/kea/leases4/search?current=1&rowCount=-1").ConfigureAwait(false) : default;
        return OpnSenseDhcpResponses.Parse(interfaces, dnsmasq, ranges, hosts, dnsmasqLeases, kea, subnets, reservations, leases);
    }

    public async Task<string> AddDnsmasqHostAsync(OpnSenseSession session, string host, string ipv4, string hardwareAddress, string description, CancellationToken cancellationToken)
    {
        var payload = new Dictionary<string, object?>
        {
            ["host"] = new Dictionary<string, object?>
            {
                ["host"] = host,
                ["ip"] = ipv4,
                ["hwaddr"] = hardwareAddress.ToLowerInvariant(),
                ["descr"] = description,
            },
        };
        return await SaveAsync(session, "/api/dnsmasq/settings/addHost", payload, "Dnsmasq host", cancellationToken).ConfigureAwait(false);
    }

    public Task DeleteDnsmasqHostAsync(OpnSenseSession session, string uuid, CancellationToken cancellationToken) =>
        DeleteAsync(session, "/api/dnsmasq/settings/delHost/", uuid, "Dnsmasq host", cancellationToken);

    /// <summary>
    /// The subnet id passes OpnSenseDhcpResponses.RequireUuid before it goes into the body, and the
    /// reservation fields are nested under "reservation".
    /// </summary>
    public async Task<string> AddKeaReservationAsync(OpnSenseSession session, string subnetUuid, string ipv4, string hardwareAddress, string hostname, string description, CancellationToken cancellationToken)
    {
        var payload = new Dictionary<string, object?>
        {
            ["reservation"] = new Dictionary<string, object?>
            {
                ["subnet"] = OpnSenseDhcpResponses.RequireUuid(subnetUuid),
                ["ip_address"] = ipv4,
                ["hw_address"] = hardwareAddress.ToLowerInvariant(),
                ["hostname"] = hostname,
                ["description"] = description,
            },
        };
        return await SaveAsync(session, "/api/kea/dhcpv4/addReservation", payload, "Kea reservation", cancellationToken).ConfigureAwait(false);
    }

    public Task DeleteKeaReservationAsync(OpnSenseSession session, string uuid, CancellationToken cancellationToken) =>
        DeleteAsync(session, "/api/kea/dhcpv4/delReservation/", uuid, "Kea reservation", cancellationToken);

    public async Task ReconfigureAsync(OpnSenseSession session, OpnSenseDhcpService service, CancellationToken cancellationToken)
    {
        // Any service value other than Kea selects the Dnsmasq reconfigure endpoint.
        var path = service == OpnSenseDhcpService.Kea ? "/api/kea/service/reconfigure" : "/api/dnsmasq/service/reconfigure";
        using var document = await PostJsonAsync(session, path, new Dictionary<string, object?>(), cancellationToken).ConfigureAwait(false);
        var status = document.RootElement.TryGetProperty("status", out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
        // Stricter than ApplyAsync: the trimmed status must be exactly "ok" in any case, so "OK"
        // passes but "OK done" throws here.
        if (!string.Equals(status.Trim(), "ok", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("OPNsense did not reload its DHCP service: " + Describe(document.RootElement));
        }
    }

    /// <summary>
    /// Shared by both DHCP add calls; what only names the object in exception messages.
    /// </summary>
    private static async Task<string> SaveAsync(OpnSenseSession session, string path, IReadOnlyDictionary<string, object?> payload, string what, CancellationToken cancellationToken)
    {
        using var document = await PostJsonAsync(session, path, payload, cancellationToken).ConfigureAwait(false);
        if (!string.Equals(Result(document.RootElement), "saved", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"OPNsense rejected the {what}: " + Describe(document.RootElement));
        }
        var uuid = document.RootElement.TryGetProperty("uuid", out var value) ? value.GetString() ?? "" : "";
        // Unlike AddAsync, which accepts any non-empty uuid, the DHCP saves require
        // OpnSenseDhcpResponses.IsUuid to accept the returned id.
        if (!OpnSenseDhcpResponses.IsUuid(uuid))
        {
            throw new InvalidOperationException($"OPNsense saved the {what} but returned no uuid.");
        }
        return uuid;
    }

    private static async Task DeleteAsync(OpnSenseSession session, string path, string uuid, string what, CancellationToken cancellationToken)
    {
        // The id is appended to the path as returned by RequireUuid, with no URL escaping, and the
        // body is an empty object.
        using var document = await PostJsonAsync(session, path + OpnSenseDhcpResponses.RequireUuid(uuid), new Dictionary<string, object?>(), cancellationToken).ConfigureAwait(false);
        if (!string.Equals(Result(document.RootElement), "deleted", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"OPNsense did not delete the {what}: " + Describe(document.RootElement));
        }
    }
}

/// <summary>One interface as OPNsense reports it, reduced to its name and its IPv4 networks.</summary>
internal sealed record OpnSenseInterface(string Name, IReadOnlyList<string> Ipv4Cidrs);
