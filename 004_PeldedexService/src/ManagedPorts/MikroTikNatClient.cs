/*
 * Reads and changes port forwards (dst-nat rules) and static DHCP leases on a RouterOS router
 * through its REST API, using Basic authentication. ConnectAsync must run first: it builds an
 * HttpClient, checks the platform reported by /rest/system/resource, and returns the session that
 * every other public method takes. Every call goes through SendAsync, which turns 401 and 403 into
 * RouterSignInRejectedException and other refusals into InvalidOperationException carrying the
 * router's detail. On success it returns the body as a JsonDocument that the caller disposes. Str,
 * Flag, Rows, ParseRule and the port helpers turn JSON rows into records and drop rows that do not
 * fit the expected shape, while BuildRuleFields builds the fields for a new rule. Every id passes
 * IsRuleId before it is placed in a request path.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

internal sealed partial class MikroTikNatClient : IMikroTikNatClient, IMikroTikDhcpClient
{
    /// <summary>
    /// Every rule built here is bound to this list as its in-interface-list, and
    /// HasWanInterfaceListAsync looks for it by exact, case-sensitive name.
    /// </summary>
    internal const string WanInterfaceList = "WAN";
    /// <summary>
    /// Set as HttpClient.Timeout, so each single request, including the platform check in
    /// OpenAsync, gives up after 20 seconds.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// When set, this handler is used for every session in place of a new HttpClientHandler, and no
    /// session disposes it.
    /// </summary>
    private readonly HttpMessageHandler? testHandler;

    // Reads the DHCP servers that exist on the router.
    // A disabled or invalid server is left out here, because the picker must not
    // invite a choice that the runner would refuse to act on.
    public async Task<IReadOnlyList<MikroTikDhcpServer>> ListDhcpServersAsync(
        MikroTikSession session,
        CancellationToken cancellationToken)
    {
        using var response = await SendAsync(
                session, HttpMethod.Get, "/rest/ip/dhcp-server", null, cancellationToken)
            .ConfigureAwait(false);
        // The last ToArray copies every value into records before the using declaration disposes
        // the document that the JsonElement rows belong to. A server whose name or interface is
        // missing or not a string becomes "" through Str and is dropped.
        return Rows(response, "DHCP server")
            .Where(row => !Flag(row, "disabled") && !Flag(row, "invalid"))
            .Select(row => new MikroTikDhcpServer(Str(row, "name"), Str(row, "interface")))
            .Where(server => server.Name.Length > 0 && server.Interface.Length > 0)
            .ToArray();
    }

    // Reads the addresses assigned to the router's interfaces.
    // A disabled or invalid address is left out, because it no longer takes effect.
    public async Task<IReadOnlyList<MikroTikInterfaceAddress>> ListAddressesAsync(
        MikroTikSession session,
        CancellationToken cancellationToken)
    {
        using var response = await SendAsync(
                session, HttpMethod.Get, "/rest/ip/address", null, cancellationToken)
            .ConfigureAwait(false);
        // Unlike the server list, a row whose address or interface is missing is kept, with "" in
        // that field.
        return Rows(response, "address")
            .Where(row => !Flag(row, "disabled") && !Flag(row, "invalid"))
            .Select(row => new MikroTikInterfaceAddress(Str(row, "address"), Str(row, "interface")))
            .ToArray();
    }

    // Reads every DHCP lease on the router, whether it was added by the service,
    // handed out by the server, or made by hand, so the manager can manage and list
    // its own leases alongside the rest.
    public async Task<IReadOnlyList<MikroTikDhcpLease>> ListLeasesAsync(
        MikroTikSession session,
        CancellationToken cancellationToken)
    {
        using var response = await SendAsync(
                session, HttpMethod.Get, "/rest/ip/dhcp-server/lease", null, cancellationToken)
            .ConfigureAwait(false);
        // No row is filtered here. Missing text fields become "" and missing flags become false,
        // so dynamic and disabled leases are listed as well.
        return Rows(response, "DHCP lease")
            .Select(row => new MikroTikDhcpLease(
                Str(row, ".id"), Str(row, "address"), Str(row, "mac-address"),
                Str(row, "server"), Flag(row, "dynamic"), Flag(row, "disabled"),
                Str(row, "status"), Str(row, "comment")))
            .ToArray();
    }

    // Adds a static lease and returns RouterOS's id for it. The address and the
    // MAC address are set together, so the lease is bound to that hardware address.
    // Throws if RouterOS refuses or returns no id, so no record is ever written
    // for a lease that was never made.
    public async Task<string> AddLeaseAsync(
        MikroTikSession session,
        string address,
        string macAddress,
        string server,
        string comment,
        CancellationToken cancellationToken)
    {
        // The values are sent exactly as given, with no format check on the address, MAC or server
        // name here. A bad value is rejected only by RouterOS, and SendAsync reports that refusal.
        var fields = new Dictionary<string, string>
        {
            ["address"] = address,
            ["mac-address"] = macAddress,
            ["server"] = server,
            ["comment"] = comment
        };
        using var response = await SendAsync(
                session, HttpMethod.Put, "/rest/ip/dhcp-server/lease", fields, cancellationToken)
            .ConfigureAwait(false);
        // A reply that is not an object, or has no string .id, leaves id as "" so the IsRuleId
        // check below throws.
        var id = response.RootElement.ValueKind == JsonValueKind.Object
            ? Str(response.RootElement, ".id") : "";
        if (!IsRuleId(id))
        {
            throw new InvalidOperationException("RouterOS created the DHCP lease but returned no id.");
        }
        return id;
    }

    // Removes one lease by its RouterOS id. Throws, rather than skipping, on a
    // malformed id, so a wrong path is never sent.
    public async Task DeleteLeaseAsync(MikroTikSession session, string id, CancellationToken cancellationToken)
    {
        // For example "*1A" passes, while "", "1A" or "*1A/x" throw before any request, so the id
        // can never add extra segments to the URL.
        if (!IsRuleId(id))
        {
            throw new InvalidOperationException("The RouterOS DHCP lease id is not valid.");
        }
        // The parsed reply is not read. The call matters only for the status checks in SendAsync,
        // and an empty success body comes back as {}.
        using var response = await SendAsync(
                session, HttpMethod.Delete, $"/rest/ip/dhcp-server/lease/{id}", null, cancellationToken)
            .ConfigureAwait(false);
    }

    // The REST API answers a list with a JSON array of objects; anything else is a
    // response the service does not recognize, and says so rather than being read
    // as though the router had no rules or leases at all.
    private static IEnumerable<JsonElement> Rows(JsonDocument document, string what)
    {
        if (document.RootElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException($"The RouterOS {what} response was not recognized.");
        }
        // Array entries that are not objects are skipped without error. The elements still belong
        // to the document, so callers must read them before it is disposed.
        return document.RootElement.EnumerateArray()
            .Where(row => row.ValueKind == JsonValueKind.Object)
            .ToArray();
    }

    // RouterOS sends its booleans as the strings "true" and "false".
    private static bool Flag(JsonElement row, string name) => Str(row, name) == "true";

    /// <summary>
    /// With this constructor, each OpenAsync call creates its own handler, and the session's client
    /// disposes it.
    /// </summary>
    public MikroTikNatClient()
    {
    }

    /// <summary>
    /// The given handler is shared by every session and is never disposed by them.
    /// </summary>
    internal MikroTikNatClient(HttpMessageHandler handler)
    {
        testHandler = handler;
    }

    // Reaches the router's REST API and proves this is really a RouterOS REST API
    // and that the account can use it, before anything else happens.
    // HTTPS first, because the user name and password are sent with every request
    // and must not travel in the clear where an HTTPS port exists to carry them.
    // HTTP is only the fallback, for a router with no HTTPS service: a failure that
    // refuses the HTTPS connection outright falls through to plain HTTP, while a rejected account never does.
    public async Task<MikroTikSession> ConnectAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken)
    {
        // Only an IPv4 literal is accepted, so a host name or an IPv6 address is refused before
        // any connection. The parsed address, not the raw text, is what goes into the origin URIs.
        if (!IPAddress.TryParse(configuration.RouterAddress, out var address) ||
            address.AddressFamily != AddressFamily.InterNetwork)
        {
            throw new InvalidOperationException("The MikroTik router address must be a valid IPv4 address.");
        }

        try
        {
            // No port is given, so the scheme's default port (443) is used, and 80 for the
            // fallback below.
            return await OpenAsync(new Uri($"https://{address}"), configuration, password, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (ex.StatusCode is null &&
            ex.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionRefused })
        {
            // Reached only when the HTTPS attempt got no HTTP status and the socket was actively
            // refused. A timeout, a TLS failure, a 401 or 403, or a wrong platform all propagate
            // from the HTTPS attempt without a retry.
            return await OpenAsync(new Uri($"http://{address}"), configuration, password, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Builds a session for one origin and checks it with a single GET. The returned session holds
    /// the HttpClient, and the caller must dispose it.
    /// </summary>
    private async Task<MikroTikSession> OpenAsync(
        Uri origin,
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken)
    {
        // The router's IP address is the target of these calls, so configured system
        // proxy settings are ignored here and the connection is made to the configured
        // address directly, so it cannot quietly be made through somewhere else.
        // ServerCertificateCustomValidationCallback is set to accept every
        // certificate, which bypasses the client's default chain and hostname
        // checks outright. The router's REST API serves a self-signed
        // certificate on a LAN address, and there is no pinned certificate or
        // name to validate it against, so this is what lets it connect at all.
        var handler = testHandler ?? new HttpClientHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            ServerCertificateCustomValidationCallback = (_, _, _, _) => true
        };
        // disposeHandler is true only for a handler created here, so the injected handler outlives
        // every session.
        var client = new HttpClient(handler, disposeHandler: testHandler is null)
        {
            BaseAddress = origin,
            Timeout = RequestTimeout
        };
        // The credential is "user:password", UTF-8 encoded and then Base64 encoded. As a default
        // header it goes with every request made through this client.
        var credential = Convert.ToBase64String(
            Encoding.UTF8.GetBytes($"{configuration.RouterUserName}:{password}"));
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credential);

        // The session is built before the check so SendAsync can use it, and so the catch below
        // has something to dispose.
        var session = new MikroTikSession(client, origin);
        try
        {
            using var response = await SendAsync(
                    session, HttpMethod.Get, "/rest/system/resource", null, cancellationToken)
                .ConfigureAwait(false);
            // The platform name is what says this is a RouterOS REST API rather
            // than some other service that happens to be answering on the same authority.
            var platform = response.RootElement.ValueKind == JsonValueKind.Object
                ? Str(response.RootElement, "platform") : "";
            // The comparison is ordinal and exact, so "mikrotik", an empty value or a missing
            // field all fail.
            if (!string.Equals(platform, "MikroTik", StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "The configured origin did not identify as a MikroTik RouterOS REST API.");
            }
            return session;
        }
        catch
        {
            // A client that was never handed to a caller is owned here; dispose it
            // so the failed connection attempt does not leak the handler.
            session.Dispose();
            // The bare rethrow keeps the original exception, so the refused-connection filter in
            // ConnectAsync still sees an HttpRequestException from this attempt.
            throw;
        }
    }

    /// <summary>
    /// Returns only the rules that ParseRule recognizes. Any other NAT rule on the router is left
    /// out of the result.
    /// </summary>
    public async Task<IReadOnlyList<MikroTikNatRule>> ListAsync(
        MikroTikSession session,
        CancellationToken cancellationToken)
    {
        using var response = await SendAsync(
                session, HttpMethod.Get, "/rest/ip/firewall/nat", null, cancellationToken)
            .ConfigureAwait(false);
        // Each row still goes through ParseRule, which skips entries that are not objects, so this
        // check only guards the shape of the whole reply.
        if (response.RootElement.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidOperationException("The RouterOS NAT table response was not recognized.");
        }
        var rules = new List<MikroTikNatRule>();
        foreach (var row in response.RootElement.EnumerateArray())
        {
            var rule = ParseRule(row);
            if (rule is not null)
            {
                rules.Add(rule);
            }
        }
        return rules;
    }

    // Returns whether the router has the interface list this module raises its
    // forwards against.
    public async Task<bool> HasWanInterfaceListAsync(
        MikroTikSession session,
        CancellationToken cancellationToken)
    {
        using var response = await SendAsync(
                session, HttpMethod.Get, "/rest/interface/list", null, cancellationToken)
            .ConfigureAwait(false);
        // A reply that is not an array counts as "no such list" rather than an error, unlike the
        // list readers above.
        return response.RootElement.ValueKind == JsonValueKind.Array
            && response.RootElement.EnumerateArray().Any(list => Str(list, "name") == WanInterfaceList);
    }

    // Returns the RouterOS rule id on success and throws if no id comes back, so
    // a created rule is never recorded without the only value that can remove it.
    public async Task<string> AddAsync(
        MikroTikSession session,
        MikroTikNatRule rule,
        CancellationToken cancellationToken)
    {
        // All new rules get the same fixed shape; BuildRuleFields fills in the per-rule values.
        var fields = BuildRuleFields(rule);
        // Put adds a rule without disturbing the router's other rules, and RouterOS
        // answers with the new rule rather than with the entire table.
        using var response = await SendAsync(
                session, HttpMethod.Put, "/rest/ip/firewall/nat", fields, cancellationToken)
            .ConfigureAwait(false);
        var id = response.RootElement.ValueKind == JsonValueKind.Object
            ? Str(response.RootElement, ".id") : "";
        if (!IsRuleId(id))
        {
            throw new InvalidOperationException("RouterOS created the NAT rule but returned no rule id.");
        }
        return id;
    }

    public async Task DeleteAsync(MikroTikSession session, string id, CancellationToken cancellationToken)
    {
        // The same id check as DeleteLeaseAsync, so a malformed id never reaches the path.
        if (!IsRuleId(id))
        {
            throw new InvalidOperationException("The RouterOS NAT rule id is not valid.");
        }
        using var response = await SendAsync(
                session, HttpMethod.Delete, $"/rest/ip/firewall/nat/{id}", null, cancellationToken)
            .ConfigureAwait(false);
    }

    // One RouterOS REST call: a PUT creates a rule and answers with it, and a DELETE
    // removes one, both addressed by the rule's appliance-assigned id.
    // The router's own answer is shown when it refuses, because the message is what
    // tells the operator what RouterOS rejected rather than just that it did.
    private static async Task<JsonDocument> SendAsync(
        MikroTikSession session,
        HttpMethod method,
        string path,
        IReadOnlyDictionary<string, string>? body,
        CancellationToken cancellationToken)
    {
        // The path is relative and relies on the client's BaseAddress, which OpenAsync sets to the
        // chosen origin.
        using var request = new HttpRequestMessage(method, path);
        if (body is not null)
        {
            // The dictionary is serialized as a flat JSON object of strings, so RouterOS receives
            // every value as text, including "true" or "false" for disabled.
            request.Content = new StringContent(
                JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        }
        using var response = await session.Http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        // The body is read before the status checks so that ErrorDetail can use it when the
        // request is refused.
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // This is checked before the general success test so that credential problems get their
        // own exception type, which the HTTPS-to-HTTP fallback never catches.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            throw new RouterSignInRejectedException(
                "RouterOS rejected the user name or password, or the user may not use the REST API.");
        }
        if (!response.IsSuccessStatusCode)
        {
            // For example, a 400 reply with detail "X" becomes "RouterOS refused the request
            // (400): X".
            throw new InvalidOperationException(
                $"RouterOS refused the request ({(int)response.StatusCode}): {ErrorDetail(text)}");
        }
        if (text.Length == 0)
        {
            // An empty success body, such as a DELETE may return, becomes an empty object, so
            // callers can test ValueKind without a special case.
            return JsonDocument.Parse("{}");
        }

        try
        {
            return JsonDocument.Parse(text);
        }
        catch (JsonException)
        {
            // Information leakage is avoided here: the body of a failed read is not
            // reflected back, only the fact that it was not JSON.
            throw new InvalidOperationException(
                "The RouterOS REST API did not return JSON; the origin may not be a RouterOS 7 router.");
        }
    }

    // RouterOS answers a refused request with {"detail":"...","error":400,...}.
    // The HTML page it sends to a browser is not worth showing for JSON callers.
    private static string ErrorDetail(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
            {
                var detail = Str(document.RootElement, "detail");
                // "detail" is preferred and "message" is the fallback. When neither is a string,
                // the result is "" and the error ends right after the colon.
                return detail.Length > 0 ? detail : Str(document.RootElement, "message");
            }
        }
        catch (JsonException)
        {
            // Not JSON at all; the status code is the useful information then.
        }
        // Also reached for a JSON reply that is not an object, such as an array.
        return "unexpected response";
    }

    /// <summary>
    /// For example, tcp with destination 51413–51423 and ToPort 6000 gives dst-port "51413-51423"
    /// and to-ports "6000-6010". A single destination 51413 with ToPort 6000 gives "51413" and
    /// "6000". The disabled field is the inverse of Enabled.
    /// </summary>
    internal static Dictionary<string, string> BuildRuleFields(MikroTikNatRule rule) => new()
    {
        ["chain"] = "dstnat",
        ["action"] = "dst-nat",
        ["protocol"] = rule.Protocol,
        ["dst-port"] = PortText(rule.DestinationStartPort, rule.DestinationEndPort),
        ["in-interface-list"] = WanInterfaceList,
        ["to-addresses"] = rule.TargetIp,
        // The destination side of the range maps onto an equally sized block on
        // the target; a single port states only its own destination.
        ["to-ports"] = PortText(rule.ToPort, rule.ToPort + (rule.DestinationEndPort - rule.DestinationStartPort)),
        ["comment"] = rule.Comment,
        ["disabled"] = rule.Enabled ? "false" : "true"
    };

    // Reads one rule back out of `/ip/firewall/nat`.
    // Only what the service itself sets is read, so a rule that differs from the
    // described shape in any way is left out of the listing rather than shown as
    // something it is not.
    internal static MikroTikNatRule? ParseRule(JsonElement row)
    {
        if (row.ValueKind != JsonValueKind.Object)
        {
            return null;
        }
        // Rules in other chains, or with other actions such as masquerade, are skipped.
        if (Str(row, "chain") != "dstnat" || Str(row, "action") != "dst-nat")
        {
            return null;
        }
        var protocol = Str(row, "protocol");
        // The match is exact, so a rule with no protocol or with any other protocol is dropped.
        if (protocol != "tcp" && protocol != "udp")
        {
            return null;
        }
        var id = Str(row, ".id");
        if (!IsRuleId(id))
        {
            return null;
        }
        // A port list, a reversed range or an out-of-range port gives Start 0, which is how
        // SplitPort marks a value it does not accept.
        var destination = SplitPort(Str(row, "dst-port"));
        if (destination.Start == 0)
        {
            return null;
        }
        var targetIp = Str(row, "to-addresses");
        // to-addresses must be a single, canonical IPv4 address, so a range or a list of addresses
        // drops the rule.
        if (!IsIpv4(targetIp))
        {
            return null;
        }
        // A single port leaves to-ports empty, and then it stays on the
        // destination port itself: the destination and target ends move together.
        var toPorts = Str(row, "to-ports");
        // Only the start of to-ports is kept. For example, dst-port "51413-51423" with to-ports
        // "6000-6010" gives 6000, and BuildRuleFields rebuilds the end from the destination's
        // width. A to-ports range of a different width is read the same way.
        var target = toPorts.Length == 0 ? destination.Start : SplitPort(toPorts).Start;
        if (target == 0)
        {
            return null;
        }
        // A rule counts as enabled only if it is neither disabled nor marked invalid.
        var enabled = Str(row, "disabled") != "true" && Str(row, "invalid") != "true";
        return new MikroTikNatRule(
            id, protocol, destination.Start, destination.End,
            targetIp, target, Str(row, "comment"), enabled);
    }

    // A single port is stated "51413"; a range is "51413-51423".
    // A comma-separated port list is not read as a port or a range at all.
    private static (int Start, int End) SplitPort(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Contains(','))
        {
            return (0, 0);
        }
        // The value is split into at most two parts, so "1-2-3" gives "1" and "2-3". "2-3" fails
        // ParsePort, and the value is rejected.
        var parts = value.Split('-', 2);
        var start = ParsePort(parts[0]);
        var end = parts.Length == 2 ? ParsePort(parts[1]) : start;
        // For example, "80" gives (80, 80), "51413-51423" gives (51413, 51423) and "51423-51413"
        // gives (0, 0).
        return start == 0 || end < start ? (0, 0) : (start, end);
    }

    /// <summary>
    /// NumberStyles.None rejects signs and separators, so "+80", "1,000", "0" and "65536" all give
    /// 0, which callers treat as invalid.
    /// </summary>
    private static int ParsePort(string value) =>
        int.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var port)
        && port is >= 1 and <= 65535
            ? port
            : 0;

    private static string PortText(int start, int end) => start == end
        ? start.ToString(CultureInfo.InvariantCulture)
        : $"{start}-{end}";

    /// <summary>
    /// The round-trip comparison rejects any text whose formatted address differs from the input,
    /// such as a shortened or padded form that TryParse would still accept.
    /// </summary>
    private static bool IsIpv4(string value) =>
        IPAddress.TryParse(value, out var address)
        && address.AddressFamily == AddressFamily.InterNetwork
        && address.ToString() == value;

    /// <summary>
    /// Used for both NAT rule and lease ids. "*1A" matches, while "*" or a "*" followed by 17 hex
    /// digits does not.
    /// </summary>
    internal static bool IsRuleId(string value) => RuleIdRegex().IsMatch(value);

    // RouterOS ids are a leading "*" followed by a hexadecimal value
    // (`*D`, `*1A`), so anything that is not exactly that cannot be the id of
    // a rule that exists, and must never reach a request path as though it were one.
    [GeneratedRegex(@"^\*[0-9A-Fa-f]{1,16}$", RegexOptions.CultureInvariant)]
    private static partial Regex RuleIdRegex();

    /// <summary>
    /// A missing property, null, or a value that is not a string (such as a number or a boolean)
    /// gives "", so every later check treats it as absent.
    /// </summary>
    private static string Str(JsonElement row, string name) =>
        row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? ""
            : "";
}
