/*
 * Checks the process, readiness, player, capability-binding, settings-document and save-data
 * sections of an adapter package manifest, throwing InvalidDataException at the first broken rule
 * and returning nothing on success. Declarations refer to each other by ID, and these IDs are
 * resolved through the probes, settings and ports dictionaries the methods receive. A `minimum`
 * Version gates newer declaration shapes, so a manifest may only use a feature if the host version
 * it demands is at least the version that feature needs. ValidateCapabilityBindings indexes probes
 * directly with the join-metadata ID, so ValidatePlayers must have rejected unknown IDs before it
 * runs.
 */
using System.Globalization;
using System.Text.Json;
using Peldedex.Core.Backup;

namespace Peldedex.Core.Packages;

public static partial class GameAdapterPackageV2Codec
{
    /// <summary>
    /// Checks executable lists, timeouts, the optional first-run completion rule and the optional
    /// registration watchdog against the launch executable, declared probes and declared ports.
    /// </summary>
    private static void ValidateProcess(
        GameAdapterProcessDefinition value, GameAdapterLaunchDefinition launch,
        GameAdapterDistributionDefinition distribution, IReadOnlyDictionary<string, GameAdapterProbeDefinition> probes,
        IReadOnlyDictionary<string, GameAdapterPortDefinition> ports)
    {
        if (value is null)
        {
            throw new InvalidDataException("The process declaration is absent.");
        }
        // A null list gives a null Count, and null fails both patterns, so a missing managed list
        // or auxiliary list is rejected. The managed list needs 1–8 entries and the auxiliary list
        // 0–8. Startup timeout is 1–600 s and handoff timeout is 0–300 s, where 0 means no
        // launcher handoff.
        if (value.ManagedExecutableRelativePaths?.Count is not (>= 1 and <= 8) ||
            value.AuxiliaryExecutableRelativePaths?.Count is null or > 8 ||
            value.StartupTimeoutSeconds is < 1 or > 600 ||
            value.LauncherHandoffTimeoutSeconds is < 0 or > 300)
        {
            throw new InvalidDataException("The adapter process identity or timeout declaration is invalid.");
        }
        ValidateUniquePaths(value.ManagedExecutableRelativePaths, distribution, "managed executable");
        ValidateUniquePaths(value.AuxiliaryExecutableRelativePaths, distribution, "auxiliary executable");
        // With no handoff (timeout 0), the launched executable must itself be one of the managed
        // ones, compared case-sensitively. With a handoff, e.g. 30 s, the launcher may be a
        // different executable that hands over to a managed one.
        if (!value.ManagedExecutableRelativePaths.Contains(
                launch.ExecutableRelativePath, StringComparer.Ordinal) &&
            value.LauncherHandoffTimeoutSeconds == 0)
        {
            throw new InvalidDataException("A non-handoff process model must manage the exact launch executable.");
        }
        if (value.FirstRun is { } firstRun)
        {
            // The list may be empty only for providers other than ProbeSet. ProbeSet needs at
            // least one completion probe, while WindRoseNativeIdentity must have none. Both are
            // capped at 8 and share the 1–600 s timeout range.
            if (firstRun.TimeoutSeconds is < 1 or > 600 || firstRun.CompletionProbeIds is null ||
                firstRun.CompletionProbeIds.Count > 8 ||
                (firstRun.Provider == GameAdapterFirstRunProviderKind.ProbeSet &&
                 firstRun.CompletionProbeIds.Count == 0) ||
                (firstRun.Provider == GameAdapterFirstRunProviderKind.WindRoseNativeIdentity &&
                 firstRun.CompletionProbeIds.Count != 0))
            {
                throw new InvalidDataException("The first-run completion declaration is invalid.");
            }
            ValidateProbeReferences(firstRun.CompletionProbeIds, probes,
                GameAdapterProbeResultKind.FirstRunComplete);
        }
        if (value.RegistrationWatchdog is { } watchdog)
        {
            // TryGetValue short-circuits ahead of each Result read, and ContainsKey runs before
            // the `ports[...]` indexer, so neither lookup can throw on a missing ID. The success
            // and failure probes must carry the matching registration result kinds. Grace is
            // 10–600 s, failed samples 2–10, and exactly one restart is allowed per process run.
            if (!probes.TryGetValue(watchdog.SuccessProbeId, out var success) ||
                success.Result != GameAdapterProbeResultKind.RegistrationSuccess ||
                !probes.TryGetValue(watchdog.FailureProbeId, out var failure) ||
                failure.Result != GameAdapterProbeResultKind.RegistrationFailure ||
                !ports.ContainsKey(watchdog.SteamA2sPortId) ||
                !ConditionImpliesPortAvailability(null, ports[watchdog.SteamA2sPortId].When) ||
                watchdog.GraceSeconds is < 10 or > 600 ||
                watchdog.RequiredFailedSamples is < 2 or > 10 ||
                watchdog.MaximumRestartsPerProcessRun != 1)
            {
                throw new InvalidDataException("The registration-watchdog declaration is invalid.");
            }
        }
    }

