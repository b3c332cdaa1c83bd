using Peldedex.Core.Backup;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service.GameAdapters;
using Peldedex.Service.Games;
using Peldedex.Service.Supervisor;

namespace Peldedex.Service.Backups;

/// <summary>
/// Builds save operations for packages with a single portable directory root. It also builds
/// recovery-only operations for any interrupted transaction.
/// </summary>
internal sealed class PortableSaveProvider
{
    private readonly PeldedexPaths _paths;
    private readonly GameAdapterRuntimeProfileResolver _resolver;
    private readonly IUntrackedGameProcessQuery _processQuery;

    public PortableSaveProvider(
        PeldedexPaths paths,
        GameAdapterRuntimeProfileResolver resolver,
        IUntrackedGameProcessQuery? processQuery = null)
    {
        _paths = paths;
        _resolver = resolver;
        // Without an injected query, the Windows implementation is used.
        _processQuery = processQuery ?? new WindowsUntrackedGameProcessQuery();
    }

    internal async Task<PortableSaveOperation?> ResolveAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        // The resolver is checked here, not in the constructor, so a missing resolver fails only
        // when a save operation is requested.
        var selected = await (_resolver ?? throw new InvalidOperationException(
                "Signed save operations require the installed adapter resolver."))
            .ResolveAsync(profile, cancellationToken)
            .ConfigureAwait(false);
        var saves = selected.CompiledPackageV2.Manifest.SaveData;
        // A package with no save capability, or no portable root, yields null, which is not
        // treated as an error.
        if (!saves.SupportsBackup && !saves.SupportsRestore && !saves.SupportsImport)
        {
            return null;
        }
        if (!saves.Roots.Any(root => root.Provider == GameAdapterSaveProviderKind.PortableDirectory))
        {
            return null;
        }
        // A package that declares portable saves but not a single root on a stopped server throws
        // instead of returning null.
        if (!saves.RequiresStoppedServer || saves.Roots.Count != 1
            || saves.Roots[0].Provider != GameAdapterSaveProviderKind.PortableDirectory)
        {
            // Recognizing a save contract is not consent to guess native database,
            // account, or multi-root semantics with this provider.
            throw new NotSupportedException(
                "The portable save provider requires one stopped-server save root.");
        }
        return CreateOperation(selected, saves);
    }

    // A same-version package upgrade needs the old signed save contract to
    // recover an interrupted transaction, while the new contract may change
    // or refuse the current provider. This deliberately opens the transaction
    // store only; normal backup, restore, and import operations still resolve
    // through the current package contract above.
    internal async Task<IReadOnlyList<PortableSaveOperation>> ResolveRecoveryAsync(
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        var resolved = await (_resolver ?? throw new InvalidOperationException(
                "Signed save recovery requires the installed adapter resolver."))
            .ResolveAsync(profile, cancellationToken)
            .ConfigureAwait(false);
        var saves = resolved.CompiledPackageV2.Manifest.SaveData;
        // Each portable root gets its own recovery operation, without the single-root and
        // stopped-server checks above.
        return saves.Roots
            .Where(root => root.Provider == GameAdapterSaveProviderKind.PortableDirectory)
            .Select(root => CreateOperation(
                resolved,
                saves with { Roots = new[] { root } },
                recoveryOnly: true))
            .ToArray();
    }

    private PortableSaveOperation CreateOperation(
        ResolvedGameAdapterRuntimeProfile resolved,
        GameAdapterSaveDefinition saves,
        Boolean recoveryOnly = false)
    {
        var profile = resolved.Profile;
        var compiled = resolved.CompiledPackageV2 ?? throw new InvalidDataException(
            "Exact signed save package absent.");
        var selectedFilesValidator = CreateSelectedFilesValidator(resolved);
        var store = recoveryOnly
            ? PortableDirectorySaveBackupStore.CreateRecoveryStore(_paths, compiled, saves.Roots[0].Id, selectedFilesValidator)
            : new PortableDirectorySaveBackupStore(_paths, compiled, null, selectedFilesValidator);
        if (saves.Roots[0].ImportSubdirectorySettingId is not null)
        {
            store = store.BindImportSetup(new GameAdapterProfileSetupV2
            {
                ProfileId = profile.Id,
                ServerName = GameAdapterProfileSetupV2.ServerNameOf(profile),
                RouterNameBasis = profile.RouterNameBasis,
                Settings = profile.GameSettings,
                Ports = profile.Network.Ports,
                ManageWindowsFirewall = profile.ManageWindowsFirewall,
                AllowPublicFirewallProfile = profile.AllowPublicFirewallProfile
            });
        }
        var destination = _paths.ResolveRootRelative(saves.Roots[0].RelativePath.Replace(
            "{profile-id}",
            profile.Id.ToString("D"),
            StringComparison.Ordinal));
        // The guard covers the root and also the selected world folder beneath it when the root
        // has an import setting.
        var preparedWorldPath = saves.Roots[0].ImportSubdirectorySettingId is { } importSettingId
            ? new[] { destination, Path.Combine(destination, profile.GameSettings[importSettingId]) }
            : new[] { destination };
        Action? guard = SignedSaveWriterGuard.CreateExternal(_paths, resolved, _processQuery, preparedWorldPath);
        // A root outside the per-profile server directory is shared by the whole install.
        // Ownership is checked around the existing guard, before and after it runs.
        if (!saves.Roots[0].RelativePath.StartsWith("Data/Servers/{profile-id}/", StringComparison.Ordinal))
        {
            // The template allows a game to choose any syntactically safe relative name. Peldedex's capture/import descent
            // still refuses a folder name reserved by Windows or a child link or NTFS extension; this install-level
            // lock is what prevents a second profile from choosing the same destination between the pre- and post-capture
            // checks. The profile template deliberately remains unbound: validation already proves every configured
            // folder is below its own profile directory, while import corroborates this exact shared install path.
            PortableInstallSaveOwnershipGuard.RequireExclusive(_paths, profile, destination);
            var previousGuard = guard;
            guard = () =>
            {
                PortableInstallSaveOwnershipGuard.RequireExclusive(_paths, profile, destination);
                previousGuard();
                PortableInstallSaveOwnershipGuard.RequireExclusive(_paths, profile, destination);
            };
        }
        // This runs after the ownership wrapper above, so the selection binding receives the final
        // guard, including the shared-path checks.
        if (saves.Roots[0].SelectImportedSubdirectory)
        {
            // The declared signed import identity is established only after both package and world-generation checks. Attach
            // these exact acceptance proofs before a signed receipt is written below the root; selection must not grow a
            // separate siblings/schema/guard matching convention.
            var source = _resolver ?? throw new InvalidDataException(
                "Import selection requires its exact installed resolver.");
            store = store.BindSelectionParticipant(
                PortableImportSelectionBinding.Create(_paths, source, resolved, guard));
        }
        return new(
            store,
            destination,
            saves,
            guard,
            compiled);
    }

    /// <summary>
    /// True if any portable root has an unfinished transaction for this profile. Recovery stores
    /// are used, so the current contract's single-root rule does not hide one.
    /// </summary>
    internal Boolean HasIncompleteForVerifiedCandidate(ResolvedGameAdapterRuntimeProfile selected)
    {
        var saves = selected.CompiledPackageV2.Manifest.SaveData;
        return saves.Roots
            .Where(root => root.Provider == GameAdapterSaveProviderKind.PortableDirectory)
            .Any(root => CreateOperation(selected, saves with { Roots = new[] { root } }, recoveryOnly: true)
                .Store.HasIncompleteTransactions(selected.Profile.Id));
    }

    /// <summary>
    /// Returns null for packages that are not the Terraria world layout, so only Terraria saves get
    /// the file check.
    /// </summary>
    internal static Action<IReadOnlyList<KeyValuePair<String, Int64>>>? CreateSelectedFilesValidator(
        ResolvedGameAdapterRuntimeProfile resolved)
    {
        ArgumentNullException.ThrowIfNull(resolved);
        var compiled = resolved.CompiledPackageV2 ?? throw new InvalidDataException(
            "Exact signed save package absent.");
        if (!TerrariaV2WorldPreparation.IsSelected(compiled.Manifest))
        {
            return null;
        }
        var profile = resolved.Profile;
        // Requires schema 2, a non-empty profile id, and every installed package field equal to
        // the compiled one.
        if (profile.SchemaVersion != 2 || profile.Id == Guid.Empty
            || !compiled.IsExactReplay || profile.AdapterPackageV2 is not { } installed
            || profile.Package.PackageId != compiled.Manifest.PackageId
            || profile.Package.PackageVersion != compiled.Manifest.PackageVersion
            || installed.PublisherId != compiled.Manifest.PublisherId
            || installed.SigningKeyId != compiled.SigningKeyId
            || installed.Sequence != compiled.Manifest.Sequence
            || installed.ArchiveSha256 != compiled.ArchiveSha256
            || installed.UnsignedEnvelopeSha256 != compiled.UnsignedEnvelopeSha256
            || compiled.Manifest.Process.ConsoleOwner?.Provider != GameAdapterConsoleOwnerProviderKind.TerrariaOfficial1458)
        {
            throw new InvalidDataException(
                "Terraria save validation requires its exact installed lifecycle declaration.");
        }
        GameAdapterPackageV2Codec.ValidateManifestAndThrow(compiled.Manifest);
        Peldedex.Service.ConsoleOwnerGame.ConsoleOwnerFrozenLaunchPlan.RequireOfficialDistribution(
            compiled.Manifest.PackageId,
            compiled.Manifest.PublisherId,
            compiled.SigningKeyId,
            compiled.Manifest.Distribution.HttpsZip);
        TrustedProfileEquality.Ensure(profile, GameAdapterProfileV2Materializer.Materialize(
            compiled,
            new()
            {
                AcceptValuesSavedBeforeCurrentRules = true,
                ProfileId = profile.Id,
                ServerName = GameAdapterProfileSetupV2.ServerNameOf(profile),
                RouterNameBasis = profile.RouterNameBasis,
                Settings = profile.GameSettings,
                Ports = profile.Network.Ports,
                ManageWindowsFirewall = profile.ManageWindowsFirewall,
                AllowPublicFirewallProfile = profile.AllowPublicFirewallProfile
            }), "Terraria portable saves");
        var saves = compiled.Manifest.SaveData;
        var consoleOwner = compiled.Manifest.Process.ConsoleOwner
            ?? throw new InvalidDataException("Terraria save provider absent.");
        var settingsDocument = compiled.SettingsDocumentsById[consoleOwner.BaseSettingsDocumentId];
        // Single throws if the settings document maps "worldpath" or "world" zero times or more
        // than once.
        var worldPath = settingsDocument.Mappings.Single(mapping => mapping.Destination == "worldpath").SourceValue;
        var worldName = settingsDocument.Mappings.Single(mapping => mapping.Destination == "world").SourceValue;
        // The world file must be main.wld directly in the save root. For example, worldPath
        // "Worlds" requires world "Worlds/main.wld".
        if (saves.Roots.Count != 1 || saves.Roots[0].Provider != GameAdapterSaveProviderKind.PortableDirectory
            || saves.Roots[0].RelativePath != worldPath
            || worldName != $"{worldPath}/main.wld")
        {
            throw new InvalidDataException(
                "Terraria portable saves must select the exact configured main world directory.");
        }
        return RequireTerrariaSelectedFiles;
    }

    /// <summary>
    /// Keys are file names and values are sizes. main.wld of 1200 bytes plus main.wld.bak passes.
    /// main.wld of 0 bytes, a fourth file, a repeated name or any other name throws.
    /// </summary>
    private static void RequireTerrariaSelectedFiles(IReadOnlyList<KeyValuePair<String, Int64>> files)
    {
        // Another selected world, a missing/empty main file, or an unrelated selected file is a setup error, not a world to
        // discover and repair implicitly. A backup restart is compatible with the sibling backups that Terraria owns itself.
        if (files.Count is < 1 or > 3
            || !files.Any(file => file.Key == "main.wld" && file.Value > 0)
            || files.Any(file => file.Value < 0 || file.Key is not ("main.wld" or "main.wld.bak" or "main.wld.bak2"))
            || files.Select(file => file.Key).Distinct(StringComparer.Ordinal).Count() != files.Count)
        {
            throw new InvalidDataException(
                "Terraria saves require a nonempty main.wld and only its known backup companions.");
        }
    }
}
