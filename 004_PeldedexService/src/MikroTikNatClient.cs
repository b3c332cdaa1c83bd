/*
 * Manages IPv4 destination-NAT rules on a RouterOS router through its REST API. ConnectAsync
 * checks the address, builds an HttpClient with Basic credentials and confirms the platform before
 * returning a MikroTikSession, which every later call must be given. All requests go through
 * SendAsync. It turns authentication failures, non-success statuses and non-JSON bodies into
 * InvalidOperationException, and returns a parsed JsonDocument that the caller disposes. ParseRule
 * filters the router's table down to rules this client can represent, BuildRuleFields produces the
 * fields for creating one, and ToManagedRule converts a rule to the core ManagedPortRule model.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service;

/// <summary>One IPv4 destination-NAT rule, projected from the RouterOS firewall REST API.</summary>
internal sealed record MikroTikNatRule(
    string Id,
    string Protocol,
    int DestinationStartPort,
    int DestinationEndPort,
    string TargetIp,
    int ToPort,
    string Comment,
    bool Enabled)
{
    /// <summary>
    /// Converts to the core model. An empty comment becomes "Port {start}", so start 8080 gives
    /// "Port 8080". Any protocol other than exactly "udp" maps to Tcp, and Id and ToPort are not
    /// carried over.
    /// </summary>
    internal ManagedPortRule ToManagedRule()
    {
        return new ManagedPortRule(
            Comment.Length == 0 ? $"Port {DestinationStartPort}" : Comment,
            DestinationStartPort,
            DestinationEndPort,
            Protocol == "udp" ? NetworkProtocol.Udp : NetworkProtocol.Tcp,
            TargetIp,
            Enabled);
    }
}

/// <summary>
/// Talks to a MikroTik RouterOS 7 router over its HTTPS REST API at
/// <c>/rest/ip/firewall/nat</c>: lists, creates and deletes IPv4 destination-NAT
/// rules in <c>chain=dstnat</c> with <c>action=dst-nat</c> and
/// <c>in-interface-list=WAN</c>. Only directly reachable hosts
/// (<c>to-addresses</c>) are supported; other rules in the table are never
/// touched. HTTPS is tried first with certificate validation skipped, because
/// routers ship a device-local self-signed certificate that the service could
/// not validate anyway; plain HTTP is the fallback only for routers that refuse
/// the HTTPS connection (the service is off). Credentials travel over Basic authentication.
/// </summary>
internal sealed partial class MikroTikNatClient : IMikroTikNatClient
{
    /// <summary>
    /// Set as HttpClient.Timeout, so it bounds every request on a session, including the platform
    /// probe.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Written into in-interface-list by BuildRuleFields and looked up by exact, case-sensitive
    /// name in HasWanInterfaceListAsync.
    /// </summary>
    internal const string WanInterfaceList = "WAN";
    /// <summary>
    /// When set, every session uses this one handler and the HttpClient never disposes it; when
    /// null, each session creates and owns its own handler.
    /// </summary>
    private readonly HttpMessageHandler? testHandler;

    public MikroTikNatClient()
    {
    }

    internal MikroTikNatClient(HttpMessageHandler handler)
    {
        testHandler = handler;
    }

    /// <summary>
    /// Returns a verified session that the caller then owns and must dispose. Throws
    /// InvalidOperationException for a non-IPv4 address or an origin that is not RouterOS.
    /// </summary>
    public async Task<MikroTikSession> ConnectAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken)
    {
        // TryParse also accepts IPv6, hence the family check. The URI is built from the parsed
        // address's normalized text, not from the configured string.
        if (!IPAddress.TryParse(configuration.RouterAddress, out var address)
            || address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            throw new InvalidOperationException("The MikroTik router address must be a valid IPv4 address.");
        }

        try
        {
            return await OpenAsync(new Uri($"https://{address}"), configuration, password, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException exception) when (exception.StatusCode is null &&
            exception.InnerException is System.Net.Sockets.SocketException { SocketErrorCode: System.Net.Sockets.SocketError.ConnectionRefused })
        {
            // A refused connection means the router offers no HTTPS service, so one
            // plain HTTP attempt follows. A failed TLS handshake on an open port does
            // not fall back. Anything with a status code was a real REST conversation.
            return await OpenAsync(new Uri($"http://{address}"), configuration, password, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    private async Task<MikroTikSession> OpenAsync(
        Uri origin,
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken)
    {
        // With AllowAutoRedirect off, a 3xx reply reaches SendAsync as a non-success status and
        // raises an error instead of being followed.
        var handler = testHandler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = (_, _, _, _) => true
        };
        // disposeHandler is true only for a handler created here, so disposing the session
        // releases that handler while an injected one survives.
        var http = new HttpClient(handler, disposeHandler: testHandler is null)
        {
            BaseAddress = origin,
            Timeout = RequestTimeout
        };
        // The credential is base64 of the UTF-8 text "user:password". A colon inside the user name
        // would shift where the password appears to begin.
        var credential = Convert.ToBase64String(
            Encoding.UTF8.GetBytes($"{configuration.RouterUserName}:{password}"));
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credential);
        var session = new MikroTikSession(http, origin);

        try
        {
            // This probe also proves the credentials, because SendAsync turns 401 and 403 into an
            // error before the platform is ever read.
            using var identity = await SendAsync(session, HttpMethod.Get, "/rest/system/resource", null, cancellationToken)
                .ConfigureAwait(false);
            // A non-object root, such as an array, yields an empty platform and fails the ordinal
            // check below.
            var platform = identity.RootElement.ValueKind == JsonValueKind.Object
                ? Str(identity.RootElement, "platform")
                : "";
            if (!string.Equals(platform, "MikroTik", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "The configured origin did not identify as a MikroTik RouterOS REST API.");
            }

            return session;
        }
        catch
        {
            // Any failure, including cancellation, disposes the session before rethrowing, so the
            // caller receives a session only on success.
            session.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Rows that ParseRule rejects are dropped silently, so other NAT entries never reach callers
    /// and cannot be changed through this list.
    /// </summary>
    public async Task<IReadOnlyList<MikroTikNatRule>> ListAsync(MikroTikSession session, CancellationToken cancellationToken)
    {
        using var document = await SendAsync(session, HttpMethod.Get, "/rest/ip/firewall/nat", null, cancellationToken)
            .ConfigureAwait(false);
        // An empty body arrives from SendAsync as "{}", an object, so it fails here rather than
        // reading as an empty table.
        if (document.RootElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException("The RouterOS NAT table response was not recognized.");
        }

        var rules = new List<MikroTikNatRule>();
        foreach (var row in document.RootElement.EnumerateArray())
        {
            var rule = ParseRule(row);
            if (rule is not null)
            {
                rules.Add(rule);
            }
        }

        return rules;
    }

    /// <summary>
    /// Any response shape other than an array holding an entry named exactly "WAN" gives false
    /// rather than throwing.
    /// </summary>
    public async Task<bool> HasWanInterfaceListAsync(MikroTikSession session, CancellationToken cancellationToken)
    {
        using var document = await SendAsync(session, HttpMethod.Get, "/rest/interface/list", null, cancellationToken)
            .ConfigureAwait(false);
        return document.RootElement.ValueKind == JsonValueKind.Array
            && document.RootElement.EnumerateArray().Any(list => Str(list, "name") == WanInterfaceList);
    }

    /// <summary>
    /// PUT on the table path creates the rule. If the reply lacks an id matching IsRuleId, this
    /// throws even though the router may already hold the new rule.
    /// </summary>
    public async Task<string> AddAsync(MikroTikSession session, MikroTikNatRule rule, CancellationToken cancellationToken)
    {
        using var document = await SendAsync(
            session,
            HttpMethod.Put,
            "/rest/ip/firewall/nat",
            BuildRuleFields(rule),
            cancellationToken).ConfigureAwait(false);
        var id = document.RootElement.ValueKind == JsonValueKind.Object
            ? Str(document.RootElement, ".id")
            : "";
        if (!IsRuleId(id))
        {
            throw new InvalidOperationException("RouterOS created the NAT rule but returned no rule id.");
        }

        return id;
    }

    public async Task DeleteAsync(MikroTikSession session, string id, CancellationToken cancellationToken)
    {
        // Validating first means only "*" followed by hex digits is ever interpolated into the URL
        // path.
        if (!IsRuleId(id))
        {
            throw new InvalidOperationException("The RouterOS NAT rule id is not valid.");
        }

        // The body is parsed only so SendAsync's status and JSON checks apply; the document itself
        // is discarded.
        using var document = await SendAsync(session, HttpMethod.Delete, $"/rest/ip/firewall/nat/{id}", null, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// to-ports spans the same width as dst-port. Start 8000, end 8010 and ToPort 9000 give
    /// "8000-8010" and "9000-9010", while a single port gives "80". Enabled false becomes disabled
    /// "true".
    /// </summary>
    internal static Dictionary<string, string> BuildRuleFields(MikroTikNatRule rule)
    {
        return new Dictionary<string, string>
        {
            ["chain"] = "dstnat",
            ["action"] = "dst-nat",
            ["protocol"] = rule.Protocol,
            ["dst-port"] = PortText(rule.DestinationStartPort, rule.DestinationEndPort),
            ["in-interface-list"] = WanInterfaceList,
            ["to-addresses"] = rule.TargetIp,
            ["to-ports"] = PortText(rule.ToPort, rule.ToPort + (rule.DestinationEndPort - rule.DestinationStartPort)),
            ["comment"] = rule.Comment,
            ["disabled"] = rule.Enabled ? "false" : "true"
        };
    }

    /// <summary>
    /// A managed rule: <c>dstnat</c>/<c>dst-nat</c> with an IPv4 target and a
    /// single TCP or UDP protocol. Unmanaged or computed values return null.
    /// </summary>
    internal static MikroTikNatRule? ParseRule(JsonElement row)
    {
        if (row.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // Chain and action are compared case-sensitively against the exact values BuildRuleFields
        // writes.
        if (Str(row, "chain") != "dstnat" || Str(row, "action") != "dst-nat")
        {
            return null;
        }

        var protocol = Str(row, "protocol");
        // Rules with any other protocol, or with none at all, are skipped.
        if (protocol != "tcp" && protocol != "udp")
        {
            return null;
        }

        var id = Str(row, ".id");
        if (!IsRuleId(id))
        {
            return null;
        }

        // Port lists such as "80,443", a missing dst-port, or ports out of range all give start 0
        // and reject the row.
        var (start, end) = SplitPort(Str(row, "dst-port"));
        if (start == 0)
        {
            return null;
        }

        var target = Str(row, "to-addresses");
        // IsIpv4 demands exact round-trip text, so address ranges and host names in to-addresses
        // are rejected.
        if (!IsIpv4(target))
        {
            return null;
        }

        var toPortText = Str(row, "to-ports");
        // An empty to-ports means the rule forwards to its own start port. A to-ports range keeps
        // only its start, so "9000-9010" gives 9000.
        var toPort = toPortText.Length == 0 ? start : SplitPort(toPortText).Start;
        if (toPort == 0)
        {
            return null;
        }

        // A rule the router marks invalid counts as disabled. Any value other than exactly "true"
        // counts as unset.
        var enabled = Str(row, "disabled") != "true" && Str(row, "invalid") != "true";
        return new MikroTikNatRule(id, protocol, start, end, target, toPort, Str(row, "comment"), enabled);
    }

    /// <summary>Parses <c>80</c> or <c>80-90</c>; returns (0, 0) when unparseable.</summary>
    private static (int Start, int End) SplitPort(string value)
    {
        // A comma marks a port list, which a single start/end pair cannot represent.
        if (string.IsNullOrWhiteSpace(value) || value.Contains(','))
        {
            return (0, 0);
        }

        // The limit of 2 puts everything after the first dash into the second part, so "80-90-100"
        // leaves "90-100", which ParsePort rejects, giving (0, 0).
        var parts = value.Split('-', 2);
        var start = ParsePort(parts[0]);
        var end = parts.Length == 2 ? ParsePort(parts[1]) : start;
        // "80" gives (80, 80), while a reversed range such as "90-80" gives (0, 0).
        return start != 0 && end >= start ? (start, end) : (0, 0);
    }

    private static int ParsePort(string value)
    {
        // NumberStyles.None forbids signs, inner spaces and separators, and Trim handles only
        // outer whitespace. 0 and values above 65535 return 0, so 0 doubles as the failure value.
        return int.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port)
            && port is >= 1 and <= 65535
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
        // The round-trip comparison rejects shorthand that TryParse accepts but normalizes, such
        // as "10.1", which parses as 10.0.0.1.
        return IPAddress.TryParse(value, out var address)
            && address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
            && address.ToString() == value;
    }

    /// <summary>
    /// The pattern is anchored and needs "*" plus 1 to 16 hex digits, so an empty string fails.
    /// </summary>
    internal static bool IsRuleId(string value) => RuleIdRegex().IsMatch(value);

    /// <summary>RouterOS generates ids such as <c>*1A</c>.</summary>
    [GeneratedRegex("^\\*[0-9A-Fa-f]{1,16}$", RegexOptions.CultureInvariant)]
    private static partial Regex RuleIdRegex();

    private static string Str(JsonElement row, string name)
    {
        // A missing property, or one holding a JSON number, boolean or null, reads as empty, so
        // callers compare strings without null checks.
        return row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
    }

    /// <summary>
    /// The caller owns the returned document and must dispose it.
    /// </summary>
    private static async Task<JsonDocument> SendAsync(
        MikroTikSession session,
        HttpMethod method,
        string path,
        IReadOnlyDictionary<string, string>? body,
        CancellationToken cancellationToken)
    {
        // The relative path resolves against the session client's BaseAddress, which is the origin
        // chosen in ConnectAsync.
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
        {
            // The dictionary serializes as a flat JSON object whose values are all strings.
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }

        using var response = await session.Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status checks so that an error reply can supply its detail
        // text.
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);

        // This is tested before the general success check so that rejected credentials get their
        // own message.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            throw new InvalidOperationException(
                "RouterOS rejected the user name or password, or the user may not use the REST API.");
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"RouterOS refused the request ({(int)response.StatusCode}): {ErrorDetail(text)}");
        }

        if (text.Length == 0)
        {
            // An empty success body becomes an empty object, so callers always receive a document
            // and their shape checks decide the outcome.
            return JsonDocument.Parse("{}");
        }

        try
        {
            return JsonDocument.Parse(text);
        }
        catch (JsonException)
        {
            throw new InvalidOperationException("The RouterOS REST API did not return JSON; the origin may not be a RouterOS 7 router.");
        }
    }

    /// <summary>
    /// Prefers "detail" and falls back to "message", returning empty if an object has neither. A
    /// body that is not JSON, or is JSON but not an object, gives "unexpected response".
    /// </summary>
    private static string ErrorDetail(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                var detail = Str(document.RootElement, "detail");
                return detail.Length != 0 ? detail : Str(document.RootElement, "message");
            }
        }
        catch (JsonException)
        {
        }

        return "unexpected response";
    }
}
