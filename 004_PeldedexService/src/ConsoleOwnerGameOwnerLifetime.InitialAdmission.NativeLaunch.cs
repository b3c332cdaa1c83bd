/*
 * Runs the single native launch of the retained plan and, later, the single retirement of the
 * owner's resources. LaunchRetainedOnce claims launchAttempted, creates the session journal and
 * passes control to ConsoleOwnerGameLaunchTransaction.Launch. The Require, Read and Create methods
 * below each take the same exact initial admission, plan and journal references, and each reads
 * the journal phase (Prepared, ChildRecorded or ResumeIntent) before and after it consults the
 * console configuration admission. The shared markers launchAttempted, originalPrepared,
 * createInvoked, retainedChild and retainedCommand are set in that order, and checking them
 * refuses any replayed step. Any failure sets failed, after which RequireAuthenticated refuses
 * every further call. TryCompleteRetainedOwnerResourcesOnceAsync then moves a D ticket through
 * ordered steps and issues the normal exit permit.
 */
using System.IO.Pipes;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace Peldedex.Service;

internal sealed partial class ConsoleOwnerGameOwnerLifetime
{
    /// <summary>
    /// Returns the receipt that the launch transaction produced and keeps the running command, so
    /// later serving and D checks can compare against these same instances.
    /// </summary>
    internal ConsoleOwnerGameReceipt LaunchRetainedOnce(InitialAdmission exactInitial, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(exactInitial);
        exactInitial.RequireLifetime(this);
        // The slot is claimed before any other check, so a second call throws even when the first
        // call failed early. Nothing ever resets launchAttempted to 0.
        if (Interlocked.CompareExchange(ref launchAttempted, 1, 0) != 0)
            throw new InvalidOperationException("Original owner launch cannot be replayed.");
        try
        {
            RequireAuthenticated();
            token.ThrowIfCancellationRequested();
            // retainedPlan is assigned only in AdmitAndRetainOfficialPlanAsync, after the plan has
            // been admitted. If it is null here, plan admission never completed.
            var plan = retainedPlan ?? throw new InvalidDataException("Exact retained official plan absent.");
            // The token is stored so that RequireOriginalLaunchClock, which the per-step checks
            // call, observes cancellation of this launch. Before this line launchToken is the
            // default token, which is never cancelled.
            launchToken = token;
            // RequireLaunchReferences needs a non-null retainedJournal, so every per-step check
            // passes only after this assignment.
            retainedJournal = new ConsoleOwnerGameSessionStore(paths);
            var prepared = ConsoleOwnerGameLaunchTransaction.Launch(this, exactInitial, plan,
                retainedJournal, token);
            // retainedChild is assigned only in CreateAndRetainSuspended. AdmitRunning receives
            // that same child instance together with the journal and the admission proof.
            retainedCommand = ConsoleOwnerGameCommand.AdmitRunning(plan,
                retainedChild!, retainedJournal, exactInitial);
            return prepared;
        }
        catch { TryHoldOwnLaunch(); failed = true; throw; }
    }
    /// <summary>
    /// Succeeds only while the launch sits between journal creation and the first journal read:
    /// nothing has been read, no child has been created and no command has been admitted. The
    /// configuration admission and the bootstrap clock must also still hold.
    /// </summary>
    internal void RequireLaunchPreparation(InitialAdmission exactInitial,
        ConsoleOwnerFrozenLaunchPlan exactPlan, ConsoleOwnerGameSessionStore exactJournal)
    {
        RequireLaunchReferences(exactInitial, exactPlan, exactJournal);
        if (createInvoked != 0 || originalPrepared != null || retainedChild != null ||
            retainedCommand != null)
            throw new InvalidOperationException("Original launch preparation already advanced.");
        (consoleLaunchAdmission ?? throw new InvalidDataException("Retained configuration absent."))
            .RequireBeforeJournalPreparation(exactInitial, paths, binding);
        RequireOriginalLaunchClock();
    }
    /// <summary>
    /// Reads the journal once and keeps the receipt as originalPrepared. ReadOwnPhase compares
    /// every later journal read against this receipt, and TryHoldOwnLaunch compares its protected
    /// fields against it.
    /// </summary>
    internal ConsoleOwnerGameReceipt ReadAndRetainPrepared(InitialAdmission exactInitial,
        ConsoleOwnerFrozenLaunchPlan exactPlan, ConsoleOwnerGameSessionStore exactJournal)
    {
        RequireLaunchReferences(exactInitial, exactPlan, exactJournal);
        if (originalPrepared != null || createInvoked != 0 || retainedChild != null)
            throw new InvalidOperationException("Original prepared read cannot be replayed.");
        // The receipt is stored before the policy check. If RequirePrepared throws,
        // originalPrepared stays set, so the guard above refuses any retry of the read.
        var prepared = originalPrepared = exactJournal.Read(binding);
        ConsoleOwnerGameLaunchAdmissionPolicy.RequirePrepared(prepared, binding, exactPlan.Owner,
            exactPlan.RunId, exactPlan.PlanId);
        RequireOriginalLaunchClock();
        return prepared;
    }
    /// <summary>
    /// ReadOwnPhase needs originalPrepared, so this step works only after ReadAndRetainPrepared,
    /// and only while the journal still reads Prepared.
    /// </summary>
    internal WindowsConsoleOwnerChild CreateAndRetainSuspended(InitialAdmission exactInitial,
        ConsoleOwnerFrozenLaunchPlan exactPlan, ConsoleOwnerGameSessionStore exactJournal)
    {
        RequireLaunchReferences(exactInitial, exactPlan, exactJournal);
        ReadOwnPhase(ConsoleOwnerGamePhase.Prepared);
        // createInvoked becomes 1 before the native call and is never cleared. If CreateSuspended
        // throws, the creation state counts as uncertain and cannot be attempted again.
        if (Interlocked.CompareExchange(ref createInvoked, 1, 0) != 0)
            throw new InvalidOperationException("Native creation was already invoked or is uncertain.");
        return retainedChild = WindowsConsoleOwnerChild.CreateSuspended(exactPlan, this,
            exactInitial);
    }
    /// <summary>
    /// Holds in the window after createInvoked is set and before CreateSuspended returns: the flag
    /// is 1 but no child or command is stored yet.
    /// </summary>
    internal void RequirePendingNativeCreation(InitialAdmission exactInitial,
        ConsoleOwnerFrozenLaunchPlan exactPlan)
    {
        RequireLaunchReferences(exactInitial, exactPlan, retainedJournal);
        if (createInvoked != 1 || retainedChild != null || retainedCommand != null)
            throw new UnauthorizedAccessException("Original pending native creation differs.");
        ReadOwnPhase(ConsoleOwnerGamePhase.Prepared);
    }
    /// <summary>
    /// Journal phase and clock checks run both before and after the configuration admission's own
    /// pre-create check, so a change during that check is also caught. Any failure sets failed.
    /// </summary>
    internal void RequireBeforeNativeCreate(InitialAdmission exactInitial,
        ConsoleOwnerFrozenLaunchPlan exactPlan)
    {
        try
        {
            exactInitial.RequireLifetime(this); RequireOriginalLaunchClock();
            RequirePendingNativeCreation(exactInitial, exactPlan);
            consoleLaunchAdmission!.RequireBeforeNativeCreate(exactInitial, retainedJournal!,
                exactPlan);
            ReadOwnPhase(ConsoleOwnerGamePhase.Prepared); RequireOriginalLaunchClock();
        }
        catch { failed = true; throw; }
    }
    /// <summary>
    /// The child's recorded identity must match the journal in the ChildRecorded phase both before
    /// and after the configuration admission recheck.
    /// </summary>
    internal void RequireBeforeResumeIntent(InitialAdmission exactInitial,
        ConsoleOwnerFrozenLaunchPlan exactPlan)
    {
        try
        {
            exactInitial.RequireLifetime(this); RequireOriginalLaunchClock();
            RequireLaunchReferences(exactInitial, exactPlan, retainedJournal);
            var child = retainedChild ?? throw new InvalidDataException(
                "Retained actual suspended child absent.");
            ReadOwnPhase(ConsoleOwnerGamePhase.ChildRecorded, child.RecordIdentity());
            consoleLaunchAdmission!.RequireBeforeResumeIntent(exactInitial, retainedJournal!,
                exactPlan, child);
            ReadOwnPhase(ConsoleOwnerGamePhase.ChildRecorded, child.RecordIdentity());
            RequireOriginalLaunchClock();
        }
        catch { failed = true; throw; }
    }
    /// <summary>
    /// Output drains start only once the journal records ResumeIntent for this exact child. No
    /// failed marker is set here on error.
    /// </summary>
    internal void BeginRetainedOutputDrains(InitialAdmission exactInitial,
        ConsoleOwnerFrozenLaunchPlan exactPlan)
    {
        RequireLaunchReferences(exactInitial, exactPlan, retainedJournal);
        var child = retainedChild ?? throw new InvalidDataException(
            "Actual suspended child absent.");
        ReadOwnPhase(ConsoleOwnerGamePhase.ResumeIntent, child.RecordIdentity());
        child.BeginOfficialOutputDrains();
    }
    /// <summary>
    /// exactChild must be the very instance stored by CreateAndRetainSuspended, not just an equal
    /// one. The journal must read ResumeIntent for it around the configuration check.
    /// </summary>
    internal void RequireBeforeNativeResume(InitialAdmission exactInitial,
        ConsoleOwnerFrozenLaunchPlan exactPlan, WindowsConsoleOwnerChild exactChild)
    {
        try
        {
            exactInitial.RequireLifetime(this); RequireOriginalLaunchClock();
            RequireLaunchReferences(exactInitial, exactPlan, retainedJournal);
            if (!ReferenceEquals(exactChild, retainedChild))
                throw new UnauthorizedAccessException("Different native resume object.");
            ReadOwnPhase(ConsoleOwnerGamePhase.ResumeIntent, exactChild.RecordIdentity());
            consoleLaunchAdmission!.RequireBeforeNativeResume(exactInitial, retainedJournal!,
                exactPlan, exactChild);
            ReadOwnPhase(ConsoleOwnerGamePhase.ResumeIntent, exactChild.RecordIdentity());
            RequireOriginalLaunchClock();
        }
        catch { failed = true; throw; }
    }
    /// <summary>
    /// Returns null without changing any state when the command issues no ticket, so the serving
    /// loop can try again after the next connection. Once a ticket is issued the retirement is
    /// single-use.
    /// </summary>
    internal async Task<NormalOwnerExitPermit?> TryCompleteRetainedOwnerResourcesOnceAsync()
    {
        if (retainedD != null || dAttempted != 0)
            throw new InvalidOperationException("Owner retirement cannot be retried.");
        var command = retainedCommand ?? throw new InvalidDataException(
            "Actual retained command absent.");
        try
        {
            // A null ticket leaves retainedD and dAttempted untouched, so a later call can pass
            // the guard above.
            var ticket = await command.TryBeginRetainedDOnceAsync(this).ConfigureAwait(false);
            if (ticket == null) return null;
            // retainedD is set before dAttempted is claimed. RequireActualD, which the helpers
            // reached from the ticket steps call, needs both to match.
            retainedD = ticket;
            if (Interlocked.CompareExchange(ref dAttempted, 1, 0) != 0)
                throw new InvalidOperationException("Owner retirement already claimed.");
            ticket.RequireLifetime(this);
            // Retirement order is fixed: ticket begin, configuration, world store, bootstrap
            // secrets, bootstrap pipe, then plan. The ticket must report completion before a
            // permit is issued.
            ticket.BeginD(); consoleLaunchAdmission!.RetireForD(ticket);
            worldCreationStore!.RetireForD(ticket);
            ticket.BeginStep(ConsoleOwnerGameCommand.DStep.BootstrapSecrets);
            ConsoleOwnerGameBootstrapStore.Clear(body ?? throw new InvalidDataException(
                "Retained bootstrap body absent."));
            ticket.CompleteStep(ConsoleOwnerGameCommand.DStep.BootstrapSecrets);
            ticket.BeginStep(ConsoleOwnerGameCommand.DStep.BootstrapPipe);
            var admissionPipe = bootstrapPipe ?? throw new InvalidDataException(
                "Actual bootstrap pipe absent.");
            // The handle is taken before Dispose so that its closed state can be checked
            // afterwards. A handle that is still open after disposal counts as incomplete
            // retirement.
            var admissionHandle = admissionPipe.SafePipeHandle;
            admissionPipe.Dispose();
            if (!admissionHandle.IsClosed)
                throw new InvalidDataException("Managed bootstrap pipe retirement incomplete.");
            ticket.CompleteStep(ConsoleOwnerGameCommand.DStep.BootstrapPipe);
            retainedPlan!.RetireForD(ticket);
            ticket.RequireComplete();
            // Issue refuses when a permit is already stored. Assigning the field first lets
            // RequireRetained confirm that the stored permit is this one.
            var permit = normalExitPermit = NormalOwnerExitPermit.Issue(this, ticket);
            permit.RequireRetained(this);
            return permit;
        }
        catch { retainedD?.Refuse(); failed = true; throw; }
    }
    /// <summary>
    /// Cross-checks the whole running state as a unit: the bootstrap was consumed, launch and
    /// native create were each claimed once, every retained object is the exact instance passed in,
    /// and the plan's binding and owner match this lifetime. The owner generation's hash and
    /// executable image must also match the self lease and binding.
    /// </summary>
    internal void RequireDCommand(ConsoleOwnerGameCommand exactCommand,
        ConsoleOwnerFrozenLaunchPlan exactPlan, WindowsConsoleOwnerChild exactChild,
        ConsoleOwnerGameSessionStore exactJournal)
    {
        if (failed || !consumed || launchAttempted != 1 || createInvoked != 1 ||
            originalPrepared == null || !ReferenceEquals(retainedCommand, exactCommand) ||
            !ReferenceEquals(retainedPlan, exactPlan) || !ReferenceEquals(retainedChild, exactChild) ||
            !ReferenceEquals(retainedJournal, exactJournal) || consoleLaunchAdmission == null ||
            worldCreationStore == null || selfLease == null || ownerGeneration == null ||
            exactPlan.Binding != binding || exactPlan.Owner != selfLease.Identity ||
            ownerGeneration.GenerationSha256 != binding.NativeGenerationSha256 ||
            !ownerGeneration.Executable.Equals(selfLease.Identity.Image,
                StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Actual retained D owner resources differ.");
        // The self lease is rechecked last, after the reference comparisons, so the live process
        // identity is also confirmed.
        selfLease.Recheck();
    }
    /// <summary>
    /// The D ticket is accepted only after dAttempted was claimed and only when it is the very
    /// instance stored in retainedD.
    /// </summary>
    private void RequireActualD(ConsoleOwnerGameCommand.DTicket exact)
    {
        if (failed || dAttempted != 1 || !ReferenceEquals(retainedD, exact))
            throw new UnauthorizedAccessException(
                "Actual retained lifetime D ticket differs.");
    }
    /// <summary>
    /// The next four methods let D helpers confirm they act on this lifetime's own configuration,
    /// publication helper, world store and plan, each compared by reference after the ticket check.
    /// </summary>
    internal void RequireDConfiguration(ConsoleOwnerGameCommand.DTicket exact,
        TerrariaConsoleLaunchAdmission configuration)
    {
        RequireActualD(exact);
        if (!ReferenceEquals(consoleLaunchAdmission, configuration))
            throw new UnauthorizedAccessException("D configuration differs.");
    }
    internal void RequireDHelper(ConsoleOwnerGameCommand.DTicket exact,
        TerrariaConfigurationPublicationPin helper)
    {
        RequireActualD(exact);
        consoleLaunchAdmission!.RequireDHelperReference(helper);
    }
    internal void RequireDWorld(ConsoleOwnerGameCommand.DTicket exact,
        TerrariaWorldCreationAdmissionStore world)
    {
        RequireActualD(exact);
        if (!ReferenceEquals(worldCreationStore, world))
            throw new UnauthorizedAccessException("D world store differs.");
    }
    internal void RequireDPlan(ConsoleOwnerGameCommand.DTicket exact,
        ConsoleOwnerFrozenLaunchPlan plan)
    {
        RequireActualD(exact);
        if (!ReferenceEquals(retainedPlan, plan))
            throw new UnauthorizedAccessException("D plan differs.");
    }
    /// <summary>
    /// The journal parameter is nullable because callers pass retainedJournal itself. A null value
    /// always fails, since retainedJournal must be non-null for the check to pass.
    /// </summary>
    private void RequireLaunchReferences(InitialAdmission exactInitial,
        ConsoleOwnerFrozenLaunchPlan exactPlan, ConsoleOwnerGameSessionStore? exactJournal)
    {
        exactInitial.RequireLifetime(this); RequireAuthenticated();
        if (launchAttempted != 1 || retainedPlan == null || retainedJournal == null ||
            !ReferenceEquals(retainedPlan, exactPlan) || !ReferenceEquals(retainedJournal, exactJournal) ||
            exactPlan.Binding != binding || exactPlan.Owner != selfLease!.Identity ||
            consoleLaunchAdmission == null)
            throw new UnauthorizedAccessException("Exact retained owner launch resources differ.");
        // The plan's own recheck runs only after every reference has matched.
        exactPlan.Recheck();
    }
    /// <summary>
    /// Calls clock.Remaining before and after the bootstrap and history checks, discarding its
    /// result, so the remaining-time check runs on both sides of the slower work. Cancellation of
    /// the launch token is checked last.
    /// </summary>
    private void RequireOriginalLaunchClock()
    {
        RequireAuthenticated();
        clock!.Remaining(ConsoleOwnerStatusClock.Now());
        bootstrap.RequireUnchanged(body!, ConsoleOwnerStatusClock.Now());
        RequireRetainedPreparationHistory();
        clock.Remaining(ConsoleOwnerStatusClock.Now());
        launchToken.ThrowIfCancellationRequested();
    }
    /// <summary>
    /// A missing history means there is nothing to recheck. A history with no stored initial
    /// admission throws the history policy's invalid error.
    /// </summary>
    private void RequireRetainedPreparationHistory()
    {
        if (body?.PreparationHistory == null) return;
        (initialAdmission ?? throw ConsoleOwnerPreparationHistoryPolicy.Invalid())
            .RequireHistoricalMetadata();
    }
    /// <summary>
    /// Each call reads the journal afresh and compares it with originalPrepared, the expected phase
    /// and, when given, the child identity. The receipt is returned but the callers in this file
    /// discard it.
    /// </summary>
    private ConsoleOwnerGameReceipt ReadOwnPhase(ConsoleOwnerGamePhase phase,
        ConsoleOwnerGameChild? exactChild = null)
    {
        if (retainedJournal == null || originalPrepared == null)
            throw new InvalidDataException("Actual prepared journal absent.");
        var receipt = retainedJournal.Read(binding);
        ConsoleOwnerGameLaunchAdmissionPolicy.RequirePhase(receipt, originalPrepared, phase,
            exactChild);
        return receipt;
    }
    /// <summary>
    /// Best effort: moves only this launch's own record to Held. It returns without a write when
    /// the receipt belongs to another binding, owner, run or plan, is already Held, or differs in
    /// protected plan or session key from the original.
    /// </summary>
    private void TryHoldOwnLaunch()
    {
        try
        {
            if (retainedJournal == null || retainedPlan == null) return;
            var receipt = retainedJournal.Read(binding);
            ConsoleOwnerGameContract.Validate(receipt);
            if (receipt.Binding != binding || receipt.Owner != retainedPlan.Owner ||
                receipt.RunId != retainedPlan.RunId || receipt.PlanId != retainedPlan.PlanId ||
                receipt.Phase == ConsoleOwnerGamePhase.Held ||
                (originalPrepared != null && (receipt.ProtectedLaunchPlan != originalPrepared.ProtectedLaunchPlan ||
                    receipt.ProtectedSessionKey != originalPrepared.ProtectedSessionKey))) return;
            // Passes the revision just read together with the JournalUncertain reason.
            retainedJournal.TryAdvance(binding, receipt.Revision, ConsoleOwnerGamePhase.Held,
                holdReason: ConsoleOwnerGameHold.JournalUncertain);
        }
        catch { }
    }
}
