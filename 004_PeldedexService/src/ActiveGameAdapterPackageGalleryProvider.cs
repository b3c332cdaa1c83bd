/*
 * Builds the Gallery, profile-creation and resolver projections from the active signed-v2 adapter
 * repository. LoadAsync loads the active snapshot and per-package profile counts and validates
 * both. It then compiles each compatible retained package and checks it against its recorded
 * state. Each such package is stored under its full identity for resolvers, and under its package
 * ID for the Gallery when it is current, listed and visible. CreateCatalogItemAsync turns each
 * Gallery package into a catalog item, and CreateSetupFields and CreateObservedSetupFields supply
 * its setup fields. Free disk space and an artwork character budget are computed once per load and
 * shared by every item in that load.
 */
using System.Collections.Immutable;
using System.Globalization;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;

namespace Peldedex.Service;

/// <summary>
/// Sole source of signed-v2 Gallery/profile-creation/resolver projections.
/// </summary>
internal sealed class ActiveGameAdapterPackageGalleryProvider
{
    /// <summary>
    /// Supplies the root directory for the disk-space lookup and for resolving executable paths,
    /// and is passed on to prerequisite projection and save-folder discovery.
    /// </summary>
    private readonly PeldedexPaths _paths;
    /// <summary>
    /// Source of the active repository snapshot, called once per LoadAsync; the first constructor
    /// binds it to the activation coordinator's LoadActiveAsync.
    /// </summary>
    private readonly Func<CancellationToken, Task<GameAdapterRepositoryV2ActiveSnapshot>>
        _loadActive;
    /// <summary>
    /// Supplies existing profile counts keyed by package ID, which are compared against each
    /// package's MaximumInstances.
    /// </summary>
    private readonly IGameAdapterPackageProfileCountSource _profileCounts;
    /// <summary>
    /// Optional; when null, binary-distribution packages are shown as ReviewRequired with no
    /// installed version instead of querying publication inventory.
    /// </summary>
    private readonly HttpsZipBinaryPublicationCoordinator? _httpsZipPublication;

    /// <summary>
    /// The coordinator is null-checked before its LoadActiveAsync method group is taken, so a null
    /// coordinator raises ArgumentNullException naming activationCoordinator.
    /// </summary>
    internal ActiveGameAdapterPackageGalleryProvider(
        PeldedexPaths paths,
        GameAdapterRepositoryV2ActivationCoordinator activationCoordinator,
        IGameAdapterPackageProfileCountSource profileCounts,
        HttpsZipBinaryPublicationCoordinator? httpsZipPublication = null)
        : this(
            paths,
            (activationCoordinator ?? throw new ArgumentNullException(
                nameof(activationCoordinator))).LoadActiveAsync,
            profileCounts,
            httpsZipPublication)
    {
    }

    internal ActiveGameAdapterPackageGalleryProvider(
        PeldedexPaths paths,
        Func<CancellationToken, Task<GameAdapterRepositoryV2ActiveSnapshot>>
            loadActive,
        IGameAdapterPackageProfileCountSource profileCounts,
        HttpsZipBinaryPublicationCoordinator? httpsZipPublication = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _loadActive = loadActive ?? throw new ArgumentNullException(
            nameof(loadActive));
        _profileCounts = profileCounts ?? throw new ArgumentNullException(
            nameof(profileCounts));
        // Left nullable on purpose; CreateCatalogItemAsync checks it before use.
        _httpsZipPublication = httpsZipPublication;
    }

