/*
 * Checks that the launch journal holds exactly the expected record at each pre-execution step,
 * compared against the original prepared receipt. The revisions are fixed at Prepared=1,
 * ChildRecorded=2, ResumeIntent=3 and Running=4. Each check first re-confirms the original as an
 * exact revision-1 Prepared record. It then compares the current record's identity, protected plan
 * and session key field by field, and requires no hold, stop, control peer or resources. Any
 * difference throws InvalidDataException.
 */
namespace Peldedex.Service.ConsoleOwnerGame;

internal static class ConsoleOwnerGameLaunchAdmissionPolicy
{
    internal static void RequirePrepared(
        ConsoleOwnerGameReceipt? value,
        Service.ConsoleOwner.ConsoleOwnerBinding binding,
        Service.ConsoleOwner.ConsoleOwnerProcessIdentity owner,
        Guid runId,
        Guid planId)
    {
        ConsoleOwnerGameContract.Validate(value!);
        // A prepared record must have no child yet, in addition to being revision 1 with nothing
        // attached.
        if (value!.Binding != binding || value.Owner != owner || value.RunId != runId
            || value.PlanId != planId || value.Phase != ConsoleOwnerGamePhase.Prepared || value.Revision != 1
            || value.Child is not null || value.Hold != ConsoleOwnerGameHold.None || value.Stop is not null
            || value.ControlPeer is not null || value.Resources is not null)
        {
            throw new InvalidDataException("Exact original prepared launch journal differs.");
        }
    }

    internal static void RequirePhase(
        ConsoleOwnerGameReceipt? current,
        ConsoleOwnerGameReceipt original,
        ConsoleOwnerGamePhase phase,
        ConsoleOwnerGameChild? child)
    {
        RequirePrepared(original, original.Binding, original.Owner, original.RunId, original.PlanId);
        ConsoleOwnerGameContract.Validate(current!);
        // Any phase other than these three throws, so Running must be checked through
        // RequireInitialRunning instead.
        int expectedRevision = phase switch
        {
            ConsoleOwnerGamePhase.Prepared => 1,
            ConsoleOwnerGamePhase.ChildRecorded => 2,
            ConsoleOwnerGamePhase.ResumeIntent => 3,
            _ => throw new InvalidDataException("Not an original pre-execution journal phase.")
        };
        if (current!.Binding != original.Binding || current.Owner != original.Owner || current.RunId != original.RunId
            || current.PlanId != original.PlanId || current.ProtectedLaunchPlan != original.ProtectedLaunchPlan
            || current.ProtectedSessionKey != original.ProtectedSessionKey || current.Phase != phase
            || current.Revision != expectedRevision || current.Child != child || current.Hold != ConsoleOwnerGameHold.None
            || current.Stop is not null || current.ControlPeer is not null || current.Resources is not null
            || (phase == ConsoleOwnerGamePhase.Prepared) != (child is null))
        {
            throw new InvalidDataException("Exact current pre-execution journal differs.");
        }
    }

    internal static void RequireInitialRunning(
        ConsoleOwnerGameReceipt? current,
        ConsoleOwnerGameReceipt original,
        ConsoleOwnerGameChild child)
    {
        RequirePrepared(original, original.Binding, original.Owner, original.RunId, original.PlanId);
        ConsoleOwnerGameContract.Validate(current!);
        // The first Running record must be revision 4 and still carry the same child that was
        // recorded before execution.
        if (current!.Binding != original.Binding || current.Owner != original.Owner || current.RunId != original.RunId
            || current.PlanId != original.PlanId || current.ProtectedLaunchPlan != original.ProtectedLaunchPlan
            || current.ProtectedSessionKey != original.ProtectedSessionKey
            || current.Phase != ConsoleOwnerGamePhase.Running || current.Revision != 4 || current.Child != child
            || current.Hold != ConsoleOwnerGameHold.None || current.Stop is not null
            || current.ControlPeer is not null || current.Resources is not null)
        {
            throw new InvalidDataException("Exact initial running journal differs.");
        }
    }
}
