/*
 * Queries a game server on the local machine through the two-step GameSpy4 UDP exchange and turns
 * its reply into a player count, a name list and a map name. QueryLocalAsync picks a random
 * session id and sends the request built by CreateChallengeRequest. It checks the answer with
 * IsExpectedPeer and TryParseChallenge, echoes the challenge through CreateFullStatusRequest and
 * hands the second datagram to ParseFullStatus. The parsers are strict: any malformed, oversized
 * or inconsistent input gives false or null rather than a partial result, and timeouts or socket
 * errors also give null.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Peldedex.Service;

/// <summary>
/// Built only by ParseFullStatus, where ReportedCount equals the number of names and WorldName
/// carries the map value.
/// </summary>
internal sealed record GameSpy4Status(
    int ReportedCount,
    IReadOnlyList<string> Names,
    string? WorldName = null);

internal sealed class GameSpy4Query : IGameSpy4Query
{
    /// <summary>
    /// Largest UDP payload over IPv4 (65,535 minus the 20-byte IP and 8-byte UDP headers); it also
    /// sizes the receive buffer shared by both round trips.
    /// </summary>
    internal const int MaximumResponseBytes = 65_507;
    internal const int MaximumPlayers = 256;
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    /// <summary>
    /// The 11 bytes expected right after the session echo in a full-status reply; with the 5-byte
    /// header they place the first key at offset 16.
    /// </summary>
    private static readonly byte[] FullStatusPrefix =
    [
        .. "splitnum\0"u8,
        0x80,
        0x00,
    ];

    public async Task<GameSpy4Status?> QueryLocalAsync(
        int port,
        CancellationToken cancellationToken)
    {
        if (port is < 1 or > 65_535) throw new ArgumentOutOfRangeException(nameof(port));
        cancellationToken.ThrowIfCancellationRequested();
        // Session bytes are printable ASCII from 33 to 126; both replies must echo them, which
        // ties each datagram to this exchange.
        var session = Enumerable.Range(0, 4)
            .Select(_ => (byte)RandomNumberGenerator.GetInt32(33, 127))
            .ToArray();
        // The 900 ms budget covers both round trips together, not each receive.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMilliseconds(900));
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken,
            timeout.Token);
        using var socket = new Socket(
            AddressFamily.InterNetwork,
            SocketType.Dgram,
            ProtocolType.Udp);
        var endpoint = new IPEndPoint(IPAddress.Loopback, port);
        try
        {
            await socket.SendToAsync(CreateChallengeRequest(session), SocketFlags.None, endpoint, linked.Token)
                .ConfigureAwait(false);
            var buffer = new byte[MaximumResponseBytes];
            var first = await socket.ReceiveFromAsync(buffer, SocketFlags.None, endpoint, linked.Token)
                .ConfigureAwait(false);
            if (!IsExpectedPeer(first.RemoteEndPoint, endpoint)
                || !TryParseChallenge(buffer.AsSpan(0, first.ReceivedBytes), session, out var challenge))
            {
                return null;
            }
            await socket.SendToAsync(CreateFullStatusRequest(session, challenge), SocketFlags.None, endpoint, linked.Token)
                .ConfigureAwait(false);
            var second = await socket.ReceiveFromAsync(buffer, SocketFlags.None, endpoint, linked.Token)
                .ConfigureAwait(false);
            return IsExpectedPeer(second.RemoteEndPoint, endpoint)
                ? ParseFullStatus(buffer.AsSpan(0, second.ReceivedBytes), session)
                : null;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the internal timeout lands here; a cancellation from the caller fails the
            // filter and propagates.
            return null;
        }
        catch (SocketException)
        {
            // Socket errors are reported as no status instead of being thrown.
            return null;
        }
    }

    /// <summary>
    /// Accepts a datagram only from loopback on the queried port; a null or non-IP endpoint is
    /// rejected.
    /// </summary>
    internal static bool IsExpectedPeer(EndPoint? actual, IPEndPoint expected) =>
        actual is IPEndPoint observed
        && observed.Address.Equals(IPAddress.Loopback)
        && observed.Address.Equals(expected.Address)
        && observed.Port == expected.Port;

    internal static byte[] CreateChallengeRequest(ReadOnlySpan<byte> session)
    {
        if (session.Length != 4) throw new ArgumentException("GS4 requires four session bytes.", nameof(session));
        // Layout is the FE FD magic, packet type 09 for a challenge, then the four session bytes:
        // 7 bytes in total.
        var bytes = new List<byte> { 0xfe, 0xfd, 0x09 };
        foreach (var value in session) bytes.Add(value);
        return bytes.ToArray();
    }

    internal static byte[] CreateFullStatusRequest(ReadOnlySpan<byte> session, int challenge)
    {
        if (session.Length != 4) throw new ArgumentException("GS4 requires four session bytes.", nameof(session));
        // 15 bytes: magic at 0-1, session at 3-6 and the challenge big-endian at 7-10; index 2 and
        // indexes 11-14 stay zero from allocation.
        var request = new byte[15];
        request[0] = 0xfe;
        request[1] = 0xfd;
        session.CopyTo(request.AsSpan(3, 4));
        BinaryPrimitives.WriteInt32BigEndian(request.AsSpan(7, 4), challenge);
        return request;
    }

    internal static bool TryParseChallenge(
        ReadOnlySpan<byte> response,
        ReadOnlySpan<byte> session,
        out int challenge)
    {
        challenge = 0;
        // A valid reply is type 09, the session echo, 1 to 11 digit bytes and a closing NUL, hence
        // 7 to 17 bytes.
        if (session.Length != 4 || response.Length is < 7 or > 17
            || response[0] != 0x09
            || !response.Slice(1, 4).SequenceEqual(session)
            || response[^1] != 0)
        {
            return false;
        }
        var digits = response[5..^1];
        if (digits.IsEmpty || digits is [ (byte)'-' ]) return false;
        var unsigned = digits[0] == (byte)'-' ? digits[1..] : digits;
        // Rejects leading zeros such as "012" and any non-digit; a lone "0" is allowed.
        if (unsigned is [ (byte)'0', _, ..] || unsigned.IndexOfAnyExceptInRange((byte)'0', (byte)'9') >= 0) return false;
        var text = Encoding.ASCII.GetString(digits);
        // The round-trip check rejects "-0", which parses to 0 but prints as "0"; values outside
        // Int32 range fail TryParse.
        return int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out challenge)
            && text == challenge.ToString(CultureInfo.InvariantCulture);
    }

    internal static GameSpy4Status? ParseFullStatus(
        ReadOnlySpan<byte> response,
        ReadOnlySpan<byte> session)
    {
        // Byte 0 is the stat type, the session echo sits at 1-4, and FullStatusPrefix at 5-15.
        if (session.Length != 4 || response.Length is < 20 or > MaximumResponseBytes
            || response[0] != 0 || !response.Slice(1, 4).SequenceEqual(session)
            || !response[5..].StartsWith(FullStatusPrefix))
        {
            return null;
        }
        var offset = 16;
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Reads NUL-terminated key/value pairs until an empty key: keys up to 64 bytes of a-z or
        // underscore, values up to 2048 bytes, at most 32 pairs, and a repeated key fails TryAdd.
        while (true)
        {
            if (!ReadString(response, ref offset, 64, out var key)) return null;
            if (key.Length == 0) break;
            if (values.Count >= 32 || key.Any(static c => (c is < 'a' or > 'z') && c is not '_')) return null;
            if (!ReadString(response, ref offset, 2048, out var value) || !values.TryAdd(key, value)) return null;
        }
        // The marker is byte 0x01, "player_", then two NULs, 10 bytes in all.
        if (!response[offset..].StartsWith("\u0001player_\0\0"u8)) return null;
        offset += 10;
        // Numplayers is capped at MaximumPlayers and may not exceed maxplayers, hostport must be
        // 1-65535, and map must pass IsSafeDisplayCapture with a limit of 128.
        if (!values.TryGetValue("numplayers", out var count) || !TryCount(count, MaximumPlayers, out var reported)
            || !values.TryGetValue("maxplayers", out var maximum) || !TryCount(maximum, 65_535, out var maximumCount)
            || reported > maximumCount
            || !values.TryGetValue("hostport", out var port) || !TryCount(port, 65_535, out var hostPort) || hostPort == 0
            || !values.ContainsKey("hostname") || !values.ContainsKey("gametype")
            || !values.TryGetValue("map", out var map) || !GameAdapterV2ProbeEngine.IsSafeDisplayCapture(map, 128)
            || !values.ContainsKey("hostip"))
        {
            return null;
        }
        var names = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Names end at an empty string; each may be up to 256 bytes when read but at most 64 chars
        // after decoding, with no surrounding whitespace, and may appear only once.
        while (true)
        {
            if (!ReadString(response, ref offset, MaximumPlayers, out var name)) return null;
            if (name.Length == 0) break;
            if (name.Length > 64 || name != name.Trim() || names.Count >= MaximumPlayers || !seen.Add(name)) return null;
            names.Add(name);
        }
        // The whole datagram must be consumed and the name count must match; numplayers "2" with
        // three names returns null.
        return offset == response.Length && names.Count == reported
            ? new GameSpy4Status(reported, names.ToArray(), map)
            : null;
    }

    /// <summary>
    /// NumberStyles.None allows digits only, so signs and whitespace fail; the round trip rejects
    /// leading zeros such as "08".
    /// </summary>
    private static bool TryCount(string text, int maximum, out int count) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out count)
        && count >= 0 && count <= maximum
        && text == count.ToString(CultureInfo.InvariantCulture);

    private static bool ReadString(
        ReadOnlySpan<byte> bytes,
        ref int offset,
        int maximumBytes,
        out string value)
    {
        value = string.Empty;
        // The unsigned cast also rejects a negative offset; reaching the end before an empty
        // terminator string makes the caller fail.
        if ((uint)offset >= (uint)bytes.Length) return false;
        var relativeEnd = bytes[offset..].IndexOf((byte)0);
        // relativeEnd is the byte length before the NUL; a missing NUL or an over-long string
        // fails.
        if (relativeEnd < 0 || relativeEnd > maximumBytes) return false;
        // This encoder throws on invalid UTF-8, and that is turned into a failure.
        try { value = StrictUtf8.GetString(bytes.Slice(offset, relativeEnd)); }
        catch (DecoderFallbackException) { return false; }
        if (value.Any(char.IsControl)) return false;
        // Skips the terminating NUL so the next read starts at the following string.
        offset += relativeEnd + 1;
        return true;
    }
}
