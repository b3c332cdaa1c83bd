/*
 * Permanently deletes one game server profile and its files, after the caller types the exact
 * confirmation word. The method takes locks in a fixed order: a maintenance operation, the
 * per-profile registration gate, an optional endpoint mutation lease, and then the lifecycle
 * semaphore. Under those locks it re-reads the profile, checks that the server is stopped and no
 * installation is running, and verifies distribution ownership. It then builds a removal plan,
 * strips links and runs the removal transaction. Afterwards it clears per-profile caches and
 * reports how many paths were deleted.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using Peldedex.Core.Configuration;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;
using Peldedex.Core.Runtime;
using Peldedex.Service.ConsoleOwner;
using Peldedex.Service.Firewall;
using Peldedex.Service.GameAdapters;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Supervisor;

internal sealed partial class GameServerSupervisor
{
public async Task<RemoveGameResult> RemoveGameAsync(Guid profileId, string confirmation, CancellationToken cancellationToken)
{
// This check runs before confirmation is validated, and only when the recovery service exists.
_savePublicationRecovery?.EnsureAvailable(profileId);
// The comparison is ordinal, so "remove" or "REMOVE " with a trailing space is rejected.
if (!string.Equals(confirmation, "REMOVE", StringComparison.Ordinal)) throw new ArgumentException("Type the exact uppercase word REMOVE to remove this game.", nameof(confirmation));
using var maintenanceOperation = BeginMaintenanceOperation();
await EnsureInitializedAsync(cancellationToken); var profile = await _profiles.GetAsync(profileId, cancellationToken).ConfigureAwait(false) ?? throw new KeyNotFoundException("The requested server profile was not found."); profile = await ResolveRuntimeProfileAsync(profile, cancellationToken).ConfigureAwait(false);
await using var registrationMutation = await _icarusRegistrationMutationGate.AcquireAsync(profileId, cancellationToken).ConfigureAwait(false);
// When no endpoint service is configured, this holds null, which await using skips at disposal.
await using IAsyncDisposable? profileMutation = _temporaryExternalEndpoints == null ? null : await _temporaryExternalEndpoints.AcquireForProfileMutationAsync(profileId, cancellationToken).ConfigureAwait(false);
await _lifecycle.WaitAsync(cancellationToken);
try
{
// The profile is read again now that the lifecycle lock is held, because it may have been deleted
// after the first read.
var lockedProfileCandidate = await _profiles.GetAsync(profileId, cancellationToken);
if (lockedProfileCandidate == null)
{
throw new KeyNotFoundException("The requested server profile was not found.");
}

var lockedProfile = lockedProfileCandidate;
RequireNoServerOnlyOperation(profileId);
var adapterRuntime = await ResolveSchemaV2RuntimeAsync(lockedProfile, cancellationToken).ConfigureAwait(false);
profile = adapterRuntime.Profile;
ConsoleOwnerPermanentRemovalPolicy.RequireSupported(adapterRuntime);
// The stop state is read from inventory taken under the lifecycle lock, so a concurrent start
// cannot slip in between.
if (!IsAuthoritativelyStopped(await GetSchemaV2InventoryUnderLifecycleAsync(profile, cancellationToken).ConfigureAwait(false))) throw new InvalidOperationException("Stop the server before removing the game.");
adapterRuntime = await RecoverSignedWindRoseStateAsync(adapterRuntime, cancellationToken).ConfigureAwait(false);
profile = adapterRuntime.Profile;
EnsureNoSignedInstallationProcess(adapterRuntime);
// Only HttpsZip distributions are verified; a null compiled package also skips the check.
if (adapterRuntime.CompiledPackageV2?.Manifest.Distribution.Kind == GameAdapterDistributionKind.HttpsZip)
{
if (_officialDistribution == null) throw new InvalidOperationException("The official distribution ownership service is unavailable.");
await _officialDistribution.VerifyForRemovalAsync(profile, cancellationToken).ConfigureAwait(false);
}
// An Installing package state blocks removal, and the portable SteamCMD must be stopped as well.
var packageStatus = await _installationStore.GetAsync(profile.Id, cancellationToken); if (packageStatus?.State == GamePackageInstallationState.Installing) throw new InvalidOperationException("Wait for the SteamCMD package installation to finish before removing this game."); EnsurePortableSteamCmdIsStoppedForRemoval();
await using var firewallMutation = await _firewallMutationGate.AcquireAsync(profile.Id, cancellationToken).ConfigureAwait(false);
await using var playerMutation = await _playerActivityMutationGate.AcquireAsync(profile.Id, cancellationToken).ConfigureAwait(false);
var planner = new GameServerRemovalPlanner(_paths, _icarusRegistrationStateStore, _officialDistribution);
var removalPlan = planner.BuildPermanentRemovalPlan(profile, adapterRuntime);
var keepRetainedSetupFolder = await KeepFolderOfRetiredSetupAsync(profile, removalPlan, cancellationToken).ConfigureAwait(false);
await EnsureNoServerSharesGameFilesOfAsync(profile, cancellationToken).ConfigureAwait(false);
// Shared game file links are removed before the plan is checked for reparse points.
RemoveSharedGameFileLinks(profile, adapterRuntime.CompiledPackageV2, removalPlan);
planner.EnsureNoReparsePoints(removalPlan);
// When no catalog is stored, a fresh one marked as provisioned is passed instead.
var catalog = await _catalogStore.GetAsync(cancellationToken) ?? new ServerCatalog { InitialProvisioningCompleted = true };
if (_firewallRemovalPrerequisite != null) await _firewallRemovalPrerequisite.EnsureRemovedAsync(profile, cancellationToken).ConfigureAwait(false);
RemoveSaveFolderLinks(profile, adapterRuntime.CompiledPackageV2);
var deletedPathCount = await _removalTransaction.ExecuteAsync(profile, removalPlan, catalog, cancellationToken).ConfigureAwait(false);
_cpuSampler.Forget(profile.Id); _icarusRegistrationSnapshotCache.Remove(profile.Id); _logger.LogWarning("Permanently removed {PackageId} profile {ProfileId}; deleted {DeletedPathCount} exact portable paths", profile.Package.PackageId, profile.Id, deletedPathCount);
// The flag is true only when no firewall prerequisite service exists and the runtime owns at least
// one rule. For example, no service with 2 owned rules gives true.
return new RemoveGameResult(profile.Id, profile.DisplayName, true, deletedPathCount, _firewallRemovalPrerequisite == null
&& TrustedFirewallRulePlanner.GetOwnedRuleIds(adapterRuntime).Count > 0, "",
"Permanent deletion has no Peldedex recovery quarantine; restore only from an independent backup.",
false, keepRetainedSetupFolder);
}
finally
{
// The firewall and player gates were already disposed when the try block ended. The earlier gates
// and the maintenance operation are disposed after this release.
_lifecycle.Release();
}
}
}
