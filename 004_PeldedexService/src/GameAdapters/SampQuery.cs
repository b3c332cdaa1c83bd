/*
 * Probes a SA-MP server on the loopback address with two UDP requests over one socket: first the
 * info packet, then the player list, both within one shared 900 ms budget. A reply is accepted
 * only if it comes from the expected peer, fits the buffer and echoes the request header exactly,
 * and its remaining body goes to a strict parser. The info parser yields the player count and the
 * list parser yields unique names, and the two must agree before a status is returned. Timeouts,
 * socket errors and any parse mismatch return null, while cancellation by the caller propagates.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Peldedex.Service.GameAdapters;

// SA-MP's documented UDP protocol. Every response echoes the 11-byte request
// header: "SAMP", the IPv4 address, the u16 port and the opcode. Availability
// uses the legacy server info packet: u8 password, u16 players, u16 maximum,
// three length-prefixed strings. Player rows are u8 length, name, and u32 score.
// Cap variable rows at 100 so malformed data cannot turn into huge allocations.
internal sealed class SampQuery : ISampQuery
{
    internal const int MaximumResponseBytes = 4096;
    internal const int MaximumListedPlayers = 100;
    private const int HeaderBytes = 11;

    public async Task<SampQueryStatus?> QueryLocalAsync(int port, CancellationToken cancellationToken)
    {
        if (port is < 1 or > 65_535) throw new ArgumentOutOfRangeException(nameof(port));
        cancellationToken.ThrowIfCancellationRequested();

        // The 900 ms limit covers both round trips. When it fires, the filtered catch below turns
        // the cancellation into null, while cancellation from the caller's token still propagates.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(900));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        var endpoint = new IPEndPoint(IPAddress.Loopback, port);

        try
        {
            // 0x69 asks for the info packet parsed by TryParseInfoCount and 0x63 for the player
            // rows. The count is read first so that the list can be checked against it.
            var info = await AskAsync(socket, endpoint, port, 0x69, linked.Token).ConfigureAwait(false);
            if (info is null || !TryParseInfoCount(info, out var count)) return null;
            var players = await AskAsync(socket, endpoint, port, 0x63, linked.Token).ConfigureAwait(false);
            if (players is null) return null;
            var list = ParsePlayerList(players);
            // A list whose length differs from the info count is treated as inconsistent and
            // yields null, for example when info reports 3 players but only 2 rows arrive.
            if (list is null || list.Count != count) return null;
            return new SampQueryStatus(count, list);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return null; }
        catch (SocketException) { return null; }
    }

    private static async Task<byte[]?> AskAsync(
        Socket socket, IPEndPoint endpoint, int port, byte opcode, CancellationToken token)
    {
        byte[] request = CreateRequest(port, opcode);
        await socket.SendToAsync(request, SocketFlags.None, endpoint, token).ConfigureAwait(false);
        var buffer = new byte[MaximumResponseBytes];
        var response = await socket.ReceiveFromAsync(buffer, SocketFlags.None, endpoint, token).ConfigureAwait(false);
        // Rejects a reply that comes from another peer, is shorter than the header or fills all
        // 4096 bytes. It also rejects one whose first 11 bytes differ from the request, so a reply
        // to another port or opcode is not taken for this one.
        if (!GameSpy4Query.IsExpectedPeer(response.RemoteEndPoint, endpoint) ||
            response.ReceivedBytes is < HeaderBytes or >= MaximumResponseBytes ||
            !buffer.AsSpan(0, HeaderBytes).SequenceEqual(request)) return null;
        // Returns a copy of only the body that follows the echoed header.
        return buffer.AsSpan(HeaderBytes, response.ReceivedBytes - HeaderBytes).ToArray();
    }

    internal static byte[] CreateRequest(int port, byte opcode)
    {
        if (port is < 1 or > 65_535) throw new ArgumentOutOfRangeException(nameof(port));
        var packet = new byte[HeaderBytes];
        "SAMP"u8.CopyTo(packet);
        packet[4] = 127;
        packet[5] = 0;
        packet[6] = 0;
        packet[7] = 1;
        BinaryPrimitives.WriteUInt16LittleEndian(packet.AsSpan(8, 2), checked((ushort)port));
        packet[10] = opcode;
        return packet;
    }

    /// <summary>
    /// Walks the whole info body and succeeds only if the body is consumed exactly. Example:
    /// password 0, players 2, maximum 50 and three empty strings take 5 + 3×4 = 17 bytes, and
    /// offset ends at 17.
    /// </summary>
    internal static bool TryParseInfoCount(ReadOnlySpan<byte> body, out int count)
    {
        count = 0;
        // Needs at least the five fixed bytes, and the first byte must be 0 or 1.
        if (body.Length < 5 || body[0] > 1) return false;
        var players = BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(1, 2));
        var maximum = BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(3, 2));
        var offset = 5;
        for (var i = 0; i < 3; i++)
        {
            if (body.Length - offset < 4) return false;
            var length = BinaryPrimitives.ReadUInt32LittleEndian(body.Slice(offset, 4));
            offset += 4;
            // Checking against the remaining length before adding keeps a huge u32 length from
            // overflowing offset.
            if (length > body.Length - offset) return false;
            offset += (int)length;
        }
        // A count above the advertised maximum or above 100 is refused, which also bounds the
        // later player list.
        if (offset != body.Length || players > maximum || players > MaximumListedPlayers) return false;
        count = players;
        return true;
    }

    /// <summary>
    /// Parses a u16 count followed by rows of u8 length, Latin-1 name and four score bytes, which
    /// are skipped. Example: count 1 with the name "ab" takes 2 + 1 + 2 + 4 = 9 bytes, and only a
    /// body of exactly 9 bytes is accepted.
    /// </summary>
    internal static IReadOnlyList<string>? ParsePlayerList(ReadOnlySpan<byte> body)
    {
        if (body.Length < 2) return null;
        var count = BinaryPrimitives.ReadUInt16LittleEndian(body.Slice(0, 2));
        if (count > MaximumListedPlayers) return null;
        var offset = 2;
        var names = new List<string>(count);
        var unique = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < count; i++)
        {
            if (offset >= body.Length) return null;
            var length = body[offset++];
            // Each name must be 1 to 64 bytes, and its four score bytes must still fit in the
            // body.
            if (length is 0 or > 64 || body.Length - offset < length + 4) return null;
            var name = Encoding.Latin1.GetString(body.Slice(offset, length));
            offset += length + 4;
            // A name with leading or trailing whitespace, a control character or an ordinal
            // duplicate rejects the whole list instead of being dropped.
            if (name != name.Trim() || name.Any(char.IsControl) || !unique.Add(name)) return null;
            names.Add(name);
        }
        return offset == body.Length ? names : null;
    }
}
