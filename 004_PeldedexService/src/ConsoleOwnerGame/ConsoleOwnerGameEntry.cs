/*
 * Runs the console-owner game mode from command-line validation to a served game, and records
 * which step failed if it does not get there. It validates the command, discovers the paths,
 * checks that the application's portable root matches the discovered root, and loads the trust
 * configuration. It then builds the package activation and installation coordinators and hands
 * them to ConsoleOwnerGameOwnerLifetime. That lifetime runs in a fixed order: reserve,
 * authenticate, retain configuration, admit the plan, launch once, then serve. A shared phase
 * value follows this progress so that a failure can be logged with its phase. A failure before
 * ownership is attempted returns an exit code, and any later failure parks the process forever.
 */
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.ConsoleOwnerGame;

internal static class ConsoleOwnerGameEntry
{
    /// <summary>
    /// Written to standard error on every failure path, whether or not ownership was attempted.
    /// </summary>
    internal const string FailureMessage = "Console-owner game admission failed; retained ownership, if any, remains held.";
    /// <summary>
    /// Returned only when the failure happened before ownershipAttempted was set.
    /// </summary>
    internal const int AdmissionFailureExitCode = 24;

    internal static async Task<int> RunAsync(Service.Hosting.ServiceCommandLine command, CancellationToken startupToken)
    {
        // Decides the failure outcome in the catch block: false returns AdmissionFailureExitCode,
        // true parks forever.
        bool ownershipAttempted = false;
        Core.Paths.PeldedexPaths? paths = null;
        // Advanced before each step so the catch block knows how far startup got. It is
        // nullable-free and starts at Mode, so a failure in RequireMode logs Phase=1.
        StartupPhase phase = StartupPhase.Mode;
        try
        {
            RequireMode(command);
            startupToken.ThrowIfCancellationRequested();
            phase = StartupPhase.Paths;
            paths = Core.Paths.PeldedexPaths.Discover(AppContext.BaseDirectory, command.HomeDirectory);
            phase = StartupPhase.Trust;
            // The portable root resolved from RootDirectory\App\Service must equal the discovered
            // root, compared case-insensitively, and the trust options must load. If either check
            // fails, the failure is raised in the Trust phase, before any ownership.
            string actualPortableRoot = Core.Configuration.OfficialEndpointOptionsLoader.ResolveServiceApplicationPortableRoot(
                Path.Combine(paths.RootDirectory, "App", "Service"));
            if (!string.Equals(actualPortableRoot, paths.RootDirectory, StringComparison.OrdinalIgnoreCase)
                || !Core.Configuration.OfficialEndpointOptionsLoader.TryLoadForServiceApplication(
                    Path.Combine(paths.RootDirectory, "App", "Service"),
                    out Core.Configuration.OfficialEndpointOptions? applicationTrust))
            {
                throw new InvalidDataException("Actual game-owner application trust configuration unavailable.");
            }

            Core.Updates.PeldedexUpdateEndpoint updateEndpoint = Core.Updates.PeldedexUpdateEndpoint.Create(
                applicationTrust.PeldedexUpdateManifestUri,
                applicationTrust.PeldedexUpdatePackageBaseUri);
            phase = StartupPhase.Composition;
            // A single activation coordinator is shared by the runtime profile resolver, the
            // installation coordinator (through that resolver) and the later lifetime steps. It is
            // built with embedded catalog and package trust, the current version, the system clock
            // and unprotected repository paths.
            var activationCoordinator = new Service.Packages.GameAdapterRepositoryV2ActivationCoordinator(
                new Service.Packages.ConfiguredGameAdapterRepositoryV2Endpoint(applicationTrust),
                new Service.Packages.EmbeddedGameAdapterCatalogV2Trust(),
                new Service.Packages.EmbeddedGameAdapterPackageV2TrustResolver(
                    new Service.Packages.EmbeddedPeldedexOfficialGameAdapterPackageV2Trust()),
                new Service.Packages.CompilingGameAdapterPackageV2ActivationValidator(),
                new Service.Updates.CurrentPeldedexVersion().Version,
                TimeProvider.System,
                new Service.GameAdapterRepositoryV2Paths(paths, Service.Packages.PackageStoreProtection.None));
            var runtimeProfileResolver = new Service.GameAdapters.GameAdapterRuntimeProfileResolver(
                activationCoordinator);
            var installationCoordinator = new Service.Packages.HttpsZipBinaryPublicationCoordinator(
                paths,
                new Core.Persistence.ServerProfileStore(paths),
                new Core.Persistence.ServerRuntimeStateStore(paths),
                runtimeProfileResolver,
                new Service.Backups.SavePublicationRecoveryState(),
                Microsoft.Extensions.Logging.Abstractions.NullLogger<Service.Packages.HttpsZipBinaryPublicationCoordinator>.Instance);
            // This is the last cancellation check that can still end with an exit code. Once
            // ownershipAttempted is set, a cancellation thrown by any later awaited step reaches
            // the catch block and parks instead.
            startupToken.ThrowIfCancellationRequested();
            // Set before Reserve is called, so even a Reserve that throws partway counts as
            // attempted and leads to the park.
            ownershipAttempted = true;
            phase = StartupPhase.Reserve;
            // RequireMode has already guaranteed a non-empty admission id, so .Value cannot fail
            // here. The phase is passed by ref, so the catch block sees whatever value Reserve
            // last stored.
            var lifetime = ConsoleOwnerGameOwnerLifetime.Reserve(
                paths, command.ConsoleOwnerAdmissionId!.Value, updateEndpoint, startupToken, ref phase);
            phase = StartupPhase.Authentication;
            ConsoleOwnerGameOwnerLifetime.InitialAdmission initial =
                await lifetime.AuthenticateInitialServiceAsync(startupToken).ConfigureAwait(false);
            phase = StartupPhase.Configuration;
            await lifetime.RetainConsoleLaunchAdmissionAsync(
                initial,
                activationCoordinator,
                installationCoordinator,
                startupToken).ConfigureAwait(false);
            phase = StartupPhase.Plan;
            await lifetime.AdmitAndRetainOfficialPlanAsync(
                initial,
                activationCoordinator,
                installationCoordinator,
                startupToken).ConfigureAwait(false);
            phase = StartupPhase.Launch;
            lifetime.LaunchRetainedOnce(initial, startupToken);
            phase = StartupPhase.Serving;
            ConsoleOwnerGameOwnerLifetime.NormalOwnerExitPermit outcome = await lifetime
                .ServeRetainedUntilNormalExitAsync()
                .ConfigureAwait(false);
            // The permit is consumed against the same lifetime before the only path that returns
            // 0.
            outcome.ConsumeForNormalReturn(lifetime);
            return 0;
        }
        catch (Exception error)
        {
            // When paths is still null (a failure in Mode or Paths), TryWriteStartupFailure writes
            // nothing, so only failures from Trust onward leave a file.
            TryWriteStartupFailure(paths, command?.ConsoleOwnerAdmissionId, phase, error);
            try
            {
                Console.Error.WriteLine(FailureMessage);
            }
            catch (Exception)
            {
                // Hidden operational output is observability only; never rethrow or resume.
            }

            // Only a pre-ownership failure exits with a code.
            if (!ownershipAttempted)
            {
                return AdmissionFailureExitCode;
            }

            // Once ownership was attempted, a failure never resumes, shuts down, or releases the scope.
            await ParkRetainedAsync().ConfigureAwait(false);
            throw new InvalidOperationException("The noncancelable retained-owner park unexpectedly completed.");
        }
    }

