/*
 * Reads, writes, hashes and validates the JSON documents that describe a console owner: its
 * binding, its process identity and its receipt. Read accepts only the exact bytes that Write
 * would produce for the parsed value, so each accepted document has one byte form. Digests and
 * owner epochs are lowercase hex SHA-256 of those serialized bytes. Receipt validation first
 * checks the embedded binding, owner and optional control peer, then checks rules across fields,
 * including a stop reservation tied to the epoch recomputed from binding and owner. A second class
 * holds size and capacity limits for created metadata.
 */
using System;
using System.Buffers;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace Peldedex.Service.ConsoleOwner;
internal static class ConsoleOwnerJson
{
    internal const int MaximumReceiptBytes = 64*1024;
    /// <summary>
    /// Read and Write share these options, so the round-trip comparison is consistent; changing
    /// them changes the canonical bytes and every digest derived from them.
    /// </summary>
    internal static readonly JsonSerializerOptions Options=Create();
    /// <summary>
    /// Unknown JSON properties raise a JsonException, nesting beyond 12 levels is refused, and
    /// enums travel as names rather than numbers.
    /// </summary>
    private static JsonSerializerOptions Create()=>new JsonSerializerOptions
    {
        MaxDepth=12,
        UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,
        Converters={new JsonStringEnumConverter()}
    };
    internal static byte[] Write<T>(T value)=>JsonSerializer.SerializeToUtf8Bytes(value,Options);
    internal static T Read<T>(ReadOnlySpan<byte> bytes,int maximum)
    {
        // Two bytes is the smallest possible document, for example {}.
        if(bytes.Length<2||bytes.Length>maximum)throw new InvalidDataException("Console-owner document bound exceeded.");
        // Only JSON and decoding failures are converted here; the InvalidDataExceptions thrown
        // inside the block do not match the filter and pass through unchanged.
        try
        {
            // The decoded string is discarded; the call exists only to throw
            // DecoderFallbackException on invalid UTF-8.
            new UTF8Encoding(false,true).GetString(bytes);
            T?value=JsonSerializer.Deserialize<T>(bytes,Options);
            if(value is null)throw new InvalidDataException("Console-owner document absent.");
            // Any other spacing, property order or escaping fails the comparison, so {"a": 1} is
            // refused when Write emits {"a":1}.
            if(!bytes.SequenceEqual(Write(value)))throw new InvalidDataException("Noncanonical console-owner document.");
            return value;
        }
        catch(Exception exception) when(exception is JsonException or DecoderFallbackException)
        {throw new InvalidDataException("Invalid console-owner document.");}
    }
    /// <summary>
    /// Matches the output of Digest exactly: 64 characters of lowercase hex, so uppercase digests
    /// are refused.
    /// </summary>
    internal static bool Hash(string? value)=>value is not null&&value.Length==64&&value.All(static character=>character is>='0' and<='9' or>='a' and<='f');
    internal static string Digest(ReadOnlySpan<byte>value)=>Convert.ToHexStringLower(SHA256.HashData(value));
    internal static string BindingHash(ConsoleOwnerBinding value)
    {
        Validate(value);
        return Digest(Write(value));
    }
    /// <summary>
    /// Properties serialize in declaration order, so the epoch is stable; a reused PID with a
    /// different start time yields a different epoch.
    /// </summary>
    internal static string OwnerEpoch(ConsoleOwnerBinding binding,ConsoleOwnerProcessIdentity owner)
    {
        return Digest(Write(new
        {
            binding.SessionId,
            owner.Pid,
            owner.StartedAtFileTimeUtc,
            owner.WindowsSession
        }));
    }
    internal static void Validate(ConsoleOwnerBinding value)
    {
        if(value is null
           ||!CanonicalPath(value.Root,240,true)
           ||value.ProfileId==Guid.Empty
           ||value.SessionId==Guid.Empty
           ||value.ProfileRevision<1
           ||value.PackageSequence<1
           ||!Token(value.PackageId)
           ||!Token(value.PublisherId)
           ||!Version.TryParse(value.PackageVersion,out Version? version)
           ||version.Build<0
           ||version.Revision!=-1
           ||version.ToString()!=value.PackageVersion
           ||!Hash(value.SigningKeyId)
           ||!Hash(value.UnsignedEnvelopeSha256)
           ||!Hash(value.AdapterArchiveSha256)
           ||!Hash(value.InstalledPayloadSha256)
           ||!Hash(value.NativeGenerationSha256)
           ||value.WindowsSession<=0
           ||value.UserSid is null
           ||value.UserSid.Length is<3 or>184
           ||!value.UserSid.StartsWith("S-1-",StringComparison.Ordinal)
           ||value.UserSid.Any(static character=>!char.IsAsciiDigit(character)&&character is not '-' and not 'S'))
        {throw new InvalidDataException("Console-owner binding is invalid.");}
    }
    /// <summary>
    /// Pid must be nonzero and fit in an int, and the start time must lie between 1 and the file
    /// time of DateTimeOffset.MaxValue.
    /// </summary>
    internal static void Validate(ConsoleOwnerProcessIdentity value)
    {
        if(value is null
           ||value.Pid is>int.MaxValue or 0
           ||value.StartedAtFileTimeUtc<=0
           ||value.StartedAtFileTimeUtc>DateTimeOffset.MaxValue.ToFileTime()
           ||value.WindowsSession<=0
           ||!CanonicalPath(value.Image,1024,false))
        {throw new InvalidDataException("Console-owner process identity is invalid.");}
    }
    internal static void Validate(ConsoleOwnerReceipt value)
    {
        if(value is null)throw new InvalidDataException("Console-owner receipt absent.");
        Validate(value.Binding);
        Validate(value.Owner);
        if(value.ControlPeer is not null)Validate(value.ControlPeer);
        // The owner must run from the payload folder of this binding's native generation; image
        // paths are compared case-insensitively.
        string expectedOwner=Path.Combine(
            value.Binding.Root,
            "Runtime",
            "ConsoleOwners",
            "Payloads",
            value.Binding.NativeGenerationSha256,
            "Service",
            "Peldedex.Service.exe");
        // Held must coincide with a non-None hold reason; a control peer must share the session,
        // differ from the owner's PID and run from App\Service.
        if(value.SchemaVersion!=1
           ||value.Revision<1
           ||!Enum.IsDefined(value.Phase)
           ||!Enum.IsDefined(value.HoldReason)
           ||value.Owner.WindowsSession!=value.Binding.WindowsSession
           ||!string.Equals(value.Owner.Image,expectedOwner,StringComparison.OrdinalIgnoreCase)
           ||value.ControlPeer is not null&&(value.ControlPeer.WindowsSession!=value.Binding.WindowsSession
              ||value.ControlPeer.Pid==value.Owner.Pid
              ||!string.Equals(value.ControlPeer.Image,Path.Combine(value.Binding.Root,"App","Service","Peldedex.Service.exe"),StringComparison.OrdinalIgnoreCase))
           ||value.ProtectedSessionKey is null
           ||value.ProtectedSessionKey.Length is<32 or>4096
           ||!Hash(value.Mac)
           ||(value.Phase==ConsoleOwnerPhase.Held)!=(value.HoldReason!=ConsoleOwnerHoldReason.None))
        {throw new InvalidDataException("Console-owner receipt is invalid.");}
        // With Admitted 1000, the deadline must be 61000 and the high water 1000 through 60999;
        // the overflow guard keeps Admitted plus 60000 from wrapping.
        if(value.Stop is not null)
        {
            if(value.Stop.RequestId==Guid.Empty
               ||value.Stop.OwnerEpoch!=OwnerEpoch(value.Binding,value.Owner)
               ||value.Stop.AdmittedMilliseconds>UInt64.MaxValue-60000
               ||value.Stop.DeadlineMilliseconds!=value.Stop.AdmittedMilliseconds+60000
               ||value.Stop.HighWaterMilliseconds<value.Stop.AdmittedMilliseconds
               ||value.Stop.HighWaterMilliseconds>=value.Stop.DeadlineMilliseconds)
            {throw new InvalidDataException("Original console-owner stop reservation is invalid.");}
        }
    }
    /// <summary>
    /// Accepts 1 to 64 characters that start with a lowercase letter and continue with lowercase
    /// letters, digits or hyphens.
    /// </summary>
    private static bool Token(string?value)=>value is not null
                                               &&value.Length is>=1 and<=64
                                               &&value[0] is>='a' and<='z'
                                               &&value.All(static character=>character is>='a' and<='z'or>='0' and<='9'or'-');
    /// <summary>
    /// A path counts as canonical only when GetFullPath leaves it unchanged, so segments such as
    /// ".." are refused; with trimming, a trailing separator is refused too.
    /// </summary>
    private static bool CanonicalPath(string?value,int maximum,bool trimEndingSeparator)
    {
        if(value is null||value.Length<=0||value.Length>maximum||value.Any(char.IsControl))return false;
        try
        {
            if(!Path.IsPathFullyQualified(value))return false;
            string full=Path.GetFullPath(value);
            string expected=trimEndingSeparator?Path.TrimEndingDirectorySeparator(full):full;
            return expected==value;
        }
        catch(Exception exception) when(exception is ArgumentException or NotSupportedException or PathTooLongException)
        {return false;}
    }
}
/// <summary>
/// Every failed check throws the same generic exception, which hides which limit was hit.
/// </summary>
internal static class ConsoleOwnerCreatedMetadataPolicy
{
    internal const int MaximumGroups=32;
    internal const int MaximumFiles=64;
    internal const int MaximumParents=16;
    internal const int MaximumBytes=64*1024;
    internal const int MaximumPathCharacters=512;
    internal static void RequireInputs(Guid profile,Guid seal,ConsoleOwnerMetadataLeaf role,int bytes)
    {
        // Profile and seal must both be non-empty and differ, and the document must be 2 to 65536
        // bytes.
        if(profile==Guid.Empty||seal==Guid.Empty||profile==seal||!Enum.IsDefined(role)||bytes<2||bytes>MaximumBytes)
            throw Invalid();
    }
    internal static void RequireCapacity(int files,int groups,bool newGroup)
    {
        // Files must stay below 64 so one more fits; 32 existing groups pass unless another group
        // is requested.
        if(files<0||files>=MaximumFiles||groups<0||groups>MaximumGroups||newGroup&&groups==MaximumGroups)
            throw Invalid();
    }
    /// <summary>
    /// 0x80070020 is the HRESULT that wraps Win32 error 32, a sharing violation.
    /// </summary>
    internal static bool IsSharingViolation(int hresult)=>hresult==unchecked((int)0x80070020);
    internal static InvalidDataException Invalid()=>new InvalidDataException("Private created metadata is unavailable, changed or uncertain.");
}
