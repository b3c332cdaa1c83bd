/*
 * Runs the console-owner game mode from startup to normal exit. It validates the command line,
 * discovers paths, checks the application's trust configuration and builds the adapter activation
 * and installation services. It then reserves ownership and runs authentication, configuration,
 * plan admission, a single launch and serving, in that order. A phase value follows each step so
 * that a failure can be logged under a per-admission directory. Once reservation has been
 * attempted, a failure parks the process instead of returning. The other classes are strict
 * validators over journal receipts, suspended-writer snapshots and world-creation decisions.
 */
using System.Security.Cryptography;
using Peldedex.Core;
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using Peldedex.Core.Updates;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Peldedex.Service;

/// <summary>
/// Entry point for game mode. Its outcome is 0 after a normal served exit, AdmissionFailureExitCode
/// when startup fails before reservation, and an endless park when a later step fails.
/// </summary>
internal static class ConsoleOwnerGameEntry
{
    /// <summary>
    /// Written to standard error on every startup failure. An error while writing it is ignored.
    /// </summary>
    internal const string FailureMessage =
        "Console-owner game admission failed; retained ownership, if any, remains held.";
    /// <summary>
    /// Returned only when startup fails before ownership reservation was attempted.
    /// </summary>
    internal const int AdmissionFailureExitCode = 24;

