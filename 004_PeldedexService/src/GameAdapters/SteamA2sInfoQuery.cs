/*
 * Sends one A2S_INFO request to a Source server on the loopback address and reduces the reply to a
 * player count, an optional capacity and whether the map string is non-empty. If the first reply
 * is a nine-byte challenge, the request is sent once more with the four challenge bytes appended,
 * and the second reply is parsed instead. Every reply must come from the exact loopback port
 * queried. ParseResponse checks the whole packet, including each string as strict UTF-8. Timeouts,
 * socket errors and malformed packets return null, while cancellation by the caller propagates.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Peldedex.Service.GameAdapters;

// Steam A2S_INFO is a loopback-only availability probe, not profile discovery.
// Source can request an anti-spoofing challenge; retiring any challenge as
// successful player telemetry would erase an otherwise healthy empty server.
internal sealed class SteamA2sInfoQuery : ISteamA2sInfoQuery
{
    internal const int MaximumResponseBytes = 64 * 1024;
    /// <summary>
    /// Built once by the static constructor from four 0xFF bytes, the 0x54 type byte and the query
    /// string with its terminating zero. Its first four bytes also serve as the single-packet
    /// header checked in replies.
    /// </summary>
    private static readonly byte[] Request;
    /// <summary>
    /// Throws on invalid bytes, which SkipString turns into a rejected packet.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    public async Task<SteamA2sInfo?> QueryLocalAsync(int port, CancellationToken cancellationToken)
    {
        if (port is < 1 or > 65_535) throw new ArgumentOutOfRangeException(nameof(port));
        using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(900));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        var endpoint = new IPEndPoint(IPAddress.Loopback, port);
        try
        {
            await socket.SendToAsync(Request, SocketFlags.None, endpoint, linked.Token).ConfigureAwait(false);
            var buffer = new byte[MaximumResponseBytes];
            var first = await socket.ReceiveFromAsync(buffer, SocketFlags.None, endpoint, linked.Token).ConfigureAwait(false);
            if (!IsExpectedPeer(first.RemoteEndPoint, endpoint)) return null;
            var response = buffer.AsSpan(0, first.ReceivedBytes);
            // A challenge reply is exactly four 0xFF bytes, type 0x41 and four challenge bytes.
            // Anything else goes straight to the parser.
            if (response.Length == 9 && response[..4].SequenceEqual(Request.AsSpan(0, 4)) && response[4] == 0x41)
            {
                var challengeRequest = new byte[Request.Length + 4];
                Request.CopyTo(challengeRequest, 0);
                response.Slice(5, 4).CopyTo(challengeRequest.AsSpan(Request.Length));
                await socket.SendToAsync(challengeRequest, SocketFlags.None, endpoint, linked.Token).ConfigureAwait(false);
                // Only one challenge round is made. If this second reply is another challenge,
                // ParseResponse rejects it because its type byte is not 0x49.
                var challenged = await socket.ReceiveFromAsync(buffer, SocketFlags.None, endpoint, linked.Token).ConfigureAwait(false);
                if (!IsExpectedPeer(challenged.RemoteEndPoint, endpoint)) return null;
                return ParseResponse(buffer.AsSpan(0, challenged.ReceivedBytes));
            }
            return ParseResponse(response);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return null; }
        catch (SocketException) { return null; }
    }

    // UDP source validation is part of the query transaction, not a best-effort
    // filter. Accepting a datagram from any local peer can make the server look
    // online while the Source server is down; require the exact connected endpoint.
    internal static bool IsExpectedPeer(EndPoint? actual, IPEndPoint expected) =>
        actual is IPEndPoint observed &&
        observed.Address.Equals(IPAddress.Loopback) &&
        observed.Address.Equals(expected.Address) &&
        observed.Port == expected.Port;

    /// <summary>
    /// Requires the 0x49 type byte. Byte 5 is skipped unchecked, and the strings start at offset 6.
    /// Four zero-terminated strings come first, and the second one sets the map flag: an empty map
    /// string spans one byte, so offset minus its start is 1 and isTheShip is false.
    /// </summary>
    internal static SteamA2sInfo? ParseResponse(ReadOnlySpan<byte> response)
    {
        if (response.Length is < 6 or > MaximumResponseBytes ||
            !response[..4].SequenceEqual(Request.AsSpan(0, 4)) || response[4] != 0x49) return null;
        var offset = 6;
        if (!SkipString(response, ref offset)) return null;
        var gameDescriptionStart = offset;
        if (!SkipString(response, ref offset)) return null;
        var isTheShip = offset - gameDescriptionStart > 1;
        for (var i = 2; i < 4; i++) if (!SkipString(response, ref offset)) return null;
        // Nine fixed bytes follow the strings: two for the app ID, then players, maximum, bots,
        // server type, environment and two flag bytes that must each be 0 or 1.
        if (response.Length - offset < 9) return null;
        offset += 2; // Steam App ID.
        var players = response[offset++];
        var maximum = response[offset++];
        offset++; // Bot count.
        var serverType = response[offset++];
        // Server type and environment must each be one of the listed ASCII letters, and a version
        // string then closes the mandatory part.
        if (serverType is not ((byte)'d' or (byte)'l' or (byte)'p') ||
            response[offset++] is not ((byte)'l' or (byte)'m' or (byte)'o' or (byte)'w') ||
            response[offset++] > 1 || response[offset++] > 1 ||
            !SkipString(response, ref offset)) return null;
        // A maximum of 0 is reported as an unknown capacity rather than as zero.
        int? capacity = maximum > 0 ? maximum : null;
        // With no trailing bytes the reply ends here; otherwise an extra-data flag byte follows.
        if (offset == response.Length) return new SteamA2sInfo(players, capacity, isTheShip);
        var flags = response[offset++];
        // Only bits 0x80, 0x40, 0x20, 0x10 and 0x01 are allowed. Each set bit adds a field in this
        // fixed order, and the packet must end exactly after the last one.
        if ((flags & ~0b1111_0001) != 0) return null;
        if ((flags & 0x80) != 0 && !Skip(response, ref offset, 2)) return null;
        if ((flags & 0x10) != 0 && !Skip(response, ref offset, 8)) return null;
        if ((flags & 0x40) != 0 && (!Skip(response, ref offset, 2) || !SkipString(response, ref offset))) return null;
        if ((flags & 0x20) != 0 && !SkipString(response, ref offset)) return null;
        if ((flags & 0x01) != 0 && !Skip(response, ref offset, 8)) return null;
        if (offset != response.Length) return null;
        return new SteamA2sInfo(players, capacity, isTheShip);
    }

    /// <summary>
    /// Advances offset by length only if that many bytes remain, and leaves it unchanged on
    /// failure.
    /// </summary>
    private static bool Skip(ReadOnlySpan<byte> bytes, ref int offset, int length)
    {
        if (bytes.Length - offset < length) return false;
        offset += length;
        return true;
    }

    private static bool SkipString(ReadOnlySpan<byte> bytes, ref int offset)
    {
        // Fails when no zero byte follows offset, which also covers an offset already at the end.
        // On success, offset moves past the terminator.
        var end = bytes[offset..].IndexOf((byte)0);
        if (end < 0) return false;
        try { StrictUtf8.GetCharCount(bytes.Slice(offset, end)); }
        catch (DecoderFallbackException) { return false; }
        offset += end + 1;
        return true;
    }

    static SteamA2sInfoQuery()
    {
        var request = new List<byte> { 0xff, 0xff, 0xff, 0xff, 0x54 };
        foreach (var item in "Source Engine Query\0"u8) request.Add(item);
        Request = request.ToArray();
    }
}
