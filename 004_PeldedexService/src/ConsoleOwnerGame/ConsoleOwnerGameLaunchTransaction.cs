/*
 * Launches a prepared game child through a durable journal that moves from Prepared through
 * ChildRecorded and ResumeIntent to Running, at revisions 1 to 4. Launch first writes the Prepared
 * entry from a private plan snapshot, then ExecutePrepared advances the journal one revision at a
 * time, rereading and checking the receipt after each advance. Before each risky step a local hold
 * value names what is uncertain if that step throws. The failure path uses that hold to try to
 * move the journal to Held. An optional checkpoint callback lets the caller add its own checks
 * between steps.
 */
using System.Security.Cryptography;
using Peldedex.Service.ConsoleOwner;

namespace Peldedex.Service.ConsoleOwnerGame;

/// <summary>Runs the original prepared launch of one owner lifetime through the game journal, one step at a time.</summary>
internal static class ConsoleOwnerGameLaunchTransaction
{
    /// <summary>
    /// The create delegate must return a suspended child, and recheck runs before each create or
    /// resume step. Any failure is rethrown after a best-effort Held record.
    /// </summary>
    internal static ConsoleOwnerGameReceipt ExecutePrepared(
        ConsoleOwnerGameReceipt prepared,
        IConsoleOwnerGameJournal journal,
        Func<IConsoleOwnerSuspendedChild> create,
        Action recheck,
        CancellationToken token,
        Action<ConsoleOwnerGameLaunchStep>? checkpoint = null)
    {
        ConsoleOwnerGameContract.Validate(prepared);
        // Only a fresh admission may create a child: phase Prepared, no child yet and revision 1.
        // A retried or advanced receipt is refused here.
        if (prepared.Phase != ConsoleOwnerGamePhase.Prepared
            || prepared.Child is not null || prepared.Revision != 1)
        {
            throw new InvalidDataException(
                "Only original prepared game admission may create a child.");
        }
        // This is the hold written if the next step throws. Each cancellation check is bracketed
        // by AdmissionCanceled and then reset, so only a cancelled token is held as
        // AdmissionCanceled.
        var dangerous = ConsoleOwnerGameHold.JournalUncertain;
        try
        {
            RequireReceipt(
                journal.Read(prepared.Binding),
                prepared,
                ConsoleOwnerGamePhase.Prepared,
                null);
            checkpoint?.Invoke(ConsoleOwnerGameLaunchStep.Prepared);
            dangerous = ConsoleOwnerGameHold.AdmissionCanceled;
            token.ThrowIfCancellationRequested();
            dangerous = ConsoleOwnerGameHold.JournalUncertain;
            recheck();
            checkpoint?.Invoke(ConsoleOwnerGameLaunchStep.BeforeCreate);
            dangerous = ConsoleOwnerGameHold.AdmissionCanceled;
            token.ThrowIfCancellationRequested();
            // If create throws, a child may exist or may not, so the hold is CreateUncertain
            // rather than JournalUncertain.
            dangerous = ConsoleOwnerGameHold.CreateUncertain;
            var child = create();
            if (child is null)
            {
                throw new InvalidDataException(
                    "Suspended child acknowledgment absent.");
            }
            checkpoint?.Invoke(ConsoleOwnerGameLaunchStep.ChildCreated);
            dangerous = ConsoleOwnerGameHold.ChildIdentityUnavailable;
            var recordedChild = child.RecordIdentity();
            dangerous = ConsoleOwnerGameHold.JournalUncertain;
            // The advance is keyed to the revision just checked (1 here). A false result is
            // refused rather than retried.
            if (!journal.TryAdvance(
                    prepared.Binding,
                    prepared.Revision,
                    ConsoleOwnerGamePhase.ChildRecorded,
                    recordedChild,
                    ConsoleOwnerGameHold.None))
            {
                throw new InvalidDataException(
                    "Suspended child receipt CAS unavailable.");
            }
            // The reread must show revision 2, the recorded child identity and no hold, or
            // RequireReceipt throws.
            var childRecorded = journal.Read(prepared.Binding);
            RequireReceipt(
                childRecorded,
                prepared,
                ConsoleOwnerGamePhase.ChildRecorded,
                recordedChild);
            checkpoint?.Invoke(ConsoleOwnerGameLaunchStep.ChildRecorded);
            dangerous = ConsoleOwnerGameHold.AdmissionCanceled;
            token.ThrowIfCancellationRequested();
            // From here until the resume, a failure is held as ChildIdentityUnavailable, because
            // the recorded child may no longer match the suspended process.
            dangerous = ConsoleOwnerGameHold.ChildIdentityUnavailable;
            recheck();
            child.RecheckSuspendedIdentity();
            checkpoint?.Invoke(ConsoleOwnerGameLaunchStep.BeforeResumeIntent);
            dangerous = ConsoleOwnerGameHold.AdmissionCanceled;
            token.ThrowIfCancellationRequested();
            dangerous = ConsoleOwnerGameHold.JournalUncertain;
            if (!journal.TryAdvance(
                    prepared.Binding,
                    childRecorded.Revision,
                    ConsoleOwnerGamePhase.ResumeIntent,
                    null,
                    ConsoleOwnerGameHold.None))
            {
                throw new InvalidDataException(
                    "Durable resume intent CAS unavailable.");
            }
            var resumeIntent = journal.Read(prepared.Binding);
            RequireReceipt(
                resumeIntent,
                prepared,
                ConsoleOwnerGamePhase.ResumeIntent,
                recordedChild);
            checkpoint?.Invoke(ConsoleOwnerGameLaunchStep.ResumeIntent);
            dangerous = ConsoleOwnerGameHold.AdmissionCanceled;
            token.ThrowIfCancellationRequested();
            dangerous = ConsoleOwnerGameHold.ChildIdentityUnavailable;
            recheck();
            child.RecheckSuspendedIdentity();
            checkpoint?.Invoke(ConsoleOwnerGameLaunchStep.BeforeResume);
            dangerous = ConsoleOwnerGameHold.AdmissionCanceled;
            token.ThrowIfCancellationRequested();
            // If ResumeOnce throws, the child may already be running, so the hold is
            // ResumeUncertain.
            dangerous = ConsoleOwnerGameHold.ResumeUncertain;
            child.ResumeOnce();
            checkpoint?.Invoke(ConsoleOwnerGameLaunchStep.Resumed);
            // The child is resumed, so a failure to record Running leaves the journal, not the
            // child, in doubt.
            dangerous = ConsoleOwnerGameHold.JournalUncertain;
            if (!journal.TryAdvance(
                    prepared.Binding,
                    resumeIntent.Revision,
                    ConsoleOwnerGamePhase.Running,
                    null,
                    ConsoleOwnerGameHold.None))
            {
                throw new InvalidDataException(
                    "Game running acknowledgment CAS unavailable.");
            }
            var running = journal.Read(prepared.Binding);
            RequireReceipt(
                running,
                prepared,
                ConsoleOwnerGamePhase.Running,
                recordedChild);
            checkpoint?.Invoke(ConsoleOwnerGameLaunchStep.Running);
            return running;
        }
        catch
        {
            try
            {
                // The Held transition is written only when the current entry still belongs to this
                // launch. Binding, owner, run, plan and protected fields must match, and phase and
                // revision are not compared, so Held lands on whatever revision is current.
                var current = journal.Read(prepared.Binding);
                if (current.Binding == prepared.Binding
                    && current.Owner == prepared.Owner
                    && current.RunId == prepared.RunId
                    && current.PlanId == prepared.PlanId
                    && current.ProtectedLaunchPlan == prepared.ProtectedLaunchPlan
                    && current.ProtectedSessionKey == prepared.ProtectedSessionKey)
                {
                    journal.TryAdvance(
                        prepared.Binding,
                        current.Revision,
                        ConsoleOwnerGamePhase.Held,
                        null,
                        dangerous);
                }
            }
            catch (Exception)
            {
            }
            throw;
        }
    }

