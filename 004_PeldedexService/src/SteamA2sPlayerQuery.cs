/*
 * Queries a game server on the loopback port for its player list over UDP and returns the names it
 * reports. QueryLocalAsync sends an A2S_PLAYER request, answers a 0x41 challenge by resending the
 * request with the server's four challenge bytes, and passes the final reply to ParseResponse,
 * which reads the 0x44 player packet. A reply from another endpoint, a malformed packet, a socket
 * error or the built-in timeout yields null rather than an exception.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Peldedex.Service;

/// <summary>
/// Player names from an A2S_PLAYER reply together with the count the reply declared.
/// </summary>
internal sealed record SteamA2sPlayers(IReadOnlyList<string> Names, int ReportedCount);

internal sealed class SteamA2sPlayerQuery : ISteamA2sPlayerQuery
{
    private static readonly byte[] ChallengeRequest = [0xFF, 0xFF, 0xFF, 0xFF, 0x55, 0xFF, 0xFF, 0xFF, 0xFF];
    private static readonly byte[] SinglePacketHeader = [0xFF, 0xFF, 0xFF, 0xFF];
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public async Task<SteamA2sPlayers?> QueryLocalAsync(int port, CancellationToken cancellationToken)
    {
        if (port is < 1 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        // The 900 ms timeout covers both round trips. The catch filter turns its expiry into null,
        // while cancellation requested by the caller still propagates as
        // OperationCanceledException.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(900));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        var endpoint = new IPEndPoint(IPAddress.Loopback, port);
        try
        {
            await socket.SendToAsync(ChallengeRequest, SocketFlags.None, endpoint, linked.Token).ConfigureAwait(false);
            var buffer = new byte[65_536];
            var first = await socket.ReceiveFromAsync(buffer, SocketFlags.None, endpoint, linked.Token).ConfigureAwait(false);
            // Datagrams from any endpoint other than the queried loopback address and port are
            // rejected outright.
            if (!IsExpectedEndpoint(first.RemoteEndPoint, endpoint)) return null;
            var response = buffer.AsSpan(0, first.ReceivedBytes);
            // A 0x41 reply shorter than nine bytes also falls through here, and ParseResponse then
            // returns null because its type byte is not 0x44.
            if (response.Length < 9
                || !response[..4].SequenceEqual(SinglePacketHeader)
                || response[4] != 0x41)
            {
                // Anything other than a challenge is parsed as a direct player reply.
                return ParseResponse(response);
            }

            // The resent request keeps the header and the 0x55 type and replaces the four 0xFF
            // bytes with the server's challenge, so it stays nine bytes long.
            var challenge = new byte[ChallengeRequest.Length];
            ChallengeRequest.AsSpan(0, 5).CopyTo(challenge);
            response.Slice(5, 4).CopyTo(challenge.AsSpan(5));
            await socket.SendToAsync(challenge, SocketFlags.None, endpoint, linked.Token).ConfigureAwait(false);
            var second = await socket.ReceiveFromAsync(buffer, SocketFlags.None, endpoint, linked.Token).ConfigureAwait(false);
            if (!IsExpectedEndpoint(second.RemoteEndPoint, endpoint)) return null;
            return ParseResponse(buffer.AsSpan(0, second.ReceivedBytes));
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested) { return null; }
        catch (SocketException) { return null; }
    }

    internal static SteamA2sPlayers? ParseResponse(ReadOnlySpan<byte> response)
    {
        if (response.Length < 6 || !response[..4].SequenceEqual(SinglePacketHeader) || response[4] != 0x44) return null;
        var declaredCount = response[5];
        // The declared count is a single byte, so at most 255 entries are read and the list never
        // needs more capacity.
        var names = new List<string>(declaredCount);
        var offset = 6;
        for (var index = 0; index < declaredCount; index++)
        {
            if (offset >= response.Length) return null;
            _ = response[offset++]; // player entry identifier
            var length = response[offset..].IndexOf((byte)0);
            if (length < 0) return null;
            var nameBytes = response.Slice(offset, length);
            offset += length + 1;
            if (response.Length - offset < 8) return null; // score + duration

            // Score and duration are read only to keep the parser strict.
            _ = BinaryPrimitives.ReadInt32LittleEndian(response.Slice(offset, 4));
            // Skips the four-byte score and the four-byte duration together.
            offset += 8;
            string name;
            try { name = StrictUtf8.GetString(nameBytes).Trim(); }
            catch (DecoderFallbackException) { return null; }
            // Names that are empty after trimming, longer than 64 characters or contain control
            // characters are dropped but still counted, so ReportedCount can exceed Names.Count.
            if (name.Length is > 0 and <= 64 && !name.Any(char.IsControl)) names.Add(name);
        }
        return new SteamA2sPlayers(names, declaredCount);
    }

    private static bool IsExpectedEndpoint(EndPoint? actual, IPEndPoint expected) =>
        actual is IPEndPoint peer && peer.Port == expected.Port && peer.Address.Equals(expected.Address);
}
