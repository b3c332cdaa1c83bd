/*
 * Permanently removes one server profile and its installed files once the caller has typed the
 * confirmation word and the server is shown to be stopped. The removal nests several leases in a
 * fixed order and releases them in reverse through nested finally blocks: a maintenance operation,
 * an Icarus registration gate for Icarus profiles, an optional update-ownership lease, the
 * lifecycle semaphore, and then the firewall and player-activity gates. Under the lifecycle lock
 * the profile is reloaded and any pending WindRose recovery is finished. Running installer or
 * SteamCMD processes and package updates still in progress block removal. Every planned target is
 * rechecked for reparse points before the removal transaction deletes them.
 */
using System.Text.Json;
using System.Runtime.InteropServices;
using System.IO.Pipes;
using System.Security.Cryptography;
using Peldedex.Core.Configuration;
using Peldedex.Core.Engines;
using Peldedex.Core.Engines.ValheimPlus;
using Peldedex.Core.Engines.ValheimPlus.Stub;
using Peldedex.Core.Installation;
using Peldedex.Core.Ipc;
using Peldedex.Core.Logging;
using Peldedex.Core.Messaging;
using Peldedex.Core.Network;
using Peldedex.Core.Players;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;
using Peldedex.Core.Runtime.Observation;
using Peldedex.Core.Security;
using Peldedex.Core.Updates;
using Peldedex.Core.Processes;
using Peldedex.Discord;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service;

