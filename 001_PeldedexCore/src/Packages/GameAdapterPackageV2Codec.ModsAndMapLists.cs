/*
 * Validates a game adapter package manifest against the minimum host Version it declares. Each
 * method either returns normally or throws InvalidDataException at the first rule broken. Feature
 * gates compare that minimum with a version threshold before any shape check, so an older host
 * gets the version message first. The checks cover live external firewall checks, world rollback,
 * map-list settings, managed mods and how players get them, multiple instances and native file
 * output. ValidateMods calls ValidatePlayerDownloads and the path helpers, which share the
 * "Data/Servers/{profile-id}/" template rule and a case-insensitive overlap test.
 */
namespace Peldedex.Core.Packages;

public static partial class GameAdapterPackageV2Codec
{
    /// <summary>
    /// Walks every firewall rule but checks only those flagged LiveExternalCheck, so a package with
    /// no such rule passes untouched; one bad rule rejects the whole package.
    /// </summary>
    private static void ValidateLiveExternalChecks(
        IReadOnlyList<GameAdapterFirewallDefinition> firewall,
        IReadOnlyDictionary<string, GameAdapterProbeDefinition> probes,
        GameAdapterCapabilityDefinition capabilities,
        Version minimum)
    {
        foreach (var rule in firewall)
        {
            if (!rule.LiveExternalCheck)
            {
                continue;
            }
            // All five conditions must hold: host at least 0.9.106, external-test capability, an
            // inbound allow rule, a single offset rather than a range, and a UdpStatus or SteamA2s
            // probe kind. For example, a rule spanning offsets 0 to 2 fails even when everything
            // else is right.
            if (minimum < new Version(0, 9, 106)
                || !capabilities.SupportsExternalAccessTest
                || rule.Direction != GameAdapterFirewallDirection.InboundAllow
                || rule.StartOffset != rule.EndOffset
                || rule.ExternalProbe
                    is not (GameAdapterExternalProbeKind.UdpStatus
                        or GameAdapterExternalProbeKind.SteamA2s))
            {
                throw new InvalidDataException(
                    "A live external check requires host 0.9.106, external-test support and one safe inbound endpoint.");
            }

            // A Steam A2S check passes on either A2S reply kind, so a declared probe must ask exactly that
            // question about the rule's own endpoint.
            if (rule.ExternalProbe == GameAdapterExternalProbeKind.SteamA2s
                && !probes.Values.Any(probe =>
                    probe.SourceKind == GameAdapterProbeSourceKind.SteamA2s
                    && probe.MatchKind
                        is GameAdapterProbeMatchKind.SteamA2sResponding
                            or GameAdapterProbeMatchKind.SteamA2sInfoResponding
                    && string.Equals(probe.PortId, rule.PortId, StringComparison.Ordinal)
                    && probe.PortOffset == rule.StartOffset))
            {
                // Reached only for SteamA2s rules. A UdpStatus rule needs no matching declared
                // probe, and any probe in the dictionary counts once source, match kind, port id
                // and offset agree.
                throw new InvalidDataException(
                    "A live Steam A2S external check requires its exact declared probe endpoint.");
            }
        }
    }

