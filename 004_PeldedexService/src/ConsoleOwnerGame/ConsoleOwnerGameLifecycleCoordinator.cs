/*
 * Coordinates the start, status, stop and restart of console-owned game runs, one profile slot per
 * profile id. Each slot holds the current RunContext, and every run ever begun is kept in a
 * bounded list. Each entry point resolves the selected profile and holds the slot's semaphore only
 * long enough to inspect or install work; it then awaits a shared start, status or stop task
 * outside the gate, so concurrent callers join the same work. The background start and stop tasks
 * run on CancellationToken.None and take the gate again only to commit the runtime-state file,
 * after checking through RequireCurrent that their context is still current and not held. Any
 * fault marks the context Held, after which start, stop and restart refuse it instead of cleaning
 * up. A restart stops the run and then starts a new context that keeps the stopped one as Prior,
 * so the next owner is reserved from the prior issuer.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

using Peldedex.Core.Runtime;
using Peldedex.Core.Updates;
using Peldedex.Service.ConsoleOwner;
using Peldedex.Service.Hosting;
using Peldedex.Service.Packages;

namespace Peldedex.Service.ConsoleOwnerGame;

/// <summary>
/// Process-lifetime coordinator of real console-owned run generations.
/// </summary>
internal sealed class ConsoleOwnerGameLifecycleCoordinator
{
    private readonly PeldedexPaths paths;
    private readonly ServerProfileStore profiles;
    private readonly ServerRuntimeStateStore runtime;
    private readonly GameAdapterRepositoryV2ActivationCoordinator activation;
    private readonly HttpsZipBinaryPublicationCoordinator installation;
    private readonly Backups.SavePublicationRecoveryState recovery;
    private readonly PeldedexUpdateEndpoint? endpoint;
    private readonly ILogger<ConsoleOwnerGameLifecycleCoordinator> logger;
    /// <summary>
    /// Caps both the number of profile slots and the number of retained run contexts; once either
    /// reaches 32, GetSlot or BeginStart throws the held error.
    /// </summary>
    internal const int MaximumRetainedRuns = 32;
    /// <summary>
    /// Guards the slot dictionary, the retained list and the assignment of a slot's Current, so
    /// RequireCurrent sees all three consistently.
    /// </summary>
    private readonly object registryGate = new();
    private readonly Dictionary<Guid, ProfileSlot> slots = new();
    /// <summary>
    /// Every RunContext begun through BeginStart, including those replaced as Current;
    /// RequireCurrent demands membership.
    /// </summary>
    private readonly List<RunContext> retained = new();

    public ConsoleOwnerGameLifecycleCoordinator(
        PeldedexPaths paths,
        ServerProfileStore profiles,
        ServerRuntimeStateStore runtime,
        GameAdapterRepositoryV2ActivationCoordinator activation,
        HttpsZipBinaryPublicationCoordinator installation,
        Backups.SavePublicationRecoveryState recovery,
        PeldedexUpdateEndpoint? endpoint,
        ILogger<ConsoleOwnerGameLifecycleCoordinator> logger)
    {
        this.paths = paths;
        this.profiles = profiles;
        this.runtime = runtime; this.activation = activation; this.installation = installation; this.recovery = recovery;
        this.endpoint = endpoint;
        this.logger = logger;
    }

    /// <summary>
    /// Outcome depends on the slot's current context. A held context throws. A stopped and archived
    /// context chains a new start. A context that is stopping throws. A successful start answers
    /// with a fresh status probe. A start still running is joined. With no context, a first start
    /// is admitted only after the endpoint, hold-guard, recovery and startup-evidence checks.
    /// </summary>
    internal async Task<ServerStatus> StartAsync(Guid profileId, CancellationToken token)
    {
        var selected = await ResolveSelectedAsync(profileId, token).ConfigureAwait(false);
        var slot = GetSlot(profileId);
        Task<ServerStatus> start;
        await slot.Gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var context = slot.Current;
            if (context != null)
            {
                if (context.Held) throw Held();
                // The profile must serialize to exactly the bytes captured when this run began;
                // any edit to the profile since then holds the lifecycle.
                RequireSnapshot(selected.Profile, context.ProfileSnapshot);
                if (context.ArchiveGrant != null)
                {
                    // A context carrying an archive grant has finished a stop, so a new generation
                    // is begun with it as Prior instead of being treated as running.
                    start = BeginStart(slot, selected, context);
                }
                else
                {
                    if (context.Stop != null) throw Held();
                    // A completed start's own result would be stale, so a new status probe is
                    // issued; a faulted start never reaches here because its catch marks the
                    // context Held first.
                    if (context.StartTask is { IsCompletedSuccessfully: true })
                        start = BeginStatus(context);
                    else
                        start = context.StartTask ?? throw Held();
                }
            }
            else
            {
                RequireFirstStartEndpoint();
                new ConsoleOwnerGameProfileHoldGuard(paths).RequireExternalMutation(selected, token);
                recovery.EnsureAvailable(profileId);
                ConsoleOwnerGameOwnerLifetime.RequireRuntimeStartupEvidence(paths, profileId);
                start = BeginStart(slot, selected, null);
            }
        }
        finally { slot.Gate.Release(); }
        // The token cancels only this caller's wait; the shared start task runs on
        // CancellationToken.None and continues for the other callers.
        return await start.WaitAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns an immediate projection whenever one can be produced without the owner. For a held
    /// run, the held projection. For an archived run, the stored Stopped runtime. For a stop in
    /// progress, Pending(true). For a start that has not recorded its first status, Pending(false).
    /// Only a started, unstopped run issues a live status probe.
    /// </summary>
    internal async Task<ServerStatus> GetStatusAsync(Guid profileId, CancellationToken token)
    {
        var selected = await ResolveSelectedAsync(profileId, token).ConfigureAwait(false);
        var slot = GetSlot(profileId);
        Task<ServerStatus>? observeTask = null;
        ServerStatus? projection = null;
        await slot.Gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var context = slot.Current;
            if (context == null)
            {
                // With no run in this process, the runtime file must show Stopped; an absent file
                // counts as Stopped. The hold guard is checked on both sides of the read.
                new ConsoleOwnerGameProfileHoldGuard(paths).RequireExternalMutation(selected, token);
                ConsoleOwnerGameOwnerLifetime.RequireRuntimeStartupEvidence(paths, profileId);
                projection = ReadRuntime(profileId) ?? ServerStatus.Stopped(profileId);
                ConsoleOwnerStartupRuntimePolicy.RequireStopped(profileId, projection);
                new ConsoleOwnerGameProfileHoldGuard(paths).RequireExternalMutation(selected, token);
            }
            else
            {
                RequireSnapshot(selected.Profile, context.ProfileSnapshot);
                if (context.Held) projection = ConsoleOwnerGameLifecycleProjection.Held(profileId, context.Runtime);
                else if (context.ArchiveGrant != null)
                {
                    context.ArchiveGrant.RequireRetainedForStopped(context.Issuer ?? throw Held());
                    projection = context.Runtime is { State: ServerState.Stopped } ? context.Runtime : throw Held();
                }
                else if (context.Stop != null) projection = ConsoleOwnerGameLifecycleProjection.Pending(profileId, true, context.Runtime);
                else if (context.Initial == null) projection = ConsoleOwnerGameLifecycleProjection.Pending(profileId, false, context.Runtime);
                else observeTask = BeginStatus(context);
            }
        }
        finally { slot.Gate.Release(); }
        // Exactly one of projection or observeTask is set by the branches above; the probe is
        // awaited outside the gate.
        return projection ?? await (observeTask ?? throw Held()).WaitAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Requires a run that reached its first status and has an issuer. An archived run returns its
    /// stored Stopped status again, which makes repeated stops idempotent. Otherwise one
    /// StopAttempt is created and its task is shared by every concurrent stop call.
    /// </summary>
    internal async Task<ServerStatus> StopAsync(Guid profileId, CancellationToken token)
    {
        var selected = await ResolveSelectedAsync(profileId, token).ConfigureAwait(false);
        var slot = GetSlot(profileId);
        Task<ServerStatus> task;
        await slot.Gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var context = slot.Current ?? throw Held();
            RequireSnapshot(selected.Profile, context.ProfileSnapshot);
            // Initial is set only after the first owned status validates, so a start still in
            // progress cannot be stopped.
            if (context.Held || context.Initial == null || context.Issuer == null) throw Held();
            if (context.ArchiveGrant != null)
            {
                context.ArchiveGrant.RequireRetainedForStopped(context.Issuer);
                var existingArchiveStatus = context.Runtime ?? throw Held();
                if (existingArchiveStatus.State != ServerState.Stopped) throw Held();
                return existingArchiveStatus;
            }
            if (context.Stop == null)
            {
                // The attempt is stored before its task is created, so a second caller entering
                // the gate finds it and joins rather than starting another stop.
                context.Stop = new StopAttempt(context);
                context.Stop.Task = StopRetainedAsync(context.Stop);
                ObserveRetainedFailureAsync(context.Stop.Task);
            }
            task = context.Stop.Task ?? throw Held();
        }
        finally { slot.Gate.Release(); }
        return await task.WaitAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Captures the current context, stops it through StopAsync (which takes and releases the gate
    /// itself), then checks under the gate again that the same context is still current, not held,
    /// and archived before chaining a new start from it.
    /// </summary>
    internal async Task<ServerStatus> RestartAsync(Guid profileId, CancellationToken token)
    {
        var selected = await ResolveSelectedAsync(profileId, token).ConfigureAwait(false);
        var slot = GetSlot(profileId);
        RunContext original;
        await slot.Gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            original = slot.Current ?? throw Held();
            RequireSnapshot(selected.Profile, original.ProfileSnapshot);
        }
        finally { slot.Gate.Release(); }
        await StopAsync(profileId, token).ConfigureAwait(false);
        Task<ServerStatus> task;
        await slot.Gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            // Another caller may have replaced or held the slot's context while the gate was
            // released for the stop; RequireCurrent rejects that case.
            RequireCurrent(original);
            if (original.Held || original.ArchiveGrant == null) throw Held();
            original.ArchiveGrant.RequireRetainedForStopped(original.Issuer ?? throw Held());
            task = BeginStart(slot, selected, original);
        }
        finally { slot.Gate.Release(); }
        return await task.WaitAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Completes only when the profile is provably stopped. With a context, the stop must have
    /// finished successfully, the recorded runtime must be Stopped with desired state Stopped, and
    /// the published stopped seal must hold. Without a context, the runtime file must be absent or
    /// exactly Stopped and no external hold may exist.
    /// </summary>
    internal async Task RequireSafeToLeaveOriginalServiceAsync(Guid profileId, CancellationToken token)
    {
        var selected = await ResolveSelectedAsync(profileId, token).ConfigureAwait(false);
        var slot = GetSlot(profileId);
        await slot.Gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var context = slot.Current;
            if (context != null)
            {
                RequireCurrent(context);
                RequireSnapshot(selected.Profile, context.ProfileSnapshot);
                var issuer = context.Issuer ?? throw Held();
                var archive = context.ArchiveGrant ?? throw Held();
                var stopTask = context.Stop?.Task;
                if (stopTask is not { IsCompletedSuccessfully: true } ||
                    context.Runtime is not { State: ServerState.Stopped, DesiredState: DesiredServerState.Stopped })
                    throw Held();
                // The seal is checked before and after reading the runtime file, so a seal that
                // lapses during the read is still caught.
                archive.RequirePublishedStoppedSealForLeave(issuer);
                RequireExactStoppedRuntime(profileId, ReadRuntime(profileId) ?? throw Held());
                archive.RequirePublishedStoppedSealForLeave(issuer);
                return;
            }
            new ConsoleOwnerGameProfileHoldGuard(paths).RequireExternalMutation(selected, token);
            ConsoleOwnerGameOwnerLifetime.RequireRuntimeStartupEvidence(paths, profileId);
            RequireExactStoppedRuntime(profileId, ReadRuntime(profileId) ?? ServerStatus.Stopped(profileId));
            new ConsoleOwnerGameProfileHoldGuard(paths).RequireExternalMutation(selected, token);
        }
        finally { slot.Gate.Release(); }
    }

    /// <summary>
    /// The endpoint is optional in the constructor; only a first start without a Prior needs it,
    /// and chained restarts never call this.
    /// </summary>
    private PeldedexUpdateEndpoint RequireFirstStartEndpoint() =>
        endpoint ?? throw new InvalidOperationException(
            "The official Native update endpoint is unavailable. Console-owner startup was not admitted; existing ownership and data were preserved.");

    /// <summary>
    /// Adds a strict check on top of the startup policy: both the observed state and the desired
    /// state must be Stopped.
    /// </summary>
    private static void RequireExactStoppedRuntime(Guid id, ServerStatus status)
    {
        ConsoleOwnerStartupRuntimePolicy.RequireStopped(id, status);
        if (status.State != ServerState.Stopped || status.DesiredState != DesiredServerState.Stopped) throw Held();
    }

    /// <summary>
    /// External changes to a profile are allowed only while this process holds no run context for
    /// it and the hold guard passes.
    /// </summary>
    internal async Task RequireExternalMutationAsync(Guid profileId, CancellationToken token)
    {
        var selected = await ResolveSelectedAsync(profileId, token).ConfigureAwait(false);
        var slot = GetSlot(profileId);
        await slot.Gate.WaitAsync(token).ConfigureAwait(false);
        try { if (slot.Current != null) throw Held(); new ConsoleOwnerGameProfileHoldGuard(paths).RequireExternalMutation(selected, token); }
        finally { slot.Gate.Release(); }
    }

    /// <summary>
    /// Slots are created lazily and are not removed by this class. With 32 profiles already
    /// slotted, a known id still returns its slot, but a new id throws.
    /// </summary>
    private ProfileSlot GetSlot(Guid profileId)
    {
        lock (registryGate)
        {
            if (slots.TryGetValue(profileId, out var existing)) return existing;
            if (slots.Count >= MaximumRetainedRuns) throw Held();
            var created = new ProfileSlot(profileId);
            slots.Add(profileId, created);
            return created;
        }
    }

    /// <summary>
    /// Called with the slot gate held. Serializes the profile as the run's snapshot and refuses
    /// snapshots over 16384 bytes, zeroing the buffer on refusal. The new context is installed as
    /// Current and retained in one registryGate section, replacing any prior context. Only after
    /// that is the background start begun.
    /// </summary>
    private Task<ServerStatus> BeginStart(
        ProfileSlot slot,
        GameAdapters.ResolvedGameAdapterRuntimeProfile selected,
        RunContext? prior)
    {
        var snapshot = ConsoleOwnerJson.Write(selected.Profile);
        if (snapshot.Length > 16384) { System.Security.Cryptography.CryptographicOperations.ZeroMemory(snapshot); throw Held(); }
        var context = new RunContext(slot, snapshot, prior);
        lock (registryGate)
        {
            if (retained.Count >= MaximumRetainedRuns) { System.Security.Cryptography.CryptographicOperations.ZeroMemory(snapshot); throw Held(); }
            retained.Add(context);
            slot.Current = context;
        }
        context.StartTask = StartRetainedAsync(context);
        // Attaches an observer so a faulted start task is not left unobserved while callers await
        // the same task.
        ObserveRetainedFailureAsync(context.StartTask);
        return context.StartTask;
    }

    /// <summary>
    /// Tracks the last step reached in phase for the failure diagnostic. Re-resolves the profile
    /// and repeats the snapshot check, then verifies the installed payload and prerequisites. It
    /// then either reserves the next owner from the Prior issuer or, for a first start, acquires
    /// the native generation and reserves and publishes a new issuer. It then authenticates, opens
    /// the operational client, validates the first status, and finally commits Running to the
    /// runtime file under the slot gate.
    /// </summary>
    private async Task<ServerStatus> StartRetainedAsync(RunContext context)
    {
        var phase = RetainedStartPhase.Selection;
        try
        {
            var selected = await ResolveSelectedAsync(context.Slot.Id, CancellationToken.None).ConfigureAwait(false);
            RequireSnapshot(selected.Profile, context.ProfileSnapshot);
            recovery.EnsureAvailable(context.Slot.Id);
            phase = RetainedStartPhase.InstalledPayload;
            await installation.VerifyInstalledForLaunchAsync(selected.Profile, CancellationToken.None).ConfigureAwait(false);
            phase = RetainedStartPhase.Prerequisites;
            var prerequisites = new GameAdapters.GameAdapterV2PrerequisiteEvaluator(paths).Evaluate(selected, CancellationToken.None);
            if (!prerequisites.IsSatisfied) throw Held();
            if (context.Prior != null)
            {
                RequireSnapshot(selected.Profile, context.Prior.ProfileSnapshot);
                // Only archived contexts are passed as Prior (from StartAsync or RestartAsync), so
                // the grant is present here; it must still be retained for the stopped issuer.
                context.Prior.ArchiveGrant!.RequireRetainedForStopped(context.Prior.Issuer ?? throw Held());
                phase = RetainedStartPhase.ReserveNext;
                context.Issuer = await context.Prior.Issuer.ReserveNextOwnerOnceAsync(activation, CancellationToken.None).ConfigureAwait(false);
                context.Binding = context.Issuer.Selection;
            }
            else
            {
                // The hold guard runs again before and after native acquisition because
                // acquisition can take time, during which an external hold may appear.
                new ConsoleOwnerGameProfileHoldGuard(paths).RequireExternalMutation(selected, CancellationToken.None);
                var firstStartEndpoint = RequireFirstStartEndpoint();
                context.Acquisition = new ConsoleOwnerCurrentNativeAcquisition(paths, firstStartEndpoint);
                phase = RetainedStartPhase.AcquireNative;
                var generation = context.Generation =
                    await context.Acquisition.OpenOrAcquireCurrentAsync(CancellationToken.None).ConfigureAwait(false);
                new ConsoleOwnerGameProfileHoldGuard(paths).RequireExternalMutation(selected, CancellationToken.None);
                // Last common predicate before durable first-start binding and activation.
                ConsoleOwnerGameOwnerLifetime.RequireRuntimeStartupEvidence(paths, context.Slot.Id);
                var binding = context.Binding = CreateBinding(selected, generation);
                phase = RetainedStartPhase.ReserveFirst;
                context.Issuer = await ConsoleOwnerGameBootstrapIssuer.ReserveAndPublishAsync(
                    paths, binding, activation, firstStartEndpoint, CancellationToken.None).ConfigureAwait(false);
            }
            var issuer = context.Issuer ?? throw Held();
            phase = RetainedStartPhase.OwnerAuthentication;
            await issuer.StartOwnerAndAuthenticateAsync(CancellationToken.None).ConfigureAwait(false);
            phase = RetainedStartPhase.OperationalOpen;
            await issuer.OpenAndRetainOperationalClientOnceAsync(CancellationToken.None).ConfigureAwait(false);
            phase = RetainedStartPhase.FirstStatus;
            var initial = await issuer.GetGameStatusAsync(CancellationToken.None).ConfigureAwait(false);
            phase = RetainedStartPhase.StatusValidation;
            ConsoleOwnerGameLifecycleProjection.RequireOwned(context.Binding, initial, null);
            // A first status that already reports a stop or resource retirement does not describe
            // a freshly running owner, so the start is held.
            if (initial.Stop != null || initial.Resources != null) throw Held();
            phase = RetainedStartPhase.LiveChild;
            RequireActualLiveChild(context.Binding, initial);
            // Setting Initial is what lets StopAsync proceed and switches GetStatusAsync from
            // Pending to live probes.
            context.Initial = initial;
            context.Last = initial;
            var running = ConsoleOwnerGameLifecycleProjection.Running(context.Binding, initial);
            phase = RetainedStartPhase.RuntimeGate;
            await context.Slot.Gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                // A context that was held or replaced while the owner was starting must not
                // overwrite the runtime file.
                RequireCurrent(context);
                phase = RetainedStartPhase.RuntimeSave;
                await runtime.SaveAsync(running, CancellationToken.None).ConfigureAwait(false);
                phase = RetainedStartPhase.RuntimeReadback;
                // The file is read back and must compare equal to what was saved before Runtime is
                // recorded.
                if (ReadRuntime(context.Slot.Id) != running) throw Held();
                context.Runtime = running;
            }
            finally { context.Slot.Gate.Release(); }
            return running;
        }
        catch
        {
            // Held is set before logging, so the context is already refused when the original
            // exception is rethrown.
            context.Held = true;
            try
            {
                var diagnostic = context.Issuer?.ReadRetainedStartupFailure()
                    ?? new ConsoleOwnerGameBootstrapIssuer.RetainedStartupFailure(0, -1, -1);
                // A failure while describing the fault must never shadow the original lifecycle fault.
                logger.LogError("{ClosedRetainedStartDiagnostic}", DescribeRetainedStartFailure(phase, diagnostic));
            }
            catch { }
            throw;
        }
    }

    /// <summary>
    /// Closed, coordinate-only diagnostic for a retained first-start lifecycle fault: the failing
    /// step plus the issuer phase and the supplied-token and owned-deadline cancellation coordinates.
    /// </summary>
    internal static string DescribeRetainedStartFailure(RetainedStartPhase phase, ConsoleOwnerGameBootstrapIssuer.RetainedStartupFailure diagnostic)
    {
        // Each value is clamped to its known range so the log carries only bounded integers: an
        // undefined phase becomes Unknown, an issuer phase of 13 becomes 0, and a cancellation
        // flag of 2 becomes -1.
        var safePhase = Enum.IsDefined(phase) ? (int)phase : (int)RetainedStartPhase.Unknown;
        var safeIssuerPhase = diagnostic.Phase is >= 0 and <= 12 ? diagnostic.Phase : 0;
        var safeSupplied = diagnostic.SuppliedTokenCancelled is >= -1 and <= 1 ? diagnostic.SuppliedTokenCancelled : -1;
        var safeDeadline = diagnostic.OwnedDeadlineCancelled is >= -1 and <= 1 ? diagnostic.OwnedDeadlineCancelled : -1;
        return FormattableString.Invariant(
            $"ConsoleOwnerRetainedStart;Phase={safePhase};IssuerPhase={safeIssuerPhase};IssuerSuppliedCancelled={safeSupplied};OwnedDeadlineCancelled={safeDeadline}");
    }

    /// <summary>
    /// Values follow the order of StartRetainedAsync and are logged as integers, from Unknown = 0
    /// to RuntimeReadback = 14, so inserting or reordering members changes the logged numbers.
    /// ReserveNext belongs to the Prior branch, while AcquireNative and ReserveFirst belong to the
    /// first-start branch.
    /// </summary>
    internal enum RetainedStartPhase
    {
        Unknown,
        Selection,
        InstalledPayload,
        Prerequisites,
        ReserveNext,
        AcquireNative,
        ReserveFirst,
        OwnerAuthentication,
        OperationalOpen,
        FirstStatus,
        StatusValidation,
        LiveChild,
        RuntimeGate,
        RuntimeSave,
        RuntimeReadback,
    }

    /// <summary>
    /// Called with the slot gate held. An in-flight probe is shared by concurrent status callers,
    /// and a completed probe is replaced by a new one, so no caller receives an old answer.
    /// </summary>
    private Task<ServerStatus> BeginStatus(RunContext context)
    {
        var current = context.StatusTask;
        if (current != null && !current.IsCompleted) return current;
        context.StatusTask = ObserveStatusAsync(context);
        ObserveRetainedFailureAsync(context.StatusTask);
        return context.StatusTask;
    }

    /// <summary>
    /// Swallows the exception only for this observer; callers awaiting the original task still see
    /// it.
    /// </summary>
    private static async Task ObserveRetainedFailureAsync(Task<ServerStatus> task)
    {
        try { await task.ConfigureAwait(false); }
        catch { /* already recorded in the retained context by the owner task */ }
    }

    /// <summary>
    /// The probe must match the binding and the Initial status, must show neither a stop nor
    /// retirement, and must find the live child. Last is updated only if the context is still
    /// current. Any failure holds the run.
    /// </summary>
    private async Task<ServerStatus> ObserveStatusAsync(RunContext context)
    {
        try
        {
            var issuer = context.Issuer ?? throw Held();
            var observed = await issuer.GetGameStatusAsync(CancellationToken.None).ConfigureAwait(false);
            ConsoleOwnerGameLifecycleProjection.RequireOwned(context.Binding, observed, context.Initial);
            if (observed.Stop != null || observed.Resources != null) throw Held();
            RequireActualLiveChild(context.Binding, observed);
            await context.Slot.Gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try { RequireCurrent(context); context.Last = observed; return ConsoleOwnerGameLifecycleProjection.Running(context.Binding, observed); }
            finally { context.Slot.Gate.Release(); }
        }
        catch { context.Held = true; throw; }
    }

    /// <summary>
    /// Sends a save-and-exit request and polls until the owner reports resources retired. It then
    /// finalizes the original owner and archives the session within the remaining budget. Under the
    /// slot gate, it stores the archive grant, saves Stopped, reads the file back, and publishes
    /// the stopped seal once. Any fault holds the run.
    /// </summary>
    private async Task<ServerStatus> StopRetainedAsync(StopAttempt attempt)
    {
        var context = attempt.Context;
        try
        {
            RequireCurrent(context);
            var issuer = context.Issuer ?? throw Held();
            // An in-flight status probe is awaited first so it cannot overlap the exit request; if
            // that probe faulted, its exception ends the stop and holds the run.
            if (context.StatusTask is { } status) await status.ConfigureAwait(false);
            var observed = await issuer.RequestGameSaveAndExitAsync(CancellationToken.None).ConfigureAwait(false);
            // Live child evidence is not re-asserted when the owner already reported an exit
            // request: the child may legitimately exit between the acknowledgment and the probe,
            // in which case the ownership snapshot below cannot be confirmed and the lifecycle
            // must fail closed instead of reading the exited child's (possibly reused) pid.
            ConsoleOwnerGameLifecycleProjection.RequireOwned(context.Binding, observed, context.Initial);
            // The reservation from the first stop response is kept for every later budget
            // calculation and for the finalizable check.
            var original = attempt.Original = ConsoleOwnerGameLifecycleProjection.RequireOriginalStop(observed);
            // The starting high-water mark is the larger of the owner's clock and the stop's own
            // high-water value.
            attempt.HighWater = Math.Max(observed.OwnerMilliseconds, observed.Stop!.HighWaterMilliseconds);
            var polls = 0;
            while (true)
            {
                RequireCurrent(context);
                ConsoleOwnerGameLifecycleProjection.RequireOwned(context.Binding, observed, context.Initial);
                var sampleNow = ConsoleOwnerStatusClock.Now();
                // Each pass computes the remaining budget from the original reservation, the
                // latest observation, the previous high-water mark and a fresh clock sample, then
                // advances the high-water mark to that sample.
                var remaining = ConsoleOwnerGameLifecycleProjection.Remaining(original, observed, attempt.HighWater, sampleNow);
                attempt.HighWater = sampleNow;
                context.Last = observed;
                if (observed.Resources?.RetiredAtMilliseconds != null)
                {
                    ConsoleOwnerGameProtocol.RequireFinalizableStatus(observed, original);
                    break;
                }
                // Together with the initial response, this allows at most 600 observations, with
                // each follow-up preceded by a delay of at most 100 ms.
                if (polls >= 599) throw Held();
                // The delay and the next status request share a token that expires when the
                // remaining budget runs out.
                using var deadline = new CancellationTokenSource(remaining);
                await Task.Delay(Math.Min(100, remaining), deadline.Token).ConfigureAwait(false);
                observed = await issuer.GetGameStatusAsync(deadline.Token).ConfigureAwait(false);
                polls++;
            }
            attempt.OwnerExit = await issuer.FinalizeAndObserveOriginalOwnerOnceAsync(CancellationToken.None).ConfigureAwait(false);
            var archiveRemaining = ConsoleOwnerGameLifecycleProjection.Remaining(
                original, observed, attempt.HighWater, ConsoleOwnerStatusClock.Now());
            // One deadline bounds the archive, the gate wait, the runtime save and the seal
            // publication.
            using var archiveDeadline = new CancellationTokenSource(archiveRemaining);
            var archive = attempt.Archive = await issuer.ArchiveOriginalSessionOnceAsync(archiveDeadline.Token).ConfigureAwait(false);
            // The exact spend may have occurred before the disconnect request,
            // between release steps or while we waited for the lifecycle gate.
            // No final Stopped projection or runtime save is begun unless the
            // retained-seal budget both is still present and has not expired.
            archive.RequireStoppedSealProducerBudget(archiveDeadline.Token);
            await context.Slot.Gate.WaitAsync(archiveDeadline.Token).ConfigureAwait(false);
            try
            {
                RequireCurrent(context);
                archive.RequireStoppedSealProducerBudget(archiveDeadline.Token);
                // The grant is stored before the save while the gate is held; if a later step
                // fails, the catch holds the context, so the grant alone never admits a restart.
                context.ArchiveGrant = archive;
                var stopped = ServerStatus.Stopped(context.Slot.Id);
                archive.RequireStoppedSealProducerBudget(archiveDeadline.Token);
                await runtime.SaveAsync(stopped, archiveDeadline.Token).ConfigureAwait(false);
                archive.RequireStoppedSealProducerBudget(archiveDeadline.Token);
                if (ReadRuntime(context.Slot.Id) != stopped) throw Held();
                RequireCurrent(context);
                archive.RequireStoppedSealProducerBudget(archiveDeadline.Token);
                // The seal is published only after the Stopped runtime has been saved and read
                // back.
                archive.PublishStoppedSealOnce(archiveDeadline.Token);
                archive.RequireStoppedSealProducerBudget(archiveDeadline.Token);
                context.Runtime = stopped;
                return stopped;
            }
            finally { context.Slot.Gate.Release(); }
        }
        catch { context.Held = true; throw; }
    }

    /// <summary>
    /// A missing profile, or a resolved profile whose selected declaration fails the guard, is
    /// refused with the held error.
    /// </summary>
    private async Task<GameAdapters.ResolvedGameAdapterRuntimeProfile> ResolveSelectedAsync(Guid profileId, CancellationToken token)
    {
        var profile = await profiles.GetAsync(profileId, token).ConfigureAwait(false) ?? throw Held();
        var resolved = await new GameAdapters.GameAdapterRuntimeProfileResolver(activation).ResolveAsync(profile, token).ConfigureAwait(false);
        if (!ConsoleOwnerGameProfileHoldGuard.RequireSelectedDeclaration(resolved)) throw Held();
        return resolved;
    }

    /// <summary>
    /// Binds the run to the compiled V2 package identity and hashes, the acquired generation's
    /// hash, the current Windows user SID and the current session id, with a new run id each time.
    /// A missing compiled package or SID is refused.
    /// </summary>
    private ConsoleOwnerBinding CreateBinding(
        GameAdapters.ResolvedGameAdapterRuntimeProfile selected,
        ConsoleOwnerPayloadLease generation)
    {
        var adapter = selected.CompiledPackageV2 ?? throw Held();
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var sid = identity.User?.Value ?? throw Held();
        var reader = new WindowsKernelProcessIdentityReader();
        return new ConsoleOwnerBinding(
            paths.RootDirectory,
            selected.Profile.Id,
            Guid.NewGuid(),
            1,
            adapter.Manifest.PackageId,
            adapter.Manifest.PublisherId,
            adapter.Manifest.PackageVersion,
            adapter.Manifest.Sequence,
            adapter.SigningKeyId,
            adapter.UnsignedEnvelopeSha256,
            adapter.ArchiveSha256,
            ConsoleOwnerFrozenLaunchPlan.InventoryHash(adapter.Manifest.Distribution.HttpsZip),
            generation.GenerationSha256,
            sid,
            reader.GetCurrentSessionId());
    }

    private static void RequireActualLiveChild(
        ConsoleOwnerBinding binding,
        ConsoleOwnerGameStatus observed)
    {
        // Opens the reported child pid and passes two successive identity reads of the same
        // handle, together with the status and the bound session, to the live-child check.
        using var raw = new WindowsKernelProcessIdentityReader().Open(observed.Child.Process.Pid);
        ConsoleOwnerGameLifecycleProjection.RequireLiveChild(
            raw.ReadIdentity(),
            raw.ReadIdentity(),
            observed,
            binding.WindowsSession);
    }

    /// <summary>
    /// Compares byte for byte, not semantically, so any change to the serialized form counts as a
    /// change; the temporary buffer is zeroed afterwards.
    /// </summary>
    private static void RequireSnapshot(ServerProfile profile, byte[] expected)
    {
        var current = ConsoleOwnerJson.Write(profile);
        try
        {
            if (!current.AsSpan().SequenceEqual(expected)) throw Held();
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(current); }
    }

    private ServerStatus? ReadRuntime(Guid id)
    {
        // The runtime-state file appears atomically on the first runtime save: before that
        // (and for every truly fresh profile) its absence is a genuine Stopped answer, so the
        // startup-evidence policy's fail-closed rule deliberately does not apply to it.
        var bytes = ConsoleOwnerStartupEvidenceReader.ReadOptional(
            paths, paths.GetServerRuntimeStatePath(id),
            65536);
        // Null means the file does not exist; a present file is capped at 65536 bytes, must
        // validate, and must name this profile id.
        if (bytes == null) return null;
        try
        {
            var status = JsonSerializer.Deserialize<ServerStatus>(
                bytes, Core.Serialization.PeldedexJson.Options)
                ?? throw Held();
            ServerStatusValidator.ValidateAndThrow(status); if (status.ProfileId != id) throw Held(); return status;
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Held under registryGate so BeginStart's Current swap and retained add are seen together; a
    /// context fails if it is held, no longer Current, or not retained.
    /// </summary>
    private void RequireCurrent(RunContext context)
    {
        lock (registryGate)
            if (context.Held || !ReferenceEquals(context.Slot.Current, context) ||
                !retained.Contains(context)) throw Held();
    }

    /// <summary>
    /// Every refusal uses this one exception and message, so the cause cannot be told apart from
    /// the exception alone.
    /// </summary>
    private static InvalidDataException Held() => new(
        "Console-owner lifecycle is held. Original ownership and data have been preserved; automatic cleanup or restart is not authorized.");

    /// <summary>
    /// Gate serializes lifecycle decisions for one profile. Current is replaced only inside
    /// BeginStart, under registryGate.
    /// </summary>
    private sealed class ProfileSlot(Guid id)
    {
        internal Guid Id { get; } = id;
        internal SemaphoreSlim Gate { get; } = new(1, 1);
        internal RunContext? Current;
    }

    /// <summary>
    /// Start fills the fields in order: Generation and Acquisition for first starts, then Binding,
    /// Issuer, Initial and Runtime. Stop later adds Stop and ArchiveGrant. Held is volatile because
    /// background tasks set it without a lock.
    /// </summary>
    private sealed class RunContext
    {
        public RunContext(ProfileSlot slot, byte[] profileSnapshot, RunContext? prior)
        {
            Slot = slot;
            ProfileSnapshot = profileSnapshot;
            Prior = prior;
        }
        internal ProfileSlot Slot { get; }
        internal byte[] ProfileSnapshot { get; }
        internal RunContext? Prior { get; }
        internal ConsoleOwnerPayloadLease? Generation;
        internal ConsoleOwnerBinding? Binding;
        internal ConsoleOwnerGameBootstrapIssuer? Issuer;
        internal ConsoleOwnerCurrentNativeAcquisition? Acquisition;
        internal ConsoleOwnerGameStatus? Initial;
        internal ConsoleOwnerGameStatus? Last;
        internal ServerStatus? Runtime;
        internal volatile bool Held;
        internal Task<ServerStatus>? StartTask;
        internal Task<ServerStatus>? StatusTask;
        internal StopAttempt? Stop;
        /// <summary>
        /// Set only at the end of a stop that archived the session; it marks the context as stopped
        /// and eligible to be the Prior of the next start.
        /// </summary>
        internal ConsoleOwnerGameBootstrapIssuer.RestartGrant? ArchiveGrant;
    }

    /// <summary>
    /// Records one stop's progress: its shared task, the original reservation, the latest clock
    /// sample used as the high-water mark, and the exit and archive grants.
    /// </summary>
    private sealed class StopAttempt(RunContext context)
    {
        internal RunContext Context { get; } = context;
        internal Task<ServerStatus>? Task;
        internal ConsoleOwnerGameReservation? Original;
        internal ulong HighWater;
        internal ConsoleOwnerGameBootstrapIssuer.OriginalOwnerExitGrant? OwnerExit;
        internal ConsoleOwnerGameBootstrapIssuer.RestartGrant? Archive;
    }
}
