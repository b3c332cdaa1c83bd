/*
 * Defines the persisted receipt for a console owner's game launch and the checks that keep it
 * consistent. Validate checks the binding and owner, the phase and hold pairing, size limits on
 * the protected strings, the owner's payload image path, and any recorded child and control peer,
 * then calls the stop and resource contracts. Transition validates an old receipt and returns the
 * next one, or null when the move is not allowed.
 */
using System.Text.Json.Serialization;
using Peldedex.Service.ConsoleOwner;
namespace Peldedex.Service.ConsoleOwnerGame;
internal static class ConsoleOwnerGameContract
{
 internal const int MaximumPrivatePlanBytes=16_384;
 /// <summary>
 /// Passing needs a nonzero volume serial, a FileId of exactly 32 lowercase hex digits that are not
 /// all zeros, a positive length and a Sha256 accepted by ConsoleOwnerJson.Hash; an uppercase "AB"
 /// fails the IsUpper test.
 /// </summary>
 internal static void Validate(ConsoleOwnerGameFileIdentity? value){if(value is null||value.VolumeSerial==0||value.FileId?.Length!=32||value.FileId.Any(static c=>!Uri.IsHexDigit(c)||char.IsUpper(c))||value.FileId.All(static c=>c=='0')||value.Length<=0||!ConsoleOwnerJson.Hash(value.Sha256))throw new InvalidDataException("Console-owner child file identity invalid.");}
 internal static void Validate(ConsoleOwnerGameReceipt? value){if(value==null)throw new InvalidDataException("Console-owner game receipt absent.");
 ConsoleOwnerJson.Validate(value.Binding);ConsoleOwnerJson.Validate(value.Owner);
 // Held and a non-None hold must come together, so Held with None, or Running with a hold, both
 // fail. A zero phase may carry no child, while ChildRecorded, ResumeIntent and Running require
 // one.
 if(value.SchemaVersion!=2||value.Revision<=0||value.RunId==Guid.Empty||value.PlanId==Guid.Empty||!Enum.IsDefined(value.Phase)||!Enum.IsDefined(value.Hold)||(value.Phase==ConsoleOwnerGamePhase.Held)!=(value.Hold!=ConsoleOwnerGameHold.None)
 ||value.Owner.WindowsSession!=value.Binding.WindowsSession||value.ProtectedLaunchPlan is null||value.ProtectedLaunchPlan.Length is<32 or>24_576||value.ProtectedSessionKey is null||value.ProtectedSessionKey.Length is<32 or>4096||!ConsoleOwnerJson.Hash(value.Mac)||(value.Phase==0&&value.Child!=null)||(value.Phase is ConsoleOwnerGamePhase.ChildRecorded or ConsoleOwnerGamePhase.ResumeIntent or ConsoleOwnerGamePhase.Running&&value.Child==null)
 ||!string.Equals(value.Owner.Image,Path.Combine(value.Binding.Root,"Runtime","ConsoleOwners","Payloads",value.Binding.NativeGenerationSha256,"Service","Peldedex.Service.exe"),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Console-owner game receipt invalid.");
 // The image prefix includes a trailing separator, so a sibling directory whose name only starts
 // with the root's name does not pass.
 var child=value.Child;if(child!=null){ConsoleOwnerJson.Validate(child.Process);Validate(child.File);if(child.PrimaryThreadId is 0 or>int.MaxValue||child.Process.Pid==value.Owner.Pid||child.Process.WindowsSession!=value.Binding.WindowsSession||!child.Process.Image.StartsWith(value.Binding.Root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Console-owner recorded child invalid.");}
 // A control peer is accepted only once the phase is Running or Held.
 ConsoleOwnerGameStopContract.Validate(value);ConsoleOwnerGameResourceContract.Validate(value);var peer=value.ControlPeer;if(peer!=null){ValidatePeer(value.Binding,value.Owner,value.Child,peer);if(value.Phase is not (ConsoleOwnerGamePhase.Running or ConsoleOwnerGamePhase.Held))throw new InvalidDataException("Game control peer preceded completed launch authority.");}
 }
 /// <summary>
 /// When child is null the lifted pid comparison is false, so only the owner's pid is excluded.
 /// </summary>
 internal static void ValidatePeer(ConsoleOwnerBinding binding,ConsoleOwnerProcessIdentity owner,ConsoleOwnerGameChild? child,ConsoleOwnerProcessIdentity peer){ConsoleOwnerJson.Validate(peer);if(peer.WindowsSession!=binding.WindowsSession||peer.Pid==owner.Pid||peer.Pid==child?.Process.Pid||!string.Equals(peer.Image,Path.Combine(binding.Root,"App","Service","Peldedex.Service.exe"),StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Game control peer binding is invalid.");}
 /// <summary>
 /// Old is validated first, so an invalid receipt throws rather than returning null; any request
 /// from Held returns null.
 /// </summary>
 internal static ConsoleOwnerGameReceipt? Transition(ConsoleOwnerGameReceipt old,ConsoleOwnerGamePhase next,ConsoleOwnerGameChild? child=null,ConsoleOwnerGameHold hold=ConsoleOwnerGameHold.None)
 {Validate(old);if(old.Phase==ConsoleOwnerGamePhase.Held)return null;if(next==ConsoleOwnerGamePhase.Held){if(!Enum.IsDefined(hold)||hold==ConsoleOwnerGameHold.None)throw new InvalidDataException("Game hold reason absent.");return old with{Phase=next,Hold=hold};}
 // Any move other than the three single forward steps, or a forward step with a hold, returns
 // null; ResumeIntent to ChildRecorded gives null.
 if(hold!=ConsoleOwnerGameHold.None||!((old.Phase==ConsoleOwnerGamePhase.Prepared&&next==ConsoleOwnerGamePhase.ChildRecorded)||(old.Phase==ConsoleOwnerGamePhase.ChildRecorded&&next==ConsoleOwnerGamePhase.ResumeIntent)||(old.Phase==ConsoleOwnerGamePhase.ResumeIntent&&next==ConsoleOwnerGamePhase.Running)))return null;
 // Only this step attaches the child, and the result is validated again, so a bad child throws
 // here.
 if(next==ConsoleOwnerGamePhase.ChildRecorded){if(child==null)throw new InvalidDataException("Suspended child receipt absent.");var value=old with{Phase=next,Child=child};Validate(value);return value;}
 // Records compare by value, so passing a child equal to the recorded one is allowed; Revision is
 // carried over unchanged.
 if(child!=null&&child!=old.Child)throw new InvalidDataException("Recorded child is immutable.");return old with{Phase=next};
 }
}
/// <summary>
/// Stop, ControlPeer and Resources are left out of the JSON when they are null.
/// </summary>
internal sealed record ConsoleOwnerGameReceipt(int SchemaVersion,long Revision,ConsoleOwnerBinding Binding,ConsoleOwnerProcessIdentity Owner,Guid RunId,Guid PlanId,ConsoleOwnerGamePhase Phase,ConsoleOwnerGameChild? Child,ConsoleOwnerGameHold Hold,string ProtectedLaunchPlan,string ProtectedSessionKey,string Mac,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]ConsoleOwnerGameStop? Stop=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]ConsoleOwnerProcessIdentity? ControlPeer=null,[property:JsonIgnore(Condition=JsonIgnoreCondition.WhenWritingNull)]ConsoleOwnerGameResourceRetirement? Resources=null);
internal sealed record ConsoleOwnerGameExit(uint Code, long ExitedAtFileTimeUtc);

internal sealed record ConsoleOwnerGameTarget(
    Guid SessionId,
    string BindingSha256,
    Guid RunId,
    Guid PlanId);

internal sealed record ConsoleOwnerGameHello(
    int Revision,
    ConsoleOwnerGameTarget Target,
    Guid RequestId,
    ConsoleOwnerProcessIdentity Peer);