    // World rollback copies back exactly one declared save root, by one of the declared methods.
    private static void ValidateLiveRollback(GameAdapterPackageV2Manifest manifest, Version minimum)
    {
        // SaveData may be null; the pattern below covers a null SaveData and a null LiveRollback
        // alike, so rollback stays optional.
        var save = manifest.SaveData;
        if (save?.LiveRollback is not { } rollback)
        {
            return;
        }
        if (minimum < LiveRollbackMinimumHost)
        {
            throw new InvalidDataException($"World rollback requires Peldedex {LiveRollbackMinimumHost} or newer.");
        }
        // Roots must be present with exactly one entry, and even then the StarRuptureWorldSet
        // provider is refused.
        if (!save.SupportsBackup || !save.SupportsRestore || save.Roots is not { Count: 1 }
            || save.Roots[0].Provider == GameAdapterSaveProviderKind.StarRuptureWorldSet)
        {
            throw new InvalidDataException(
                "World rollback requires backup and restore of exactly one supported save root.");
        }
        // Enum.IsDefined refuses numeric values outside the declared members; the settle bounds
        // are inclusive, so 300 passes and 301 fails.
        if (!Enum.IsDefined(rollback.Method)
            || rollback.SettleSeconds is < 0 or > 300)
        {
            throw new InvalidDataException(
                "World rollback needs a defined method and a settle time of 0 to 300 seconds.");
        }
        // True for any provider other than None. With such a provider IncludeGlobs must be a
        // non-empty list, and with None it must be absent; for example, provider None with
        // IncludeGlobs ["*.sav"] is refused.
        var sqliteRoot = save.Roots[0].Provider != GameAdapterSaveProviderKind.None;
        if (sqliteRoot ? rollback.IncludeGlobs is not { Count: > 0 } : rollback.IncludeGlobs is not null)
        {
            throw new InvalidDataException(
                "World rollback lists its own files only for a named save provider, which has no globs of its own.");
        }
        // Each of the three lists is optional, but a present list needs 1 to 16 entries, each
        // passing IsSafeGlob, with no ordinal duplicates. An empty list is refused where null is
        // accepted, and "*.db" and "*.DB" count as different entries.
        foreach (var globs in new[]
        {
            rollback.IncludeGlobs, rollback.ExcludeGlobs, rollback.SqliteGlobs
        })
        {
            if (globs is not null
                && (globs.Count is 0 or > 16 || globs.Any(glob => !IsSafeGlob(glob))
                    || globs.Distinct(StringComparer.Ordinal).Count() != globs.Count))
            {
                throw new InvalidDataException(
                    "A world rollback glob list is empty, too long, unsafe or duplicated.");
            }
        }
        switch (rollback.Method)
        {
            case GameAdapterLiveRollbackMethod.CopyFinishedSave:
                // Copying a finished save relies on whatever the game already wrote, so neither
                // commands nor SQLite globs may be declared.
                if (rollback.SaveCommands is not null || rollback.SqliteGlobs is not null)
                {
                    throw new InvalidDataException(
                        "A finished-save copy sends no save command and makes no SQLite backup.");
                }
                break;
            case GameAdapterLiveRollbackMethod.SaveCommandThenCopy:
                // Takes the stop command list from whichever console the stop kind uses; any other
                // stop kind, or a missing stop block, yields null.
                var stop = manifest.Process.StopKind == GameAdapterStopKind.StdinCommandSaveExit
                    ? manifest.Process.StdinCommandStop?.Commands
                    : manifest.Process.StopKind == GameAdapterStopKind.TcpConsoleCommandSaveExit
                        ? manifest.Process.TcpConsoleStop?.Commands
                    : null;
                if (stop is null)
                {
                    throw new InvalidDataException(
                        "A world rollback save command needs the StdinCommandSaveExit or TcpConsoleCommandSaveExit console.");
                }
                // The settle floor here is 5 seconds, tighter than the 0 allowed for the other
                // methods.
                if (rollback.SaveCommands is not { Count: >= 1 and <= 4 } saveCommands
                    || saveCommands.Any(command => !IsStdinStopCommand(command))
                    || rollback.SettleSeconds < 5)
                {
                    throw new InvalidDataException(
                        "World rollback save commands must be 1 to 4 printable ASCII lines, with a settle time of at least 5 seconds.");
                }
                // A save command equal to the last stop command would stop the server instead of saving it.
                if (stop.Count > 0
                    && saveCommands.Contains(stop[^1], StringComparer.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException(
                        "A world rollback save command cannot be the command that stops the server.");
                }
                break;
            case GameAdapterLiveRollbackMethod.SqliteOnlineBackup:
                // SqliteGlobs must be present, and the glob loop above has already required it to
                // be non-empty.
                if (rollback.SaveCommands is not null || rollback.SqliteGlobs is null)
                {
                    throw new InvalidDataException(
                        "A SQLite online backup lists its database files and sends no save command.");
                }
                break;
        }
    }

    // A map list is a required Text setting: written only by its own line-list document, passed to the
    // command line only as its first map, and matched by probes one map at a time.
    private static void ValidateMapLists(GameAdapterPackageV2Manifest manifest, Version minimum)
    {
        // Map lists keyed by setting id with ordinal comparison; ToDictionary throws
        // ArgumentException if two MapList settings share an id.
        var lists = manifest.Settings.Where(setting => setting.CharacterPolicy == GameAdapterCharacterPolicy.MapList)
            .ToDictionary(setting => setting.Id, StringComparer.Ordinal);
        // Any map feature triggers the version gate, even with no MapList setting. Null argument
        // and document entries are skipped by the null-conditional checks.
        var usesMaps = manifest.Launch.Arguments.Any(argument => argument?.Kind == GameAdapterValueKind.SettingFirstItem)
            || manifest.Probes.Any(probe => probe.SourceKind == GameAdapterProbeSourceKind.SteamWorkshopCollection)
            || manifest.SettingsDocuments.Any(document => document?.Kind == GameAdapterSettingsDocumentKind.LineList);
        if ((lists.Count > 0 || usesMaps) && minimum < MapListMinimumHost)
        {
            throw new InvalidDataException($"Map lists require Peldedex {MapListMinimumHost} or newer.");
        }
        // Setting either Workshop field requires both, on a MapList setting, with a nonzero app id
        // and 1 to 24 tags that pass IsWorkshopTag and are distinct ignoring case.
        foreach (var setting in manifest.Settings.Where(setting =>
            setting.WorkshopMapsAppId.HasValue || setting.WorkshopMapTags is not null))
        {
            if (setting.CharacterPolicy != GameAdapterCharacterPolicy.MapList
                || setting.WorkshopMapsAppId is null or 0
                || setting.WorkshopMapTags is not { Count: >= 1 and <= 24 } tags
                || tags.Any(tag => !IsWorkshopTag(tag))
                || tags.Distinct(StringComparer.OrdinalIgnoreCase).Count() != tags.Count)
            {
                throw new InvalidDataException(
                    $"Map list '{setting.Id}' needs a Workshop app and 1 to 24 distinct Workshop tags.");
            }
        }
        foreach (var setting in lists.Values)
        {
            // MaximumLength must lie between 64 and MaximumHttpsZipArchiveEntries, both inclusive,
            // and the literal default must already parse as a valid map list.
            if (setting.Kind != GameAdapterSettingValueKind.Text || !setting.Required
                || setting.DefaultKind != GameAdapterSettingDefaultKind.Value
                || !GameAdapterMapList.IsValid(setting.DefaultValue)
                || setting.MaximumLength < 64 || setting.MaximumLength > MaximumHttpsZipArchiveEntries)
            {
                throw new InvalidDataException(
                    $"Map list '{setting.Id}' needs required Text with a valid literal default and a bounded length.");
            }
            if (setting.Choices is { } choices)
            {
                // Choices are optional; a present list offers 1 to 64 maps.
                if (choices.Count is < 1 or > 64)
                {
                    throw new InvalidDataException($"Map list '{setting.Id}' offers 1 to 64 maps.");
                }
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var choice in choices)
                {
                    // Each choice must be a plain item, not a Workshop reference (WorkshopId
                    // returns non-null for those). seen.Add returns false on a case-insensitive
                    // repeat, so "Dust" after "dust" is refused. Labels are capped at 64
                    // characters.
                    if (choice is null || !GameAdapterMapList.IsItem(choice.Value)
                        || GameAdapterMapList.WorkshopId(choice.Value) is not null || !seen.Add(choice.Value))
                    {
                        throw new InvalidDataException($"Map list '{setting.Id}' offers an invalid or duplicated map.");
                    }
                    RequireDisplayText(choice.Label, 64, "map choice label");
                }
            }
        }
        // Both directions are enforced: a plain Setting argument may not name a map list, and a
        // SettingFirstItem argument must name one. Since && binds tighter than ||, each side is a
        // separate pairing.
        foreach (var argument in manifest.Launch.Arguments)
        {
            if (argument is { Kind: GameAdapterValueKind.Setting, Value: var value } && lists.ContainsKey(value)
                || argument is { Kind: GameAdapterValueKind.SettingFirstItem } && !lists.ContainsKey(argument.Value))
            {
                throw new InvalidDataException(
                    "A map list reaches the command line only as its first map (SettingFirstItem).");
            }
        }
        foreach (var probe in manifest.Probes)
        {
            // Any pattern part of kind Setting that names a map list is refused, so probes must
            // compare single maps.
            if (probe?.Pattern is { } pattern && pattern.Any(part =>
                    part.Kind == GameAdapterPatternPartKind.Setting && lists.ContainsKey(part.Value)))
            {
                throw new InvalidDataException(
                    $"Probe '{probe.Id}' cannot match a whole map list; match one of its maps (SettingListItem).");
            }
        }
        foreach (var document in manifest.SettingsDocuments)
        {
            if (document is null)
            {
                continue;
            }
            // A fixed line list is handed to ValidateFixedLineList and skips the shape check
            // below.
            if (document.Kind == GameAdapterSettingsDocumentKind.LineList)
            {
                if (IsFixedLineList(document))
                {
                    ValidateFixedLineList(document, minimum);
                    continue;
                }
                // Accepts only one exact shape: no container, create-or-replace writes, and one
                // Text mapping from a map-list setting to LineListDestination with every optional
                // mapping field null. Any deviation falls through to the throw.
                if (document.Container is null && document.WriteMode == GameAdapterSettingsWriteMode.CreateOrReplace
                    && document.Mappings is { Count: 1 } mappings
                    && mappings[0] is { SourceKind: GameAdapterDocumentValueSourceKind.Setting, ValueKind: GameAdapterDocumentValueKind.Text } mapping
                    && lists.ContainsKey(mapping.SourceValue) && mapping.Destination == LineListDestination
                    && mapping.Section is null && mapping.StructField is null && mapping.ExistingObject is null
                    && mapping.TrueValue is null && mapping.FalseValue is null)
                {
                    continue;
                }
                throw new InvalidDataException(
                    "A line-list document writes one map list setting to \"Lines\", with no container and create-or-replace writes.");
            }
            // Every other document kind may neither map a ModList value nor read a map-list
            // setting.
            if (document.Mappings.Any(mapping =>
                    mapping.ValueKind == GameAdapterDocumentValueKind.ModList
                    || mapping.SourceKind == GameAdapterDocumentValueSourceKind.Setting
                    && lists.ContainsKey(mapping.SourceValue)))
            {
                throw new InvalidDataException("A map list is written only by a line-list document.");
            }
        }
    }

