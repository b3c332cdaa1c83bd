namespace Peldedex.Service.RemotePortal;

using System.Net;
using System.Net.Sockets;
using Peldedex.Core.Configuration;

/// <summary>
/// Binds the exact IPv4 port exclusively for a moment and closes it again.
/// </summary>
internal sealed class SystemTemporaryEndpointAvailabilityProbe : ITemporaryEndpointAvailabilityProbe
{
    public bool CanBind(NetworkProtocol protocol, int port)
    {
        try
        {
            using var socket = protocol == NetworkProtocol.Udp
                ? new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp)
                : new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.ExclusiveAddressUse = true;
            socket.Bind(new IPEndPoint(IPAddress.Any, port));
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }
}