    internal static async Task<int> RunAsync(ServiceCommandLine command, CancellationToken startupToken)
    {
        // Chooses between returning the failure exit code and parking once a failure has been
        // caught.
        var ownershipAttempted = false;
        // Kept outside the try so the catch block can log into the logs directory. It stays null
        // when the failure comes before path discovery.
        PeldedexPaths? startupPaths = null;
        // Advanced before each step, so the phase that gets logged is the step that threw. Reserve
        // receives it by ref and may move it to its own finer phases.
        var startupPhase = StartupPhase.Mode;
        try
        {
            RequireMode(command);
            startupToken.ThrowIfCancellationRequested();
            startupPhase = StartupPhase.Paths;
            var paths = PeldedexPaths.Discover(AppContext.BaseDirectory, command.HomeDirectory);
            startupPaths = paths;
            startupPhase = StartupPhase.Trust;
            // The trust check needs two things: the portable root resolved from App\Service must
            // equal the discovered root (compared case-insensitively), and the endpoint options
            // must load. If either fails, startup stops in the Trust phase.
            var applicationDirectory =
                Path.Combine(paths.RootDirectory, "App", "Service");
            var portableRoot =
                OfficialEndpointOptionsLoader.ResolveServiceApplicationPortableRoot(
                    applicationDirectory);
            if (!string.Equals(portableRoot, paths.RootDirectory,
                    StringComparison.OrdinalIgnoreCase)
                || !OfficialEndpointOptionsLoader.TryLoadForServiceApplication(
                    applicationDirectory, out var endpoint))
            {
                throw new InvalidDataException(
                    "Actual game-owner application trust configuration unavailable.");
            }
            // Built from the manifest and package URIs of the endpoint that loaded above. It is
            // handed only to the reservation.
            var updateEndpoint = PeldedexUpdateEndpoint.Create(
                endpoint.PeldedexUpdateManifestUri,
                endpoint.PeldedexUpdatePackageBaseUri);
            startupPhase = StartupPhase.Composition;
            // The same activation coordinator backs the runtime profile resolver and is also
            // passed directly to the configuration and plan steps.
            var activation = new GameAdapterRepositoryV2ActivationCoordinator(
                new ConfiguredGameAdapterRepositoryV2Endpoint(endpoint),
                new EmbeddedGameAdapterCatalogV2Trust(),
                new EmbeddedGameAdapterPackageV2TrustResolver(
                    new EmbeddedPeldedexOfficialGameAdapterPackageV2Trust()),
                new CompilingGameAdapterPackageV2ActivationValidator(),
                new CurrentPeldedexVersion().Version,
                TimeProvider.System,
                new GameAdapterRepositoryV2Paths(paths));
            var activationResolver = new GameAdapterRuntimeProfileResolver(activation);
            var installation = new HttpsZipBinaryPublicationCoordinator(
                paths,
                new Peldedex.Core.Persistence.ServerProfileStore(paths),
                new Peldedex.Core.Persistence.ServerRuntimeStateStore(paths),
                activationResolver,
                new SavePublicationRecoveryState(),
                NullLogger<HttpsZipBinaryPublicationCoordinator>.Instance);
            // Last cancellation check that can still lead to the plain failure exit code. From
            // here on, a cancellation ends in the park.
            startupToken.ThrowIfCancellationRequested();
            // Set before Reserve is called, so an exception thrown inside Reserve also counts as
            // attempted ownership.
            ownershipAttempted = true;
            startupPhase = StartupPhase.Reserve;
            var lifetime = ConsoleOwnerGameOwnerLifetime.Reserve(
                paths,
                command.ConsoleOwnerAdmissionId!.Value,
                updateEndpoint,
                startupToken,
                ref startupPhase);
            startupPhase = StartupPhase.Authentication;
            // The initial authentication result is passed unchanged to every later lifetime step.
            var initial = await lifetime.AuthenticateInitialServiceAsync(startupToken)
                .ConfigureAwait(false);
            startupPhase = StartupPhase.Configuration;
            await lifetime.RetainConsoleLaunchAdmissionAsync(
                    initial,
                    activation,
                    installation,
                    startupToken)
                .ConfigureAwait(false);
            startupPhase = StartupPhase.Plan;
            await lifetime.AdmitAndRetainOfficialPlanAsync(
                    initial,
                    activation,
                    installation,
                    startupToken)
                .ConfigureAwait(false);
            startupPhase = StartupPhase.Launch;
            lifetime.LaunchRetainedOnce(initial, startupToken);
            // The result of serving must be consumed against the same lifetime before 0 is
            // returned.
            startupPhase = StartupPhase.Serving;
            (await lifetime.ServeRetainedUntilNormalExitAsync().ConfigureAwait(false)).
                ConsumeForNormalReturn(lifetime);
            return 0;
        }
        catch (Exception startupFailure)
        {
            // Best-effort failure record. It writes nothing when paths or the admission id are not
            // yet known.
            TryWriteStartupFailure(
                startupPaths,
                command?.ConsoleOwnerAdmissionId,
                startupPhase,
                startupFailure);
            try
            {
                Console.Error.WriteLine(FailureMessage);
            }
            catch (Exception)
            {
            }
            // Before reservation nothing is retained, so the process can simply exit with the
            // admission failure code.
            if (!ownershipAttempted)
            {
                return AdmissionFailureExitCode;
            }
            // Never completes, because it is an infinite delay with no cancellation token. The
            // process keeps whatever ownership it retained, and the exception below is reached
            // only if the delay ever returned.
            await ParkRetainedAsync().ConfigureAwait(false);
            throw new InvalidOperationException(
                "The noncancelable retained-owner park unexpectedly completed.");
        }
    }

    /// <summary>
    /// Accepts only Game mode, a non-empty admission id and no firewall broker or pipe names. The
    /// home directory must be fully qualified, free of control characters and start with a drive
    /// letter, a colon and a backslash. For example, "C:\Home" passes, while "C:Home" fails at the
    /// third character and "\\host\share" fails at the colon check.
    /// </summary>
    internal static void RequireMode(ServiceCommandLine command)
    {
        if (command is null
            || command.ConsoleOwnerMode != ConsoleOwnerCommandMode.Game
            || command.HomeDirectory is not { Length: >= 3 } home
            || !Path.IsPathFullyQualified(home)
            || home.Any(char.IsControl)
            || !char.IsAsciiLetter(home[0])
            || home[1] != ':'
            || home[2] != '\\'
            || command.ConsoleOwnerAdmissionId is not { } admission
            || admission == Guid.Empty
            || command.FirewallBroker
            || command.FirewallAuthorizationPipeName is not null
            || command.TemporaryEndpointPipeName is not null)
        {
            throw new InvalidDataException(
                "Console-owner game mode accepts only fixed explicit admission and home.");
        }
    }