    // Managed mods need stopped backup and restore, so a restore brings back the mods its saves ran with,
    // and declared readiness evidence to confirm a modded start. Their folders stay clear of the save roots
    // and of Peldedex's own mod records.
    private static void ValidateMods(GameAdapterPackageV2Manifest manifest, Version minimum)
    {
        var mods = manifest.Mods;
        if (mods is null)
        {
            // Without a Mods declaration, any mod id list used in launch arguments or document
            // mappings is refused; a null Mappings is treated as empty.
            if (manifest.Launch.Arguments.Any(argument => argument?.Kind == GameAdapterValueKind.ModIdList)
                || manifest.SettingsDocuments
                    .SelectMany(document => document.Mappings ?? Array.Empty<GameAdapterSettingsMapping>())
                    .Any(mapping => mapping.SourceKind == GameAdapterDocumentValueSourceKind.ModIdList))
            {
                throw new InvalidDataException("A mod list value needs a Mods declaration.");
            }
            return;
        }
        if (minimum < ModsMinimumPeldedexVersion)
        {
            throw new InvalidDataException("Managed mods require Peldedex 0.9.166 or newer.");
        }
        var save = manifest.SaveData;
        // SaveData is non-null past this point, which the save-root loop below relies on.
        if (!manifest.Capabilities.SupportsBackupRestore || save is null || !save.SupportsBackup || !save.SupportsRestore
            || !save.RequiresStoppedServer || save.Roots.Count == 0)
        {
            throw new InvalidDataException("Managed mods require stopped backup and restore support.");
        }
        if (manifest.Readiness.UnconfirmedOnly || manifest.Readiness.ReadyProbeIds.Count == 0)
        {
            throw new InvalidDataException(
                "Managed mods require declared readiness evidence to verify a changed start.");
        }
        // Both values must be non-null here, but empty strings pass; the server-download branch
        // requires them empty.
        if (mods.ContentRelativePath is null || mods.FileExtension is null)
        {
            throw new InvalidDataException("The mod folder and extension must be declared.");
        }
        ValidateModSourceAndDeployment(manifest, mods, minimum);
        // True for any deployment other than the enum's default value, and it lets target paths
        // sit inside the install folder.
        var installFolderAllowed = mods.Deployment != default;
        if (mods.Deployment == GameAdapterModDeploymentKind.ServerDownloadsList)
        {
            if (mods.ContentRelativePath.Length != 0 || mods.FileExtension.Length != 0
                || mods.ModListRelativePath is not null)
            {
                throw new InvalidDataException(
                    "A list the server downloads itself has no mod folder, extension or list file.");
            }
        }
        else
        {
            RequireModTargetPath(manifest, mods.ContentRelativePath, "mod folder", installFolderAllowed);
        }
        if (mods.ModListRelativePath is { } listPath)
        {
            if (mods.Deployment != GameAdapterModDeploymentKind.ConanPakList)
            {
                throw new InvalidDataException("Only a pak list deployment declares a mod list file.");
            }
            RequireModTargetPath(manifest, listPath, "mod list file", installFolderAllowed);
            // The list file must end in ".txt", start with the mod folder plus "/", and hold no
            // further slash. For example, with folder "Data/Servers/{profile-id}/Mods",
            // "…/Mods/list.txt" passes and "…/Mods/sub/list.txt" fails.
            if (!listPath.EndsWith(".txt", StringComparison.Ordinal)
                || !listPath.StartsWith(mods.ContentRelativePath + "/", StringComparison.Ordinal)
                || listPath.IndexOf('/', mods.ContentRelativePath.Length + 1) >= 0)
            {
                throw new InvalidDataException("The mod list file must be a .txt file directly in the mod folder.");
            }
        }
        else if (mods.Deployment == GameAdapterModDeploymentKind.ConanPakList)
        {
            throw new InvalidDataException("A pak list deployment must declare its mod list file.");
        }
        // ConfigRelativePaths must be a list, even if empty, with at most 8 entries.
        if (mods.ConfigRelativePaths is null || mods.ConfigRelativePaths.Count > 8)
        {
            throw new InvalidDataException("A package declares 0 to 8 mod config paths.");
        }
        // Collects the mod folder (when non-empty) and each config path. Each new path is tested
        // against those before it, so every pair is compared once.
        var paths = new List<string>();
        if (mods.ContentRelativePath.Length != 0)
        {
            paths.Add(mods.ContentRelativePath);
        }
        foreach (var path in mods.ConfigRelativePaths)
        {
            RequireModTargetPath(manifest, path, "mod config path", installFolderAllowed);
            if (paths.Any(existing => PathsOverlap(existing, path)))
            {
                throw new InvalidDataException(
                    "Mod folder and config paths must not repeat or contain one another.");
            }
            paths.Add(path);
        }
        // PathsOverlap refuses equality or nesting in either direction, ignoring case.
        if (paths.Any(path => PathsOverlap(path, ModStateRelativePath)))
        {
            throw new InvalidDataException(
                "Mod folder and config paths must stay outside Peldedex's own mod records.");
        }
        foreach (var root in manifest.SaveData.Roots)
        {
            if (paths.Any(path => PathsOverlap(path, root.RelativePath)))
            {
                throw new InvalidDataException(
                    "Mod folder and config paths must stay outside the declared save roots.");
            }
        }
        ValidatePlayerDownloads(mods, minimum);
        RequireDisplayText(mods.LoaderDisplayName, 60, "mod loader display name");
        // The bounds are inclusive: 30 and 900 pass, while 29 fails.
        if (mods.StartupTimeoutSeconds is < 30 or > 900)
        {
            throw new InvalidDataException("A modded start needs a 30 to 900 second Ready timeout.");
        }
    }

