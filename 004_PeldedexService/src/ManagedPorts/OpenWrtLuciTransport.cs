/*
 * Signs in to an OpenWrt router's LuCI web interface, then uses uci and luci-rpc calls over ubus
 * JSON-RPC to read, add, change, delete and commit firewall redirects and DHCP host reservations.
 * LoginAsync builds a plain-HTTP origin from the configured IPv4 address, posts the credentials
 * and returns a session that holds the sysauth cookie value. Every other public method goes
 * through UbusAsync, which creates its own HttpClient for each call and tries the known ubus paths
 * in order. The first path that works is stored on the session, so later calls skip the probe. uci
 * add, set and delete changes stay staged until the matching commit method runs, and LogoutAsync
 * destroys the session while ignoring every failure except cancellation.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

// OpenWrt surface:
//  * LuCI sign-in at POST /cgi-bin/luci/ with form fields luci_username +
//    luci_password. A good login sets a sysauth cookie. A bad login answers
//    with the sign-in page again and no cookie.
//  * ubus over JSON-RPC at POST /ubus/ with array params
//    [session, object, method, {args}]; a {"result":[err, data?]} envelope. The
//    legacy /cgi-bin/luci/admin/ubus alias is tried when /ubus/ 404s.
internal sealed class OpenWrtLuciTransport : IOpenWrtLuciTransport, IOpenWrtLuciDhcpTransport
{
    /// <summary>
    /// Caps a ubus response body at 2 MiB; ReadBoundedAsync throws as soon as the buffered bytes
    /// would pass this limit, so an oversized body is never held in full.
    /// </summary>
    private const int MaxResponseBytes = 2_097_152;
    /// <summary>
    /// Order matters: /ubus/ is always tried first, and the LuCI alias is used only when that path
    /// answers 404 or the request itself fails.
    /// </summary>
    private static readonly string[] UbusPaths = ["/ubus/", "/cgi-bin/luci/admin/ubus"];
    /// <summary>
    /// Set on each HttpClient built here, for the login post and for every ubus attempt.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    private static Uri OriginOf(ManagedPortsConfiguration configuration)
    {
        if (!IPAddress.TryParse(configuration.RouterAddress, out var ip) ||
            ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            throw new InvalidOperationException("The OpenWrt router address must be a valid IPv4 address.");
        }

        // Only an IPv4 literal is accepted; the origin is plain HTTP on the
        // default port.
        return new Uri($"http://{ip}");
    }

    public async Task<OpenWrtLuciSession> LoginAsync(
        ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
    {
        var origin = OriginOf(configuration);

        // Redirects are not followed, so the cookies and headers read below come from the sign-in
        // response itself, collected in this handler's own container.
        using var handler = new HttpClientHandler
        {
            UseProxy = false,
            AllowAutoRedirect = false,
            UseCookies = true,
            CookieContainer = new CookieContainer()
        };
        using var http = new HttpClient(handler) { Timeout = RequestTimeout };

        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["luci_username"] = configuration.RouterUserName,
            ["luci_password"] = password
        });
        using var response = await http.PostAsync(new Uri(origin, "/cgi-bin/luci/"), form, cancellationToken)
            .ConfigureAwait(false);

        // The cookie may sit under any path, so scan every cookie for the
        // sysauth name and fall back to parsing the Set-Cookie headers directly.
        string? value = null;
        // The prefix match also accepts suffixed names such as sysauth_http; if several cookies
        // match, the last one enumerated wins.
        foreach (Cookie cookie in handler.CookieContainer.GetAllCookies())
        {
            if (cookie.Name.StartsWith("sysauth", StringComparison.OrdinalIgnoreCase))
            {
                value = cookie.Value;
            }
        }

        if (value is null &&
            response.Headers.TryGetValues("Set-Cookie", out var setCookies))
        {
            foreach (var header in setCookies)
            {
                // Captures the text after the first '=' up to the first ';': "sysauth_http=abc123;
                // path=/" yields "abc123". This covers a cookie that the container did not keep.
                var match = System.Text.RegularExpressions.Regex.Match(
                    header, @"(?i)sysauth[^=]*=([^;]+)");
                if (match.Success)
                {
                    value = match.Groups[1].Value;
                }
            }
        }

        if (string.IsNullOrEmpty(value))
        {
            // The session cookie is the success signal. Without it, a LuCI
            // answer is a credential rejection; anything else (a
            // WWW-Authenticate challenge or a non-LuCI page) is a wrong origin.
            var body = await ReadBoundedTextAsync(response, cancellationToken).ConfigureAwait(false);
            if (response.Headers.WwwAuthenticate.Count > 0 || !IsLuciAnswer(body))
            {
                throw new InvalidDataException(
                    "The configured origin is not an OpenWrt LuCI router.");
            }

            // A separate exception type lets callers tell rejected credentials apart from the
            // InvalidDataException raised for a wrong origin.
            throw new RouterSignInRejectedException(
                "OpenWrt did not return a session cookie; the user name or password was not accepted.");
        }

        // The session carries the origin and cookie value into every ubus call that follows.
        return new OpenWrtLuciSession(origin, value);
    }

    // A wrong origin must not read as a router: OpenWrt's LuCI sign-in page and
    // sign-in rejection both carry the stock login-form markup.
    internal static bool IsLuciAnswer(string body) =>
        body.Contains("luci_password", StringComparison.Ordinal) ||
        body.Contains("luci_username", StringComparison.Ordinal) ||
        body.Contains("/luci-static/", StringComparison.Ordinal);

    // Only the start of a sign-in answer is needed to recognise LuCI; the read
    // stops at 64 KiB.
    private static async Task<string> ReadBoundedTextAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        // A fixed 64 KiB buffer: the loop ends when it is full or the stream ends, so a longer
        // body is cut short rather than rejected.
        var buffer = new byte[64 * 1024];
        var total = 0;
        int read;
        while (total < buffer.Length &&
               (read = await stream.ReadAsync(buffer.AsMemory(total), cancellationToken).ConfigureAwait(false)) > 0)
        {
            total += read;
        }

        // A multibyte character split at the 64 KiB edge decodes as a replacement character, which
        // does not affect the ASCII markers that IsLuciAnswer looks for.
        return Encoding.UTF8.GetString(buffer, 0, total);
    }

    /// <summary>
    /// Reads the whole firewall config and returns its values object, or a default (Undefined)
    /// element when the reply has none.
    /// </summary>
    public async Task<JsonElement> GetFirewallAsync(
        OpenWrtLuciSession session, CancellationToken cancellationToken)
    {
        var result = await UbusAsync(session, "uci", "get",
            new { config = "firewall" }, cancellationToken).ConfigureAwait(false);

        // result: {"values": {section: object}}
        return result.TryGetProperty("values", out var values) ? values.Clone() : default;
    }

    public async Task<string> AddRedirectAsync(
        OpenWrtLuciSession session, IReadOnlyDictionary<string, string> values,
        CancellationToken cancellationToken)
    {
        // uci add creates an anonymous redirect section with the given options, and the router
        // replies with the generated section name that SetSectionAsync and DeleteSectionAsync take
        // later.
        var result = await UbusAsync(session, "uci", "add",
            new { config = "firewall", type = "redirect", values },
            cancellationToken).ConfigureAwait(false);

        if (!result.TryGetProperty("section", out var section))
        {
            throw new InvalidOperationException("uci add did not return a section name.");
        }

        return section.GetString() ?? throw new InvalidOperationException("uci add did not return a section name.");
    }

    /// <summary>
    /// Writes the listed options onto an existing firewall section; the result element is
    /// discarded.
    /// </summary>
    public Task SetSectionAsync(
        OpenWrtLuciSession session, string section, IReadOnlyDictionary<string, string> values,
        CancellationToken cancellationToken) =>
        UbusAsync(session, "uci", "set",
            new { config = "firewall", section, values }, cancellationToken);

    public Task DeleteSectionAsync(
        OpenWrtLuciSession session, string section, CancellationToken cancellationToken) =>
        UbusAsync(session, "uci", "delete",
            new { config = "firewall", section }, cancellationToken);

    /// <summary>
    /// Staged firewall changes from add, set and delete are applied only by this commit.
    /// </summary>
    public Task CommitFirewallAsync(
        OpenWrtLuciSession session, CancellationToken cancellationToken) =>
        UbusAsync(session, "uci", "commit", new { config = "firewall" }, cancellationToken);

    public async Task<JsonElement> GetConfigAsync(
        OpenWrtLuciSession session, string config, CancellationToken cancellationToken)
    {
        // Only these two config names pass; any other throws before a request is made.
        if (config is not ("dhcp" or "network"))
        {
            throw new InvalidOperationException("Only the dhcp and network configs are read for reservations.");
        }

        var result = await UbusAsync(session, "uci", "get",
            new { config }, cancellationToken).ConfigureAwait(false);
        return result.TryGetProperty("values", out var values) ? values.Clone() : default;
    }

    public async Task<string> AddDhcpHostAsync(
        OpenWrtLuciSession session, IReadOnlyDictionary<string, string> values,
        CancellationToken cancellationToken)
    {
        // Same pattern as AddRedirectAsync, but it creates a host section in the dhcp config.
        var result = await UbusAsync(session, "uci", "add",
            new { config = "dhcp", type = "host", values }, cancellationToken).ConfigureAwait(false);

        if (!result.TryGetProperty("section", out var section))
        {
            throw new InvalidOperationException("uci add did not return a section name.");
        }

        return section.GetString() ?? throw new InvalidOperationException("uci add did not return a section name.");
    }

    public Task DeleteDhcpSectionAsync(
        OpenWrtLuciSession session, string section, CancellationToken cancellationToken) =>
        UbusAsync(session, "uci", "delete",
            new { config = "dhcp", section }, cancellationToken);

    public Task CommitDhcpAsync(OpenWrtLuciSession session, CancellationToken cancellationToken) =>
        UbusAsync(session, "uci", "commit", new { config = "dhcp" }, cancellationToken);

    /// <summary>
    /// The lease data element is returned as is, with no "values" property unwrapped as the uci
    /// reads do.
    /// </summary>
    public Task<JsonElement> GetDhcpLeasesAsync(OpenWrtLuciSession session, CancellationToken cancellationToken) =>
        UbusAsync(session, "luci-rpc", "getDHCPLeases", new { }, cancellationToken);

    public async Task LogoutAsync(OpenWrtLuciSession session, CancellationToken cancellationToken)
    {
        try
        {
            // Best-effort, because a failed logout must not mask a completed
            // operation.
            await UbusAsync(session, "session", "destroy", new { }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so that the caller's cancel is not swallowed as a logout
            // failure.
            throw;
        }
        catch
        {
            // best-effort
        }
    }

    private async Task<JsonElement> UbusAsync(
        OpenWrtLuciSession session, string obj, string method, object args, CancellationToken cancellationToken)
    {
        // Serialises to {"jsonrpc":"2.0","id":1,"method":"call","params":[sid,obj,method,args]};
        // the verbatim @params name becomes "params". A constant id is enough because each request
        // carries one call.
        var payload = JsonSerializer.Serialize(new
        {
            jsonrpc = "2.0",
            id = 1,
            method = "call",
            @params = new object[] { session.Sid, obj, method, args }
        });

        // Cookies are off because authentication travels as the session id inside the payload.
        using var handler = new HttpClientHandler { UseProxy = false, AllowAutoRedirect = false, UseCookies = false };
        using var http = new HttpClient(handler) { Timeout = RequestTimeout };

        // Holds the last transport exception or 404 so that the final error can say why no path
        // worked.
        Exception? lastNotFound = null;
        foreach (var path in UbusPaths)
        {
            // Once a path has answered for this session, only that path is used.
            if (session.UbusPath is not null && session.UbusPath != path)
            {
                continue;
            }

            // New content is built for each attempt because the using disposes it at the end of
            // that iteration.
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");

            HttpResponseMessage response;
            try
            {
                response = await http.PostAsync(new Uri(session.Origin, path), content, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                // A transport failure on one path is treated like a missing path, and the next
                // path is tried.
                lastNotFound = ex;
                continue;
            }

            using (response)
            {
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    lastNotFound = new InvalidOperationException(
                        $"ubus endpoint {path} not found.");
                    continue;
                }

                // Any other non-success status stops the call at once, without trying the alias.
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(
                        $"ubus {obj}.{method} failed: HTTP {(int)response.StatusCode}.");
                }

                var body = await ReadBoundedAsync(response, cancellationToken).ConfigureAwait(false);
                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;

                // A JSON-RPC error object is reported with its message, or "unknown" when it has
                // no message.
                if (root.TryGetProperty("error", out var error))
                {
                    throw new InvalidOperationException(
                        $"ubus {obj}.{method} error: {(error.TryGetProperty("message", out var message) ? message.GetString() : "unknown")}.");
                }

                if (!root.TryGetProperty("result", out var result) ||
                    result.ValueKind != JsonValueKind.Array ||
                    result.GetArrayLength() == 0)
                {
                    throw new InvalidOperationException(
                        $"ubus {obj}.{method} returned no result.");
                }

                // result[0] is the ubus status code; GetInt32 throws if it is not a number.
                var status = result[0].GetInt32();
                if (status != 0)
                {
                    // 6 is UBUS_STATUS_PERMISSION_DENIED; an expired LuCI session
                    // looks like this too.
                    throw new InvalidOperationException(
                        $"ubus {obj}.{method} returned status {status} (6 = permission denied / expired session).");
                }

                // The path is pinned only after a fully successful reply, so a path that answered
                // with a nonzero status is not stored.
                session.UbusPath = path;
                // Calls such as set, delete and commit may return only the status, which gives a
                // default element. The data is cloned because the JsonDocument is disposed when
                // this block ends.
                return result.GetArrayLength() >= 2 ? result[1].Clone() : default;
            }
        }

        // Reached when every candidate path answered 404 or failed to connect.
        throw new InvalidOperationException(
            "No working ubus endpoint on the configured origin." +
            (lastNotFound is null ? "" : " (" + lastNotFound.Message + ")"));
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // The limit is checked before writing: with 2,090,000 bytes buffered, a further
            // 8,192-byte chunk would reach 2,098,192 and throws, even if that chunk ends the body.
            if (buffer.Length + read > MaxResponseBytes)
            {
                throw new InvalidOperationException("ubus response exceeded the size limit.");
            }

            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }
}