internal sealed partial class CoreKeeperSupervisor : IAsyncDisposable
{
    /// <summary>
    /// Failed preconditions throw before the removal transaction runs, so a deleted-path count is
    /// reported only after every check has passed.
    /// </summary>
    public async Task<RemoveGameResult> RemoveGameAsync(Guid profileId, string confirmation, CancellationToken cancellationToken)
    {
        // The startup-recovery check comes first, ahead of even the confirmation word, and is
        // skipped when no recovery service is set.
        _startupRecovery?.EnsureAvailable(profileId);
        // The comparison is ordinal, so "remove" or "REMOVE " with a trailing space fails and
        // throws ArgumentException.
        if (!string.Equals(confirmation, "REMOVE", StringComparison.Ordinal))
        {
            throw new ArgumentException("Type the exact uppercase word REMOVE to remove this game.", nameof(confirmation));
        }

        // The scope is disposed when the method returns or throws, so it spans the whole removal
        // including every nested lease.
        using var maintenanceOperation = BeginMaintenanceOperation();
        await EnsureInitializedAsync(cancellationToken);
        // This first read happens before any lock and decides only whether the Icarus gate is
        // needed; the profile is read again once the lifecycle lock is held.
        var profile = await _store.GetAsync(profileId, cancellationToken).ConfigureAwait(false)
            ?? throw new KeyNotFoundException("The requested server profile was not found.");
        profile = await ResolveRuntimeProfileAsync(profile, cancellationToken).ConfigureAwait(false);
        // Icarus profiles also take the per-profile registration gate; for other games the lease
        // stays null and the outermost finally skips disposal.
        IAsyncDisposable? trustedProvenanceDistributionLease =
            TrustedServerProfile.IsIcarus(profile)
                ? await _icarusRegistrationMutationGate.AcquireAsync(profileId, cancellationToken).ConfigureAwait(false)
                : null;
        try
        {
        // This lease is acquired before the lifecycle semaphore, keeping the same order as the
        // outer leases; with no gate configured there is no lease to dispose.
        IAsyncDisposable? removalUpdateOwnershipLease = null;
        if (_updateOwnershipGate is not null)
        {
            removalUpdateOwnershipLease = await _updateOwnershipGate.AcquireForProfileMutationAsync(profileId, cancellationToken).ConfigureAwait(false);
        }
        try
        {
        // The flag records whether WaitAsync succeeded, so a cancelled wait does not release a
        // semaphore slot this call never took.
        var lifecycleTaken = false;
        try
        {
            await _lifecycle.WaitAsync(cancellationToken);

            lifecycleTaken = true;
            // The profile is reloaded under the lock because it may have changed while the earlier
            // leases were awaited.
            profile = await _store.GetAsync(profileId, cancellationToken)
                ?? throw new KeyNotFoundException("The requested server profile was not found.");
            // Schema 2 profiles resolve through the game-adapter runtime; other schema versions
            // leave it null and take the other runtime path.
            ResolvedGameAdapterRuntimeProfile? schemaV2Runtime = profile.SchemaVersion == 2
                ? await ResolveSchemaV2RuntimeAsync(profile, cancellationToken).ConfigureAwait(false)
                : null;
            profile = schemaV2Runtime?.Profile ?? await ResolveRuntimeProfileAsync(profile, cancellationToken).ConfigureAwait(false);
            if (schemaV2Runtime is not null)
            {
                ConsoleOwnerPermanentRemovalPolicy.RequireSupported(schemaV2Runtime);
                var serverStatus = await GetSchemaV2InventoryUnderLifecycleAsync(profile, cancellationToken).ConfigureAwait(false);
                // For schema 2 the status comes from the inventory read under the lifecycle lock;
                // both branches throw the same stop-first message unless the status is
                // authoritatively stopped.
                if (!IsAuthoritativelyStopped(serverStatus))
                {
                    throw new InvalidOperationException("Stop the server before removing the game.");
                }
            }
            else if (!IsAuthoritativelyStopped(await GetStatusCoreAsync(profile, cancellationToken).ConfigureAwait(false)))
            {
                throw new InvalidOperationException("Stop the server before removing the game.");
            }
            if (schemaV2Runtime is not null)
            {
                // Both the runtime and the profile are replaced with the recovered ones, so the
                // later process checks, plan and result use the post-recovery state.
                schemaV2Runtime = await RecoverSignedWindRoseStateAsync(schemaV2Runtime, cancellationToken).ConfigureAwait(false);
                profile = schemaV2Runtime.Profile;
            }
            // Schema 1 WindRose profiles first finish any interrupted settings transaction and
            // pending world rename, then are reloaded and validated, since recovery may have
            // changed the stored profile.
            if (profile.SchemaVersion == 1 && TrustedServerProfile.IsWindRose(profile))
            {
                var settingsTransactions = GetWindRoseSettingsTransactionCoordinator();
                // The running-process check applies only when a WindRose runtime is configured.
                if (_windRoseRuntime is not null)
                {
                    settingsTransactions.EnsureNoWindRoseProcessRunning();
                }
                await settingsTransactions.RecoverOrThrowAsync(profile.Id, cancellationToken)
                    .ConfigureAwait(false);
                await GetWindRoseWorldCoordinator().RecoverPendingRenameAsync(profile.Id, cancellationToken)
                    .ConfigureAwait(false);
                profile = await _store.GetAsync(profile.Id, cancellationToken).ConfigureAwait(false)
                    ?? throw new InvalidDataException("WindRose's profile disappeared during removal recovery.");
                TrustedServerProfile.Validate(profile);
            }
            if (schemaV2Runtime is not null)
            {
                EnsureNoSignedInstallationProcess(schemaV2Runtime);
            }
            else
            {
                EnsureNoTrustedInstallationProcess(profile);
            }
            // Only official-distribution packages need ownership verification; a missing ownership
            // service then fails the removal rather than skipping the check.
            if (schemaV2Runtime?.CompiledPackageV2?.Manifest.Distribution.Kind == GameAdapterDistributionKind.Official)
            {
                if (_officialDistributionOwnership is null)
                {
                    throw new InvalidOperationException("The official distribution ownership service is unavailable.");
                }

                await _officialDistributionOwnership.VerifyForRemovalAsync(profile, cancellationToken).ConfigureAwait(false);
            }
            EnsurePortableSteamCmdIsStoppedForRemoval();

            // A state of Updating blocks removal, while a missing installation record (null) lets
            // it proceed.
            var installationStatus = await _installationStore.GetAsync(profile.Id, cancellationToken);
            if (installationStatus?.State == GamePackageInstallationState.Updating)
            {
                throw new InvalidOperationException("Wait for the SteamCMD package installation to finish before removing this game.");
            }

            // Both gates are held until the result is built, covering the recheck, the public-root
            // removal and the deletion transaction.
            await using var firewallLease = await _firewallMutationGate.AcquireAsync(profile.Id, cancellationToken).ConfigureAwait(false);
            await using (await _playerActivityMutationGate.AcquireAsync(profile.Id, cancellationToken).ConfigureAwait(false))
            {
                // This same list is passed to the removal transaction below, so the paths checked
                // are the paths deleted; targets that no longer exist skip the checks.
                IReadOnlyList<string> plannedTargets = BuildPermanentRemovalPlan(profile, schemaV2Runtime);
                foreach (var precommitTarget in plannedTargets.Where(target => File.Exists(target) || Directory.Exists(target)))
                {
                    // Revalidate immediately before the irreversible transaction using
                    // exactly the target list that transaction will consume.
                    FirewallCommand.EnsureNoReparsePointTraversal(_privateLayout.RootDirectory, precommitTarget);
                    // Besides traversal through the private root, the target itself must not be a
                    // reparse point, and directories are then scanned for reparse points beneath
                    // them.
                    if ((File.GetAttributes(precommitTarget) & FileAttributes.ReparsePoint) != 0)
                    {
                        throw new InvalidOperationException("Peldedex refused to permanently delete a game path that is a reparse point.");
                    }

                    if (Directory.Exists(precommitTarget))
                    {
                        EnsureNoDescendantReparsePoints(precommitTarget);
                    }
                }

                // When no catalog is stored, a new one already marked as provisioned is handed to
                // the transaction.
                var catalog = await _catalogStore.GetAsync(cancellationToken) ?? new ServerCatalog
                {
                    InitialProvisioningCompleted = true
                };

                // The public-root cleanup runs before deletion and only when that service exists;
                // its absence is what can later set RequiresExactRuleRemoval.
                if (_supportResourcePublicRootOwnership is not null)
                {
                    await _supportResourcePublicRootOwnership.EnsureRemovedAsync(
                        profile,
                        cancellationToken).ConfigureAwait(false);
                }

                int deleteCount = await _removalTransaction.ExecuteAsync(
                    profile,
                    plannedTargets,
                    catalog,
                    cancellationToken).ConfigureAwait(false);

                // Per-profile CPU samples and the Icarus registration snapshot are dropped so no
                // stale entry remains for the deleted profile id.
                _cpuSamples.Remove(profile.Id);
                _icarusRegistrationSnapshotCache.Remove(profile.Id);
                _logger.LogWarning(
                    "Permanently removed {PackageId} profile {ProfileId}; deleted {DeletedPathCount} exact portable paths",
                    profile.Package.PackageId,
                    profile.Id,
                    deleteCount);
                // RequiresExactRuleRemoval is true only with no public-root ownership service and
                // at least one owned firewall rule; for example, a schema-1 profile with two owned
                // rule ids and no such service reports true. QuarantinePath is empty because
                // nothing is kept for recovery.
                return new RemoveGameResult(
                    profile.Id,
                    profile.DisplayName,
                    PermanentlyRemoved: true,
                    DeletedPathCount: deleteCount,
                    RequiresExactRuleRemoval: _supportResourcePublicRootOwnership is null &&
                        (schemaV2Runtime is null
                            ? TrustedFirewallRulePlanner.GetOwnedRuleIds(profile).Count > 0
                            : TrustedFirewallRulePlanner.GetOwnedRuleIds(schemaV2Runtime).Count > 0),
                    QuarantinePath: string.Empty,
                    RecoveryMessage: "Permanent deletion has no Peldedex recovery quarantine; restore only from an independent backup.");
            }
        }
        finally
        {
            // The lifecycle slot is released before the update-ownership and Icarus leases, in
            // reverse of acquisition.
            if (lifecycleTaken)
            {
                _lifecycle.Release();
            }
        }
        }
        finally
        {
            if (removalUpdateOwnershipLease is not null)
            {
                await removalUpdateOwnershipLease.DisposeAsync();
            }
        }
        }
        finally
        {
            // This is the outermost release and runs even when a later lease acquisition or any
            // check threw.
            if (trustedProvenanceDistributionLease is not null)
            {
                await trustedProvenanceDistributionLease.DisposeAsync();
            }
        }
    }
}
