/*
 * Reads and changes one router's port-mapping table over plain HTTP at a single fixed IPv4 origin,
 * keeping one cookie-based login session. A one-slot semaphore serializes reads, mutations and
 * logout so the session flags and HttpClient are not used by two operations at once. Every read
 * goes through ReadCoreAsync, which logs in when needed, fetches the port-map page and two
 * scripts, and rejects anything the fingerprint check does not rate write-ready. Mutations check
 * that the table still has the reviewed digest, let a caller-supplied planner build the change,
 * post it, then poll until every table field matches the predicted values. Login-page redirects
 * clear the authenticated flag, so the next read signs in again.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service;

internal sealed class ArcadyanNh20aHttpTransport : IArcadyanNh20aEvidenceSource, IDisposable
{
    /// <summary>
    /// Every request URI is resolved against this origin, and ReadCoreAsync requires the configured
    /// router address to equal its Host.
    /// </summary>
    private readonly Uri origin;
    private readonly HttpClient http;
    /// <summary>
    /// Decides whether a target address belongs to this machine; the default compares the exact
    /// string form against unicast addresses of interfaces that are up.
    /// </summary>
    private readonly Func<string, bool> isLocalHost;
    /// <summary>
    /// One slot and not reentrant: ReadCoreAsync, LoginAsync, GetAsync and SendAsync must run only
    /// while a public or internal entry point already holds it.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Set only after a login post succeeds; cleared by a login redirect in SendAsync or by
    /// LogoutAsync. ReadCoreAsync logs in again when it is false or the user name changes.
    /// </summary>
    private bool authenticated;
    private string? authenticatedUser;

    internal ArcadyanNh20aHttpTransport(
        string routerAddress, HttpMessageHandler? handler = null, Func<string, bool>? isLocalHost = null)
    {
        if (!IPAddress.TryParse(routerAddress, out IPAddress? ip) || ip.AddressFamily != AddressFamily.InterNetwork ||
            ip.ToString() != routerAddress)
        {
            throw new ArgumentException("Configure one exact IPv4 router origin.");
        }

        origin = new Uri($"http://{routerAddress}/");
        // Auto-redirect is off so SendAsync can inspect Location headers itself; cookies carry the
        // login session between requests.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, UseCookies = true, UseProxy = false };
        // A timeout surfaces as TaskCanceledException without the caller's token being cancelled,
        // so MutateAsync reports it through its general failure branch.
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(12) };
        this.isLocalHost = isLocalHost ?? (address => System.Net.NetworkInformation.NetworkInterface
            .GetAllNetworkInterfaces().Where(n => n.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Any(a => a.Address.ToString() == address));
    }

    /// <summary>
    /// Holds the gate for one full read and returns only the evidence, discarding the parsed table
    /// and raw page.
    /// </summary>
    public async Task<ArcadyanNh20aEvidence> ReadAsync(ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
    {
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var (evidence, _, _) = await ReadCoreAsync(configuration, password, cancellationToken).ConfigureAwait(false);
            return evidence;
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Parses the port-map script a second time from the returned evidence rather than reusing
    /// ReadCoreAsync's table.
    /// </summary>
    internal async Task<ArcadyanPortMapTable> ReadTableAsync(
        ManagedPortsConfiguration configuration, string password, CancellationToken cancellationToken)
    {
        var evidence = await ReadAsync(configuration, password, cancellationToken).ConfigureAwait(false);
        return ArcadyanPortMapTable.Parse(evidence.PortMapScript);
    }

    /// <summary>
    /// The local-target and overlap checks run inside the planner, so they see the freshly read
    /// table after its digest matched, all under the gate.
    /// </summary>
    internal Task<ArcadyanPortMapTable> CreateAsync(
        ManagedPortsConfiguration configuration, string password, ArcadyanPortMapRuleSpec spec,
        string expectedDigest, CancellationToken cancellationToken) =>
        MutateAsync(configuration, password, expectedDigest, table =>
        {
            RequireLocalTarget(spec.TargetIpv4);
            RequireUnusedPorts(table, spec, null);
            return table.PlanCreate(spec, expectedDigest);
        }, cancellationToken);

    /// <summary>
    /// Both the old and the new target must be this host, and the row's own slot is excluded from
    /// the overlap check so it may keep its current ports.
    /// </summary>
    internal Task<ArcadyanPortMapTable> UpdateAsync(
        ManagedPortsConfiguration configuration, string password, ArcadyanPortMapRow expectedRow,
        ArcadyanPortMapRuleSpec spec, string expectedDigest, CancellationToken cancellationToken) =>
        MutateAsync(configuration, password, expectedDigest, table =>
        {
            RequireLocalTarget(expectedRow.TargetIpv4);
            RequireLocalTarget(spec.TargetIpv4);
            RequireUnusedPorts(table, spec, expectedRow.Slot);
            return table.PlanUpdate(expectedRow, spec, expectedDigest);
        }, cancellationToken);

    /// <summary>
    /// Deleting cannot create an overlap, so only the existing row's target is checked.
    /// </summary>
    internal Task<ArcadyanPortMapTable> DeleteAsync(
        ManagedPortsConfiguration configuration, string password, ArcadyanPortMapRow expectedRow,
        string expectedDigest, CancellationToken cancellationToken) =>
        MutateAsync(configuration, password, expectedDigest, table =>
        {
            RequireLocalTarget(expectedRow.TargetIpv4);
            return table.PlanDelete(expectedRow, expectedDigest);
        }, cancellationToken);

    internal void RequireLocalTarget(string address)
    {
        if (!isLocalHost(address))
        {
            throw new InvalidOperationException("The reviewed target is not this test host. No router rule was changed.");
        }
    }

    internal static void RequireUnusedPorts(
        ArcadyanPortMapTable table, ArcadyanPortMapRuleSpec spec, int? exceptSlot)
    {
        // Inclusive ranges intersect when each start is at most the other's end; protocols
        // conflict when equal or when either is Both. Example: existing 8000–8010 TCP and
        // requested 8010–8020 UDP share port 8010 but pass; requesting Both instead throws. A null
        // exceptSlot excludes no row.
        if (table.Rows.Any(row => row.Slot != exceptSlot && row.PublicStartPort <= spec.PublicEndPort &&
            spec.PublicStartPort <= row.PublicEndPort && (row.Protocol == spec.Protocol ||
            row.Protocol == ArcadyanPortMapProtocol.Both || spec.Protocol == ArcadyanPortMapProtocol.Both)))
        {
            throw new InvalidOperationException(
                "The requested external ports overlap an existing row. No router rule was changed.");
        }
    }

    private async Task<ArcadyanPortMapTable> MutateAsync(
        ManagedPortsConfiguration configuration, string password, string expectedDigest,
        Func<ArcadyanPortMapTable, ArcadyanPortMapChange> plan, CancellationToken token)
    {
        // Waiting happens before the try, so a cancelled wait never reaches the finally and never
        // releases a slot it did not take.
        await gate.WaitAsync(token).ConfigureAwait(false);
        // Chooses between "no rule was changed" and "may have completed" wording in the handlers
        // below.
        bool submitted = false;
        try
        {
            var first = await ReadCoreAsync(configuration, password, token).ConfigureAwait(false);
            if (first.Table.EvidenceDigest() != expectedDigest)
            {
                throw new InvalidOperationException("The router table changed since review. No router rule was changed.");
            }

            // Planner exceptions such as the overlap check propagate unchanged, and nothing has
            // been posted yet.
            ArcadyanPortMapChange change = plan(first.Table);
            // Predicted from the pre-submit table: every slot's raw values, with the changed
            // fields overlaid.
            string[] expected = ExpectedValues(first.Table, change);
            // The form token comes from the page read in this same call, so it belongs to the
            // current session.
            using var codec = ArcadyanNh20aWireCodec.FromPage(first.Page);
            var values = new List<KeyValuePair<string, string>>
            {
                new("action", codec.Encode(change.Command)),
                new("action_params", codec.Encode(change.CommandParameter)),
                new("httoken", codec.Token),
                new("submit_button", "nat_port_map.htm")
            };
            values.AddRange(change.ChangedFields.Select(field =>
                new KeyValuePair<string, string>(field.Id, codec.Encode(field.Value))));

            using var content = new FormUrlEncodedContent(values);
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(origin, "apply_abstract.cgi"));
            request.Content = content;
            request.Headers.Referrer = new Uri(origin, "nat_port_map.htm");
            request.Headers.TryAddWithoutValidation("Origin", origin.GetLeftPart(UriPartial.Authority));
            // Set before sending, so a failure or timeout during the post itself is still reported
            // as possibly applied.
            submitted = true;
            await SendAsync(request, false, token).ConfigureAwait(false);

            // At most six reads with 500 ms between them, five waits or about 2.5 s plus request
            // time, before giving up.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                // No re-login after submitting: a lost session throws instead of signing in again.
                var verified = await ReadCoreAsync(configuration, password, token, allowLogin: false).ConfigureAwait(false);
                // The whole flattened table must match, so an unexpected change in any other slot
                // also fails verification.
                if (AllValues(verified.Table).SequenceEqual(expected))
                {
                    return verified.Table;
                }
                if (attempt < 5)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(500), token).ConfigureAwait(false);
                }
            }
            throw new InvalidOperationException("The submitted router change could not be verified. Inspect the test row before any retry.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // A pre-submit cancellation is rethrown as is; after submission the message warns that
            // the change may already be on the router.
            if (submitted)
            {
                throw new OperationCanceledException("Router submission may have completed; inspect the test row before any retry.", token);
            }
            throw;
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or
            InvalidDataException)
        {
            // Covers HTTP failures, HttpClient timeouts and fingerprint or redirect failures;
            // exceptions of other types, such as planner or session-expiry errors, pass through
            // unchanged.
            throw new InvalidOperationException(submitted
                ? "Router submission may have completed, but verification failed. Inspect the exact test row before any retry."
                : "Router authentication or inspection failed. No router rule was changed.");
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Flattens slot by slot in the order of Fields, the same order ExpectedValues produces, so
    /// SequenceEqual compares matching positions.
    /// </summary>
    private static string[] AllValues(ArcadyanPortMapTable table) =>
        Enumerable.Range(0, table.Capacity).SelectMany(slot =>
            ArcadyanPortMapTable.Fields.Select(field => table.RawValue(field.Key, slot))).ToArray();

    /// <summary>
    /// Duplicate changed-field ids make ToDictionary throw before anything is posted; an id
    /// matching no slot-and-field pair is still posted but does not affect the prediction.
    /// </summary>
    private static string[] ExpectedValues(ArcadyanPortMapTable table, ArcadyanPortMapChange change)
    {
        var fields = change.ChangedFields.ToDictionary(field => field.Id, field => field.Value, StringComparer.Ordinal);
        return Enumerable.Range(0, table.Capacity).SelectMany(slot =>
            ArcadyanPortMapTable.Fields.Select(field =>
                fields.TryGetValue(ArcadyanPortMapTable.FieldId(field.Key, slot), out string? value)
                    ? value : table.RawValue(field.Key, slot))).ToArray();
    }

    private async Task<(ArcadyanNh20aEvidence Evidence, ArcadyanPortMapTable Table, string Page)> ReadCoreAsync(
        ManagedPortsConfiguration configuration, string password, CancellationToken token,
        bool allowLogin = true)
    {
        // Guards against using this session with a configuration aimed at a different router or
        // with a blank user name.
        if (configuration.RouterAddress != origin.Host || string.IsNullOrWhiteSpace(configuration.RouterUserName))
        {
            throw new InvalidOperationException("Router configuration does not match this session's configured origin.");
        }
        if (!authenticated || authenticatedUser != configuration.RouterUserName)
        {
            if (!allowLogin)
            {
                throw new InvalidOperationException("Router session expired after submission; inspect the test row.");
            }
            await LoginAsync(configuration.RouterUserName, password, token).ConfigureAwait(false);
        }

        string page = await GetAsync("nat_port_map.htm", token).ConfigureAwait(false);
        using var codec = ArcadyanNh20aWireCodec.FromPage(page);
        // The same millisecond value fills both cache-busting parameters, and the query carries
        // the page's token.
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        string query = "?_tn=" + Uri.EscapeDataString(codec.Token) + "&_t=" + now + "&_=" + now;
        string script = await GetAsync("cgi/cgi_nat_port_map.js" + query, token).ConfigureAwait(false);
        string status = await GetAsync("cgi/cgi_router_status.js" + query, token).ConfigureAwait(false);
        // Only the stored evidence copy has inline base64 GIF data replaced; the unmodified page
        // is returned for token extraction.
        string safePage = Regex.Replace(page, @"data:image/gif;base64,[^""'<>\s]+", "SESSION_IMAGE_REMOVED");
        var evidence = new ArcadyanNh20aEvidence("/nat_port_map.htm", safePage, script, status);
        // Anything short of WriteReady throws InvalidDataException, which MutateAsync turns into a
        // "no rule changed" or "may have completed" message.
        if (ArcadyanNh20aFingerprint.Evaluate(evidence).Outcome != RouterFingerprintOutcome.WriteReady)
        {
            throw new InvalidDataException("The router did not match the supported NH20A model, firmware and complete table.");
        }
        return (evidence, ArcadyanPortMapTable.Parse(script), page);
    }

    /// <summary>
    /// Both credentials are hashed before any request; the form markers must be present before a
    /// password hash is posted.
    /// </summary>
    private async Task LoginAsync(string user, string password, CancellationToken token)
    {
        string userHash = ArcadyanNh20aWireCodec.LoginHash(user);
        string passwordHash = ArcadyanNh20aWireCodec.LoginHash(password);
        string page = await GetAsync("login.htm", token).ConfigureAwait(false);
        if (!page.Contains("document.tF2.action=\"login.cgi\"", StringComparison.Ordinal) ||
            !page.Contains("name=\"ui_pws\"", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The supported NH20A sign-in form was not found.");
        }
        using var codec = ArcadyanNh20aWireCodec.FromPage(page);
        using var content = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["usr"] = userHash, ["pws"] = passwordHash, ["httoken"] = codec.Token
        });
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(origin, "login.cgi")) { Content = content };
        request.Headers.Referrer = new Uri(origin, "login.htm");
        // Redirects are allowed here, so the Location and Content-Location checks are skipped and
        // a 3xx answer counts as success.
        await SendAsync(request, allowLoginRedirect: true, token).ConfigureAwait(false);
        // Set only when SendAsync returned without throwing.
        authenticated = true;
        authenticatedUser = user;
    }

    private async Task<string> GetAsync(string relativePath, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, new Uri(origin, relativePath));
        request.Headers.TryAddWithoutValidation("Cache-Control", "no-cache");
        // Script requests get XHR-style headers and the port-map page as referrer; page requests
        // get only no-cache.
        if (relativePath.StartsWith("cgi/", StringComparison.Ordinal))
        {
            request.Headers.TryAddWithoutValidation("X-Requested-With", "XMLHttpRequest");
            request.Headers.Referrer = new Uri(origin, "nat_port_map.htm");
            request.Headers.TryAddWithoutValidation("Accept", "text/javascript, application/javascript, */*; q=0.01");
        }
        return await SendAsync(request, false, token).ConfigureAwait(false);
    }

    private async Task<string> SendAsync(
        HttpRequestMessage request, bool allowLoginRedirect, CancellationToken token)
    {
        // Reads headers first so the body can be streamed under the size cap instead of buffered
        // whole.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        if (!allowLoginRedirect && response.Headers.Location is not null)
        {
            // This router emits a login redirect after an expired submitted session. Use it as a
            // verification outcome while the caller remains unauthenticated and writes locked.
            string location = response.Headers.Location.IsAbsoluteUri
                ? response.Headers.Location.AbsolutePath : response.Headers.Location.OriginalString;
            // Requires a root-relative path, not protocol-relative "//", whose part before any
            // query or fragment is exactly "/login.htm"; "/login.htm?x=1" matches. Absolute URIs
            // are reduced to their path, so their host is not compared.
            if (location.StartsWith("/", StringComparison.Ordinal) && !location.StartsWith("//", StringComparison.Ordinal) &&
                location.Split('?', 2)[0].Split('#', 2)[0] == "/login.htm")
            {
                authenticated = false;
                throw new InvalidDataException("Lock router writes re-authenticated; inspect the table before retrying.");
            }
            // Any other redirect is rejected without touching the authenticated flag.
            throw new InvalidDataException("The router redirected the supported NH20A response.");
        }
        // Same login-path comparison on Content-Location, but a non-login value is ignored rather
        // than rejected.
        if (!allowLoginRedirect && response.Content.Headers.ContentLocation is not null)
        {
            string location = (response.Content.Headers.ContentLocation.IsAbsoluteUri
                ? response.Content.Headers.ContentLocation.AbsolutePath
                : response.Content.Headers.ContentLocation.OriginalString).Split('?', 2)[0].Split('#', 2)[0];
            if (location == "/login.htm")
            {
                authenticated = false;
                throw new InvalidDataException("Lock router writes re-authenticated; inspect the table before retrying.");
            }
        }
        // Non-success fails, except that 3xx is accepted when login redirects are allowed.
        if (!response.IsSuccessStatusCode && !(allowLoginRedirect && (int)response.StatusCode is >= 300 and < 400))
        {
            throw new HttpRequestException("The router denied a supported test-row request.");
        }
        // A declared length over the cap fails before reading; the loop below enforces the cap
        // when the length is absent or understated.
        if (response.Content.Headers.ContentLength > 1_000_000)
        {
            throw new InvalidDataException("The router response was too large.");
        }
        using System.IO.Stream stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var bytes = new MemoryStream();
        byte[] buffer = new byte[8192];
        while (true)
        {
            int count = await stream.ReadAsync(buffer.AsMemory(0, buffer.Length), token).ConfigureAwait(false);
            if (count == 0)
            {
                break;
            }
            // Checked before writing: a body of exactly 1,000,000 bytes passes, 1,000,001 throws.
            if (bytes.Length + count > 1_000_000)
            {
                throw new InvalidDataException("The router response was too large.");
            }
            bytes.Write(buffer, 0, count);
        }
        // Always decoded as UTF-8, regardless of any charset the response declares.
        return System.Text.Encoding.UTF8.GetString(bytes.ToArray());
    }

    /// <summary>
    /// Does not log out; disposing the HttpClient also disposes its handler, including one passed
    /// to the constructor.
    /// </summary>
    public void Dispose()
    {
        http.Dispose();
        gate.Dispose();
    }

    /// <summary>
    /// The flag is read before taking the gate, so a concurrent mutation could change it in
    /// between.
    /// </summary>
    internal async Task LogoutAsync(CancellationToken token)
    {
        if (!authenticated)
        {
            return;
        }
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Fetches the port-map page only to obtain a current token for the logout form.
            string page = await GetAsync("nat_port_map.htm", token).ConfigureAwait(false);
            using var codec = ArcadyanNh20aWireCodec.FromPage(page);
            using var content = new FormUrlEncodedContent(new Dictionary<string, string> { ["httoken"] = codec.Token });
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(origin, "logout.cgi")) { Content = content };
            request.Headers.Referrer = new Uri(origin, "index.htm");
            await SendAsync(request, true, token).ConfigureAwait(false);
        }
        finally
        {
            // The session flags are cleared even when the logout request fails.
            authenticated = false;
            authenticatedUser = null;
            gate.Release();
        }
    }
}
