/*
 * Reads selected DD-WRT pages and posts the Services form to a router given by IPv4 address.
 * GetPageAsync and PostServicesAsync each accept only a fixed set of page or action names. Both
 * build their target from Origin and send the configured user name and password up front. Neither
 * uses a proxy or follows redirects. Both turn an HTTP 401 into RouterSignInRejectedException. The
 * lease records hold the parsed table rows and the values that go with them.
 */
using System.Net;
using System.Security.Cryptography;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// Holds the build string it was given, exposed as Build, beside a fixed message.
/// </summary>
internal sealed class DdwrtUnsupportedPageException(string build) : InvalidOperationException("The supported build did not return its DD-WRT configuration page.")
{
    public string Build { get; } = build;
}

internal sealed class DdwrtStaticLeaseClient : IDdwrtStaticLeaseClient
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Limits buffered page content to 1 MiB, so a larger response makes GetAsync fail instead of
    /// growing memory.
    /// </summary>
    private const int MaxPageBytes = 1024 * 1024;
    /// <summary>
    /// Matched ordinally, so case matters: "services.asp" is refused.
    /// </summary>
    private static readonly string[] ReadablePages = ["Services.asp", "index.asp", "Status_Lan.live.asp"];

    public async Task<string> GetPageAsync(
        ManagedPortsConfiguration configuration,
        string password,
        string page,
        CancellationToken cancellationToken)
    {
        if (!ReadablePages.Contains(page, StringComparer.Ordinal))
        {
            throw new InvalidOperationException("Only the DD-WRT Services, Setup and LAN status pages are read for reservations.");
        }

        var origin = Origin(configuration);
        // A redirect is not followed and is not a 2xx status, so EnsureSuccessStatusCode below
        // throws for it.
        using var handler = new HttpClientHandler
        {
            UseProxy = false,
            Credentials = new NetworkCredential(configuration.RouterUserName, password),
            PreAuthenticate = true,
            AllowAutoRedirect = false
        };
        using var client = new HttpClient(handler)
        {
            BaseAddress = origin,
            Timeout = RequestTimeout,
            MaxResponseContentBufferSize = MaxPageBytes
        };
        using var response = await client.GetAsync(page, cancellationToken).ConfigureAwait(false);
        // Checked before EnsureSuccessStatusCode so that bad credentials raise their own
        // exception, not a generic HTTP error.
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            throw new RouterSignInRejectedException("DD-WRT rejected the user name or password.");
        }

        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task PostServicesAsync(
        ManagedPortsConfiguration configuration,
        string password,
        string action,
        IReadOnlyList<KeyValuePair<string, string>> fields,
        CancellationToken cancellationToken)
    {
        if (action is not ("applyuser.cgi" or "apply.cgi"))
        {
            throw new InvalidOperationException("The DD-WRT Services form posts to an unexpected address.");
        }

        var origin = Origin(configuration);
        // Each key and value is percent-escaped, and spaces become %20, not +. For example, the
        // pair ("name", "a b") is sent as "name=a%20b".
        var body = System.Text.Encoding.UTF8.GetBytes(string.Join("&", fields.Select(
            pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value))));
        var request = WebRequest.CreateHttp(new Uri(origin, action));
        request.Proxy = null;
        request.Method = HttpMethod.Post.Method;
        request.ContentType = "application/x-www-form-urlencoded";
        request.ContentLength = body.Length;
        request.Credentials = new NetworkCredential(configuration.RouterUserName, password);
        request.PreAuthenticate = true;
        request.Referer = new Uri(origin, "Services.asp").ToString();
        request.AllowAutoRedirect = false;
        // Both the connection and the stream timeouts are 20000 ms, the same as the 20-second
        // limit GetPageAsync uses.
        request.Timeout = (int)RequestTimeout.TotalMilliseconds;
        request.ReadWriteTimeout = (int)RequestTimeout.TotalMilliseconds;
        request.Headers["Origin"] = origin.GetLeftPart(UriPartial.Authority);
        // The request stream is disposed before the response is requested, which completes the
        // body of Content-Length bytes.
        await using (var stream = await request.GetRequestStreamAsync().WaitAsync(cancellationToken).ConfigureAwait(false))
        {
            await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
        }

        HttpWebResponse response;
        try
        {
            var wait = request.GetResponseAsync().WaitAsync(cancellationToken).ConfigureAwait(false);
            response = (HttpWebResponse)await wait;
        }
        catch (WebException ex) when (ex.Response is HttpWebResponse rejected)
        {
            response = rejected;
        }

        using (response)
        {
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new RouterSignInRejectedException("DD-WRT rejected the user name or password.");
            }

            // 302 and 303 count as success because redirects are not followed and come back as the
            // final status.
            if (response.StatusCode is not (HttpStatusCode.OK or HttpStatusCode.Found or HttpStatusCode.SeeOther))
            {
                throw new InvalidOperationException(
                    $"DD-WRT refused the Services form ({(int)response.StatusCode}).");
            }
        }
    }

    private static Uri Origin(ManagedPortsConfiguration configuration)
    {
        if (!IPAddress.TryParse(configuration.RouterAddress, out var address) ||
            address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
        {
            throw new InvalidOperationException("The DD-WRT router address must be a valid IPv4 address.");
        }

        return new Uri($"http://{address}/");
    }
}

internal sealed record DdwrtLeaseRow(
    int Index,
    string HostName,
    string HardwareAddress,
    string Ipv4,
    string Time,
    bool NoDhcp = false)
{
    /// <summary>
    /// Time and NoDhcp are ignored. A row counts as blank only when the host name, hardware address
    /// and IPv4 are all empty.
    /// </summary>
    internal bool IsBlank => HostName.Length == 0 && HardwareAddress.Length == 0 && Ipv4.Length == 0;
}

internal sealed record DdwrtLeaseTable(
    string Action,
    string CountValue,
    IReadOnlyList<DdwrtLeaseRow> Rows,
    bool RemovesLastOnly = false);
