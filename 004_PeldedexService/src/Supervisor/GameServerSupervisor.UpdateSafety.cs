/*
 * Two guards that throw InvalidOperationException when an update would be unsafe.
 * RequireSafeForServiceUpdateAsync walks every stored profile under the lifecycle lock and blocks
 * a service update while a Terraria server using the stdin save-exit stop kind is not confirmed
 * stopped; it then applies the console-owner check to each profile.
 * RequireSettledSavePublicationsBeforeAdapterUpdateAsync blocks an adapter change while any save
 * provider reports unfinished work for the profile. It checks the named binding, WindRose
 * coordinators, portable and StarRupture stores, and Conan world sets in turn. The first pending
 * item found throws.
 */
using System.Diagnostics;
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;
using Peldedex.Service.Backups;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Games;

namespace Peldedex.Service.Supervisor;

internal sealed partial class GameServerSupervisor : IAsyncDisposable
{
    internal async Task RequireSafeForServiceUpdateAsync(CancellationToken token)
    {
        // The lock is held across the whole profile loop. The finally releases it even when a
        // check throws partway through.
        await _lifecycle.WaitAsync(token).ConfigureAwait(false);
        try
        {
            foreach (var storedProfile in await _profiles.ListAsync(token).ConfigureAwait(false))
            {
                // Each stored profile is resolved to its runtime form before its package is
                // compiled, so the stop kind comes from the resolved profile.
                var profile = await ResolveRuntimeProfileAsync(storedProfile, token).ConfigureAwait(false);
                var package = (await ResolveSchemaV2RuntimeAsync(profile, token)
                    .ConfigureAwait(false)).CompiledPackageV2;
                // A null package skips this check. Only Terraria stdin stop kinds block the update,
                // and only while the server is not confirmed stopped.
                if (package?.Manifest.Process.StopKind == GameAdapterStopKind.TerrariaStdinSaveExit &&
                    !IsAuthoritativelyStopped(await GetSchemaV2SafeInventoryStatusAsync(profile, token)
                        .ConfigureAwait(false)))
                {
                    throw new InvalidOperationException(
                        "Stop Terraria normally before updating Peldedex. " +
                        "Its saving-stop input channel cannot be transferred to another Service process.");
                }

                // This check runs for every profile, not only Terraria ones, and may throw on its
                // own.
                await RequireConsoleOwnerSafeToLeaveIfSelectedAsync(profile, token).ConfigureAwait(false);
            }
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    private async Task RequireSettledSavePublicationsBeforeAdapterUpdateAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        // The null-conditional skips this call when no recovery service is present.
        _savePublicationRecovery?.EnsureAvailable(profile.Id);
        var portableSaveProviderBinding = await NamedSaveProviderBinding.ResolveAsync(
            _paths,
            _runtimeProfileResolver,
            profile,
            _untrackedGameProcessQuery,
            cancellationToken).ConfigureAwait(false);
        // Comparing with true treats a null binding, meaning no named provider, as having nothing
        // pending.
        if (portableSaveProviderBinding?.HasPendingPublication() == true)
        {
            throw new InvalidOperationException(
                "Complete the existing save/settings recovery before changing this adapter. " +
                "Retained journals and game data were not changed.");
        }

        // A WindRose profile is blocked in two cases: the settings coordinator lists its id as
        // pending, or the world coordinator's pending rename names this same profile id.
        if (portableSaveProviderBinding?.Provider == GameAdapterSaveProviderKind.WindRoseRocksDb &&
            (GetWindRoseSettingsTransactionCoordinator()
                 .BindToSignedProfile(portableSaveProviderBinding.ResolvedProfile)
                 .DiscoverPendingProfileIds()
                 .Contains(profile.Id) ||
             await GetWindRoseWorldCoordinator()
                .BindToSignedProfile(portableSaveProviderBinding.ResolvedProfile)
                .ReadPendingRenameProfileIdAsync(cancellationToken).ConfigureAwait(false) ==
             profile.Id))
        {
            throw new InvalidOperationException(
                "Complete the existing save/settings recovery before changing this adapter. " +
                "Retained journals and game data were not changed.");
        }

        var portableSaveStore = new PortableSaveProvider(
            _paths,
            _runtimeProfileResolver,
            _untrackedGameProcessQuery);
        // Every recovery operation is checked, and the first store with incomplete transactions
        // for this profile throws.
        foreach (var operation in await portableSaveStore.ResolveRecoveryAsync(profile,
                     cancellationToken).ConfigureAwait(false))
        {
            if (operation.Store.HasIncompleteTransactions(profile.Id))
            {
                throw new InvalidOperationException(
                    "Complete the existing save/settings recovery before changing this adapter. " +
                    "Retained journals and game data were not changed.");
            }
        }

        var starRuptureSaveStore = new StarRuptureSaveProvider(
            _paths,
            _runtimeProfileResolver,
            _untrackedGameProcessQuery);
        // A null recovery result makes the whole expression null, which compares unequal to true
        // and passes.
        if ((await starRuptureSaveStore.ResolveRecoveryAsync(profile, cancellationToken)
                .ConfigureAwait(false))?.Store.HasIncompleteTransactions(profile.Id) == true)
        {
            throw new InvalidOperationException(
                "Complete the existing save/settings recovery before changing this adapter. " +
                "Retained journals and game data were not changed.");
        }

        var saveData = (await ResolveSchemaV2RuntimeAsync(profile, cancellationToken)
            .ConfigureAwait(false)).CompiledPackageV2.Manifest.SaveData;
        if (saveData.Roots.Any(root => root.Provider == GameAdapterSaveProviderKind.ConanSqliteWorldSet))
        {
            // Single throws if the manifest lists more than one root, so a Conan world set must be
            // the only save root.
            var root = saveData.Roots.Single();
            // Only the exact, case-sensitive token {profile-id} is replaced with the profile id in
            // "D" format before it is resolved against the root.
            var conanRoot = _paths.ResolveRootRelative(root.RelativePath.Replace(
                "{profile-id}",
                profile.Id.ToString("D"),
                StringComparison.Ordinal));
            if (new ConanSaveBackupStore(_paths).HasIncompleteTransactions(conanRoot))
            {
                throw new InvalidOperationException(
                    "Complete the existing save/settings recovery before changing this adapter. " +
                    "Retained journals and game data were not changed.");
            }
        }
    }
}
