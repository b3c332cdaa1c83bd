/*
 * Finds the router's UPnP Internet Gateway Device and manages its port mappings. DiscoverAsync
 * sends one SSDP search straight to the configured router address and waits up to two seconds for
 * that address to answer. It then fetches the device description named in the answer and returns
 * the control URL of the most preferred WAN connection service it holds. List, add and delete all
 * go through CallAsync, which wraps the arguments in a SOAP envelope, posts it to that control URL
 * with the one HttpClient the instance owns, and turns device faults into exceptions.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml.Linq;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// UPnP IGD from the host's side: an SSDP search sent to the configured gateway, its device
/// description read for a WAN connection service, and that service's port-mapping actions called
/// over SOAP.
/// </summary>
internal sealed class UpnpIgdTransport(int ssdpPort = 1900, HttpMessageHandler? handler = null) : IUpnpIgdTransport
{
    /// <summary>
    /// The order sets the preference. Each type is looked for across the whole description in turn,
    /// so WANIPConnection:2 wins over :1 even when :1 appears first in the XML.
    /// </summary>
    private static readonly string[] ServiceTypes =
    [
        "urn:schemas-upnp-org:service:WANIPConnection:2",
        "urn:schemas-upnp-org:service:WANIPConnection:1",
        "urn:schemas-upnp-org:service:WANPPPConnection:1",
    ];

    /// <summary>
    /// Matches the MX: 2 the search asks for.
    /// </summary>
    private static readonly TimeSpan SearchWait = TimeSpan.FromSeconds(2);
    /// <summary>
    /// This default handler does not follow redirects, so each request reaches only the URL it was
    /// built for. A handler passed in replaces it along with these proxy and redirect choices.
    /// </summary>
    private readonly HttpClient http = new(handler ?? new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(8) };

    public async Task<UpnpIgdDevice> DiscoverAsync(ManagedPortsConfiguration configuration, CancellationToken cancellationToken)
    {
        // Only a literal IPv4 address is accepted. A hostname or an IPv6 address returns null
        // without sending anything.
        if (!IPAddress.TryParse(configuration.RouterAddress, out var gateway) || gateway.AddressFamily != AddressFamily.InterNetwork)
        {
            return null!;
        }

        using var udp = new UdpClient(AddressFamily.InterNetwork);
        var search = Encoding.ASCII.GetBytes(
            $"M-SEARCH * HTTP/1.1\r\nHOST: {gateway}:{ssdpPort}\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n\r\n");
        // Sent unicast to the router's own SSDP port rather than to a multicast group.
        await udp.SendAsync(search, new IPEndPoint(gateway, ssdpPort), cancellationToken).ConfigureAwait(false);
        // Linked to the caller's token, so either the caller or the two-second limit ends the
        // receive loop.
        using var window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        window.CancelAfter(SearchWait);
        try
        {
            while (true)
            {
                var answer = await udp.ReceiveAsync(window.Token).ConfigureAwait(false);
                // Only the gateway itself is asked, and only its answer counts.
                if (!answer.RemoteEndPoint.Address.Equals(gateway))
                {
                    continue;
                }

                // Takes the first LOCATION header and matches it regardless of case.
                var location = Encoding.ASCII.GetString(answer.Buffer).Split("\r\n")
                    .Where(line => line.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase))
                    .Select(line => line["LOCATION:".Length..].Trim())
                    .FirstOrDefault();
                // Answers whose location is not an absolute http URL on the gateway's literal IP
                // are skipped, and the loop waits for another answer. The description is then read
                // with the caller's token only, so the two-second window does not bound that
                // fetch; the client's eight-second timeout does.
                if (Uri.TryCreate(location, UriKind.Absolute, out var description) &&
                    description.Scheme == Uri.UriSchemeHttp &&
                    IPAddress.TryParse(description.Host, out var host) && host.Equals(gateway))
                {
                    return await ReadDescriptionAsync(description, cancellationToken).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return null!;
        }
    }

    public async Task<IReadOnlyList<UpnpPortMapping>> ListMappingsAsync(UpnpIgdDevice device, CancellationToken cancellationToken)
    {
        var mappings = new List<UpnpPortMapping>();
        // Entries are read by index until the device answers that the index is past the end.
        for (var index = 0; index < 1024; index++)
        {
            var reply = await CallAsync(device, "GetGenericPortMappingEntry",
                [("NewPortMappingIndex", index.ToString(CultureInfo.InvariantCulture))], endOfList: true, cancellationToken).ConfigureAwait(false);
            if (reply is null)
            {
                break;
            }

            // int.Parse throws FormatException if a port is missing or not numeric. Enabled is
            // true only for "1" or "true".
            mappings.Add(new UpnpPortMapping(
                int.Parse(Value(reply, "NewExternalPort"), CultureInfo.InvariantCulture),
                Value(reply, "NewProtocol"),
                Value(reply, "NewInternalClient"),
                int.Parse(Value(reply, "NewInternalPort"), CultureInfo.InvariantCulture),
                Value(reply, "NewEnabled") is "1" or "true",
                Value(reply, "NewPortMappingDescription")));
        }

        return mappings;
    }

    public Task AddMappingAsync(UpnpIgdDevice device, UpnpPortMapping mapping, CancellationToken cancellationToken) =>
        CallAsync(device, "AddPortMapping",
        [
            ("NewRemoteHost", ""),
            ("NewExternalPort", mapping.ExternalPort.ToString(CultureInfo.InvariantCulture)),
            ("NewProtocol", mapping.Protocol),
            ("NewInternalPort", mapping.InternalPort.ToString(CultureInfo.InvariantCulture)),
            ("NewInternalClient", mapping.InternalClient),
            ("NewEnabled", mapping.Enabled ? "1" : "0"),
            ("NewPortMappingDescription", mapping.Description),
            ("NewLeaseDuration", "0"),
        ], endOfList: false, cancellationToken);

    /// <summary>
    /// A mapping is named by external port and protocol alone. With endOfList false, a "no such
    /// entry" fault throws like any other fault.
    /// </summary>
    public Task DeleteMappingAsync(UpnpIgdDevice device, int externalPort, string protocol, CancellationToken cancellationToken) =>
        CallAsync(device, "DeletePortMapping",
        [
            ("NewRemoteHost", ""),
            ("NewExternalPort", externalPort.ToString(CultureInfo.InvariantCulture)),
            ("NewProtocol", protocol),
        ], endOfList: false, cancellationToken);

    private async Task<UpnpIgdDevice> ReadDescriptionAsync(Uri description, CancellationToken cancellationToken)
    {
        // Services are matched by local name, so the description's XML namespace does not matter.
        // A non-success status or malformed XML throws.
        var document = XDocument.Parse(await http.GetStringAsync(description, cancellationToken).ConfigureAwait(false));
        var services = document.Descendants().Where(element => element.Name.LocalName == "service").ToArray();
        foreach (var type in ServiceTypes)
        {
            var service = services.FirstOrDefault(item => Child(item, "serviceType") == type);
            if (service is not null && Uri.TryCreate(description, Child(service, "controlURL"), out var control))
            {
                return new UpnpIgdDevice(control, type);
            }
        }

        // Returned when the description has none of the three service types.
        return null!;
    }

    /// <summary>
    /// One SOAP action. A fault is an <see cref="InvalidOperationException"/> naming the device's
    /// error code, except that with <paramref name="endOfList"/> the "no such entry" faults (713, 714)
    /// read as the end of the list.
    /// </summary>
    private async Task<XElement?> CallAsync(
        UpnpIgdDevice device,
        string action,
        IReadOnlyList<(string Name, string Value)> arguments,
        bool endOfList,
        CancellationToken cancellationToken)
    {
        // Only argument values are escaped, so a value of a<b&c is sent as a&lt;b&amp;c.
        var body = new StringBuilder()
            .Append("<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>")
            .Append("<u:").Append(action).Append(" xmlns:u=\"").Append(device.ServiceType).Append("\">");
        foreach (var (name, value) in arguments)
        {
            body.Append('<').Append(name).Append('>').Append(SecurityElement.Escape(value)).Append("</").Append(name).Append('>');
        }

        body.Append("</u:").Append(action).Append("></s:Body></s:Envelope>");
        using var request = new HttpRequestMessage(HttpMethod.Post, device.ControlUrl)
        {
            Content = new StringContent(body.ToString(), Encoding.UTF8, "text/xml"),
        };
        // Added without validation because the header value is a quoted "type#action" string.
        request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{device.ServiceType}#{action}\"");
        using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        // The body is parsed before the status is checked, so a reply that is not XML throws even
        // when the call failed.
        var reply = XDocument.Parse(text);
        if (!response.IsSuccessStatusCode)
        {
            // Uses the first errorCode anywhere in the fault. Without one, the message shows the
            // HTTP status number instead, such as 500.
            var code = reply.Descendants().FirstOrDefault(element => element.Name.LocalName == "errorCode")?.Value;
            if (endOfList && code is "713" or "714")
            {
                return null;
            }

            throw new InvalidOperationException($"The router refused the UPnP {action} request (error {code ?? ((int)response.StatusCode).ToString(CultureInfo.InvariantCulture)}).");
        }

        // Returns the child named after the action plus "Response". A success reply without it
        // also gives null, which ListMappingsAsync takes as the end of the list.
        return reply.Descendants().FirstOrDefault(element => element.Name.LocalName == action + "Response");
    }

    /// <summary>
    /// Only direct children are searched. A missing child gives an empty string.
    /// </summary>
    private static string Child(XElement element, string name) =>
        element.Elements().FirstOrDefault(child => child.Name.LocalName == name)?.Value.Trim() ?? string.Empty;

    private static string Value(XElement reply, string name) => Child(reply, name);
}
