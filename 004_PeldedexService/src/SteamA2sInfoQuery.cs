using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Peldedex.Service;

/// <summary>
/// Sends an A2S_INFO query to a game server listening on 127.0.0.1 and reads
/// the player count from a strictly parsed reply.
/// </summary>
internal sealed class SteamA2sInfoQuery : ISteamA2sInfoQuery
{
    internal const int MaximumResponseBytes = 65536;
    /// <summary>
    /// The request is the 0xFFFFFFFF header, type 0x54 and the query text with its terminating zero
    /// byte; the challenge reply reuses the first four bytes as its header check.
    /// </summary>
    private static readonly byte[] Request = [.. new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x54 }, .. Encoding.ASCII.GetBytes("Source Engine Query\0")];
    /// <summary>
    /// Throws on invalid UTF-8, so a malformed string makes the whole reply rejected rather than
    /// silently replaced.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public async Task<SteamA2sInfo?> QueryLocalAsync(int port, CancellationToken cancellationToken)
    {
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));

        // One 900 ms budget covers both round trips of a challenged query, not each receive
        // separately.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(900));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        var endpoint = new IPEndPoint(IPAddress.Loopback, port);

        try
        {
            await socket.SendToAsync(Request, SocketFlags.None, endpoint, linked.Token).ConfigureAwait(false);
            // 65536 bytes holds any UDP datagram, so a reply is never truncated before parsing.
            var buffer = new byte[MaximumResponseBytes];
            var first = await socket.ReceiveFromAsync(buffer, SocketFlags.None, endpoint, linked.Token).ConfigureAwait(false);
            // A datagram from any other source ends the query instead of waiting for a matching
            // one.
            if (!IsExpectedPeer(first.RemoteEndPoint, endpoint)) return null;
            var response = buffer.AsSpan(0, first.ReceivedBytes);

            // A challenge reply is exactly nine bytes: 0xFFFFFFFF, type 0x41 and
            // a four-byte challenge. Append that challenge to the repeated request
            // sent to the same loopback endpoint.
            if (response.Length == 9
                && response[..4].SequenceEqual(Request.AsSpan(0, 4))
                && response[4] == 0x41)
            {
                // Example: the 25-byte request plus a four-byte challenge gives a 29-byte packet.
                var challenged = new byte[Request.Length + 4];
                Request.CopyTo(challenged, 0);
                response.Slice(5, 4).CopyTo(challenged.AsSpan(Request.Length));
                await socket.SendToAsync(challenged, SocketFlags.None, endpoint, linked.Token).ConfigureAwait(false);
                var second = await socket.ReceiveFromAsync(buffer, SocketFlags.None, endpoint, linked.Token).ConfigureAwait(false);
                if (!IsExpectedPeer(second.RemoteEndPoint, endpoint)) return null;
                return ParseResponse(buffer.AsSpan(0, second.ReceivedBytes));
            }
            // A reply that is neither a challenge nor S2A_INFO is rejected by the parser.
            return ParseResponse(response);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return null; }
        catch (SocketException) { return null; }
    }

    /// <summary>
    /// Accepts only a reply from 127.0.0.1 with the exact port that was queried.
    /// </summary>
    internal static bool IsExpectedPeer(EndPoint? actual, IPEndPoint expected)
    {
        // The loopback check is independent of the expected address, so even a non-loopback
        // expected endpoint never matches.
        return actual is IPEndPoint peer
            && peer.Address.Equals(IPAddress.Loopback)
            && peer.Address.Equals(expected.Address)
            && peer.Port == expected.Port;
    }

    /// <summary>
    /// Parses only S2A_INFO `0xFFFFFFFF 0x49`. Any other packet, including a
    /// challenge, returns null, as does a reply that is malformed or not
    /// consumed completely.
    /// </summary>
    internal static SteamA2sInfo? ParseResponse(ReadOnlySpan<byte> response)
    {
        // Byte 5 is the protocol version and is not checked; parsing starts after it.
        if (response.Length is < 6 or > MaximumResponseBytes
            || !response[..4].SequenceEqual(Request.AsSpan(0, 4))
            || response[4] != 0x49)
        {
            return null;
        }

        // The four strings are skipped in order; each must be valid UTF-8 and zero-terminated.
        var offset = 6;
        for (var index = 0; index < 4; index++)
        {
            if (!SkipString(response, ref offset)) return null;
        }
        // Nine fixed bytes follow: app id (2), players, max players, bots, server type, OS,
        // visibility, VAC.
        if (response.Length - offset < 9) return null;

        offset += 2; // app id
        var players = response[offset++];
        offset += 2; // max players + bots
        var serverType = response[offset++];
        // Any other server type or OS letter marks the packet as not a real info reply.
        if (serverType is not ((byte)'d' or (byte)'l' or (byte)'p')) return null;
        var operatingSystem = response[offset++];
        if (operatingSystem is not ((byte)'l' or (byte)'m' or (byte)'o' or (byte)'w')) return null;
        var visibility = response[offset++];
        var vac = response[offset++];
        if (visibility > 1 || vac > 1 || !SkipString(response, ref offset)) return null;

        // A reply that ends right after the version string has no extra data and is complete.
        if (offset == response.Length) return new SteamA2sInfo(players);

        // Optional extra data: only the known flag bits are accepted.
        var flags = response[offset++];
        // 0xF1 allows bits 0x80, 0x40, 0x20, 0x10 and 0x01; any other bit rejects the packet
        // because its field length is unknown.
        if ((flags & ~0xF1) != 0) return null;
        // Fields are skipped in wire order (port, Steam id, spectator port and name, keywords,
        // game id); reordering would misalign the offset.
        if ((flags & 0x80) != 0 && !Skip(response, ref offset, 2)) return null;
        if ((flags & 0x10) != 0 && !Skip(response, ref offset, 8)) return null;
        if ((flags & 0x40) != 0 && (!Skip(response, ref offset, 2) || !SkipString(response, ref offset))) return null;
        if ((flags & 0x20) != 0 && !SkipString(response, ref offset)) return null;
        if ((flags & 0x01) != 0 && !Skip(response, ref offset, 8)) return null;

        // The complete packet must be consumed.
        return offset == response.Length ? new SteamA2sInfo(players) : null;
    }

    private static bool Skip(ReadOnlySpan<byte> bytes, ref int offset, int length)
    {
        if (bytes.Length - offset < length) return false;
        offset += length;
        return true;
    }

    private static bool SkipString(ReadOnlySpan<byte> bytes, ref int offset)
    {
        // An empty string is valid: the terminator at offset gives length zero and consumes one
        // byte.
        var length = bytes[offset..].IndexOf((byte)0);
        if (length < 0) return false;
        try { _ = StrictUtf8.GetCharCount(bytes.Slice(offset, length)); }
        catch (DecoderFallbackException) { return false; }
        offset += length + 1;
        return true;
    }
}
