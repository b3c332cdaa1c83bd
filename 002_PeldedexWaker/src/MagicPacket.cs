using System.Net;
using System.Net.Sockets;

namespace Peldedex.Waker;

/// <summary>
/// The Wake-on-LAN magic packet: six 0xFF bytes, then the hardware address sixteen times, sent
/// three times to the broadcast address on UDP port 9.
/// </summary>
public static class MagicPacket
{
    public const int Port = 9;
    public const int Repeats = 3;

    /// <summary>Null when the packets went out, otherwise why not.</summary>
    public static string? Send(byte[] mac) => Send(mac, new IPEndPoint(IPAddress.Broadcast, Port));

    public static string? Send(byte[] mac, IPEndPoint target)
    {
        ArgumentNullException.ThrowIfNull(mac);
        if (mac.Length != 6)
        {
            return WakerText.ErrorNetworkWouldNotSend;
        }
        var packet = new byte[6 + 16 * 6];
        Array.Fill(packet, (byte)0xFF, 0, 6);
        for (var copy = 0; copy < 16; copy++)
        {
            mac.CopyTo(packet, 6 + copy * 6);
        }
        try
        {
            using var socket = new UdpClient();
            socket.EnableBroadcast = true;
            for (var repeat = 0; repeat < Repeats; repeat++)
            {
                socket.Send(packet, packet.Length, target);
            }
            return null;
        }
        catch (SocketException)
        {
            return WakerText.ErrorNetworkWouldNotSend;
        }
    }
}