    // How players get their own copy of the mods: each value names one mechanism, and it must fit the
    // mod source, because a declaration the host could not carry out must never validate.
    private static void ValidatePlayerDownloads(GameAdapterModsDefinition mods, Version minimum)
    {
        // Returns with nothing to check only when no mechanism is chosen and no loader version is
        // given.
        if (mods.PlayerDownloads == GameAdapterModPlayerDownloads.Unknown && mods.Source.LoaderVersion is null)
        {
            return;
        }
        if (minimum < PlayerDownloadsMinimumPeldedexVersion)
        {
            throw new InvalidDataException(
                $"How players get mods requires Peldedex {PlayerDownloadsMinimumPeldedexVersion} or newer.");
        }
        if (!Enum.IsDefined(mods.PlayerDownloads))
        {
            throw new InvalidDataException("How players get mods is not one Peldedex has reviewed.");
        }
        var provider = mods.Source.Provider;
        // The default arm fits any provider, including Unknown. Unknown with a loader version
        // still fails at the next check: false compared with true throws.
        var fits = mods.PlayerDownloads switch
        {
            GameAdapterModPlayerDownloads.ClientPack => provider == GameAdapterModSourceProviderKind.Modrinth,
            GameAdapterModPlayerDownloads.SubscribeBeforeJoining => provider == GameAdapterModSourceProviderKind.SteamWorkshop,
            GameAdapterModPlayerDownloads.GameDownloadsOnJoin
                => provider is GameAdapterModSourceProviderKind.SteamWorkshop
                    or GameAdapterModSourceProviderKind.CurseForge,
            _ => true
        };
        if (!fits)
        {
            throw new InvalidDataException(
                "How players get mods does not fit the mod source: a client pack is Modrinth only, subscribing first is Steam Workshop only.");
        }
        // The comparison of two bools demands that ClientPack and a loader version appear together
        // or not at all.
        if ((mods.PlayerDownloads == GameAdapterModPlayerDownloads.ClientPack) != (mods.Source.LoaderVersion is not null))
        {
            throw new InvalidDataException(
                "A client pack needs the exact loader version players install, and only a client pack declares one.");
        }
        if (mods.Source.LoaderVersion is { } loaderVersion && !IsModGameVersion(loaderVersion))
        {
            throw new InvalidDataException("The loader version is not a bounded version tag.");
        }
        // A null dependency key means no client pack mapping exists for this loader.
        if (mods.PlayerDownloads == GameAdapterModPlayerDownloads.ClientPack
            && ModrinthClientPackDependencyKey(mods.Source.Loader) is null)
        {
            throw new InvalidDataException("Peldedex cannot make a client pack for this loader.");
        }
    }

