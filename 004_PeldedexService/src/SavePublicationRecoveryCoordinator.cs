/*
 * Holds server profiles whose interrupted save publication needs recovery, and blocks their start
 * and save operations while they are held. The coordinator checks that game writers are stopped
 * and validates each profile before resolving a game's save directory from its launch arguments.
 * It moves a profile into or out of the hold and writes the matching runtime status through its
 * own ServerRuntimeStateStore. SavePublicationRecoveryState keeps the in-memory hold sets, one for
 * save and one for binary publication, and builds the blocked status shown to callers. Holds are
 * recorded in memory before any persistence, so the block applies even when the status cannot be
 * written.
 */
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Migration;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace Peldedex.Service;

internal sealed class SavePublicationRecoveryCoordinator
{
    private readonly PeldedexPaths _paths;
    private readonly ServerProfileStore _profileStore;
    private readonly CoreKeeperWorldMigration _coreKeeperMigration;
    private readonly WindRoseSaveBackupStore _windRoseSaveStore;
    private readonly ILogger<SavePublicationRecoveryCoordinator> _logger;
    private readonly ValheimSaveBackupStore? _valheimSaveStore;
    private readonly IcarusSaveBackupStore? _icarusSaveStore;
    private readonly WindRoseWorldDocumentCoordinator? _windRoseWorldCoordinator;
    private readonly WindRoseSettingsTransactionCoordinator? _windRoseSettingsTransactionCoordinator;
    private readonly GameAdapterRuntimeProfileResolver? _runtimeProfileResolver;
    private readonly IUntrackedGameProcessQuery? _portableSaveProcessQuery;
    private readonly SavePublicationRecoveryState _recoveryState;
    private readonly StarRuptureSaveProvider _starRupture;
    private readonly PortableSaveProvider _portable;
    private readonly ServerRuntimeStateStore _runtime;

    public SavePublicationRecoveryCoordinator(
        PeldedexPaths paths,
        ServerProfileStore profileStore,
        CoreKeeperWorldMigration coreKeeperMigration,
        WindRoseSaveBackupStore windRoseSaveStore,
        ILogger<SavePublicationRecoveryCoordinator> logger,
        ValheimSaveBackupStore? valheimSaveStore = null,
        IcarusSaveBackupStore? icarusSaveStore = null,
        WindRoseWorldDocumentCoordinator? windRoseWorldCoordinator = null,
        WindRoseSettingsTransactionCoordinator? windRoseSettingsTransactionCoordinator = null,
        GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null,
        IUntrackedGameProcessQuery? portableSaveProcessQuery = null,
        SavePublicationRecoveryState? saveRecoveryState = null)
    {
        _paths = paths;
        _profileStore = profileStore;
        _coreKeeperMigration = coreKeeperMigration;
        _windRoseSaveStore = windRoseSaveStore;
        _logger = logger;
        _valheimSaveStore = valheimSaveStore;
        _icarusSaveStore = icarusSaveStore;
        _windRoseWorldCoordinator = windRoseWorldCoordinator;
        _windRoseSettingsTransactionCoordinator = windRoseSettingsTransactionCoordinator;
        _runtimeProfileResolver = runtimeProfileResolver;
        _portableSaveProcessQuery = portableSaveProcessQuery;
        // Without an injected state, holds exist only in a fresh private instance, so other code
        // sees them only if the same instance is passed in.
        _recoveryState = saveRecoveryState ?? new SavePublicationRecoveryState();
        _starRupture = new StarRuptureSaveProvider(_paths, _runtimeProfileResolver, _portableSaveProcessQuery);
        _portable = new PortableSaveProvider(_paths, _runtimeProfileResolver, _portableSaveProcessQuery);
        _runtime = new ServerRuntimeStateStore(_paths, null);
    }

    /// <summary>
    /// Refuses to proceed while any game writer could still be touching save data, whether or not
    /// the binding itself tracks it.
    /// </summary>
    private static void EnsureNamedStopped(NamedSaveProviderBinding binding)
    {
        // Only four provider kinds are accepted; any other kind throws before either stop check
        // runs.
        var hasUntrackedProcess = binding.Provider switch
        {
            GameAdapterSaveProviderKind.CoreKeeper => new SystemCoreKeeperProcessQuery().IsAnyServerRunning(),
            GameAdapterSaveProviderKind.WindRose => new SystemWindRoseProcessQuery().IsAnyServerRunning(),
            GameAdapterSaveProviderKind.Valheim => new SystemValheimProcessQuery().IsAnyServerRunning(),
            GameAdapterSaveProviderKind.Icarus => new SystemIcarusProcessQuery().IsAnyServerRunning(),
            _ => throw new InvalidDataException("Unsupported named save recovery format."),
        };
        // The system-wide process query runs first, so an untracked server process fails the call
        // even when the binding's own process is already stopped.
        if (hasUntrackedProcess)
            throw new InvalidOperationException("Stop every reviewed game writer before save recovery.");
        binding.EnsureStopped();
    }

