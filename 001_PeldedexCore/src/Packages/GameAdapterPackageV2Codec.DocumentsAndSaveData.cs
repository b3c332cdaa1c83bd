/*
 * Checks the player, capability, settings-document, save-data, transfer-safety and firewall
 * sections of a game-adapter package declaration and throws InvalidDataException at the first rule
 * that is broken. Each method takes its section along with id-keyed dictionaries of the declared
 * settings, probes and ports. It checks counts, enum values, uniqueness and cross-references
 * between those sections, and it gates newer features on the `minimum` host Version.
 * ValidateCapabilityBindings looks up the join-metadata probe with the dictionary indexer, so it
 * relies on that reference having already been resolved, as ValidatePlayers does. No method
 * returns a value: a normal return means the section was accepted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Peldedex.Core;

namespace Peldedex.Core.Packages;

public static partial class GameAdapterPackageV2Codec
{
    /// <summary>
    /// Checks the player-evidence declaration against the declared probes and settings. Every
    /// optional probe reference that is non-null must resolve in `probes` and have the right source
    /// or result kind. An unknown id is rejected the same way as a wrong kind.
    /// </summary>
    private static void ValidatePlayers(
        GameAdapterPlayerDefinition value,
        IReadOnlyDictionary<string, GameAdapterProbeDefinition> probes,
        IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings)
    {
        if (value is null)
        {
            throw new InvalidDataException("The player declaration is absent.");
        }

        // The join and leave probe lists must both be present, even when empty, and may hold at
        // most eight ids each.
        if (value.JoinProbeIds is null
            || value.JoinProbeIds.Count > 8
            || value.LeaveProbeIds is null
            || value.LeaveProbeIds.Count > 8)
        {
            throw new InvalidDataException("The player probe count is invalid.");
        }
        // Enum.IsDefined rejects numeric values that were cast into the enum but match no named
        // provider.
        if (!Enum.IsDefined(value.Provider))
        {
            throw new InvalidDataException("The player-evidence provider is unsupported.");
        }
        // A probe-set provider takes its evidence from the generic probe lists, so it may not also
        // name an activity log. Provider kinds other than the two handled here pass this block
        // without any provider-specific check.
        if (value.Provider == GameAdapterPlayerProviderKind.ProbeSet)
        {
            if (value.ActivityLogProbeId is not null)
            {
                throw new InvalidDataException(
                    "The probe-set player provider cannot reference an activity log.");
            }
        }
        else if (value.Provider == GameAdapterPlayerProviderKind.WindRoseSessionLog)
        {
            // The session-log provider needs exactly one log probe. That probe must be a
            // security-bounded log limited to the current run. Because the log is the only source
            // of evidence, a current-players probe or any join or leave probe is rejected; even
            // one join id fails the `Count != 0` test.
            if (value.ActivityLogProbeId is null
                || !probes.TryGetValue(
                    value.ActivityLogProbeId,
                    out GameAdapterProbeDefinition activityLog)
                || activityLog.SourceKind != GameAdapterProbeSourceKind.SecurityBoundedLog
                || !activityLog.CurrentRunOnly
                || value.CurrentPlayersProbeId is not null
                || value.JoinProbeIds.Count != 0
                || value.LeaveProbeIds.Count != 0)
            {
                throw new InvalidDataException(
                    "The WindRose session player provider requires one current-run log probe and no generic player probes.");
            }
        }

        // A current-players probe may be Steam A2S, official A2S metadata, either security-bounded
        // counter-log kind, or GameSpy4. A GameSpy4 probe must also report NumPlayers; a GameSpy4
        // probe with any other result is rejected.
        if (value.CurrentPlayersProbeId is not null
            && (!probes.TryGetValue(value.CurrentPlayersProbeId, out GameAdapterProbeDefinition currentPlayers)
                || (currentPlayers.SourceKind != GameAdapterProbeSourceKind.SteamA2s
                    && currentPlayers.SourceKind is
                        not GameAdapterProbeSourceKind.OfficialA2sMetadata
                        and not GameAdapterProbeSourceKind.SecurityBoundedCounterLog
                        and not GameAdapterProbeSourceKind.SecurityBoundedCounterLogSet
                        and not GameAdapterProbeSourceKind.GameSpy4)
                || (currentPlayers.SourceKind == GameAdapterProbeSourceKind.GameSpy4
                    && currentPlayers.Result != GameAdapterProbeResultKind.NumPlayers)))
        {
            throw new InvalidDataException(
                "Current-player discovery must reference a Steam A2S probe.");
        }

        // Each join id must resolve to a probe whose result is PlayerJoin, and the next call
        // applies the same rule with PlayerLeave. The limit of eight was already enforced above.
        ValidateProbeReferences(value.JoinProbeIds, probes, [GameAdapterProbeResultKind.PlayerJoin]);
        ValidateProbeReferences(value.LeaveProbeIds, probes, [GameAdapterProbeResultKind.PlayerLeave]);
        // The maximum-player setting is optional, but when it is named it must exist and be an
        // Integer setting.
        if (value.MaximumPlayersSettingId is not null
            && (!settings.TryGetValue(value.MaximumPlayersSettingId, out GameAdapterSettingDefinition maximumSetting)
                || maximumSetting.Kind != GameAdapterSettingKind.Integer))
        {
            throw new InvalidDataException("The maximum-player setting reference is invalid.");
        }

        // Join metadata can come only from a probe that yields a GameId or a JoinCode.
        if (value.JoinMetadataProbeId is not null
            && (!probes.TryGetValue(value.JoinMetadataProbeId, out GameAdapterProbeDefinition joinMetadataProbe)
                || joinMetadataProbe.Result is not GameAdapterProbeResultKind.GameId
                and not GameAdapterProbeResultKind.JoinCode))
        {
            throw new InvalidDataException("The join-metadata probe reference is invalid.");
        }
        // When a connection identifier kind is set, it needs a metadata probe whose result fits
        // it. GameId needs a GameId probe, and InviteCode or DirectAddress need a JoinCode probe.
        // For example, InviteCode paired with a GameId probe is rejected. Any other defined kind
        // only needs the probe to exist.
        if (value.ConnectionIdentifierKind is { } kind
            && (!Enum.IsDefined(kind)
                || value.JoinMetadataProbeId is null
                || !probes.TryGetValue(value.JoinMetadataProbeId, out GameAdapterProbeDefinition connectionProbe)
                || (kind == GameAdapterConnectionIdentifierKind.GameId
                    && connectionProbe.Result != GameAdapterProbeResultKind.GameId)
                || ((kind == GameAdapterConnectionIdentifierKind.InviteCode
                     || kind == GameAdapterConnectionIdentifierKind.DirectAddress)
                    && connectionProbe.Result != GameAdapterProbeResultKind.JoinCode)))
        {
            throw new InvalidDataException(
                "The connection identifier kind does not match its metadata probe.");
        }
        // The world-name probe, when named, must produce the WorldName result.
        if (value.WorldNameProbeId is not null
            && (!probes.TryGetValue(value.WorldNameProbeId, out GameAdapterProbeDefinition worldNameProbe)
                || worldNameProbe.Result != GameAdapterProbeResultKind.WorldName))
        {
            throw new InvalidDataException("The world-name probe reference is invalid.");
        }

        GameAdapterWorldPresentationDefinition presentation = value.WorldPresentation;
        // World presentation needs a world name source, either a probe or a setting id. Its label
        // is limited to 32 characters. It may have at most 32 value labels, each value and label
        // limited to 128 characters, and the values must be unique under ordinal comparison. Two
        // entries "a" and "A" count as distinct, but two entries "a" are rejected.
        if (presentation is not null
            && ((value.WorldNameProbeId is null && value.WorldNameSettingId is null)
                || !IsBoundedScalar(presentation.Label, 32, false)
                || presentation.ValueLabels is null
                || presentation.ValueLabels.Count > 32
                || presentation.ValueLabels.Any(item =>
                    item is null
                    || !IsBoundedScalar(item.Value, 128, false)
                    || !IsBoundedScalar(item.Label, 128, false))
                || presentation.ValueLabels.Select(item => item.Value).Distinct(StringComparer.Ordinal).Count()
                    != presentation.ValueLabels.Count))
        {
            throw new InvalidDataException(
                "The world presentation requires a world probe and unique bounded value labels.");
        }
    }

    /// <summary>
    /// Makes capability flags agree with what the player and settings declarations can actually
    /// provide.
    /// </summary>
    private static void ValidateCapabilityBindings(
        GameAdapterCapabilityDefinition capabilities,
        GameAdapterPlayerDefinition players,
        IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings,
        IReadOnlyDictionary<string, GameAdapterProbeDefinition> probes)
    {
        // Starting with a transient password only makes sense if at least one setting has the
        // Password kind. Any password setting satisfies this rule.
        if (capabilities.RequiresTransientPasswordOnStart
            && !settings.Values.Any(setting => setting.Kind == GameAdapterSettingKind.Password))
        {
            throw new InvalidDataException(
                "Transient-password startup requires a declared password setting.");
        }

        // The direct indexer throws KeyNotFoundException for an unknown id, so this line depends
        // on the join-metadata id having been resolved earlier.
        GameAdapterProbeDefinition metadataProbe = players.JoinMetadataProbeId is null ? null : probes[players.JoinMetadataProbeId];
        // Invite metadata exists when the identifier kind is explicitly InviteCode, or when no
        // kind is set and the metadata probe yields a JoinCode. With DirectAddress and a JoinCode
        // probe, this is false.
        bool inviteMetadata = players.ConnectionIdentifierKind == GameAdapterConnectionIdentifierKind.InviteCode
            || (players.ConnectionIdentifierKind is null && metadataProbe?.Result is GameAdapterProbeResultKind.JoinCode);
        // The rule works in both directions. Claiming invite-code support without invite metadata
        // is rejected, and so is having invite metadata without claiming support.
        if (capabilities.SupportsInviteCode != inviteMetadata)
        {
            throw new InvalidDataException(
                "Invite-code capability must exactly match a join-code metadata probe.");
        }
    }

    /// <summary>
    /// Validates up to eight settings documents. It checks ids, paths, document kind, write mode
    /// and version gates, then checks every mapping's destination and value source against the
    /// declared settings and ports, and finally checks the document's initial JSON.
    /// </summary>
    private static void ValidateSettingsDocuments(
        IReadOnlyList<GameAdapterSettingsDocumentDefinition> values,
        GameAdapterDistributionDefinition distribution,
        GameAdapterProcessDefinition process,
        IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings,
        IReadOnlyDictionary<string, GameAdapterPortDefinition> ports,
        Version minimum)
    {
        if (values is null || values.Count > 8)
        {
            throw new InvalidDataException("The settings-document count is invalid.");
        }
        // Ids are unique under case-sensitive comparison, while paths are unique ignoring case.
        // For example, "Config/a.ini" and "config/A.ini" collide.
        HashSet<string> ids = new(StringComparer.Ordinal);
        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
        foreach (GameAdapterSettingsDocumentDefinition document in values)
        {
            // Role-credential documents may have zero mappings. Every other kind needs between one
            // and 32.
            if (document is null
                || !IsIdentifier(document.Id, 64)
                || !ids.Add(document.Id)
                || document.Mappings is null
                || document.Mappings.Count > 32
                || (document.Kind != GameAdapterSettingsDocumentKind.RoleCredentials
                    && document.Mappings.Count < 1)
                || !Enum.IsDefined(document.Kind)
                || !Enum.IsDefined(document.WriteMode))
            {
                throw new InvalidDataException("A settings-document ID or mapping count is invalid.");
            }
            RequireApprovedDataPath(
                document.RelativePath,
                distribution,
                "settings document",
                false);
            // The path is added to the set only after RequireApprovedDataPath has accepted it. A
            // write mode that runs the game's native first run needs the process to declare
            // first-run evidence.
            if (!paths.Add(document.RelativePath)
                || (document.WriteMode == GameAdapterSettingsWriteMode.NativeFirstRunThenPreserveUnknown
                    && process.FirstRun is null))
            {
                throw new InvalidDataException(
                    "A settings document path is duplicated or lacks first-run evidence.");
            }
            // A role-credential document carries only its role credentials. It may have no
            // mappings, container or initial JSON, and it must use ExistingOnly. It skips all of
            // the mapping and initial-JSON checks below.
            if (document.Kind == GameAdapterSettingsDocumentKind.RoleCredentials)
            {
                if (document.RoleCredentials is null
                    || document.Mappings.Count != 0
                    || document.Container is not null
                    || document.WriteMode != GameAdapterSettingsWriteMode.ExistingOnly
                    || document.InitialJson is not null)
                {
                    throw InvalidRoles();
                }
            }
            else if (document.RoleCredentials is not null
                     || document.WriteMode == GameAdapterSettingsWriteMode.ExistingOnly)
            {
                throw InvalidRoles();
            }
            else
            {
            // Uses `mapping?.` because null mappings are only rejected later in the loop. Version
            // comparison is by component, so a minimum of 0.9.89 fails and 0.9.90 passes.
            if ((document.Kind == GameAdapterSettingsDocumentKind.FlatKeyValue
                 || document.Mappings.Any(mapping =>
                     mapping?.SourceKind is GameAdapterDocumentValueSourceKind.Port
                         or GameAdapterDocumentValueSourceKind.RootRelativePath))
                && minimum < new Version(0, 9, 90))
            {
                throw new InvalidDataException(
                    "Flat key/value documents and path/port mappings require Peldedex 0.9.90 or newer.");
            }
            // Each structured kind has its own helper that receives the version floor. LineList
            // gets no container check here.
            if (document.Kind == GameAdapterSettingsDocumentKind.FlatKeyValue)
            {
                if (document.Container is not null)
                {
                    throw new InvalidDataException(
                        "A flat key/value document cannot declare a container.");
                }
            }
            else if (document.Kind == GameAdapterSettingsDocumentKind.CommandLines)
            {
                ValidateCommandLinesDocument(document, minimum);
            }
            else if (document.Kind == GameAdapterSettingsDocumentKind.SeedFile)
            {
                ValidateSeedFileDocument(document, minimum);
            }
            else if (document.Kind == GameAdapterSettingsDocumentKind.Xml)
            {
                ValidateXmlDocument(document, minimum);
            }
            else if (document.Kind == GameAdapterSettingsDocumentKind.Yaml)
            {
                ValidateYamlDocument(document, minimum);
            }
            else if (document.Kind == GameAdapterSettingsDocumentKind.BraceBlocks)
            {
                ValidateBraceBlocksDocument(document, minimum);
            }
            else if (document.Kind != GameAdapterSettingsDocumentKind.LineList)
            {
                // A JSON container is optional but must be a valid JSON pointer when present. Any
                // remaining kind has its container checked as an INI section name of at most 128
                // characters.
                if (document.Kind == GameAdapterSettingsDocumentKind.Json)
                {
                    if (document.Container is not null)
                    {
                        ValidateJsonPointer(document.Container, "JSON settings container");
                    }
                }
                else
                {
                    RequireBoundedScalar(document.Container, 128, "INI settings section", false);
                }
            }
            // These three helpers run over the whole document before the loop below checks each
            // mapping.
            ValidateExistingObjectSelections(document, minimum);
            ValidateIniMappingSections(document, minimum);
            ValidateStructFieldMappings(document, minimum);
            // Target keys are compared ignoring case for flat key/value and command-line
            // documents, and exactly for every other kind.
            HashSet<string> targets = new(
                document.Kind == GameAdapterSettingsDocumentKind.FlatKeyValue
                    || document.Kind == GameAdapterSettingsDocumentKind.CommandLines
                    ? StringComparer.OrdinalIgnoreCase
                    : StringComparer.Ordinal);
            foreach (GameAdapterSettingsMapping mapping in document.Mappings)
            {
                // The duplicate-target test is skipped for line lists and for mappings that use
                // ExistingObject or StructField. The short-circuit means those mappings never
                // reach targets.Add.
                if (mapping is null
                    || (document.Kind != GameAdapterSettingsDocumentKind.LineList
                        && mapping.ExistingObject is null
                        && mapping.StructField is null
                        && !targets.Add(IniTargetKey(document, mapping)))
                    || !Enum.IsDefined(mapping.ValueKind))
                {
                    throw new InvalidDataException(
                        "A settings mapping is invalid or duplicated.");
                }
                // Destinations are checked in this loop only for flat key/value, JSON and the
                // remaining INI-style kinds. The other listed kinds have no destination check
                // here.
                if (document.Kind == GameAdapterSettingsDocumentKind.FlatKeyValue)
                {
                    if (!GameAdapterFlatKeyValueSyntax.IsKey(mapping.Destination))
                    {
                        throw new InvalidDataException(
                            "A flat key/value mapping has an invalid key.");
                    }
                }
                else if (document.Kind is not GameAdapterSettingsDocumentKind.LineList
                         and not GameAdapterSettingsDocumentKind.CommandLines
                         and not GameAdapterSettingsDocumentKind.SeedFile
                         and not GameAdapterSettingsDocumentKind.Xml
                         and not GameAdapterSettingsDocumentKind.Yaml
                         and not GameAdapterSettingsDocumentKind.BraceBlocks)
                {
                    if (document.Kind == GameAdapterSettingsDocumentKind.Json)
                    {
                        ValidateJsonPointer(mapping.Destination, "JSON settings destination");
                    }
                    else
                    {
                        RequireBoundedScalar(mapping.Destination, 128, "INI settings key", false);
                    }
                }
                // A Setting source must exist. If the output is Integer, the setting must be
                // Integer, and if the output is Boolean, the setting must be Boolean. Other output
                // kinds accept any setting kind, so a String output may come from an Integer
                // setting.
                if (mapping.SourceKind == GameAdapterDocumentValueSourceKind.Setting)
                {
                    if (!settings.TryGetValue(mapping.SourceValue, out GameAdapterSettingDefinition source)
                        || (mapping.ValueKind == GameAdapterDocumentValueKind.Integer
                            && source.Kind != GameAdapterSettingKind.Integer)
                        || (mapping.ValueKind == GameAdapterDocumentValueKind.Boolean
                            && source.Kind != GameAdapterSettingKind.Boolean))
                    {
                        throw new InvalidDataException(
                            "A settings mapping has an incompatible setting source.");
                    }
                }
                else if (mapping.SourceKind
                         == GameAdapterDocumentValueSourceKind.SettingIsNonEmpty)
                {
                    // This source turns a text or password setting into a Boolean that says
                    // whether it has a value. Any other setting kind or output kind is rejected.
                    if (mapping.ValueKind != GameAdapterDocumentValueKind.Boolean
                        || !settings.TryGetValue(
                            mapping.SourceValue,
                            out GameAdapterSettingDefinition nonEmptySource)
                        || nonEmptySource.Kind is not GameAdapterSettingKind.Text
                            and not GameAdapterSettingKind.Password)
                    {
                        throw new InvalidDataException(
                            "A nonempty-setting mapping must produce a Boolean from text/password input.");
                    }
                }
                else if (mapping.SourceKind
                         == GameAdapterDocumentValueSourceKind.BooleanSettingChoice)
                {
                    // Both output literals must be present and must parse as the mapping's value
                    // kind. For an Integer output, "1" and "0" pass, but "yes" does not.
                    if (!settings.TryGetValue(
                            mapping.SourceValue,
                            out GameAdapterSettingDefinition choiceSource)
                        || choiceSource.Kind != GameAdapterSettingKind.Boolean
                        || mapping.TrueValue is null
                        || mapping.FalseValue is null)
                    {
                        throw new InvalidDataException(
                            "A Boolean-choice mapping requires one Boolean setting and two output values.");
                    }
                    ValidateDocumentLiteral(mapping.TrueValue, mapping.ValueKind);
                    ValidateDocumentLiteral(mapping.FalseValue, mapping.ValueKind);
                }
                else if (mapping.SourceKind == GameAdapterDocumentValueSourceKind.RootRelativePath)
                {
                    // The mapped path must be a String output and must pass the same approved data
                    // path rule as the document path.
                    if (mapping.ValueKind != GameAdapterDocumentValueKind.String)
                    {
                        throw new InvalidDataException(
                            "A root-relative document mapping must produce a String.");
                    }
                    RequireApprovedDataPath(
                        mapping.SourceValue,
                        distribution,
                        "settings path mapping",
                        false);
                }
                else if (mapping.SourceKind == GameAdapterDocumentValueSourceKind.Port)
                {
                    // Only a declared port with no `When` condition can be written into a
                    // document. A conditional port could be inactive while the document still
                    // refers to it.
                    if (mapping.ValueKind != GameAdapterDocumentValueKind.Integer
                        || !ports.TryGetValue(
                            mapping.SourceValue,
                            out GameAdapterPortDefinition mappedPort)
                        || mappedPort.When is not null)
                    {
                        throw new InvalidDataException(
                            "A document port mapping requires one unconditional declared port and Integer output.");
                    }
                }
                else if (mapping.SourceKind == GameAdapterDocumentValueSourceKind.Literal)
                {
                    // A literal source is checked against the declared value kind by
                    // ValidateDocumentLiteral.
                    ValidateDocumentLiteral(mapping.SourceValue, mapping.ValueKind);
                }
                else if (mapping.SourceKind == GameAdapterDocumentValueSourceKind.ModIdList)
                {
                    // SourceValue must be exactly "enabled". The version floor is
                    // ModSelectorMinimumPeldedexVersion.
                    if (minimum < ModSelectorMinimumPeldedexVersion
                        || mapping.ValueKind != GameAdapterDocumentValueKind.String
                        || mapping.SourceValue != "enabled")
                    {
                        throw new InvalidDataException(
                            "A mod list mapping requires Peldedex 0.9.220, SourceValue enabled and String output.");
                    }
                }
                else if (mapping.SourceKind == GameAdapterDocumentValueSourceKind.PublicIpv4)
                {
                    // The public-address source needs a minimum host of 0.9.207, a String output
                    // and the exact SourceValue "ipv4".
                    if (minimum < new Version(0, 9, 207)
                        || mapping.ValueKind != GameAdapterDocumentValueKind.String
                        || mapping.SourceValue != "ipv4")
                    {
                        throw new InvalidDataException(
                            "A public-address mapping requires Peldedex 0.9.207, SourceValue ipv4 and String output.");
                    }
                }
                else
                {
                    throw new InvalidDataException("A settings mapping value source is unsupported.");
                }
                // Runs after the source-specific checks, so a Literal or Setting mapping that also
                // sets TrueValue or FalseValue is still rejected here.
                if (mapping.SourceKind != GameAdapterDocumentValueSourceKind.BooleanSettingChoice
                    && (mapping.TrueValue is not null || mapping.FalseValue is not null))
                {
                    throw new InvalidDataException(
                        "Only a Boolean-choice mapping may declare true/false output values.");
                }
            }

            // Runs once per non-role document, after all of its mappings have passed.
            ValidateInitialJson(document, minimum);
            }
        }
    }

    /// <summary>
    /// Requires the single canonical spelling of a literal for its value kind, so that one value
    /// cannot be written in more than one form.
    /// </summary>
    private static void ValidateDocumentLiteral(
        string value,
        GameAdapterDocumentValueKind kind)
    {
        if (kind == GameAdapterDocumentValueKind.Integer)
        {
            // Parses with a leading sign allowed, then requires the invariant-culture text to
            // round-trip exactly. "42" and "-7" pass. "007" becomes "7", "+5" becomes "5" and "-0"
            // becomes "0", so all three fail, and so does any value with spaces or outside the int
            // range.
            if (!int.TryParse(
                value,
                NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture,
                out int parsed)
                || !string.Equals(
                    parsed.ToString(CultureInfo.InvariantCulture),
                    value,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException(
                    "A settings-document integer literal is not canonical.");
            }
        }
        else if (kind == GameAdapterDocumentValueKind.Boolean)
        {
            // Only the exact lowercase words pass. "True" and "1" are rejected.
            if (value is not "true" and not "false")
            {
                throw new InvalidDataException(
                    "A settings-document Boolean literal is not canonical.");
            }
        }
        else
        {
            // Any other value kind is treated as a string literal, whose length is limited by
            // MaximumInitialJsonCharacters.
            RequireBoundedScalar(
                value,
                MaximumInitialJsonCharacters,
                "settings-document string literal",
                true);
        }
    }

    /// <summary>
    /// Checks the save-data declaration against the capability flags, then checks each root's id,
    /// path, globs, import subdirectory binding and version gates.
    /// </summary>
    private static void ValidateSaveData(
        GameAdapterSaveDefinition value,
        GameAdapterDistributionDefinition distribution,
        GameAdapterCapabilityDefinition capabilities,
        Version minimum,
        GameAdapterPackageV2Manifest manifest)
    {
        if (value is null)
        {
            throw new InvalidDataException("The save-data declaration is absent.");
        }

        // Backup and restore must both equal SupportsBackupRestore, and import must equal
        // SupportsWorldImport. If any of the three is enabled, at least one root is needed, with
        // at most eight roots in total.
        if (value.Roots is null
            || value.Roots.Count > 8
            || value.SupportsBackup != capabilities.SupportsBackupRestore
            || value.SupportsRestore != capabilities.SupportsBackupRestore
            || value.SupportsImport != capabilities.SupportsWorldImport
            || ((value.SupportsBackup || value.SupportsRestore || value.SupportsImport)
                && value.Roots.Count == 0))
        {
            throw new InvalidDataException(
                "The save-data declaration conflicts with package capabilities.");
        }
        // As for settings documents, ids are unique by case-sensitive comparison and paths are
        // unique ignoring case. The path is added before RequireApprovedDataPath checks it.
        HashSet<string> ids = new(StringComparer.Ordinal);
        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
        foreach (GameAdapterSaveRootDefinition root in value.Roots)
        {
            if (root is null
                || !IsIdentifier(root.Id, 64)
                || !ids.Add(root.Id)
                || !paths.Add(root.RelativePath)
                || root.IncludeGlobs is null
                || root.IncludeGlobs.Count > 32
                || root.ExcludeGlobs is null
                || root.ExcludeGlobs.Count > 32)
            {
                throw new InvalidDataException("A save-data root is invalid or duplicated.");
            }
            RequireDisplayText(
                root.DisplayName,
                80,
                "save-data root display name");
            RequireApprovedDataPath(
                root.RelativePath,
                distribution,
                "save-data root",
                false);
            if (root.ImportSubdirectorySettingId is { } importSetting)
            {
                // SingleOrDefault returns null when no setting has this id. It throws
                // InvalidOperationException if two settings share the id.
                GameAdapterSettingDefinition setting = manifest.Settings.SingleOrDefault(item => item.Id == importSetting);
                if (minimum < new Version(0, 9, 120)
                    || root.Provider != GameAdapterSaveDataProviderKind.PortableDirectory
                    || !value.SupportsImport
                    || setting is null
                    || !setting.Required
                    || setting.Kind != GameAdapterSettingKind.Text
                    || setting.CharacterPolicy != GameAdapterCharacterPolicy.SingleDirectoryAscii
                    || root.IncludeGlobs.Count != 1
                    || root.IncludeGlobs[0] != "**/*"
                    || root.ExcludeGlobs.Count != 0
                    || !manifest.Launch.Arguments.Any(argument =>
                        argument.Kind == GameAdapterValueKind.Setting
                        && argument.Value == importSetting)
                    && !manifest.SettingsDocuments.Any(document =>
                        document.Mappings.Any(mapping =>
                            mapping.SourceKind == GameAdapterDocumentValueSourceKind.Setting
                            && mapping.SourceValue == importSetting)))
                {
                    throw new InvalidDataException(
                        "A selected import subdirectory requires host120, enabled portable import and one required single-directory text setting bound in the signed launch or native settings.");
                }
                // The setting is known to be non-null here, because the previous check threw
                // otherwise. Automatic selection needs at least 0.9.121 with a Literal default. A
                // RandomName default needs at least 0.9.123. For example, a RandomName default
                // with a minimum of 0.9.122 is rejected.
                if (root.SelectImportedSubdirectory
                    && (minimum < new Version(0, 9, 121)
                        || setting.DefaultKind != GameAdapterDefaultValueKind.Literal
                           && (minimum < new Version(0, 9, 123)
                               || setting.DefaultKind != GameAdapterDefaultValueKind.RandomName)))
                {
                    throw new InvalidDataException(
                        "Automatic imported-folder selection requires host121 with a literal folder default, or host123 with a bounded random-name folder default.");
                }
            }
            else if (root.SelectImportedSubdirectory)
            {
                throw new InvalidDataException(
                    "Automatic imported-folder selection needs its signed import setting binding.");
            }
            // Portable roots under the per-profile data prefix skip this extra declaration check.
            // Any other portable root is passed to PortableInstallSaveRootAuthority, along with
            // the whole manifest.
            if (root.Provider == GameAdapterSaveDataProviderKind.PortableDirectory
                && !root.RelativePath.StartsWith(
                    "Data/Servers/{profile-id}/",
                    StringComparison.Ordinal))
            {
                Peldedex.Core.Backup.PortableInstallSaveRootAuthority.ValidateDeclaration(
                    manifest,
                    root);
            }
            if (root.IncludeGlobs.Concat(root.ExcludeGlobs).Contains(
                    "**/*",
                    StringComparer.Ordinal)
                && (root.Provider != GameAdapterSaveDataProviderKind.PortableDirectory
                    || minimum < new Version(0, 9, 119)))
            {
                throw new InvalidDataException(
                    "Recursive whole-root save selection requires PortableDirectory and Peldedex 0.9.119 or newer.");
            }
            // Portable roots need at least one include glob, and other providers may declare no
            // globs at all. Every pattern must pass IsSafeGlob, and neither list may repeat a
            // pattern.
            if ((root.Provider == GameAdapterSaveDataProviderKind.PortableDirectory
                 && root.IncludeGlobs.Count == 0)
                || (root.Provider != GameAdapterSaveDataProviderKind.PortableDirectory
                    && (root.IncludeGlobs.Count != 0
                        || root.ExcludeGlobs.Count != 0))
                || root.IncludeGlobs.Concat(root.ExcludeGlobs).Any(pattern => !IsSafeGlob(pattern))
                || root.IncludeGlobs.Distinct(StringComparer.Ordinal).Count()
                    != root.IncludeGlobs.Count
                || root.ExcludeGlobs.Distinct(StringComparer.Ordinal).Count()
                    != root.ExcludeGlobs.Count)
            {
                throw new InvalidDataException("A save-data glob is unsafe or duplicated.");
            }

            // Required files apply only to portable roots with a minimum of at least 0.9.108.
            // Their contents are then checked by the backup store.
            if (root.RequiredFiles is not null)
            {
                if (minimum < new Version(0, 9, 108)
                    || root.Provider != GameAdapterSaveDataProviderKind.PortableDirectory)
                {
                    throw new InvalidDataException(
                        "Required save members require a portable-directory root and Peldedex 0.9.108 or newer.");
                }
                Peldedex.Core.Backup.PortableDirectorySaveBackupStore.ValidateRequiredFilesDeclaration(root);
            }
        }
    }

    /// <summary>
    /// Accepts an absent or disabled declaration as long as it carries no values. Otherwise it
    /// allows only the Icarus lobby-and-save provider, and only for the package whose id is exactly
    /// "icarus".
    /// </summary>
    private static void ValidateSatelliteTransferSafety(
        GameAdapterSatelliteTransferSafetyDefinition value,
        string packageId,
        GameAdapterDistributionDefinition distribution)
    {
        if (value is null || value.Provider == GameAdapterSatelliteTransferSafetyProviderKind.Disabled)
        {
            // A disabled declaration with a nonzero delay or any path is rejected rather than
            // ignored.
            if (value is not null
                && (value.LobbyLogRelativePath is not null
                    || value.SaveDataRelativePath is not null
                    || value.EmptyServerDelaySeconds != 0))
            {
                throw new InvalidDataException(
                    "A disabled Satellite safety declaration must not carry values.");
            }
            return;
        }
        // The delay must be between 1 and 60 seconds inclusive, so 0 and 61 both fail. Both paths
        // are required.
        if (value.Provider != GameAdapterSatelliteTransferSafetyProviderKind.IcarusLobbyAndSaveSet
            || !string.Equals(packageId, "icarus", StringComparison.Ordinal)
            || value.LobbyLogRelativePath is null
            || value.SaveDataRelativePath is null
            || value.EmptyServerDelaySeconds is < 1 or > 60)
        {
            throw new InvalidDataException(
                "The Satellite transfer-safety declaration is unsupported.");
        }
        // The lobby log and the save data are both checked as approved data paths, but the last
        // argument differs: true for the log and false for the save data.
        RequireApprovedDataPath(
            value.LobbyLogRelativePath,
            distribution,
            "Satellite lobby log",
            true);
        RequireApprovedDataPath(
            value.SaveDataRelativePath,
            distribution,
            "Satellite save data",
            false);
    }
    /// <summary>
    /// Checks firewall endpoints against the capability flags and the declared ports and settings.
    /// It covers ids, port offsets, network profiles, the executable path, activation conditions
    /// and external probe kinds.
    /// </summary>
    private static void ValidateFirewall(
        IReadOnlyList<GameAdapterFirewallDefinition> values,
        GameAdapterDistributionDefinition distribution,
        GameAdapterCapabilityDefinition capabilities,
        IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings,
        IReadOnlyDictionary<string, GameAdapterPortDefinition> ports)
    {
        // Endpoints must exist exactly when Windows Firewall support is claimed. The second
        // comparison rejects both an empty list with support and a non-empty list without it.
        // External access testing also needs at least one endpoint, and there may be at most 16.
        if (values is null
            || values.Count > 16
            || (values.Count == 0) == capabilities.SupportsWindowsFirewall
            || (capabilities.SupportsExternalAccessTest && values.Count == 0))
        {
            throw new InvalidDataException(
                "The firewall declaration conflicts with package capabilities.");
        }
        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (GameAdapterFirewallDefinition endpoint in values)
        {
            // Only inbound endpoints are accepted. The sums are computed in long, so large offsets
            // cannot overflow before the range test. For example, a maximum port of 65535 with an
            // end offset of 1 gives 65536 and is rejected. There may be one to three distinct
            // profiles, each Private or Public, so repeating Private twice fails.
            if (endpoint is null
                || !IsIdentifier(endpoint.Id, 64)
                || !ids.Add(endpoint.Id)
                || !ports.TryGetValue(
                    endpoint.PortId,
                    out GameAdapterPortDefinition port)
                || endpoint.Direction != GameAdapterFirewallDirection.Inbound
                || endpoint.StartOffset > endpoint.EndOffset
                || (long)port.MinimumPort + endpoint.StartOffset is < 1 or > 65535
                || (long)port.MaximumPort + endpoint.EndOffset is < 1 or > 65535
                || endpoint.NetworkProfiles is null
                || endpoint.NetworkProfiles.Count is < 1 or > 3
                || endpoint.NetworkProfiles.Distinct().Count()
                    != endpoint.NetworkProfiles.Count
                || endpoint.NetworkProfiles.Any(profile =>
                    profile
                    is
                    not GameAdapterFirewallProfile.Private
                    and not GameAdapterFirewallProfile.Public))
            {
                throw new InvalidDataException(
                    "A firewall endpoint declaration is invalid.");
            }
            RequireDisplayText(
                endpoint.DisplayName,
                128,
                "firewall endpoint display name");
            // The executable must lie under the install root, unlike save and document paths,
            // which are checked as approved data paths.
            RequirePathUnderInstall(
                endpoint.ExecutableRelativePath,
                distribution,
                "firewall executable",
                false);
            ValidateCondition(endpoint.When, settings);
            // The endpoint's activation condition must imply its port's condition, so the rule is
            // never active while the port is not.
            if (!ConditionImpliesPortAvailability(endpoint.When, port.When))
            {
                throw new InvalidDataException(
                    "A firewall endpoint can become active while its referenced port is inactive.");
            }
            // Here && binds tighter than ||. A TCP/ICMP probe needs a TCP endpoint, and a UDP or
            // Steam A2S probe needs a UDP endpoint. Other probe kinds are not tied to a protocol.
            if (endpoint.ExternalProbe == GameAdapterExternalProbeKind.TcpIcmpV4
                && endpoint.Protocol != GameAdapterNetworkProtocol.Tcp
                || endpoint.ExternalProbe is GameAdapterExternalProbeKind.Udp
                       or GameAdapterExternalProbeKind.SteamA2s
                   && endpoint.Protocol != GameAdapterNetworkProtocol.Udp)
            {
                throw new InvalidDataException(
                    "The external probe kind does not match the declared network protocol.");
            }
        }
    }
}
