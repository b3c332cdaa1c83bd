/*
 * Drives MikroTikNatClient against RouterOsStandIn, an in-process HTTP listener on a free loopback
 * port. It serves a system-resource endpoint and an in-memory NAT table, both behind basic
 * authentication. ClientFor builds a handler whose connect callback sends every connection to that
 * port and, by default, refuses port 443, so the client's HTTPS attempt fails and it moves to
 * plain HTTP. The tests cover adding, listing and deleting a forward, a rejected sign-in, and no
 * fallback when the HTTPS port answers without TLS. Two more check ManagedPortsReconcilePlanner's
 * choice of rows to remove and owned rules to add.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;
using Peldedex.Service.ManagedPorts;

namespace Peldedex.Tests.Service;

public sealed class ManagedPortsRouterTests
{
    /// <summary>
    /// A RouterOS REST stand-in on 127.0.0.1: the system resource, and a NAT table that PUT adds
    /// to and DELETE removes from. Plain HTTP only: like a router with its HTTPS service off, the
    /// client's HTTPS attempt is refused first.
    /// </summary>
    private sealed class RouterOsStandIn : IDisposable
    {
        private readonly HttpListener _listener = new();
        /// <summary>
        /// NAT rows stored as string pairs. They are read and changed only inside the lock in
        /// ServeAsync.
        /// </summary>
        private readonly List<Dictionary<string, string>> _nat = [];
        /// <summary>
        /// Each PUT takes this number and increments it, and the id is written in hex with a
        /// leading asterisk: the first rule gets *1 and the tenth *A.
        /// </summary>
        private int _next = 1;

        public RouterOsStandIn()
        {
            // Binding port 0 lets the OS choose a free port, which is read and then released so
            // the HttpListener can claim it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
            _listener.Start();
            // The serve loop runs in the background without being awaited. It ends when Dispose
            // closes the listener and GetContextAsync throws.
            _ = Task.Run(ServeAsync);
        }

        public int Port { get; }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                string path = context.Request.Url!.AbsolutePath;
                string body = "";
                lock (_nat)
                {
                    // Routes are checked in order. Wrong credentials get 401 with an empty body,
                    // which the rejected sign-in test relies on. Next come the resource, NAT GET,
                    // PUT, and DELETE by the id after the NAT path; anything else gets 404. A
                    // DELETE of an unknown id removes nothing and still answers with an empty
                    // body.
                    if (context.Request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("admin:secret")))
                        context.Response.StatusCode = 401;
                    else if (path == "/rest/system/resource")
                        body = """{"platform":"MikroTik","version":"7.14"}""";
                    else if (path == "/rest/ip/firewall/nat" && context.Request.HttpMethod == "GET")
                        body = JsonSerializer.Serialize(_nat);
                    else if (path == "/rest/ip/firewall/nat" && context.Request.HttpMethod == "PUT")
                    {
                        // The posted rule is read as string pairs, so every value the client sends
                        // must be a JSON string for this to deserialize.
                        var rule = JsonSerializer.Deserialize<Dictionary<string, string>>(context.Request.InputStream)!;
                        rule[".id"] = $"*{_next++:X}";
                        _nat.Add(rule);
                        body = JsonSerializer.Serialize(rule);
                    }
                    else if (path.StartsWith("/rest/ip/firewall/nat/", StringComparison.Ordinal) && context.Request.HttpMethod == "DELETE")
                        _nat.RemoveAll(rule => rule[".id"] == path["/rest/ip/firewall/nat/".Length..]);
                    else
                        context.Response.StatusCode = 404;
                }
                // Every response, including 401 and 404, is written and closed, so the client
                // never waits on an open request.
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }

    /// <summary>
    /// With httpsRefused false, port-443 attempts also reach the plain HTTP listener, which cannot
    /// complete a TLS handshake.
    /// </summary>
    private static MikroTikNatClient ClientFor(RouterOsStandIn router, bool httpsRefused = true) => new(new SocketsHttpHandler
    {
        // The router address in the settings names this machine; the stand-in listens on a
        // free port there instead of 443/80.
        ConnectCallback = async (context, cancellationToken) =>
        {
            if (httpsRefused && context.DnsEndPoint.Port == 443)
                throw new SocketException((int)SocketError.ConnectionRefused);
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            // Whatever port the client asked for, the socket connects to the listener's port.
            await socket.ConnectAsync(IPAddress.Loopback, router.Port, cancellationToken);
            return new NetworkStream(socket, ownsSocket: true);
        },
    });

    [Fact]
    public async Task MikroTik_client_adds_lists_and_removes_a_forward_on_the_router()
    {
        using var router = new RouterOsStandIn();
        var client = ClientFor(router);
        var configuration = new ManagedPortsConfiguration { RouterAddress = "127.0.0.1", RouterUserName = "admin" };

        using MikroTikSession session = await client.ConnectAsync(configuration, "secret", CancellationToken.None);
        // IsEncrypted is false because the HTTPS attempt was refused and the session fell back to
        // HTTP.
        Assert.False(session.IsEncrypted);
        // The rule is added with an empty id, and the returned id is the one the listener assigned
        // on PUT.
        string id = await client.AddAsync(session,
            new MikroTikNatRule("", "udp", 27015, 27016, "192.168.1.20", 27015, "*Valheim", true), CancellationToken.None);

        MikroTikNatRule listed = Assert.Single(await client.ListAsync(session, CancellationToken.None));
        Assert.Equal(id, listed.Id);
        // ToManagedRule maps the router row back to the planner's rule type. Name, port range,
        // protocol, target and enabled flag all survive the round trip.
        Assert.Equal(new ManagedPortRule("*Valheim", 27015, 27016, NetworkProtocol.Udp, "192.168.1.20", true), listed.ToManagedRule());

        await client.DeleteAsync(session, id, CancellationToken.None);
        Assert.Empty(await client.ListAsync(session, CancellationToken.None));
    }

    [Fact]
    public async Task MikroTik_client_reports_a_rejected_sign_in()
    {
        using var router = new RouterOsStandIn();
        var configuration = new ManagedPortsConfiguration { RouterAddress = "127.0.0.1", RouterUserName = "admin" };

        // The listener answers the wrong password with 401, and the client raises
        // RouterSignInRejectedException.
        await Assert.ThrowsAsync<RouterSignInRejectedException>(() =>
            ClientFor(router).ConnectAsync(configuration, "wrong", CancellationToken.None));
    }

    [Fact]
    public async Task MikroTik_client_does_not_fall_back_to_plain_http_when_the_https_port_answers()
    {
        using var router = new RouterOsStandIn();
        var configuration = new ManagedPortsConfiguration { RouterAddress = "127.0.0.1", RouterUserName = "admin" };

        // The HTTPS port is open but speaks no TLS: the password is not sent again over plain HTTP.
        await Assert.ThrowsAsync<HttpRequestException>(() =>
            ClientFor(router, httpsRefused: false).ConnectAsync(configuration, "secret", CancellationToken.None));
    }

    /// <summary>
    /// Builds an enabled single-port UDP rule, aimed at the host address unless another target is
    /// given.
    /// </summary>
    private static ManagedPortRule Rule(string application, int port, string target = "192.168.1.20") =>
        new(application, port, port, NetworkProtocol.Udp, target, true);

    [Fact]
    public void Reconcile_plan_removes_stale_rows_and_adds_missing_owned_rules()
    {
        // Each row is an array of rules, and the selector returns the row itself, so the planner
        // sees a row's rules directly.
        var rows = new[] { new[] { Rule("*Valheim", 2456) }, new[] { Rule("*Old", 7777) } };
        // The first desired rule matches the first row, so that row stays. The second row has no
        // desired match and is removed, and the second desired rule has no row, so it is added.
        var plan = ManagedPortsReconcilePlanner.Plan(rows, row => row, [Rule("*Valheim", 2456), Rule("*Icarus", 17777)]);

        Assert.Equal([rows[1]], plan.Remove);
        Assert.Equal([Rule("*Icarus", 17777)], plan.Add);
    }

    [Fact]
    public void Reconcile_plan_refuses_to_drop_or_create_a_rule_it_does_not_own()
    {
        var foreign = new[] { new[] { Rule("Camera", 8080) } };

        // A rule without the leading asterisk is foreign. The planner throws instead of removing a
        // foreign row, and throws again when asked to add a foreign rule.
        Assert.Throws<InvalidOperationException>(() =>
            ManagedPortsReconcilePlanner.Plan(foreign, row => row, []));
        Assert.Throws<InvalidOperationException>(() =>
            ManagedPortsReconcilePlanner.Plan(Array.Empty<ManagedPortRule[]>(), row => row, [Rule("Camera", 8080)]));
        // An owned rule on the same protocol and port may replace it.
        var plan = ManagedPortsReconcilePlanner.Plan(foreign, row => row, [Rule("*Camera", 8080, "192.168.1.30")]);
        // Replacing the foreign row with an owned rule on the same protocol and port is allowed,
        // and the foreign row is the one removal.
        Assert.Single(plan.Remove);
    }
}