    /// <summary>
    /// Returns true for the listed failure types and false for anything else;
    /// OperationCanceledException, for example, is not among them because it does not derive from
    /// any listed type.
    /// </summary>
    private static bool IsRecoveryFailure(Exception exception)
    {
        return exception is InvalidDataException or IOException or UnauthorizedAccessException
            or InvalidOperationException or NotSupportedException or ArgumentException
            or System.Security.Cryptography.CryptographicException or CoreKeeperMigrationException
            or AggregateException or System.Text.Json.JsonException or ServerStatusValidationException;
    }

    /// <summary>
    /// Marks the profile as held before logging or persisting, so the in-memory block is in force
    /// even if every later step fails.
    /// </summary>
    private async Task HoldAsync(Guid profileId, Exception exception, CancellationToken token)
    {
        _recoveryState.Hold(profileId);
        // These two categories are logged by type name only, as the existing comment explains;
        // every other exception is logged in full.
        if (exception is JsonException or ServerStatusValidationException)
        {
            // Adapter preflight diagnostics may contain untrusted staging paths; never
            // copy their exception data, stack, or source JSON into the Service log.
            _logger.LogError(
                "Save publication recovery held profile {ProfileId}; runtime failure category {FailureCategory}; existing bytes retained",
                profileId,
                exception.GetType().Name);
        }
        else
        {
            _logger.LogError(exception, "Save publication recovery held profile {ProfileId}; transaction generations retained", profileId);
        }
        try
        {
            // A profile with no stored status is treated as stopped, so a held status can still be
            // written for it.
            var status = await _runtime.GetAsync(profileId, token).ConfigureAwait(false)
                ?? ServerStatus.Stopped(profileId);
            await _runtime.SaveAsync(_recoveryState.Present(status), token).ConfigureAwait(false);
        }
        catch (Exception statusException) when (SavePublicationRecoveryState.IsProfileStateFailure(statusException))
        {
            _logger.LogError(
                "Save recovery hold persistence unavailable for profile {ProfileId}; category {FailureCategory}; existing runtime bytes retained",
                profileId,
                statusException.GetType().Name);
        }
    }

    /// <summary>
    /// If reading the status throws, the in-memory release below is never reached and the profile
    /// stays held.
    /// </summary>
    private async Task ReleaseAsync(Guid profileId, CancellationToken token)
    {
        var status = await _runtime.GetAsync(profileId, token).ConfigureAwait(false);
        // The status is rewritten only when its error is exactly the save-recovery message; a
        // binary-recovery message or an unrelated error is left untouched.
        if (status?.LastError == SavePublicationRecoveryState.ErrorMessage)
        {
            // An authoritatively stopped server goes back to Stopped with no error; otherwise
            // State is kept (for example Syncing) and the error changes to a verification note.
            var normalized = CoreKeeperSupervisor.IsAuthoritativelyStopped(status)
                ? status with { State = ServerState.Stopped, LastError = null }
                : status with { LastError = "Save recovery completed; retained process identity still requires verification." };
            await _runtime.SaveAsync(normalized, token).ConfigureAwait(false);
        }
        _recoveryState.Release(profileId);
    }

    private string ResolveCoreKeeperDataPath(ServerProfile profile)
    {
        ValidateReviewedProfile(profile, "core-keeper");
        // The bound Count - 1 keeps i + 1 in range and stops the final argument from being read as
        // a flag. With ["-datapath", "data"], only the pair (0, 1) is checked, and an empty list
        // skips the loop and throws.
        for (var i = 0; i < profile.Launch.Arguments.Count - 1; i++)
        {
            var argument = profile.Launch.Arguments[i];
            var value = profile.Launch.Arguments[i + 1];
            // The first literal "-datapath" followed by a root-relative value wins; a flag
            // followed by any other argument kind is skipped.
            if (argument.Kind == LaunchArgumentKind.Literal && argument.Value.Equals("-datapath", StringComparison.Ordinal)
                && value.Kind == LaunchArgumentKind.RootRelativePath)
                return _paths.ResolveRootRelative(value.Value);
        }
        throw new InvalidDataException("The trusted Core Keeper profile has no root-relative data path for recovery.");
    }

