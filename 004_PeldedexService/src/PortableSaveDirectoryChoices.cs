/*
 * Lists and checks the native world folders a package lets a profile choose from. RequireBinding
 * first proves the profile still matches its accepted package exactly. Discover then enumerates
 * the directories under the package's save root and validates each name against the signed
 * manifest. RequireExisting and RequireConfigured use that list to accept a proposed or stored
 * setting value, with narrow exceptions when no folders exist yet.
 */
using System.IO;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;

namespace Peldedex.Service;

internal static class PortableSaveDirectoryChoices
{
    /// <summary>
    /// True when any save root of the package selects its subdirectory through this setting id.
    /// </summary>
    internal static bool IsSelected(CompiledGameAdapterPackageV2 package, string settingId)
        => package.Manifest.SaveData.Roots.Any(root => root.SelectImportedSubdirectory
            && root.ImportSubdirectorySettingId == settingId);

    internal static IReadOnlyList<GameAdapterSettingChoice> Discover(
        PeldedexPaths paths,
        ResolvedGameAdapterRuntimeProfile selected,
        string settingId,
        CancellationToken token)
    {
        var (package, root) = RequireBinding(selected, settingId);
        // The root's relative path may hold a profile-id placeholder, replaced with the profile's
        // hyphenated GUID before resolving under the data root.
        var parent = paths.ResolveRootRelative(root.RelativePath.Replace(
            "{profile-id}",
            selected.Profile.Id.ToString("D"),
            StringComparison.Ordinal));
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, parent);
        // A save root that does not exist yet yields no choices rather than an error.
        if (!Directory.Exists(parent))
        {
            return Array.Empty<GameAdapterSettingChoice>();
        }