    /// <summary>
    /// With install folders allowed and a value outside the profile Data folder, the value must
    /// start with the install directory plus "/" and contain no {profile-id}. Every other case,
    /// including a null value, goes to RequireProfileDataPath.
    /// </summary>
    private static void RequireModTargetPath(
        GameAdapterPackageV2Manifest manifest, string value, string description, bool allowInstallFolder)
    {
        if (allowInstallFolder && value is not null
            && !value.StartsWith("Data/Servers/{profile-id}/", StringComparison.Ordinal))
        {
            RequirePathTemplate(value, description);
            var installDirectory = manifest.Distribution.InstallDirectoryRelativePath;
            if (string.IsNullOrEmpty(installDirectory) || !value.StartsWith(installDirectory + "/", StringComparison.Ordinal)
                || value.Contains("{profile-id}", StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    $"The {description} must be inside the server's own Data folder or its install folder.");
            }
            return;
        }
        RequireProfileDataPath(value, description);
    }

    // The path must lie below the server's own Data folder and name no other server.
    private static void RequireProfileDataPath(string value, string description)
    {
        RequirePathTemplate(value, description);
        const string prefix = "Data/Servers/{profile-id}/";
        // The bare prefix is refused because its length equals the prefix length, and so is a
        // second {profile-id} after it. For example, "Data/Servers/{profile-id}/mods" passes.
        if (!value.StartsWith(prefix, StringComparison.Ordinal) || value.Length == prefix.Length
            || value.IndexOf("{profile-id}", prefix.Length, StringComparison.Ordinal) >= 0)
        {
            throw new InvalidDataException($"The {description} must be inside the server's own Data folder.");
        }
    }

