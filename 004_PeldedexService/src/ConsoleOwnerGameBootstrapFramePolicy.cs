/*
 * Frames, authenticates and checks the three messages of a game bootstrap handshake over a named
 * pipe: hello, challenge and admission. Sign serializes a message, wraps its Base64 text in a
 * revision-2 envelope with an HMAC-SHA256 tag, and enforces body and frame size limits. Verify
 * reverses this, checking envelope fields, canonical Base64 and the tag before it deserializes
 * anything. The Validate methods then compare each decoded message with a target derived from the
 * bootstrap body, and an admission must echo its challenge field for field. Both sides must use
 * the same 32-byte key and the same kind for a frame.
 */
using System.Security.Cryptography;
using System.Text;

namespace Peldedex.Service;

/// <summary>
/// Wire form of one frame: Body carries the Base64 of the serialized message and Mac the lowercase
/// hex HMAC over that message, tagged with its kind.
/// </summary>
internal sealed record ConsoleOwnerGameBootstrapEnvelope(int Revision, ConsoleOwnerGameBootstrapKind Kind, string Body, string Mac);

internal static class ConsoleOwnerGameBootstrapProtocol
{
    /// <summary>
    /// The frame limit applies to the whole serialized envelope; the body limit applies to the raw
    /// serialized message before Base64 encoding.
    /// </summary>
    internal const int MaximumFrameBytes = 4096;
    internal const int MaximumBodyBytes = 2048;
    /// <summary>
    /// Ties the pipe to one binding and one admission: the first 32 characters of the binding hash,
    /// then the admission id as 32 hex digits without dashes.
    /// </summary>
    internal static string PipeName(ConsoleOwnerBinding binding, Guid admissionId)
    {
        ConsoleOwnerJson.Validate(binding);
        if (admissionId == Guid.Empty) throw new InvalidDataException("Game bootstrap pipe admission absent.");
        return @"Peldedex.ConsoleOwner.GameBootstrap." +
            ConsoleOwnerJson.BindingHash(binding)[..32] + "." + admissionId.ToString("N");
    }
    /// <summary>
    /// Throws on an absent body, an empty admission id or any failed validation; otherwise combines
    /// admission, session, binding hash, native generation hash and a hash of the body, which hello
    /// and challenge must match exactly.
    /// </summary>
    internal static ConsoleOwnerGameBootstrapTarget Target(ConsoleOwnerGameBootstrapBody body)
    {
        if (body is null || body.AdmissionId == Guid.Empty) throw new InvalidDataException("Game bootstrap target absent.");
        ConsoleOwnerJson.Validate(body.Binding);
        ConsoleOwnerJson.Validate(body.ExpectedService);
        ConsoleOwnerPreparationHistoryPolicy.Validate(body.PreparationHistory, body.AdmissionId, body.Binding.SessionId);
        return new ConsoleOwnerGameBootstrapTarget(body.AdmissionId, body.Binding.SessionId,
            ConsoleOwnerJson.BindingHash(body.Binding), body.Binding.NativeGenerationSha256,
            ConsoleOwnerPreparationHistoryPolicy.BodySha256(body));
    }
    internal static byte[] Sign<T>(ConsoleOwnerGameBootstrapKind kind, T value, byte[] key)
    {
        RequireType<T>(kind); RequireKey(key);
        if (value is null) throw new InvalidDataException("Game bootstrap frame absent.");
        var body = ConsoleOwnerJson.Write(value);
        // Bounding the raw body keeps its Base64 text within the receiver's 2732-character limit,
        // since 2048 bytes encode to 683 groups of 4 characters.
        if (body.Length > MaximumBodyBytes)
            throw new InvalidDataException("Game bootstrap body exceeded bound.");
        var envelope = new ConsoleOwnerGameBootstrapEnvelope(2, kind,
            Convert.ToBase64String(body), Mac(kind, body, key));
        var bytes = ConsoleOwnerJson.Write(envelope);
        // The envelope can still pass 4096 bytes even with a bounded body, because it adds the hex
        // MAC, the kind and the JSON framing.
        if (bytes.Length > MaximumFrameBytes)
            throw new InvalidDataException("Game bootstrap frame exceeded bound.");
        return bytes;
    }
    internal static T Verify<T>(ConsoleOwnerGameBootstrapKind kind, ReadOnlySpan<byte> bytes, byte[] key)
    {
        RequireType<T>(kind); RequireKey(key);
        var envelope = ConsoleOwnerJson.Read<ConsoleOwnerGameBootstrapEnvelope>(bytes, MaximumFrameBytes);
        // Rejects text shorter than one Base64 group (4) or longer than a full 2048-byte body
        // (2732) before decoding, and a frame labelled with another kind than the caller expects.
        if (envelope.Revision != 2 || envelope.Kind != kind || envelope.Body is null or { Length: < 4 } or { Length: > 2732 } ||
            !ConsoleOwnerJson.Hash(envelope.Mac))
            throw new InvalidDataException("Game bootstrap frame domain differs.");
        // Malformed Base64 surfaces as InvalidDataException, so callers handle one exception type
        // for every rejected frame.
        byte[] body; try { body = Convert.FromBase64String(envelope.Body); }
        catch (FormatException) { throw new InvalidDataException("Game bootstrap frame encoding differs."); }
        // Bounds, strict Base64, and a fixed-time MAC precede deserialization.
        if (body.Length > MaximumBodyBytes || Convert.ToBase64String(body) != envelope.Body ||
            !CryptographicOperations.FixedTimeEquals(Convert.FromHexString(envelope.Mac),
                Convert.FromHexString(Mac(kind, body, key))))
            throw new InvalidDataException("Game bootstrap frame authentication failed.");
        return ConsoleOwnerJson.Read<T>(body, MaximumBodyBytes);
    }
    internal static void ValidateHello(ConsoleOwnerGameBootstrapHello hello, ConsoleOwnerGameBootstrapBody body)
    {
        // The hello must carry a request id and name exactly the target and expected service
        // derived from the body.
        if (hello is null || hello.Revision != 2 || hello.RequestId == Guid.Empty ||
            hello.Target != Target(body) || hello.Service != body.ExpectedService)
            throw new InvalidDataException("Game bootstrap hello target/Service differs.");
        ConsoleOwnerJson.Validate(hello.Service);
    }
    internal static void ValidateChallenge(ConsoleOwnerGameBootstrapChallenge challenge,
        ConsoleOwnerGameBootstrapBody body, ConsoleOwnerProcessIdentity owner, Guid requestId, ulong now)
    {
        // Remaining is called with the body's issued time and now before any field comparison; its
        // return value is not used here.
        ConsoleOwnerGameBootstrapPolicy.Remaining(body, body.IssuedMilliseconds, now);
        ConsoleOwnerJson.Validate(owner);
        // The owner must be in the binding's Windows session, be a different process from the
        // expected service, and run Peldedex.Service.exe from
        // Runtime\ConsoleOwners\Payloads\<native generation hash>\Service under the binding root,
        // compared case-insensitively.
        if (challenge is not { Revision: 2 } || challenge.Target != Target(body) || requestId == Guid.Empty ||
            challenge.RequestId != requestId || !ConsoleOwnerJson.Hash(challenge.Nonce) ||
            challenge.Owner != owner || challenge.Service != body.ExpectedService ||
            challenge.IssuedMilliseconds != body.IssuedMilliseconds ||
            challenge.DeadlineMilliseconds != body.DeadlineMilliseconds ||
            owner.WindowsSession != body.Binding.WindowsSession || owner.Pid == body.ExpectedService.Pid ||
            !string.Equals(owner.Image, Path.Combine(body.Binding.Root, "Runtime", "ConsoleOwners", "Payloads",
                body.Binding.NativeGenerationSha256, "Service", "Peldedex.Service.exe"), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Game bootstrap challenge target/owner/budget differs.");
    }
    internal static void ValidateAdmission(ConsoleOwnerGameBootstrapAdmission admission,
        ConsoleOwnerGameBootstrapChallenge challenge, ConsoleOwnerGameBootstrapBody body,
        ConsoleOwnerProcessIdentity owner, ulong now)
    {
        if (challenge is null) throw new InvalidDataException("Game bootstrap challenge absent.");
        // The challenge is revalidated with its own RequestId, so the admission is compared
        // against a challenge that passed every check above.
        ValidateChallenge(challenge, body, owner, challenge.RequestId, now);
        // Every challenge field, nonce included, must be repeated unchanged, so any change between
        // challenge and admission throws.
        if (admission is not { Revision: 2 } || admission.Target != challenge.Target ||
            admission.RequestId != challenge.RequestId ||
            admission.Nonce != challenge.Nonce || admission.Owner != challenge.Owner ||
            admission.Service != challenge.Service || admission.IssuedMilliseconds != challenge.IssuedMilliseconds ||
            admission.DeadlineMilliseconds != challenge.DeadlineMilliseconds)
            throw new InvalidDataException("Game bootstrap admission changed.");
    }
    static void RequireType<T>(ConsoleOwnerGameBootstrapKind kind)
    {
        // Each kind maps to exactly one message type; any other kind maps to null, which never
        // equals typeof(T), so Sign and Verify throw before touching any data.
        if ((kind == ConsoleOwnerGameBootstrapKind.Hello ? typeof(ConsoleOwnerGameBootstrapHello) :
            kind == ConsoleOwnerGameBootstrapKind.Challenge ? typeof(ConsoleOwnerGameBootstrapChallenge) :
            kind == ConsoleOwnerGameBootstrapKind.Admission ? typeof(ConsoleOwnerGameBootstrapAdmission) : null) != typeof(T))
            throw new InvalidDataException("Unknown game bootstrap kind/body.");
    }
    /// <summary>
    /// A null key also fails the pattern, so only a 32-byte array is accepted.
    /// </summary>
    static void RequireKey(byte[]?key) { if (key is not { Length: 32 }) throw new InvalidDataException("Game bootstrap key differs."); }
    /// <summary>
    /// The HMAC input is an ASCII version prefix, the kind's name and NUL separators, then the raw
    /// body bytes, so a tag made for one kind does not verify under another.
    /// </summary>
    static string Mac(ConsoleOwnerGameBootstrapKind kind, byte[] body, byte[] key) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(key, [..Encoding.ASCII.GetBytes(
            "Peldedex.ConsoleOwner.GameBootstrapFrame.v2\0" + kind + "\0"), ..body]));
}

/// <summary>
/// Groups a claimed game request, a verified status reply and whether the acknowledgement write was
/// invoked.
/// </summary>
internal sealed record ConsoleOwnerGameFinalizationObservation(ConsoleOwnerGameRequest ClaimedRequest,
    ConsoleOwnerGameStatusReply VerifiedCompletion, bool AckWriteInvoked);