        var values = new List<GameAdapterSettingChoice>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var observedEntries = 0;
        foreach (var entry in new DirectoryInfo(parent).EnumerateFileSystemInfos())
        {
            token.ThrowIfCancellationRequested();
            // Every entry counts toward the 1024 limit, files included, and cancellation is
            // checked once per entry.
            if (++observedEntries > 1024)
            {
                throw new InvalidDataException("The native folder list exceeds its bounded entry limit.");
            }
            // Link and device entries abort the whole listing instead of being skipped.
            if ((entry.Attributes & (FileAttributes.ReparsePoint | FileAttributes.Device)) != 0)
            {
                throw new InvalidDataException("Native folder choices cannot traverse links or special filesystem entries.");
            }
            if ((entry.Attributes & FileAttributes.Directory) == 0)
            {
                continue;
            }
            // Each directory name must pass the same manifest check a typed value would, so one
            // unusable folder fails the listing.
            ValidateValue(package, selected.Profile, settingId, entry.Name);
            // Names differing only in case count as duplicates; testing the count before adding
            // allows at most 64 directories.
            if (!seen.Add(entry.Name) || values.Count == 64)
            {
                throw new InvalidDataException("The native folder list is ambiguous or exceeds64 choices.");
            }
            values.Add(new GameAdapterSettingChoice(entry.Name, entry.Name));
        }
        // Sorted ordinally so callers see a stable order regardless of enumeration order.
        return values.OrderBy(static choice => choice.Value, StringComparer.Ordinal).ToArray();
    }

    internal static void RequireExisting(
        PeldedexPaths paths,
        ResolvedGameAdapterRuntimeProfile selected,
        string settingId,
        string proposedValue,
        CancellationToken token)
    {
        // Matching is exact and case-sensitive, even though Discover's duplicate check ignores
        // case.
        if (!Discover(paths, selected, settingId, token).Any(choice => choice.Value == proposedValue))
        {
            throw new InvalidDataException("Select an existing native world folder or import a world; a typed or missing directory is not accepted.");
        }
    }

    internal static void RequireConfigured(
        PeldedexPaths paths,
        ResolvedGameAdapterRuntimeProfile selected,
        CancellationToken token)
    {
        // Every root that selects an imported subdirectory must pass; the first failing one
        // throws.
        foreach (var root in selected.CompiledPackageV2!.Manifest.SaveData.Roots
            .Where(static root => root.SelectImportedSubdirectory))
        {
            var settingId = root.ImportSubdirectorySettingId;
            var value = selected.Profile.GameSettings[settingId];
            var choices = Discover(paths, selected, settingId, token);
            if (choices.Any(choice => choice.Value == value))
            {
                continue;
            }
            var setting = selected.CompiledPackageV2.SettingsById[settingId];
            // With no folders on disk, a value still equal to the setting's constant default is
            // accepted.
            if (choices.Count == 0
                && setting.DefaultKind == GameAdapterDefaultValueKind.Constant
                && value == setting.DefaultValue)
            {
                continue;
            }
            // Also with no folders, a value with the generated shape is accepted when the default
            // derives from the profile id and the package's minimum version is at or above this
            // threshold.
            if (choices.Count == 0
                && Version.Parse(selected.CompiledPackageV2.Manifest.MinimumPeldedexVersion) >= new Version(0, 9, 123)
                && setting.DefaultKind == GameAdapterDefaultValueKind.DerivedFromProfileId
                && DefaultGameName.HasGeneratedShape(value))
            {
                continue;
            }
            throw new InvalidOperationException("The selected world folder is missing. Choose an existing folder or import a world before starting; Peldedex will not create an accidental replacement world.");
        }
    }

    private static (CompiledGameAdapterPackageV2 Package, GameAdapterSaveRootDefinition Root) RequireBinding(
        ResolvedGameAdapterRuntimeProfile selected,
        string settingId)
    {
        var package = selected.CompiledPackageV2;
        var profile = selected.Profile;
        // Every identity field stored on the profile must equal the compiled package's, and
        // built-in or non-replay packages are refused.
        if (selected.IsBuiltIn || package is null || !package.IsExactReplay
            || profile.AdapterPackageV2 is not { } identity
            || profile.Package.PackageId != package.Manifest.PackageId
            || profile.Package.PackageVersion != package.Manifest.PackageVersion
            || identity.PublisherId != package.Manifest.PublisherId
            || identity.SigningKeyId != package.SigningKeyId
            || identity.Sequence != package.Manifest.Sequence
            || identity.ArchiveSha256 != package.ArchiveSha256
            || identity.UnsignedEnvelopeSha256 != package.UnsignedEnvelopeSha256)
        {
            throw new InvalidDataException("Native directory choices require the exact accepted profile package.");
        }
        GameAdapterPackageV2Codec.ValidateManifestAndThrow(package.Manifest);
        // Re-materializing the profile from the package and its own setup must reproduce the
        // stored profile.
        TrustedProfileEquality.Ensure(
            profile,
            GameAdapterProfileV2Materializer.Materialize(package, Setup(profile)),
            "native folder choices");
        var root = package.Manifest.SaveData.Roots.Single(root => root.SelectImportedSubdirectory
            && root.ImportSubdirectorySettingId == settingId);
        return (package, root);
    }

    private static void ValidateValue(
        CompiledGameAdapterPackageV2 package,
        ServerProfile profile,
        string id,
        string value)
    {
        // Names over 64 characters or containing a tilde are refused before the manifest check
        // runs.
        if (value.Length > 64 || value.Contains('~'))
        {
            throw new InvalidDataException("A native folder name is outside its signed directory contract.");
        }
        var settings = new Dictionary<string, string>(profile.GameSettings, StringComparer.Ordinal) { [id] = value };
        try
        {
            // The candidate is checked with the profile's other settings unchanged and only this
            // one replaced; an ArgumentException from that check is rethrown as
            // InvalidDataException.
            GameAdapterProfileV2Materializer.CheckAuthoringSetup(
                package.Manifest,
                Setup(profile) with { Settings = settings });
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException("A native folder name is outside its signed directory contract.", exception);
        }
    }

    /// <summary>
    /// Builds materializer input from the profile's current settings, ports and firewall flags.
    /// </summary>
    private static GameAdapterProfileSetupV2 Setup(ServerProfile profile) => new()
    {
        ProfileId = profile.Id,
        Settings = profile.GameSettings,
        Ports = profile.Network.Ports,
        ManageWindowsFirewall = profile.ManageWindowsFirewall,
        AllowPublicFirewallProfile = profile.AllowPublicFirewallProfile
    };
}
