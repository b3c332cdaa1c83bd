/*
 * Asks a Source server on the loopback address for its player list, first sending a player request
 * with an all-0xFF challenge. When the reply is a challenge, its four bytes replace those and the
 * request is sent once more; any other reply goes straight to the parser. ParseResponse keeps only
 * readable names and the server's reported count, and skips entry indexes, scores and durations.
 * Timeouts, socket errors, replies from another endpoint and malformed packets return null, while
 * cancellation by the caller propagates.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Peldedex.Service.GameAdapters;

// Steam A2S_PLAYER asks a Source server for its current player list. Live
// apps usually grant a challenge before answering; retry that one carrier.
// Parsing is limited to names and never records profiles, identifiers or chat.
internal sealed class SteamA2sPlayerQuery : ISteamA2sPlayerQuery
{
    /// <summary>
    /// Type byte 0x55 followed by four 0xFF challenge bytes, the value that asks the server for a
    /// challenge.
    /// </summary>
    private static readonly byte[] ChallengeRequest = { 0xff, 0xff, 0xff, 0xff, 0x55, 0xff, 0xff, 0xff, 0xff };
    private static readonly byte[] SinglePacketHeader = { 0xff, 0xff, 0xff, 0xff };
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public async Task<SteamA2sPlayers?> QueryLocalAsync(int port, CancellationToken cancellationToken)
    {
        if (port is < 1 or > 65_535) throw new ArgumentOutOfRangeException(nameof(port));
        using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(900));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        var endpoint = new IPEndPoint(IPAddress.Loopback, port);
        try
        {
            await socket.SendToAsync(ChallengeRequest, SocketFlags.None, endpoint, linked.Token).ConfigureAwait(false);
            var buffer = new byte[65_536];
            var received = await socket.ReceiveFromAsync(buffer, SocketFlags.None, endpoint, linked.Token).ConfigureAwait(false);
            if (!IsExpectedEndpoint(received.RemoteEndPoint, endpoint)) return null;
            var response = buffer.AsSpan(0, received.ReceivedBytes);
            // A reply that is shorter than nine bytes, lacks the single-packet header or is not of
            // type 0x41 is parsed as player data, so a server that answers at once needs no second
            // round.
            if (response.Length < 9 ||
                !response[..4].SequenceEqual(SinglePacketHeader) || response[4] != 0x41)
                return ParseResponse(response);
            // Copies the header and type byte, then appends the four granted challenge bytes.
            var challenged = new byte[ChallengeRequest.Length];
            ChallengeRequest.AsSpan(0, 5).CopyTo(challenged);
            response.Slice(5, 4).CopyTo(challenged.AsSpan(5));
            await socket.SendToAsync(challenged, SocketFlags.None, endpoint, linked.Token)
                .ConfigureAwait(false);
            var played = await socket.ReceiveFromAsync(
                buffer, SocketFlags.None, endpoint, linked.Token).ConfigureAwait(false);
            if (!IsExpectedEndpoint(played.RemoteEndPoint, endpoint)) return null;
            return ParseResponse(buffer.AsSpan(0, played.ReceivedBytes));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return null; }
        catch (SocketException) { return null; }
    }

    /// <summary>
    /// Requires the header and type 0x44, then reads a one-byte count. Each entry is an index byte,
    /// a zero-terminated name and eight bytes of score and duration. Example: one entry named "ab"
    /// needs 6 + 1 + 3 + 8 = 18 bytes.
    /// </summary>
    internal static SteamA2sPlayers? ParseResponse(ReadOnlySpan<byte> response)
    {
        if (response.Length < 6 || !response[..4].SequenceEqual(SinglePacketHeader) ||
            response[4] != 0x44) return null;
        var reported = response[5];
        var names = new List<string>(reported);
        var offset = 6;
        for (var i = 0; i < reported; i++)
        {
            if (offset >= response.Length) return null;
            offset++; // Entry index, intentionally not retained or correlated.
            var nul = response[offset..].IndexOf((byte)0);
            if (nul < 0) return null;
            var bytes = response.Slice(offset, nul);
            offset += nul + 1;
            // A truncated entry rejects the whole packet.
            if (response.Length - offset < 8) return null;
            _ = BinaryPrimitives.ReadInt32LittleEndian(response.Slice(offset, 4));
            offset += 8; // Score and connected duration are not profile telemetry.
            string name;
            // Invalid UTF-8 rejects the packet. A name that is empty after trimming, longer than
            // 64 characters or holds a control character is only left out.
            try { name = StrictUtf8.GetString(bytes).Trim(); }
            catch (DecoderFallbackException) { return null; }
            if (name.Length is > 0 and <= 64 && !name.Any(char.IsControl))
                names.Add(name);
        }
        // ReportedCount is the server's own byte, so Names is shorter than it whenever names were
        // left out.
        return new SteamA2sPlayers(names, reported);
    }

    /// <summary>
    /// Requires the reply to come from the exact address and port the request went to; a reply from
    /// any other sender makes the query return null.
    /// </summary>
    private static bool IsExpectedEndpoint(EndPoint? actual, IPEndPoint expected) =>
        actual is IPEndPoint observed &&
        observed.Port == expected.Port &&
        observed.Address.Equals(expected.Address);
}