    /// <summary>
    /// Nothing is cached: each call reloads the snapshot and counts, recompiles packages and
    /// rechecks installation state, so the result reflects disk state at call time.
    /// </summary>
    internal async Task<ActiveGameAdapterPackageGallerySnapshot> LoadAsync(
        CancellationToken cancellationToken)
    {
        var active = await _loadActive(cancellationToken).ConfigureAwait(false)
            ?? throw new InvalidDataException("The active adapter repository snapshot is absent.");
        // An empty repository with no catalog state is accepted; the snapshot then carries a null
        // catalog sequence and activation time.
        if (active.State is null && active.Packages.Count != 0)
        {
            throw new InvalidDataException(
                "The active adapter repository has packages without an active catalog state.");
        }

        var counts = await _profileCounts.GetCountsByPackageIdAsync(cancellationToken)
            .ConfigureAwait(false) ?? throw new InvalidDataException(
                "The game-adapter profile counts are absent.");
        // Counts are validated before any package is processed, so a bad count fails the whole
        // load even if no Gallery package uses it.
        ValidateCountsAndThrow(counts);
        // Measured once and shared by every catalog item; null when the drive cannot be queried.
        var availableDiskBytes = GetAvailableDiskBytes(_paths.RootDirectory);
        // Resolver plans hold every compatible retained package, including ones that are not
        // current, listed or visible, keyed by the full seven-part identity.
        var resolverPlans = ImmutableDictionary.CreateBuilder
            <ActiveGameAdapterPackagePlanIdentity,
            CompiledGameAdapterPackageV2>();
        // Gallery plans hold only current, listed, visible packages, keyed by package ID with
        // ordinal comparison.
        var galleryPlans = ImmutableDictionary.CreateBuilder
            <string, CompiledGameAdapterPackageV2>(StringComparer.Ordinal);
        var gallery = new List<(GameAdapterRepositoryV2ActivePackage State,
            GamePackageCatalogItem Item)>();
        // Base64 character budget shared by all Gallery artwork in one load, consumed in
        // repository order.
        var remainingArtworkCharacters = 349536;
        foreach (var retained in active.Packages)
        {
            // Cancellation is checked once per package, before compilation.
            cancellationToken.ThrowIfCancellationRequested();
            if (retained is null || retained.State is null ||
                retained.VerifiedPackage is null)
            {
                throw new InvalidDataException(
                    "The active adapter repository contains an incomplete retained package.");
            }
            if (!retained.VerifiedPackage.IsCompatible)
            {
                // Incompatible packages are skipped entirely and appear in neither the resolver
                // plans nor the Gallery.
                continue;
            }
            var package = GameAdapterPackageV2Compiler.Compile(retained.VerifiedPackage);
            // The compiled package must match the retained state before it is indexed, so a
            // mismatch fails the load instead of exposing a different package under that identity.
            ValidateIdentityAndThrow(retained.State, package);
            var identity = CreateIdentity(retained.State);
            // Two retained entries with the same full identity make the repository ambiguous for
            // resolvers, so the load fails.
            if (!resolverPlans.TryAdd(identity, package))
            {
                throw new InvalidDataException(
                    "The active adapter repository contains a duplicate full package identity.");
            }
            if (retained.State.Current && retained.State.Listed && retained.State.Visible)
            {
                // Only one version of a package ID may be current and shown; a second one fails
                // the load rather than being dropped.
                if (!galleryPlans.TryAdd(retained.State.PackageId, package))
                {
                    throw new InvalidDataException(
                        "The active adapter repository contains multiple current Gallery packages with the same ID.");
                }
                // A package with no recorded profiles counts as zero current instances.
                var currentInstances = counts.TryGetValue(retained.State.PackageId,
                    out var count) ? count : 0;
                var artwork = retained.ArtworkPngBase64;
                // Artwork is kept only if it fits the remaining budget. For example, with 349536
                // left, a 300000-character image leaves 49536; a later 60000-character image
                // becomes null, while a 40000-character one would still fit.
                if (artwork is not null && artwork.Length <=
                    remainingArtworkCharacters)
                {
                    remainingArtworkCharacters -= artwork.Length;
                }
                else
                {
                    artwork = null;
                }
                // Items are created one at a time in repository order, which is also the order in
                // which the artwork budget is spent; display order is applied afterwards.
                gallery.Add((
                    retained.State,
                    await CreateCatalogItemAsync(
                        package,
                        currentInstances,
                        availableDiskBytes,
                        artwork,
                        cancellationToken)
                        .ConfigureAwait(false)));
            }
        }
        // Gallery items are sorted by the state's Order, with ordinal package ID breaking ties so
        // equal orders still give a stable result.
        return new ActiveGameAdapterPackageGallerySnapshot(
            gallery.OrderBy(value => value.State.Order)
                .ThenBy(value => value.State.PackageId, StringComparer.Ordinal)
                .Select(value => value.Item)
                .ToImmutableArray(),
            galleryPlans.ToImmutable(),
            resolverPlans.ToImmutable(),
            active.State?.CatalogSequence,
            active.State?.ActivatedAtUtc);
    }