    /// <summary>
    /// Logged as an integer. Values 1 to 10 are the top-level steps, 20 to 28 are reservation
    /// sub-phases, and 0 stands for unknown.
    /// </summary>
    internal enum StartupPhase
    {
        Unknown = 0,
        Mode = 1,
        Paths = 2,
        Trust = 3,
        Composition = 4,
        Reserve = 5,
        Authentication = 6,
        Configuration = 7,
        Plan = 8,
        Launch = 9,
        Serving = 10,
        Selection = 20,
        OrdinaryUser = 21,
        Registry = 22,
        Generation = 23,
        SelfIdentity = 24,
        SelfLease = 25,
        Preflight = 26,
        BootstrapRead = 27,
        ReserveComplete = 28
    }

    /// <summary>
    /// Produces a single invariant-culture line. A phase outside the enum is written as 0, so phase
    /// Plan gives "ConsoleOwnerGameStartup;Phase=8;" followed by the exception description. A
    /// result longer than 1280 characters is replaced by a fixed overflow marker rather than
    /// truncated.
    /// </summary>
    internal static string DescribeStartupFailure(StartupPhase phase, Exception error)
    {
        var value = FormattableString.Invariant(
            $"ConsoleOwnerGameStartup;Phase={(Enum.IsDefined(phase) ? (int)phase : 0)};")
            + PeldedexFileLoggerProvider.DescribeClosedException(error);
        return value.Length > 1280
            ? "ConsoleOwnerGameStartup;Overflow=1"
            : value;
    }

