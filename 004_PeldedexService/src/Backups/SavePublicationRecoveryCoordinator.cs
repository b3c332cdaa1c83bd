/*
 * Recovers interrupted save publications for every stored server profile, one profile at a time.
 * Each profile is resolved through the adapter runtime resolver and checked by the console-owner
 * hold guard. It is then offered to save providers in a fixed order: StarRupture, portable, named,
 * then Conan; the first that applies does the recovery and the profile is released. A failure of a
 * listed kind holds that profile in the shared recovery state and writes its runtime status, and
 * the loop goes on to the next profile. Release clears a stored recovery error message once
 * recovery succeeds.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Ipc;
using Peldedex.Core.Migration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Service.ConsoleOwnerGame;
using Peldedex.Service.Games;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Supervisor;
using Microsoft.Extensions.Logging;
using Peldedex.Core.Runtime;

namespace Peldedex.Service.Backups;

internal sealed class SavePublicationRecoveryCoordinator
{
    private PeldedexPaths paths;
    private ServerProfileStore profileStore;
    private CoreKeeperWorldMigration coreKeeperMigration;
    private WindRoseSaveBackupStore windRoseSaveStore;
    private ILogger<SavePublicationRecoveryCoordinator> logger;
    private ValheimSaveBackupStore? valheimSaveStore;
    private IcarusSaveBackupStore? icarusSaveStore;
    private WindRoseWorldDocumentCoordinator? windRoseWorldCoordinator;
    private WindRoseSettingsTransactionCoordinator? windRoseSettingsTransactionCoordinator;
    private GameAdapterRuntimeProfileResolver? runtimeProfileResolver;
    private IUntrackedGameProcessQuery? portableSaveProcessQuery;
    /// <summary>
    /// Holds and releases are kept here; when none is injected a private instance is created, so
    /// its holds are visible only through this coordinator.
    /// </summary>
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
        ValheimSaveBackupStore? valheimSaveStore=null,
        IcarusSaveBackupStore? icarusSaveStore=null,
        WindRoseWorldDocumentCoordinator? windRoseWorldCoordinator=null,
        WindRoseSettingsTransactionCoordinator? windRoseSettingsTransactionCoordinator=null,
        GameAdapterRuntimeProfileResolver? runtimeProfileResolver=null,
        IUntrackedGameProcessQuery? portableSaveProcessQuery=null,
        SavePublicationRecoveryState? saveRecoveryState=null)
    {
        this.paths=paths;
        this.profileStore=profileStore;
        this.coreKeeperMigration=coreKeeperMigration;
        this.windRoseSaveStore=windRoseSaveStore;
        this.logger=logger;
        this.valheimSaveStore=valheimSaveStore;
        this.icarusSaveStore=icarusSaveStore;
        this.windRoseWorldCoordinator=windRoseWorldCoordinator;
        this.windRoseSettingsTransactionCoordinator=windRoseSettingsTransactionCoordinator;
        this.runtimeProfileResolver=runtimeProfileResolver;
        this.portableSaveProcessQuery=portableSaveProcessQuery;
        _recoveryState=saveRecoveryState??new();
        // The StarRupture and portable providers and the runtime store are built from the same
        // paths, resolver and process query that were passed in.
        _starRupture=new(this.paths,this.runtimeProfileResolver,this.portableSaveProcessQuery);
        _portable=new(this.paths,this.runtimeProfileResolver,this.portableSaveProcessQuery);
        _runtime=new(this.paths);
    }

    public async Task RecoverAsync(CancellationToken cancellationToken)
    {
        var profiles=await profileStore.ListAsync(cancellationToken).ConfigureAwait(false);
        // Fallback coordinators are built when none were injected, and the settings transaction
        // shares this world coordinator.
        var worldCoordinator=windRoseWorldCoordinator ?? new(paths);
        var settingsTransaction=windRoseSettingsTransactionCoordinator ?? new(
            paths,profileStore,new SystemWindRoseProcessQuery(),worldCoordinator);
        // Pending WindRose settings ids are found once before the loop and used later for profiles
        // that have no named binding.
        var pendingWindRoseSettings=settingsTransaction.DiscoverPendingProfileIds();
        foreach(var storedProfile in profiles)
        {
            // OperationCanceledException is not one of the kinds in IsRecoveryFailure, so
            // cancellation leaves the whole loop instead of holding the profile.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // A missing resolver throws inside the try, so each profile is held rather than
                // the run ending.
                var runtimeResolver=runtimeProfileResolver
                    ?? throw new InvalidOperationException(
                        "Save recovery requires the signed adapter runtime resolver.");
                var resolved=await runtimeResolver.ResolveAsync(
                    storedProfile,cancellationToken).ConfigureAwait(false);
                // The hold guard runs before any save files are touched.
                new ConsoleOwnerGameProfileHoldGuard(paths)
                    .RequireExternalMutation(resolved,cancellationToken);
                var profile=resolved.Profile;
                // Refused settings are only logged; recovery of the profile still goes on.
                var unsupportedSettings=GameAdapterProfileV2Materializer.FindRefusedSettings(
                    resolved.CompiledPackageV2.Manifest,profile.GameSettings);
                if(unsupportedSettings is{Count:>0})
                    logger.LogWarning(
                        "Server {ProfileId} has saved settings that Peldedex 0.9.183 and later refuse ({SettingIds}); they were kept unchanged and the server will not start until they are replaced",
                        profile.Id,
                        string.Join(", ",unsupportedSettings.Select(setting=>setting.Id)));
                // When the StarRupture provider applies, the portable, named and Conan paths are
                // not tried for this profile.
                var starRuptureProvider=await _starRupture.ResolveRecoveryAsync(
                    profile,cancellationToken).ConfigureAwait(false);
                if(starRuptureProvider is not null)
                {
                    if(starRuptureProvider.Store.HasIncompleteTransactions(profile.Id))
                    {
                        // Writers are stopped before incomplete transactions are replayed.
                        starRuptureProvider.EnsureStopped();
                        starRuptureProvider.Store.RecoverIncompleteTransactions(profile.Id);
                    }
                    await ReleaseAsync(profile.Id,cancellationToken).ConfigureAwait(false);
                    continue;
                }
                var providers=await _portable.ResolveRecoveryAsync(profile,cancellationToken).ConfigureAwait(false);
                // Every returned portable provider is checked on its own, and only those with
                // incomplete transactions are stopped and recovered; an empty list moves on to the
                // named lookup.
                if(providers.Count>0)
                {
                    foreach(var provider in providers)
                    {
                        if(!provider.Store.HasIncompleteTransactions(profile.Id))continue;
                        provider.EnsureStopped();
                        provider.Store.RecoverIncompleteTransactions(profile.Id);
                    }
                    await ReleaseAsync(profile.Id,cancellationToken).ConfigureAwait(false);
                    continue;
                }
                var named=await NamedSaveProviderBinding.ResolveAsync(
                    paths,runtimeProfileResolver,profile,portableSaveProcessQuery,
                    cancellationToken).ConfigureAwait(false);
                if(named is not null)
                {
                    if(named.HasPendingPublication())
                    {
                        EnsureNamedStopped(named);
                        // Provider kinds with no case here do no recovery, so the check that
                        // follows throws for them if a publication is still pending.
                        switch(named.Provider)
                        {
                            case GameAdapterSaveProviderKind.CoreKeeperCompressedWorld:
                                coreKeeperMigration.RecoverIncompleteTransactions(
                                    named.Destination);
                                break;
                            case GameAdapterSaveProviderKind.ValheimWorldSet:
                                (valheimSaveStore ?? throw new InvalidOperationException(
                                    "Valheim save recovery is unavailable."))
                                    .RecoverIncompleteTransactions(named.Destination);
                                break;
                            case GameAdapterSaveProviderKind.IcarusProspects:
                                (icarusSaveStore ?? throw new InvalidOperationException(
                                    "Icarus save recovery is unavailable."))
                                    .RecoverIncompleteTransactions(named.Destination);
                                break;
                            case GameAdapterSaveProviderKind.WindRoseRocksDb:
                                // The world selection callback blocks on the async call with
                                // CancellationToken.None, so it cannot be cancelled by the run's
                                // token.
                                var boundWorld=worldCoordinator.BindToSignedProfile(
                                    named.ResolvedProfile);
                                windRoseSaveStore.RecoverIncompleteTransactions(
                                    named.Destination,
                                    id=>boundWorld.SelectAsync(id,CancellationToken.None)
                                        .GetAwaiter().GetResult());
                                break;
                        }
                        // Recovery must leave no pending publication; if one remains, the profile
                        // is held.
                        if(named.HasPendingPublication())
                            throw new InvalidDataException(
                                "The selected save publication namespace did not settle; retain and hold.");
                    }
                    // WindRose settings and rename recovery run whether or not a publication was
                    // pending; writers are stopped only when this profile has pending work.
                    if(named.Provider==GameAdapterSaveProviderKind.WindRoseRocksDb)
                    {
                        var boundSettings=settingsTransaction.BindToSignedProfile(named.ResolvedProfile);
                        var boundWorld=worldCoordinator.BindToSignedProfile(named.ResolvedProfile);
                        if(boundSettings.DiscoverPendingProfileIds().Contains(profile.Id)
                            || await boundWorld.ReadPendingRenameProfileIdAsync(cancellationToken)
                                .ConfigureAwait(false)==profile.Id)
                        {
                            EnsureNamedStopped(named);
                        }
                        await boundSettings.RecoverOrThrowAsync(profile.Id,cancellationToken)
                            .ConfigureAwait(false);
                        await boundWorld.RecoverPendingRenameAsync(
                            profile.Id,cancellationToken).ConfigureAwait(false);
                    }
                    await ReleaseAsync(profile.Id,cancellationToken).ConfigureAwait(false);
                    continue;
                }
                // Profiles with no named binding that Conan support does not cover are released,
                // unless a WindRose transaction is still pending for them.
                if(!ConanSaveSupport.Applies(profile))
                {
                    if(pendingWindRoseSettings.Contains(profile.Id)
                        || await worldCoordinator.ReadPendingRenameProfileIdAsync(cancellationToken)
                            .ConfigureAwait(false)==profile.Id)
                        throw new InvalidDataException(
                            "A retained WindRose transaction has no matching signed save declaration.");
                    await ReleaseAsync(profile.Id,cancellationToken).ConfigureAwait(false);
                    continue;
                }
                // Conan transactions are recovered only when the manifest declares restore
                // support.
                if(resolved.CompiledPackageV2.Manifest.SaveData.SupportsRestore)
                {
                    var saveRoot=await ConanSaveSupport.ResolveAsync(
                        paths,runtimeProfileResolver,profile,cancellationToken)
                        .ConfigureAwait(false);
                    new ConanSaveBackupStore(paths).RecoverIncompleteTransactions(saveRoot);
                }
                await ReleaseAsync(profile.Id,cancellationToken).ConfigureAwait(false);
            }
            catch(Exception exception)when(IsRecoveryFailure(exception))
            {
                // The stored profile's id is used because the failure may have happened before
                // resolution produced a profile.
                await HoldAsync(storedProfile.Id,exception,cancellationToken).ConfigureAwait(false);
            }
        }
    }

    private static void EnsureNamedStopped(NamedSaveProviderBinding binding)
    {
        // Checks for any running server of the binding's game; any other provider kind throws, and
        // the caller holds the profile.
        var running=binding.Provider switch
        {
            GameAdapterSaveProviderKind.CoreKeeperCompressedWorld=>new SystemCoreKeeperProcessQuery()
                .IsAnyServerRunning(),
            GameAdapterSaveProviderKind.WindRoseRocksDb=>
                new SystemWindRoseProcessQuery().IsAnyServerRunning(),
            GameAdapterSaveProviderKind.ValheimWorldSet=>
                new SystemValheimProcessQuery().IsAnyServerRunning(),
            GameAdapterSaveProviderKind.IcarusProspects=>
                new SystemIcarusProcessQuery().IsAnyServerRunning(),
            _=>throw new InvalidDataException(
                "Unsupported named save recovery format.")
        };
        // A running server blocks recovery only when the binding does not allow more than one
        // server; otherwise the binding's own EnsureStopped decides.
        if(running&&!binding.AllowsMoreThanOneServer)
            throw new InvalidOperationException(
                "Stop every reviewed game writer before save recovery.");
        binding.EnsureStopped();
    }

    /// <summary>
    /// Only these kinds hold a profile; any other exception ends RecoverAsync.
    /// </summary>
    private static bool IsRecoveryFailure(Exception exception)=>
        exception is InvalidDataException or IOException or UnauthorizedAccessException
            or InvalidOperationException or NotSupportedException or ArgumentException
            or CryptographicException or CoreKeeperMigrationException or AggregateException
            or JsonException or ServerStatusValidationException;

    private async Task HoldAsync(Guid profileId,Exception exception,CancellationToken token)
    {
        // The hold is recorded in memory before anything is written, so it stays in place even if
        // writing the status fails.
        _recoveryState.Hold(profileId);
        // JSON and status validation failures are logged by type name only, without the exception
        // object.
        if(exception is JsonException or ServerStatusValidationException)
            logger.LogError(
                "Save publication recovery held profile {ProfileId}; runtime failure category {FailureCategory}; existing bytes retained",
                profileId,exception.GetType().Name);
        else
            logger.LogError(
                exception,
                "Save publication recovery held profile {ProfileId}; transaction generations retained",
                profileId);
        try
        {
            // A profile with no stored runtime status starts from a stopped status, which Present
            // then turns into the held status to save.
            var current=await _runtime.GetAsync(profileId,token).ConfigureAwait(false)
                ??ServerStatus.Stopped(profileId);
            await _runtime.SaveAsync(_recoveryState.Present(current),token).ConfigureAwait(false);
        }
        catch(Exception failure)when(SavePublicationRecoveryState.IsProfileStateFailure(failure))
        {
            // Persistence failures that IsProfileStateFailure accepts are logged and swallowed;
            // any other failure leaves HoldAsync and the loop.
            logger.LogError(
                "Save recovery hold persistence unavailable for profile {ProfileId}; category {FailureCategory}; existing runtime bytes retained",
                profileId,failure.GetType().Name);
        }
    }

    private async Task ReleaseAsync(Guid profileId,CancellationToken token)
    {
        var current=await _runtime.GetAsync(profileId,token).ConfigureAwait(false);
        // Only a status whose LastError matches this exact text is rewritten; any other error is
        // left as it is.
        if(current?.LastError=="Save recovery needs attention. This server's start and save operations are blocked until its interrupted save publication can be recovered safely. Original data and transaction files have been retained; review the local Service log.")
        {
            // A status that the supervisor reports as stopped for certain is set to Stopped with
            // no error; otherwise the message is replaced with one saying that the process still
            // needs checking.
            await _runtime.SaveAsync(Supervisor.GameServerSupervisor
                    .IsAuthoritativelyStopped(current)
                ? current with{State=ServerState.Stopped,LastError=null}
                : current with{
                    LastError="Save recovery completed; retained process identity still requires verification."
                },token).ConfigureAwait(false);
        }
        // The in-memory release comes after the status write, so if that write throws, the catch
        // in RecoverAsync holds the profile instead.
        _recoveryState.Release(profileId);
    }
}
