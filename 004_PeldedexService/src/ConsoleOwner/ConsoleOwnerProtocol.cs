/*
 * Frames, signs and checks messages on the console-owner channel. Sign serializes a value to JSON
 * and base64-encodes it into an envelope. The envelope also carries a lowercase-hex HMAC-SHA256
 * computed over a kind-tagged prefix plus the body. Verify undoes this: it checks the kind, the
 * field shape, the base64 length bound and canonical encoding before a fixed-time MAC comparison
 * and deserialization. On the stream, each frame is a 4-byte little-endian length followed by that
 * many payload bytes. The Validate methods then check that decoded hello, challenge, request and
 * status messages agree with the binding, with each other and with a 30-second deadline window.
 */
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Peldedex.Service.ConsoleOwner;

internal static class ConsoleOwnerProtocol
{
    /// <summary>
    /// Frame bounds cover the whole envelope; body bounds are smaller: 2048 bytes for requests and
    /// 32768 for status.
    /// </summary>
    internal const int MaximumRequestFrame = 4096;
    internal const int MaximumStatusFrame = 65536;
    /// <summary>
    /// Challenge deadlines must lie in (now, now + 30000]. For example, with now 1000 a deadline of
    /// 31000 passes and 31001 fails.
    /// </summary>
    internal const ulong ChallengeMilliseconds = 30000;

    internal static byte[] Sign<T>(ConsoleOwnerMessageKind kind, T value, byte[] key)
    {
        RequireKind(kind);
        RequireKey(key);
        var body = ConsoleOwnerJson.Write(value);
        // The body is bounded before wrapping, and the envelope is bounded again below because
        // base64 and the JSON fields add overhead.
        var maximumBody = kind == ConsoleOwnerMessageKind.Status ? 32768 : 2048;
        if (body.Length > maximumBody)
        {
            throw new InvalidDataException("Console-owner message body exceeded bound.");
        }

        var envelope = ConsoleOwnerJson.Write(
            new ConsoleOwnerSignedMessage(
                kind,
                Convert.ToBase64String(body),
                Mac(kind, body, key)));
        if (envelope.Length > Maximum(kind))
        {
            throw new InvalidDataException("Console-owner frame exceeded bound.");
        }

        return envelope;
    }

    /// <summary>
    /// The envelope is read under the frame bound for the expected kind, so an oversized frame is
    /// rejected before any field is inspected.
    /// </summary>
    internal static T Verify<T>(ConsoleOwnerMessageKind expected, ReadOnlySpan<byte> bytes, byte[] key)
    {
        RequireKind(expected);
        RequireKey(key);
        var envelope = ConsoleOwnerJson.Read<ConsoleOwnerSignedMessage>(bytes, Maximum(expected));
        // The MAC must be accepted by ConsoleOwnerJson.Hash before FromHexString is applied to it.
        // Four characters is the shortest non-empty base64. The upper bound is the base64 length
        // of the largest allowed body: (2048 + 2) / 3 * 4 = 2736 characters for requests, and
        // 43692 for status.
        if (
            envelope.Kind != expected
            || !Enum.IsDefined(envelope.Kind)
            || !ConsoleOwnerJson.Hash(envelope.Mac)
            || envelope.Body is null
            || envelope.Body.Length < 4
            || envelope.Body.Length > (expected == ConsoleOwnerMessageKind.Status ? (32768 + 2) / 3 * 4 : (2048 + 2) / 3 * 4))
        {
            throw new InvalidDataException("Console-owner frame domain/field mismatch.");
        }

        byte[] body;
        try
        {
            body = Convert.FromBase64String(envelope.Body);
        }
        catch (FormatException)
        {
            throw new InvalidDataException("Console-owner frame encoding invalid.");
        }

        // Re-encoding must reproduce the received text exactly, so no other spelling of the same
        // bytes is accepted. The MAC is recomputed with the expected kind, so a frame signed as
        // another kind fails. FixedTimeEquals compares in time that does not depend on where the
        // bytes differ.
        if (
            Convert.ToBase64String(body) != envelope.Body
            || !CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(envelope.Mac),
                Convert.FromHexString(Mac(expected, body, key))))
        {
            throw new InvalidDataException("Console-owner frame authentication failed.");
        }

