using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;
using Peldedex.Service.ConsoleOwnerGame;
using Peldedex.Service.Supervisor;
using System.Text.Json;

namespace Peldedex.Service.GameAdapters;

/// <summary>
/// Preserves an installed V2 profile while applying a newer verified adapter package. The
/// installed runtime still owns semantic arguments, native documents, save and launch rules;
/// only the exact version, package/checklist identity and sequence advance. If a new setting
/// or port lacks an explicit typed projection the previous value remains instead of guessing
/// through a string heuristic.
/// </summary>
internal sealed class GameAdapterProfileV2Updater
{
    private readonly ServerProfileStore _profileStore;

    public GameAdapterProfileV2Updater(ServerProfileStore profileStore)
    {
        _profileStore = profileStore ?? throw new ArgumentNullException(nameof(profileStore));
    }

    // A live update must keep the executable/working directory and its current listen plane
    // unchanged. No value linked to a declared port may change, and the profile identity,
    // launch, network, firewall, process and save rules must stay the same. Any other
    // setting or live-relevant source contract waits for an ordinary restart.
    internal static bool CanApplyWhileRunning(
        ServerProfile existing,
        ServerProfile updated,
        CompiledGameAdapterPackageV2 previous,
        CompiledGameAdapterPackageV2 next) =>
        !next.Manifest.Ports
            .Where(port => port.ValueSettingId is not null)
            .Any(port => existing.GameSettings.TryGetValue(port.ValueSettingId!, out var oldValue)
                && updated.GameSettings.TryGetValue(port.ValueSettingId!, out var newValue)
                && oldValue != newValue)
        && existing.Id == updated.Id
        && string.Equals(
            LiveContract(existing, previous),
            LiveContract(updated, next),
            StringComparison.Ordinal);

    /// <summary>
    /// Property order is fixed by the anonymous type, so equal contracts produce byte-equal JSON
    /// for the ordinal comparison.
    /// </summary>
    private static string LiveContract(
        ServerProfile profile,
        CompiledGameAdapterPackageV2 package) => JsonSerializer.Serialize(new
    {
        profile.Launch,
        profile.Network,
        Distribution = profile.Package.Distribution,
        FirewallRequirements = profile.Package.FirewallRequirements,
        Process = package.Manifest.Process,
        SaveData = package.Manifest.SaveData,
        profile.ManageWindowsFirewall,
        profile.AllowPublicFirewallProfile
    });

