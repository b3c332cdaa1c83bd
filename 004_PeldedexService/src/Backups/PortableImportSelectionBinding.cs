/*
 * Builds a PortableImportSelectionParticipant from three delegates: read the import subfolder
 * setting, set it, and put back a previous value. Every call reloads the stored profile and
 * resolves it again. It throws unless the package is still an exact replay with the same archive
 * and unsigned-envelope hashes as when the binding was created. Writes are compare-and-set: the
 * stored value must equal the expected one, and then the profile is rebuilt with only that setting
 * changed and saved. ensureStopped runs before each resolve and again just before saving.
 */
using System.IO;
using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Service.GameAdapters;

namespace Peldedex.Service.Backups;

/// <summary>Connects import-time save-directory selection to the current runtime profile and package.</summary>
internal static class PortableImportSelectionBinding
{
    internal static PortableImportSelectionParticipant Create(
        PeldedexPaths paths, GameAdapterRuntimeProfileResolver resolver,
        ResolvedGameAdapterRuntimeProfile selected, Action ensureStopped)
    {
        var originalPackage = selected.CompiledPackageV2 ?? throw new InvalidDataException("Import selection package absent.");
        // Single throws unless exactly one save root is marked for imported subfolder selection.
        var root = originalPackage.Manifest.SaveData.Roots.Single(static root => root.SelectImportedSubdirectory);
        var settingId = root.ImportSubdirectorySettingId;
        var profiles = new ServerProfileStore(paths);
        ResolvedGameAdapterRuntimeProfile Resolve()
        {
            ensureStopped();
            // Blocks on the async store, since the delegates are synchronous.
            var stored = profiles.GetAsync(selected.Profile.Id).GetAwaiter().GetResult()
                ?? throw new InvalidDataException("The imported-world profile is missing.");
            var current = resolver.ResolveAsync(stored, CancellationToken.None).GetAwaiter().GetResult();
            var package = current.CompiledPackageV2;
            // A different profile id or changed package hashes mean the package moved under the
            // transaction, so the call aborts.
            if (package is not { IsExactReplay: true } || current.Profile.Id != selected.Profile.Id
                || package.ArchiveSha256 != originalPackage.ArchiveSha256
                || package.UnsignedEnvelopeSha256 != originalPackage.UnsignedEnvelopeSha256)
                throw new InvalidDataException("The import selection package changed during its transaction.");
            return current;
        }
        void Write(string expected, string next, bool requirePublishedDirectory)
        {
            var current = Resolve();
            if (current.Profile.GameSettings[settingId] != expected)
                throw new InvalidDataException("The world folder setting changed outside the import transaction.");
            // Only the forward write requires the target folder to exist among the published
            // choices; restoring skips this check.
            if (requirePublishedDirectory)
                PortableSaveDirectoryChoices.RequireExisting(paths, current, settingId, next, CancellationToken.None);
            // Ordinal copy of the settings, so the stored profile is not changed until the save.
            var settings = new Dictionary<string, string>(current.Profile.GameSettings, StringComparer.Ordinal)
            {
                [settingId] = next
            };
            // Every other profile field is carried over unchanged from the current profile.
            var updated = GameAdapterProfileV2Materializer.Materialize(current.CompiledPackageV2!, new()
            {
                AcceptValuesSavedBeforeCurrentRules = true, ProfileId = current.Profile.Id,
                ServerName = GameAdapterProfileSetupV2.ServerNameOf(current.Profile),
                RouterNameBasis = current.Profile.RouterNameBasis, Settings = settings, Ports = current.Profile.Network.Ports,
                ManageWindowsFirewall = current.Profile.ManageWindowsFirewall,
                AllowPublicFirewallProfile = current.Profile.AllowPublicFirewallProfile
            });
            // Called again because materializing takes time and the server must still be stopped
            // when the save happens.
            ensureStopped();
            profiles.SaveAsync(updated).GetAwaiter().GetResult();
        }
        // Delegate order: read, checked set, unchecked restore.
        return new(() => Resolve().Profile.GameSettings[settingId],
            (expected, next) => Write(expected, next, true),
            (expected, previous) => Write(expected, previous, false));
    }
}
