/*
 * Decides whether game-server profiles may be started, changed or deleted, and routes
 * console-owner profiles to their own lifecycle coordinator instead of ordinary process handling.
 * Profile mutations take a per-profile semaphore from _profileCommands, and console-owner restarts
 * hold the shared _lifecycle semaphore only while prerequisites are checked. Folder deletion is
 * allowed only after the folder is confirmed unused by other active or retired profiles and free
 * of reparse points. A per-profile timestamp in _crashRecoveryRestarts keeps an automatic crash
 * restart on show until readiness is reported or a time limit passes.
 */
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.IO;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Runtime;
using Peldedex.Discord;
using Peldedex.Service.Activity;
using Peldedex.Service.Backups;
using Peldedex.Service.ConsoleOwnerGame;
using Peldedex.Service.Firewall;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Games;
using Peldedex.Service.Packages;
using Peldedex.Service.RemotePortal;
using Peldedex.Service.Updates;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Supervisor;

internal sealed partial class GameServerSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Returned by GetConsoleOwnerSettingsUnavailableReasonAsync whenever the external-mutation
    /// check fails with one of its listed exception types.
    /// </summary>
    internal const string ConsoleOwnerSettingsUnavailableReason = "Settings changes are unavailable for this console-managed profile while retained or previous-run ownership requires recovery. Existing settings and world data have been preserved.";

    /// <summary>
    /// Written by BeginCrashRecoveryPresentation with the current time. Cleared by
    /// EndCrashRecoveryPresentation, or by GetCrashRecoveryDetectedAt once the entry is older than
    /// CrashRecoveryPresentationLimit.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _crashRecoveryRestarts;
    /// <summary>
    /// Holds the unconfirmedOnly flag last passed to ObserveReadinessDeclaration for each profile.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, bool> _readinessNeverConfirmed;
    private PeldedexPaths _paths;
    private ServerProfileStore _profiles;
    private ServerRuntimeStateStore _runtimeStates;
    private ILogger<GameServerSupervisor> _logger;
    private IRemoteStartPasswordCleaner _remoteStartPasswordCleaner;
    private PackageSettingsMaterializer _packageSettingsMaterializer;
    private TemporaryExternalEndpointManager _temporaryExternalEndpoints;
    private IServerFirewallRemovalPrerequisite _firewallRemovalPrerequisite;
    private IServerStartFirewallPrerequisite _startFirewallPrerequisite;
    private WindRoseWorldDocumentCoordinator _windRoseWorldDocuments;
    private WindRoseSettingsTransactionCoordinator _windRoseSettingsTransactions;
    private IEnumerable<IDiagnosticSecretProvider> _diagnosticSecretProviders;
    private PeldedexActivityRecorder _activityRecorder;
    private GameAdapterRuntimeProfileResolver _runtimeProfileResolver;
    private SavePublicationRecoveryState _savePublicationRecovery;
    private HttpsZipBinaryPublicationCoordinator _officialDistribution;
    private ConsoleOwnerGameLifecycleCoordinator _consoleOwnerLifecycle;
    private ICrashRecoveryExternalCheck _crashRecoveryExternalCheck;
    private ServerHistoryRecorder _historyRecorder;

    /// <summary>
    /// 524288 bytes is 512 KiB. The limits below work out to 4 MiB, 2 MiB, 70 MiB and 70 MiB.
    /// </summary>
    internal const int MaximumLogTailBytes = 524288;
    internal const int MaximumHandoffReadinessRecoveryBytes = 4194304;
    internal const int MaximumPlayerActivityLogTailBytes = 2097152;
    internal const int MaximumPlayerActivityBootstrapBytes = 73400320;
    internal const int MaximumIcarusPlayerActivityBootstrapBytes = 73400320;
    internal const int MaximumCoreKeeperReadinessGameIdCharacters = 64;
    private const int RunLogBoundaryFingerprintBytes = 4096;
    private const int MaximumReadinessMarkerCharacters = 1024;
    private const string CoreKeeperSessionStartedPrefix = "Started session with info: ";
    private const string WindRoseHostReadyMarker = "UR5CoopProxyServer::SetIsReadyForHostOwnerConnect    Host server is ready for owner to connect. Semaphore null";
    internal const int MaximumTrackedPlayerIdentities = 256;

    private readonly SemaphoreSlim _commands;
    /// <summary>
    /// One single-slot semaphore per profile id, created on first use in
    /// ExecuteAdapterPackageMutationAsync and never removed here. Mutations of one profile
    /// therefore run one at a time, while different profiles proceed in parallel.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _profileCommands;
    /// <summary>
    /// Held by RestartConsoleOwnerAsync only while start prerequisites are checked, not during the
    /// restart itself.
    /// </summary>
    private readonly SemaphoreSlim _lifecycle;
    private readonly ConcurrentDictionary<Guid, byte> _serverOnlyOperations;
    internal const string ServerOnlyOperationRunningMessage = "A backup, restore or world import is running on this server. Wait for it to finish.";
    private readonly SemaphoreSlim _diagnosticBundleGate;
    private readonly Dictionary<Guid, Process> _ownedProcesses;
    private readonly Dictionary<Guid, Task> _outputPumps;
    private readonly ConcurrentDictionary<Guid, Task> _exitObservers;
    private readonly UnexpectedExitRecoveryThrottle _unexpectedExitRecovery;
    private readonly CancellationTokenSource _observerShutdown;
    private Func<Guid, string, DiscordAlert, CancellationToken, Task> _unexpectedExitNotificationHandler;
    private readonly ConcurrentDictionary<Guid, IcarusPlayerActivityLogState> _icarusPlayerActivityLogs;
    private readonly GameProcessCpuSampler _cpuSampler;
    private readonly StableServerTelemetryCache _stableTelemetry;
    private readonly PlayerOnlineSinceTracker _onlineSince;
    private readonly ConcurrentDictionary<Guid, string> _stableWorldNames;
    private readonly ServerCatalogStore _catalogStore;
    private readonly GamePackageInstallationStatusStore _installationStore;
    private readonly PermanentGameRemovalTransaction _removalTransaction;
    private readonly ServerFirewallMutationGate _firewallMutationGate;
    private readonly PlayerActivityMutationGate _playerActivityMutationGate;
    private readonly IGameProcessStopper _gameProcessStopper;
    private readonly RunningGameProcessIdentityVerifier _runningProcessVerifier;
    private readonly GameAdapterV2ProcessRuntime _packageV2ProcessRuntime;
    private readonly GameAdapterV2ProbeEngine _packageV2ProbeEngine;
    private readonly Dictionary<Guid, GameAdapterV2RunProbeBoundary> _packageV2ProbeBoundaries;
    private readonly IServiceUpdateHandoffStore _updateHandoffStore;
    private readonly IGameProcessLauncher _gameProcessLauncher;
    private readonly IPartialStartProcessCleanup _partialStartProcessCleanup;
    private readonly IUntrackedGameProcessQuery _untrackedGameProcessQuery;
    private readonly Lazy<GameAdapterV2PrerequisiteEvaluator> _prerequisiteEvaluator;
    private readonly IcarusSteamRegistrationSnapshotCache _icarusRegistrationSnapshotCache;
    private readonly IcarusSteamRegistrationStateStore _icarusRegistrationStateStore;
    private readonly IcarusSteamRegistrationMutationGate _icarusRegistrationMutationGate;
    private readonly TimeProvider _time;
    private FileDownloadDescriptor _recentDiagnosticBundle;
    private DateTimeOffset _recentDiagnosticBundleCreatedAtUtc;
    private readonly GameServerMaintenanceGate _maintenanceGate;
    private bool _updateHandoffCommitted;
    private bool _initialized;
    private Func<Guid, CancellationToken, Task> _preStartHook;
    private Func<ResolvedGameAdapterRuntimeProfile, CancellationToken, Task> _modStartAdmission;
    private readonly ISteamA2sInfoQuery _advertisedLimitQuery;
    private readonly ConcurrentDictionary<Guid, (DateTimeOffset?, int)> _advertisedMaximumPlayers;
    private readonly ConcurrentDictionary<Guid, DateTimeOffset> _advertisedMaximumPlayersAttemptAt;
    private readonly ConcurrentDictionary<Guid, string> _rememberedSaveRoots;

    /// <summary>
    /// Settable so the scan can be replaced. The default inspects every running process's main
    /// module path.
    /// </summary>
    internal Func<IReadOnlyList<string>, bool> BlockedServerProcessProbe { get; set; } = AnyProcessRunsFrom;

    /// <summary>
    /// Returns true when the profile is retired or no longer stored. It also returns true when
    /// resolving its schema-v2 runtime throws anything but cancellation, so an unresolvable profile
    /// counts as blocked rather than failing the caller. Cancellation still propagates.
    /// </summary>
    private async Task<bool> IsBlockedAsync(ServerProfile profile, CancellationToken cancellationToken)
    {
        if (await _profiles.IsRetiredAsync(profile.Id, cancellationToken).ConfigureAwait(false)) return true;
        try
        {
            ServerProfile current = await _profiles.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false);
            if (current is null) return true;
            await ResolveSchemaV2RuntimeAsync(current, cancellationToken).ConfigureAwait(false);
            return false;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return true;
        }
    }

    /// <summary>
    /// Validates a root-relative install folder and returns its full path; the only thing it
    /// removes is this profile's shared-file links. Every refusal throws InvalidOperationException
    /// with a message that says nothing was removed.
    /// </summary>
    private async Task<string> CheckGameFolderDeletableAsync(ServerProfile profile, string installRelative, CancellationToken cancellationToken)
    {
        // Example: "Runtime\Game\Srv\" becomes "Runtime/Game/Srv", which splits into three parts
        // and passes. "Runtime/Game" has only two parts and is rejected, so the Runtime folder
        // itself or a top-level game folder is never returned.
        string normalized = installRelative.Replace('\\', '/').Trim().TrimEnd('/');
        string[] parts = normalized.Split('/');
        // Empty parts can only come from doubled separators such as "Runtime//x", because leading
        // or trailing whitespace and trailing slashes were already trimmed.
        if (!normalized.StartsWith("Runtime/", StringComparison.OrdinalIgnoreCase) || parts.Length < 3 || parts.Any(part => part is "." or ".." || part.Length == 0))
            throw new InvalidOperationException("Peldedex deletes only a game folder it installed under Runtime. Nothing was removed.");

        IReadOnlyList<ServerProfile> profiles = await _profiles.ListAsync(cancellationToken).ConfigureAwait(false);
        IEnumerable<string> activeFolders = profiles.Where(other => other.Id != profile.Id).SelectMany(other => ServerProfileStore.GameFoldersOf(other));
        IReadOnlyList<RetiredServerProfile> retiredProfiles = await _profiles.ListRetiredAsync(cancellationToken).ConfigureAwait(false);
        // Other profiles count whether they are active or retired. The profile being removed is
        // excluded from both lists.
        string[] otherFolders = activeFolders.Concat(retiredProfiles.Where(retired => retired.Id != profile.Id).SelectMany(retired => retired.GameFolders)).ToArray();
        // The containment test runs in both argument orders, so a match in either direction blocks
        // deletion.
        if (SameGameServers.IsUsedBy(normalized, otherFolders) || otherFolders.Any(other => SameGameServers.IsUsedBy(other, [normalized])))
            throw new InvalidOperationException("Another server uses this game folder, so Peldedex will not delete it. Untick deleting the game folder to remove only Peldedex's record of this server. Nothing was removed.");

        SharedGameFilesStore sharedFiles = SharedGameFiles;
        // Compares each other profile's shared-files base path with the folder,
        // case-insensitively. Null records are skipped.
        if (sharedFiles.List().Where(id => id != profile.Id).Select(id => sharedFiles.Read(id)).Any(record => record is not null && string.Equals(record.BaseRelativePath, normalized, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("Another server shares the game files in this folder, so Peldedex will not delete it. Untick deleting the game folder to remove only Peldedex's record of this server. Nothing was removed.");

        // When this profile's own shared-files record points at the folder, its links are removed
        // before the reparse-point checks below. A later refusal leaves them removed.
        SharedGameFilesRecord own = sharedFiles.Read(profile.Id);
        if (own is not null && string.Equals(own.ServerRelativePath, normalized, StringComparison.OrdinalIgnoreCase))
            SharedGameFilesEngine.RemoveLinks(_paths, normalized, own.Folders);

        string fullPath = _paths.ResolveRootRelative(normalized);
        // Checks both the path leading to the folder and everything inside it, so a delete cannot
        // follow a junction or symlink out of the Peldedex tree.
        FirewallCommand.EnsureNoReparsePointTraversal(_paths.RootDirectory, fullPath);
        if ((File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0 || PathSafety.FindInTree(fullPath, FileAttributes.ReparsePoint, null) != null)
            throw new InvalidOperationException("Peldedex refused to delete a game folder that is or contains a reparse point. Nothing was removed.");
        return fullPath;
    }

    /// <summary>
    /// Treats an unknown id (ArgumentException), an exited process, and a process whose state
    /// cannot be read (Win32Exception or InvalidOperationException) as not alive.
    /// </summary>
    private static bool IsAlive(int processId)
    {
        try
        {
            using Process process = Process.GetProcessById(processId);
            return !process.HasExited;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception)
        {
            return false;
        }
    }

    private static bool AnyProcessRunsFrom(IReadOnlyList<string> folders)
    {
        // Each root gets exactly one trailing separator, so "C:\Game" matches "C:\Game\srv.exe"
        // but not "C:\Games\srv.exe".
        string[] roots = folders.Select(folder => Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar).ToArray();
        foreach (Process process in Process.GetProcesses())
        {
            using (process)
            {
                string file;
                try
                {
                    // Reading MainModule throws for processes that have exited or cannot be
                    // opened; those are skipped rather than stopping the scan.
                    file = process.MainModule?.FileName;
                }
                catch (Exception exception) when (exception is InvalidOperationException or Win32Exception or NotSupportedException)
                {
                    continue;
                }
                if (file != null && roots.Any(root => file.StartsWith(root, StringComparison.OrdinalIgnoreCase))) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Throws when no coordinator was supplied, so console-owner profiles never fall back to
    /// ordinary process control.
    /// </summary>
    private ConsoleOwnerGameLifecycleCoordinator RequireConsoleOwnerLifecycle()
        => _consoleOwnerLifecycle ?? throw new InvalidOperationException("The console-owner lifecycle service is unavailable. No ordinary process fallback is authorized.");

    /// <summary>
    /// True only when the resolved runtime selects the console-owner declaration. Resolution errors
    /// propagate to the caller.
    /// </summary>
    private async Task<bool> IsConsoleOwnerProfileAsync(ServerProfile profile, CancellationToken token)
        => ConsoleOwnerGameProfileHoldGuard.RequireSelectedDeclaration(await ResolveSchemaV2RuntimeAsync(profile, token).ConfigureAwait(false));

    private async Task<ServerStatus> GetSchemaV2InventoryUnderLifecycleAsync(ServerProfile profile, CancellationToken token)
    {
        ResolvedGameAdapterRuntimeProfile selected = await ResolveSchemaV2RuntimeAsync(profile, token).ConfigureAwait(false);
        return await GetSchemaV2InventoryUnderLifecycleAsync(selected, token).ConfigureAwait(false);
    }

    private async Task<ServerStatus> GetSchemaV2InventoryUnderLifecycleAsync(ResolvedGameAdapterRuntimeProfile selected, CancellationToken token)
    {
        // Before initialization, even console-owner profiles get the safe inventory status instead
        // of asking the coordinator.
        if (_initialized && ConsoleOwnerGameProfileHoldGuard.RequireSelectedDeclaration(selected))
            return await WithoutLifecycleGateAsync(() => GetConsoleOwnerStatusAsync(selected.Profile, token)).ConfigureAwait(false);
        return await GetSchemaV2SafeInventoryStatusAsync(selected, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns null when external mutation is allowed, otherwise the fixed reason text.
    /// Cancellation of the caller's token is rethrown. An OperationCanceledException from any other
    /// source is reported as the reason instead.
    /// </summary>
    internal async Task<string> GetConsoleOwnerSettingsUnavailableReasonAsync(ServerProfile actualProfile, CancellationToken token)
    {
        try
        {
            await RequireConsoleOwnerExternalMutationAsync(actualProfile, token).ConfigureAwait(false);
            return null;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or ServerStatusValidationException or Win32Exception or CryptographicException or InvalidOperationException or TimeoutException or ArgumentException or NotSupportedException or OperationCanceledException)
        {
            return ConsoleOwnerSettingsUnavailableReason;
        }
    }

    private async Task RequireConsoleOwnerExternalMutationAsync(ServerProfile profile, CancellationToken token)
    {
        ResolvedGameAdapterRuntimeProfile selected = await ResolveSchemaV2RuntimeAsync(profile, token).ConfigureAwait(false);
        // The coordinator check applies only to console-owner profiles, but the hold-guard check
        // on the next line runs for every profile.
        if (ConsoleOwnerGameProfileHoldGuard.RequireSelectedDeclaration(selected))
            await RequireConsoleOwnerLifecycle().RequireExternalMutationAsync(profile.Id, token).ConfigureAwait(false);
        new ConsoleOwnerGameProfileHoldGuard(_paths).RequireExternalMutation(selected, token);
    }

    /// <summary>
    /// Order matters: the maintenance scope opens first, then initialization, then the profile's
    /// semaphore. The operation runs under that semaphore, and the semaphore is released in finally
    /// even when the operation throws.
    /// </summary>
    private async Task<T> ExecuteAdapterPackageMutationAsync<T>(Guid profileId, Func<ServerProfile, ServerStatus, CancellationToken, Task<T>> operation, CancellationToken token)
    {
        using var maintenance = BeginMaintenanceOperation();
        await EnsureInitializedAsync(token).ConfigureAwait(false);
        SemaphoreSlim command = _profileCommands.GetOrAdd(profileId, _ => new SemaphoreSlim(1, 1));
        await command.WaitAsync(token).ConfigureAwait(false);
        try
        {
            return await ExecuteProfileLifecycleAsync(profileId, operation, token).ConfigureAwait(false);
        }
        finally
        {
            command.Release();
        }
    }

    /// <summary>
    /// The firewall gate is checked at the start and again at the end, so a poisoning that happens
    /// during the awaited checks still stops the start.
    /// </summary>
    private async Task EnsureConsoleOwnerStartPrerequisitesAsync(ServerProfile profile, ResolvedGameAdapterRuntimeProfile selected, bool allowDesktopFirewallMutation, CancellationToken token)
    {
        _firewallMutationGate.ThrowIfPoisoned();
        RequireCurrentSettingRulesForStart(selected);
        await EnsureNoManagedPortConflictAsync(profile, token).ConfigureAwait(false);
        EnsureInstallationReadyForStart(await _installationStore.GetAsync(profile.Id, token).ConfigureAwait(false));
        // Only HTTPS-zip distributions have their installed files verified. A missing coordinator
        // throws instead of skipping the check.
        if (selected.CompiledPackageV2?.Manifest.Distribution.Kind == Peldedex.Core.Packages.GameAdapterDistributionKind.HttpsZip)
            await (_officialDistribution ?? throw new InvalidOperationException("The official distribution ownership service is unavailable.")).VerifyInstalledForLaunchAsync(profile, token).ConfigureAwait(false);
        // Only the first unsatisfied prerequisite is reported; its display name and message form
        // the exception text.
        GameAdapterV2PrerequisiteItemResult unsatisfied = _prerequisiteEvaluator.Value.Evaluate(selected, token).Items.FirstOrDefault(item => !item.IsSatisfied);
        if (unsatisfied is not null)
            throw new InvalidOperationException(unsatisfied.DisplayName + ": " + unsatisfied.Message);
        // With no firewall prerequisite service configured, the firewall readiness step is
        // skipped.
        if (_startFirewallPrerequisite != null)
            await _startFirewallPrerequisite.EnsureReadyAsync(profile, allowDesktopFirewallMutation, token).ConfigureAwait(false);
        _firewallMutationGate.ThrowIfPoisoned();
    }

    private async Task<ServerStatus> RestartConsoleOwnerAsync(ServerProfile profile, ResolvedGameAdapterRuntimeProfile selected, bool allowDesktopFirewallMutation, CancellationToken token)
    {
        await _lifecycle.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await EnsureConsoleOwnerStartPrerequisitesAsync(profile, selected, allowDesktopFirewallMutation, token).ConfigureAwait(false);
        }
        finally
        {
            _lifecycle.Release();
        }
        // The restart runs after _lifecycle is released, so a long restart does not block other
        // lifecycle work.
        return await RequireConsoleOwnerLifecycle().RestartAsync(profile.Id, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns false without any check for ordinary profiles. For console-owner profiles it returns
    /// true once the coordinator's safe-to-leave check passes; anything that check throws
    /// propagates.
    /// </summary>
    private async Task<bool> RequireConsoleOwnerSafeToLeaveIfSelectedAsync(ServerProfile profile, CancellationToken token)
    {
        if (!await IsConsoleOwnerProfileAsync(profile, token).ConfigureAwait(false)) return false;
        await RequireConsoleOwnerLifecycle().RequireSafeToLeaveOriginalServiceAsync(profile.Id, token).ConfigureAwait(false);
        return true;
    }

    internal static ServerTelemetryResult CreateConsoleOwnerTelemetry(ServerProfile profile, ServerStatus status, string worldDisplayLabel)
    {
        // A profile counts as stopped only when its actual and desired states are both Stopped and
        // the stop is authoritative. Anything else reports an unknown player count and Unconfirmed
        // readiness.
        bool stopped = status.State == ServerState.Stopped && status.DesiredState == DesiredServerState.Stopped && IsAuthoritativelyStopped(status);
        // The method is static, so it reads the system clock directly instead of the injected
        // TimeProvider.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        return new ServerTelemetryResult(
            profile.Id,
            status.State,
            now,
            null,
            null,
            status.GetUptime(now),
            new PlayerActivitySnapshot(
                stopped ? 0 : null,
                Array.Empty<string>(),
                Array.Empty<PlayerActivityEvent>(),
                stopped,
                stopped ? "The server is stopped; no players are online." : "Console-owner player and readiness evidence is not yet available."),
            status.ProcessId,
            null,
            null,
            null,
            null,
            null,
            stopped ? ServerReadinessState.NotRunning : ServerReadinessState.Unconfirmed,
            stopped ? "The server is not running." : "An owned process is not game-ready or save-integrity proof.",
            worldDisplayLabel,
            null);
    }

    /// <summary>
    /// Later calls for the same profile overwrite the earlier flag.
    /// </summary>
    internal void ObserveReadinessDeclaration(Guid profileId, bool unconfirmedOnly) => _readinessNeverConfirmed[profileId] = unconfirmedOnly;

    internal void BeginCrashRecoveryPresentation(Guid profileId) => _crashRecoveryRestarts[profileId] = _time.GetUtcNow();

    private void EndCrashRecoveryPresentation(Guid profileId) => _crashRecoveryRestarts.TryRemove(profileId, out _);

    /// <summary>
    /// Returns the detection time while it is younger than CrashRecoveryPresentationLimit and null
    /// otherwise.
    /// </summary>
    private DateTimeOffset? GetCrashRecoveryDetectedAt(Guid profileId)
    {
        if (!_crashRecoveryRestarts.TryGetValue(profileId, out DateTimeOffset detectedAt)) return null;
        if (_time.GetUtcNow() - detectedAt < CrashRecoveryPresentationLimit) return detectedAt;
        // Removing by key and value means a newer timestamp written concurrently by
        // BeginCrashRecoveryPresentation is not discarded. The warning is logged only by the
        // caller that actually removed the stale entry.
        if (_crashRecoveryRestarts.TryRemove(new KeyValuePair<Guid, DateTimeOffset>(profileId, detectedAt)))
            _logger.LogWarning("Profile {ProfileId} did not report readiness within {Minutes} minutes of its automatic crash restart; showing its plain state again", profileId, CrashRecoveryPresentationLimit.TotalMinutes);
        return null;
    }
}