    /// <summary>
    /// The reread must match the prepared receipt field for field, have the expected phase and
    /// child, carry no hold, and sit at the phase's fixed revision. For example, ChildRecorded must
    /// be revision 2 with the recorded child. Phases outside the launch path expect revision 0.
    /// </summary>
    private static void RequireReceipt(
        ConsoleOwnerGameReceipt actual,
        ConsoleOwnerGameReceipt prepared,
        ConsoleOwnerGamePhase phase,
        ConsoleOwnerGameChild? child)
    {
        ConsoleOwnerGameContract.Validate(actual);
        if (actual.Binding != prepared.Binding
            || actual.Owner != prepared.Owner
            || actual.RunId != prepared.RunId
            || actual.PlanId != prepared.PlanId
            || actual.ProtectedLaunchPlan != prepared.ProtectedLaunchPlan
            || actual.ProtectedSessionKey != prepared.ProtectedSessionKey
            || actual.Phase != phase
            || actual.Child != child
            || actual.Hold != ConsoleOwnerGameHold.None
            || actual.Revision != phase switch
            {
                ConsoleOwnerGamePhase.Prepared => 1,
                ConsoleOwnerGamePhase.ChildRecorded => 2,
                ConsoleOwnerGamePhase.ResumeIntent => 3,
                ConsoleOwnerGamePhase.Running => 4,
                _ => 0
            })
        {
            throw new InvalidDataException("Exact game journal transition acknowledgment differs.");
        }
    }

