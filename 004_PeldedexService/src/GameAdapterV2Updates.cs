using System.Collections.Immutable;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Persistence;
using Peldedex.Service.Packages;

namespace Peldedex.Service;

internal sealed class GameAdapterProfileV2Updater
{
    private readonly ServerProfileStore _profileStore;

    /// <summary>
    /// Allows an update to a running server only when the profile id matches, no port-bound setting
    /// value changes, and the live-editable contract serializes identically before and after.
    /// </summary>
    internal static bool CanApplyWhileRunning(
        ServerProfile existing,
        ServerProfile updated,
        CompiledGameAdapterPackageV2 previous,
        CompiledGameAdapterPackageV2 next)
    {
        // A running server consumes the profile and native adapter independently. Keep this decision
        // limited to live editable values; compatibility alone is never sufficient.
        string LiveContract(ServerProfile profile, CompiledGameAdapterPackageV2 package) =>
            System.Text.Json.JsonSerializer.Serialize(new
            {
                profile.Launch,
                profile.Network,
                profile.Package.Distribution,
                profile.Package.FirewallRequirements,
                package.Manifest.Process,
                package.Manifest.SaveData,
                profile.ManageWindowsFirewall,
                profile.AllowPublicFirewallProfile
            });

        // True when every port setting value present in both profiles is unchanged; a setting
        // missing from either side does not block the update.
        bool LaunchRelevantPortsOnly() => !next.Manifest.Ports
            .Where(port => port.ValueSettingId is not null)
            .Any(port => existing.GameSettings.TryGetValue(port.ValueSettingId!, out var oldValue) &&
                updated.GameSettings.TryGetValue(port.ValueSettingId!, out var newValue) &&
                oldValue != newValue);

        // The port check runs first, so a changed port value rejects the update before any
        // serialization happens.
        return LaunchRelevantPortsOnly() &&
            existing.Id == updated.Id &&
            string.Equals(LiveContract(existing, previous), LiveContract(updated, next), StringComparison.Ordinal);
    }

    public GameAdapterProfileV2Updater(ServerProfileStore profileStore)
    {
        _profileStore = profileStore ?? throw new ArgumentNullException(nameof(profileStore));
    }

    // The Service is the only owner of persisted server runtime state. Compatible
    // updates are therefore committed and published through the Service lifecycle authority.
    internal async Task<int> ApplyCompatibleCurrentPackagesAsync(
        IReadOnlyDictionary<string, CompiledGameAdapterPackageV2> currentPackages,
        CancellationToken cancellationToken,
        CoreKeeperSupervisor? lifecycleAuthority = null,
        IReadOnlySet<Guid>? selectedProfiles = null)
    {
        ArgumentNullException.ThrowIfNull(currentPackages);
        // The null check comes before any profile is listed, so a missing authority rejects the
        // whole call rather than skipping profiles one by one.
        if (lifecycleAuthority is null)
        {
            // The JSON store alone is not the runtime owner.
            throw new InvalidOperationException("Automatic adapter updates require the Service lifecycle authority.");
        }

        var applied = 0;
        var profiles = await _profileStore.ListAsync(cancellationToken).ConfigureAwait(false);
        foreach (var profile in profiles)
        {
            // Cancellation is checked once per profile, so profiles handled earlier in the loop
            // stay applied when it fires.
            cancellationToken.ThrowIfCancellationRequested();

            // When a selection is given, only the selected profiles are updated.
            if (selectedProfiles is not null && !selectedProfiles.Contains(profile.Id))
            {
                continue;
            }

            // A profile whose package id has no current package, or whose update fails to
            // materialize, is skipped without counting.
            if (!currentPackages.TryGetValue(profile.Package.PackageId, out var currentPackage) ||
                !TryMaterializeCompatibleUpdate(profile, currentPackage, out var updated))
            {
                continue;
            }

            // A compatibility check is always followed by the service-owned update. Count it
            // only when that update reports success.
            if (await lifecycleAuthority.ApplyCompatibleCatalogPackageUpdateAsync(
                profile.Id,
                currentPackage,
                cancellationToken).ConfigureAwait(false))
            {
                applied++;
            }
        }

        return applied;
    }

