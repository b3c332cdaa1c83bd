/*
 * Validates the ports, launch command, probes, process model and readiness declarations of a
 * schema-two adapter package. It throws InvalidDataException at the first rule a declaration
 * breaks. ValidatePorts and ValidateProbes return ordinal-keyed dictionaries by id, and these,
 * together with the settings dictionary passed in, are how later checks resolve cross-references.
 * Launch values and probes look up ports and settings, while process and readiness rules look up
 * probes, so ports must be validated before launch and probes, and probes before process and
 * readiness. Several rules depend on the package's declared minimum Peldedex version, compared as
 * a System.Version.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace Peldedex.Core.Packages;

/// <summary>The reviewed local adapter package implements exactly schema two.</summary>
public static partial class GameAdapterPackageV2Codec
{
    /// <summary>
    /// Checks each port declaration on its own in a first pass. A second pass then handles the
    /// rules that need every port id and every bound setting id collected first. Returns the ports
    /// keyed by id; an empty list is accepted and yields an empty dictionary.
    /// </summary>
    private static IReadOnlyDictionary<string, GameAdapterPortDefinition> ValidatePorts(
        IReadOnlyList<GameAdapterPortDefinition>? values,
        IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings)
    {
        if (values is null || values.Count > Limits.MaximumPorts)
        {
            throw new InvalidDataException("The adapter port count is invalid.");
        }

        // Ordinal keys make ids that differ only in case distinct ports, and later lookups by
        // launch values and probes must match exactly.
        var result = new Dictionary<string, GameAdapterPortDefinition>(values.Count, StringComparer.Ordinal);
        // Collects every ValueSettingId so the second pass can reject ports whose condition or id
        // collides with a bound setting.
        var valueSettingIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in values)
        {
            // A null entry is caught first so the later member reads cannot fail, and TryAdd both
            // records the port and rejects a repeated id. The span rules keep each block inside
            // the port's range and the valid port space. With MinimumPort 27015, MaximumPort
            // 27020, DefaultPort 27015 and RequiredSpan 2, the default block ends at 27016 (within
            // 27020) and the highest block ends at 27021 (within 65535). MaximumPort 65535 with
            // RequiredSpan 2 gives 65536 and is rejected. The id "allow-public-firewall" is
            // refused outright.
            if (value is null ||
                !IsIdentifier(value.Id, Limits.MaximumIdentifier) ||
                string.Equals(value.Id, "allow-public-firewall", StringComparison.Ordinal) ||
                !result.TryAdd(value.Id, value) ||
                value.MinimumPort is < 1 or > 65535 ||
                value.MaximumPort is < 1 or > 65535 ||
                value.MinimumPort > value.MaximumPort ||
                value.DefaultPort < value.MinimumPort ||
                value.DefaultPort > value.MaximumPort ||
                value.RequiredSpan is < 1 or > MaximumPortSpan ||
                value.DefaultPort + value.RequiredSpan - 1 > value.MaximumPort ||
                (long)value.MaximumPort + value.RequiredSpan - 1 > 65535 ||
                value.DistinctFrom is null ||
                value.DistinctFrom.Count > Limits.MaximumDistinctReferences)
            {
                throw new InvalidDataException("An adapter port declaration is invalid.");
            }

            RequireDisplayText(value.DisplayName, Limits.MaximumLabel, "port display name");
            // The condition is checked against the declared settings here; whether it reads a
            // port-bound setting is only checked in the second pass, once all bound ids are known.
            ValidateCondition(value.When, settings);
            // A port may mirror an integer setting, which must be required and carry the port's
            // exact minimum and maximum. Its literal default must equal the port default formatted
            // with the invariant culture, so DefaultPort 7777 pairs only with default text "7777".
            // Each setting can back at most one port, and a port may not name its own id.
            if (value.ValueSettingId is not null)
            {
                if (!IsIdentifier(value.ValueSettingId, Limits.MaximumIdentifier) ||
                    value.ValueSettingId == value.Id ||
                    !valueSettingIds.Add(value.ValueSettingId) ||
                    !settings.TryGetValue(value.ValueSettingId, out var setting) ||
                    setting.Kind is not GameAdapterSettingKind.Integer ||
                    !setting.Required ||
                    setting.Minimum != value.MinimumPort ||
                    setting.Maximum != value.MaximumPort ||
                    setting.DefaultKind is not GameAdapterSettingDefaultKind.Literal ||
                    !StringComparer.Ordinal.Equals(
                        setting.DefaultValue,
                        value.DefaultPort.ToString(CultureInfo.InvariantCulture)))
                {
                    throw new InvalidDataException("A setting-bound port requires one unique integer setting with the same bounds and default.");
                }
            }
        }

        // Second pass: valueSettingIds and result are now complete, so references to any port,
        // earlier or later in the list, can be checked. DistinctFrom is known non-null here
        // because the first pass rejected null.
        foreach (var value in values)
        {
            // A port's When may not read a setting that some port's value is bound to, so port
            // availability never depends on a chosen port number.
            if (value.When is not null && valueSettingIds.Contains(value.When.SettingId))
            {
                throw new InvalidDataException("A port's availability cannot depend on a setting-bound port value.");
            }

            // Port ids and bound setting ids must not overlap: a port whose id equals any port's
            // ValueSettingId is rejected.
            if (valueSettingIds.Contains(value.Id))
            {
                throw new InvalidDataException("A setting-bound port value cannot share another port's setup identity.");
            }

            // DistinctFrom must list each id once, and each id must be another declared port; a
            // self-reference or an unknown id throws.
            if (value.DistinctFrom.Distinct(StringComparer.Ordinal).Count() != value.DistinctFrom.Count ||
                value.DistinctFrom.Any(id => !result.ContainsKey(id) || id == value.Id))
            {
                throw new InvalidDataException("A port distinctness reference is invalid or duplicated.");
            }
        }

        return result;
    }

    /// <summary>
    /// Checks the launch executable, the working directory and the argument list. The working
    /// directory is either a template path starting with Data/Servers/{profile-id}, or a path
    /// RequirePathUnderInstall accepts with the install root itself allowed.
    /// </summary>
    private static void ValidateLaunch(
        GameAdapterLaunchDefinition? value,
        GameAdapterDistributionDefinition distribution,
        IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings,
        IReadOnlyDictionary<string, GameAdapterPortDefinition> ports,
        Version minimum)
    {
        if (value is null)
        {
            throw new InvalidDataException("The launch declaration is absent.");
        }

        RequirePathUnderInstall(value.ExecutableRelativePath, distribution, "launch executable");
        var workingDirectory = value.WorkingDirectoryRelativePath;
        // Matches the exact prefix, or the prefix followed by '/'. "Data/Servers/{profile-id}x"
        // does not match and falls to the install-path check, and so does a null working
        // directory.
        if (workingDirectory == "Data/Servers/{profile-id}" ||
            workingDirectory?.StartsWith("Data/Servers/{profile-id}/", StringComparison.Ordinal) == true)
        {
            // Packages with a minimum below 0.9.123 cannot use this form. Version compares
            // component by component, so 0.9.99 counts as older than 0.9.123.
            if (minimum < new Version(0, 9, 123))
            {
                throw new InvalidDataException("Profile-data working directories require Peldedex 0.9.123 or newer.");
            }

            RequirePathTemplate(workingDirectory, "working directory");
            // After the template check, a '~' anywhere and any brace after the fixed prefix are
            // refused, leaving {profile-id} as the only token. "Data/Servers/{profile-id}/logs"
            // passes, while "Data/Servers/{profile-id}/{world}" does not.
            if (workingDirectory.Contains('~', StringComparison.Ordinal) ||
                workingDirectory["Data/Servers/{profile-id}".Length..]
                    .IndexOfAny(['{', '}']) >= 0)
            {
                throw new InvalidDataException("The profile working directory contains an ambiguous alias or token.");
            }
        }
        else
        {
            RequirePathUnderInstall(workingDirectory, distribution, "working directory", allowInstallRoot: true);
        }

        // The argument list must exist, may be empty, and is capped at
        // Limits.MaximumLaunchArguments.
        if (value.Arguments is null || value.Arguments.Count > Limits.MaximumLaunchArguments)
        {
            throw new InvalidDataException("The launch argument count is invalid.");
        }

        foreach (var argument in value.Arguments)
        {
            // Java class-path arguments go to their own validator, which also receives the minimum
            // version. Every other argument, including a null entry, goes to ValidateLaunchValue,
            // which throws on null.
            if (argument?.Kind == GameAdapterValueKind.JavaClassPathDirectory)
            {
                ValidateJavaClassPathDirectory(argument, distribution, minimum);
            }
            else
            {
                ValidateLaunchValue(argument, distribution, settings, ports);
            }
        }
    }

    /// <summary>
    /// Validates one argument: its optional prefix and suffix text, its value source, its condition
    /// and, for port values, that the argument cannot be active while the port is not.
    /// </summary>
    private static void ValidateLaunchValue(
        GameAdapterLaunchValue? value,
        GameAdapterDistributionDefinition distribution,
        IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings,
        IReadOnlyDictionary<string, GameAdapterPortDefinition> ports)
    {
        // A null argument fails here. A prefix may be absent or empty, but must stay within
        // Limits.MaximumDataPath and contain no control or whitespace characters.
        if (value is null ||
            (value.Prefix is not null && value.Prefix.Length > Limits.MaximumDataPath) ||
            value.Prefix?.Any(character => char.IsControl(character) || char.IsWhiteSpace(character)) == true)
        {
            throw new InvalidDataException("A launch argument prefix is invalid.");
        }

        // A suffix, when present, must be non-empty, bounded and free of control and whitespace
        // characters. It is allowed only after literal, setting and profile-id values; a suffix on
        // a port or path value throws.
        if (value.Suffix is not null &&
            (value.Suffix.Length > Limits.MaximumDataPath ||
             value.Suffix.Length == 0 ||
             value.Suffix.Any(character => char.IsControl(character) || char.IsWhiteSpace(character)) ||
             value.Kind is not (GameAdapterValueKind.Literal or GameAdapterValueKind.Setting or
               GameAdapterValueKind.ProfileId)))
        {
            throw new InvalidDataException("A launch argument suffix is invalid.");
        }

        // allowLiteral is true, so literal arguments are accepted. For a port value, this call
        // also proves the port id is declared, which the direct ports[value.Value] lookup below
        // relies on.
        ValidateValue(value.Kind, value.Value, distribution, settings, ports, true);
        ValidateCondition(value.When, settings);
        // The argument's condition must imply the referenced port's condition, as decided by
        // ConditionImpliesPortAvailability.
        if (value.Kind == GameAdapterValueKind.Port &&
            !ConditionImpliesPortAvailability(value.When, ports[value.Value].When))
        {
            throw new InvalidDataException("A launch argument can become active while its referenced port is inactive.");
        }
    }

    /// <summary>
    /// Resolves one value source, with the case guards deciding acceptance. A reference to an
    /// undeclared setting or port, a literal when allowLiteral is false, or any kind not listed
    /// falls to the default branch and throws.
    /// </summary>
    private static void ValidateValue(
        GameAdapterValueKind kind,
        string value,
        GameAdapterDistributionDefinition distribution,
        IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings,
        IReadOnlyDictionary<string, GameAdapterPortDefinition> ports,
        bool allowLiteral)
    {
        switch (kind)
        {
            case GameAdapterValueKind.Literal when allowLiteral:
                RequireBoundedScalar(value, Limits.MaximumLaunchArgument, "literal launch value", false);
                return;
            // Setting, first-item and port sources only need their id to be present in the
            // matching dictionary.
            case GameAdapterValueKind.Setting when settings.ContainsKey(value):
            case GameAdapterValueKind.SettingFirstItem when settings.ContainsKey(value):
            case GameAdapterValueKind.Port when ports.ContainsKey(value):
                return;
            case GameAdapterValueKind.RootRelativePath:
                // Path values must be an approved data path, and the data root itself is allowed.
                RequireApprovedDataPath(value, distribution, "launch path value", allowDataRoot: true);
                return;
            // Profile-id and mod-list sources accept only the exact tokens "D" and "enabled"; any
            // other text throws.
            case GameAdapterValueKind.ProfileId when value == "D":
            case GameAdapterValueKind.ModIdList when value == "enabled":
                return;
            default:
                throw new InvalidDataException("A launch value source or reference is invalid.");
        }
    }

    /// <summary>
    /// Checks each probe's id and pattern size, then field pairings that hold for every kind, then
    /// a switch on the (source, matcher) pair with rules per combination. Returns the probes keyed
    /// by ordinal id; pairs not listed are rejected.
    /// </summary>
    private static IReadOnlyDictionary<string, GameAdapterProbeDefinition> ValidateProbes(
        IReadOnlyList<GameAdapterProbeDefinition>? values,
        GameAdapterDistributionDefinition distribution,
        IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings,
        IReadOnlyDictionary<string, GameAdapterPortDefinition> ports)
    {
        if (values is null || values.Count > Limits.MaximumProbes)
        {
            throw new InvalidDataException("The adapter probe count is invalid.");
        }

        var result = new Dictionary<string, GameAdapterProbeDefinition>(StringComparer.Ordinal);
        foreach (var probe in values)
        {
            // A null entry is caught before any member is read, and TryAdd both records and
            // de-duplicates the id. The pattern limit comes from MaximumPatternParts applied to
            // the pattern itself.
            if (probe is null ||
                !IsIdentifier(probe.Id, Limits.MaximumIdentifier) ||
                !result.TryAdd(probe.Id, probe) ||
                probe.Pattern is null ||
                probe.Pattern.Count > MaximumPatternParts(probe.Pattern))
            {
                throw new InvalidDataException("An adapter probe ID or pattern count is invalid.");
            }

            // These three comparisons make each optional block present exactly when its kind is
            // selected: BinaryString with the BinaryString matcher, ConsoleQuery with the TCP
            // console source, and HttpQuery with the HTTP JSON source. A missing block for its
            // kind and a block on another kind both throw. The BinaryString arm below depends on
            // this for its null-forgiving access.
            if ((probe.BinaryString is null) != (probe.MatchKind != GameAdapterProbeMatchKind.BinaryString))
            {
                throw new InvalidDataException(
                    "Binary layout metadata is allowed only on its binary string matcher.");
            }

            if ((probe.ConsoleQuery is null) !=
                (probe.SourceKind != GameAdapterProbeSourceKind.TcpConsoleQuery))
            {
                throw new InvalidDataException("A console query is declared only on its console query probe.");
            }

            if ((probe.HttpQuery is null) !=
                (probe.SourceKind != GameAdapterProbeSourceKind.HttpJsonQuery))
            {
                throw new InvalidDataException("An HTTP query is declared only on its HTTP query probe.");
            }

            // Only Steam A2S probes may have a non-zero offset. GameSpy4 and SA-MP probes
            // therefore reach the port-span check below with offset 0.
            if (probe.PortOffset != 0 &&
                probe.SourceKind != GameAdapterProbeSourceKind.SteamA2s)
            {
                throw new InvalidDataException("Only Steam A2S probes can declare a port offset.");
            }

            // Any-text parts are rejected in every matcher except dated log patterns.
            if (probe.MatchKind != GameAdapterProbeMatchKind.DatedLogPattern &&
                probe.Pattern.Any(part => part?.Kind == GameAdapterPatternPartKind.AnyText))
            {
                throw new InvalidDataException("Any-text pattern parts are only in dated log patterns.");
            }

            // The tuple switch ties each source to the matchers it supports. Each arm checks its
            // allowed results and source location, and requires that fields belonging to other
            // kinds are unset.
            switch (probe.SourceKind, probe.MatchKind)
            {
                // Six log-file matchers share one arm: per-matcher result rules come first, then
                // the common log field rules.
                case (GameAdapterProbeSourceKind.LogFile, GameAdapterProbeMatchKind.TextPattern or
                    GameAdapterProbeMatchKind.UnrealWorldLogPattern or
                    GameAdapterProbeMatchKind.ValheimActiveSession or
                    GameAdapterProbeMatchKind.UnrealReadyLogMarker or
                    GameAdapterProbeMatchKind.UnrealEventLogPattern or
                    GameAdapterProbeMatchKind.DatedLogPattern):
                    if (probe.MatchKind == GameAdapterProbeMatchKind.DatedLogPattern &&
                        probe.Result is not (GameAdapterProbeResultKind.Ready or GameAdapterProbeResultKind.Failure or
                            GameAdapterProbeResultKind.PlayerJoined or GameAdapterProbeResultKind.PlayerLeft))
                    {
                        throw new InvalidDataException("Dated log patterns are only ready and failure lines and player join and leave lines.");
                    }

                    // Unreal event patterns publish a player join or leave, or else Ready with
                    // exactly one non-empty literal part. A Ready probe with a capture or two
                    // parts throws, as does any other result.
                    if (probe.MatchKind == GameAdapterProbeMatchKind.UnrealEventLogPattern &&
                        probe.Result is not (GameAdapterProbeResultKind.PlayerJoined or
                            GameAdapterProbeResultKind.PlayerLeft) &&
                        (probe.Result != GameAdapterProbeResultKind.Ready ||
                         probe.Pattern is not { Count: 1 } ||
                         probe.Pattern[0] is not { Kind: GameAdapterPatternPartKind.Literal, Value.Length: > 0 }))
                    {
                        throw new InvalidDataException("Unreal event log patterns are only an EventLog epoch (one literal) and its player join and leave lines.");
                    }

                    if (probe.MatchKind == GameAdapterProbeMatchKind.UnrealWorldLogPattern &&
                        probe.Result != GameAdapterProbeResultKind.WorldName)
                    {
                        throw new InvalidDataException("Unreal world log patterns can publish only world names.");
                    }

                    // Same single non-empty literal requirement as the Ready event case, but here
                    // Ready is the only allowed result.
                    if (probe.MatchKind == GameAdapterProbeMatchKind.UnrealReadyLogMarker &&
                        (probe.Result != GameAdapterProbeResultKind.Ready ||
                         probe.Pattern is not { Count: 1 } ||
                         probe.Pattern[0] is not { Kind: GameAdapterPatternPartKind.Literal, Value.Length: > 0 }))
                    {
                        throw new InvalidDataException("Timestamped Unreal readiness requires one exact literal ready marker, without captures or player events.");
                    }

                    // Log sources, unlike the other file sources below, may sit at the data root
                    // itself.
                    RequireApprovedDataPath(
                        probe.SourceRelativePath,
                        distribution,
                        "log probe source",
                        allowDataRoot: true);
                    // Every log probe must be limited to the current run and use none of the
                    // structured fields: no port, JSON pointer, INI section or key, expected
                    // value, lengths or capture name. Its predicate must stay Exists.
                    if (!probe.CurrentRunOnly ||
                        probe.PortId is not null ||
                        probe.JsonPointer is not null ||
                        probe.IniSection is not null ||
                        probe.IniKey is not null ||
                        probe.ExpectedValue is not null ||
                        probe.ValuePredicate != GameAdapterProbeValuePredicate.Exists ||
                        probe.MinimumLength != 0 ||
                        probe.MaximumLength != 0 ||
                        probe.CaptureName is not null)
                    {
                        throw new InvalidDataException("A log probe has incompatible fields or is not run-correlated.");
                    }

                    // The Valheim active-session matcher takes no pattern and yields only a join
                    // code. Every other log matcher has its pattern and result checked by the
                    // shared helpers.
                    if (probe.MatchKind == GameAdapterProbeMatchKind.ValheimActiveSession)
                    {
                        RequireEmpty(probe.Pattern, "active-session probe pattern");
                        if (probe.Result != GameAdapterProbeResultKind.JoinCode)
                        {
                            throw new InvalidDataException("Valheim active-session evidence publishes only a verified join code.");
                        }
                    }
                    else
                    {
                        ValidatePattern(probe.Pattern, settings, ports);
                        ValidateTextPatternResult(probe);
                    }

                    break;
                // Core Keeper game info is fixed in every field. It is a current-run GameId read
                // from GameInfo.txt directly inside the install directory, captured as an ASCII
                // token of 1 to 128 characters named "game-id". With an install directory of
                // "Server", the source must be "Server/GameInfo.txt".
                case (GameAdapterProbeSourceKind.TextFile, GameAdapterProbeMatchKind.CoreKeeperGameInfo):
                    RequireApprovedDataPath(
                        probe.SourceRelativePath,
                        distribution,
                        "text probe source",
                        allowDataRoot: false);
                    RequireEmpty(probe.Pattern, "text probe pattern");
                    if (!probe.CurrentRunOnly ||
                        probe.Result != GameAdapterProbeResultKind.GameId ||
                        probe.SourceRelativePath != distribution.InstallDirectoryRelativePath + "/GameInfo.txt" ||
                        probe.PortId is not null ||
                        probe.JsonPointer is not null ||
                        probe.IniSection is not null ||
                        probe.IniKey is not null ||
                        probe.ExpectedValue is not null ||
                        probe.ValuePredicate != GameAdapterProbeValuePredicate.CaptureAsciiToken ||
                        probe.MinimumLength != 1 ||
                        probe.MaximumLength != 128 ||
                        probe.CaptureName != "game-id")
                    {
                        throw new InvalidDataException(
                            "Core Keeper GameInfo requires its exact bounded current-run identity contract.");
                    }

                    break;
                // JSON probes need a valid pointer and a structured predicate, and cannot carry
                // port or INI fields or a pattern; CurrentRunOnly is left unconstrained in this
                // arm.
                case (GameAdapterProbeSourceKind.JsonFile, GameAdapterProbeMatchKind.JsonPointer):
                    RequireApprovedDataPath(
                        probe.SourceRelativePath,
                        distribution,
                        "JSON probe source",
                        allowDataRoot: false);
                    ValidateJsonPointer(probe.JsonPointer, "JSON probe pointer");
                    ValidateStructuredProbePredicate(probe);
                    RequireEmpty(probe.Pattern, "JSON probe pattern");
                    if (probe.PortId is not null ||
                        probe.IniSection is not null ||
                        probe.IniKey is not null)
                    {
                        throw new InvalidDataException("A JSON probe has incompatible fields.");
                    }

                    break;
                // INI probes need a section and a key of up to 128 characters each, and cannot
                // carry a port, a JSON pointer or a pattern.
                case (GameAdapterProbeSourceKind.IniFile, GameAdapterProbeMatchKind.IniKey):
                    RequireApprovedDataPath(
                        probe.SourceRelativePath,
                        distribution,
                        "INI probe source",
                        allowDataRoot: false);
                    RequireBoundedScalar(probe.IniSection, 128, "INI probe section", false);
                    RequireBoundedScalar(probe.IniKey, 128, "INI probe key", false);
                    ValidateStructuredProbePredicate(probe);
                    RequireEmpty(probe.Pattern, "INI probe pattern");
                    if (probe.PortId is not null ||
                        probe.JsonPointer is not null)
                    {
                        throw new InvalidDataException("An INI probe has incompatible fields.");
                    }

                    break;
                // BinaryString is non-null here because of the pairing check above. The probe may
                // only capture a world name as text, with MinimumLength at least 1 and
                // MaximumLength at most 128, and must not be current-run-only. The structured
                // predicate check runs after these field rules.
                case (GameAdapterProbeSourceKind.FileSystemPath, GameAdapterProbeMatchKind.BinaryString):
                    RequireApprovedDataPath(
                        probe.SourceRelativePath,
                        distribution,
                        "binary world metadata source",
                        allowDataRoot: false);
                    probe.BinaryString!.ValidateAndThrow();
                    if (probe.Result != GameAdapterProbeResultKind.WorldName ||
                        probe.CurrentRunOnly ||
                        probe.ValuePredicate != GameAdapterProbeValuePredicate.CaptureText ||
                        probe.MinimumLength < 1 ||
                        probe.MaximumLength > 128 ||
                        probe.PortId is not null ||
                        probe.JsonPointer is not null ||
                        probe.IniSection is not null ||
                        probe.IniKey is not null ||
                        probe.ExpectedValue is not null ||
                        probe.Pattern.Count != 0 ||
                        probe.AmbiguousLinePrefixes is not null)
                    {
                        throw new InvalidDataException(
                            "Binary metadata may capture only a bounded saved-world name, never readiness or player state.");
                    }

                    ValidateStructuredProbePredicate(probe);
                    break;
                // Path-existence probes expect exactly "file" or "directory", carry no structured
                // fields, lengths or capture name, and are not current-run-only.
                case (GameAdapterProbeSourceKind.FileSystemPath, GameAdapterProbeMatchKind.PathExists):
                    RequireApprovedDataPath(
                        probe.SourceRelativePath,
                        distribution,
                        "filesystem probe source",
                        allowDataRoot: false);
                    RequireEmpty(probe.Pattern, "filesystem probe pattern");
                    if (probe.PortId is not null ||
                        probe.JsonPointer is not null ||
                        probe.IniSection is not null ||
                        probe.IniKey is not null ||
                        probe.ExpectedValue is not ("file" or "directory") ||
                        probe.ValuePredicate != GameAdapterProbeValuePredicate.Exists ||
                        probe.MinimumLength != 0 ||
                        probe.MaximumLength != 0 ||
                        probe.CaptureName is not null ||
                        probe.CurrentRunOnly)
                    {
                        throw new InvalidDataException("A filesystem probe has incompatible fields.");
                    }

                    break;
                // Console and HTTP roster probes are checked by their own validators against the
                // settings and ports.
                case (GameAdapterProbeSourceKind.TcpConsoleQuery, GameAdapterProbeMatchKind.ConsoleJsonRoster):
                    ValidateConsoleQueryProbe(probe, settings, ports);
                    break;
                case (GameAdapterProbeSourceKind.HttpJsonQuery, GameAdapterProbeMatchKind.ConsoleJsonRoster):
                    ValidateHttpQueryProbe(probe, settings, ports);
                    break;
                // Steam A2S, GameSpy4 and SA-MP responders share one arm, beginning with each
                // source's result rule. SA-MP and A2S INFO allow only Ready, GameSpy4 allows Ready
                // or WorldName, and plain A2S responding has no result restriction here.
                case (GameAdapterProbeSourceKind.SteamA2s, GameAdapterProbeMatchKind.SteamA2sResponding or
                    GameAdapterProbeMatchKind.SteamA2sInfoResponding):
                case (GameAdapterProbeSourceKind.GameSpy4, GameAdapterProbeMatchKind.GameSpy4Responding):
                case (GameAdapterProbeSourceKind.SampQuery, GameAdapterProbeMatchKind.SampQueryResponding):
                    if (probe.SourceKind == GameAdapterProbeSourceKind.SampQuery &&
                        probe.Result != GameAdapterProbeResultKind.Ready)
                    {
                        throw new InvalidDataException("A SA-MP query supplies a response and roster, not world names or logged events.");
                    }
                    if (probe.SourceKind == GameAdapterProbeSourceKind.GameSpy4 &&
                        probe.Result is not (GameAdapterProbeResultKind.Ready or
                            GameAdapterProbeResultKind.WorldName))
                    {
                        throw new InvalidDataException("GameSpy4 status supplies response/roster or bounded world evidence, not independently logged events.");
                    }
                    if (probe.MatchKind == GameAdapterProbeMatchKind.SteamA2sInfoResponding &&
                        probe.Result != GameAdapterProbeResultKind.Ready)
                    {
                        throw new InvalidDataException("Steam A2S INFO is response/count evidence, not a named player event.");
                    }

                    // All three network sources require a declared PortId, and carry no file path,
                    // pattern, structured fields or current-run flag. Their predicate is Exists,
                    // except that A2S INFO may also use NonEmptyText.
                    if (probe.SourceRelativePath is not null ||
                        probe.PortId is null ||
                        !ports.ContainsKey(probe.PortId) ||
                        probe.JsonPointer is not null ||
                        probe.IniSection is not null ||
                        probe.IniKey is not null ||
                        probe.ExpectedValue is not null ||
                        probe.CurrentRunOnly ||
                        probe.Pattern.Count != 0 ||
                        (probe.ValuePredicate != GameAdapterProbeValuePredicate.Exists &&
                         (probe.MatchKind != GameAdapterProbeMatchKind.SteamA2sInfoResponding ||
                          probe.ValuePredicate != GameAdapterProbeValuePredicate.NonEmptyText)) ||
                        probe.MinimumLength != 0 ||
                        probe.MaximumLength != 0 ||
                        probe.CaptureName is not null)
                    {
                        throw new InvalidDataException("A Steam A2S probe has incompatible fields.");
                    }

                    // A null probe condition is passed, so the port must be available without any
                    // condition.
                    if (!ConditionImpliesPortAvailability(null, ports[probe.PortId].When))
                    {
                        throw new InvalidDataException("An unconditional Steam A2S probe cannot reference a conditional port.");
                    }

                    // The offset selects a port inside the declared block: with RequiredSpan 2,
                    // offsets 0 and 1 are allowed and 2 is not.
                    if (probe.PortOffset < 0 || probe.PortOffset >= ports[probe.PortId].RequiredSpan)
                    {
                        throw new InvalidDataException("A Steam A2S probe offset must remain inside its declared port span.");
                    }

                    break;
                // Any other pair, such as a log file with the JSON pointer matcher, is rejected.
                default:
                    throw new InvalidDataException("A probe source/matcher combination is unsupported.");
            }
        }

        return result;
    }

    /// <summary>
    /// Checks the process model against the launch definition and the validated probes. It needs
    /// the probe dictionary, because first-run completion ids are resolved in it.
    /// </summary>
    private static void ValidateProcess(
        GameAdapterProcessDefinition? value,
        GameAdapterLaunchDefinition launch,
        GameAdapterDistributionDefinition distribution,
        IReadOnlyDictionary<string, GameAdapterProbeDefinition> probes,
        IReadOnlyDictionary<string, GameAdapterPortDefinition> ports)
    {
        if (value is null)
        {
            throw new InvalidDataException("The process declaration is absent.");
        }

        // At least one managed executable is required, while auxiliary executables may be none. A
        // handoff timeout of 0 is allowed and changes the launch-executable rule below.
        if (value.ManagedExecutableRelativePaths is null ||
            value.ManagedExecutableRelativePaths.Count is < 1 or > Limits.MaximumExecutables ||
            value.AuxiliaryExecutableRelativePaths is null ||
            value.AuxiliaryExecutableRelativePaths.Count > Limits.MaximumExecutables ||
            value.StartupTimeoutSeconds is < 1 or > Limits.MaximumStartupTimeoutSeconds ||
            value.LauncherHandoffTimeoutSeconds is < 0 or > MaximumLauncherHandoffTimeoutSeconds)
        {
            throw new InvalidDataException("The adapter process identity or timeout declaration is invalid.");
        }

        ValidateUniquePaths(
            value.ManagedExecutableRelativePaths,
            distribution,
            "managed executable");
        ValidateUniquePaths(
            value.AuxiliaryExecutableRelativePaths,
            distribution,
            "auxiliary executable");

        // With a handoff timeout of 0, the launch executable must be one of the managed
        // executables, compared ordinally. With a positive timeout, it may differ from all of
        // them.
        if (!value.ManagedExecutableRelativePaths.Contains(
                launch.ExecutableRelativePath,
                StringComparer.Ordinal) &&
            value.LauncherHandoffTimeoutSeconds == 0)
        {
            throw new InvalidDataException("A non-handoff process model must manage the exact launch executable.");
        }

        // First-run completion is optional. The generic provider needs at least one completion
        // probe and the WindRose provider none, and every listed id must resolve to a
        // FirstRunComplete probe through ValidateProbeReferences.
        var firstRun = value.FirstRun;
        if (firstRun is not null)
        {
            if (firstRun.TimeoutSeconds is < 1 or > MaximumFirstRunTimeoutSeconds ||
                firstRun.CompletionProbeIds is null ||
                firstRun.CompletionProbeIds.Count > Limits.MaximumProbesPerPhase ||
                (firstRun.Provider == GameAdapterFirstRunProviderKind.GenericCompletionProbes &&
                 firstRun.CompletionProbeIds.Count == 0) ||
                (firstRun.Provider == GameAdapterFirstRunProviderKind.WindRoseNativeIdentity &&
                 firstRun.CompletionProbeIds.Count != 0))
            {
                throw new InvalidDataException("The first-run completion declaration is invalid.");
            }

            ValidateProbeReferences(
                firstRun.CompletionProbeIds,
                probes,
                GameAdapterProbeResultKind.FirstRunComplete);
        }

        // Any registration watchdog block is rejected.
        if (value.RegistrationWatchdog is not null)
        {
            throw new InvalidDataException("The registration-watchdog declaration is no longer supported.");
        }
    }

    /// <summary>
    /// Checks which probes confirm readiness or failure; normally at least one ready probe is
    /// needed. Unconfirmed-only readiness instead needs empty probe lists and one of two accepted
    /// combinations of minimum version, stop kind and console owner.
    /// </summary>
    private static void ValidateReadiness(
        GameAdapterReadinessDefinition? value,
        IReadOnlyDictionary<string, GameAdapterProbeDefinition> probes,
        GameAdapterProcessDefinition process,
        Version minimum,
        bool supportsConnectionTest)
    {
        if (value is null)
        {
            throw new InvalidDataException("The readiness declaration is absent.");
        }

        if (value.ReadyProbeIds is null ||
            value.ReadyProbeIds.Count > Limits.MaximumProbesPerPhase ||
            (!value.UnconfirmedOnly && value.ReadyProbeIds.Count < 1) ||
            value.FailureProbeIds is null ||
            value.FailureProbeIds.Count > Limits.MaximumProbesPerPhase)
        {
            throw new InvalidDataException("The readiness probe count is invalid.");
        }

        // Enum.IsDefined rejects an integer value that no member of the enum names.
        if (!Enum.IsDefined(value.ReadyProbeMatch))
        {
            throw new InvalidDataException("The readiness match declaration is invalid.");
        }

        if (value.UnconfirmedOnly)
        {
            // Terraria-owner path: a minimum of at least 0.9.90, a bounded game command or TCP
            // console stop, and the TerrariaOfficial1458 console owner. The pattern 'or' binds
            // before &&, so the two stop kinds group together.
            var terrariaOwner = minimum >= new Version(0, 9, 90) &&
                process.StopKind is GameAdapterStopKind.BoundedGameCommand or
                    GameAdapterStopKind.TcpConsoleCommand &&
                process.ConsoleOwner is { Provider: GameAdapterConsoleOwnerProviderKind.TerrariaOfficial1458 };
            // No-evidence path: a minimum of at least 0.9.106, no console owner, no connection
            // test, and a stop by process termination or closing the main window. A TCP
            // save-and-exit stop also qualifies when the minimum is at least 0.9.208. Because &&
            // binds before ||, the 0.9.208 requirement applies only to save-and-exit.
            var noEvidence = minimum >= new Version(0, 9, 106) &&
                process.ConsoleOwner is null &&
                (process.StopKind is GameAdapterStopKind.ProcessTermination or
                     GameAdapterStopKind.CloseMainWindow ||
                 process.StopKind == GameAdapterStopKind.TcpConsoleCommandSaveExit &&
                 minimum >= new Version(0, 9, 208)) &&
                !supportsConnectionTest;
            // Unconfirmed-only also needs both probe lists empty and the match mode left at Any.
            if ((!terrariaOwner && !noEvidence) ||
                value.ReadyProbeIds.Count != 0 ||
                value.FailureProbeIds.Count != 0 ||
                value.ReadyProbeMatch != GameAdapterReadyProbeMatch.Any)
            {
                throw new InvalidDataException("Unconfirmed-only readiness requires no readiness/failure probes and a supported no-evidence declaration.");
            }
        }

        // Ready probes may publish Ready or JoinCode, while failure probes below may publish only
        // Failure.
        ValidateProbeReferences(
            value.ReadyProbeIds,
            probes,
            GameAdapterProbeResultKind.Ready,
            GameAdapterProbeResultKind.JoinCode);
        // JoinCode counts as readiness only from the Valheim active-session matcher. The direct
        // probes[id] lookups here come after the reference check above.
        if (value.ReadyProbeIds.Any(id => probes[id].Result == GameAdapterProbeResultKind.JoinCode &&
                                          probes[id].MatchKind != GameAdapterProbeMatchKind.ValheimActiveSession))
        {
            throw new InvalidDataException("A join code is readiness evidence only through a reviewed active-session probe.");
        }

        ValidateProbeReferences(
            value.FailureProbeIds,
            probes,
            GameAdapterProbeResultKind.Failure);
        // Every ready and failure probe must be a Steam A2S or GameSpy4 probe, or a log-file probe
        // limited to the current run. JSON, INI, file-system and query probes cannot drive these
        // states.
        foreach (var probeId in value.ReadyProbeIds.Concat(value.FailureProbeIds))
        {
            var probe = probes[probeId];
            if (probe.SourceKind != GameAdapterProbeSourceKind.SteamA2s &&
                probe.SourceKind != GameAdapterProbeSourceKind.GameSpy4 &&
                (probe.SourceKind != GameAdapterProbeSourceKind.LogFile ||
                 !probe.CurrentRunOnly))
            {
                throw new InvalidDataException(
                    "Ready/failure state must come from current-run log evidence or a live local A2S response.");
            }
        }

        // Both messages are required display text within Limits.MaximumResultMessage.
        RequireDisplayText(value.UnconfirmedMessage, Limits.MaximumResultMessage, "readiness unconfirmed message");
        RequireDisplayText(value.ReadyMessage, Limits.MaximumResultMessage, "readiness ready message");
    }
}
