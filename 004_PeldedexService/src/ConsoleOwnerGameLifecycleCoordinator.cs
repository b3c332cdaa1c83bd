/*
 * Coordinates starting, observing, stopping and restarting a console-owned game server for each
 * profile, and keeps each run's state in memory. Every refusal throws the same "held" exception.
 * Each entry point resolves the profile, takes that profile's slot semaphore, uses the slot's
 * current RunContext to decide whether to begin, join or project work, releases the semaphore, and
 * only then awaits the chosen task with the caller's token. The background start, status and stop
 * tasks run with CancellationToken.None, so caller cancellation only abandons the wait, and any
 * failure inside them marks the run held. A restart turns the stopped run, with its issuer and
 * archive grant, into the prior of a new run. Persisted runtime status is saved and read back
 * while the slot semaphore is held.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Core.Updates;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

internal sealed class ConsoleOwnerGameLifecycleCoordinator
{
    private readonly PeldedexPaths paths;
    private readonly ServerProfileStore profiles;
    private readonly ServerRuntimeStateStore runtime;
    private readonly GameAdapterRepositoryV2ActivationCoordinator activation;
    private readonly HttpsZipBinaryPublicationCoordinator installation;
    private readonly SavePublicationRecoveryState recovery;
    private readonly PeldedexUpdateEndpoint endpoint;
    private readonly ILogger<ConsoleOwnerGameLifecycleCoordinator> logger;
    /// <summary>
    /// Plain lock held only for short synchronous checks; it guards slots, retained and the
    /// assignment of ProfileSlot.Current, so RequireCurrent can test all three together.
    /// </summary>
    private readonly object registryGate = new();
    /// <summary>
    /// One slot per profile id, created on first use by GetSlot; the slot's semaphore is what
    /// serializes lifecycle decisions for that profile.
    /// </summary>
    private readonly Dictionary<Guid, ProfileSlot> slots = [];
    /// <summary>
    /// Every context created by BeginStart is added here, including replaced and held ones;
    /// RequireCurrent treats a context missing from this list as no longer current.
    /// </summary>
    private readonly List<RunContext> retained = [];

    /// <summary>
    /// Caps both the number of profile slots and the number of retained run contexts; reaching it
    /// makes GetSlot or BeginStart throw the held exception rather than evict anything.
    /// </summary>
    internal const int MaximumRetainedRuns = 32;

    /// <summary>
    /// Records how far StartRetainedAsync got so a failure can be logged as one number; the values
    /// follow the order of steps in that method, and Unknown is the fallback when
    /// DescribeRetainedStartFailure sees an out-of-range value.
    /// </summary>
    internal enum RetainedStartPhase
    {
        Unknown = 0,
        Selection = 1,
        InstalledPayload = 2,
        Prerequisites = 3,
        ReserveNext = 4,
        AcquireNative = 5,
        ReserveFirst = 6,
        OwnerAuthentication = 7,
        OperationalOpen = 8,
        FirstStatus = 9,
        StatusValidation = 10,
        LiveChild = 11,
        RuntimeGate = 12,
        RuntimeSave = 13,
        RuntimeReadback = 14
    }

    public ConsoleOwnerGameLifecycleCoordinator(
        PeldedexPaths paths,
        ServerProfileStore profiles,
        ServerRuntimeStateStore runtime,
        GameAdapterRepositoryV2ActivationCoordinator activation,
        HttpsZipBinaryPublicationCoordinator installation,
        SavePublicationRecoveryState recovery,
        PeldedexUpdateEndpoint endpoint,
        ILogger<ConsoleOwnerGameLifecycleCoordinator> logger)
    { this.paths = paths; this.profiles = profiles; this.runtime = runtime; this.activation = activation; this.installation = installation; this.recovery = recovery; this.endpoint = endpoint; this.logger = logger; }

    /// <summary>
    /// With no run it begins a first start. If the current run has been stopped and archived, it
    /// begins a new run with that run as prior. Otherwise it joins the unfinished start or, once
    /// the start has succeeded, a status query. The task is awaited only after the semaphore is
    /// released, so a long start does not block other callers of this profile.
    /// </summary>
    internal async Task<ServerStatus> StartAsync(Guid profileId, CancellationToken token)
    {
        var selected = await ResolveSelectedAsync(profileId, token).ConfigureAwait(false);
        var slot = GetSlot(profileId);
        await slot.Gate.WaitAsync(token).ConfigureAwait(false);
        Task<ServerStatus> task;
        try
        {
            var current = slot.Current;
            if (current is null)
            {
                // These checks run before any run context exists, so a refusal here leaves
                // slot.Current null for the profile.
                RequireFirstStartEndpoint();
                new ConsoleOwnerGameProfileHoldGuard(paths).RequireExternalMutation(selected, token);
                recovery.EnsureAvailable(profileId);
                ConsoleOwnerGameOwnerLifetime.RequireRuntimeStartupEvidence(paths, profileId);
                task = BeginStart(slot, selected, null);
            }
            else
            {
                // A held run refuses further starts, and RequireSnapshot demands that the profile
                // still serializes to exactly the bytes stored when the run began.
                if (current.Held) throw Held();
                RequireSnapshot(selected.Profile, current.ProfileSnapshot);
                // No archive grant means no stop has completed. A pending stop is refused, a
                // successful start is answered with a status query, and an unfinished start is
                // joined by returning its task. A faulted start never reaches this point, because
                // its catch block sets Held before rethrowing.
                if (current.ArchiveGrant is null)
                {
                    if (current.Stop is not null) throw Held();
                    task = current.StartTask is { IsCompletedSuccessfully: true } ? BeginStatus(current) : current.StartTask
                        ?? throw Held();
                }
                else task = BeginStart(slot, selected, current);
            }
        }
        finally { slot.Gate.Release(); }
        // WaitAsync applies the caller's token to this wait only; the start itself keeps running
        // under CancellationToken.None if the caller gives up.
        return await task.WaitAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Answers from memory where it can. With no run it reads the persisted runtime file, which
    /// must show the profile stopped. With a run it returns a held, archived-stopped or pending
    /// projection, and only a run whose start has finished triggers a live query.
    /// </summary>
    internal async Task<ServerStatus> GetStatusAsync(Guid profileId, CancellationToken token)
    {
        var selected = await ResolveSelectedAsync(profileId, token).ConfigureAwait(false);
        var slot = GetSlot(profileId);
        Task<ServerStatus>? task = null;
        ServerStatus? projection = null;
        await slot.Gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var current = slot.Current;
            if (current is null)
            {
                // The hold guard runs both before and after the runtime file is read, so the
                // stopped answer is bracketed by two passing checks.
                new ConsoleOwnerGameProfileHoldGuard(paths).RequireExternalMutation(selected, token);
                ConsoleOwnerGameOwnerLifetime.RequireRuntimeStartupEvidence(paths, profileId);
                // A missing runtime file counts as stopped; a present file must deserialize,
                // validate and name this profile, or ReadRuntime throws.
                projection = ReadRuntime(profileId) ?? ServerStatus.Stopped(profileId);
                ConsoleOwnerStartupRuntimePolicy.RequireStopped(profileId, projection);
                new ConsoleOwnerGameProfileHoldGuard(paths).RequireExternalMutation(selected, token);
            }
            else
            {
                RequireSnapshot(selected.Profile, current.ProfileSnapshot);
                if (current.Held) projection = ConsoleOwnerGameLifecycleProjection.Held(profileId, current.Runtime);
                else if (current.ArchiveGrant is { } archive)
                {
                    archive.RequireRetainedForStopped(current.Issuer ?? throw Held());
                    var runtimeStatus = current.Runtime;
                    if (runtimeStatus is not { State: ServerState.Stopped }) throw Held();
                    projection = runtimeStatus;
                }
                else if (current.Stop is not null) projection = ConsoleOwnerGameLifecycleProjection
                    .Pending(profileId, true, current.Runtime);
                else if (current.Initial is null) projection = ConsoleOwnerGameLifecycleProjection
                    .Pending(profileId, false, current.Runtime);
                else task = BeginStatus(current);
            }
        }
        finally { slot.Gate.Release(); }
        // Every path that does not throw sets exactly one of projection and task.
        return projection ?? await (task ?? throw Held()).WaitAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Stops only a run whose start finished (Initial set) and that has an issuer. Repeated stops
    /// of an archived run return its stopped status, and concurrent stops share the one StopAttempt
    /// task created below.
    /// </summary>
    internal async Task<ServerStatus> StopAsync(Guid profileId, CancellationToken token)
    {
        var selected = await ResolveSelectedAsync(profileId, token).ConfigureAwait(false);
        var slot = GetSlot(profileId);
        Task<ServerStatus> task;
        await slot.Gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var current = slot.Current ?? throw Held();
            RequireSnapshot(selected.Profile, current.ProfileSnapshot);
            if (current.Held || current.Initial is null || current.Issuer is null) throw Held();
            if (current.ArchiveGrant is { } publishedArchive)
            {
                publishedArchive.RequireRetainedForStopped(current.Issuer);
                var runtimeStatus = current.Runtime;
                if (runtimeStatus is not { State: ServerState.Stopped }) throw Held();
                return runtimeStatus;
            }
            if (current.Stop is null)
            {
                // Stop is assigned before its task starts, so a later caller sees Stop set and
                // joins it; ObserveRetainedFailureAsync keeps a faulted stop task from going
                // unobserved.
                current.Stop = new StopAttempt(current);
                current.Stop.Task = StopRetainedAsync(current.Stop);
                ObserveRetainedFailureAsync(current.Stop.Task);
            }
            task = current.Stop.Task ?? throw Held();
        }
        finally { slot.Gate.Release(); }
        return await task.WaitAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Restarts by stopping the current run and then starting a new run that takes the stopped one
    /// as its prior.
    /// </summary>
    internal async Task<ServerStatus> RestartAsync(Guid profileId, CancellationToken token)
    {
        var selected = await ResolveSelectedAsync(profileId, token).ConfigureAwait(false);
        var slot = GetSlot(profileId);
        await slot.Gate.WaitAsync(token).ConfigureAwait(false);
        RunContext original;
        try
        {
            original = slot.Current ?? throw Held(); RequireSnapshot(selected.Profile, original.ProfileSnapshot);
        }
        finally { slot.Gate.Release(); }
        // The semaphore was released first because StopAsync takes the same SemaphoreSlim, which
        // is not reentrant and would otherwise wait on itself forever.
        await StopAsync(profileId, token).ConfigureAwait(false);
        await slot.Gate.WaitAsync(token).ConfigureAwait(false);
        Task<ServerStatus> task;
        try
        {
            // Another caller may have replaced the run between the two gate sections;
            // RequireCurrent rejects the restart if the slot no longer points at the captured
            // context.
            RequireCurrent(original);
            if (original.Held || original.ArchiveGrant is null) throw Held();
            original.ArchiveGrant.RequireRetainedForStopped(original.Issuer ?? throw Held());
            task = BeginStart(slot, selected, original);
        }
        finally { slot.Gate.Release(); }
        return await task.WaitAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Confirms the profile is fully stopped before control leaves this service. A retained run
    /// needs a successfully completed stop, a Stopped/Stopped runtime both in memory and on disk,
    /// and a published stopped seal, which is checked before and after the disk read. With no run,
    /// the persisted runtime must be exactly stopped, read between two hold-guard checks.
    /// </summary>
    internal async Task RequireSafeToLeaveOriginalServiceAsync(Guid profileId, CancellationToken token)
    {
        var selected = await ResolveSelectedAsync(profileId, token).ConfigureAwait(false);
        var slot = GetSlot(profileId);
        await slot.Gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            var current = slot.Current;
            if (current is not null)
            {
                RequireCurrent(current);
                RequireSnapshot(selected.Profile, current.ProfileSnapshot);
                var issuer = current.Issuer ?? throw Held();
                var archive = current.ArchiveGrant ?? throw Held();
                if (current.Stop?.Task is not { IsCompletedSuccessfully: true }
                    || current.Runtime is not { State: ServerState.Stopped, DesiredState: DesiredServerState.Stopped })
                    throw Held();
                archive.RequirePublishedStoppedSealForLeave(issuer);
                RequireExactStoppedRuntime(profileId, ReadRuntime(profileId) ?? throw Held());
                archive.RequirePublishedStoppedSealForLeave(issuer);
                return;
            }
            new ConsoleOwnerGameProfileHoldGuard(paths).RequireExternalMutation(selected, token);
            ConsoleOwnerGameOwnerLifetime.RequireRuntimeStartupEvidence(paths, profileId);
            RequireExactStoppedRuntime(
                profileId,
                ReadRuntime(profileId) ?? ServerStatus.Stopped(profileId));
            new ConsoleOwnerGameProfileHoldGuard(paths).RequireExternalMutation(selected, token);
        }
        finally { slot.Gate.Release(); }
    }

    /// <summary>
    /// Returns the endpoint or throws; the first-start path uses the returned value to build the
    /// native acquisition and the bootstrap issuer.
    /// </summary>
    private PeldedexUpdateEndpoint RequireFirstStartEndpoint()
        => endpoint ?? throw new InvalidOperationException(
            "The official Native update endpoint is unavailable. Console-owner startup was not admitted; existing ownership and data were preserved.");

    /// <summary>
    /// Adds an exact check to the startup policy: both the actual and the desired state must be
    /// Stopped, and any other combination throws the held exception.
    /// </summary>
    private static void RequireExactStoppedRuntime(Guid id, ServerStatus status)
    {
        ConsoleOwnerStartupRuntimePolicy.RequireStopped(id, status);
        if (status.State != ServerState.Stopped
            || status.DesiredState != DesiredServerState.Stopped) throw Held();
    }

    /// <summary>
    /// External changes to a profile are allowed only while it has no run context at all; a
    /// retained stopped or held run blocks them just as a live one does.
    /// </summary>
    internal async Task RequireExternalMutationAsync(Guid profileId, CancellationToken token)
    {
        var selected = await ResolveSelectedAsync(profileId, token).ConfigureAwait(false);
        var slot = GetSlot(profileId);
        await slot.Gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (slot.Current is not null) throw Held();
            new ConsoleOwnerGameProfileHoldGuard(paths).RequireExternalMutation(selected, token);
        }
        finally { slot.Gate.Release(); }
    }

    /// <summary>
    /// Returns the existing slot or creates one under registryGate. The cap counts distinct profile
    /// ids, so once 32 profiles have slots a new profile is refused while known profiles still get
    /// theirs.
    /// </summary>
    private ProfileSlot GetSlot(Guid profileId)
    {
        lock (registryGate)
        {
            if (slots.TryGetValue(profileId, out var existing)) return existing;
            if (slots.Count >= MaximumRetainedRuns) throw Held();
            return slots[profileId] = new(profileId);
        }
    }
    /// <summary>
    /// Called with the slot semaphore held. Serializes the profile as the run's snapshot, refuses
    /// snapshots over 16384 bytes, registers the new context as the slot's current run and starts
    /// the background start task. A replaced context stays in retained but no longer passes
    /// RequireCurrent.
    /// </summary>
    private Task<ServerStatus> BeginStart(ProfileSlot slot, ResolvedGameAdapterRuntimeProfile selected, RunContext? prior)
    {
        var snapshot = ConsoleOwnerJson.Write(selected.Profile);
        // Snapshot buffers are zeroed with CryptographicOperations.ZeroMemory before being
        // dropped, both here and on the cap refusal below.
        if (snapshot.Length > 16384) { CryptographicOperations.ZeroMemory(snapshot); throw Held(); }
        var context = new RunContext(slot, snapshot, prior);
        lock (registryGate)
        {
            if (retained.Count >= MaximumRetainedRuns) { CryptographicOperations.ZeroMemory(snapshot); throw Held(); }
            retained.Add(context); slot.Current = context;
        }
        // The task is stored before it is returned so later StartAsync calls can join it.
        // StartRetainedAsync waits on this slot's semaphore near its end while the caller still
        // holds it, and WaitAsync yields until the caller releases it instead of blocking.
        context.StartTask = StartRetainedAsync(context); ObserveRetainedFailureAsync(context.StartTask);
        return context.StartTask;
    }

    /// <summary>
    /// Runs one start to completion without a cancellation token, setting phase before each step so
    /// the catch block can report how far it got. A prior run supplies the next owner reservation;
    /// otherwise native acquisition and a fresh binding produce the first reservation.
    /// </summary>
    private async Task<ServerStatus> StartRetainedAsync(RunContext context)
    {
        var phase = RetainedStartPhase.Selection;
        try
        {
            var selected = await ResolveSelectedAsync(context.Slot.Id, CancellationToken.None).ConfigureAwait(false);
            // The profile is resolved again when the task runs and must still serialize to the
            // snapshot taken by BeginStart.
            RequireSnapshot(selected.Profile, context.ProfileSnapshot);
            recovery.EnsureAvailable(context.Slot.Id);
            phase = RetainedStartPhase.InstalledPayload;
            await installation.VerifyInstalledForLaunchAsync(selected.Profile, CancellationToken.None).ConfigureAwait(false);
            phase = RetainedStartPhase.Prerequisites;
            if (!new GameAdapterV2PrerequisiteEvaluator(paths).Evaluate(selected, CancellationToken.None).IsSatisfied) throw Held();
            var prior = context.Prior;
            if (prior is not null)
            {
                RequireSnapshot(selected.Profile, prior.ProfileSnapshot);
                // StartAsync and RestartAsync pass a prior only when its ArchiveGrant is set,
                // which the null-forgiving access here depends on.
                prior.ArchiveGrant!.RequireRetainedForStopped(prior.Issuer ?? throw Held());
                phase = RetainedStartPhase.ReserveNext;
                context.Issuer = await prior.Issuer.ReserveNextOwnerOnceAsync(
                    activation,
                    CancellationToken.None).ConfigureAwait(false);
                // On this path the binding comes from the reserved issuer, and Acquisition and
                // Generation are left unset.
                context.Binding = context.Issuer.Selection;
            }
            else
            {
                new ConsoleOwnerGameProfileHoldGuard(paths).RequireExternalMutation(selected, CancellationToken.None);
                var firstStartEndpoint = RequireFirstStartEndpoint();
                context.Acquisition = new(paths, firstStartEndpoint);
                phase = RetainedStartPhase.AcquireNative;
                var generation = context.Generation = await context.Acquisition
                    .OpenOrAcquireCurrentAsync(CancellationToken.None).ConfigureAwait(false);
                // The hold guard and startup evidence are checked again after the awaited native
                // acquisition, before any binding or reservation is made.
                new ConsoleOwnerGameProfileHoldGuard(paths).RequireExternalMutation(selected, CancellationToken.None);
                ConsoleOwnerGameOwnerLifetime.RequireRuntimeStartupEvidence(paths, context.Slot.Id);
                var binding = context.Binding = CreateBinding(selected, generation);
                phase = RetainedStartPhase.ReserveFirst;
                context.Issuer = await ConsoleOwnerGameBootstrapIssuer.ReserveAndPublishAsync(
                    paths,
                    binding,
                    activation,
                    firstStartEndpoint,
                    CancellationToken.None).ConfigureAwait(false);
            }
            var issuer = context.Issuer ?? throw Held();
            phase = RetainedStartPhase.OwnerAuthentication;
            await issuer.StartOwnerAndAuthenticateAsync(CancellationToken.None).ConfigureAwait(false);
            phase = RetainedStartPhase.OperationalOpen;
            await issuer.OpenAndRetainOperationalClientOnceAsync(CancellationToken.None).ConfigureAwait(false);
            phase = RetainedStartPhase.FirstStatus;
            var observed = await issuer.GetGameStatusAsync(CancellationToken.None).ConfigureAwait(false);
            phase = RetainedStartPhase.StatusValidation;
            // The first status is validated with no initial status to compare against. It must
            // show no stop and no resources, and its child process must be live, before it becomes
            // Initial.
            ConsoleOwnerGameLifecycleProjection.RequireOwned(context.Binding, observed, null);
            if (observed.Stop is not null || observed.Resources is not null) throw Held();
            phase = RetainedStartPhase.LiveChild;
            RequireActualLiveChild(context.Binding, observed);
            context.Initial = observed;
            context.Last = observed;
            var running = ConsoleOwnerGameLifecycleProjection.Running(context.Binding, observed);
            phase = RetainedStartPhase.RuntimeGate;
            // Running state is saved under the slot semaphore and after RequireCurrent, so a run
            // replaced during its start never overwrites the persisted status. The file is read
            // back and must compare equal to what was saved.
            await context.Slot.Gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                RequireCurrent(context);
                phase = RetainedStartPhase.RuntimeSave;
                await runtime.SaveAsync(running, CancellationToken.None).ConfigureAwait(false);
                phase = RetainedStartPhase.RuntimeReadback;
                if (ReadRuntime(context.Slot.Id) != running) throw Held();
                context.Runtime = running;
            }
            finally { context.Slot.Gate.Release(); }
            return running;
        }
        catch
        {
            // Held is set first. Logging is best effort and its own exceptions are swallowed, and
            // the bare throw rethrows the original exception.
            context.Held = true;
            try
            {
                // When no issuer was reserved yet, a default diagnostic is used, which
                // DescribeRetainedStartFailure renders with IssuerPhase=0.
                var issuerFailure = context.Issuer?.ReadRetainedStartupFailure()
                    ?? new ConsoleOwnerGameBootstrapIssuer.RetainedStartupFailure(0, -1, -1);
                logger.LogError("{ClosedRetainedStartDiagnostic}", DescribeRetainedStartFailure(phase, issuerFailure));
            }
            catch { }
            throw;
        }
    }

    /// <summary>
    /// Builds a fixed-format, culture-invariant log line from four small integers, clamping each to
    /// its known range. The start phase is kept to 0..14 with Unknown as fallback, the issuer phase
    /// to 0..12 with 0 as fallback, and both cancellation flags to -1..1 with -1 as fallback. For
    /// example, RuntimeSave with issuer phase 20 and flags 1 and 5 gives
    /// Phase=13;IssuerPhase=0;IssuerSuppliedCancelled=1;OwnedDeadlineCancelled=-1.
    /// </summary>
    internal static string DescribeRetainedStartFailure(
        RetainedStartPhase phase,
        ConsoleOwnerGameBootstrapIssuer.RetainedStartupFailure diagnostic)
    {
        var retained = (int)phase is >= (int)RetainedStartPhase.Unknown and <= (int)RetainedStartPhase.RuntimeReadback
            ? (int)phase : (int)RetainedStartPhase.Unknown;
        var issuer = diagnostic.Phase is >= 0 and <= 12
            ? diagnostic.Phase : 0;
        var supplied = diagnostic.SuppliedTokenCancelled is >= -1 and <= 1
            ? diagnostic.SuppliedTokenCancelled : -1;
        var owned = diagnostic.OwnedDeadlineCancelled is >= -1 and <= 1
            ? diagnostic.OwnedDeadlineCancelled : -1;
        return FormattableString.Invariant(
            $"ConsoleOwnerRetainedStart;Phase={retained};IssuerPhase={issuer};IssuerSuppliedCancelled={supplied};OwnedDeadlineCancelled={owned}");
    }
    /// <summary>
    /// Coalesces status queries: an unfinished status task is shared, and a completed one is
    /// replaced by a new query so each call after completion gets a fresh observation.
    /// </summary>
    private Task<ServerStatus> BeginStatus(RunContext context)
    {
        var existing = context.StatusTask; if (existing is not null && !existing.IsCompleted) return existing;
        context.StatusTask = ObserveStatusAsync(context); ObserveRetainedFailureAsync(context.StatusTask); return context.StatusTask;
    }

    /// <summary>
    /// Awaits the task and swallows its exception, so a background task that faults with no awaiter
    /// is still observed; callers awaiting the same task still receive the exception.
    /// </summary>
    private static async Task ObserveRetainedFailureAsync(Task<ServerStatus> task) { try { await task.ConfigureAwait(false); } catch { } }

    /// <summary>
    /// Queries the live game, validates the result against this run's Initial status and updates
    /// Last under the slot semaphore. Any failure, including the run no longer being current, marks
    /// the run held.
    /// </summary>
    private async Task<ServerStatus> ObserveStatusAsync(RunContext context)
    {
        try
        {
            var observed = await (context.Issuer ?? throw Held()).GetGameStatusAsync(CancellationToken.None).ConfigureAwait(false);
            ConsoleOwnerGameLifecycleProjection.RequireOwned(context.Binding, observed, context.Initial);
            if (observed.Stop is not null || observed.Resources is not null) throw Held();
            RequireActualLiveChild(context.Binding, observed);
            await context.Slot.Gate.WaitAsync(CancellationToken.None).ConfigureAwait(false);
            try
            {
                RequireCurrent(context); context.Last = observed;
                return ConsoleOwnerGameLifecycleProjection.Running(context.Binding, observed);
            }
            finally { context.Slot.Gate.Release(); }
        }
        catch { context.Held = true; throw; }
    }

    /// <summary>
    /// Performs one save-and-exit stop. It waits for any in-flight status query, requests the save
    /// and polls until resources are retired. It then finalizes the owner, archives the session,
    /// and finally persists Stopped and publishes the stopped seal under the slot semaphore. Each
    /// wait is bounded by a Remaining window computed from the original stop reservation.
    /// </summary>
    private async Task<ServerStatus> StopRetainedAsync(StopAttempt attempt)
    {
        var context = attempt.Context;
        try
        {
            RequireCurrent(context);
            var issuer = context.Issuer ?? throw Held();
            // If the in-flight query faulted, its exception ends the stop here and the run becomes
            // held.
            var status = context.StatusTask; if (status is not null) await status.ConfigureAwait(false);
            var observed = await issuer.RequestGameSaveAndExitAsync(CancellationToken.None).ConfigureAwait(false);
            ConsoleOwnerGameLifecycleProjection.RequireOwned(context.Binding, observed, context.Initial);
            var original = attempt.Original = ConsoleOwnerGameLifecycleProjection.RequireOriginalStop(observed);
            // HighWater starts at the larger of the owner's clock and the stop's own high-water
            // mark, and is then set to the local clock reading of each poll before the next
            // Remaining call.
            attempt.HighWater = Math.Max(observed.OwnerMilliseconds, observed.Stop!.HighWaterMilliseconds);
            var polls = 0;
            while (true)
            {
                RequireCurrent(context);
                ConsoleOwnerGameLifecycleProjection.RequireOwned(context.Binding, observed, context.Initial);
                var observedAt = ConsoleOwnerStatusClock.Now();
                // first is the remaining budget in milliseconds for this poll; it bounds both the
                // pause and the next status query through the deadline token, so a query that
                // outlasts it is cancelled and the run becomes held.
                var first = ConsoleOwnerGameLifecycleProjection.Remaining(original, observed, attempt.HighWater, observedAt);
                attempt.HighWater = observedAt; context.Last = observed;
                if (observed.Resources?.RetiredAtMilliseconds is not null)
                {
                    ConsoleOwnerGameProtocol.RequireFinalizableStatus(observed, original);
                    break;
                }
                // Counting the initial observation, at most 600 statuses are examined before the
                // stop gives up and holds the run.
                if (polls >= 599) throw Held();
                using (var deadline = new CancellationTokenSource(first))
                {
                    // The pause is 100 ms, or shorter when less budget remains.
                    await Task.Delay(Math.Min(100, first), deadline.Token).ConfigureAwait(false);
                    observed = await issuer.GetGameStatusAsync(deadline.Token).ConfigureAwait(false);
                }
                polls++;
            }
            attempt.OwnerExit = await issuer.FinalizeAndObserveOriginalOwnerOnceAsync(CancellationToken.None).ConfigureAwait(false);
            // The archive step gets only what is left of the same budget after finalization,
            // computed from the last observed status and the current clock.
            var archiveWindow = ConsoleOwnerGameLifecycleProjection.Remaining(original, observed, attempt.HighWater, ConsoleOwnerStatusClock.Now());
            using var archiveDeadline = new CancellationTokenSource(archiveWindow);
            var archive = attempt.Archive = await issuer.ArchiveOriginalSessionOnceAsync(archiveDeadline.Token).ConfigureAwait(false);
            archive.RequireStoppedSealProducerBudget(archiveDeadline.Token);
            // The budget token also bounds the wait for the slot semaphore, so the stop cannot
            // wait past its window for another caller to release the profile.
            await context.Slot.Gate.WaitAsync(archiveDeadline.Token).ConfigureAwait(false);
            try
            {
                // ArchiveGrant is set before Stopped is saved, and the budget is rechecked between
                // steps. The seal is published only after the saved status reads back equal and
                // the run is still current.
                RequireCurrent(context); archive.RequireStoppedSealProducerBudget(archiveDeadline.Token); context.ArchiveGrant = archive;
                var stopped = ServerStatus.Stopped(context.Slot.Id);
                archive.RequireStoppedSealProducerBudget(archiveDeadline.Token);
                await runtime.SaveAsync(stopped, archiveDeadline.Token).ConfigureAwait(false);
                archive.RequireStoppedSealProducerBudget(archiveDeadline.Token);
                if (ReadRuntime(context.Slot.Id) != stopped) throw Held();
                RequireCurrent(context);
                archive.RequireStoppedSealProducerBudget(archiveDeadline.Token);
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
    /// Every entry point and the start task resolve the profile here. A missing profile or a
    /// rejected selected declaration throws the held exception, while errors from the resolver
    /// propagate as they are.
    /// </summary>
    private async Task<ResolvedGameAdapterRuntimeProfile> ResolveSelectedAsync(Guid profileId, CancellationToken token)
    {
        var profile = await profiles.GetAsync(profileId, token).ConfigureAwait(false) ?? throw Held();
        var resolved = await new GameAdapterRuntimeProfileResolver(activation).ResolveAsync(profile, token).ConfigureAwait(false);
        if (!ConsoleOwnerGameProfileHoldGuard.RequireSelectedDeclaration(resolved)) throw Held();
        return resolved;
    }
    /// <summary>
    /// Binds the first run to the compiled V2 package's identity and hashes, the acquired native
    /// generation, the current Windows user SID and the current session id; each binding gets a new
    /// Guid.
    /// </summary>
    private ConsoleOwnerBinding CreateBinding(ResolvedGameAdapterRuntimeProfile selected, ConsoleOwnerPayloadLease generation)
    {
        var package = selected.CompiledPackageV2 ?? throw Held();
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var owner = identity.User?.Value ?? throw Held();
        var sessionId = new WindowsKernelProcessIdentityReader().GetCurrentSessionId();
        return new(paths.RootDirectory, selected.Profile.Id, Guid.NewGuid(), 1L,
            package.Manifest.PackageId, package.Manifest.PublisherId, package.Manifest.PackageVersion, package.Manifest.Sequence,
            package.SigningKeyId, package.UnsignedEnvelopeSha256, package.ArchiveSha256,
            ConsoleOwnerFrozenLaunchPlan.InventoryHash(package.Manifest.Distribution.HttpsZip), generation.GenerationSha256, owner, sessionId);
    }
    /// <summary>
    /// Opens the child process named by the observed status and passes two identity readings of it
    /// to RequireLiveChild, along with the bound Windows session.
    /// </summary>
    private static void RequireActualLiveChild(ConsoleOwnerBinding? binding, ConsoleOwnerGameStatus observed)
    {
        using var owner = new WindowsKernelProcessIdentityReader().Open(observed.Child.Process.Pid);
        ConsoleOwnerGameLifecycleProjection.RequireLiveChild(owner.ReadIdentity(), owner.ReadIdentity(), observed, binding!.WindowsSession);
    }
    /// <summary>
    /// Compares a fresh serialization with the run's snapshot byte for byte, so any change to the
    /// profile since the run began is refused; the fresh buffer is zeroed whether or not the
    /// comparison passes.
    /// </summary>
    private static void RequireSnapshot(ServerProfile profile, byte[] expected)
    {
        var current = ConsoleOwnerJson.Write(profile);
        try { if (!current.AsSpan().SequenceEqual(expected)) throw Held(); }
        finally { CryptographicOperations.ZeroMemory(current); }
    }
    /// <summary>
    /// Reads at most 65536 bytes of the persisted runtime state and returns null when the reader
    /// returns nothing. Otherwise it requires a valid status for this profile id, and the raw bytes
    /// are zeroed afterwards.
    /// </summary>
    private ServerStatus? ReadRuntime(Guid id)
    {
        var bytes = ConsoleOwnerStartupEvidenceReader.ReadOptional(
            paths,
            paths.GetServerRuntimeStatePath(id),
            65536);
        if (bytes is null) return null;
        try
        {
            var status = JsonSerializer.Deserialize<ServerStatus>(bytes, Peldedex.Core.Serialization.PeldedexJson.Options) ?? throw Held();
            ServerStatusValidator.ValidateAndThrow(status); if (status.ProfileId != id) throw Held(); return status;
        }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }
    /// <summary>
    /// A context is current only if it is not held, the slot still points at it and it is in
    /// retained; the lock keeps these reads consistent with BeginStart's updates.
    /// </summary>
    private void RequireCurrent(RunContext context)
    {
        lock (registryGate) if (context.Held || !ReferenceEquals(context.Slot.Current, context) || !retained.Contains(context)) throw Held();
    }
    /// <summary>
    /// Creates, but does not throw, the single exception used for every refusal in this class;
    /// callers throw it.
    /// </summary>
    private static InvalidDataException Held() => new("Console-owner lifecycle is held. Original ownership and data have been preserved; automatic cleanup or restart is not authorized.");
    /// <summary>
    /// BeginStart replaces Current under registryGate, and the entry points read it while holding
    /// the slot semaphore.
    /// </summary>
    private sealed class ProfileSlot(Guid id) { internal Guid Id { get; } = id; internal SemaphoreSlim Gate { get; } = new(1, 1); internal RunContext? Current; }
    /// <summary>
    /// State of one run, filled in as StartRetainedAsync and StopRetainedAsync progress; Prior
    /// links a new run to the stopped run whose issuer and archive grant it takes over.
    /// </summary>
    private sealed class RunContext(ProfileSlot slot, byte[] profileSnapshot, RunContext? prior)
    {
        internal ProfileSlot Slot { get; } = slot;
        internal byte[] ProfileSnapshot { get; } = profileSnapshot;
        /// <summary>
        /// Generation and Acquisition are set only on the first-start path, not when a prior run
        /// supplies the reservation.
        /// </summary>
        internal ConsoleOwnerPayloadLease? Generation;
        internal ConsoleOwnerBinding? Binding;
        internal ConsoleOwnerGameBootstrapIssuer? Issuer;
        internal ConsoleOwnerCurrentNativeAcquisition? Acquisition;
        /// <summary>
        /// Initial is the first validated live status; later statuses are checked against it, and
        /// StopAsync and GetStatusAsync treat it as the sign that the start finished.
        /// </summary>
        internal ConsoleOwnerGameStatus? Initial;
        internal ConsoleOwnerGameStatus? Last;
        internal ServerStatus? Runtime;
        /// <summary>
        /// Volatile because background tasks set it without a lock while entry points and
        /// RequireCurrent read it.
        /// </summary>
        internal volatile bool Held;
        internal Task<ServerStatus>? StartTask;
        internal Task<ServerStatus>? StatusTask;
        internal StopAttempt? Stop;
        /// <summary>
        /// Set once a stop has archived the session; StartAsync and RestartAsync treat its presence
        /// as stopped and ready to start again.
        /// </summary>
        internal ConsoleOwnerGameBootstrapIssuer.RestartGrant? ArchiveGrant;
        internal RunContext? Prior { get; } = prior;
    }
    /// <summary>
    /// Progress of one stop: HighWater holds the millisecond mark passed to Remaining, and
    /// OwnerExit and Archive keep the grants returned by the finalize and archive steps.
    /// </summary>
    private sealed class StopAttempt(RunContext context)
    {
        internal RunContext Context { get; } = context;
        internal Task<ServerStatus>? Task;
        internal ConsoleOwnerGameReservation? Original; internal ulong HighWater;
        internal ConsoleOwnerGameBootstrapIssuer.OriginalOwnerExitGrant? OwnerExit;
        internal ConsoleOwnerGameBootstrapIssuer.RestartGrant? Archive;
    }
}
