/*
 * Lists, validates and checks the child folders that a game adapter package lets a profile pick as
 * its world directory. Discover first binds the profile to its exact compiled package through
 * RequireBinding. It then fills the save root template with the profile id and scans at most 1024
 * entries, refusing links and devices. Each directory name passes ValidateValue, and up to 64
 * names come back sorted ordinally. RequireExisting and RequireConfigured both build on Discover,
 * and Setup builds the setup record used by binding and validation.
 */
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service.GameAdapters;

namespace Peldedex.Service.Backups;

internal static class PortableSaveDirectoryChoices
{
    /// <summary>
    /// True when any save root selects an imported subdirectory through this setting id; it does
    /// not look at whether any folder exists.
    /// </summary>
    internal static bool IsSelected(CompiledGameAdapterPackageV2 package, String settingId) =>
        package.Manifest.SaveData.Roots.Any(root =>
            root.SelectImportedSubdirectory && root.ImportSubdirectorySettingId == settingId);

    internal static IReadOnlyList<GameAdapterSettingChoice> Discover(
        PeldedexPaths paths,
        ResolvedGameAdapterRuntimeProfile selected,
        String settingId,
        CancellationToken token)
    {
        // Binding runs before any filesystem access, so a profile that does not match its compiled
        // package throws before the directory is touched.
        var (package, root) = RequireBinding(selected, settingId);
        // The profile id is inserted in "D" form, the hyphenated 36-character Guid, so a template
        // using the token resolves per profile.
        var templateDirectory = paths.ResolveRootRelative(
            root.RelativePath.Replace(
                "{profile-id}",
                selected.Profile.Id.ToString("D"),
                StringComparison.Ordinal));
        // Checked before Directory.Exists so that a link anywhere from the root down to the
        // template directory is refused rather than followed.
        Peldedex.Service.Firewall.FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, templateDirectory);
        if (!Directory.Exists(templateDirectory))
        {
            // A missing folder yields an empty list, not an error; RequireConfigured decides
            // whether an empty list is acceptable.
            return Array.Empty<GameAdapterSettingChoice>();
        }
        var choices = new List<GameAdapterSettingChoice>();
        // Case-insensitive, so "World" and "world" side by side throw as ambiguous, even though
        // the final ordinal sort would keep both.
        var seen = new HashSet<String>(StringComparer.OrdinalIgnoreCase);
        var scanned = 0;
        foreach (var entry in new DirectoryInfo(templateDirectory)
                     .EnumerateFileSystemInfos())
        {
            // A platform may expose special filesystem objects even to directory enumeration.
            // Count every bounded entry before inspecting its kind, then classify links first.
            token.ThrowIfCancellationRequested();
            // Files count toward the limit too, so a folder with 1025 entries throws even if only
            // a few of them are directories.
            if (++scanned > 1024)
            {
                throw new InvalidDataException("The native folder list exceeds its bounded entry limit.");
            }
            // A device or reparse point anywhere in the listing, even a file, fails the whole
            // listing instead of being skipped.
            if ((entry.Attributes & (FileAttributes.Device | FileAttributes.ReparsePoint)) != 0)
            {
                throw new InvalidDataException(
                    "Native folder choices cannot traverse links or special filesystem entries.");
            }
            if ((entry.Attributes & FileAttributes.Directory) == 0)
            {
                continue;
            }
            // Validation precedes the duplicate check, so an invalid name throws its contract
            // error before any ambiguity is reported.
            ValidateValue(package, selected.Profile, settingId, entry.Name);
            // Exactly 64 valid directories are accepted; a 65th throws.
            if (!seen.Add(entry.Name) || choices.Count == 64)
            {
                throw new InvalidDataException(
                    "The native folder list is ambiguous or exceeds64 choices.");
            }
            choices.Add(new(entry.Name, entry.Name));
        }
        // Ordinal sorting gives callers a stable order that does not depend on enumeration order.
        return choices.OrderBy(choice => choice.Value, StringComparer.Ordinal).ToArray();
    }

    internal static void RequireExisting(
        PeldedexPaths paths,
        ResolvedGameAdapterRuntimeProfile selected,
        String settingId,
        String proposedValue,
        CancellationToken token)
    {
        // Rediscovers on every call, so a folder removed since it was listed is rejected; the
        // match is an ordinal string comparison.
        if (!Discover(paths, selected, settingId, token).Any(choice => choice.Value == proposedValue))
        {
            throw new InvalidDataException(
                "Select an existing native world folder or import a world; a typed or missing directory is not accepted.");
        }
    }

    internal static void RequireConfigured(
        PeldedexPaths paths,
        ResolvedGameAdapterRuntimeProfile selected,
        CancellationToken token)
    {
        foreach (var root in selected.CompiledPackageV2.Manifest.SaveData.Roots
                     .Where(root => root.SelectImportedSubdirectory))
        {
            var settingId = root.ImportSubdirectorySettingId!;
            // The indexer throws if the profile has no value for a setting that a root selects
            // through.
            var configured = selected.Profile.GameSettings[settingId];
            var choices = Discover(paths, selected, settingId, token);
            if (choices.Any(choice => choice.Value == configured))
            {
                continue;
            }
            // Unselectable choices are the separate new-world default. Generated historical zero is recognized only in
            // an AfterSaving-only migration with its declared setting; latest-only packages cannot treat absence as ready.
            var setting = selected.CompiledPackageV2.SettingsById[settingId];
            // Both fallbacks need an empty choice list, so when any folder exists, a configured
            // value that matches none of them always throws.
            var recognizedHistoricalPlaceholder =
                choices.Count == 0
                    && setting.DefaultKind == GameAdapterDefaultValueKind.Literal
                    && configured == setting.DefaultValue;
            // For example, a package whose minimum version is 0.9.122 never qualifies here, while
            // 0.9.123 with a RandomName default and a generated-shape value does.
            var recognizedGeneratedName =
                choices.Count == 0
                    && Version.Parse(selected.CompiledPackageV2.Manifest.MinimumPeldedexVersion)
                        >= new Version(0, 9, 123)
                    && setting.DefaultKind == GameAdapterDefaultValueKind.RandomName
                    && DefaultGameName.HasGeneratedShape(configured);
            if (!recognizedHistoricalPlaceholder && !recognizedGeneratedName)
            {
                throw new InvalidOperationException(
                    "The selected world folder is missing. Choose an existing folder or import a world before starting; Peldedex will not create an accidental replacement world.");
            }
        }
    }

    private static (CompiledGameAdapterPackageV2 Package, GameAdapterSaveRootDefinition Root) RequireBinding(
        ResolvedGameAdapterRuntimeProfile selected,
        String settingId)
    {
        var package = selected.CompiledPackageV2;
        var profile = selected.Profile;
        // Every identity field recorded in the profile must equal the compiled package's, and the
        // package must be an exact replay.
        if (package is null || !package.IsExactReplay || profile.AdapterPackageV2 is not { } profilePackage
            || profile.Package.PackageId != package.Manifest.PackageId
            || profile.Package.PackageVersion != package.Manifest.PackageVersion
            || profilePackage.PublisherId != package.Manifest.PublisherId
            || profilePackage.SigningKeyId != package.SigningKeyId
            || profilePackage.Sequence != package.Manifest.Sequence
            || profilePackage.ArchiveSha256 != package.ArchiveSha256
            || profilePackage.UnsignedEnvelopeSha256 != package.UnsignedEnvelopeSha256)
        {
            throw new InvalidDataException(
                "Native directory choices require the exact accepted profile package.");
        }
        GameAdapterPackageV2Codec.ValidateManifestAndThrow(package.Manifest);
        // Materializing the package from the profile's own setup must reproduce the stored
        // profile.
        TrustedProfileEquality.Ensure(
            profile,
            GameAdapterProfileV2Materializer.Materialize(package, Setup(profile)),
            "native folder choices");
        // Single throws when no root or more than one root binds the setting, so an ambiguous
        // manifest fails here.
        var root = package.Manifest.SaveData.Roots.Single(root =>
            root.SelectImportedSubdirectory && root.ImportSubdirectorySettingId == settingId);
        return (package, root);
    }

    private static void ValidateValue(
        CompiledGameAdapterPackageV2 package,
        Peldedex.Core.Configuration.ServerProfile profile,
        String id,
        String value)
    {
        // Names longer than 64 characters or containing '~' are rejected before the manifest
        // checks run.
        if (value.Length > 64 || value.Contains('~'))
        {
            throw new InvalidDataException("A native folder name is outside its signed directory contract.");
        }
        // Copies the profile's settings and overrides only this one, so each candidate is judged
        // alongside the other current values.
        var settings = new Dictionary<String, String>(profile.GameSettings, StringComparer.Ordinal)
        {
            [id] = value
        };
        try
        {
            GameAdapterProfileV2Materializer.CheckAuthoringSetup(
                package.Manifest,
                Setup(profile) with { Settings = settings });
        }
        catch (ArgumentException ex)
        {
            // An ArgumentException from the setup check is rethrown as the shared contract error,
            // keeping the original as the inner exception.
            throw new InvalidDataException(
                "A native folder name is outside its signed directory contract.",
                ex);
        }
        // A refusal of any other setting is ignored; only a refusal of this setting rejects the
        // name.
        if (GameAdapterProfileV2Materializer.FindRefusedSettings(package.Manifest, settings)
            .Any(setting => setting.Id == id))
        {
            throw new InvalidDataException(
                "A native folder name is outside its signed directory contract.");
        }
    }

    /// <summary>
    /// AcceptValuesSavedBeforeCurrentRules lets values saved under earlier rules still materialize;
    /// ValidateValue replaces only Settings through a with expression.
    /// </summary>
    private static GameAdapterProfileSetupV2 Setup(
        Peldedex.Core.Configuration.ServerProfile profile) => new()
    {
        AcceptValuesSavedBeforeCurrentRules = true,
        ProfileId = profile.Id,
        ServerName = GameAdapterProfileSetupV2.ServerNameOf(profile),
        RouterNameBasis = profile.RouterNameBasis,
        Settings = profile.GameSettings,
        Ports = profile.Network.Ports,
        ManageWindowsFirewall = profile.ManageWindowsFirewall,
        AllowPublicFirewallProfile = profile.AllowPublicFirewallProfile
    };
}