    /// <summary>
    /// Checks the lifetime's initial admission against the plan and journal, writes the Prepared
    /// entry, then runs ExecutePrepared with lifetime hooks.
    /// </summary>
    internal static ConsoleOwnerGameReceipt Launch(
        ConsoleOwnerGameOwnerLifetime lifetime,
        ConsoleOwnerGameOwnerLifetime.InitialAdmission exactInitial,
        ConsoleOwnerFrozenLaunchPlan plan,
        ConsoleOwnerGameSessionStore journal,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(lifetime);
        ArgumentNullException.ThrowIfNull(exactInitial);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(journal);
        token.ThrowIfCancellationRequested();
        lifetime.RequireLaunchPreparation(exactInitial, plan, journal);
        // The snapshot is a private copy of the plan. It is zeroed in the finally block whether
        // TryPrepare succeeds, fails or throws.
        var snapshot = plan.CopyPrivateSnapshot();
        try
        {
            // A false result means the journal would not take a new Prepared entry for this
            // binding, and nothing is launched.
            if (!journal.TryPrepare(
                    plan.Binding,
                    plan.Owner,
                    plan.RunId,
                    plan.PlanId,
                    snapshot))
            {
                throw new InvalidDataException(
                    "Game launch session already retained or busy.");
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(snapshot);
        }
        // ExecutePrepared is given the prepared receipt that the lifetime read and retained. Its
        // create step goes through the lifetime, so the suspended child is retained there too.
        return ExecutePrepared(
            lifetime.ReadAndRetainPrepared(exactInitial, plan, journal),
            journal,
            () => lifetime.CreateAndRetainSuspended(exactInitial, plan, journal),
            plan.Recheck,
            token,
            step =>
            {
                // The lifetime confirms the admission and plan again after the child is recorded,
                // before resume intent is written.
                if (step == ConsoleOwnerGameLaunchStep.BeforeResumeIntent)
                {
                    lifetime.RequireBeforeResumeIntent(exactInitial, plan);
                }
                if (step == ConsoleOwnerGameLaunchStep.BeforeResume)
                {
                    // Output drains start before the child is resumed, so they are already running
                    // when ResumeOnce runs.
                    lifetime.BeginRetainedOutputDrains(exactInitial, plan);
                }
            });
    }
}