    /// <summary>
    /// Builds one Gallery item. Its setup fields, prerequisites, installation state and add
    /// eligibility depend on whether a default profile could be materialized.
    /// </summary>
    private async Task<GamePackageCatalogItem> CreateCatalogItemAsync(
        CompiledGameAdapterPackageV2 package,
        int currentInstances,
        long? availableDiskBytes,
        string? artworkPngBase64,
        CancellationToken cancellationToken)
    {
        var manifest = package.Manifest;
        var metadata = package.PackageMetadata;
        var requiresExplicitAcceptance = manifest.Settings.Any(
            setting => setting.RequiresExplicitAcceptance);
        // If any setting needs explicit acceptance, no default profile is materialized, so nothing
        // that depends on an accepted profile runs here.
        var selected = requiresExplicitAcceptance
            ? null
            : GameAdapterProfileV2Materializer.Materialize(
                package,
                new GameAdapterProfileSetupV2());
        // Without a profile, fields show previewed defaults; with one, fields are built from its
        // settings and may gain discovered world-folder choices.
        var setupFields = selected is null
            ? CreateSetupFields(
                package,
                GameAdapterProfileV2Materializer.PreviewDefaultSettings(manifest))
            : CreateObservedSetupFields(_paths,
                ResolvedGameAdapterRuntimeProfile.PackageV2(selected, package),
                cancellationToken);
        var executablePath = _paths.ResolveRootRelative(
            manifest.Launch.ExecutableRelativePath);
        HttpsZipGalleryInventory inventory;
        if (manifest.Distribution.Kind == GameAdapterDistributionKind.Binary)
        {
            inventory = _httpsZipPublication is null
                ? new HttpsZipGalleryInventory(
                    GamePackageInstallationState.ReviewRequired,
                    null)
                : await _httpsZipPublication.GetGalleryInventoryAsync(
                    manifest.PackageId,
                    cancellationToken).ConfigureAwait(false);
        }
        else
        {
            // Non-binary distributions have no publication inventory, so installation state falls
            // back to whether the executable file exists under the root.
            inventory = null!;
        }
        var installedVersion = inventory?.InstalledPackageVersion;
        // Inventory state wins when present; otherwise an existing executable means Ready and a
        // missing one means NotInstalled.
        var installationState = inventory?.State ?? (File.Exists(executablePath)
            ? GamePackageInstallationState.Ready
            : GamePackageInstallationState.NotInstalled);
        // Only Ready counts as installed; ReviewRequired and NotInstalled both set
        // InstallationRequired.
        var installed = installationState ==
            GamePackageInstallationState.Ready;
        // A field limited to choices with no choices to offer blocks adding;
        // CreateObservedSetupFields produces this when folder inspection fails.
        var hasUnresolvedStructureRequirement = setupFields.Any(
            field => field.ChoicesOnly &&
                (field.Choices is null || field.Choices.Count == 0));
        // Example: MaximumInstances 1 with one existing profile gives canAdd false and the reason
        // "This package supports 1 server instance; 1 is already configured."
        var canAdd = currentInstances < manifest.Presentation.MaximumInstances &&
            !hasUnresolvedStructureRequirement;
        // The distribution-provider switch throws for any provider other than the two named, so
        // such a package fails the whole Gallery load.
        return new GamePackageCatalogItem
        {
            ArtworkPngBase64 = artworkPngBase64,
            Prerequisites = selected is null
                ? manifest.Prerequisites.Select(
                    requirement => new GameLibraryRequirement(
                        requirement.Id,
                        requirement.DisplayName,
                        false,
                        false,
                        null,
                        "Not checked before explicit setup acceptance. Add performs the required library checks.")).ToArray()
                : GameAdapterV2PrerequisiteInstaller.Project(_paths,
                    ResolvedGameAdapterRuntimeProfile.PackageV2(selected, package)),
            StoreUrl = GameAdapterStoreUrlProjection.FromVerifiedPackage(package),
            PackageId = manifest.PackageId,
            AccentColor = TrustedPackageColors.GetProjectedOrNeutral(
                manifest.Presentation.TileColor).CssHex,
            DisplayName = manifest.Presentation.DisplayName,
            Description = manifest.Presentation.Description,
            PackageVersion = manifest.PackageVersion,
            PackageSchemaVersion = 2,
            InstalledPackageVersion = installedVersion ??
                (installed ? manifest.PackageVersion : null),
            AvailablePackageVersion = manifest.PackageVersion,
            MinimumPeldedexVersion = manifest.MinimumPeldedexVersion,
            MaximumPeldedexVersion = manifest.MaximumPeldedexVersion,
            PackageUpdateProvider = metadata.Update.Provider,
            PackageManifestUri = metadata.Update.ManifestUri,
            PackageRemoteUpdatesEnabled = metadata.Update.RemoteUpdatesEnabled,
            ProviderDisplayName = metadata.Distribution.Provider switch
            {
                DistributionProvider.SteamCmd => "SteamCMD",
                DistributionProvider.Binary => "Official HTTPS ZIP",
                _ => throw new InvalidDataException(
                    "The compiled adapter distribution cannot be shown in Gallery."),
            },
            SteamAppId = metadata.Distribution.SteamAppId,
            InstallationRelativePath = metadata.Distribution.InstallDirectoryRelativePath,
            IsInstalled = installed,
            InstallationState = installationState,
            InstallationRequired = !installed,
            SteamCmdInstallAvailable =
                metadata.Distribution.Provider == DistributionProvider.SteamCmd,
            EstimatedRequiredDiskBytes = manifest.Presentation.EstimatedRequiredDiskBytes,
            AvailableDiskBytes = availableDiskBytes,
            MaximumInstances = manifest.Presentation.MaximumInstances,
            CurrentInstances = currentInstances,
            CanAdd = canAdd,
            CannotAddReason = hasUnresolvedStructureRequirement ?
                "Existing world folders could not be safely inspected. Review the local configuration before adding this server." :
                canAdd ? null : $"This package supports " +
                    $"{manifest.Presentation.MaximumInstances} server " +
                    $"instance{(manifest.Presentation.MaximumInstances == 1 ? string.Empty : "s")}; " +
                    $"{currentInstances} {(currentInstances == 1 ? "is" : "are")} already configured.",
            ConnectionSummary = manifest.Presentation.ConnectionSummary,
            Capabilities = package.Capabilities with { },
            SetupFields = setupFields,
        };
    }

