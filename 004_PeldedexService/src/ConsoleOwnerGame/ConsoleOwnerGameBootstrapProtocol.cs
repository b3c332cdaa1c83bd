/*
 * Authenticates bootstrap messages exchanged over a per-admission named pipe and checks that a
 * hello, challenge and admission all describe the same target. Sign serializes a message, wraps it
 * in a revision-2 envelope holding the base64 body and an HMAC-SHA256 tag, and bounds both sizes;
 * Verify reverses this and rejects anything it would not have produced itself. The three Validate
 * methods build on each other in hello, challenge, admission order, each comparing fields against
 * the bootstrap body and the target that Target derives from it.
 */
using Peldedex.Service.ConsoleOwner;
namespace Peldedex.Service.ConsoleOwnerGame;
/// <summary>
/// Body carries the serialized message as base64, and Mac carries its tag as hex.
/// </summary>
internal sealed record ConsoleOwnerGameBootstrapEnvelope(int Revision,ConsoleOwnerGameBootstrapKind Kind,string Body,string Mac);
internal static class ConsoleOwnerGameBootstrapProtocol
{
 internal const int MaximumFrameBytes=4096; internal const int MaximumBodyBytes=2048;
 /// <summary>
 /// The name joins the first 32 characters of the binding hash with the admission id in "N" form,
 /// 32 hex digits without hyphens, so each admission gets its own pipe.
 /// </summary>
 internal static string PipeName(ConsoleOwnerBinding binding,Guid admissionId){ConsoleOwnerJson.Validate(binding);if(admissionId==Guid.Empty)throw new InvalidDataException("Game bootstrap pipe admission absent.");return "Peldedex.ConsoleOwner.GameBootstrap."+ConsoleOwnerJson.BindingHash(binding)[..32]+"."+admissionId.ToString("N");}
 /// <summary>
 /// Hello and challenge targets must equal this value, which ties a message to one admission,
 /// session, binding hash, native generation and bootstrap body hash.
 /// </summary>
 internal static ConsoleOwnerGameBootstrapTarget Target(ConsoleOwnerGameBootstrapBody body){if(body==null||body.AdmissionId==Guid.Empty)throw new InvalidDataException("Game bootstrap target absent.");ConsoleOwnerJson.Validate(body.Binding);ConsoleOwnerJson.Validate(body.ExpectedService);ConsoleOwnerPreparationHistoryPolicy.Validate(body.PreparationHistory,body.AdmissionId,body.Binding.SessionId);return new(body.AdmissionId,body.Binding.SessionId,ConsoleOwnerJson.BindingHash(body.Binding),body.Binding.NativeGenerationSha256,ConsoleOwnerPreparationHistoryPolicy.BodySha256(body));}
 /// <summary>
 /// The body limit is checked before base64 grows it by about a third, and the whole envelope is
 /// then checked against the frame limit.
 /// </summary>
 internal static byte[] Sign<T>(ConsoleOwnerGameBootstrapKind kind,T value,byte[] key){RequireType<T>(kind);RequireKey(key);if(value==null)throw new InvalidDataException("Game bootstrap frame absent.");var body=ConsoleOwnerJson.Write(value);if(body.Length>MaximumBodyBytes)throw new InvalidDataException("Game bootstrap body exceeded bound.");var frame=ConsoleOwnerJson.Write(new ConsoleOwnerGameBootstrapEnvelope(2,kind,Convert.ToBase64String(body),Mac(kind,body,key)));if(frame.Length>MaximumFrameBytes)throw new InvalidDataException("Game bootstrap frame exceeded bound.");return frame;}
 /// <summary>
 /// The upper bound of 2732 characters is the base64 length of a 2048-byte body (683 groups of 4).
 /// Re-encoding must reproduce the exact text, so non-canonical encodings are rejected before the
 /// tags are compared in fixed time.
 /// </summary>
 internal static T Verify<T>(ConsoleOwnerGameBootstrapKind kind,ReadOnlySpan<byte> bytes,byte[] key){RequireType<T>(kind);RequireKey(key);var envelope=ConsoleOwnerJson.Read<ConsoleOwnerGameBootstrapEnvelope>(bytes,MaximumFrameBytes);if(envelope.Revision!=2||envelope.Kind!=kind||envelope.Body is not {Length:>=4 and<=2732}||!ConsoleOwnerJson.Hash(envelope.Mac))throw new InvalidDataException("Game bootstrap frame domain differs.");byte[] body;try{body=Convert.FromBase64String(envelope.Body);}catch(FormatException){throw new InvalidDataException("Game bootstrap frame encoding differs.");}if(body.Length>MaximumBodyBytes||Convert.ToBase64String(body)!=envelope.Body||!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(Convert.FromHexString(envelope.Mac),Convert.FromHexString(Mac(kind,body,key))))throw new InvalidDataException("Game bootstrap frame authentication failed.");return ConsoleOwnerJson.Read<T>(body,MaximumBodyBytes);}
 internal static void ValidateHello(ConsoleOwnerGameBootstrapHello hello,ConsoleOwnerGameBootstrapBody body){if(hello==null||hello.Revision!=2||hello.RequestId==Guid.Empty||hello.Target!=Target(body)||hello.Service!=body.ExpectedService)throw new InvalidDataException("Game bootstrap hello target/Service differs.");ConsoleOwnerJson.Validate(hello.Service);}
 /// <summary>
 /// The owner must share the binding's Windows session, must not be the expected service process,
 /// and its image must be the service executable under this native generation's payload folder,
 /// compared without regard to case.
 /// </summary>
 internal static void ValidateChallenge(ConsoleOwnerGameBootstrapChallenge challenge,ConsoleOwnerGameBootstrapBody body,ConsoleOwnerProcessIdentity owner,Guid requestId,ulong now){ConsoleOwnerGameBootstrapPolicy.Remaining(body,body.IssuedMilliseconds,now);ConsoleOwnerJson.Validate(owner);if(challenge==null||challenge.Revision!=2||challenge.Target!=Target(body)||requestId==Guid.Empty||challenge.RequestId!=requestId||!ConsoleOwnerJson.Hash(challenge.Nonce)||challenge.Owner!=owner||challenge.Service!=body.ExpectedService||challenge.IssuedMilliseconds!=body.IssuedMilliseconds||challenge.DeadlineMilliseconds!=body.DeadlineMilliseconds||owner.WindowsSession!=body.Binding.WindowsSession||owner.Pid==body.ExpectedService.Pid||!string.Equals(owner.Image,Path.Combine(body.Binding.Root,"Runtime","ConsoleOwners","Payloads",body.Binding.NativeGenerationSha256,"Service","Peldedex.Service.exe"),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Game bootstrap challenge target/owner/budget differs.");}
 /// <summary>
 /// The challenge is fully revalidated first, and every admission field must then copy it
 /// unchanged.
 /// </summary>
 internal static void ValidateAdmission(ConsoleOwnerGameBootstrapAdmission admission,ConsoleOwnerGameBootstrapChallenge challenge,ConsoleOwnerGameBootstrapBody body,ConsoleOwnerProcessIdentity owner,ulong now){if(challenge==null)throw new InvalidDataException("Game bootstrap challenge absent.");ValidateChallenge(challenge,body,owner,challenge.RequestId,now);if(admission==null||admission.Revision!=2||admission.Target!=challenge.Target||admission.RequestId!=challenge.RequestId||admission.Nonce!=challenge.Nonce||admission.Owner!=challenge.Owner||admission.Service!=challenge.Service||admission.IssuedMilliseconds!=challenge.IssuedMilliseconds||admission.DeadlineMilliseconds!=challenge.DeadlineMilliseconds)throw new InvalidDataException("Game bootstrap admission changed.");}
 /// <summary>
 /// T must be exactly the type mapped to the kind; a subclass or an unmapped kind is refused.
 /// </summary>
 private static void RequireType<T>(ConsoleOwnerGameBootstrapKind kind){Type? expected=kind switch{ConsoleOwnerGameBootstrapKind.Hello=>typeof(ConsoleOwnerGameBootstrapHello),ConsoleOwnerGameBootstrapKind.Challenge=>typeof(ConsoleOwnerGameBootstrapChallenge),ConsoleOwnerGameBootstrapKind.Admission=>typeof(ConsoleOwnerGameBootstrapAdmission),_=>null};if(expected==null||expected!=typeof(T))throw new InvalidDataException("Unknown game bootstrap kind/body.");}
 private static void RequireKey(byte[]key){if(key==null||key.Length!=32)throw new InvalidDataException("Game bootstrap key differs.");}
 /// <summary>
 /// The domain string and the enum name, separated by NUL bytes, prefix the body, so a tag made for
 /// one kind fails for another.
 /// </summary>
 private static string Mac(ConsoleOwnerGameBootstrapKind kind,byte[]body,byte[]key){byte[] data=[..System.Text.Encoding.ASCII.GetBytes("Peldedex.ConsoleOwner.GameBootstrapFrame.v2\0"+kind+"\0"),..body];return Convert.ToHexStringLower(System.Security.Cryptography.HMACSHA256.HashData(key,data));}
}
/// <summary>
/// Records the request that was claimed, the completion reply that was verified, and whether the
/// acknowledgement write was invoked.
/// </summary>
internal sealed record ConsoleOwnerGameFinalizationObservation(ConsoleOwnerGameRequest ClaimedRequest,ConsoleOwnerGameStatusReply VerifiedCompletion,bool AckWriteInvoked);
