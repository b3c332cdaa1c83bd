/*
 * Holds the state for one game owner process from reading the selection through launch and serving
 * until normal exit. Reserve reads the selection and registers the lifetime in a process-wide
 * table keyed by binding hash, limited to 32 entries. It then checks that the current process runs
 * the retained generation's executable in the bound Windows session, and reads the bootstrap body
 * and clock. Each later stage has its own once-only counter and requires the state left by the
 * previous stage: authentication, console configuration admission (which retains the
 * world-creation state), plan admission, launch, then serving. Any failure sets failed, which
 * RequireAuthenticated refuses from then on.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Core.Serialization;
using Peldedex.Core.Updates;

namespace Peldedex.Service;

// Own and move bootstrap resources once from selection to original running admission; never return them.
internal sealed partial class ConsoleOwnerGameOwnerLifetime
{
    /// <summary>
    /// The gate guards Retained. Capacity is 32 lifetimes per process.
    /// </summary>
    private static readonly object RegistryGate = new(); internal const int MaximumRetainedOwners = 32;
    /// <summary>
    /// Keyed by binding hash, so a second lifetime for the same binding is refused while the first
    /// is still registered.
    /// </summary>
    private static readonly Dictionary<string, ConsoleOwnerGameOwnerLifetime> Retained = [];
    private TerrariaConsoleLaunchAdmission? consoleLaunchAdmission;
    private int consoleAdmissionAttempted;
    private readonly PeldedexPaths paths;
    private readonly PeldedexUpdateEndpoint endpoint;
    private readonly ConsoleOwnerGameBootstrapStore bootstrap;
    private readonly ConsoleOwnerBinding binding;
    private ConsoleOwnerPayloadLease? ownerGeneration;
    private ConsoleOwnerPeerLease? selfLease;
    private ConsoleOwnerPeerLease? initialPeer;
    private ConsoleOwnerGameBootstrapBody? body;
    private NamedPipeServerStream? bootstrapPipe;
    private ConsoleOwnerGameAdmissionClock? clock;
    private ConsoleOwnerFrozenLaunchPlan? retainedPlan;
    private InitialAdmission? initialAdmission;
    /// <summary>
    /// Attempt counters are claimed with Interlocked and never reset, so each stage runs once per
    /// lifetime.
    /// </summary>
    private int authenticationAttempted;
    private int planAdmissionAttempted;
    /// <summary>
    /// Sticky: set by any failing stage and checked by RequireAuthenticated and the
    /// retained-resource checks.
    /// </summary>
    private bool failed;
    private bool consumed;
    private ConsoleOwnerGameSessionStore? retainedJournal;
    private WindowsConsoleOwnerChild? retainedChild;
    private ConsoleOwnerGameCommand? retainedCommand;
    private ConsoleOwnerGameReceipt? originalPrepared;
    /// <summary>
    /// Default until launch, and a default token is never cancelled.
    /// </summary>
    private CancellationToken launchToken;
    private int launchAttempted;
    private int createInvoked;
    private ConsoleOwnerGameCommand.DTicket? retainedD;
    private NormalOwnerExitPermit? normalExitPermit;
    private int dAttempted;
    private NamedPipeServerStream? retainedOperationalPipe;
    private int servingAttempted;
    private TerrariaWorldCreationAdmissionStore? worldCreationStore;
    private int worldPopulationAttempted;

    // Console configuration is admitted once by the same retained owner
    // after authenticated bootstrap and before package recipe, plan or journal consumption.
    internal async Task RetainConsoleLaunchAdmissionAsync(InitialAdmission proof,
        GameAdapterRepositoryV2ActivationCoordinator activation,
        HttpsZipBinaryPublicationCoordinator installation, CancellationToken token)
    {
        // The proof is checked before the counter is claimed, so a wrong proof does not use up the
        // single attempt.
        proof.RequireLifetime(this);
        if (Interlocked.CompareExchange(ref consoleAdmissionAttempted, 1, 0) != 0)
            throw new InvalidOperationException("Console configuration admission cannot be retried.");
        try
        {
            RequireAuthenticated();
            consoleLaunchAdmission = TerrariaConsoleLaunchAdmission.Reserve(this, proof);
            await consoleLaunchAdmission.PopulateAsync(activation, installation, token)
                .ConfigureAwait(false);
        }
        catch { failed = true; throw; }
    }

    private ConsoleOwnerGameOwnerLifetime(PeldedexPaths paths, PeldedexUpdateEndpoint endpoint,
        ConsoleOwnerGameBootstrapStore bootstrap, ConsoleOwnerBinding binding)
    { this.paths = paths; this.endpoint = endpoint; this.bootstrap = bootstrap; this.binding = binding; }

    /// <summary>
    /// phase is updated before each step so the caller can report which stage failed.
    /// </summary>
    internal static ConsoleOwnerGameOwnerLifetime Reserve(PeldedexPaths paths, Guid admissionId,
        PeldedexUpdateEndpoint endpoint, CancellationToken token,
        ref ConsoleOwnerGameEntry.StartupPhase phase)
    {
        token.ThrowIfCancellationRequested(); phase = ConsoleOwnerGameEntry.StartupPhase.Selection;
        var store = new ConsoleOwnerGameBootstrapStore(paths, admissionId);
        var binding = store.ReadSelection();
        phase = ConsoleOwnerGameEntry.StartupPhase.OrdinaryUser;
        ConsoleOwnerCommand.RequireOrdinaryUser(binding);
        var value = new ConsoleOwnerGameOwnerLifetime(paths, endpoint, store, binding);
        phase = ConsoleOwnerGameEntry.StartupPhase.Registry; lock (RegistryGate)
        {
            // Registration happens before the remaining checks. A lifetime that fails later stays
            // registered with failed set, so its binding cannot be reserved again.
            var key = ConsoleOwnerJson.BindingHash(binding);
            if (Retained.Count >= MaximumRetainedOwners || Retained.ContainsKey(key))
                throw new InvalidOperationException("Game owner lifetime already retained or capacity refused.");
            Retained.Add(key, value);
        }
        try
        {
            phase = ConsoleOwnerGameEntry.StartupPhase.Generation;
            value.ownerGeneration = ConsoleOwnerPayloadStore.OpenRetained(paths, binding.NativeGenerationSha256,
                endpoint, token);
            phase = ConsoleOwnerGameEntry.StartupPhase.SelfIdentity; var kernel = new WindowsKernelProcessIdentityReader();
            // The process id is cast with overflow checking before the kernel handle is opened.
            using var handle = kernel.Open(checked((uint)Environment.ProcessId));
            var current = handle.ReadIdentity();
            var identity = new ConsoleOwnerProcessIdentity(current.ProcessId, current.StartedAtFileTimeUtc,
                current.SessionId, current.ExecutablePath);
            // The process must be running in the bound Windows session from the retained
            // generation's executable, compared case-insensitively.
            if (!current.IsRunning || current.SessionId != binding.WindowsSession ||
                !string.Equals(current.ExecutablePath, value.ownerGeneration.Executable,
                    StringComparison.OrdinalIgnoreCase))
                throw new UnauthorizedAccessException(
                    "Game owner is not executing the exact signed retained generation.");
            phase = ConsoleOwnerGameEntry.StartupPhase.SelfLease;
            value.selfLease = ConsoleOwnerPeerLease.RequireExact(identity.Pid, identity, kernel);
            phase = ConsoleOwnerGameEntry.StartupPhase.Preflight;
            WindowsConsoleOwnerChild.RequireOfficialOwnerPreflight(binding);
            token.ThrowIfCancellationRequested(); phase = ConsoleOwnerGameEntry.StartupPhase.BootstrapRead;
            // The body is read at the current time, and the admission clock is built from that
            // body.
            value.body = store.Read(ConsoleOwnerStatusClock.Now());
            value.clock = new ConsoleOwnerGameAdmissionClock(value.body);
            phase = ConsoleOwnerGameEntry.StartupPhase.ReserveComplete;
            return value;
        }
        catch { value.failed = true; throw; }
    }

    internal Task<InitialAdmission> AuthenticateInitialServiceAsync(CancellationToken token) =>
        InitialAdmission.AuthenticateAsync(this, token);

    /// <summary>
    /// Requires a completed console configuration admission. The profile is then reread and must
    /// still equal the bootstrap snapshot before the plan is admitted.
    /// </summary>
    internal async Task AdmitAndRetainOfficialPlanAsync(InitialAdmission admission,
        GameAdapterRepositoryV2ActivationCoordinator activation,
        HttpsZipBinaryPublicationCoordinator installation, CancellationToken token)
    {
        admission.RequireLifetime(this);
        if (Interlocked.CompareExchange(ref planAdmissionAttempted, 1, 0) != 0)
            throw new InvalidOperationException("Game owner plan admission cannot be retried.");
        try
        {
            RequireAuthenticated(); token.ThrowIfCancellationRequested();
            clock!.Remaining(ConsoleOwnerStatusClock.Now()); bootstrap.RequireUnchanged(body!,
                ConsoleOwnerStatusClock.Now());
            var profile = ConsoleOwnerGameBootstrapPolicy.Validate(body!, bootstrap.AdmissionId,
                binding, ConsoleOwnerStatusClock.Now());
            var configurationAdmission = consoleLaunchAdmission ?? throw new InvalidDataException(
                "Completed console configuration admission absent.");
            configurationAdmission.RequirePlanPreparation(admission, paths, binding, profile);
            var current = await new ServerProfileStore(paths).GetAsync(binding.ProfileId, token)
                .ConfigureAwait(false) ?? throw new InvalidDataException(
                    "Actual selected profile no longer exists.");
            var bytes = ConsoleOwnerJson.Write(current);
            // The serialized profile bytes are zeroed whether or not they match.
            try { if (!body!.ProfileSnapshot.AsSpan().SequenceEqual(bytes)) throw new InvalidDataException(
                "Actual selected profile changed before plan admission."); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
            var plan = await ConsoleOwnerFrozenLaunchPlan.AdmitAsync(paths, profile, binding,
                configurationAdmission, admission, activation, installation, endpoint,
                token).ConfigureAwait(false);
            // Stored only after admission succeeds, so a failed admission leaves retainedPlan null
            // and the launch refuses.
            retainedPlan = plan;
            clock!.Remaining(ConsoleOwnerStatusClock.Now());
            admission.RequireLifetime(this);
        }
        catch { failed = true; throw; }
    }

    /// <summary>
    /// Requires a consumed bootstrap with every authentication resource present, then rechecks both
    /// leases and the owner preflight.
    /// </summary>
    private void RequireAuthenticated()
    {
        if (failed || !consumed || initialAdmission == null || body == null ||
            selfLease == null || initialPeer == null || ownerGeneration == null)
            throw new InvalidDataException("Actual retained game bootstrap admission unavailable.");
        selfLease.Recheck(); initialPeer.Recheck();
        WindowsConsoleOwnerChild.RequireOfficialOwnerPreflight(binding);
    }

    /// <summary>
    /// Accepts command connections one at a time. After each connection it tries to retire the
    /// owner resources, and it returns only with a permit.
    /// </summary>
    internal async Task<NormalOwnerExitPermit> ServeRetainedUntilNormalExitAsync()
    {
        if (Interlocked.CompareExchange(ref servingAttempted, 1, 0) != 0)
            throw new InvalidOperationException("Original retained serving cannot be retried.");
        try
        {
            var command = retainedCommand;
            // Requires a completed launch and no D retirement yet started.
            if (failed || !consumed || command == null || retainedChild == null ||
                retainedJournal == null || retainedPlan == null || originalPrepared == null ||
                launchAttempted != 1 || createInvoked != 1 || selfLease == null ||
                ownerGeneration == null || retainedD != null || normalExitPermit != null || dAttempted != 0)
                throw new InvalidDataException("Actual retained running owner resources absent.");
            selfLease.Recheck();
            // A single-instance, current-user-only pipe. FirstPipeInstance makes creation fail if
            // the name is already served.
            retainedOperationalPipe = new NamedPipeServerStream(ConsoleOwnerGameCommand.PipeName(binding),
                PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly |
                PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance, 4096, 4096);
            var pipe = retainedOperationalPipe;
            while (true)
            {
                // No cancellation token is passed, so waiting for a connection continues until a
                // client connects.
                await pipe.WaitForConnectionAsync(CancellationToken.None).ConfigureAwait(false);
                var disposition = await command.ServeConnectionAsync(pipe, CancellationToken.None)
                    .ConfigureAwait(false);
                if (disposition is not (ConsoleOwnerGameCommand.ConnectionDisposition.Completed or
                    ConsoleOwnerGameCommand.ConnectionDisposition.HelloEof))
                    throw new InvalidDataException("Unknown concrete connection disposition.");
                // A null permit means retirement has not started, so the pipe is disconnected and
                // reused for the next client.
                var permit = await TryCompleteRetainedOwnerResourcesOnceAsync().ConfigureAwait(false);
                if (permit != null)
                {
                    var operationalHandle = pipe.SafePipeHandle;
                    pipe.Dispose();
                    if (!operationalHandle.IsClosed)
                        throw new InvalidDataException("Managed operational IPC close incomplete.");
                    return permit;
                }
                pipe.Disconnect();
                // After a client closes at hello, the loop waits 100 ms before accepting the next
                // connection.
                if (disposition == ConsoleOwnerGameCommand.ConnectionDisposition.HelloEof)
                    await Task.Delay(100, CancellationToken.None).ConfigureAwait(false);
            }
        }
        catch { failed = true; throw; }
    }

    /// <summary>
    /// Refuses interrupted publication of the profile's runtime state file. For example, a state
    /// file named x.json with a sibling named .x.json.tmp is refused. The state, if present, must
    /// show the profile stopped, and the directory listing must be the same before and after.
    /// </summary>
    internal static void RequireRuntimeStartupEvidence(PeldedexPaths paths, Guid profileId)
    {
        var statePath = paths.GetServerRuntimeStatePath(profileId);
        var entries = ConsoleOwnerStartupEvidenceReader.DirectoryEntries(paths,
            paths.ServerRuntimeStateDirectory, 4096);
        var temporaryPrefix = "." + Path.GetFileName(statePath) + ".";
        if (entries.Any(path => Path.GetFileName(path).StartsWith(temporaryPrefix,
            StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("The selected profile has interrupted runtime publication evidence.");
        // Reads up to 64 KiB. An absent file gives a null status, and the bytes are zeroed after
        // use.
        var bytes = ConsoleOwnerStartupEvidenceReader.ReadOptional(paths, statePath, 64 * 1024);
        try
        {
            ServerStatus? status = bytes != null
                ? JsonSerializer.Deserialize<ServerStatus>(bytes, PeldedexJson.Options) ??
                    throw new InvalidDataException("Durable runtime state is empty.")
                : null;
            ConsoleOwnerStartupRuntimePolicy.RequireStopped(profileId, status);
        }
        finally { if (bytes != null) CryptographicOperations.ZeroMemory(bytes); }
        if (!entries.SequenceEqual(ConsoleOwnerStartupEvidenceReader.DirectoryEntries(paths,
            paths.ServerRuntimeStateDirectory, 4096), StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException("Durable runtime inventory changed during observation.");
    }

    /// <summary>
    /// Reached from the console configuration population, which then takes its configuration
    /// decision from the stored world store.
    /// </summary>
    internal async Task RetainWorldCreationStateAsync(InitialAdmission admission,
        GameAdapterRepositoryV2ActivationCoordinator activation,
        HttpsZipBinaryPublicationCoordinator installation, CancellationToken token)
    {
        admission.RequireLifetime(this);
        if (Interlocked.CompareExchange(ref worldPopulationAttempted, 1, 0) != 0)
            throw new InvalidOperationException("World state population cannot be retried.");
        try
        {
            RequireAuthenticated();
            worldCreationStore = TerrariaWorldCreationAdmissionStore.Reserve(this, admission, paths, binding);
            await worldCreationStore.PopulateAsync(activation, installation, token).ConfigureAwait(false);
        }
        catch { failed = true; throw; }
    }

    /// <summary>
    /// Win32 CreateFileW values: directory listing and attribute read access, read and write
    /// sharing, open-existing disposition, and the backup-semantics and open-reparse-point flags.
    /// </summary>
    private const uint FileListDirectory = 0x1, FileIoReadAttributes = 0x80, FileShareRead = 0x1,
        FileShareWrite = 0x2, OpenExisting = 3, FileFlagBackupSemantics = 0x02000000,
        FileFlagOpenReparsePoint = 0x00200000;
}
