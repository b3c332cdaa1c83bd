/*
 * Builds the participant that reads, sets and reverts a profile's imported-world folder setting
 * during an import transaction. Each operation first calls the supplied stop callback, reloads the
 * stored profile and re-resolves its package, failing if the package hashes differ from those
 * captured at creation. Writes act as a compare-and-swap on the setting and then save a freshly
 * materialized profile.
 */
using System.IO;
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Service;

internal static class PortableImportSelectionBinding
{
    internal static PortableImportSelectionParticipant Create(
        PeldedexPaths paths,
        GameAdapterRuntimeProfileResolver resolver,
        ResolvedGameAdapterRuntimeProfile selected,
        Action ensureStopped)
    {
        var originalPackage = selected.CompiledPackageV2
            ?? throw new InvalidDataException("Import selection package absent.");
        // Single throws unless exactly one save root selects an imported subdirectory.
        var root = originalPackage.Manifest.SaveData.Roots.Single(static root => root.SelectImportedSubdirectory);
        var settingId = root.ImportSubdirectorySettingId;
        var profiles = new ServerProfileStore(paths);
        ResolvedGameAdapterRuntimeProfile Resolve()
        {
            ensureStopped();
            var profile = profiles.GetAsync(selected.Profile.Id, CancellationToken.None).GetAwaiter().GetResult()
                ?? throw new InvalidDataException("The imported-world profile is missing.");
            var resolved = resolver.ResolveAsync(profile, CancellationToken.None).GetAwaiter().GetResult();
            var package = resolved.CompiledPackageV2;
            // Comparing archive and envelope hashes with the package captured when Create ran ties
            // every later call to that exact package.
            if (package is null || !package.IsExactReplay
                || resolved.Profile.Id != selected.Profile.Id
                || package.ArchiveSha256 != originalPackage.ArchiveSha256
                || package.UnsignedEnvelopeSha256 != originalPackage.UnsignedEnvelopeSha256)
            {
                throw new InvalidDataException("The import selection package changed during its transaction.");
            }
            return resolved;
        }
        void Write(string expected, string next, bool requirePublishedDirectory)
        {
            var resolved = Resolve();
            // The stored value must still equal what the caller expects; if it moved, the write is
            // refused.
            if (resolved.Profile.GameSettings[settingId] != expected)
            {
                throw new InvalidDataException("The world folder setting changed outside the import transaction.");
            }
            // Only forward writes require the target to be one of the discovered folders;
            // restoring a previous value skips that check.
            if (requirePublishedDirectory)
            {
                PortableSaveDirectoryChoices.RequireExisting(paths, resolved, settingId, next, CancellationToken.None);
            }
            var settings = new Dictionary<string, string>(resolved.Profile.GameSettings, StringComparer.Ordinal) { [settingId] = next };
            var profile = GameAdapterProfileV2Materializer.Materialize(resolved.CompiledPackageV2!, new GameAdapterProfileSetupV2
            {
                ProfileId = resolved.Profile.Id,
                Settings = settings,
                Ports = resolved.Profile.Network.Ports,
                ManageWindowsFirewall = resolved.Profile.ManageWindowsFirewall,
                AllowPublicFirewallProfile = resolved.Profile.AllowPublicFirewallProfile
            });
            // Stopping again right before saving covers the time spent validating and
            // materializing.
            ensureStopped();
            profiles.SaveAsync(profile, CancellationToken.None).GetAwaiter().GetResult();
        }
        // The three delegates are, in order: read the current setting, write a new value, and
        // restore a previous value.
        return new PortableImportSelectionParticipant(
            () => Resolve().Profile.GameSettings[settingId],
            (expected, next) => Write(expected, next, true),
            (expected, previous) => Write(expected, previous, false));
    }
}