    /// <summary>
    /// Starts from fields built on the profile's actual game settings, then changes only fields
    /// that pick an imported save subdirectory.
    /// </summary>
    internal static IReadOnlyList<GamePackageSetupField> CreateObservedSetupFields(
        PeldedexPaths paths,
        ResolvedGameAdapterRuntimeProfile selected,
        CancellationToken token)
    {
        var package = selected.CompiledPackageV2;
        return CreateSetupFields(package, selected.Profile.GameSettings)
            .Select(field =>
            {
                // SingleOrDefault throws if more than one save root names the same setting, so
                // such a manifest fails the load.
                var import = package.Manifest.SaveData.Roots.SingleOrDefault(
                    root => root.SelectImportedSubdirectory &&
                        root.ImportSubdirectorySettingId == field.Id);
                // The field is left unchanged when no root imports into it, when the root path is
                // per-profile, or when the package allows more than one instance.
                if (import is null ||
                    import.RelativePath.Contains("{profile-id}",
                        StringComparison.Ordinal) ||
                    package.Manifest.Presentation.MaximumInstances != 1)
                {
                    return field;
                }
                try
                {
                    // Discovered folders become the only allowed values; if none are found the
                    // field keeps its read-only default form.
                    var choices = PortableSaveDirectoryChoices.Discover(
                        paths, selected, field.Id, token);
                    return choices.Count == 0
                        ? field
                        : field with
                        {
                            IsReadOnly = false,
                            ChoicesOnly = true,
                            Choices = choices,
                            HelpText = field.HelpText +
                                " Select an existing native world folder. No folder is created by Add.",
                        };
                }
                catch (Exception exception) when (
                    exception is IOException or UnauthorizedAccessException or
                        InvalidDataException)
                {
                    // When inspection fails, the field becomes read-only with an empty choice
                    // list, which CreateCatalogItemAsync treats as blocking Add.
                    return field with
                    {
                        IsReadOnly = true,
                        ChoicesOnly = true,
                        Choices = Array.Empty<GameAdapterSettingChoice>(),
                        HelpText = "Existing world folders could not be safely inspected; no folder is created or selected.",
                    };
                }
            }).ToArray();
    }

