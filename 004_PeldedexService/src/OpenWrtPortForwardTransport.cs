/*
 * Logs into an OpenWrt router's LuCI web interface and edits its firewall UCI config through
 * JSON-RPC calls to ubus. LoginAsync posts the form credentials and keeps the sysauth cookie value
 * as the session id. Every later operation goes through UbusAsync, which wraps that id, the ubus
 * object, the method and the arguments in one "call" request. UbusAsync stores the first path that
 * succeeds on the session, so later calls use only that path. Changes staged by add, set and
 * delete are persisted by CommitFirewallAsync.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service;

// A logged-in LuCI session; the working ubus path is remembered once found.
internal sealed record OpenWrtLuciSession(Uri Origin, string Sid)
{
    /// <summary>
    /// Stays null until a ubus call fully succeeds. It is settable so the same session instance
    /// carries the discovered path into later calls.
    /// </summary>
    internal string? UbusPath { get; set; }
}

// Talks to OpenWrt LuCI's RPC over plain HTTP. Authentication is
// POST /cgi-bin/luci/ with luci_username/luci_password form fields, which
// answers with a sysauth cookie. Every operation is one POST to the ubus JSON
// endpoint, tried under the two known LuCI paths and then cached on the
// session: /ubus/ and /cgi-bin/luci/admin/ubus. The UCI session id is the
// sysauth cookie value, so the cookie is also sent in the ubus authorization field.
internal sealed class OpenWrtLuciTransport : IOpenWrtLuciTransport
{
    /// <summary>
    /// 2 × 1024 × 1024 = 2,097,152 bytes; ReadBoundedAsync throws before a reply body grows past
    /// this.
    /// </summary>
    private const int MaxResponseBytes = 2 * 1024 * 1024;
    /// <summary>
    /// Order matters: /ubus/ is tried first, and only a 404 or a transport error moves on to the
    /// second path.
    /// </summary>
    private static readonly string[] UbusPaths = ["/ubus/", "/cgi-bin/luci/admin/ubus"];
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(15);

    private static Uri OriginOf(ManagedPortsConfiguration configuration)
    {
        if (!IPAddress.TryParse(configuration.RouterAddress, out var address) ||
            address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            throw new InvalidOperationException("The OpenWrt router address must be a valid IPv4 address.");
        }

        return new Uri($"http://{address}");
    }

    public async Task<OpenWrtLuciSession> LoginAsync(
        ManagedPortsConfiguration configuration,
        string password,
        CancellationToken cancellationToken)
    {
        var origin = OriginOf(configuration);
        // Redirects are off so the cookie set on the login response itself is captured. Each login
        // gets a fresh cookie container.
        using var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = true,
            CookieContainer = new CookieContainer(),
        };
        using var http = new HttpClient(handler) { Timeout = RequestTimeout };
        var body = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["luci_username"] = configuration.RouterUserName,
            ["luci_password"] = password,
        });
        // The HTTP status is not checked; login success is judged only by whether a sysauth cookie
        // value comes back.
        using var response = await http.PostAsync(new Uri(origin, "/cgi-bin/luci/"), body, cancellationToken)
            .ConfigureAwait(false);
        string? sid = null;
        // Any cookie whose name starts with sysauth counts; if several match, the last one
        // enumerated wins.
        foreach (Cookie cookie in handler.CookieContainer.GetAllCookies())
        {
            if (cookie.Name.StartsWith("sysauth", StringComparison.OrdinalIgnoreCase))
            {
                sid = cookie.Value;
            }
        }

        // The fallback reads raw Set-Cookie headers. The value runs up to the first semicolon, so
        // "sysauth=abc; path=/" gives "abc".
        if (sid == null &&
            response.Headers.TryGetValues("Set-Cookie", out var setCookies))
        {
            foreach (var setCookie in setCookies)
            {
                var match = System.Text.RegularExpressions.Regex.Match(setCookie, "(?i)sysauth[^=]*=([^;]+)");
                if (match.Success)
                {
                    sid = match.Groups[1].Value;
                }
            }
        }

        // An empty cookie value is treated the same as a missing one: as rejected credentials.
        if (string.IsNullOrEmpty(sid))
        {
            throw new InvalidOperationException(
                "OpenWrt did not return a session cookie; the user name or password was not accepted.");
        }

        return new OpenWrtLuciSession(origin, sid);
    }

    public async Task<JsonElement> GetFirewallAsync(OpenWrtLuciSession session, CancellationToken cancellationToken)
    {
        var result = await UbusAsync(session, "uci", "get", new { config = "firewall" }, cancellationToken).ConfigureAwait(false);
        // Cloned so the element outlives the JsonDocument that UbusAsync disposes. Without
        // "values" it returns default (Undefined), which Parse turns into an empty list.
        return result.TryGetProperty("values", out var values) ? values.Clone() : default;
    }

    public async Task<string> AddRedirectAsync(
        OpenWrtLuciSession session,
        IReadOnlyDictionary<string, string> values,
        CancellationToken cancellationToken)
    {
        var result = await UbusAsync(
            session,
            "uci",
            "add",
            new { config = "firewall", type = "redirect", values },
            cancellationToken).ConfigureAwait(false);
        // Both a missing and a null section name end in the same exception.
        return result.TryGetProperty("section", out var section)
            ? section.GetString() ?? throw new InvalidOperationException("uci add did not return a section name.")
            : throw new InvalidOperationException("uci add did not return a section name.");
    }

    public Task SetSectionAsync(
        OpenWrtLuciSession session,
        string section,
        IReadOnlyDictionary<string, string> values,
        CancellationToken cancellationToken)
    {
        return UbusAsync(session, "uci", "set", new { config = "firewall", section, values }, cancellationToken);
    }

    public Task DeleteSectionAsync(OpenWrtLuciSession session, string section, CancellationToken cancellationToken)
    {
        return UbusAsync(session, "uci", "delete", new { config = "firewall", section }, cancellationToken);
    }

    public Task CommitFirewallAsync(OpenWrtLuciSession session, CancellationToken cancellationToken)
    {
        return UbusAsync(session, "uci", "commit", new { config = "firewall" }, cancellationToken);
    }

    public async Task LogoutAsync(OpenWrtLuciSession session, CancellationToken cancellationToken)
    {
        // Cancellation still propagates; every other failure is swallowed, so logout never fails
        // the caller.
        try
        {
            // Best-effort: destroys the server side session.
            await UbusAsync(session, "session", "destroy", new { }, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
        }
    }

    private async Task<JsonElement> UbusAsync(
        OpenWrtLuciSession session,
        string obj,
        string method,
        object args,
        CancellationToken cancellationToken)
    {
        // Serialized once and reused for each path attempt. The params are [sid, object, method,
        // args], with the session id carrying the authorization.
        var payload = JsonSerializer.Serialize(new
        {
            jsonrpc = "2.0",
            id = 1,
            method = "call",
            @params = new object[] { session.Sid, obj, method, args },
        });
        // Cookies are off because authorization travels only in the payload's sid.
        using var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
        };
        using var http = new HttpClient(handler) { Timeout = RequestTimeout };
        Exception? last = null;
        foreach (var path in UbusPaths)
        {
            // Once a path is cached, the other path is never tried again. A 404 or transport error
            // on the cached path therefore ends in the final "no working endpoint" exception.
            if (session.UbusPath != null && session.UbusPath != path)
            {
                continue;
            }

            // Built per attempt so each POST sends its own content instance.
            using var content = new StringContent(payload, Encoding.UTF8, "application/json");
            HttpResponseMessage response;
            try
            {
                response = await http.PostAsync(new Uri(session.Origin, path), content, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // An HttpClient timeout surfaces as TaskCanceledException, an
                // OperationCanceledException, so a timeout is rethrown here rather than falling
                // through to the next path.
                throw;
            }
            catch (Exception error)
            {
                last = error;
                continue;
            }

            using (response)
            {
                // Only a 404 means the path does not exist; any other non-success status throws at
                // once without trying the remaining path.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    last = new InvalidOperationException($"ubus endpoint {path} not found.");
                    continue;
                }

                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException(
                        $"ubus {obj}.{method} failed: HTTP {(int)response.StatusCode}.");
                }

                var body = await ReadBoundedAsync(response, cancellationToken).ConfigureAwait(false);
                using var document = JsonDocument.Parse(body);
                var root = document.RootElement;
                // A JSON-RPC level error, reported with its message when present.
                if (root.TryGetProperty("error", out var error))
                {
                    throw new InvalidOperationException(
                        $"ubus {obj}.{method} error: {(error.TryGetProperty("message", out var message) ? message.GetString() : "unknown")}.");
                }

                if (!root.TryGetProperty("result", out var result) ||
                    result.ValueKind != JsonValueKind.Array || result.GetArrayLength() == 0)
                {
                    throw new InvalidOperationException($"ubus {obj}.{method} returned no result.");
                }

                // The ubus result array holds a status code first and optional data second;
                // GetInt32 throws if the status is not a number.
                var status = result[0].GetInt32();
                if (status != 0)
                {
                    throw new InvalidOperationException(
                        $"ubus {obj}.{method} returned status {status} (6 = permission denied / expired session).");
                }

                // The path is cached only after a zero status, so a path that answers with an
                // error is never remembered.
                session.UbusPath = path;
                // Cloned because the document is disposed when this block ends. Calls without
                // data, such as commit, return default.
                return result.GetArrayLength() > 1 ? result[1].Clone() : default;
            }
        }

        throw new InvalidOperationException(
            "No working ubus endpoint on the configured origin." + (last == null ? "" : $" ({last.Message})"));
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await using var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[8192];
        int read;
        while ((read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false)) > 0)
        {
            // Checked before writing, so the buffer never exceeds the limit; at 2,095,000 bytes
            // buffered, a further 8,192-byte read throws.
            if (buffer.Length + read > MaxResponseBytes)
            {
                throw new InvalidOperationException("ubus response exceeded the size limit.");
            }

            buffer.Write(chunk, 0, read);
        }

        return buffer.ToArray();
    }
}