    /// <summary>
    /// Checks which probes may prove a server ready or failed, and when a package may declare
    /// readiness that is never confirmed.
    /// </summary>
    private static void ValidateReadiness(GameAdapterReadinessDefinition value,
        IReadOnlyDictionary<string, GameAdapterProbeDefinition> probes,
        GameAdapterProcessDefinition process, Version minimum, bool supportsConnectionTest)
    {
        if (value is null)
        {
            throw new InvalidDataException("The readiness declaration is absent.");
        }
        // Normally at least one ready probe is required. UnconfirmedOnly lifts that lower bound,
        // and the block below then demands zero.
        if (value.ReadyProbeIds is null || value.ReadyProbeIds.Count > 8 ||
            (!value.UnconfirmedOnly && value.ReadyProbeIds.Count < 1) ||
            value.FailureProbeIds is null || value.FailureProbeIds.Count > 8)
        {
            throw new InvalidDataException("The readiness probe count is invalid.");
        }
        if (!Enum.IsDefined(value.ReadyProbeMatch))
        {
            throw new InvalidDataException("The readiness match declaration is invalid.");
        }
        if (value.UnconfirmedOnly)
        {
            // Version compares component by component, not as text. A minimum of 0.9.100 passes
            // the 0.9.90 gate because build 100 > 90. This path also needs one of two stop kinds
            // and the TerrariaOfficial1458 console owner.
            var consoleOnly = minimum >= new Version(0, 9, 90) &&
                process.StopKind is GameAdapterStopKind.CommandThenProcessTree
                    or GameAdapterStopKind.GracefulClosePath &&
                process.ConsoleOwner?.Provider == GameAdapterConsoleOwnerProviderKind.TerrariaOfficial1458;
            // The second no-evidence path needs host 0.9.106 or newer, no console owner, a stdin
            // or close-window stop kind, and no connection test. For example, minimum 0.9.100 with
            // StdinCommandSaveExit still fails here because 100 < 106.
            var connectionOnly = minimum >= new Version(0, 9, 106) &&
                                 process.ConsoleOwner is null &&
                                 process.StopKind is
                                     GameAdapterStopKind.StdinCommandSaveExit or
                                     GameAdapterStopKind.CloseMainWindowThenKill &&
                                 !supportsConnectionTest;
            // Unconfirmed-only readiness is accepted only when one of the two paths holds, both
            // probe lists are empty and the match mode is Any.
            if ((!consoleOnly && !connectionOnly) || value.ReadyProbeIds.Count != 0 ||
                value.FailureProbeIds.Count != 0 ||
                value.ReadyProbeMatch != GameAdapterReadyProbeMatch.Any)
            {
                throw new InvalidDataException("Unconfirmed-only readiness requires no readiness/failure probes and a supported no-evidence declaration.");
            }
        }
        ValidateProbeReferences(value.ReadyProbeIds, probes,
            GameAdapterProbeResultKind.Ready, GameAdapterProbeResultKind.JoinCode);
        // These direct `probes[id]` lookups follow the reference check, so an ID missing from
        // probes would make the indexer throw KeyNotFoundException instead of this
        // InvalidDataException. A JoinCode probe counts as readiness only when its match kind is
        // ValheimActiveSession.
        if (value.ReadyProbeIds.Any(id => probes[id].Result == GameAdapterProbeResultKind.JoinCode &&
                                          probes[id].MatchKind != GameAdapterProbeMatchKind.ValheimActiveSession))
        {
            throw new InvalidDataException(
                "A join code is readiness evidence only through a reviewed active-session probe.");
        }
        ValidateProbeReferences(value.FailureProbeIds, probes, GameAdapterProbeResultKind.Failure);
        foreach (var id in value.ReadyProbeIds.Concat(value.FailureProbeIds))
        {
            var probe = probes[id];
            // SteamA2s and GameSpy4 probes are accepted from any run. A LogFile probe counts only
            // when CurrentRunOnly is set, so log lines from an earlier run cannot mark this run
            // ready or failed. Every other source kind is rejected.
            if (probe.SourceKind is not GameAdapterProbeSourceKind.SteamA2s
                    and not GameAdapterProbeSourceKind.GameSpy4 &&
                (probe.SourceKind != GameAdapterProbeSourceKind.LogFile || !probe.CurrentRunOnly))
            {
                throw new InvalidDataException(
                    "Ready/failure state must come from current-run log evidence or a live local A2S response.");
            }
        }
        // Both messages are length-checked against the MaximumHttpsZipMappedFiles constant.
        RequireDisplayText(value.UnconfirmedMessage, MaximumHttpsZipMappedFiles, "readiness unconfirmed message");
        RequireDisplayText(value.ReadyMessage, MaximumHttpsZipMappedFiles, "readiness ready message");
    }