    /// <summary>
    /// Produces settings first, then ports that are not bound to a setting, then the optional
    /// firewall field, in manifest order within each group.
    /// </summary>
    private static IReadOnlyList<GamePackageSetupField> CreateSetupFields(
        CompiledGameAdapterPackageV2 package,
        IReadOnlyDictionary<string, string> defaultSettings)
    {
        // One ID set covers settings, ports and the firewall field, so any collision between them
        // throws.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Capacity is the upper bound: every setting, every port, plus the firewall field.
        var fields = ImmutableArray.CreateBuilder<GamePackageSetupField>(
            package.Manifest.Settings.Count + package.Manifest.Ports.Count + 1);
        foreach (var setting in package.Manifest.Settings)
        {
            // Every setting needs a unique ID and a default value in the supplied dictionary;
            // either failure throws.
            if (!ids.Add(setting.Id) ||
                !defaultSettings.TryGetValue(setting.Id, out var defaultValue))
            {
                throw new InvalidDataException(
                    "The compiled adapter has an ambiguous or unavailable Gallery setting.");
            }
            // Integer settings use their own bounds, text and password settings use a minimum
            // length of 1 if required else 0 and their maximum length, and booleans get no bounds.
            // A port bound to the setting contributes its span and condition.
            fields.Add(new GamePackageSetupField
            {
                Id = setting.Id,
                DisplayName = setting.DisplayName,
                HelpText = setting.HelpText,
                Kind = setting.Kind switch
                {
                    GameAdapterSettingKind.Integer =>
                        GamePackageSetupFieldKind.Integer,
                    GameAdapterSettingKind.Boolean =>
                        GamePackageSetupFieldKind.Boolean,
                    GameAdapterSettingKind.Text or GameAdapterSettingKind.Password =>
                        GamePackageSetupFieldKind.Text,
                    _ => throw new InvalidDataException(
                        "The compiled adapter has an unsupported Gallery setting kind."),
                },
                DefaultValue = defaultValue,
                Minimum = setting.Kind == GameAdapterSettingKind.Integer
                    ? setting.Minimum : setting.Kind is
                        GameAdapterSettingKind.Text or
                        GameAdapterSettingKind.Password
                        ? setting.Required ? 1 : 0 : null,
                Maximum = setting.Kind == GameAdapterSettingKind.Integer
                    ? setting.Maximum : setting.Kind is
                        GameAdapterSettingKind.Text or
                        GameAdapterSettingKind.Password
                        ? setting.MaximumLength : null,
                IsPassword = setting.Kind == GameAdapterSettingKind.Password,
                RequiresExplicitAcceptance =
                    setting.RequiresExplicitAcceptance,
                IsReadOnly = package.Manifest.SaveData.Roots.Any(root =>
                    root.SelectImportedSubdirectory &&
                    root.ImportSubdirectorySettingId == setting.Id),
                PortSpan = package.Manifest.Ports
                    .SingleOrDefault(port => port.ValueSettingId == setting.Id)?.RequiredSpan,
                When = package.Manifest.Ports
                    .SingleOrDefault(port => port.ValueSettingId == setting.Id)?.When,
            });
        }
        // Ports bound to a setting were already represented by that setting's field.
        foreach (var port in package.Manifest.Ports)
        {
            if (port.ValueSettingId is not null)
            {
                continue;
            }
            if (!ids.Add(port.Id))
            {
                throw new InvalidDataException(
                    "A Gallery setup ID is shared by an adapter setting and port.");
            }
            // A conditional port's help text names the controlling setting and the value that
            // enables it.
            var rule = port.When is null ? string.Empty :
                $" Available when {package.SettingsById[port.When.SettingId].DisplayName} " +
                $"is {port.When.EqualsValue}.";
            fields.Add(new GamePackageSetupField
            {
                Id = port.Id,
                DisplayName = port.DisplayName,
                HelpText = "Signed package network port: " + port.DisplayName + "." + rule,
                Kind = GamePackageSetupFieldKind.Integer,
                DefaultValue = port.DefaultPort.ToString(
                    CultureInfo.InvariantCulture),
                Minimum = port.MinimumPort,
                Maximum = port.MaximumPort,
                PortSpan = port.RequiredSpan,
                When = port.When,
            });
        }
        // Added only when the package supports the Windows firewall; its default is always false,
        // so public-profile access needs the user's opt-in.
        if (package.Capabilities.SupportsWindowsFirewall)
        {
            if (!ids.Add("allow-public-firewall"))
            {
                throw new InvalidDataException(
                    "A signed adapter setup ID conflicts with Peldedex's firewall-consent field.");
            }
            fields.Add(new GamePackageSetupField
            {
                Id = "allow-public-firewall",
                DisplayName = "Allow Windows Public-network firewall access",
                HelpText = "Optional host-owned consent to include the Windows Public firewall profile. The signed package cannot enable this setting by default.",
                Kind = GamePackageSetupFieldKind.Boolean,
                DefaultValue = "false",
            });
        }
        return fields.ToImmutable();
    }