    /// <summary>
    /// Accepts only game mode with a drive-letter home such as "C:\..." and a non-empty admission
    /// id, with the firewall broker off and no pipe names. For example, "C:\" passes the shape
    /// checks, while a UNC path fails the home[1] == ':' check. Any mismatch throws and is reported
    /// in the Mode phase.
    /// </summary>
    internal static void RequireMode(Service.Hosting.ServiceCommandLine command)
    {
        string? home = command?.HomeDirectory;
        if (command is null
            || command.ConsoleOwnerMode != Service.Hosting.ConsoleOwnerCommandMode.Game
            || home is null || home.Length < 3 || !Path.IsPathFullyQualified(home)
            || home.Any(char.IsControl) || !char.IsAsciiLetter(home[0]) || home[1] != ':' || home[2] != '\\'
            || command.ConsoleOwnerAdmissionId is null || command.ConsoleOwnerAdmissionId == Guid.Empty
            || command.FirewallBroker || command.FirewallAuthorizationPipeName is not null
            || command.TemporaryEndpointPipeName is not null)
        {
            throw new InvalidDataException("Console-owner game mode accepts only fixed explicit admission and home.");
        }
    }

    internal static string DescribeStartupFailure(StartupPhase phase, Exception error)
    {
        // A phase value outside the enum is logged as 0. Plan, for example, produces
        // "ConsoleOwnerGameStartup;Phase=8;" followed by the closed exception description,
        // formatted with the invariant culture.
        int fixedPhase = Enum.IsDefined(phase) ? (int)phase : (int)StartupPhase.Unknown;
        string description = string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"ConsoleOwnerGameStartup;Phase={fixedPhase};")
            + Service.Hosting.PeldedexFileLoggerProvider.DescribeClosedException(error);
        // An oversized description is replaced by a fixed overflow marker.
        return description.Length <= 1280 ? description : "ConsoleOwnerGameStartup;Overflow=1";
    }

    /// <summary>
    /// Writes at most one startup log per admission, to Logs\ConsoleOwnerGame\&lt;admission id in N
    /// format&gt;\Peldedex.Service.log. It does so only on Windows and only after re-checking that
    /// the portable root matches. Every failure inside it is swallowed.
    /// </summary>
    private static void TryWriteStartupFailure(
        Core.Paths.PeldedexPaths? paths,
        Guid? admissionId,
        StartupPhase phase,
        Exception error)
    {
        try
        {
            if (!OperatingSystem.IsWindows() || paths is null || admissionId is null || admissionId == Guid.Empty)
            {
                return;
            }

            if (!string.Equals(
                Core.Configuration.OfficialEndpointOptionsLoader.ResolveServiceApplicationPortableRoot(
                    Path.Combine(paths.RootDirectory, "App", "Service")),
                paths.RootDirectory,
                StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            using IDisposable frozenRoot = Service.ConsoleOwner.ConsoleOwnerFileSafety.PinDirectoryTree(
                paths.RootDirectory, paths.LogsDirectory);

            var privateFiles = new Service.ConsoleOwner.ConsoleOwnerPrivateFiles(paths);
            string root = Path.Combine(paths.LogsDirectory, "ConsoleOwnerGame");
            privateFiles.EnsureDirectory(root, exclusive: false);
            using IDisposable logsRoot = Service.ConsoleOwner.ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory, root);
            // Exact bounded high-watermark before admitting another sibling.
            string[] siblings = Directory.EnumerateFileSystemEntries(root).Take(33).ToArray();
            // With 31 existing entries, a 32nd directory can be created. With 32 or more, nothing
            // is written. Take(33) limits how far the enumeration goes.
            if (siblings.Length >= 32)
            {
                return;
            }

            foreach (string sibling in siblings)
            {
                // Every existing entry must be named as a non-empty N-format GUID and be a
                // directory. One foreign entry stops the write.
                if (!Guid.TryParseExact(Path.GetFileName(sibling), "N", out Guid parsedSibling) || parsedSibling == Guid.Empty)
                {
                    return;
                }

                privateFiles.RequireDirectory(sibling);
            }

            string directory = Path.Combine(root, admissionId.Value.ToString("N"));
            // Unlike the shared parent, this per-admission directory is requested with exclusive:
            // true.
            privateFiles.EnsureDirectory(directory, exclusive: true);
            using IDisposable nameBoundDirectory = Service.ConsoleOwner.ConsoleOwnerFileSafety.PinDirectoryTree(paths.RootDirectory, directory);
            privateFiles.RequireDirectory(directory);
            // A directory that already holds anything is left untouched, which keeps it to one
            // startup file per admission.
            if (Directory.EnumerateFileSystemEntries(directory).Take(1).Any())
            {
                return;
            }

            // Exactly one empty pre-owner startup file. Payload content is classified and data-only.
            string logPath = Path.Combine(directory, "Peldedex.Service.log");
            using var provider = new Service.Hosting.PeldedexFileLoggerProvider(logPath);
            // The exception argument is null and the formatter returns only the state. As a
            // result, the error reaches the file only through DescribeStartupFailure's bounded
            // text.
            provider.CreateLogger("ConsoleOwnerGameStartup").Log(
                LogLevel.Error,
                new EventId(0),
                DescribeStartupFailure(phase, error),
                null,
                static (string state, Exception? _) => state);
        }
        catch (Exception)
        {
            // Logging is hidden operational observability; its failure never releases, resumes, or retries ownership.
        }
    }

    // Infinite, noncancelable wait: nothing completes it.
    private static Task ParkRetainedAsync() => Task.Delay(Timeout.InfiniteTimeSpan, CancellationToken.None);

    /// <summary>
    /// DescribeStartupFailure logs these values as integers, so reordering or renumbering them
    /// changes the meaning of logged phases. From Selection on, the numbering starts at 20
    /// (Selection through ReserveComplete are 20 to 28).
    /// </summary>
    internal enum StartupPhase
    {
        Unknown,
        Mode,
        Paths,
        Trust,
        Composition,
        Reserve,
        Authentication,
        Configuration,
        Plan,
        Launch,
        Serving,
        Selection = 20,
        OrdinaryUser,
        Registry,
        Generation,
        SelfIdentity,
        SelfLease,
        Preflight,
        BootstrapRead,
        ReserveComplete
    }
}