    /// <summary>
    /// Checks the player-evidence provider, the join/leave probe lists and the optional probe and
    /// setting references used for current players, join metadata and world names.
    /// </summary>
    private static void ValidatePlayers(GameAdapterPlayerDefinition value,
        IReadOnlyDictionary<string, GameAdapterProbeDefinition> probes,
        IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings)
    {
        if (value is null)
        {
            throw new InvalidDataException("The player declaration is absent.");
        }
        if (value.JoinProbeIds is null || value.JoinProbeIds.Count > 8 ||
            value.LeaveProbeIds is null || value.LeaveProbeIds.Count > 8)
        {
            throw new InvalidDataException("The player probe count is invalid.");
        }
        if (!Enum.IsDefined(value.Provider))
        {
            throw new InvalidDataException("The player-evidence provider is unsupported.");
        }
        // ProbeSet takes its evidence from the generic join/leave probes, so it must not also name
        // an activity log.
        if (value.Provider == GameAdapterPlayerProviderKind.ProbeSet)
        {
            if (value.ActivityLogProbeId is not null)
            {
                throw new InvalidDataException("The probe-set player provider cannot reference an activity log.");
            }
        }
        else if (value.Provider == GameAdapterPlayerProviderKind.WindRoseSessionLog)
        {
            // WindRoseSessionLog gets every player event from one current-run log probe. It
            // therefore has to leave the current-players probe and both join/leave lists empty.
            if (value.ActivityLogProbeId is null ||
                !probes.TryGetValue(value.ActivityLogProbeId, out var activityProbe) ||
                activityProbe.SourceKind != GameAdapterProbeSourceKind.LogFile ||
                !activityProbe.CurrentRunOnly ||
                value.CurrentPlayersProbeId is not null ||
                value.JoinProbeIds.Count != 0 || value.LeaveProbeIds.Count != 0)
            {
                throw new InvalidDataException(
                    "The WindRose session player provider requires one current-run log probe and no generic player probes.");
            }
        }
        // `&&` binds tighter than `||`, so the final pair reads as one rule: a GameSpy4 probe must
        // produce CurrentPlayersAndMax. A SteamA2s probe may have any result, and any other source
        // is rejected.
        if (value.CurrentPlayersProbeId is { } currentId &&
            (!probes.TryGetValue(currentId, out var current) ||
             current.SourceKind is not (GameAdapterProbeSourceKind.SteamA2s
                 or GameAdapterProbeSourceKind.GameSpy4) ||
             current.SourceKind == GameAdapterProbeSourceKind.GameSpy4 &&
             current.Result != GameAdapterProbeResultKind.CurrentPlayersAndMax))
        {
            throw new InvalidDataException("Current-player discovery must reference a Steam A2S probe.");
        }
        ValidateProbeReferences(value.JoinProbeIds, probes, GameAdapterProbeResultKind.PlayerJoin);
        ValidateProbeReferences(value.LeaveProbeIds, probes, GameAdapterProbeResultKind.PlayerLeave);
        // The maximum-player cap must come from an Integer setting. An unknown ID or any other
        // setting kind is rejected.
        if (value.MaximumPlayersSettingId is { } maxId &&
            (!settings.TryGetValue(maxId, out var setting) ||
             setting.Kind != GameAdapterSettingKind.Integer))
        {
            throw new InvalidDataException("The maximum-player setting reference is invalid.");
        }
        if (value.JoinMetadataProbeId is { } joinMetadataId &&
            (!probes.TryGetValue(joinMetadataId, out var joinMetadata) ||
             joinMetadata.Result is not (GameAdapterProbeResultKind.GameId or
                 GameAdapterProbeResultKind.JoinCode)))
        {
            throw new InvalidDataException("The join-metadata probe reference is invalid.");
        }
        // The identifier kind must agree with the metadata probe's result: SteamConnectionAddress
        // needs GameId, and InviteCode or FriendServerCode need JoinCode. Any identifier kind also
        // needs a metadata probe to exist.
        if (value.ConnectionIdentifierKind is { } identifierKind &&
            (!Enum.IsDefined(identifierKind) ||
             value.JoinMetadataProbeId is null ||
             !probes.TryGetValue(value.JoinMetadataProbeId, out var identifierProbe) ||
             (identifierKind == GameAdapterConnectionIdentifierKind.SteamConnectionAddress &&
              identifierProbe.Result != GameAdapterProbeResultKind.GameId) ||
             (identifierKind is GameAdapterConnectionIdentifierKind.InviteCode
                 or GameAdapterConnectionIdentifierKind.FriendServerCode &&
              identifierProbe.Result != GameAdapterProbeResultKind.JoinCode)))
        {
            throw new InvalidDataException("The connection identifier kind does not match its metadata probe.");
        }
        if (value.WorldNameProbeId is not null &&
            (!probes.TryGetValue(value.WorldNameProbeId, out var worldProbe) ||
             worldProbe.Result != GameAdapterProbeResultKind.WorldName))
        {
            throw new InvalidDataException("The world-name probe reference is invalid.");
        }
        // Value labels map raw world-name values to display labels. Null items throw inside Any
        // before the Distinct count runs, so the Select never sees null. Two labels for "a" and
        // "a" break the ordinal uniqueness count, but "a" and "A" are both kept.
        if (value.WorldPresentation is { } presentation &&
            (value.WorldNameProbeId is null ||
             !IsBoundedScalar(presentation.Label, 32, required: false) ||
             presentation.ValueLabels is null || presentation.ValueLabels.Count > 32 ||
             presentation.ValueLabels.Any(item =>
                 item is null ||
                 !IsBoundedScalar(item.Value, 128, required: false) ||
                 !IsBoundedScalar(item.Label, 128, required: false)) ||
             presentation.ValueLabels.Select(item => item.Value).Distinct(StringComparer.Ordinal).Count() !=
             presentation.ValueLabels.Count))
        {
            throw new InvalidDataException(
                "The world presentation requires a world probe and unique bounded value labels.");
        }
    }