    /// <summary>
    /// Combines package, publisher, signing key, version, sequence and both hashes; resolver plans
    /// are keyed by all seven.
    /// </summary>
    private static ActiveGameAdapterPackagePlanIdentity CreateIdentity(
        GameAdapterRepositoryV2ActivePackage state) => new(
            state.PackageId,
            state.PublisherId,
            state.SigningKeyId,
            state.PackageVersion,
            state.Sequence,
            state.UnsignedEnvelopeSha256,
            state.ArchiveSha256);

    /// <summary>
    /// Requires an exact replay plus ordinal equality of every identity part between the stored
    /// state and the compiled package; any difference throws.
    /// </summary>
    private static void ValidateIdentityAndThrow(
        GameAdapterRepositoryV2ActivePackage state,
        CompiledGameAdapterPackageV2 package)
    {
        if (!package.IsExactReplay ||
            !string.Equals(state.PackageId, package.Manifest.PackageId, StringComparison.Ordinal) ||
            !string.Equals(state.PublisherId, package.Manifest.PublisherId, StringComparison.Ordinal) ||
            !string.Equals(state.SigningKeyId, package.SigningKeyId, StringComparison.Ordinal) ||
            !string.Equals(state.PackageVersion, package.Manifest.PackageVersion, StringComparison.Ordinal) ||
            state.Sequence != package.Manifest.Sequence ||
            !string.Equals(state.UnsignedEnvelopeSha256, package.UnsignedEnvelopeSha256, StringComparison.Ordinal) ||
            !string.Equals(state.ArchiveSha256, package.ArchiveSha256, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "A retained adapter package does not match its full active-state identity.");
        }
    }

    /// <summary>
    /// Rejects blank package IDs and negative counts; an empty dictionary passes.
    /// </summary>
    private static void ValidateCountsAndThrow(
        IReadOnlyDictionary<string, int> counts)
    {
        foreach (var (packageId, count) in counts)
        {
            if (string.IsNullOrWhiteSpace(packageId) || count < 0)
            {
                throw new InvalidDataException(
                    "A game-adapter profile count is invalid.");
            }
        }
    }

    /// <summary>
    /// Returns free space on the volume holding the given path, or null when the path or drive
    /// cannot be read.
    /// </summary>
    private static long? GetAvailableDiskBytes(string path)
    {
        try
        {
            // The path is made absolute first, so a relative root still resolves to a drive root.
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!)
                .AvailableFreeSpace;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }
}
