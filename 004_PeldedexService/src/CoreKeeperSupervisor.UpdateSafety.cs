/*
 * Guards two risky operations and reads one persisted value. EnsureSafeToUpdateServiceAsync holds
 * the _lifecycle gate while it walks every stored profile of schema version 2, refusing when a
 * profile stopped by a standard-input command is not authoritatively stopped, then applying the
 * console-owner check. EnsureNoIncompleteNamedSaveTransactionsAsync checks several save stores in
 * turn and throws at the first pending recovery. GetPersistedProcessIdAsync reads a positive
 * process id from the profile's owner JSON file.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Runtime;
using System.Text.Json.Nodes;

namespace Peldedex.Service;

internal sealed partial class CoreKeeperSupervisor : IAsyncDisposable
{
    internal async Task EnsureSafeToUpdateServiceAsync(CancellationToken token)
    {
        // Holding _lifecycle for the whole scan serializes it with other work on the same gate;
        // the finally releases it even when a check throws.
        await _lifecycle.WaitAsync(token).ConfigureAwait(false);
        try
        {
            foreach (ServerProfile candidate in await profileStore.ListAsync(token).ConfigureAwait(false))
            {
                // Profiles of any other schema version are skipped without a check.
                if (candidate.SchemaVersion != 2)
                    continue;

                ServerProfile profile = await ResolveRuntimeProfileAsync(candidate, token).ConfigureAwait(false);
                CompiledGameAdapterPackageV2? compiled =
                    (await ResolveSchemaV2RuntimeAsync(profile, token).ConfigureAwait(false)).CompiledPackageV2;
                // A null compiled package makes this comparison false, so such a profile passes
                // this check and goes on to the owner check.
                if (compiled?.Manifest.Process.StopKind == GameAdapterStopKind.StandardInputCommand
                    && !IsAuthoritativelyStopped(await GetSchemaV2SafeInventoryStatusAsync(profile, token).ConfigureAwait(false)))
                {
                    throw new InvalidOperationException(
                        "Stop Terraria normally before updating Peldedex. Its saving-stop input channel cannot be transferred to another Service process.");
                }

                // Runs for every schema 2 profile, not only those with a standard-input stop.
                await RequireConsoleOwnerSafeToLeaveIfSelectedAsync(profile, token).ConfigureAwait(false);
            }
        }
        finally
        {
            _lifecycle.Release();
        }
    }

    /// <summary>
    /// Checks run in a fixed order and the first pending recovery throws; every branch uses the
    /// same message, so callers cannot tell which store blocked the change.
    /// </summary>
    private async Task EnsureNoIncompleteNamedSaveTransactionsAsync(
        Peldedex.Core.Configuration.ServerProfile profile,
        CancellationToken cancellationToken)
    {
        // Skipped entirely when no owner checker is set.
        ownerChecker?.EnsureAvailable(profile.Id);
        NamedSaveProviderBinding? binding = await NamedSaveProviderBinding.ResolveAsync(
            paths, profiles, profile, _untrackedGameProcessQuery, cancellationToken).ConfigureAwait(false);
        // Comparing with true treats a null binding as having nothing pending.
        if (binding?.HasPendingPublication() == true)
        {
            throw new InvalidOperationException(
                "Complete the existing save/settings recovery before changing this adapter. Retained journals and game data were not changed.");
        }

        if (binding?.Provider == GameAdapterSaveProviderKind.WindRose)
        {
            var settingsRecoveries = GetWindRoseSettingsTransactionCoordinator()
                .BindToSignedProfile(binding.ResolvedProfile)
                .DiscoverPendingProfileIds();
            // The pending-rename read only runs when the settings coordinator reports no recovery
            // for this profile id.
            if (settingsRecoveries.Contains(profile.Id)
                || await GetWindRoseWorldCoordinator()
                    .BindToSignedProfile(binding.ResolvedProfile)
                    .ReadPendingRenameProfileIdAsync(cancellationToken).ConfigureAwait(false) == profile.Id)
            {
                throw new InvalidOperationException(
                    "Complete the existing save/settings recovery before changing this adapter. Retained journals and game data were not changed.");
            }
        }

        PortableSaveProvider alderglassProvider = new(paths, profiles, _untrackedGameProcessQuery);
        var alderglassFamilies = await alderglassProvider.ResolveRecoveryAsync(profile, cancellationToken).ConfigureAwait(false);
        // An empty family list passes; any single family with incomplete transactions for this
        // profile aborts.
        foreach (PortableSaveOperation alderglassFamily in alderglassFamilies)
        {
            if (alderglassFamily.Store.HasIncompleteTransactions(profile.Id))
                throw new InvalidOperationException("Complete the existing save/settings recovery before changing this adapter. Retained journals and game data were not changed.");
        }

        StarRuptureSaveProvider starRuptureProvider = new(paths, profiles, _untrackedGameProcessQuery);
        StarRuptureSaveOperation? starRupture = await starRuptureProvider.ResolveRecoveryAsync(profile, cancellationToken).ConfigureAwait(false);
        if (starRupture?.Store.HasIncompleteTransactions(profile.Id) == true)
            throw new InvalidOperationException("Complete the existing save/settings recovery before changing this adapter. Retained journals and game data were not changed.");

        ResolvedGameAdapterRuntimeProfile runtime = await ResolveSchemaV2RuntimeAsync(profile, cancellationToken).ConfigureAwait(false);
        GameAdapterSaveDefinition save = runtime.CompiledPackageV2.Manifest.SaveData;
        // Single throws unless there is exactly one root, so a replay root must be the manifest's
        // only save root.
        if (save.Roots.Any(root => root.Provider == GameAdapterSaveProviderKind.ConanCloudReplay))
        {
            var root = save.Roots.Single();
            // The "D" format gives the hyphenated 32-digit form of the id, so "{profile-id}"
            // becomes a value like 8-4-4-4-12 hex groups before resolving against the root.
            string sourceRoot = paths.ResolveRootRelative(
                root.RelativePath.Replace("{profile-id}", profile.Id.ToString("D"), StringComparison.Ordinal));
            Core.Backup.ReviewedGameSaveBackupStore conanStore =
                new Core.Backup.ConanSaveBackupStore(paths, timeProvider: null);
            if (conanStore.HasIncompleteTransactions(sourceRoot))
            {
                throw new InvalidOperationException(
                    "Complete the existing save/settings recovery before changing this adapter. Retained journals and game data were not changed.");
            }
        }
    }

    /// <summary>
    /// Returns null instead of throwing for bad content, but File.OpenRead still throws when the
    /// owner file is missing.
    /// </summary>
    private async Task<int?> GetPersistedProcessIdAsync(
        Peldedex.Core.Configuration.ServerProfile profile,
        CancellationToken cancellationToken)
    {
        var ownerPath = paths.RuntimeProfileOwnerPath(profile.Id);
        await using var stream = File.OpenRead(ownerPath);
        var node = await JsonNode.ParseAsync(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        var processIdNode = node?["processId"];
        // The value must be a JSON number that fits an int and is above zero: 4312 yields 4312,
        // while 0, -5, 3.5 or a string "4312" yield null.
        return processIdNode?.GetValueKind() == System.Text.Json.JsonValueKind.Number
               && processIdNode.AsValue().TryGetValue<int>(out var processId)
               && processId > 0
            ? processId
            : null;
    }
}
