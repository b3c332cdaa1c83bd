/*
 * Validates recorded server-process identities against live processes and keeps them while a
 * process may still be running. It refuses starts and game removals while matching processes from
 * the managed installation are still running, and it finds or stops the child processes that
 * launcher-handoff packages leave behind. Identity means process id, exact start time and full
 * executable path, plus the portable root when one is recorded. The shared per-profile
 * dictionaries _ownedProcesses, _outputPumps and _exitObservers hold the live Process objects:
 * PreserveFailedStartProcessAsync fills them and RemoveExactOwnedProcess clears them. The finder
 * and stopper methods poll or enumerate by trusted process names inside bounded start-time
 * windows, and they throw on any inspection ambiguity rather than guess.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using Peldedex.Core.Configuration;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Notifications;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Core.Settings;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

internal sealed partial class CoreKeeperSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Returns true only when a live process matches the recorded pid, start time and executable
    /// path. ownsProcessObject is true when the Process was opened here by GetProcessById and false
    /// when it was borrowed from _ownedProcesses. That tells the caller whether disposing it is its
    /// job. On every false path process is null, and any object opened here has already been
    /// disposed.
    /// </summary>
    private bool TryOpenOwnedProcess(
        ServerStatus status,
        out Process? process,
        out bool ownsProcessObject)
    {
        // Outputs are set first so that every early return leaves them null and false.
        process = null;
        ownsProcessObject = false;
        // A status without a pid, a start time or an executable path cannot prove identity, so it
        // never matches and the OS is not queried.
        if (status.ProcessId is not { } processId ||
            status.ProcessStartedAtUtc is null ||
            string.IsNullOrWhiteSpace(status.ExecutablePath))
        {
            return false;
        }

        try
        {
            // A status written under another portable root belongs to a different copy and is not
            // adopted. Trailing separators are trimmed and case is ignored, so C:\P\ and c:\p
            // compare equal.
            if (status.PortableRootPath is not null &&
                !string.Equals(
                    Path.TrimEndingDirectorySeparator(Path.GetFullPath(status.PortableRootPath)),
                    ciu.RootDirectory,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A cached handle is reused and not reopened. If the pid no longer exists,
            // GetProcessById throws ArgumentException, which the filter below turns into false.
            if (!_ownedProcesses.TryGetValue(status.ProfileId, out var cached))
            {
                process = Process.GetProcessById(processId);
                ownsProcessObject = true;
            }
            else
            {
                process = cached;
            }

            // The Id check catches a cached object whose pid differs from the recorded one.
            if (process.HasExited || process.Id != processId)
            {
                if (ownsProcessObject) process.Dispose();
                process = null;
                return false;
            }
            // Comparing start times defeats pid reuse, because a new process given the same pid
            // has a different start time. DateTime equality compares ticks, so the stored value
            // must round-trip the exact tick count to match.
            var expectedStart = status.ProcessStartedAtUtc.Value.UtcDateTime;
            var actualStart = process.StartTime.ToUniversalTime();
            // When MainModule is null the path becomes empty. Path.GetFullPath then throws
            // ArgumentException, which is caught, so the result is false and not a false match.
            var actualPath = Path.GetFullPath(process.MainModule?.FileName ?? string.Empty);
            if (actualStart != expectedStart ||
                !string.Equals(
                    actualPath,
                    Path.GetFullPath(status.ExecutablePath),
                    StringComparison.OrdinalIgnoreCase))
            {
                if (ownsProcessObject) process.Dispose();
                process = null;
                return false;
            }
            return true;
        }
        catch (Exception ex) when (
            ex is ArgumentException
            or IOException
            or InvalidOperationException
            or NotSupportedException
            or Win32Exception)
        {
            // Only a Process opened here is disposed, and a cached entry stays usable by its
            // owner.
            if (ownsProcessObject)
            {
                process?.Dispose();
            }

            process = null;
            return false;
        }
    }

    /// <summary>
    /// Only a true HasExited counts as proof that the process stopped. Callers use this before they
    /// release an anchor handle or report that cleanup succeeded.
    /// </summary>
    private static bool HasProcessDefinitelyExited(Process process)
    {
        ArgumentNullException.ThrowIfNull(process);
        try
        {
            return process.HasExited;
        }
        catch (InvalidOperationException)
        {
            // An uestablished process handle/exit notification is NOT proof
            // that the process has stopped. Keep retained identity rather than
            // guessing from object state.
            return false;
        }
    }

    /// <summary>
    /// The reference comparison keeps a stale caller from removing a newer Process that was stored
    /// later for the same profile.
    /// </summary>
    private void RemoveExactOwnedProcess(Guid profileId, Process process)
    {
        if (_ownedProcesses.TryGetValue(profileId, out var current) && ReferenceEquals(current, process))
        {
            _ownedProcesses.Remove(profileId);
        }
    }

    /// <summary>
    /// Used after a start fails while the process may still be alive. It merges identity from
    /// knownIdentity with whatever the live process still reports, and it records a
    /// RequiresAttention status that carries a LastError. It registers the process and its output
    /// pump, attaches an exit observer, persists the status and logs the original failure.
    /// </summary>
    private async Task<ServerStatus> PreserveFailedStartProcessAsync(
        ServerProfile profile,
        Process process,
        ServerStatus? knownIdentity,
        Task outputPump,
        Exception startFailure)
    {
        int? processId = knownIdentity?.ProcessId;
        DateTimeOffset? startTime = knownIdentity?.ProcessStartedAtUtc;
        string? executablePath = knownIdentity?.ExecutablePath;
        // Each fallback has its own try, so one unreadable field does not block the others. A
        // field that cannot be read stays null in the persisted status.
        if (processId is null)
        {
            try { processId = process.Id; } catch (InvalidOperationException) { }
        }
        if (startTime is null)
        {
            try { startTime = new DateTimeOffset(process.StartTime.ToUniversalTime()); }
            catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException) { }
        }
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            // A null MainModule makes GetFullPath("") throw ArgumentException, and executablePath
            // then keeps its earlier value.
            try { executablePath = Path.GetFullPath(process.MainModule?.FileName ?? string.Empty); }
            catch (Exception ex) when (ex is ArgumentException or IOException or InvalidOperationException or NotSupportedException or Win32Exception) { }
        }

        var utcNow = DateTimeOffset.UtcNow;
        // The timestamp is never earlier than the provisioning start. If the clock reads 3 s
        // before the recorded provisioning time, UpdatedAtUtc takes the provisioning time.
        if (
            knownIdentity?.ProvisioningStartedAtUtc is { } operationStartedAtUtc &&
            utcNow < operationStartedAtUtc)
        {
            utcNow = operationStartedAtUtc;
        }

        // DesiredState stays Running when a provisioning operation was recorded or the package
        // uses launcher handoff, and is Stopped otherwise. PortableRootPath is written so that
        // TryOpenOwnedProcess accepts this identity later.
        var retained = new ServerStatus
        {
            ProfileId = profile.Id,
            State = ServerState.RequiresAttention,
            DesiredState =
                knownIdentity is
                    {
                        ProvisioningKind: not ServerProvisioningKind.None
                    } ||
                IsLauncherHandoffPackage(profile)
                    ? DesiredServerState.Running
                    : DesiredServerState.Stopped,
            UpdatedAtUtc = utcNow,
            ProcessId = processId,
            ProcessStartedAtUtc = startTime,
            ExecutablePath = executablePath,
            PortableRootPath = ciu.RootDirectory,
            ProvisioningKind =
                knownIdentity?.ProvisioningKind ??
                ServerProvisioningKind.None,
            ProvisioningStartedAtUtc = knownIdentity?.ProvisioningStartedAtUtc,
            LastError =
                $"{profile.Package.DisplayName} may still be running after startup cleanup failed. Peldedex retained its process identity; stop it before retrying or replacing Peldedex."
        };
        // A null pump is replaced with a completed task, so _outputPumps never holds null.
        var pump = outputPump ?? Task.CompletedTask;
        // These assignments overwrite any earlier entries for the profile, and this process
        // becomes the owned one.
        _ownedProcesses[profile.Id] = process;
        _outputPumps[profile.Id] = pump;
        // At most one exit observer is attached per profile, and an existing observer is kept.
        if (!_exitObservers.ContainsKey(profile.Id))
        {
            TrackExitObserver(profile, process, retained, pump);
        }
        // CancellationToken.None keeps the retained identity from being lost to a cancelled
        // request.
        await ciw.SaveAsync(retained, CancellationToken.None).ConfigureAwait(false);
        cix.LogError(startFailure,
            "Retained uncertain partially started {PackageId} process {ProcessId} for profile {ProfileId}",
            profile.Package.PackageId, retained.ProcessId, profile.Id);
        return retained;
    }

    /// <summary>
    /// Start is allowed when there is no installation record or the package is Present. Updating
    /// throws a message asking the user to wait, and every other state throws a message asking for
    /// install and validation.
    /// </summary>
    internal static void EnsureInstallationReadyForStart(
        Peldedex.Core.Packages.GamePackageInstallationStatus? installation)
    {
        if (installation is null ||
            installation.State ==
                Peldedex.Core.Packages.GamePackageInstallationState.Present)
        {
            return;
        }

        throw new InvalidOperationException(
            installation.State ==
                Peldedex.Core.Packages.GamePackageInstallationState.Updating
                ? "Wait for the explicit SteamCMD package installation to finish before starting this server."
                : "Install and validate this package successfully before starting the server.");
    }

    /// <summary>
    /// Only profiles that TrustedServerProfile.IsIcarus accepts are checked. Available passes and
    /// Missing gets its own message. Every other probe state, including any value added later, is
    /// refused as unverified.
    /// </summary>
    private void EnsureIcarusRuntimePrerequisite(ServerProfile profile)
    {
        if (!TrustedServerProfile.IsIcarus(profile))
        {
            return;
        }

        var message = _icarusRuntimePrerequisiteProbe.GetState() switch
        {
            IcarusRuntimePrerequisiteState.Available => null,
            IcarusRuntimePrerequisiteState.Missing => MissingIcarusDirectXRuntimeMessage,
            _ => UnverifiedIcarusDirectXRuntimeMessage,
        };
        if (message is not null)
        {
            throw new IcarusRuntimePrerequisiteException(message);
        }
    }

    /// <summary>
    /// Requires the schema-v2 compiled package and throws InvalidDataException without it. Managed
    /// and auxiliary executables are resolved under the root into a case-insensitive set of full
    /// paths, and that set is the only one the predicate accepts.
    /// </summary>
    private void EnsureNoSignedInstallationProcess(ResolvedGameAdapterRuntimeProfile resolved)
    {
        var package = resolved.CompiledPackageV2 ??
            throw new InvalidDataException(
                "Signed game removal requires the exact verified schema-v2 process contract.");
        var executables = package.Manifest.Process.ManagedExecutableRelativePaths
            .Concat(package.Manifest.Process.AuxiliaryExecutableRelativePaths)
            .Select(ciu.ResolveRootRelative)
            .Select(Path.GetFullPath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The query is by name, so the names are distinct extensionless basenames. Two executables
        // with the same basename in different folders produce one name, and both full paths are
        // still accepted.
        var names = executables
            .Select(Path.GetFileNameWithoutExtension)
            .Where(name => !string.IsNullOrEmpty(name))
            .Select(name => name!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        switch (_untrackedGameProcessQuery.GetState(names, candidate =>
            executables.Contains(Path.GetFullPath(candidate))))
        {
            case UntrackedGameProcessState.NoTrustedProcess:
                return;
            case UntrackedGameProcessState.TrustedProcessFound:
                throw new InvalidOperationException($"Stop every signed launcher, server and helper from {resolved.Profile.Package.DisplayName}'s installation before removing the game.");
            // Covers InspectionFailed and any other state, so removal goes ahead only on
            // NoTrustedProcess.
            default:
                // Removal is a destructive recovery action: prove the
                // absence of every executable using a signed name before
                // deleting the recorded installation or its process anchor.
                throw new InvalidOperationException($"Peldedex could not verify that every signed {resolved.Profile.Package.DisplayName} process is stopped, so removal was refused.");
        }
    }

    /// <summary>
    /// Scans every trusted process name, auxiliary ones included, and throws on the first live
    /// process that belongs to this installation. Each enumerated Process is disposed by the using
    /// block, whichever way its iteration ends.
    /// </summary>
    private void EnsureNoTrustedInstallationProcess(ServerProfile profile)
    {
        var executable = Path.GetFullPath(ProfileResolution.ResolveExecutable(profile, ciu));
        var trustedWorkingDirectory = Path.GetFullPath(
            ProfileResolution.ResolveWorkingDirectory(profile, ciu));
        foreach (var processName in GetTrustedProcessNames(
                     profile,
                     includeAuxiliaryProcesses: true))
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                using (process)
                {
                    try
                    {
                        if (process.HasExited)
                        {
                            continue;
                        }
                        // An empty or unreadable module path makes GetFullPath throw
                        // ArgumentException, and that is not caught here, so it propagates to the
                        // caller.
                        var path = Path.GetFullPath(process.MainModule?.FileName ?? string.Empty);
                        // Windrose is still a launcher handoff package.  The
                        // executable used by Peldedex starts the normal launcher;
                        // the actual server is a child process in the same
                        // trusted installation and uses the game executable name.
                        var duplicateRoot = IsLauncherHandoffPackage(profile)
                            ? trustedWorkingDirectory
                            : executable;
                        // For launcher-handoff packages, any process under the working directory
                        // counts, because the server child has its own executable. Otherwise only
                        // an exact path match counts. For example, a same-named server in another
                        // folder is ignored.
                        var matches = IsLauncherHandoffPackage(profile)
                            ? IsPathWithinDirectory(duplicateRoot, path)
                            : string.Equals(path, duplicateRoot, StringComparison.OrdinalIgnoreCase);
                        if (matches)
                        {
                            throw new InvalidOperationException(
                                $"Stop every {profile.Package.DisplayName} process from this trusted installation before removing the game.");
                        }
                    }
                    // Exiting between enumeration and metadata inspection proves
                    // this handle is no longer live.  Permission/metadata
                    // ambiguity is intentionally not ignored.
                    catch (InvalidOperationException) when (process.HasExited) { }
                    catch (Win32Exception exception)
                    {
                        throw new InvalidOperationException(
                            $"Peldedex could not verify that every {profile.Package.DisplayName} process is stopped, so removal was refused.",
                            exception);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Removal is refused while the bundled runner resolved under the root is alive. Processes with
    /// the same name elsewhere are ignored, and an inspection failure (Win32Exception) also refuses
    /// removal.
    /// </summary>
    private void EnsurePortableSteamCmdIsStoppedForRemoval()
    {
        var expectedExecutable = Path.GetFullPath(
            ciu.ResolveRootRelative("Runtime/SteamCMD/steamcmd.exe"));
        foreach (var process in Process.GetProcessesByName("steamcmd"))
        {
            using (process)
            {
                try
                {
                    if (process.HasExited)
                    {
                        continue;
                    }
                    // Match the exact portable runner, not SteamCMD's app and
                    // workshop content processes.  A running runner owns the
                    // package mutation lockfile even if the UI has not received
                    // its completion ACK yet.
                    var path = Path.GetFullPath(process.MainModule?.FileName ?? string.Empty);
                    if (string.Equals(path, expectedExecutable, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(
                            "Wait for Peldedex's portable SteamCMD process to finish before removing a game.");
                    }
                }
                catch (InvalidOperationException) when (process.HasExited) { }
                catch (Win32Exception exception)
                {
                    throw new InvalidOperationException(
                        "Peldedex could not verify that its portable SteamCMD process is stopped, so removal was refused.",
                        exception);
                }
            }
        }
    }

    /// <summary>
    /// Called before a start. Only main process names are queried, because auxiliary processes are
    /// not treated as duplicates. The trusted set starts with the profile's resolved executable.
    /// Any query state other than the three handled cases returns without throwing.
    /// </summary>
    private void RefuseUntrackedDuplicate(ServerProfile profile, string executable)
    {
        var names = GetTrustedProcessNames(
            profile,
            includeAuxiliaryProcesses: false);
        var trustedExecutables = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.GetFullPath(executable)
        };
        // For profiles that IsWindRose accepts, both possible game-binary locations under the root
        // are also trusted. A leftover game child is then reported as an owned duplicate and not
        // missed.
        if (TrustedServerProfile.IsWindRose(profile))
        {
            // Windrose can crash to SplashScreen while its trusted game child
            // remains.  That child is still owned by Peldedex's recorded
            // installation identity, so an explicit start must adopt/stop it
            // before attempting launcher handoff instead of looping on a
            // phantom duplicate.
            trustedExecutables.Add(ciu.ResolveRootRelative(
                "Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/Binaries/Win64/WindroseServer-Win64-Shipping.exe"));
            trustedExecutables.Add(ciu.ResolveRootRelative(
                "Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/WindroseServer-Win64-Shipping.exe"));
        }
        else if (TrustedServerProfile.IsIcarus(profile))
        {
            // Trust only the Icarus server binary under the resolved managed
            // installation root, rather than every process merely sharing a
            // basename.
            trustedExecutables.Add(ciu.ResolveRootRelative(
                "Runtime/SteamCMD/steamapps/common/Icarus Dedicated Server/Icarus/Binaries/Win64/IcarusServer-Win64-Shipping.exe"));
        }
        // The predicate compares full paths, so a process that only shares a basename with a
        // trusted binary but runs from elsewhere is not treated as this installation's.
        switch (_untrackedGameProcessQuery.GetState(names, candidate =>
                   trustedExecutables.Contains(Path.GetFullPath(candidate))))
        {
            case UntrackedGameProcessState.NoTrustedProcess:
                return;
            case UntrackedGameProcessState.TrustedProcessFound:
                throw new InvalidOperationException(
                    $"A {profile.Package.DisplayName} process from this installation is already running outside Peldedex's ownership record.");
            case UntrackedGameProcessState.InspectionFailed:
                throw new InvalidOperationException(
                    $"Peldedex could not safely inspect every live {profile.Package.DisplayName} process with the expected executable name, so start was refused to prevent a duplicate server.");
        }
    }

    /// <summary>
    /// Polls until the game child appears or time runs out, and launcher candidates are never
    /// returned. Two limits apply: the wall-clock deadline (latestProcessStartUtc, or now plus
    /// WindRoseHandoffTimeout) and a Stopwatch budget capped at that timeout. A clock jump
    /// therefore cannot stretch the wait. For example, with a 60 s timeout and a deadline 90 s
    /// away, the loop ends after 60 s of elapsed time.
    /// </summary>
    private async Task<Process?> FindWindRoseProcessAsync(
        ServerProfile profile,
        int excludedProcessId,
        CancellationToken cancellationToken,
        DateTimeOffset? earliestProcessStartUtc = null,
        DateTimeOffset? latestProcessStartUtc = null)
    {
        var utcNow = DateTimeOffset.UtcNow;
        var absoluteDeadline = latestProcessStartUtc ?? utcNow + WindRoseHandoffTimeout;
        var invocationBudget = absoluteDeadline - utcNow;
        if (invocationBudget < TimeSpan.Zero) invocationBudget = TimeSpan.Zero;
        else if (invocationBudget > WindRoseHandoffTimeout)
            invocationBudget = WindRoseHandoffTimeout;
        var elapsed = Stopwatch.StartNew();

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // The search runs at least once, even when the budget is already zero.
            var existing = await FindExistingWindRoseProcessAsync(
                profile,
                excludedProcessId,
                allowLauncherCandidate: false,
                cancellationToken,
                earliestProcessStartUtc,
                latestProcessStartUtc);
            if (existing is not null)
            {
                return existing;
            }

            // Bound the explicit product-handoff window instead of
            // waiting indefinitely for a game that failed to appear.
            var remainingUtc = absoluteDeadline - DateTimeOffset.UtcNow;
            var remainingInvocation = invocationBudget - elapsed.Elapsed;
            // Whichever limit is closer decides when polling stops.
            var remaining = remainingUtc < remainingInvocation
                ? remainingUtc
                : remainingInvocation;
            if (remaining <= TimeSpan.Zero)
            {
                return null;
            }
            // The sleep is shortened to the remaining time, so the last check lands at the
            // deadline and not a full poll interval past it.
            var delay = remaining < WindRoseHandoffPollInterval
                ? remaining
                : WindRoseHandoffPollInterval;
            await Task.Delay(delay, cancellationToken);
        }
    }

    /// <summary>
    /// Launcher-handoff packages get the longer handoff window because the game starts as a later
    /// child process. Direct starts use the direct-start window.
    /// </summary>
    private static TimeSpan GetManagedServerStartProcessWindow(ServerProfile profile) =>
        IsLauncherHandoffPackage(profile)
            ? WindRoseHandoffTimeout
            : ManagedServerDirectStartProcessWindow;

    // This identity is only produced by the Start transaction's fail-closed
    // crash-recovery state. Use the explicit Windrose recovery window, not the
    // shorter ambiguous-Stop identity window.
    private async Task<Process?> FindManagedStartRecoveryProcessAsync(
        ServerProfile profile,
        int excludedProcessId,
        DateTimeOffset provisioningStartedAtUtc,
        CancellationToken cancellationToken) => IsLauncherHandoffPackage(profile)
        ? await FindWindRoseProvisioningRecoveryProcessAsync(
                profile,
                excludedProcessId,
                provisioningStartedAtUtc,
                GetManagedServerStartProcessWindow(profile),
                cancellationToken)
            .ConfigureAwait(false)
        : await FindExistingManagedStartProcessAsync(
                profile,
                excludedProcessId,
                provisioningStartedAtUtc,
                cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// Bounds adoption to processes started between provisioningStartedAtUtc and that time plus
    /// processStartWindow, and launcher candidates are accepted. For example, a start 20 s ago with
    /// a 120 s window gives a latest start 100 s from now and a budget of 100 s.
    /// </summary>
    private async Task<Process?> FindWindRoseProvisioningRecoveryProcessAsync(
        ServerProfile profile,
        int excludedProcessId,
        DateTimeOffset provisioningStartedAtUtc,
        TimeSpan processStartWindow,
        CancellationToken cancellationToken)
    {
        var utcNow = DateTimeOffset.UtcNow;
        // A non-UTC offset, a future start or a non-positive window would make the bounds
        // meaningless, so adoption is refused with InvalidDataException and never run unbounded.
        if (provisioningStartedAtUtc.Offset != TimeSpan.Zero ||
            provisioningStartedAtUtc > utcNow ||
            processStartWindow <= TimeSpan.Zero)
        {
            throw new InvalidDataException(
                $"{profile.Package.DisplayName}'s durable start timestamp or recovery window is invalid; Peldedex refused unbounded process adoption.");
        }

        var latestProcessStartUtc = provisioningStartedAtUtc + processStartWindow;
        var invocationBudget = latestProcessStartUtc - utcNow;
        // The budget is clamped to the range from zero to the window. When the window has already
        // passed, one search still runs before null is returned.
        if (invocationBudget < TimeSpan.Zero)
        {
            invocationBudget = TimeSpan.Zero;
        }
        else if (invocationBudget > processStartWindow)
        {
            invocationBudget = processStartWindow;
        }
        var stopwatch = Stopwatch.StartNew();

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var existing = await FindExistingWindRoseProcessAsync(
                    profile,
                    excludedProcessId,
                    allowLauncherCandidate: true,
                    cancellationToken,
                    provisioningStartedAtUtc,
                    latestProcessStartUtc)
                .ConfigureAwait(false);
            if (existing is not null)
            {
                return existing;
            }

            var remainingUtc = latestProcessStartUtc - DateTimeOffset.UtcNow;
            var remainingInvocation = invocationBudget - stopwatch.Elapsed;
            var remaining = remainingUtc < remainingInvocation
                ? remainingUtc
                : remainingInvocation;
            if (remaining <= TimeSpan.Zero)
            {
                return null;
            }

            var delay = remaining < WindRoseHandoffPollInterval
                ? remaining
                : WindRoseHandoffPollInterval;
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// True only for launcher-handoff profiles whose recorded executable is the resolved launcher
    /// itself. The identity then points at the launcher and not at a game child.
    /// </summary>
    private bool IsWindRoseLauncherIdentity(
        ServerProfile profile,
        ServerStatus status)
    {
        if (!IsLauncherHandoffPackage(profile) ||
            string.IsNullOrWhiteSpace(status.ExecutablePath))
        {
            return false;
        }
        return string.Equals(
            Path.GetFullPath(status.ExecutablePath),
            Path.GetFullPath(ProfileResolution.ResolveExecutable(profile, ciu)),
            StringComparison.OrdinalIgnoreCase);
    }

    // Only terminate game-executable remainders that are proven to be inside
    // the configured profile's installation. Do not touch the bundled SteamCMD
    // updater or any unrelated server.
    private async Task StopWindRoseRemaindersAsync(
        ServerProfile profile,
        CancellationToken cancellationToken,
        DateTimeOffset? earliestProcessStartUtc = null,
        DateTimeOffset? latestProcessStartUtc = null)
    {
        // Works in two phases. Collection filters processes by path and checks their start times,
        // and it throws on any out-of-window process before anything is killed. Killing then
        // rechecks each candidate and kills its whole tree. Candidates are owned by the list and
        // disposed in the outer finally, and every other enumerated Process is disposed at once.
        var trustedWorkingDirectory = Path.GetFullPath(
            ProfileResolution.ResolveWorkingDirectory(profile, ciu));

        var candidates = new List<Process>();
        try
        {
            foreach (var processName in GetTrustedProcessNames(
                         profile,
                         includeAuxiliaryProcesses: true))
            {
                foreach (var process in Process.GetProcessesByName(processName))
                {
                    // retained hands disposal over to the candidates list. Every path that does
                    // not add the process disposes it in the inner finally.
                    var retained = false;
                    try
                    {
                        if (process.HasExited)
                        {
                            continue;
                        }

                        var processPath = Path.GetFullPath(process.MainModule?.FileName ?? string.Empty);
                        if (!IsPathWithinDirectory(trustedWorkingDirectory, processPath))
                        {
                            continue;
                        }
                        var processStartUtc = process.StartTime.ToUniversalTime();
                        // The earliest bound is relaxed by
                        // WindRoseProvisioningProcessStartTolerance, so a process that starts
                        // slightly before the recorded provisioning time still counts as part of
                        // the operation. The latest bound gets no slack.
                        if (earliestProcessStartUtc is { } earliest &&
                            processStartUtc < earliest - WindRoseProvisioningProcessStartTolerance)
                        {
                            throw new InvalidOperationException(
                                $"A reviewed {profile.Package.DisplayName} process predates the bounded provisioning operation.");
                        }
                        if (latestProcessStartUtc is { } latest &&
                            processStartUtc > latest)
                        {
                            throw new InvalidOperationException(
                                $"A reviewed {profile.Package.DisplayName} process started after the bounded provisioning operation.");
                        }
                        candidates.Add(process);
                        retained = true;
                    }
                    // It exited between enumeration and metadata access.
                    // Permission or metadata ambiguity remains a visible error.
                    catch (InvalidOperationException) when (process.HasExited) { }
                    catch (Win32Exception exception)
                    {
                        throw new InvalidOperationException(
                            $"Peldedex could not safely inspect every {profile.Package.DisplayName} process from the trusted installation.",
                            exception);
                    }
                    finally
                    {
                        if (!retained) process.Dispose();
                    }
                }
            }

            // Time passes between collection and termination, so exit state and bounds are checked
            // again right before each kill.
            foreach (var process in candidates)
            {
                try
                {
                    if (process.HasExited)
                    {
                        continue;
                    }
                    if (
                        (earliestProcessStartUtc is { } earliest &&
                         process.StartTime.ToUniversalTime() < earliest - WindRoseProvisioningProcessStartTolerance) ||
                        (latestProcessStartUtc is { } latest &&
                         process.StartTime.ToUniversalTime() > latest))
                    {
                        throw new InvalidOperationException(
                            $"A reviewed {profile.Package.DisplayName} process changed outside the bounded provisioning identity before cleanup.");
                    }

                    process.Kill(entireProcessTree: true);
                    // Each wait is capped at 10 s and also honours the caller's token. A timeout
                    // surfaces as OperationCanceledException, and later candidates are then not
                    // killed.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                    using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
                    await process.WaitForExitAsync(linked.Token);
                }
                catch (Win32Exception exception)
                {
                    throw new InvalidOperationException(
                        $"Peldedex could not safely stop every {profile.Package.DisplayName} process from the trusted installation.",
                        exception);
                }
            }
        }
        finally
        {
            foreach (var process in candidates)
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// Returns true only when every remainder was stopped, the anchor has definitely exited and a
    /// final enumeration finds nothing in the provisioning window. One linked token caps the whole
    /// sequence at PartialStartCleanupTimeout. The window runs from provisioningStartedAtUtc to
    /// that time plus WindRoseFirstRunBootstrapTimeout.
    /// </summary>
    private async Task<bool> TryStopAndConfirmWindRoseProvisioningAsync(
        ServerProfile profile,
        Process anchor,
        DateTimeOffset provisioningStartedAtUtc,
        CancellationToken cancellationToken)
    {
        using var deadline = CancellationTokenSource
            .CreateLinkedTokenSource(cancellationToken);
        deadline.CancelAfter(PartialStartCleanupTimeout);
        try
        {
            var operationDeadline = provisioningStartedAtUtc +
                WindRoseFirstRunBootstrapTimeout;
            await StopWindRoseRemaindersAsync(
                    profile,
                    deadline.Token,
                    provisioningStartedAtUtc,
                    operationDeadline)
                .ConfigureAwait(false);
            // PID reservation only validates the original PID. Retain it until
            // the exact creation-time handle is safely gone so cleanup cannot
            // signal a subsequent PID reuse.
            if (!HasProcessDefinitelyExited(anchor) &&
                !await _partialStartProcessCleanup
                    .TryStopAndConfirmExitedAsync(
                        anchor,
                        PartialStartCleanupTimeout,
                        deadline.Token)
                    .ConfigureAwait(false))
            {
                return false;
            }
            // Exit is checked again even after the cleanup helper reports success, because only
            // HasExited proves the anchor is gone.
            if (!HasProcessDefinitelyExited(anchor))
            {
                return false;
            }
            // Pid 0 excludes nothing, so any surviving process in the window, launcher included,
            // makes the result false.
            var positiveDiscovery = await FindExistingWindRoseProcessAsync(
                    profile,
                    excludedProcessId: 0,
                    allowLauncherCandidate: true,
                    deadline.Token,
                    provisioningStartedAtUtc,
                    operationDeadline)
                .ConfigureAwait(false);
            if (positiveDiscovery is not null)
            {
                // Retained process identities remain the visible source of
                // truth: a failed final enumeration must never be replaced by
                // an unattributable zero-process response or a dirty start.
                positiveDiscovery.Dispose();
                return false;
            }
            return true;
        }
        catch (Exception ex) when (
            ex is OperationCanceledException or ArgumentException or IOException or InvalidOperationException or NotSupportedException or Win32Exception)
        {
            // Preserving the visible startup failure matters more than
            // completing optional cleanup, but never hide an enumeration gap.
            cix.LogError(ex,
                "Could not prove every first-run {PackageId} process stopped for profile {ProfileId}",
                profile.Package.PackageId, profile.Id);
            return false;
        }
    }
}