        // Deserialization applies the body bound again, to the decoded bytes.
        return ConsoleOwnerJson.Read<T>(body, expected == ConsoleOwnerMessageKind.Status ? 32768 : 2048);
    }

    /// <summary>
    /// The hello must match the binding's session, binding hash and Windows session, and carry a
    /// non-empty request id. Its peer image must be the service executable under the binding root,
    /// compared case-insensitively.
    /// </summary>
    internal static void ValidateHello(ConsoleOwnerHello hello, ConsoleOwnerBinding binding)
    {
        if (hello is null)
        {
            throw new InvalidDataException("Console-owner hello absent.");
        }
        ConsoleOwnerJson.Validate(hello.Peer);
        if (
            hello.Revision != 1
            || hello.SessionId != binding.SessionId
            || hello.BindingSha256 != ConsoleOwnerJson.BindingHash(binding)
            || hello.RequestId == Guid.Empty
            || hello.Peer.WindowsSession != binding.WindowsSession
            || !string.Equals(
                hello.Peer.Image,
                Path.Combine(binding.Root, "App", "Service", "Peldedex.Service.exe"),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Console-owner hello binding mismatch.");
        }
    }

    /// <summary>
    /// The request must echo every field of the challenge unchanged. It is also rejected once now
    /// reaches the deadline, or if the deadline sits more than 30000 ms ahead.
    /// </summary>
    internal static void ValidateRequest(
        ConsoleOwnerRequest request,
        ConsoleOwnerChallenge challenge,
        ulong now)
    {
        if (
            request is null
            || challenge is null
            || request.Revision != 1
            || request.SessionId != challenge.SessionId
            || request.BindingSha256 != challenge.BindingSha256
            || request.RequestId != challenge.RequestId
            || request.Nonce != challenge.Nonce
            || request.OwnerEpoch != challenge.OwnerEpoch
            || request.DeadlineMilliseconds != challenge.DeadlineMilliseconds
            || !ConsoleOwnerJson.Hash(request.Nonce)
            || !Enum.IsDefined(request.Operation)
            || now >= challenge.DeadlineMilliseconds
            || challenge.DeadlineMilliseconds - now > ChallengeMilliseconds)
        {
            throw new InvalidDataException("Console-owner challenge/request expired or changed.");
        }
    }

    /// <summary>
    /// The owner epoch is recomputed from the binding and owner, so a challenge issued for a
    /// different owner or binding fails even if the other fields match.
    /// </summary>
    internal static void ValidateChallenge(
        ConsoleOwnerChallenge challenge,
        ConsoleOwnerBinding binding,
        ConsoleOwnerProcessIdentity owner,
        Guid requestId,
        ulong now)
    {
        if (
            challenge is null
            || challenge.Revision != 1
            || challenge.SessionId != binding.SessionId
            || challenge.BindingSha256 != ConsoleOwnerJson.BindingHash(binding)
            || challenge.RequestId != requestId
            || challenge.Owner != owner
            || challenge.OwnerEpoch != ConsoleOwnerJson.OwnerEpoch(binding, owner)
            || !ConsoleOwnerJson.Hash(challenge.Nonce)
            || now >= challenge.DeadlineMilliseconds
            || challenge.DeadlineMilliseconds - now > ChallengeMilliseconds)
        {
            throw new InvalidDataException("Console-owner authenticated challenge mismatch.");
        }
    }

    /// <summary>
    /// Minimum revision and minimum owner clock reject replays of older status. The owner clock
    /// must also fall inside the challenge window [deadline − 30000, deadline). For example, a
    /// deadline of 50000 accepts clocks 20000 through 49999.
    /// </summary>
    internal static void ValidateStatus(
        ConsoleOwnerStatusReply reply,
        ConsoleOwnerChallenge challenge,
        ConsoleOwnerBinding binding,
        ConsoleOwnerProcessIdentity owner,
        long minimumRevision,
        ulong minimumOwnerClock)
    {
        // The null-conditional lets a null reply reach the combined check and produce the same
        // exception instead of a NullReferenceException.
        var status = reply?.Status;
        if (
            reply is null
            || challenge is null
            || status is null
            || reply.Revision != 1
            || reply.RequestId != challenge.RequestId
            || reply.Nonce != challenge.Nonce
            || status.ProfileId != binding.ProfileId
            || status.SessionId != binding.SessionId
            || status.BindingSha256 != ConsoleOwnerJson.BindingHash(binding)
            || status.Owner != owner
            || status.OwnerEpoch != ConsoleOwnerJson.OwnerEpoch(binding, owner)
            || status.ReceiptRevision < minimumRevision
            || status.OwnerMilliseconds < minimumOwnerClock
            || challenge.DeadlineMilliseconds < ChallengeMilliseconds
            || status.OwnerMilliseconds < checked(challenge.DeadlineMilliseconds - ChallengeMilliseconds)
            || status.OwnerMilliseconds >= challenge.DeadlineMilliseconds
            || !Enum.IsDefined(status.Phase)
            || status.GameControlAvailable)
        {
            throw new InvalidDataException("Console-owner status replay/mismatch.");
        }
    }

    /// <summary>
    /// ReadExactlyAsync throws if the stream ends before the header or body is complete. Lengths
    /// below 2 or above the chosen bound are rejected before any allocation.
    /// </summary>
    internal static async Task<byte[]> ReadFrameAsync(
        Stream stream,
        int maximum,
        CancellationToken token)
    {
        RequireMaximum(maximum);
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, token).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        if (length < 2 || length > (uint)maximum)
        {
            throw new InvalidDataException("Console-owner frame length invalid.");
        }

        // The cast cannot overflow because the length is at most the bound, which is 65536.
        var bytes = new byte[checked((int)length)];
        await stream.ReadExactlyAsync(bytes, token).ConfigureAwait(false);
        return bytes;
    }

    /// <summary>
    /// Mirrors ReadFrameAsync: the same length rules, then the header and body, then a flush so the
    /// peer can read the whole frame.
    /// </summary>
    internal static async Task WriteFrameAsync(
        Stream stream,
        byte[] bytes,
        int maximum,
        CancellationToken token)
    {
        RequireMaximum(maximum);
        if (bytes.Length < 2 || bytes.Length > maximum)
        {
            throw new InvalidDataException("Console-owner frame length invalid.");
        }

        var header = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(header, checked((uint)bytes.Length));
        await stream.WriteAsync(header, token).ConfigureAwait(false);
        await stream.WriteAsync(bytes, token).ConfigureAwait(false);
        await stream.FlushAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// The ASCII domain prefix contains the enum name of the kind between NUL separators. A MAC for
    /// one kind therefore cannot verify as another, even over identical body bytes. The result is
    /// 64 lowercase hex characters.
    /// </summary>
    private static string Mac(
        ConsoleOwnerMessageKind kind,
        byte[] body,
        byte[] key)
    {
        byte[] message = [
            ..Encoding.ASCII.GetBytes("Peldedex.ConsoleOwner.Frame.v1\0" + kind + "\0"),
            ..body,
        ];
        return Convert.ToHexStringLower(HMACSHA256.HashData(key, message));
    }

    private static int Maximum(ConsoleOwnerMessageKind kind)
    {
        return kind == ConsoleOwnerMessageKind.Status
            ? MaximumStatusFrame
            : MaximumRequestFrame;
    }

    private static void RequireKind(ConsoleOwnerMessageKind kind)
    {
        if (!Enum.IsDefined(kind))
        {
            throw new InvalidDataException("Unknown console-owner frame kind.");
        }
    }

    private static void RequireKey(byte[]? key)
    {
        // Only 32-byte keys are accepted, for both signing and verification.
        if (key is null || key.Length != 32)
        {
            throw new InvalidDataException("Console-owner session key invalid.");
        }
    }

    private static void RequireMaximum(int maximum)
    {
        // Only the two declared frame bounds are accepted, so callers cannot pass an arbitrary
        // limit.
        if (maximum is not (MaximumRequestFrame or MaximumStatusFrame))
        {
            throw new InvalidDataException("Unknown console-owner frame bound.");
        }
    }
}
