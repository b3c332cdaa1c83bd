using System.Net;
using System.Net.Sockets;

namespace Peldedex.Service.ManagedPorts;

/// <summary>
/// The UDP exchange with the gateway's NAT-PMP/PCP port: a request resent on a doubling wait
/// (250 ms, then 500 ms, ...) until an accepted answer arrives from that gateway or the tries run out.
/// </summary>
internal sealed class UdpPortMappingTransport(int serverPort = PortMappingWire.ServerPort) : IPortMappingTransport
{
    private const int Attempts = 4;
    private static readonly TimeSpan FirstWait = TimeSpan.FromMilliseconds(250);

    public IPAddress? LocalAddressToward(IPAddress gateway)
    {
        try
        {
            using Socket socket = new(gateway.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(new IPEndPoint(gateway, serverPort));
            return (socket.LocalEndPoint as IPEndPoint)?.Address;
        }
        catch (SocketException)
        {
            return null;
        }
    }

    public async Task<byte[]?> ExchangeAsync(
        IPAddress gateway,
        byte[] request,
        Func<byte[], bool> accept,
        CancellationToken cancellationToken)
    {
        using UdpClient udp = new(gateway.AddressFamily);
        // Connected, so only datagrams from the gateway's own port are received.
        udp.Connect(new IPEndPoint(gateway, serverPort));
        TimeSpan wait = FirstWait;
        for (int attempt = 0; attempt < Attempts; attempt++, wait *= 2)
        {
            await udp.SendAsync(request, cancellationToken).ConfigureAwait(false);
            using CancellationTokenSource window = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            window.CancelAfter(wait);
            try
            {
                while (true)
                {
                    UdpReceiveResult received = await udp.ReceiveAsync(window.Token).ConfigureAwait(false);
                    if (accept(received.Buffer))
                        return received.Buffer;
                }
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
            }
            catch (SocketException exception) when (exception.SocketErrorCode is SocketError.ConnectionRefused or SocketError.ConnectionReset)
            {
                // Nothing listens on the gateway's port; no answer will come.
                return null;
            }
        }

        return null;
    }
}
