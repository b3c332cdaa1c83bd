/*
 * Runs the UPnP router driver against a gateway on the loopback address, built from a UDP socket
 * that answers SSDP searches and an HTTP listener. The listener serves the device description on
 * GET and handles SOAP control calls on other methods. The test builds the driver on the gateway's
 * SSDP port and requires confident detection. It then adds one UDP forward, reads it back through
 * the indexed mapping query, and applies an empty rule set, which must leave the gateway's table
 * empty. The table is shared by the HTTP handler and the test, and the handler locks it while a
 * SOAP action changes or reads it.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml.Linq;
using Peldedex.Core.Configuration;
using Peldedex.Core.ManagedPorts;
using Peldedex.Service.ManagedPorts;

namespace Peldedex.Tests.Service;

public sealed class UpnpIgdTests : IDisposable
{
    /// <summary>
    /// A UPnP gateway on 127.0.0.1: answers an SSDP search with its description's address, serves
    /// a WANIPConnection:1 description, and keeps a port-mapping table its SOAP actions change.
    /// </summary>
    internal sealed class GatewayStandIn : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS pick a free loopback port, which SsdpPort reports to the transport.
        /// </summary>
        private readonly UdpClient _ssdp = new(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly LoopbackHttpStandIn _http;
        /// <summary>
        /// Each row holds the argument names and values of one AddPortMapping call exactly as sent,
        /// and later lookups return those same pairs.
        /// </summary>
        internal readonly List<Dictionary<string, string>> Table = [];

        public GatewayStandIn()
        {
            _http = new LoopbackHttpStandIn(AnswerAsync);
            // The search loop runs in the background for the gateway's lifetime and returns once
            // ReceiveAsync throws after the socket is disposed.
            _ = Task.Run(AnswerSearchesAsync);
        }

        public int SsdpPort => ((IPEndPoint)_ssdp.Client.LocalEndPoint!).Port;

        private async Task AnswerSearchesAsync()
        {
            while (true)
            {
                UdpReceiveResult search;
                try { search = await _ssdp.ReceiveAsync(); }
                catch (Exception) { return; }
                // Every datagram gets the same reply, whatever it asked, with LOCATION pointing at
                // igd.xml on the HTTP listener.
                var reply = $"HTTP/1.1 200 OK\r\nST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\nLOCATION: {_http.BaseAddress}igd.xml\r\n\r\n";
                await _ssdp.SendAsync(Encoding.ASCII.GetBytes(reply), search.RemoteEndPoint);
            }
        }

        private async Task AnswerAsync(HttpListenerContext context)
        {
            string body;
            // Any GET returns the description, whatever path was requested; it lists a single
            // WANIPConnection:1 service with its control URL.
            if (context.Request.HttpMethod == "GET")
                body = """<root xmlns="urn:schemas-upnp-org:device-1-0"><device><serviceList><service><serviceType>urn:schemas-upnp-org:service:WANIPConnection:1</serviceType><controlURL>/ctl/IPConn</controlURL></service></serviceList></device></root>""";
            else
            {
                // The first element in the WANIPConnection:1 namespace is the action element
                // inside the SOAP body; its child elements become the argument dictionary.
                var call = XDocument.Parse(new StreamReader(context.Request.InputStream).ReadToEnd())
                    .Descendants().First(element => element.Name.NamespaceName == "urn:schemas-upnp-org:service:WANIPConnection:1");
                var args = call.Elements().ToDictionary(element => element.Name.LocalName, element => element.Value);
                var action = call.Name.LocalName;
                var result = new StringBuilder();
                lock (Table)
                {
                    // AddPortMapping appends a row and DeletePortMapping removes rows matching
                    // both external port and protocol. Any other action is treated as a lookup by
                    // NewPortMappingIndex.
                    if (action == "AddPortMapping") Table.Add(args);
                    else if (action == "DeletePortMapping")
                        Table.RemoveAll(row => row["NewExternalPort"] == args["NewExternalPort"] && row["NewProtocol"] == args["NewProtocol"]);
                    else if (int.Parse(args["NewPortMappingIndex"]) < Table.Count)
                        foreach (var (name, value) in Table[int.Parse(args["NewPortMappingIndex"])])
                            result.Append($"<{name}>{value}</{name}>");
                    else
                    {
                        // An index past the table's end gets status 500 and a UPnP error body;
                        // result is set to null so the fault envelope is chosen below.
                        context.Response.StatusCode = 500;
                        result = null;
                    }
                }
                body = result is null
                    ? """<s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/"><s:Body><s:Fault><detail><UPnPError><errorCode>713</errorCode></UPnPError></detail></s:Fault></s:Body></s:Envelope>"""
                    : $"""<s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/"><s:Body><u:{action}Response xmlns:u="urn:schemas-upnp-org:service:WANIPConnection:1">{result}</u:{action}Response></s:Body></s:Envelope>""";
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
            // Closing the response is what sends it and completes the driver's HTTP request.
            context.Response.Close();
        }

        public void Dispose()
        {
            // Disposing the socket makes the pending ReceiveAsync throw, which ends the search
            // loop.
            _ssdp.Dispose();
            _http.Dispose();
        }
    }

    private readonly GatewayStandIn _gateway = new();

    // The router address in the settings names this machine.
    private static readonly ManagedPortsConfiguration Configuration = new() { Enabled = true, RouterAddress = "127.0.0.1" };

    public void Dispose() => _gateway.Dispose();

    [Fact]
    public async Task AForwardIsAddedReadBackAndRemovedThroughTheGateway()
    {
        // The transport is aimed at the gateway's SSDP port, so discovery reaches the loopback
        // socket above.
        var driver = new UpnpIgdManagedPortsRouterDriver(new UpnpIgdTransport(_gateway.SsdpPort));

        Assert.True((await driver.DetectAsync(Configuration, "", CancellationToken.None)).IsConfident);
        await driver.ApplyRulesAsync(Configuration, "",
            [new ManagedPortRule("*Valheim", 2456, 2456, NetworkProtocol.Udp, "127.0.0.1", true)], CancellationToken.None);

        // The read goes through the gateway's indexed lookup branch and must produce exactly the
        // one rule that was added.
        ManagedPortRule rule = Assert.Single(await driver.ReadRulesAsync(Configuration, "", CancellationToken.None));
        Assert.Equal(("*Valheim", 2456, NetworkProtocol.Udp), (rule.Application, rule.StartPort, rule.Protocol));

        // Applying an empty list removes the forward added earlier, so the gateway's table must
        // end up with no rows.
        await driver.ApplyRulesAsync(Configuration, "", [], CancellationToken.None);
        Assert.Empty(_gateway.Table);
    }
}