    /// <summary>
    /// Applies only verified exact replay packages which still have the installed package
    /// and checklist identities, while requiring a strict sequence advance. Native behavior,
    /// launch/save, distribution and live network/runtime facts remain untouched. A Stopped or
    /// Failed profile is converted through the normal profile/layout path; a Running or starting
    /// profile is swapped only when the complete aggregate declares zero live enforcement. The
    /// authorized world export/physical steady gate in the supervisor still precedes a real
    /// process termination; a locked-process failure journals and restores the old runtime.
    /// </summary>
    internal async Task<int> ApplyCompatibleCurrentPackagesAsync(
        IReadOnlyDictionary<string, CompiledGameAdapterPackageV2> currentPackages,
        CancellationToken cancellationToken,
        GameServerSupervisor? lifecycleAuthority = null,
        IReadOnlySet<Guid>? selectedProfiles = null)
    {
        ArgumentNullException.ThrowIfNull(currentPackages);
        // A null selectedProfiles means every stored profile is considered.
        if (lifecycleAuthority is null)
        {
            throw new InvalidOperationException(
                "Automatic adapter updates require the Service lifecycle authority.");
        }
        var applied = 0;
        var profiles = await _profileStore.ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var existing in profiles)
        {
            // Cancellation is checked per profile. Updates already applied are not rolled back.
            cancellationToken.ThrowIfCancellationRequested();
            if (selectedProfiles is not null && !selectedProfiles.Contains(existing.Id))
            {
                continue;
            }
            // Materialization here is only a strict same-settings precheck and its result is
            // discarded. The supervisor performs the actual swap and its own checks.
            if (!currentPackages.TryGetValue(existing.Package.PackageId, out var currentPackage)
                || !TryMaterializeCompatibleUpdate(existing, currentPackage, out _))
            {
                continue;
            }
            // Counts only updates that the supervisor reports as applied.
            if (await lifecycleAuthority.ApplyCompatibleCatalogPackageUpdateAsync(
                existing.Id,
                currentPackage,
                cancellationToken).ConfigureAwait(false))
            {
                applied++;
            }
        }
        return applied;
    }

    /// <summary>Metadata-only catalogue replay while all catalogued executions are stopped.</summary>
    internal static bool CanApplyCatalogMetadataUpdate(
        ServerProfile existing,
        ServerProfile updated,
        VerifiedGameAdapterPackageV2 previous,
        CompiledGameAdapterPackageV2 next)
    {
        static string NativeAuthority(GameAdapterPackageV2Manifest manifest) => JsonSerializer.Serialize(new
        {
            manifest.Distribution,
            manifest.Launch,
            manifest.Process,
            manifest.Ports,
            manifest.Firewall,
            manifest.SaveData,
            manifest.SettingsDocuments,
            manifest.SatelliteTransferSafety,
            manifest.Capabilities
        });
        // Includes the profile Id, so a different profile never compares equal.
        static string RuntimeFacts(ServerProfile profile) => JsonSerializer.Serialize(new
        {
            profile.Id,
            profile.Launch,
            profile.Network,
            Distribution = profile.Package.Distribution,
            FirewallRequirements = profile.Package.FirewallRequirements,
            profile.ManageWindowsFirewall,
            profile.AllowPublicFirewallProfile
        });
        // The previous package must match the installed identity field for field, and both
        // packages must be exact replays that need no console inspection.
        return previous.IsExactReplay && next.IsExactReplay
            && existing.AdapterPackageV2 is { } identity
            && previous.Manifest.PackageId == existing.Package.PackageId
            && previous.Manifest.PackageVersion == existing.Package.PackageVersion
            && previous.Manifest.PublisherId == identity.PublisherId
            && previous.SigningKeyId == identity.SigningKeyId
            && previous.Manifest.Sequence == identity.Sequence
            && previous.ArchiveSha256 == identity.ArchiveSha256
            && previous.UnsignedEnvelopeSha256 == identity.UnsignedEnvelopeSha256
            && !ConsoleOwnerGameProfileHoldGuard.RequiresConsoleInspectionForManifest(previous.Manifest)
            && !ConsoleOwnerGameProfileHoldGuard.RequiresConsoleInspectionForManifest(next.Manifest)
            && string.Equals(NativeAuthority(previous.Manifest), NativeAuthority(next.Manifest), StringComparison.Ordinal)
            && string.Equals(RuntimeFacts(existing), RuntimeFacts(updated), StringComparison.Ordinal);
    }

    /// <summary>
    /// Materialises only the bounded same-checklist/larger-sequence contract. Existing aliases
    /// and ordinary values are copied unchanged; installed Network.Ports is copied when a
    /// package-owned value field contains its already canonical number. New
    /// settings without existing values
    /// are deliberately left for current rules to fill. A changed checklist or representation
    /// remains an explicit repair/reinstall boundary.
    /// </summary>
    internal static bool TryMaterializeCompatibleUpdate(
        ServerProfile existing,
        CompiledGameAdapterPackageV2 currentPackage,
        out ServerProfile? updated,
        bool allowNewSettings = false)
    {
        ArgumentNullException.ThrowIfNull(existing);
        ArgumentNullException.ThrowIfNull(currentPackage);
        updated = null;
        // The sequence must strictly increase. With allowNewSettings the installed settings need
        // only be a subset of the package settings. Otherwise both id sets must be equal.
        if (existing.SchemaVersion != 2 || existing.AdapterPackageV2 is not { } identity
            || !currentPackage.IsExactReplay
            || !string.Equals(existing.Package.PackageId, currentPackage.Manifest.PackageId, StringComparison.Ordinal)
            || !string.Equals(identity.PublisherId, currentPackage.Manifest.PublisherId, StringComparison.Ordinal)
            || currentPackage.Manifest.Sequence <= identity.Sequence
            || (allowNewSettings
                ? !existing.GameSettings.Keys.All(currentPackage.SettingsById.ContainsKey)
                : !HasExactlyTheSameIds(existing.GameSettings.Keys, currentPackage.SettingsById.Keys)))
        {
            return false;
        }
        // Only ArgumentException and InvalidDataException from materialization become false. Any
        // other exception propagates.
        try
        {
            // Works on a copy so the stored profile is never modified.
            var gameSettings = new Dictionary<string, string>(existing.GameSettings, StringComparer.Ordinal);
            // A catalogue update must not discard tested listen stride/direction: Network.Ports
            // is the installed runtime source of truth. When the new checklist now carries a
            // canonical ValueSettingId for an already assigned port, mirror only that one
            // already-typed installed number into the profile value; all native semantics still
            // come from the package runtime at the resulting path.
            foreach (var portDefinition in currentPackage.Manifest.Ports)
            {
                if (portDefinition.ValueSettingId is null
                    || !existing.Network.Ports.TryGetValue(portDefinition.Id, out var installedPort))
                {
                    continue;
                }
                // Port 27015 becomes "27015", independent of the host culture.
                var installedPortText = installedPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
                // A missing setting yields null and so counts as a mismatch.
                if (gameSettings.GetValueOrDefault(portDefinition.ValueSettingId) == installedPortText)
                {
                    continue;
                }
                // Without allowNewSettings, any differing port value rejects the update instead of
                // being rewritten.
                if (!allowNewSettings)
                {
                    return false;
                }
                gameSettings[portDefinition.ValueSettingId] = installedPortText;
            }

            // Firewall management is switched on when the new package supports it and is never
            // switched off here.
            var materialized = GameAdapterProfileV2Materializer.Materialize(
                currentPackage.ForInstallCopy(existing.InstallCopy),
                new GameAdapterProfileSetupV2
                {
                    AcceptValuesSavedBeforeCurrentRules = true,
                    ProfileId = existing.Id,
                    ServerName = GameAdapterProfileSetupV2.ServerNameOf(existing),
                    RouterNameBasis = existing.RouterNameBasis,
                    Settings = gameSettings,
                    Ports = existing.Network.Ports,
                    ManageWindowsFirewall = existing.ManageWindowsFirewall
                        || currentPackage.Manifest.Capabilities.SupportsWindowsFirewall,
                    AllowPublicFirewallProfile = existing.AllowPublicFirewallProfile
                });
            // The materializer may not add or drop ports relative to the installed assignment.
            if (!HasExactlyTheSameIds(existing.Network.Ports.Keys, materialized.Network.Ports.Keys))
            {
                return false;
            }
            updated = materialized;
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Ordinal comparison. Duplicate ids in the existing sequence collapse before comparing.
    /// </summary>
    private static bool HasExactlyTheSameIds(
        IEnumerable<string> existing,
        IEnumerable<string> current) =>
        existing.ToHashSet(StringComparer.Ordinal).SetEquals(current);
}