    private string ResolveValheimWorldsPath(ServerProfile profile)
    {
        ValidateReviewedProfile(profile, "valheim");
        for (var index = 0; index < profile.Launch.Arguments.Count - 1; index++)
        {
            var argument = profile.Launch.Arguments[index];
            // The constant pattern compares "-savedir" ordinally and case-sensitively, and the
            // argument after it must be root-relative.
            if (argument is { Kind: LaunchArgumentKind.Literal, Value: "-savedir" }
                && profile.Launch.Arguments[index + 1] is { Kind: LaunchArgumentKind.RootRelativePath } path)
                return Path.Combine(_paths.ResolveRootRelative(path.Value), "worlds_local");
        }
        throw new InvalidDataException("The trusted Valheim profile has no root-relative save directory for recovery.");
    }

    /// <summary>
    /// Schema 1 profiles go through the trusted-profile check. Other profiles need general
    /// validation, schema 2, a v2 adapter package and a package id that matches ordinally.
    /// </summary>
    private static void ValidateReviewedProfile(ServerProfile profile, string packageId)
    {
        if (profile.SchemaVersion == 1)
        {
            TrustedServerProfile.Validate(profile);
            return;
        }
        ServerProfileValidator.ValidateAndThrow(profile);
        if (profile.SchemaVersion != 2 || profile.AdapterPackageV2 is null
            || !string.Equals(profile.Package.PackageId, packageId, StringComparison.Ordinal))
            throw new InvalidDataException("The reviewed save-recovery profile does not match its signed adapter identity.");
    }
}

internal sealed class SavePublicationRecoveryState
{
    internal const string ErrorMessage = "Save recovery needs attention. This server's start and save operations are blocked until its interrupted save publication can be recovered safely. Original data and transaction files have been retained; review the local Service log.";
    internal const string BinaryErrorMessage = "Game installation recovery needs attention. This server's start and mutations are blocked until its interrupted binary publication can be recovered safely. Existing data and transaction generations were retained.";
    /// <summary>
    /// Both dictionaries act as concurrent sets keyed by profile id; the byte value is never read.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, byte> _held = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<Guid, byte> _binaryHeld = new();

    /// <summary>
    /// A profile counts as held while it is in either set.
    /// </summary>
    internal bool IsHeld(Guid profileId) => _held.ContainsKey(profileId) || _binaryHeld.ContainsKey(profileId);
    internal bool IsBinaryHeld(Guid profileId) => _binaryHeld.ContainsKey(profileId);
    /// <summary>
    /// Holding and releasing are idempotent: repeated holds overwrite the same key, and releasing
    /// an absent id does nothing.
    /// </summary>
    internal void HoldBinary(Guid profileId) => _binaryHeld[profileId] = 0;
    internal void ReleaseBinary(Guid profileId) => _binaryHeld.TryRemove(profileId, out _);
    internal void Hold(Guid profileId) => _held[profileId] = 0;
    internal void Release(Guid profileId) => _held.TryRemove(profileId, out _);
    /// <summary>
    /// When a profile is held in both sets, the binary message is the one thrown.
    /// </summary>
    internal void EnsureAvailable(Guid profileId)
    {
        if (IsHeld(profileId))
            throw new InvalidOperationException(IsBinaryHeld(profileId) ? BinaryErrorMessage : ErrorMessage);
    }

    /// <summary>
    /// Applies the blocking message without checking whether the profile is actually held. A
    /// ManagedSteamFamily status with no process id keeps its State; every other status becomes
    /// Syncing.
    /// </summary>
    internal ServerStatus Present(ServerStatus status) => status with
    {
        State = status.ProvisioningKind == ServerProvisioningKind.ManagedSteamFamily && !status.ProcessId.HasValue
            ? status.State
            : ServerState.Syncing,
        LastError = IsBinaryHeld(status.ProfileId) ? BinaryErrorMessage : ErrorMessage
    };

    /// <summary>
    /// Narrower than IsRecoveryFailure: only storage, access, JSON and status-validation failures
    /// count as profile-state failures.
    /// </summary>
    internal static bool IsProfileStateFailure(Exception exception) => exception is InvalidDataException
        or IOException or UnauthorizedAccessException or System.Text.Json.JsonException
        or ServerStatusValidationException;

    /// <summary>
    /// Never returns null in the shown paths. A missing status or an unreadable one is presented as
    /// a stopped status carrying the blocking message, while other exceptions propagate.
    /// </summary>
    internal async Task<ServerStatus?> PresentAsync(ServerRuntimeStateStore runtime, Guid profileId, CancellationToken token)
    {
        try
        {
            var status = await runtime.GetAsync(profileId, token).ConfigureAwait(false)
                ?? ServerStatus.Stopped(profileId);
            return Present(status);
        }
        catch (Exception exception) when (IsProfileStateFailure(exception))
        {
            return Present(ServerStatus.Stopped(profileId));
        }
    }
}