    /// <summary>
    /// Metadata may be refreshed only when both packages are exact replays, the previous package
    /// matches the installed identity field for field, neither manifest needs console inspection,
    /// native facts serialize identically, and the profile's runtime facts are unchanged.
    /// </summary>
    internal static bool CanApplyCatalogMetadataUpdate(
        ServerProfile existing,
        ServerProfile updated,
        VerifiedGameAdapterPackageV2 previous,
        CompiledGameAdapterPackageV2 next)
    {
        // Display metadata may change in a higher-sequence signed manifest without
        // changing a single native fact. Only a genuine archive replay may carry latest metadata.
        static string NativeAuthority(GameAdapterPackageV2Manifest manifest) => System.Text.Json.JsonSerializer.Serialize(new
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

        // Includes the profile id, so a profile swapped for another one never passes as
        // metadata-only.
        static string RuntimeFacts(ServerProfile profile) => System.Text.Json.JsonSerializer.Serialize(new
        {
            // Pin executable launch/process facts to this profile's already running identity.
            profile.Id,
            profile.Launch,
            profile.Network,
            profile.Package.Distribution,
            profile.Package.FirewallRequirements,
            profile.ManageWindowsFirewall,
            profile.AllowPublicFirewallProfile
        });

        // The cheap identity comparisons run before the two serializations.
        return previous.IsExactReplay &&
            next.IsExactReplay &&
            existing.AdapterPackageV2 is { } installedV2 &&
            previous.Manifest.PackageId == existing.Package.PackageId &&
            previous.Manifest.PackageVersion == existing.Package.PackageVersion &&
            previous.Manifest.PublisherId == installedV2.PublisherId &&
            previous.SigningKeyId == installedV2.SigningKeyId &&
            previous.Manifest.Sequence == installedV2.Sequence &&
            previous.ArchiveSha256 == installedV2.ArchiveSha256 &&
            previous.UnsignedEnvelopeSha256 == installedV2.UnsignedEnvelopeSha256 &&

            // Manifests that require console inspection can never enter the metadata-only path.
            !ConsoleOwnerGameProfileHoldGuard.RequiresConsoleInspectionForManifest(previous.Manifest) &&
            !ConsoleOwnerGameProfileHoldGuard.RequiresConsoleInspectionForManifest(next.Manifest) &&
            string.Equals(NativeAuthority(previous.Manifest), NativeAuthority(next.Manifest), StringComparison.Ordinal) &&
            string.Equals(RuntimeFacts(existing), RuntimeFacts(updated), StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns false instead of throwing when the package does not fit; updated is null in that
    /// case and only valid when the result is true.
    /// </summary>
    internal static bool TryMaterializeCompatibleUpdate(
        ServerProfile existing,
        CompiledGameAdapterPackageV2 currentPackage,
        out ServerProfile updated,
        bool allowNewSettings = false)
    {
        ArgumentNullException.ThrowIfNull(existing);
        ArgumentNullException.ThrowIfNull(currentPackage);
        updated = null!;

        // The V2 installed contract makes package identity auditable and prevents this path from
        // being reused by historical V1 profiles. A newer higher-sequence manifest may replace the
        // launch/setting contract; when allowed, the package may also add new settings.
        if (existing.SchemaVersion != 2 ||
            existing.AdapterPackageV2 is not { } installed ||
            !currentPackage.IsExactReplay ||
            !string.Equals(existing.Package.PackageId, currentPackage.Manifest.PackageId, StringComparison.Ordinal) ||
            !string.Equals(installed.PublisherId, currentPackage.Manifest.PublisherId, StringComparison.Ordinal) ||
            currentPackage.Manifest.Sequence <= installed.Sequence ||
            !(allowNewSettings
                ? existing.GameSettings.Keys.All(currentPackage.SettingsById.ContainsKey)
                : HasExactlyTheSameIds(existing.GameSettings.Keys, currentPackage.SettingsById.Keys)))
        {
            return false;
        }

        try
        {
            // Works on an ordinal copy so the existing profile's settings are never changed, even
            // when an assignment is rewritten below.
            var settings = new Dictionary<string, string>(existing.GameSettings, StringComparer.Ordinal);

            // Port settings must match the ports already assigned to the server.
            foreach (var port in currentPackage.Manifest.Ports)
            {
                // Ports that have no setting, or that the server has no assignment for, are left
                // to the materializer.
                if (port.ValueSettingId is null ||
                    !existing.Network.Ports.TryGetValue(port.Id, out var existingPort))
                {
                    continue;
                }

                // Invariant culture keeps the comparison stable across locales, so port 27015
                // always compares as "27015".
                var expected = existingPort.ToString(CultureInfo.InvariantCulture);
                if (settings.GetValueOrDefault(port.ValueSettingId) != expected)
                {
                    // Without new settings allowed, a mismatch means the stored setting disagrees
                    // with the live port, so the update is rejected rather than silently
                    // rewritten.
                    if (!allowNewSettings)
                    {
                        return false;
                    }

                    // Preserve the explicit server assignment as the new value.
                    settings[port.ValueSettingId] = expected;
                }
            }

            var candidate = GameAdapterProfileV2Materializer.Materialize(currentPackage, new GameAdapterProfileSetupV2
            {
                ProfileId = existing.Id,
                Settings = settings,
                Ports = existing.Network.Ports,
                ManageWindowsFirewall = existing.ManageWindowsFirewall,
                AllowPublicFirewallProfile = existing.AllowPublicFirewallProfile
            });

            // Port ids must be the same before and after the update.
            if (!HasExactlyTheSameIds(existing.Network.Ports.Keys, candidate.Network.Ports.Keys))
            {
                return false;
            }

            updated = candidate;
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

    private static bool HasExactlyTheSameIds(
        IEnumerable<string> existing,
        IEnumerable<string> current)
    {
        // Duplicate ids collapse in the set, so the comparison is on distinct ids under ordinal
        // case.
        return existing.ToHashSet(StringComparer.Ordinal).SetEquals(current);
    }
}

internal sealed class CompilingGameAdapterPackageV2ActivationValidator : IGameAdapterPackageV2ActivationValidator
{
    /// <summary>
    /// Activation succeeds only when compilation does not throw; the compiled result is discarded.
    /// </summary>
    public void ValidateForActivation(VerifiedGameAdapterPackageV2 package)
    {
        GameAdapterPackageV2Compiler.Compile(package);
    }
}