    /// <summary>
    /// Cross-checks declared capabilities against the setting and player declarations that have to
    /// back them.
    /// </summary>
    private static void ValidateCapabilityBindings(GameAdapterCapabilityDefinition capabilities,
        GameAdapterPlayerDefinition players,
        IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings,
        IReadOnlyDictionary<string, GameAdapterProbeDefinition> probes)
    {
        if (capabilities.RequiresTransientPasswordOnStart)
        {
            // Any one Password-kind setting is enough; which setting the transient password uses
            // is not checked here.
            if (!settings.Values.Any(setting => setting.Kind == GameAdapterSettingKind.Password))
            {
                throw new InvalidDataException(
                    "Transient-password startup requires a declared password setting.");
            }
        }
        var joinMetadataProbe = players.JoinMetadataProbeId is null
            ? null : probes[players.JoinMetadataProbeId];
        // An explicit InviteCode kind implies invite support. An unset kind implies it only
        // through a JoinCode metadata probe. For example, FriendServerCode with a JoinCode probe
        // yields false, so the capability must also be false.
        var supportsInviteCode =
            players.ConnectionIdentifierKind == GameAdapterConnectionIdentifierKind.InviteCode ||
            (players.ConnectionIdentifierKind is null &&
             joinMetadataProbe?.Result == GameAdapterProbeResultKind.JoinCode);
        // The check runs both ways: claiming invite codes without backing evidence fails, and so
        // does having the evidence without claiming the capability.
        if (capabilities.SupportsInviteCode != supportsInviteCode)
        {
            throw new InvalidDataException(
                "Invite-code capability must exactly match a join-code metadata probe.");
        }
    }

