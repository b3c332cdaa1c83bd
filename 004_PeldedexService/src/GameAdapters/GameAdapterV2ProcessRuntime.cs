/*
 * Builds and checks the process launch plan for a game server from a resolved profile and its
 * compiled signed schema-v2 adapter package, and later picks out the running process that belongs
 * to that launch. PrepareLaunch and PrepareConsoleOwnerLaunch each confirm that the profile and
 * package identities match exactly, then share PrepareLaunchCore. That method resolves the
 * installation root, executable, working directory and executable allowlists, and checks that each
 * path stays under its bound and does not pass through a reparse point.
 * EnsureProfileWorkingDirectoryWhileStopped creates a per-profile working directory one segment at
 * a time, and only for a stopped server. SelectManagedProcess filters candidate processes by
 * start-time window and allowlist, and accepts at most one match.
 */
using System.Diagnostics;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;
using Peldedex.Service.ConsoleOwner;
using Peldedex.Service.ConsoleOwnerGame;
using Peldedex.Service.Firewall;
using Peldedex.Service.Games;
using Peldedex.Service.Packages;
using Peldedex.Service.Supervisor;

namespace Peldedex.Service.GameAdapters;

internal sealed class GameAdapterV2ProcessRuntime
{
    /// <summary>
    /// Lets a candidate count even if it started slightly before the recorded launch intent. For an
    /// intent at T, the earliest accepted start is T minus 2 seconds.
    /// </summary>
    internal static readonly TimeSpan ProcessTimestampTolerance = TimeSpan.FromSeconds(2);

    /// <summary>
    /// The only instance state. It resolves root-relative paths and supplies the root directory
    /// used as the outer bound for every reparse-point check.
    /// </summary>
    private PeldedexPaths paths;

    public GameAdapterV2ProcessRuntime(PeldedexPaths paths)
    {
        this.paths = paths;
    }

