/*
 * Validates console-owner game receipts and advances them through a fixed phase sequence. Validate
 * checks the schema fields, phase and hold consistency, the owner image path built from the
 * binding, the sizes of the protected fields, the recorded child and any control peer, and it also
 * runs the stop and resource contracts. Transition validates the old receipt and returns a new
 * record built with a with-expression, or null when the step is not allowed.
 */
using System;
using System.IO;
using System.Linq;

namespace Peldedex.Service
{
    internal static class ConsoleOwnerGameContract
    {
        internal const int MaximumPrivatePlanBytes = 16384;
        internal static void Validate(ConsoleOwnerGameFileIdentity value)
        {
            if (value is null || value.VolumeSerial == 0) throw new InvalidDataException("Console-owner child file identity invalid.");
            // FileId must be exactly 32 lowercase hex characters and not all zeros; an uppercase
            // "A" or a 31-character id fails. Length must be positive and Sha256 must pass
            // ConsoleOwnerJson.Hash.
            if (value.FileId is { Length: 32 } id && id.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f') && !id.All(c => c == '0') && value.Length>0&&ConsoleOwnerJson.Hash(value.Sha256)) return;
            throw new InvalidDataException("Console-owner child file identity invalid.");
        }

        internal static void Validate(ConsoleOwnerGameReceipt? value)
        {
            if (value is null) throw new InvalidDataException("Console-owner game receipt absent.");
            ConsoleOwnerJson.Validate(value.Binding); ConsoleOwnerJson.Validate(value.Owner);
            // Held must match a non-None hold both ways. Prepared must have no child, while
            // ChildRecorded, ResumeIntent and Running must have one. The owner image is compared
            // case-insensitively with
            // Root\Runtime\ConsoleOwners\Payloads\<NativeGenerationSha256>\Service\Peldedex.Service.exe.
            if (value.SchemaVersion != 2 || value.Revision < 1 || value.RunId == Guid.Empty || value.PlanId == Guid.Empty || !Enum.IsDefined(value.Phase) || !Enum.IsDefined(value.Hold) || (value.Phase == ConsoleOwnerGamePhase.Held) != (value.Hold != ConsoleOwnerGameHold.None) || value.Owner.WindowsSession != value.Binding.WindowsSession || !string.Equals(value.Owner.Image,Path.Combine(value.Binding.Root,"Runtime","ConsoleOwners","Payloads",value.Binding.NativeGenerationSha256,"Service","Peldedex.Service.exe"),StringComparison.OrdinalIgnoreCase) || value.ProtectedLaunchPlan is not { Length: >= 32 and <= 24576 } || value.ProtectedSessionKey is not { Length: >= 32 and <= 4096 } || !ConsoleOwnerJson.Hash(value.Mac) || (value.Phase == ConsoleOwnerGamePhase.Prepared && value.Child is not null) || (value.Phase is ConsoleOwnerGamePhase.ChildRecorded or ConsoleOwnerGamePhase.ResumeIntent or ConsoleOwnerGamePhase.Running && value.Child is null)) throw new InvalidDataException("Console-owner game receipt invalid.");
            if (value.Child is { } child)
            {
                ConsoleOwnerJson.Validate(child.Process);Validate(child.File);
                // The separator appended to Root stops a sibling directory such as Root plus "Old"
                // from passing the StartsWith prefix check.
                if (child.PrimaryThreadId is 0 or >int.MaxValue || child.Process.Pid==value.Owner.Pid || child.Process.WindowsSession != value.Binding.WindowsSession || !child.Process.Image.StartsWith(value.Binding.Root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Console-owner recorded child invalid.");
            }
            ConsoleOwnerGameStopContract.Validate(value);
            ConsoleOwnerGameResourceContract.Validate(value);
            if (value.ControlPeer is { } peer)
            {
                ValidatePeer(value.Binding,value.Owner,value.Child,peer);
                // A peer is accepted only once launch reached Running or Held.
                if(value.Phase is not (ConsoleOwnerGamePhase.Running or ConsoleOwnerGamePhase.Held))throw new InvalidDataException("Game control peer preceded completed launch authority.");
            }
        }

        internal static void ValidatePeer(ConsoleOwnerBinding binding, ConsoleOwnerProcessIdentity owner, ConsoleOwnerGameChild? child, ConsoleOwnerProcessIdentity peer)
        {
            ConsoleOwnerJson.Validate(peer);
            // When child is null, the comparison of a pid with child?.Process.Pid is true, so only
            // the owner pid is excluded.
            if(peer.WindowsSession==binding.WindowsSession&&peer.Pid!=owner.Pid&&peer.Pid!=child?.Process.Pid&&string.Equals(peer.Image,Path.Combine(binding.Root,"App","Service","Peldedex.Service.exe"),StringComparison.OrdinalIgnoreCase))return;
            throw new InvalidDataException("Game control peer binding is invalid.");
        }

        internal static ConsoleOwnerGameReceipt? Transition(ConsoleOwnerGameReceipt old, ConsoleOwnerGamePhase next, ConsoleOwnerGameChild? child = null, ConsoleOwnerGameHold hold = ConsoleOwnerGameHold.None)
        {
            Validate(old);
            // Held is terminal, so any request made from Held yields null.
            if (old.Phase == ConsoleOwnerGamePhase.Held) return null;
            // Held can be entered from any other phase with a defined, non-None reason; the result
            // is not validated again.
            if(next==ConsoleOwnerGamePhase.Held){if(!Enum.IsDefined(hold)||hold==ConsoleOwnerGameHold.None)throw new InvalidDataException("Game hold reason absent.");return old with{Phase=next,Hold=hold};}
            // Outside Held, the only steps allowed are Prepared to ChildRecorded, ChildRecorded to
            // ResumeIntent, and ResumeIntent to Running. A hold given with a non-Held target also
            // yields null.
            if (hold != ConsoleOwnerGameHold.None || !((old.Phase, next) is (ConsoleOwnerGamePhase.Prepared, ConsoleOwnerGamePhase.ChildRecorded) or (ConsoleOwnerGamePhase.ChildRecorded, ConsoleOwnerGamePhase.ResumeIntent) or (ConsoleOwnerGamePhase.ResumeIntent, ConsoleOwnerGamePhase.Running))) return null;
            if (next == ConsoleOwnerGamePhase.ChildRecorded)
            {
                if (child is null) throw new InvalidDataException("Suspended child receipt absent.");
                var value = old with { Phase = next, Child = child };
                // Validating again applies the child checks to the newly attached child.
                Validate(value);
                return value;
            }
            // Later steps keep the recorded child; a child argument that differs from it throws.
            if (child is not null && child != old.Child) throw new InvalidDataException("Recorded child is immutable.");
            return old with { Phase = next };
        }
    }
}