    // Equal, or one the other's parent folder, ignoring case.
    private static bool PathsOverlap(string left, string right)
        => string.Equals(left, right, StringComparison.OrdinalIgnoreCase)
           || left.StartsWith(right + "/", StringComparison.OrdinalIgnoreCase)
           || right.StartsWith(left + "/", StringComparison.OrdinalIgnoreCase);

    // A bounded version token only.
    internal static bool IsModGameVersion(string value)
        => !string.IsNullOrEmpty(value) && value.Length <= 32
           && char.IsAsciiLetterOrDigit(value[0])
           && char.IsAsciiLetterOrDigit(value[^1])
           && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '.' or '_' or '+' or '-');

    /// <summary>
    /// Any MaximumInstances value other than 1 is gated, including 0.
    /// </summary>
    private static void ValidateMultipleServers(GameAdapterPackageV2Manifest manifest, Version minimum)
    {
        if (manifest.Presentation.MaximumInstances != 1 && minimum < MultipleServersMinimumPeldedexVersion)
        {
            throw new InvalidDataException(
                $"More than one server per package requires Peldedex {MultipleServersMinimumPeldedexVersion} or newer.");
        }
    }

    private static void ValidateNativeFileOutput(GameAdapterPackageV2Manifest manifest, Version minimum)
    {
        var output = manifest.Process?.NativeFileOutput;
        if (output is null)
        {
            return;
        }
        // True means unacceptable: host below 0.9.110, or a stop kind other than KillProcessTree
        // or StdinCommandSaveExit unless it is HttpPostSaveExit on a host at least
        // HttpStopWithSaveMinimumHost. A nonzero launcher handoff timeout or any OutputCapture
        // also counts.
        var launcher = minimum < new Version(0, 9, 110)
            || manifest.Process.StopKind
                    is not (GameAdapterStopKind.KillProcessTree or GameAdapterStopKind.StdinCommandSaveExit)
                && (manifest.Process.StopKind != GameAdapterStopKind.HttpPostSaveExit
                    || minimum < HttpStopWithSaveMinimumHost)
            || manifest.Process.LauncherHandoffTimeoutSeconds != 0 || manifest.Process.OutputCapture is not null;
        // The retained file count must be at least 1 and within the upper bound.
        if (launcher || output.RetainedFileCount is < 1 or > MinimumConsoleQueryIntervalSeconds)
        {
            throw new InvalidDataException(
                "Native file output requires host 0.9.110, direct ordinary KillProcessTree (or host 0.9.185 StdinCommandSaveExit) launch, bounded retention and no pipe capture.");
        }
        ValidateNativeOutputPath(output.OutputRelativePath);
        ValidateNativeOutputPath(output.ErrorRelativePath);
        var root = manifest.Presentation.PrimaryLogRelativePath;
        // True when any InstallFile probe reads a file other than the native output file.
        var unsources = manifest.Probes.Any(probe =>
            probe.SourceKind == GameAdapterProbeSourceKind.InstallFile &&
            probe.SourceRelativePath != output.OutputRelativePath);
        // Output and error must differ ignoring case, and the primary log must equal the output
        // path (an ordinal comparison). Because of "== true", a null SettingsDocuments passes the
        // overwrite test.
        if (output.OutputRelativePath.Equals(output.ErrorRelativePath, StringComparison.OrdinalIgnoreCase)
            || root != output.OutputRelativePath || unsources
            || manifest.SettingsDocuments?.Any(document => document is not null
                && (document.RelativePath.Equals(output.OutputRelativePath, StringComparison.OrdinalIgnoreCase)
                    || document.RelativePath.Equals(output.ErrorRelativePath, StringComparison.OrdinalIgnoreCase))) == true)
        {
            throw new InvalidDataException(
                "Native output and error files must be distinct, match the display/probe source and not overwrite settings.");
        }
    }
}
