/*
 * Queries a game server on a local loopback UDP port with a two-step exchange: a challenge
 * request, then a full-status request that carries the parsed challenge, both tagged with four
 * random session bytes. A reply counts only if it comes from the same loopback endpoint and echoes
 * those session bytes. Parsing is strict, so any malformed, duplicate, oversized or non-canonical
 * field turns the whole result into null rather than a partial status. Both round trips share one
 * 900 ms timeout linked to the caller's token: the timeout and socket errors yield null, while
 * cancellation by the caller propagates.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace Peldedex.Service.GameAdapters;

internal sealed record GameSpy4Status(
    int ReportedCount,
    IReadOnlyList<string> Names,
    string? WorldName = null);

internal interface IGameSpy4Query
{
    Task<GameSpy4Status?> QueryLocalAsync(int port, CancellationToken cancellationToken);
}

internal sealed class GameSpy4Query : IGameSpy4Query
{
    /// <summary>
    /// Size of the receive buffer and upper bound on a full-status reply; 65507 is the largest
    /// payload a single IPv4 UDP datagram can carry.
    /// </summary>
    internal const int MaximumResponseBytes = 65507;
    /// <summary>
    /// Caps both the reported player count and the number of names parsed, and is also the byte
    /// limit passed to ReadString for each name.
    /// </summary>
    internal const int MaximumPlayers = 256;
    /// <summary>
    /// Throws on invalid UTF-8 instead of substituting replacement characters, so ReadString can
    /// reject malformed bytes.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// The 11 bytes expected right after the type byte and echoed session: "splitnum", a zero
    /// terminator, 0x80 and 0x00. With the 5-byte header, key/value parsing therefore starts at
    /// offset 16.
    /// </summary>
    private static readonly byte[] FullStatusPrefix =
        [.."splitnum\0"u8.ToArray(), 0x80, 0x00];

    public async Task<GameSpy4Status?> QueryLocalAsync(
        int port,
        CancellationToken cancellationToken)
    {
        if (port is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // GetInt32 excludes its upper bound, so each session byte is in 0x21..0x7E, printable
        // ASCII without space; both replies must echo these bytes.
        byte[] session = Enumerable.Range(0, 4)
            .Select(_ => (byte)RandomNumberGenerator.GetInt32(0x21, 0x7F)).ToArray();
        using CancellationTokenSource timeout = new(TimeSpan.FromMilliseconds(900));
        using CancellationTokenSource linked = CancellationTokenSource
            .CreateLinkedTokenSource(cancellationToken, timeout.Token);
        using Socket socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        IPEndPoint endpoint = new(IPAddress.Loopback, port);
        try
        {
            await socket.SendToAsync(CreateChallengeRequest(session), SocketFlags.None,
                endpoint, linked.Token).ConfigureAwait(false);
            // One buffer serves both receives; each parser sees only the slice that was actually
            // received, so stale bytes from the first reply never leak into the second.
            byte[] buffer = new byte[MaximumResponseBytes];
            SocketReceiveFromResult receive = await socket.ReceiveFromAsync(
                buffer, SocketFlags.None, endpoint, linked.Token).ConfigureAwait(false);
            // A reply from any other address or port, or a challenge that fails strict parsing,
            // ends the query with null before the second request is sent.
            if (!IsExpectedPeer(receive.RemoteEndPoint, endpoint)
                || !TryParseChallenge(buffer.AsSpan(0, receive.ReceivedBytes), session,
                    out int challenge))
            {
                return null;
            }

            await socket.SendToAsync(CreateFullStatusRequest(session, challenge),
                SocketFlags.None, endpoint, linked.Token).ConfigureAwait(false);
            SocketReceiveFromResult status = await socket.ReceiveFromAsync(
                buffer, SocketFlags.None, endpoint, linked.Token).ConfigureAwait(false);
            return !IsExpectedPeer(status.RemoteEndPoint, endpoint) ? null
                : ParseFullStatus(buffer.AsSpan(0, status.ReceivedBytes), session);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only the internal timeout ends up here; if the caller's token was cancelled, the
            // filter is false and the exception propagates.
            return null;
        }
        catch (SocketException)
        {
            // Socket failures, such as a port with no listener, are reported as no status rather
            // than thrown.
            return null;
        }
    }

    internal static bool IsExpectedPeer(EndPoint? actual, IPEndPoint expected) =>
        actual is IPEndPoint actualEndpoint
        && actualEndpoint.Address.Equals(IPAddress.Loopback)
        && actualEndpoint.Address.Equals(expected.Address)
        && actualEndpoint.Port == expected.Port;

    internal static byte[] CreateChallengeRequest(ReadOnlySpan<byte> session)
    {
        if (session.Length != 4)
        {
            throw new ArgumentException("GS4 requires four session bytes.", nameof(session));
        }

        // The challenge request is 7 bytes: FE FD, type 0x09, then the four session bytes.
        List<byte> bytes = [0xFE, 0xFD, 0x09];
        foreach (byte value in session)
        {
            bytes.Add(value);
        }

        return [.. bytes];
    }

    internal static byte[] CreateFullStatusRequest(ReadOnlySpan<byte> session, int challenge)
    {
        if (session.Length != 4)
        {
            throw new ArgumentException("GS4 requires four session bytes.", nameof(session));
        }

        // The request is 15 bytes: FE FD, byte 2 left zero, session in bytes 3..6, challenge
        // big-endian in bytes 7..10, and bytes 11..14 left zero. For example, challenge 123456 is
        // written as 00 01 E2 40.
        byte[] result = new byte[15];
        result[0] = 0xFE;
        result[1] = 0xFD;
        session.CopyTo(result.AsSpan(3, 4));
        BinaryPrimitives.WriteInt32BigEndian(result.AsSpan(7, 4), challenge);
        return result;
    }

    internal static bool TryParseChallenge(
        ReadOnlySpan<byte> response,
        ReadOnlySpan<byte> session,
        out int challenge)
    {
        challenge = 0;
        // Expected layout: type 0x09, echoed session, ASCII decimal text, terminating zero. The
        // length range 7..17 allows 1 to 11 text bytes, enough for "-2147483648".
        if (session.Length != 4 || response.Length is < 7 or > 17
            || response[0] != 0x09
            || !response.Slice(1, 4).SequenceEqual(session)
            || response[^1] != 0)
        {
            return false;
        }

        ReadOnlySpan<byte> digits = response[5..^1];
        // An empty field or a lone minus sign is rejected.
        if (digits.IsEmpty || digits[0] == '-' && digits.Length == 1)
        {
            return false;
        }

        ReadOnlySpan<byte> unsigned = digits[0] == '-' ? digits[1..] : digits;
        // Rejects leading zeros such as "007" and any non-digit; "0" passes, and "-0" passes here
        // but fails the round-trip check below because 0 formats as "0".
        if (unsigned.Length > 1 && unsigned[0] == (byte)'0'
            || unsigned.IndexOfAnyExceptInRange((byte)'0', (byte)'9') >= 0)
        {
            return false;
        }

        string text = Encoding.ASCII.GetString(digits);
        // Parsing fails on overflow, and the round-trip comparison admits only canonical decimal
        // text.
        return int.TryParse(text, NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture, out challenge)
            && text == challenge.ToString(CultureInfo.InvariantCulture);
    }

    internal static GameSpy4Status? ParseFullStatus(
        ReadOnlySpan<byte> response,
        ReadOnlySpan<byte> session)
    {
        // Expected layout: zero byte, echoed session, the prefix, zero-terminated key/value pairs
        // ended by an empty key, the player marker, names ended by an empty string, and no
        // trailing bytes.
        if (session.Length != 4 || response.Length is < 20 or > MaximumResponseBytes
            || response[0] != 0
            || !response.Slice(1, 4).SequenceEqual(session)
            || !response[5..].StartsWith(FullStatusPrefix))
        {
            return null;
        }

        int offset = 16;
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        while (true)
        {
            if (!ReadString(response, ref offset, 64, out string key))
            {
                return null;
            }

            // An empty key ends the server-variable section.
            if (key.Length == 0)
            {
                break;
            }

            // At most 32 pairs are accepted. Keys may use only lowercase ASCII letters and
            // underscore, values are limited to 2048 bytes, and a repeated key rejects the whole
            // reply.
            if (values.Count >= 32
                || key.Any(character => character is not (>= 'a' and <= 'z') and not '_')
                || !ReadString(response, ref offset, 2048, out string value)
                || !values.TryAdd(key, value))
            {
                return null;
            }
        }

        // The player section must begin with a 10-byte marker: 0x01, "player_", then two zero
        // bytes.
        if (!response[offset..].StartsWith("\u0001player_\0\0"u8))
        {
            return null;
        }

        offset += 10;
        // All of hostname, gametype, hostip and map must be present. numplayers must be 0..256 and
        // no greater than maxplayers (0..65535), hostport must be 1..65535, and map must pass
        // IsSafeDisplayCapture with limit 128.
        if (!values.TryGetValue("numplayers", out string? reported)
            || !TryCount(reported, MaximumPlayers, out int count)
            || !values.TryGetValue("maxplayers", out string? slots)
            || !TryCount(slots, 65535, out int slotCount)
            || count > slotCount
            || !values.TryGetValue("hostport", out string? hostPort)
            || !TryCount(hostPort, 65535, out int advertisedPort)
            || advertisedPort == 0
            || !values.ContainsKey("hostname")
            || !values.ContainsKey("gametype")
            || !values.TryGetValue("map", out string? world)
            || !GameAdapterV2ProbeEngine.IsSafeDisplayCapture(world, 128)
            || !values.ContainsKey("hostip"))
        {
            return null;
        }

        List<string> names = [];
        HashSet<string> distinct = new(StringComparer.Ordinal);
        while (true)
        {
            if (!ReadString(response, ref offset, MaximumPlayers, out string name))
            {
                return null;
            }

            if (name.Length == 0)
            {
                break;
            }

            // Each name must be at most 64 characters, have no leading or trailing whitespace, and
            // be unique by ordinal comparison; at most 256 names are allowed.
            if (name.Length > 64 || name != name.Trim() || names.Count >= MaximumPlayers
                || !distinct.Add(name))
            {
                return null;
            }

            names.Add(name);
        }

        // The reply must be consumed exactly, and the name count must equal numplayers; for
        // example, numplayers "2" with three names yields null.
        return offset != response.Length || names.Count != count
            ? null
            : new GameSpy4Status(count, names.ToArray(), world);
    }

    /// <summary>
    /// NumberStyles.None forbids signs and whitespace, and the round-trip check rejects leading
    /// zeros, so "05" fails.
    /// </summary>
    private static bool TryCount(string text, int maximum, out int count) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out count)
        && count >= 0 && count <= maximum
        && text == count.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads a zero-terminated string at offset and, on success only, moves offset past the
    /// terminator. The byte limit excludes the terminator, and decoded control characters are
    /// rejected.
    /// </summary>
    private static bool ReadString(
        ReadOnlySpan<byte> bytes,
        ref int offset,
        int maximumBytes,
        out string value)
    {
        value = string.Empty;
        // The unsigned comparison rejects a negative offset and an offset at the end of the
        // buffer, so a missing final terminator fails.
        if ((uint)offset >= (uint)bytes.Length)
        {
            return false;
        }

        int length = bytes[offset..].IndexOf((byte)0);
        if (length < 0 || length > maximumBytes)
        {
            return false;
        }

        try
        {
            value = StrictUtf8.GetString(bytes.Slice(offset, length));
        }
        catch (DecoderFallbackException)
        {
            return false;
        }

        if (value.Any(char.IsControl))
        {
            return false;
        }

        offset += length + 1;
        return true;
    }
}
