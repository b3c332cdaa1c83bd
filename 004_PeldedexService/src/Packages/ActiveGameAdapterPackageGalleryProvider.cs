/*
 * Builds one Gallery snapshot from a single load of the active adapter repository. Every retained
 * package must be complete. Compatible packages are compiled, checked against their recorded
 * identity, and each one becomes a resolver plan keyed by its full identity. Only current, listed
 * and visible packages also become Gallery rows, which carry profile counts, install state, free
 * disk space and setup fields. Listing entries that no signed package covers are then added as
 * download-required rows. Rows are sorted by order and then package ID, and artwork and display
 * names are gathered along the way into the returned snapshot.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Paths;
using Peldedex.Service.Backups;
using Peldedex.Service.GameAdapters;

namespace Peldedex.Service.Packages;

/// <summary>
/// Projects the cryptographically active adapter repository into Gallery packages
/// and resolver plans at one immutable snapshot boundary.
/// </summary>
internal sealed class ActiveGameAdapterPackageGalleryProvider
{
    private readonly PeldedexPaths _paths;
    /// <summary>
    /// Returns the active repository snapshot for each call to LoadAsync. It is either the
    /// activation coordinator's LoadActiveAsync or a delegate supplied directly.
    /// </summary>
    private readonly Func<CancellationToken, Task<GameAdapterRepositoryV2ActiveSnapshot>> _loadActive;
    /// <summary>
    /// Supplies, per package ID, how many profiles are already configured. These counts limit
    /// CanAdd against each package's maximum instance count.
    /// </summary>
    private readonly IGameAdapterPackageProfileCountSource _profileCounts;
    /// <summary>
    /// Optional. When it is null, every HttpsZip package is reported as NeedsAttention with no
    /// installed version, instead of asking for a published inventory.
    /// </summary>
    private readonly HttpsZipBinaryPublicationCoordinator? _httpsZipPublication;

    /// <summary>
    /// Initializes the projector with the application path service and activation coordinator.
    /// </summary>
    internal ActiveGameAdapterPackageGalleryProvider(
        PeldedexPaths paths,
        GameAdapterRepositoryV2ActivationCoordinator activationCoordinator,
        IGameAdapterPackageProfileCountSource profileCounts,
        HttpsZipBinaryPublicationCoordinator? httpsZipPublication = null)
        : this(
            paths,
            (activationCoordinator ?? throw new ArgumentNullException(nameof(activationCoordinator)))
                .LoadActiveAsync,
            profileCounts,
            httpsZipPublication)
    {
    }

    /// <summary>
    /// Initializes the projector with explicit dependencies.
    /// </summary>
    internal ActiveGameAdapterPackageGalleryProvider(
        PeldedexPaths paths,
        Func<CancellationToken, Task<GameAdapterRepositoryV2ActiveSnapshot>> loadActive,
        IGameAdapterPackageProfileCountSource profileCounts,
        HttpsZipBinaryPublicationCoordinator? httpsZipPublication = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _loadActive = loadActive ?? throw new ArgumentNullException(nameof(loadActive));
        _profileCounts = profileCounts ?? throw new ArgumentNullException(nameof(profileCounts));
        _httpsZipPublication = httpsZipPublication;
    }

    /// <summary>
    /// Loads one immutable active snapshot and projects Gallery projections and resolver plans from that snapshot only.
    /// </summary>
    internal async Task<ActiveGameAdapterPackageGallerySnapshot> LoadAsync(
        CancellationToken cancellationToken)
    {
        // A null snapshot is treated as corrupt data and throws. It does not produce an empty
        // Gallery.
        var active = await _loadActive(cancellationToken).ConfigureAwait(false)
                     ?? throw new InvalidDataException(
                         "The active adapter repository snapshot is absent.");
        // A missing catalog state is allowed only when there are no packages. In that case the
        // result is an empty snapshot whose catalog sequence and activation time are null.
        if (active.State is null && active.Packages.Count > 0)
        {
            throw new InvalidDataException(
                "The active adapter repository has packages without an active catalog state.");
        }

        // Counts are read once per load and shared by every row, so all rows see the same count
        // snapshot.
        var snapshot = await _profileCounts.GetCountsByPackageIdAsync(cancellationToken).ConfigureAwait(false)
                       ?? throw new InvalidDataException(
                           "The game-adapter profile counts are absent.");
        // Rejects the whole count set before any row is built, so a negative count can never make
        // CanAdd look available.
        ValidateCountsAndThrow(snapshot);

        // Free space is queried once for the volume holding the root and reused for every row. It
        // is null when the query fails.
        var available = GetAvailableDiskBytes(_paths.RootDirectory);
        // Resolver plans are keyed by full identity, so several versions of one package ID can
        // coexist. Gallery packages are keyed by package ID alone, which allows one row per ID.
        var resolverBuilder = ImmutableDictionary
            .CreateBuilder<ActiveGameAdapterPackagePlanIdentity, CompiledGameAdapterPackageV2>();
        var galleryBuilder = ImmutableDictionary.CreateBuilder<string, CompiledGameAdapterPackageV2>(
            StringComparer.Ordinal);
        // Order and PackageId are kept beside each row only so the final sort can run after signed
        // and listed rows are merged.
        var compatibleSignedPackages = new List<
            (int Order, string PackageId, GamePackageCatalogItem Item)>();
        var compatibleArtwork = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);
        foreach (var retained in active.Packages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // An incomplete entry aborts the entire load; it is never skipped. A partial Gallery
            // or resolver map is never returned.
            if (retained is null || retained.State is null || retained.VerifiedPackage is null)
            {
                throw new InvalidDataException(
                    "The active adapter repository contains an incomplete retained package.");
            }
            // Incompatible packages are left out silently. They get neither a resolver plan nor a
            // Gallery row, and they cannot trigger the duplicate checks below.
            if (!retained.VerifiedPackage.IsCompatible)
            {
                continue;
            }

            var compiled = GameAdapterPackageV2Compiler.Compile(retained.VerifiedPackage);
            // Compilation must reproduce exactly the identity recorded in the active state,
            // otherwise the load throws. This ties the resolver plan and the Gallery row to the
            // same hash-pinned package.
            ValidateIdentityAndThrow(retained.State, compiled);
            var identity = CreateIdentity(retained.State);
            // Two retained entries whose seven identity fields all match are rejected. Entries
            // that differ in any field, such as sequence, are kept as separate plans.
            if (!resolverBuilder.TryAdd(identity, compiled))
            {
                throw new InvalidDataException(
                    "The active adapter repository contains a duplicate full package identity.");
            }

            // A package that is not current, listed and visible still keeps its resolver plan
            // above, but it gets no Gallery row, artwork or count lookup.
            if (!retained.State.Current || !retained.State.Listed || !retained.State.Visible)
            {
                continue;
            }
            // At most one current, visible, listed package may exist per ID. A second one throws
            // instead of silently replacing the first.
            if (!galleryBuilder.TryAdd(retained.State.PackageId, compiled))
            {
                throw new InvalidDataException(
                    "The active adapter repository contains multiple current Gallery packages with the same ID.");
            }

            // A package with no count entry is treated as having zero configured profiles.
            var profileCount = snapshot.TryGetValue(
                retained.State.PackageId,
                out var count)
                ? count
                : 0;
            // Artwork is recorded only when the retained package carries it, and the row's
            // HasArtwork flag follows that same null check.
            var artworkPngBase64 = retained.ArtworkPngBase64;
            if (artworkPngBase64 is not null)
            {
                compatibleArtwork[retained.State.PackageId] = artworkPngBase64;
            }
            // Rows are built one at a time and awaited in loop order. Each row keeps the order
            // from the active state for sorting later.
            compatibleSignedPackages.Add(
                (retained.State.Order,
                    retained.State.PackageId,
                    await CreateCatalogItemAsync(
                        compiled,
                        profileCount,
                        available,
                        artworkPngBase64 is not null,
                        cancellationToken).ConfigureAwait(false)));
        }

        // Display names come first from signed Gallery packages. The listing loop below only fills
        // in IDs that are still missing.
        var displayNames = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);
        foreach (var (packageId, compiled) in galleryBuilder)
        {
            displayNames[packageId] = compiled.Manifest.Presentation.DisplayName;
        }

        // The listing is optional. When it is absent, only signed rows appear and HasGameList is
        // false.
        var listed = active.Listing;
        // Listed rows remain additive; current signed packages take precedence if a malformed set has an
        // identifier collision.
        if (listed is not null)
        {
            foreach (var item in listed.Catalog.Catalog.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A catalog entry with no Gallery index entry is skipped completely. It gives no
                // display name and no row.
                if (!listed.Gallery.EntriesByPackageId.TryGetValue(item.PackageId, out var display))
                {
                    continue;
                }
                // TryAdd keeps a display name already taken from a signed package, so the signed
                // manifest name wins on a collision.
                _ = displayNames.TryAdd(item.PackageId, display.DisplayName);
                // Hidden listed entries still add a display name but no row. Entries already shown
                // by a signed package are not duplicated.
                if (item.Visible && !galleryBuilder.ContainsKey(item.PackageId))
                {
                    // Listing artwork is used first, with the application resource for that
                    // package ID as the fallback. When neither exists, the row has no artwork.
                    var listedArtwork = display.ArtworkPngBase64
                        ?? GameAdapterArtworkProjection.FromTrustedApplicationResource(item.PackageId);
                    if (listedArtwork is not null)
                    {
                        compatibleArtwork[item.PackageId] = listedArtwork;
                    }

                    compatibleSignedPackages.Add((item.Order, item.PackageId, CreateListedItem(
                        listed.Catalog.Catalog,
                        display,
                        available,
                        listedArtwork is not null)));
                }
            }
        }

        // Rows are sorted by ascending order and then by ordinal package ID. For example, (2,"b"),
        // (1,"z"), (1,"a") become a, z, b. Ordinal comparison puts "B" before "a".
        return new ActiveGameAdapterPackageGallerySnapshot(
            compatibleSignedPackages.OrderBy(value => value.Order)
                .ThenBy(value => value.PackageId, StringComparer.Ordinal)
                .Select(value => value.Item).ToImmutableArray(),
            galleryBuilder.ToImmutable(),
            resolverBuilder.ToImmutable(),
            active.State?.CatalogSequence,
            active.State?.ActivatedAtUtc)
        {
            GalleryArtworkByPackageId = compatibleArtwork.ToImmutable(),
            DisplayNamesByPackageId = displayNames.ToImmutable(),
            HasGameList = active.Listing is not null
        };
    }

    /// <summary>
    /// Builds a row for a listed package that is not held as a signed package. It requires a
    /// download, is never installed, offers no update provider or setup fields, allows one instance
    /// with none configured, and can always be added.
    /// </summary>
    internal static GamePackageCatalogItem CreateListedItem(
        GameAdapterCatalogV2 catalog,
        GameGalleryIndexV1Entry listed,
        long? availableDiskBytes,
        bool hasArtwork)
    {
        // Only the exact, case-sensitive provider "SteamCmd" enables SteamCMD installation; any
        // other provider value is shown as the HTTPS ZIP source.
        var steam = listed.Provider is "SteamCmd";
        return new GamePackageCatalogItem
        {
            PackageDownloadRequired = true,
            HasArtwork = hasArtwork,
            StoreUrl = listed.StoreUrl
                       ?? GameAdapterStoreUrlProjection.FromTrustedApplicationResource(listed.PackageId),
            PackageId = listed.PackageId,
            AccentColor = TrustedPackageColors.GetProjectedOrNeutral(listed.TileColor).CssHex,
            DisplayName = listed.DisplayName,
            Description = listed.Description,
            PackageVersion = listed.PackageVersion,
            PackageSchemaVersion = 2,
            InstalledPackageVersion = null,
            AvailablePackageVersion = listed.PackageVersion,
            MinimumPeldedexVersion = catalog.MinimumPeldedexVersion,
            MaximumPeldedexVersion = catalog.MaximumPeldedexVersion,
            PackageUpdateProvider = string.Empty,
            PackageManifestUri = string.Empty,
            PackageRemoteUpdatesEnabled = false,
            ProviderDisplayName = steam ? "SteamCMD" : "Official HTTPS ZIP",
            SteamAppId = listed.SteamAppId,
            InstallationRelativePath = string.Empty,
            IsInstalled = false,
            InstallationState = GamePackageInstallationState.NotInstalled,
            InstallationRequired = true,
            SteamCmdInstallAvailable = steam,
            EstimatedRequiredDiskBytes = listed.EstimatedRequiredDiskBytes,
            AvailableDiskBytes = availableDiskBytes,
            MaximumInstances = 1,
            CurrentInstances = 0,
            CanAdd = true,
            ConnectionSummary = string.Empty,
            Capabilities = new GamePackageCapabilities(),
            SetupFields = Array.Empty<GamePackageSetupField>()
        };
    }

    /// <summary>
    /// Builds one Gallery row from the exact same hash-pinned package and placeholder-free profile Add will use.
    /// </summary>
    private async Task<GamePackageCatalogItem> CreateCatalogItemAsync(
        CompiledGameAdapterPackageV2 package,
        int currentInstances,
        long? availableDiskBytes,
        bool hasArtwork,
        CancellationToken cancellationToken)
    {
        var manifest = package.Manifest;
        var metadata = package.PackageMetadata;
        // Pre-acceptance setup rows display editable defaults; placeholders cannot be materialized yet.
        var requiresAcceptance = manifest.Settings.Any(static setting =>
            setting.RequiresExplicitAcceptance);
        // A profile is materialized from an empty setup only when no setting needs explicit
        // acceptance. Otherwise materialized stays null, setup fields show previewed defaults, and
        // prerequisites are reported as unchecked.
        var materialized = requiresAcceptance
            ? null
            : GameAdapterProfileV2Materializer.Materialize(
                package,
                new GameAdapterProfileSetupV2());
        // With a materialized profile, setup fields are checked against existing save folders on
        // disk. Without one, they come straight from the preview defaults.
        var setupFields = materialized is null
            ? CreateSetupFields(
                package,
                GameAdapterProfileV2Materializer.PreviewDefaultSettings(manifest))
            : CreateObservedSetupFields(
                _paths,
                ResolvedGameAdapterRuntimeProfile.PackageV2(materialized, package),
                cancellationToken);
        // The executable path under the root serves as the install check for non-HttpsZip
        // packages, and as the drive probe for shared-file junctions.
        var executable = _paths.ResolveRootRelative(
            manifest.Launch.ExecutableRelativePath);
        // HttpsZip packages take their state from the publication inventory. Other distributions
        // leave publishedState null and fall back to checking whether the executable file exists.
        var publishedState = manifest.Distribution.Kind == GameAdapterDistributionKind.HttpsZip
            ? _httpsZipPublication is null
                ? new HttpsZipGalleryInventory(GamePackageInstallationState.NeedsAttention, null)
                : await _httpsZipPublication.GetGalleryInventoryAsync(
                    manifest.PackageId, cancellationToken).ConfigureAwait(false)
            : null;
        // For HttpsZip, only an Installed state counts as installed. NeedsAttention, for example,
        // leaves the row needing installation.
        var installed = publishedState is not null
            ? publishedState.State == GamePackageInstallationState.Installed
            : File.Exists(executable);
        // A choices-only field with no choices means the save-folder inspection failed. This
        // blocks Add regardless of how many instances are free.
        var setupBlocked = setupFields.Any(static field =>
            field.ChoicesOnly && (field.Choices is null || field.Choices.Count == 0));
        // Example: with a maximum of 1 and 1 configured, canAdd is false and the reason reads
        // "supports 1 server instance; 1 is already configured". With a maximum of 3 and 1
        // configured, canAdd stays true.
        var canAdd = currentInstances < manifest.Presentation.MaximumInstances && !setupBlocked;
        // The blocked-setup reason takes precedence over the instance-limit reason. Prerequisites
        // are only projected from the materialized profile, and shared game files are reported
        // only when one instance already exists, the package is installed, shared files are
        // declared, and the executable's drive supports junctions.
        return new GamePackageCatalogItem
        {
            HasArtwork = hasArtwork,
            StoreUrl = GameAdapterStoreUrlProjection.FromVerifiedPackage(package),
            PackageId = manifest.PackageId,
            AccentColor = TrustedPackageColors.GetProjectedOrNeutral(
                manifest.Presentation.TileColor).CssHex,
            DisplayName = manifest.Presentation.DisplayName,
            Description = manifest.Presentation.Description,
            PackageVersion = manifest.PackageVersion,
            PackageSchemaVersion = 2,
            InstalledPackageVersion = publishedState?.InstalledPackageVersion ?? (installed ? manifest.PackageVersion : null),
            AvailablePackageVersion = manifest.PackageVersion,
            MinimumPeldedexVersion = manifest.MinimumPeldedexVersion,
            MaximumPeldedexVersion = manifest.MaximumPeldedexVersion,
            PackageUpdateProvider = metadata.Update.Provider,
            PackageManifestUri = metadata.Update.ManifestUri,
            PackageRemoteUpdatesEnabled = metadata.Update.RemoteUpdatesEnabled,
            ProviderDisplayName = metadata.Distribution.Provider switch
            {
                DistributionProvider.SteamCmd => "SteamCMD",
                DistributionProvider.HttpsZip => "Official HTTPS ZIP",
                _ => throw new InvalidDataException(
                    "The compiled adapter distribution cannot be shown in Gallery.")
            },
            SteamAppId = metadata.Distribution.SteamAppId,
            InstallationRelativePath = metadata.Distribution.InstallDirectoryRelativePath,
            IsInstalled = installed,
            InstallationState = publishedState?.State
                ?? (installed ? GamePackageInstallationState.Installed : GamePackageInstallationState.NotInstalled),
            InstallationRequired = !installed,
            SteamCmdInstallAvailable = metadata.Distribution.Provider == DistributionProvider.SteamCmd,
            EstimatedRequiredDiskBytes = manifest.Presentation.EstimatedRequiredDiskBytes,
            Prerequisites = materialized is not null
                ? GameAdapterV2PrerequisiteInstaller.Project(
                    _paths,
                    ResolvedGameAdapterRuntimeProfile.PackageV2(materialized, package))
                : manifest.Prerequisites.Select(static requirement => new GameLibraryRequirement(
                    requirement.Id,
                    requirement.DisplayName,
                    false,
                    false,
                    null,
                    "Not checked before explicit setup acceptance. Add performs the required library checks."))
                .ToArray(),
            AvailableDiskBytes = availableDiskBytes,
            MaximumInstances = manifest.Presentation.MaximumInstances,
            NextServerSharesGameFiles = currentInstances >= 1 && installed &&
                manifest.Distribution.SharedFiles is not null &&
                SharedGameFilesAdoption.DriveHasJunctions(executable),
            CurrentInstances = currentInstances,
            CanAdd = canAdd,
            CannotAddReason = setupBlocked
                ? "Existing world folders could not be safely inspected. Review the local configuration before adding this server."
                : canAdd
                    ? null
                    : $"This package supports {manifest.Presentation.MaximumInstances} server " +
                      $"instance{(manifest.Presentation.MaximumInstances == 1 ? string.Empty : "s")}; " +
                      $"{currentInstances} {(currentInstances == 1 ? "is" : "are")} already configured.",
            ConnectionSummary = manifest.Presentation.ConnectionSummary,
            Capabilities = package.Capabilities with { },
            SetupFields = setupFields
        };
    }

    /// <summary>
    /// Starts from the profile's current settings and rewrites only fields bound to a save-data
    /// root that selects an imported subdirectory. Each such field becomes a choice among existing
    /// folders, so Add picks a folder and never creates one.
    /// </summary>
    internal static IReadOnlyList<GamePackageSetupField> CreateObservedSetupFields(
        PeldedexPaths paths,
        ResolvedGameAdapterRuntimeProfile selected,
        CancellationToken token)
    {
        var package = selected.CompiledPackageV2;
        return CreateSetupFields(package, selected.Profile.GameSettings).Select(field =>
        {
            var root = package.Manifest.SaveData.Roots.SingleOrDefault(root =>
                root.SelectImportedSubdirectory &&
                root.ImportSubdirectorySettingId == field.Id);
            // Fields are left as they are when no root selects them, when the root path depends on
            // the profile ID, or when the package allows more than one instance. In those cases
            // the on-disk folders do not map to a single profile.
            if (root is null || root.RelativePath.Contains(
                    "{profile-id}",
                    StringComparison.Ordinal) ||
                package.Manifest.Presentation.MaximumInstances != 1)
            {
                return field;
            }
            try
            {
                var choices = PortableSaveDirectoryChoices.Discover(
                    paths,
                    selected,
                    field.Id,
                    token);
                // When no folders are found, the field stays as CreateSetupFields built it, which
                // is read-only for save-root-bound settings.
                return choices.Count == 0
                    ? field
                    : field with
                    {
                        IsReadOnly = false,
                        ChoicesOnly = true,
                        Choices = choices,
                        HelpText = field.HelpText +
                                   " Select an existing native world folder. No folder is created by Add."
                    };
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                                  or InvalidDataException)
            {
                // When inspection fails, the field becomes read-only and choices-only with an
                // empty list. CreateCatalogItemAsync treats that as setupBlocked and turns CanAdd
                // off.
                return field with
                {
                    IsReadOnly = true,
                    ChoicesOnly = true,
                    Choices = Array.Empty<GameAdapterSettingChoice>(),
                    HelpText = "Existing world folders could not be safely inspected; no folder is created or selected."
                };
            }
        }).ToArray();
    }

    /// <summary>
    /// Emits fields in a fixed sequence: manifest settings first, then ports that are not bound to
    /// a setting, then the host firewall consent field. IDs must be unique across all three groups
    /// or the method throws.
    /// </summary>
    private static IReadOnlyList<GamePackageSetupField> CreateSetupFields(
        CompiledGameAdapterPackageV2 package,
        IReadOnlyDictionary<string, string> defaultSettings)
    {
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        // The capacity is an upper bound. Ports bound to a setting add no field of their own, and
        // the extra slot is reserved for the firewall field.
        var fields = ImmutableArray.CreateBuilder<GamePackageSetupField>(
            package.Manifest.Settings.Count + package.Manifest.Ports.Count + 1);
        foreach (var setting in package.Manifest.Settings)
        {
            // A repeated setting ID, or a setting with no default value, throws rather than
            // producing an ambiguous field.
            if (!identifiers.Add(setting.Id) ||
                !defaultSettings.TryGetValue(setting.Id, out var defaultValue))
            {
                throw new InvalidDataException(
                    "The compiled adapter has an ambiguous or unavailable Gallery setting.");
            }
            // Integer settings keep their numeric bounds. For Text and Password the bounds become
            // length limits: the minimum is 1 when required and 0 otherwise, and the maximum is
            // MaximumLength. Booleans have no bounds. A port bound to this setting supplies its
            // span and condition.
            fields.Add(new GamePackageSetupField
            {
                Id = setting.Id,
                DisplayName = setting.DisplayName,
                HelpText = setting.HelpText,
                Kind = setting.Kind switch
                {
                    GameAdapterSettingKind.Integer => GamePackageSetupFieldKind.Integer,
                    GameAdapterSettingKind.Boolean => GamePackageSetupFieldKind.Boolean,
                    GameAdapterSettingKind.Text or GameAdapterSettingKind.Password =>
                        GamePackageSetupFieldKind.Text,
                    _ => throw new InvalidDataException(
                        "The compiled adapter has an unsupported Gallery setting kind.")
                },
                DefaultValue = defaultValue,
                Minimum = setting.Kind == GameAdapterSettingKind.Integer
                    ? setting.Minimum
                    : setting.Kind is GameAdapterSettingKind.Text or GameAdapterSettingKind.Password
                        ? (setting.Required ? 1 : 0)
                        : null,
                Maximum = setting.Kind == GameAdapterSettingKind.Integer
                    ? setting.Maximum
                    : setting.Kind is GameAdapterSettingKind.Text or GameAdapterSettingKind.Password
                        ? setting.MaximumLength
                        : null,
                IsPassword = setting.Kind == GameAdapterSettingKind.Password,
                RequiresExplicitAcceptance = setting.RequiresExplicitAcceptance,
                IsReadOnly = package.Manifest.SaveData.Roots.Any(root =>
                    root.SelectImportedSubdirectory &&
                    root.ImportSubdirectorySettingId == setting.Id),
                ChoicesOnly = setting.Kind == GameAdapterSettingKind.Text &&
                              setting.Choices is { Count: > 0 } &&
                              setting.CharacterPolicy != GameAdapterCharacterPolicy.MapList,
                IsMapList = setting.CharacterPolicy == GameAdapterCharacterPolicy.MapList,
                WorkshopMapsAppId = setting.WorkshopMapsAppId,
                Choices = setting.Kind == GameAdapterSettingKind.Text && setting.Choices is { Count: > 0 } choices
                    ? choices.ToArray()
                    : null,
                PortSpan = package.Manifest.Ports.SingleOrDefault(port =>
                    port.ValueSettingId == setting.Id)?.RequiredSpan,
                When = package.Manifest.Ports.SingleOrDefault(port =>
                    port.ValueSettingId == setting.Id)?.When
            });
        }

        // Ports bound to a setting were already folded into that setting's field, so only
        // standalone ports become their own integer fields.
        foreach (var port in package.Manifest.Ports)
        {
            if (port.ValueSettingId is not null)
            {
                continue;
            }
            if (!identifiers.Add(port.Id))
            {
                throw new InvalidDataException(
                    "A Gallery setup ID is shared by an adapter setting and port.");
            }
            // Example: a port conditioned on a setting shown as "Game mode" equal to pvp gets the
            // help suffix " Available when Game mode is pvp.".
            var condition = port.When is null
                ? string.Empty
                : $" Available when {package.SettingsById[port.When.SettingId].DisplayName} " +
                  $"is {port.When.EqualsValue}.";
            fields.Add(new GamePackageSetupField
            {
                Id = port.Id,
                DisplayName = port.DisplayName,
                HelpText = "Signed package network port: " + port.DisplayName + "." + condition,
                Kind = GamePackageSetupFieldKind.Integer,
                DefaultValue = port.DefaultPort.ToString(CultureInfo.InvariantCulture),
                Minimum = port.MinimumPort,
                Maximum = port.MaximumPort,
                PortSpan = port.RequiredSpan,
                When = port.When
            });
        }

        // The public-firewall consent field appears only when the package supports Windows
        // Firewall, and it always defaults to "false".
        if (package.Capabilities.SupportsWindowsFirewall)
        {
            if (!identifiers.Add("allow-public-firewall"))
            {
                throw new InvalidDataException(
                    "A signed adapter setup ID conflicts with Peldedex's firewall-consent field.");
            }
            fields.Add(new GamePackageSetupField
            {
                Id = "allow-public-firewall",
                DisplayName = "Allow Windows Public-network firewall access",
                HelpText = "Optional host-owned consent to include the Windows Public firewall profile. " +
                           "The signed package cannot enable this setting by default.",
                Kind = GamePackageSetupFieldKind.Boolean,
                DefaultValue = "false"
            });
        }

        return fields.ToImmutable();
    }

    /// <summary>
    /// The plan identity is made of the seven recorded state fields, and ValidateIdentityAndThrow
    /// compares the same seven. Changing one set without the other breaks the duplicate and replay
    /// checks.
    /// </summary>
    private static ActiveGameAdapterPackagePlanIdentity CreateIdentity(
        GameAdapterRepositoryV2ActivePackage state)
    {
        return new ActiveGameAdapterPackagePlanIdentity(
            state.PackageId,
            state.PublisherId,
            state.SigningKeyId,
            state.PackageVersion,
            state.Sequence,
            state.UnsignedEnvelopeSha256,
            state.ArchiveSha256);
    }

    /// <summary>
    /// Besides the seven ordinal field comparisons, the compiled package must be an exact replay.
    /// If either check fails, the load throws.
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
    /// An empty or whitespace package ID, or a negative count, rejects the whole count set. An
    /// empty dictionary passes.
    /// </summary>
    private static void ValidateCountsAndThrow(IReadOnlyDictionary<string, int> counts)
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
    /// Returns the free bytes of the root's volume. On I/O, access or argument errors it returns
    /// null, so every row reports unknown available space instead of failing the load.
    /// </summary>
    private static long? GetAvailableDiskBytes(string path)
    {
        try
        {
            // Queries the volume that contains the root. For example, a root of D:\Peldedex\data
            // reports the free space of D:\.
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
        }
        catch (Exception exception) when
            (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Null means the free space is unknown. Rows carry it through unchanged.
            return null;
        }
    }
}