    /// <summary>
    /// Writes at most one error entry per admission id, and only on Windows. Every exception inside
    /// it is swallowed, so logging can never replace the original failure.
    /// </summary>
    private static void TryWriteStartupFailure(
        PeldedexPaths? paths,
        Guid? admissionId,
        StartupPhase phase,
        Exception error)
    {
        try
        {
            if (!OperatingSystem.IsWindows() || paths is null || admissionId is null
                || admissionId == Guid.Empty)
            {
                return;
            }
            // Repeats the portable-root check from startup, so the log is written only under a
            // root that passed the same comparison.
            var portableRoot = OfficialEndpointOptionsLoader
                .ResolveServiceApplicationPortableRoot(
                    Path.Combine(paths.RootDirectory, "App", "Service"));
            if (!string.Equals(portableRoot, paths.RootDirectory,
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // Pins the logs directory under the root while the collection directory is created and
            // inspected.
            using var runtimeExactness = ConsoleOwnerFileSafety.PinDirectoryTree(
                paths.RootDirectory,
                paths.LogsDirectory);
            var ownedFiles = new ConsoleOwnerPrivateFiles(paths);
            var collection = Path.Combine(paths.LogsDirectory, "ConsoleOwnerGame");
            // The shared collection directory is created without restricted access, while each
            // per-admission directory below it is created with restricted access.
            ownedFiles.EnsureDirectory(collection, restrictAcl: false);
            using var collectionExactness = ConsoleOwnerFileSafety.PinDirectoryTree(
                paths.RootDirectory,
                collection);
            // Taking 33 entries is enough to test the bound. With 32 or more entries present
            // nothing is written, so at most 31 existing entries plus the new one can exist.
            var visible = Directory.EnumerateFileSystemEntries(collection).Take(33).ToArray();
            if (visible.Length >= 32)
            {
                return;
            }
            // Every existing entry must be a directory named by a non-empty GUID in "N" format (32
            // hex digits). Any other entry stops logging altogether.
            foreach (var entry in visible)
            {
                if (!Guid.TryParseExact(Path.GetFileName(entry), "N", out var candidate)
                    || candidate == Guid.Empty)
                {
                    return;
                }
                ownedFiles.RequireDirectory(entry);
            }
            var directory = Path.Combine(collection, admissionId.Value.ToString("N"));
            ownedFiles.EnsureDirectory(directory, restrictAcl: true);
            using var exactness = ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory, directory);
            ownedFiles.RequireDirectory(directory);
            // A non-empty admission directory means a record already exists, so a repeated failure
            // under the same id writes nothing.
            if (Directory.EnumerateFileSystemEntries(directory).Any())
            {
                return;
            }
            // The formatter returns the state string as is, so the log entry is exactly the
            // DescribeStartupFailure text.
            using var provider = new PeldedexFileLoggerProvider(
                Path.Combine(directory, "Peldedex.Service.log"),
                ownerOnlyProgramDataSink: null);
            provider.CreateLogger("ConsoleOwnerGameStartup").Log(
                LogLevel.Error,
                default(EventId),
                DescribeStartupFailure(phase, error),
                null,
                (state, _) => state);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Uses CancellationToken.None so that nothing can wake the park.
    /// </summary>
    private static Task ParkRetainedAsync() =>
        Task.Delay(Timeout.InfiniteTimeSpan, CancellationToken.None);
}

/// <summary>
/// Rules for finishing a stop that has already been delivered to the running game. Deadlines and
/// high-water marks are milliseconds on the owner's clock, passed in by the caller.
/// </summary>
internal static class ConsoleOwnerGameExitTransaction
{
    /// <summary>
    /// Requires high-water &lt;= now &lt; deadline. With high-water 1000, deadline 5000 and now
    /// 1200 the result is 3800 ms. A now of 900 throws StopClockRegressed, and a now of 5000 throws
    /// StopDeadlineExceeded.
    /// </summary>
    internal static TimeSpan Remaining(ConsoleOwnerGameReceipt delivered, ulong now)
    {
        RequireDelivered(delivered);
        var stop = delivered.Stop!;
        if (now < stop.HighWaterMilliseconds)
        {
            throw new ConsoleOwnerGameWriteRefusal(ConsoleOwnerGameHold.StopClockRegressed);
        }
        if (now >= stop.DeadlineMilliseconds)
        {
            throw new ConsoleOwnerGameWriteRefusal(ConsoleOwnerGameHold.StopDeadlineExceeded);
        }
        return TimeSpan.FromMilliseconds(stop.DeadlineMilliseconds - now);
    }

    /// <summary>
    /// True only while the stop is still at Delivered and the phase is Running. A Held phase or an
    /// already recorded exit gives false, and a changed stop throws.
    /// </summary>
    internal static bool CanObserve(
        ConsoleOwnerGameReceipt original,
        ConsoleOwnerGameReceipt current)
    {
        RequireDelivered(original);
        RequireSameStop(original, current);
        return current.Phase == ConsoleOwnerGamePhase.Running
            && current.Stop!.Stage == ConsoleOwnerGameStopStage.Delivered;
    }

    /// <summary>
    /// Records an observed exit exactly once. A Held journal is returned as is, and a retained exit
    /// is returned only when it equals the observed one. A declined advance returns null. A
    /// successful advance is read back and must match exactly.
    /// </summary>
    internal static ConsoleOwnerGameReceipt? CommitObserved(
        ConsoleOwnerGameReceipt original,
        IConsoleOwnerGameStopJournal journal,
        ConsoleOwnerGameExit observed,
        Func<ulong> ownerClock)
    {
        RequireDelivered(original);
        var current = journal.Read(original.Binding);
        RequireSameStop(original, current);
        if (current.Phase == ConsoleOwnerGamePhase.Held)
        {
            return current;
        }
        if (current.Stop!.Stage == ConsoleOwnerGameStopStage.ExitedSaveUnverified)
        {
            // Replaying the same exit is idempotent. A different exit for an already exited stop
            // is treated as corrupt.
            if (current.Stop.Exit != observed)
            {
                throw new InvalidDataException("Retained terminal exit changed.");
            }
            return current;
        }
        // Beyond this point the stop must still be at Delivered and have a child, whose start time
        // is used below.
        RequireDelivered(current);
        // The exit time must not come before the child's recorded start and must fit within the
        // largest DateTimeOffset FileTime.
        if (observed is null
            || observed.ExitedAtFileTimeUtc < current.Child!.Process.StartedAtFileTimeUtc
            || observed.ExitedAtFileTimeUtc > DateTimeOffset.MaxValue.ToFileTime())
        {
            throw new InvalidDataException("Retained exit metadata invalid.");
        }
        var now = ownerClock();
        // Called only for its checks, and its return value is discarded. The advance is refused if
        // the clock regressed or the deadline passed.
        Remaining(current, now);
        var stop = current.Stop;
        // Carries forward the current revision, request id and owner epoch. The new high-water
        // mark is now.
        if (!journal.TryAdvanceStop(
                current.Binding,
                current.Revision,
                stop!.RequestId,
                stop.OwnerEpoch,
                now,
                ConsoleOwnerGameStopStage.ExitedSaveUnverified,
                observed))
        {
            return null;
        }
        var committed = journal.Read(current.Binding);
        RequireSameStop(original, committed);
        // The acknowledgment must show exactly one revision step (a checked add, so overflow
        // throws), the new stage, the same exit and a high-water mark equal to the now that was
        // written.
        if (committed.Phase != ConsoleOwnerGamePhase.Running
            || committed.Revision != checked(current.Revision + 1)
            || committed.Stop!.Stage != ConsoleOwnerGameStopStage.ExitedSaveUnverified
            || committed.Stop.Exit != observed
            || committed.Stop.HighWaterMilliseconds != now)
        {
            throw new InvalidDataException("Exact retained exit journal acknowledgment absent.");
        }
        return committed;
    }

    /// <summary>
    /// Moves a still-delivered stop to Held with the given reason. An unknown hold throws before
    /// the try block, so it reaches the caller. Journal and validation failures are swallowed, and
    /// the result of TryAdvance is ignored.
    /// </summary>
    internal static void TryHoldDelivered(
        ConsoleOwnerGameReceipt original,
        IConsoleOwnerGameStopJournal journal,
        ConsoleOwnerGameHold hold)
    {
        if (hold is not (ConsoleOwnerGameHold.JournalUncertain
            or ConsoleOwnerGameHold.ExitUnobservable
            or ConsoleOwnerGameHold.StopClockRegressed
            or ConsoleOwnerGameHold.StopDeadlineExceeded))
        {
            throw new InvalidDataException("Unknown exit observation hold.");
        }
        try
        {
            RequireDelivered(original);
            var current = journal.Read(original.Binding);
            RequireSameStop(original, current);
            if (current.Phase == ConsoleOwnerGamePhase.Running
                && current.Stop!.Stage == ConsoleOwnerGameStopStage.Delivered)
            {
                ((IConsoleOwnerGameJournal)journal).TryAdvance(
                    current.Binding,
                    current.Revision,
                    ConsoleOwnerGamePhase.Held,
                    null,
                    hold);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Requires a valid receipt in Running with the stop at Delivered and a recorded child.
    /// </summary>
    private static void RequireDelivered(ConsoleOwnerGameReceipt receipt)
    {
        ConsoleOwnerGameContract.Validate(receipt);
        if (receipt.Phase != ConsoleOwnerGamePhase.Running
            || receipt.Stop?.Stage != ConsoleOwnerGameStopStage.Delivered
            || receipt.Child is null)
        {
            throw new InvalidDataException("Exact delivered game stop required.");
        }
    }

    /// <summary>
    /// Identity, plan, protected fields, request id, epoch, admission time and deadline must stay
    /// fixed. Revision and high-water mark may only stay the same or grow. The stage must be
    /// Delivered or ExitedSaveUnverified.
    /// </summary>
    private static void RequireSameStop(
        ConsoleOwnerGameReceipt original,
        ConsoleOwnerGameReceipt current)
    {
        ConsoleOwnerGameContract.Validate(current);
        var originalStop = original.Stop!;
        var currentStop = current.Stop;
        if (current.Binding != original.Binding
            || current.Owner != original.Owner
            || current.Child != original.Child
            || current.RunId != original.RunId
            || current.PlanId != original.PlanId
            || current.Revision < original.Revision
            || current.ProtectedLaunchPlan != original.ProtectedLaunchPlan
            || current.ProtectedSessionKey != original.ProtectedSessionKey
            || currentStop is null
            || currentStop.RequestId != originalStop.RequestId
            || currentStop.OwnerEpoch != originalStop.OwnerEpoch
            || currentStop.AdmittedMilliseconds != originalStop.AdmittedMilliseconds
            || currentStop.DeadlineMilliseconds != originalStop.DeadlineMilliseconds
            || currentStop.HighWaterMilliseconds < originalStop.HighWaterMilliseconds
            || (currentStop.Stage is not (ConsoleOwnerGameStopStage.Delivered
                or ConsoleOwnerGameStopStage.ExitedSaveUnverified)))
        {
            throw new InvalidDataException("Original retained game stop changed.");
        }
    }
}

/// <summary>
/// The pre-execution journal has fixed revisions: Prepared is 1, ChildRecorded is 2, ResumeIntent
/// is 3 and the initial Running state is 4.
/// </summary>
internal static class ConsoleOwnerGameLaunchAdmissionPolicy
{
    /// <summary>
    /// Requires the exact first journal entry: the given binding, owner, run and plan at revision
    /// 1, with no child, hold, stop, control peer or resources.
    /// </summary>
    internal static void RequirePrepared(
        ConsoleOwnerGameReceipt value,
        ConsoleOwnerBinding binding,
        ConsoleOwnerProcessIdentity owner,
        Guid runId,
        Guid planId)
    {
        ConsoleOwnerGameContract.Validate(value);
        if (value.Binding != binding
            || value.Owner != owner
            || value.RunId != runId
            || value.PlanId != planId
            || value.Phase != ConsoleOwnerGamePhase.Prepared
            || value.Revision != 1
            || value.Child is not null
            || value.Hold != ConsoleOwnerGameHold.None
            || value.Stop is not null
            || value.ControlPeer is not null
            || value.Resources is not null)
        {
            throw new InvalidDataException("Exact original prepared launch journal differs.");
        }
    }

    /// <summary>
    /// Checks the current entry against a valid original at the revision fixed for the requested
    /// phase. Any phase other than the three listed throws.
    /// </summary>
    internal static void RequirePhase(
        ConsoleOwnerGameReceipt current,
        ConsoleOwnerGameReceipt original,
        ConsoleOwnerGamePhase phase,
        ConsoleOwnerGameChild? child)
    {
        RequirePrepared(
            original,
            original.Binding,
            original.Owner,
            original.RunId,
            original.PlanId);
        ConsoleOwnerGameContract.Validate(current);
        var revision = phase switch
        {
            ConsoleOwnerGamePhase.Prepared => 1L,
            ConsoleOwnerGamePhase.ChildRecorded => 2L,
            ConsoleOwnerGamePhase.ResumeIntent => 3L,
            _ => throw new InvalidDataException("Not an original pre-execution journal phase.")
        };
        // The final term ties the child to the phase: the expected child is null for Prepared and
        // non-null for the two later phases.
        if (current.Binding != original.Binding
            || current.Owner != original.Owner
            || current.RunId != original.RunId
            || current.PlanId != original.PlanId
            || current.ProtectedLaunchPlan != original.ProtectedLaunchPlan
            || current.ProtectedSessionKey != original.ProtectedSessionKey
            || current.Phase != phase
            || current.Revision != revision
            || current.Child != child
            || current.Hold != ConsoleOwnerGameHold.None
            || current.Stop is not null
            || current.ControlPeer is not null
            || current.Resources is not null
            || ((phase == ConsoleOwnerGamePhase.Prepared) != (child is null)))
        {
            throw new InvalidDataException("Exact current pre-execution journal differs.");
        }
    }

    /// <summary>
    /// Same checks as RequirePhase, but for the Running phase at revision 4 with the given child.
    /// </summary>
    internal static void RequireInitialRunning(
        ConsoleOwnerGameReceipt current,
        ConsoleOwnerGameReceipt original,
        ConsoleOwnerGameChild child)
    {
        RequirePrepared(
            original,
            original.Binding,
            original.Owner,
            original.RunId,
            original.PlanId);
        ConsoleOwnerGameContract.Validate(current);
        if (current.Binding != original.Binding
            || current.Owner != original.Owner
            || current.RunId != original.RunId
            || current.PlanId != original.PlanId
            || current.ProtectedLaunchPlan != original.ProtectedLaunchPlan
            || current.ProtectedSessionKey != original.ProtectedSessionKey
            || current.Phase != ConsoleOwnerGamePhase.Running
            || current.Revision != 4
            || current.Child != child
            || current.Hold != ConsoleOwnerGameHold.None
            || current.Stop is not null
            || current.ControlPeer is not null
            || current.Resources is not null)
        {
            throw new InvalidDataException("Exact initial running journal differs.");
        }
    }
}

internal static class ConsoleOwnerSuspendedWriterPolicy
{
    /// <summary>
    /// Upper bound on the candidate count. A count of 0 also fails.
    /// </summary>
    internal const int MaximumCandidates = 32;

    internal static void RequireCandidateBound(int count)
    {
        if (count < 1 || count > MaximumCandidates)
        {
            throw new InvalidDataException(
                "Official suspended writer inventory unavailable or oversized.");
        }
    }

    /// <summary>
    /// The two snapshots must be equal, with a non-zero pid, a positive start time and session, and
    /// a fully qualified path. The retained image must be the official executable. A process that
    /// is not running is Retired whatever its path, a running process at another path is
    /// DifferentExecutable, and a running official process that differs from the retained pid,
    /// start time or session throws.
    /// </summary>
    internal static ConsoleOwnerSuspendedWriterObservation Classify(
        KernelProcessIdentitySnapshot first,
        KernelProcessIdentitySnapshot second,
        ConsoleOwnerProcessIdentity retained,
        string officialExecutable)
    {
        ConsoleOwnerJson.Validate(retained);
        if (first is null || second is null || first != second
            || first.ProcessId == 0 || first.StartedAtFileTimeUtc <= 0
            || first.SessionId <= 0
            || string.IsNullOrEmpty(first.ExecutablePath)
            || !Path.IsPathFullyQualified(first.ExecutablePath)
            || !string.Equals(
                retained.Image,
                officialExecutable,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "Signed writer observation is unavailable or changed.");
        }
        // Builds a process identity from the snapshot so it passes the same validation that
        // retained identities must pass.
        ConsoleOwnerJson.Validate(new ConsoleOwnerProcessIdentity(
            first.ProcessId,
            first.StartedAtFileTimeUtc,
            first.SessionId,
            first.ExecutablePath));
        if (!first.IsRunning)
        {
            return ConsoleOwnerSuspendedWriterObservation.Retired;
        }
        if (!string.Equals(
                first.ExecutablePath,
                officialExecutable,
                StringComparison.OrdinalIgnoreCase))
        {
            return ConsoleOwnerSuspendedWriterObservation.DifferentExecutable;
        }
        if (first.ProcessId != retained.Pid
            || first.StartedAtFileTimeUtc != retained.StartedAtFileTimeUtc
            || first.SessionId != retained.WindowsSession)
        {
            throw new InvalidDataException(
                "Another signed writer is live or the retained tuple differs.");
        }
        return ConsoleOwnerSuspendedWriterObservation.ExactRetainedChild;
    }
}

internal static class TerrariaWorldExecutionPolicy
{
    /// <summary>
    /// A null, Undecided or undefined decision throws. ReserveCreation requires record phase None,
    /// an absent target and no prior non-session evidence. Any other defined decision requires the
    /// target to be an existing regular world.
    /// </summary>
    internal static void RequireOriginalTarget(
        TerrariaWorldCreationDecision? originalDecision,
        TerrariaWorldCreationPhase recordPhase,
        TerrariaWorldTargetObservation observation,
        bool priorNonSessionEvidence)
    {
        if (originalDecision is null or TerrariaWorldCreationDecision.Undecided
            || !Enum.IsDefined(originalDecision.Value)
            || !Enum.IsDefined(recordPhase)
            || !Enum.IsDefined(observation))
        {
            throw new InvalidDataException("Original world execution decision unavailable.");
        }
        if (originalDecision.Value == TerrariaWorldCreationDecision.ReserveCreation)
        {
            if (recordPhase != TerrariaWorldCreationPhase.None
                || observation != TerrariaWorldTargetObservation.Absent
                || priorNonSessionEvidence)
            {
                throw new InvalidDataException(
                    "Original fresh-world execution target changed.");
            }
        }
        else if (observation != TerrariaWorldTargetObservation.ExistingRegularWorld)
        {
            throw new InvalidDataException(
                "Original existing-world execution target changed.");
        }
    }
}