    /// <summary>
    /// Entry point for ordinary (non-console-owner) launches. It rejects console-owner stop kinds,
    /// and for Terraria world preparation it also demands an official signing key before building
    /// the plan.
    /// </summary>
    internal GameAdapterV2ProcessLaunchPlan PrepareLaunch(
        ResolvedGameAdapterRuntimeProfile resolved)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        ServerProfile? profile = resolved.Profile
            ?? throw new InvalidDataException("The resolved game adapter profile is absent.");
        CompiledGameAdapterPackageV2 package = resolved.CompiledPackageV2
            ?? throw new InvalidDataException(
                "A declarative process plan requires a signed schema-v2 adapter.");
        // Identity is checked first so that no later step reads a manifest that belongs to a
        // different package than the profile records.
        EnsureExactIdentity(profile, package);
        GameAdapterV2SettingsDocumentWriter.RequireRegisteredDocumentProviders(
            package);
        // Stop kinds outside the ordinary range must go through PrepareConsoleOwnerLaunch instead.
        RequireOrdinaryStopKind(package.Manifest.Process.StopKind);
        // Terraria native preparation gets a full manifest validation plus an official-key check
        // on top of the ordinary checks.
        if (TerrariaV2WorldPreparation.IsSelected(package.Manifest))
        {
            GameAdapterPackageV2Codec.ValidateManifestAndThrow(package.Manifest);
            if (!EmbeddedPeldedexOfficialGameAdapterPackageV2Trust
                    .IsOfficialSigningKeyId(package.SigningKeyId))
            {
                throw new InvalidDataException(
                    "Terraria native preparation requires an official package signing key.");
            }
        }
        return PrepareLaunchCore(resolved);
    }

    /// <summary>
    /// Does nothing unless the signed declaration places the working directory under the
    /// per-profile template. When it does, the server status must belong to this same profile and
    /// be authoritatively stopped.
    /// </summary>
    internal void EnsureProfileWorkingDirectoryWhileStopped(
        ResolvedGameAdapterRuntimeProfile resolved,
        ServerStatus status,
        CancellationToken token)
    {
        CompiledGameAdapterPackageV2 package = resolved.CompiledPackageV2
            ?? throw new InvalidDataException("Signed process declaration absent.");
        EnsureExactIdentity(resolved.Profile, package);
        GameAdapterPackageV2Codec.ValidateManifestAndThrow(package.Manifest);
        if (!IsProfileWorkingDirectory(
            package.Manifest.Launch.WorkingDirectoryRelativePath))
        {
            return;
        }
        if (status.ProfileId != resolved.Profile.Id
            || !GameServerSupervisor.IsAuthoritativelyStopped(status))
        {
            throw new InvalidOperationException(
                "Profile working-directory preparation requires the exact authoritatively stopped server.");
        }
        RequireOrdinaryStopKind(package.Manifest.Process.StopKind);

        // Rebuilds the profile from the signed package and the profile's saved setup values. The
        // equality check that follows then makes sure the working-directory path used below is the
        // one the signed package yields for these settings.
        ServerProfile materialized = GameAdapterProfileV2Materializer.Materialize(
            package,
            new GameAdapterProfileSetupV2
            {
                AcceptValuesSavedBeforeCurrentRules = true,
                ProfileId = resolved.Profile.Id,
                ServerName = GameAdapterProfileSetupV2.ServerNameOf(
                    resolved.Profile),
                RouterNameBasis = resolved.Profile.RouterNameBasis,
                Settings = resolved.Profile.GameSettings,
                Ports = resolved.Profile.Network.Ports,
                ManageWindowsFirewall = resolved.Profile.ManageWindowsFirewall,
                AllowPublicFirewallProfile =
                    resolved.Profile.AllowPublicFirewallProfile
            });
        TrustedProfileEquality.Ensure(
            resolved.Profile,
            materialized,
            "profile working-directory preparation");
        string requestedPath = paths.ResolveRootRelative(
            materialized.Launch.WorkingDirectoryRelativePath);
        // The "D" format gives the hyphenated GUID, so the bound is Data/Servers/<id> under the
        // root. The requested path may equal it or lie below it.
        string serverRoot = paths.ResolveRootRelative(
            "Data/Servers/" + materialized.Id.ToString("D"));
        EnsureAtOrWithin(
            serverRoot,
            requestedPath,
            "profile working directory");
        // Walks from the root toward the target one segment at a time. For example,
        // Data\Servers\<id>\world is checked and created in four steps, each starting from the
        // already-verified parent.
        string current = paths.RootDirectory;
        string relative = System.IO.Path.GetRelativePath(current, requestedPath);
        foreach (string segment in relative.Split(
            System.IO.Path.DirectorySeparatorChar,
            StringSplitOptions.None))
        {
            token.ThrowIfCancellationRequested();
            // Holds the pin for the verified parent while the next segment is checked and created.
            // The using declaration releases it at the end of each iteration.
            using var pin =
                ConsoleOwnerFileSafety.PinDirectoryTree(
                paths.RootDirectory, current);
            string candidate = System.IO.Path.Combine(current, segment);
            // The reparse check runs before creation, so a link placed at this segment is refused
            // instead of followed.
            FirewallCommand.EnsureNoReparsePointTraversal(
                paths.RootDirectory,
                candidate);
            // Has no effect when the directory already exists, so repeated calls are harmless. The
            // check below still runs on existing segments.
            System.IO.Directory.CreateDirectory(candidate);
            EnsureDirectory(
                candidate,
                paths.RootDirectory,
                paths.RootDirectory,
                "profile working directory");
            current = candidate;
        }
    }

    /// <summary>
    /// Ordinal and case-sensitive. It matches the bare template or anything under it with a slash,
    /// so "Data/Servers/{profile-id}x" does not match.
    /// </summary>
    private static bool IsProfileWorkingDirectory(string path)
    {
        return path == "Data/Servers/{profile-id}"
            || path.StartsWith(
                "Data/Servers/{profile-id}/",
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Console-owner launch path. It only accepts the TerrariaOfficial1458 provider with the
    /// ConsoleBreakSaveExit stop kind, from an official distribution, and the plan must pass the
    /// retained config path at a fixed argument position.
    /// </summary>
    internal GameAdapterV2ProcessLaunchPlan PrepareConsoleOwnerLaunch(
        ResolvedGameAdapterRuntimeProfile resolved,
        ConsoleOwnerGameOwnerLifetime.TerrariaConsoleLaunchAdmission admission,
        ConsoleOwnerGameOwnerLifetime.InitialAdmission exactInitial,
        ConsoleOwnerBinding binding)
    {
        ArgumentNullException.ThrowIfNull(admission);
        ArgumentNullException.ThrowIfNull(exactInitial);
        ArgumentNullException.ThrowIfNull(resolved);
        // The admission is checked here and again just before returning, so it must still hold
        // after all the plan work in between.
        admission.RequirePlanPreparation(exactInitial, paths, binding, resolved);
        CompiledGameAdapterPackageV2 package = resolved.CompiledPackageV2
            ?? throw new InvalidDataException("Signed console declaration absent.");
        EnsureExactIdentity(resolved.Profile, package);
        GameAdapterPackageV2Codec.ValidateManifestAndThrow(package.Manifest);
        GameAdapterConsoleOwnerDefinition? definition =
            package.Manifest.Process.ConsoleOwner;
        // Provider and stop kind must both match. A right provider with a different stop kind is
        // rejected too.
        if (definition is not { Provider: GameAdapterConsoleOwnerProviderKind.TerrariaOfficial1458 }
            || package.Manifest.Process.StopKind != GameAdapterStopKind.ConsoleBreakSaveExit)
        {
            throw new InvalidDataException("Exact reviewed console provider required.");
        }
        ConsoleOwnerFrozenLaunchPlan.RequireOfficialDistribution(
            package.Manifest.PackageId,
            package.Manifest.PublisherId,
            package.SigningKeyId,
            package.Manifest.Distribution.HttpsZip);
        GameAdapterV2ProcessLaunchPlan plan = PrepareLaunchCore(resolved);
        // Substitutes the binding's profile id, not the resolved profile's, into the declared
        // config path, tying the plan to the binding.
        string expectedConfig = paths.ResolveRootRelative(
            definition.LaunchConfigRelativePath.Replace(
                "{profile-id}",
                binding.ProfileId.ToString("D"),
                StringComparison.Ordinal));
        // Demands exactly nine arguments, with "-config" at index 2 and the resolved config path
        // at index 3, compared ordinally.
        if (plan.ArgumentList.Count != 9
            || plan.ArgumentList[2] != "-config"
            || !plan.ArgumentList[3].Equals(
                expectedConfig,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "Console launch does not use the exact retained configuration path.");
        }
        admission.RequirePlanPreparation(exactInitial, paths, binding, resolved);
        return plan;
    }

    /// <summary>
    /// Shared plan builder. It resolves and verifies the installation root, launch executable and
    /// working directory, then the managed and auxiliary allowlists, and renders the arguments,
    /// throwing at the first mismatch.
    /// </summary>
    private GameAdapterV2ProcessLaunchPlan PrepareLaunchCore(
        ResolvedGameAdapterRuntimeProfile resolved)
    {
        ServerProfile profile = resolved.Profile;
        CompiledGameAdapterPackageV2 package = resolved.CompiledPackageV2
            ?? throw new InvalidDataException("Signed process declaration absent.");
        string installationRoot = Path.GetFullPath(paths.ResolveRootRelative(
            profile.Package.Distribution.InstallDirectoryRelativePath));
        string launchExecutable = Path.GetFullPath(
            ProfileResolution.ResolveExecutable(profile, paths));
        string workingDirectory = Path.GetFullPath(
            ProfileResolution.ResolveWorkingDirectory(profile, paths));
        // The installation root is bounded by itself, so this only enforces existence and the
        // reparse-point rules.
        EnsureDirectory(
            installationRoot,
            paths.RootDirectory,
            installationRoot,
            "installation root");
        EnsureRegularFile(
            launchExecutable,
            paths.RootDirectory,
            installationRoot,
            "launch executable");
        bool profileWorkingDirectory = IsProfileWorkingDirectory(
            package.Manifest.Launch.WorkingDirectoryRelativePath);
        // For per-profile working directories, the stored profile path must equal the signed
        // template with this profile's id substituted, compared ordinally.
        if (profileWorkingDirectory)
        {
            GameAdapterPackageV2Codec.ValidateManifestAndThrow(package.Manifest);
            string expectedWorkingDirectory = package.Manifest.Launch
                .WorkingDirectoryRelativePath.Replace(
                    "{profile-id}",
                    profile.Id.ToString("D"),
                    StringComparison.Ordinal);
            if (!string.Equals(
                profile.Launch.WorkingDirectoryRelativePath,
                expectedWorkingDirectory,
                StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "The profile working directory differs from its exact signed declaration.");
            }
        }
        // A per-profile working directory is bounded by Data/Servers/<id>; any other working
        // directory must stay inside the installation root.
        EnsureDirectory(
            workingDirectory,
            paths.RootDirectory,
            profileWorkingDirectory
                ? paths.ResolveRootRelative("Data/Servers/" + profile.Id.ToString("D"))
                : installationRoot,
            "working directory");
        string[] managedExecutables = ResolveExecutableSet(
            package.Manifest.Process.ManagedExecutableRelativePaths,
            installationRoot,
            "managed executable");
        string[] auxiliaryExecutables = ResolveExecutableSet(
            package.Manifest.Process.AuxiliaryExecutableRelativePaths,
            installationRoot,
            "auxiliary executable");
        // The sets are compared after full-path resolution and case-insensitively, so two
        // spellings of one file cannot appear in both lists.
        if (managedExecutables.Intersect(
            auxiliaryExecutables,
            StringComparer.OrdinalIgnoreCase).Any())
        {
            throw new InvalidDataException(
                "The signed adapter process allowlists overlap after Windows path resolution.");
        }
        // The launch executable may come from either list. An auxiliary launcher can hand off to a
        // managed process that SelectManagedProcess later finds.
        if (!managedExecutables.Contains(
            launchExecutable,
            StringComparer.OrdinalIgnoreCase)
            && !auxiliaryExecutables.Contains(
                launchExecutable,
                StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The launch executable is outside the signed process allowlists.");
        }
        string[] arguments = ProfileResolution.ResolveArguments(profile, paths).ToArray();
        // Rejects more than 128 arguments or any null argument. Zero arguments is allowed.
        if (arguments.Length > 128 || arguments.Any(static value => value == null))
        {
            throw new InvalidDataException(
                "The rendered process argument plan is invalid.");
        }

        // Timeouts come from manifest seconds. Only the Normal and Minimized window states map;
        // any other value throws. PinnedDotNetRuntime is true only when an HTTPS zip distribution
        // declares a .NET runtime.
        var plan = new GameAdapterV2ProcessLaunchPlan
        {
            ProfileId = profile.Id,
            ExecutablePath = launchExecutable,
            InstallationRoot = installationRoot,
            WorkingDirectory = workingDirectory,
            ArgumentList = Array.AsReadOnly(arguments),
            WindowStyle = package.Manifest.Launch.WindowState switch
            {
                GameAdapterWindowState.Normal => ProcessWindowStyle.Normal,
                GameAdapterWindowState.Minimized => ProcessWindowStyle.Minimized,
                _ => throw new InvalidDataException(
                    "The signed adapter requested an unsupported process window state.")
            },
            ManagedExecutablePaths = Array.AsReadOnly(managedExecutables),
            AuxiliaryExecutablePaths = Array.AsReadOnly(auxiliaryExecutables),
            StartupTimeout = TimeSpan.FromSeconds(
                package.Manifest.Process.StartupTimeoutSeconds),
            LauncherHandoffTimeout = TimeSpan.FromSeconds(
                package.Manifest.Process.LauncherHandoffTimeoutSeconds),
            StopKind = package.Manifest.Process.StopKind,
            OutputCapture = package.Manifest.Process.OutputCapture,
            NativeFileOutput = package.Manifest.Process.NativeFileOutput,
            StdinCommandStop = package.Manifest.Process.StdinCommandStop,
            ConsoleBreakStop = package.Manifest.Process.ConsoleBreakStop,
            RunAsInvoker = package.Manifest.Process.RunAsInvoker,
            PinnedDotNetRuntime =
                package.Manifest.Distribution.HttpsZip?.DotNetRuntime is not null
        };
        return plan;
    }

    /// <summary>
    /// Ordinary kinds are one contiguous enum range, so a member added inside it changes this
    /// classification.
    /// </summary>
    internal static void RequireOrdinaryStopKind(GameAdapterStopKind kind)
    {
        // The check is inclusive at both ends, so KillProcessTree and HttpPostSaveExit themselves
        // count as ordinary.
        bool ordinary = kind
            is >= GameAdapterStopKind.KillProcessTree and <= GameAdapterStopKind.HttpPostSaveExit;
        if (!ordinary)
        {
            throw new InvalidDataException(
                "This signed process lifecycle requires the dedicated console owner and cannot use ordinary game launch.");
        }
    }

    /// <summary>
    /// Returns the single candidate that started within the launch window and whose executable is
    /// on either allowlist, or null when none qualify. Two qualifying candidates throw instead of
    /// one being chosen.
    /// </summary>
    internal GameAdapterV2ProcessCandidate SelectManagedProcess(
        GameAdapterV2ProcessLaunchPlan plan,
        DateTimeOffset launchIntentAtUtc,
        int excludedProcessId,
        IEnumerable<GameAdapterV2ProcessCandidate> candidates)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(candidates);
        RequireUtc(launchIntentAtUtc, "launch intent time");
        // Uses the handoff timeout when it is positive, otherwise the startup timeout. For a
        // 30-second handoff and intent T, the window is T minus 2 s to T plus 30 s, inclusive.
        DateTimeOffset latest = launchIntentAtUtc
            + (plan.LauncherHandoffTimeout <= TimeSpan.Zero
                ? plan.StartupTimeout
                : plan.LauncherHandoffTimeout);
        DateTimeOffset earliest = launchIntentAtUtc - ProcessTimestampTolerance;
        var matches = new List<GameAdapterV2ProcessCandidate>(2);
        foreach (GameAdapterV2ProcessCandidate candidate in candidates)
        {
            // Silently skips null entries, non-positive ids, the excluded process (for example the
            // launcher itself), blank paths, non-UTC start times and starts outside the window.
            if (candidate is null
                || candidate.ProcessId <= 0
                || candidate.ProcessId == excludedProcessId
                || string.IsNullOrWhiteSpace(candidate.ExecutablePath)
                || candidate.StartedAtUtc.Offset != TimeSpan.Zero
                || candidate.StartedAtUtc < earliest
                || candidate.StartedAtUtc > latest)
            {
                continue;
            }
            string path;
            try
            {
                // Candidate paths that cannot be normalized are skipped rather than failing the
                // whole selection.
                path = Path.GetFullPath(candidate.ExecutablePath);
            }
            catch (Exception exception)
                when (exception is ArgumentException
                    or NotSupportedException
                    or PathTooLongException)
            {
                continue;
            }
            bool managed = plan.ManagedExecutablePaths.Contains(
                path,
                StringComparer.OrdinalIgnoreCase);
            bool auxiliary = plan.AuxiliaryExecutablePaths.Contains(
                path,
                StringComparer.OrdinalIgnoreCase);
            if (!managed && !auxiliary)
            {
                continue;
            }
            // Unlike the skips above, an allowlisted path that is not a regular file under the
            // installation root throws. This stops the whole selection.
            EnsureRegularFile(
                path,
                paths.RootDirectory,
                plan.InstallationRoot,
                "signed launcher handoff executable");
            // Stores a copy of the candidate carrying the normalized path, so callers see the same
            // form as the allowlists.
            matches.Add(candidate with
            {
                ExecutablePath = path
            });
            // Throws as soon as a second match appears, so enumeration order never decides between
            // two processes.
            if (matches.Count > 1)
            {
                throw new InvalidDataException(
                    "More than one signed managed process matched the launch window.");
            }
        }
        return matches.Count == 0 ? null : matches[0];
    }

    /// <summary>
    /// A null list throws; an empty list yields an empty array. Duplicates are detected after
    /// full-path resolution and case-insensitively, and every entry must be a regular file under
    /// the installation root.
    /// </summary>
    private string[] ResolveExecutableSet(
        IReadOnlyList<string> relativePaths,
        string installRoot,
        string description)
    {
        if (relativePaths is null)
        {
            throw new InvalidDataException("The signed " + description + " set is absent.");
        }
        string[] paths = relativePaths
            .Select(path => Path.GetFullPath(
                this.paths.ResolveRootRelative(path)))
            .ToArray();
        if (paths.Distinct(StringComparer.OrdinalIgnoreCase).Count() != paths.Length)
        {
            throw new InvalidDataException(
                "The signed " + description + " set collides under Windows path rules.");
        }
        foreach (string path in paths)
        {
            EnsureRegularFile(
                path,
                this.paths.RootDirectory,
                installRoot,
                description);
        }
        return paths;
    }

    /// <summary>
    /// Every string is compared ordinally and must match exactly. The profile must also have schema
    /// version 2, a non-empty id and a v2 identity, and the package must report an exact replay.
    /// </summary>
    private static void EnsureExactIdentity(
        ServerProfile profile,
        CompiledGameAdapterPackageV2 package)
    {
        GameAdapterProfileV2Identity? identity = profile.AdapterPackageV2;
        if (profile.SchemaVersion != 2
            || identity is null
            || profile.Id == Guid.Empty
            || !package.IsExactReplay
            || !string.Equals(
                profile.Package.PackageId,
                package.Manifest.PackageId,
                StringComparison.Ordinal)
            || !string.Equals(
                profile.Package.PackageVersion,
                package.Manifest.PackageVersion,
                StringComparison.Ordinal)
            || !string.Equals(
                identity.PublisherId,
                package.Manifest.PublisherId,
                StringComparison.Ordinal)
            || !string.Equals(
                identity.SigningKeyId,
                package.SigningKeyId,
                StringComparison.Ordinal)
            || identity.Sequence != package.Manifest.Sequence
            || !string.Equals(
                identity.UnsignedEnvelopeSha256,
                package.UnsignedEnvelopeSha256,
                StringComparison.Ordinal)
            || !string.Equals(
                identity.ArchiveSha256,
                package.ArchiveSha256,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The resolved profile and signed process plan identities do not match exactly.");
        }
    }

    /// <summary>
    /// Checks in order: bound, then reparse-point traversal from the root, then existence. A
    /// directory or a reparse point at the path itself raises FileNotFoundException.
    /// </summary>
    private static void EnsureRegularFile(
        string path,
        string portableRoot,
        string installRoot,
        string description)
    {
        EnsureAtOrWithin(installRoot, path, description);
        FirewallCommand.EnsureNoReparsePointTraversal(portableRoot, path);
        var file = new FileInfo(path);
        if (!file.Exists
            || (file.Attributes
                & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
        {
            throw new FileNotFoundException(
                "The signed " + description + " is absent or is not a regular file.",
                path);
        }
    }

    /// <summary>
    /// Same order as EnsureRegularFile. An existing directory that is itself a reparse point is
    /// reported as absent.
    /// </summary>
    private static void EnsureDirectory(
        string path,
        string portableRoot,
        string installRoot,
        string description)
    {
        EnsureAtOrWithin(installRoot, path, description);
        FirewallCommand.EnsureNoReparsePointTraversal(portableRoot, path);
        var info = new DirectoryInfo(path);
        if (!info.Exists
            || (info.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new DirectoryNotFoundException(
                "The signed " + description + " is absent or is not a regular directory.");
        }
    }

    /// <summary>
    /// Turns a false result from PathSafety.IsAtOrWithin into InvalidDataException naming the
    /// described item.
    /// </summary>
    private static void EnsureAtOrWithin(
        string root,
        string candidate,
        string description)
    {
        if (!Peldedex.Core.IO.PathSafety.IsAtOrWithin(root, candidate))
        {
            throw new InvalidDataException(
                "The signed " + description + " escaped its portable installation root.");
        }
    }

    /// <summary>
    /// Only a zero offset passes. A value with a +01:00 offset throws even when it denotes the same
    /// instant.
    /// </summary>
    private static void RequireUtc(DateTimeOffset value, string description)
    {
        if (value.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException(
                "The " + description + " must be exact UTC.",
                nameof(value));
        }
    }
}