    /// <summary>
    /// Checks up to 8 native settings documents: their IDs, paths, write modes, containers, and
    /// each mapping's destination and value source.
    /// </summary>
    private static void ValidateSettingsDocuments(IReadOnlyList<GameAdapterSettingsDocumentDefinition> values,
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
        // IDs are unique case-sensitively, but paths are unique case-insensitively, so
        // "Config/a.ini" and "config/A.ini" collide as the same file.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var document in values)
        {
            // Through operator precedence, the mapping minimum applies only to non-RoleCredentials
            // documents: those need 1–32 mappings, while RoleCredentials documents may have zero.
            if (document is null || !IsIdentifier(document.Id, 64) || !ids.Add(document.Id) ||
                document.Mappings is null || document.Mappings.Count > 32 ||
                document.Kind != GameAdapterSettingsDocumentKind.RoleCredentials &&
                document.Mappings.Count < 1 || !Enum.IsDefined(document.Kind) ||
                !Enum.IsDefined(document.WriteMode))
            {
                throw new InvalidDataException("A settings-document ID or mapping count is invalid.");
            }
            RequireApprovedDataPath(document.RelativePath, distribution, "settings document");
            // NativeFirstRunThenPreserveUnknown depends on the game writing the file natively
            // first, so it needs a process first-run declaration.
            if (!paths.Add(document.RelativePath) ||
                (document.WriteMode == GameAdapterSettingsWriteMode.NativeFirstRunThenPreserveUnknown &&
                 process.FirstRun is null))
            {
                throw new InvalidDataException("A settings document path is duplicated or lacks first-run evidence.");
            }
            if (document.Kind == GameAdapterSettingsDocumentKind.RoleCredentials)
            {
                // A RoleCredentials document carries only its credential block: no mappings, no
                // container, and ExistingOnly writes. The `continue` skips every mapping rule
                // below.
                if (document.RoleCredentials is null || document.Mappings.Count != 0 ||
                    document.Container is not null ||
                    document.WriteMode != GameAdapterSettingsWriteMode.ExistingOnly)
                {
                    throw InvalidRoles();
                }
                continue;
            }
            // ExistingOnly is reserved for RoleCredentials documents, and only they may carry
            // RoleCredentials.
            if (document.RoleCredentials is not null ||
                document.WriteMode == GameAdapterSettingsWriteMode.ExistingOnly)
            {
                throw InvalidRoles();
            }
            // The `?.` tolerates null mappings here because null mappings are rejected in the loop
            // further down. This gate enforces the 0.9.90 minimum for flat documents and for path
            // or port sources in any document kind.
            if (document.Kind == GameAdapterSettingsDocumentKind.FlatKeyValue ||
                document.Mappings.Any(mapping => mapping?.SourceKind is GameAdapterDocumentValueSourceKind
                    .RootRelativePath or GameAdapterDocumentValueSourceKind.Port))
            {
                if (minimum < new Version(0, 9, 90))
                {
                    throw new InvalidDataException(
                        "Flat key/value documents and path/port mappings require Peldedex 0.9.90 or newer.");
                }
            }
            if (document.Kind == GameAdapterSettingsDocumentKind.FlatKeyValue)
            {
                if (document.Container is not null)
                {
                    throw new InvalidDataException("A flat key/value document cannot declare a container.");
                }
            }
            else if (document.Kind == GameAdapterSettingsDocumentKind.Json)
            {
                // A JSON container is optional and, when given, must pass the JSON pointer check.
                // The fallback branch treats the container as an optional INI section of up to 128
                // characters.
                if (document.Container is not null)
                {
                    ValidateJsonPointer(document.Container, "JSON settings container");
                }
            }
            else
            {
                RequireBoundedScalar(document.Container, 128, "INI settings section", required: false);
            }
            // Checks existing-object selections before mapping destinations are examined.
            ValidateExistingObjectSelections(document, minimum);
            // Flat key/value keys are matched case-insensitively and other documents
            // case-sensitively, so "Port" and "port" clash only in a flat document.
            var destinations = new HashSet<string>(document.Kind == GameAdapterSettingsDocumentKind.FlatKeyValue
                ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            foreach (var mapping in document.Mappings)
            {
                // Mappings with an ExistingObject never join the destination set, so several of
                // them may share a destination. Plain mappings may not.
                if (mapping is null || (mapping.ExistingObject is null &&
                                        !destinations.Add(mapping.Destination)) ||
                    !Enum.IsDefined(mapping.ValueKind))
                {
                    throw new InvalidDataException("A settings mapping is invalid or duplicated.");
                }
                if (document.Kind == GameAdapterSettingsDocumentKind.FlatKeyValue)
                {
                    if (!GameAdapterFlatKeyValueSyntax.IsKey(mapping.Destination))
                    {
                        throw new InvalidDataException("A flat key/value mapping has an invalid key.");
                    }
                }
                else if (document.Kind == GameAdapterSettingsDocumentKind.Json)
                {
                    ValidateJsonPointer(mapping.Destination, "JSON settings destination");
                }
                else
                {
                    RequireBoundedScalar(mapping.Destination, 128, "INI settings key", required: false);
                }
                // A Setting source must name a declared setting. Integer and Boolean outputs must
                // match the setting's kind, while String output accepts a setting of any kind.
                if (mapping.SourceKind == GameAdapterDocumentValueSourceKind.Setting)
                {
                    if (!settings.TryGetValue(mapping.SourceValue, out var setting) ||
                        (mapping.ValueKind == GameAdapterDocumentValueKind.Integer &&
                         setting.Kind != GameAdapterSettingKind.Integer) ||
                        (mapping.ValueKind == GameAdapterDocumentValueKind.Boolean &&
                         setting.Kind != GameAdapterSettingKind.Boolean))
                    {
                        throw new InvalidDataException("A settings mapping has an incompatible setting source.");
                    }
                }
                else if (mapping.SourceKind == GameAdapterDocumentValueSourceKind.SettingIsNonEmpty)
                {
                    // SettingIsNonEmpty turns a Text or Password setting into a Boolean, e.g. true
                    // whenever a password has been entered.
                    if (mapping.ValueKind != GameAdapterDocumentValueKind.Boolean ||
                        !settings.TryGetValue(mapping.SourceValue, out var nonEmptySetting) ||
                        nonEmptySetting.Kind is not (GameAdapterSettingKind.Text
                            or GameAdapterSettingKind.Password))
                    {
                        throw new InvalidDataException(
                            "A nonempty-setting mapping must produce a Boolean from text/password input.");
                    }
                }
                else if (mapping.SourceKind == GameAdapterDocumentValueSourceKind.BooleanSettingChoice)
                {
                    // Both output literals are checked against the mapping's ValueKind. An Integer
                    // choice therefore needs canonical integers such as "1"/"0" for true and
                    // false.
                    if (!settings.TryGetValue(mapping.SourceValue, out var choiceSetting) ||
                        choiceSetting.Kind != GameAdapterSettingKind.Boolean ||
                        mapping.TrueValue is null || mapping.FalseValue is null)
                    {
                        throw new InvalidDataException(
                            "A Boolean-choice mapping requires one Boolean setting and two output values.");
                    }
                    ValidateDocumentLiteral(mapping.TrueValue, mapping.ValueKind);
                    ValidateDocumentLiteral(mapping.FalseValue, mapping.ValueKind);
                }
                else if (mapping.SourceKind == GameAdapterDocumentValueSourceKind.RootRelativePath)
                {
                    // A RootRelativePath source has to pass the same approved-data-path check as a
                    // document path.
                    if (mapping.ValueKind != GameAdapterDocumentValueKind.String)
                    {
                        throw new InvalidDataException("A root-relative document mapping must produce a String.");
                    }
                    RequireApprovedDataPath(mapping.SourceValue, distribution, "settings path mapping");
                }
                else if (mapping.SourceKind == GameAdapterDocumentValueSourceKind.Port)
                {
                    // Only a port with no When condition qualifies, so the written value exists in
                    // every configuration.
                    if (mapping.ValueKind != GameAdapterDocumentValueKind.Integer ||
                        !ports.TryGetValue(mapping.SourceValue, out var port) || port.When is not null)
                    {
                        throw new InvalidDataException(
                            "A document port mapping requires one unconditional declared port and Integer output.");
                    }
                }
                else if (mapping.SourceKind == GameAdapterDocumentValueSourceKind.Literal)
                {
                    ValidateDocumentLiteral(mapping.SourceValue, mapping.ValueKind);
                }
                else
                {
                    throw new InvalidDataException("A settings mapping value source is unsupported.");
                }
                // True/false outputs are read only by the Boolean-choice source; this rejects them
                // on every other source kind.
                if (mapping.SourceKind != GameAdapterDocumentValueSourceKind.BooleanSettingChoice &&
                    (mapping.TrueValue is not null || mapping.FalseValue is not null))
                {
                    throw new InvalidDataException(
                        "Only a Boolean-choice mapping may declare true/false output values.");
                }
            }
        }
    }

    /// <summary>
    /// Checks a literal written into a settings document for its output kind. Integers and Booleans
    /// must already be in the exact text form that formatting would produce.
    /// </summary>
    private static void ValidateDocumentLiteral(string value, GameAdapterDocumentValueKind kind)
    {
        if (kind == GameAdapterDocumentValueKind.Integer)
        {
            // Round-tripping rejects non-canonical forms: "+42", "042" and "-0" parse, but format
            // back as "42", "42" and "0". "2147483648" fails TryParse on overflow, and surrounding
            // whitespace fails because NumberStyles allows only a sign.
            if (!int.TryParse(value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number) ||
                !string.Equals(number.ToString(CultureInfo.InvariantCulture), value, StringComparison.Ordinal))
            {
                throw new InvalidDataException("A settings-document integer literal is not canonical.");
            }
        }
        else if (kind == GameAdapterDocumentValueKind.Boolean)
        {
            // Only lowercase "true" or "false" is accepted; "True" is rejected.
            if (value is not ("true" or "false"))
            {
                throw new InvalidDataException("A settings-document Boolean literal is not canonical.");
            }
        }
        else
        {
            // Any other kind is treated as a required string of at most 512 characters.
            RequireBoundedScalar(value, 512, "settings-document string literal", required: true);
        }
    }

    /// <summary>
    /// Checks save roots against the package capabilities, the host version and the manifest's
    /// settings, launch arguments and settings documents.
    /// </summary>
    private static void ValidateSaveData(GameAdapterSaveDefinition value,
        GameAdapterDistributionDefinition distribution,
        GameAdapterCapabilityDefinition capabilities, Version minimum,
        GameAdapterPackageV2Manifest manifest)
    {
        if (value is null)
        {
            throw new InvalidDataException("The save-data declaration is absent.");
        }
        // Backup and restore must both equal the single SupportsBackupRestore flag, and import
        // must equal SupportsWorldImport. Enabling any of them requires at least one root. Up to 8
        // roots are allowed.
        if (value.Roots is null || value.Roots.Count > 8 ||
            value.SupportsBackup != capabilities.SupportsBackupRestore ||
            value.SupportsRestore != capabilities.SupportsBackupRestore ||
            value.SupportsImport != capabilities.SupportsWorldImport ||
            ((value.SupportsBackup || value.SupportsRestore || value.SupportsImport) && value.Roots.Count == 0))
        {
            throw new InvalidDataException("The save-data declaration conflicts with package capabilities.");
        }
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Root paths are unique case-insensitively, like settings-document paths. The check runs
        // before the approved-path check for that root.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var root in value.Roots)
        {
            if (root is null || !IsIdentifier(root.Id, 64) || !ids.Add(root.Id) ||
                !paths.Add(root.RelativePath) || root.IncludeGlobs is null ||
                root.IncludeGlobs.Count > 32 || root.ExcludeGlobs is null ||
                root.ExcludeGlobs.Count > 32)
            {
                throw new InvalidDataException("A save-data root is invalid or duplicated.");
            }
            RequireDisplayText(root.DisplayName, 80, "save-data root display name");
            RequireApprovedDataPath(root.RelativePath, distribution, "save-data root");
            if (root.ImportSubdirectorySettingId is { } importSetting)
            {
                // SingleOrDefault throws InvalidOperationException if two settings share this ID,
                // and returns null if none has it.
                var importSettingDefinition = manifest.Settings.SingleOrDefault(setting => setting.Id == importSetting);
                if (minimum < new Version(0, 9, 120) ||
                    root.Provider != GameAdapterSaveProviderKind.PortableDirectory ||
                    !value.SupportsImport || importSettingDefinition is null ||
                    !importSettingDefinition.Required ||
                    importSettingDefinition.Kind != GameAdapterSettingKind.Text ||
                    importSettingDefinition.CharacterPolicy != GameAdapterCharacterPolicy.SingleDirectoryAscii ||
                    root.IncludeGlobs.Count != 1 || root.IncludeGlobs[0] != "**/*" ||
                    root.ExcludeGlobs.Count != 0 ||
                    !manifest.Launch.Arguments.Any(argument =>
                        argument.Kind == GameAdapterValueKind.Setting &&
                        argument.Value == importSetting) &&
                    !manifest.SettingsDocuments.Any(document => document.Mappings.Any(mapping =>
                        mapping.SourceKind == GameAdapterDocumentValueSourceKind.Setting &&
                        mapping.SourceValue == importSetting)))
                {
                    throw new InvalidDataException(
                        "A selected import subdirectory requires host120, enabled portable import and one required single-directory text setting bound in the signed launch or native settings.");
                }
                // Example: minimum 0.9.122 with a RandomName default. It passes the 0.9.121 gate,
                // but it is not Literal and 122 < 123, so it throws. A Literal default needs only
                // 0.9.121.
                if (root.SelectImportedSubdirectory &&
                    (minimum < new Version(0, 9, 121) ||
                     (importSettingDefinition.DefaultKind !=
                          GameAdapterDefaultValueKind.Literal &&
                      (minimum < new Version(0, 9, 123) ||
                       importSettingDefinition.DefaultKind !=
                           GameAdapterDefaultValueKind.RandomName))))
                {
                    throw new InvalidDataException(
                        "Automatic imported-folder selection requires host121 with a literal folder default, or host123 with a bounded random-name folder default.");
                }
            }
            else if (root.SelectImportedSubdirectory)
            {
                // Automatic selection has nothing to select from without the import setting.
                throw new InvalidDataException(
                    "Automatic imported-folder selection needs its signed import setting binding.");
            }
            // StartsWith is ordinal, so only the exact-case "Data/Servers/{profile-id}/" prefix
            // skips the install authority check.
            if (root.Provider == GameAdapterSaveProviderKind.PortableDirectory &&
                // The dedicated-server profile subtree is authorized by its
                // signed profile binding, not by the WindRose install auth.
                !root.RelativePath.StartsWith(
                    "Data/Servers/{profile-id}/", StringComparison.Ordinal))
            {
                PortableInstallSaveRootAuthority.ValidateDeclaration(manifest, root);
            }
            if (root.IncludeGlobs.Concat(root.ExcludeGlobs).Contains("**/*", StringComparer.Ordinal))
            {
                if (root.Provider != GameAdapterSaveProviderKind.PortableDirectory ||
                    minimum < new Version(0, 9, 119))
                {
                    throw new InvalidDataException(
                        "Recursive whole-root save selection requires PortableDirectory and Peldedex 0.9.119 or newer.");
                }
            }
            // PortableDirectory roots need at least one include glob, and other providers may
            // declare no globs at all. Each list must be free of ordinal duplicates, though the
            // same pattern may appear once in both lists.
            if ((root.Provider == GameAdapterSaveProviderKind.PortableDirectory &&
                 root.IncludeGlobs.Count == 0) ||
                (root.Provider != GameAdapterSaveProviderKind.PortableDirectory &&
                 (root.IncludeGlobs.Count != 0 || root.ExcludeGlobs.Count != 0)) ||
                root.IncludeGlobs.Concat(root.ExcludeGlobs).Any(pattern => !IsSafeGlob(pattern)) ||
                root.IncludeGlobs.Distinct(StringComparer.Ordinal).Count() != root.IncludeGlobs.Count ||
                root.ExcludeGlobs.Distinct(StringComparer.Ordinal).Count() != root.ExcludeGlobs.Count)
            {
                throw new InvalidDataException("A save-data glob is unsafe or duplicated.");
            }
            if (root.RequiredFiles is not null)
            {
                // RequiredFiles needs host 0.9.108 or newer and a PortableDirectory root. The
                // backup store then checks the file list itself.
                if (minimum < new Version(0, 9, 108) ||
                    root.Provider != GameAdapterSaveProviderKind.PortableDirectory)
                {
                    throw new InvalidDataException(
                        "Required save members require a portable-directory root and Peldedex 0.9.108 or newer.");
                }
                PortableDirectorySaveBackupStore.ValidateRequiredFilesDeclaration(root);
            }
        }
    }
}
