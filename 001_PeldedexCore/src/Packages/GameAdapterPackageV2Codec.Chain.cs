/*
 * Declaration checks used while a package manifest is validated. Each one throws
 * InvalidDataException at the first rule broken. ValidateSettings checks every setting definition
 * and returns them indexed by ID, calling ValidateTextChoices for labeled text settings. The other
 * validators gate optional features on the manifest's declared minimum host version and on its
 * other sections: live external checks, native file output, the Enshrouded save-and-exit stop and
 * existing-object selections. Settings are checked in two passes, because a constraint may refer
 * to any setting, and that reference can only be resolved once every ID is known.
 */
using System.Globalization;

namespace Peldedex.Core.Packages;

/// <summary>
/// Validators that ValidateManifestAndThrow (Codec.Manifest) calls whose only bodies stand in the
/// newer files kept out of the build (Codec.EnvelopeAndDistribution, .ModsAndMapLists,
/// .SharedFilesAndConsole), fitted to today's model types.
/// </summary>
public static partial class GameAdapterPackageV2Codec
{
    /// <summary>
    /// This caps the length of text and password settings other than MapList ones, and of the
    /// values of text settings that offer choices.
    /// </summary>
    public const int MaximumInitialJsonCharacters = 512;

    /// <summary>
    /// Returns an ordinal, ID-keyed dictionary of the definitions, built in the same pass that
    /// checks each one.
    /// </summary>
    private static IReadOnlyDictionary<string, GameAdapterSettingDefinition> ValidateSettings(
        IReadOnlyList<GameAdapterSettingDefinition> values)
    {
        // An empty list is accepted and yields an empty dictionary; a null list or more than 32
        // entries is rejected.
        if (values is null || values.Count > 32)
            throw new InvalidDataException("The adapter setting count is invalid.");

        var byId = new Dictionary<string, GameAdapterSettingDefinition>(StringComparer.Ordinal);
        foreach (var value in values)
        {
            // The ID must be a lowercase identifier of at most 64 characters, must not be the
            // reserved "allow-public-firewall", and must be unique. TryAdd both records the ID and
            // detects a repeat.
            if (value is null || !IsIdentifier(value.Id, 64)
                || string.Equals(value.Id, "allow-public-firewall", StringComparison.Ordinal)
                || !byId.TryAdd(value.Id, value))
                throw new InvalidDataException("An adapter setting ID is invalid or duplicated.");
            RequireDisplayText(value.DisplayName, 80, "setting display name");
            RequireDisplayText(value.HelpText, 256, "setting help text");
            // Enum.IsDefined rejects numeric enum values that have no named member.
            if (!Enum.IsDefined(value.CharacterPolicy))
                throw new InvalidDataException("A setting character policy is unsupported.");
            // A single-directory setting must be required Text of 1 to 64 characters, with a
            // literal or random-name default.
            if (value.CharacterPolicy == GameAdapterCharacterPolicy.SingleDirectoryAscii
                && (value.Kind != GameAdapterSettingKind.Text || !value.Required
                    || value.DefaultKind is not (GameAdapterDefaultValueKind.Literal or GameAdapterDefaultValueKind.RandomName)
                    || value.MaximumLength is < 1 or > 64))
                throw new InvalidDataException("Single-directory settings require bounded required Text with a literal or random-name default.");
            // MapList settings skip choice checks. Text choices go to ValidateTextChoices. Any
            // other kind with choices must be an Integer whose bounded range has exactly one
            // choice per value. For example, Minimum -1 and Maximum 1 need exactly 3 choices. The
            // long cast keeps the range size from overflowing when the bounds span most of the int
            // range.
            if (value.CharacterPolicy != GameAdapterCharacterPolicy.MapList && value.Choices is not null)
            {
                if (value.Kind == GameAdapterSettingKind.Text)
                    ValidateTextChoices(value, value.Choices);
                else if (value.Kind != GameAdapterSettingKind.Integer || value.Minimum is null || value.Maximum is null
                         || value.Choices.Count is < 2 or > 32
                         || (long)value.Maximum - value.Minimum + 1L != value.Choices.Count)
                    throw new InvalidDataException("Labeled setting choices must cover a bounded integer range.");
                else
                {
                    // Each choice must parse back to exactly its own text, so "07" or "+7" fails
                    // because the round trip gives "7". Together with the count check and the
                    // duplicate check, the choices then cover every integer in the range once.
                    var used = new HashSet<int>();
                    foreach (var choice in value.Choices)
                    {
                        if (choice is null
                            || !int.TryParse(choice.Value, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var choiceValue)
                            || choice.Value != choiceValue.ToString(CultureInfo.InvariantCulture)
                            || choiceValue < value.Minimum || choiceValue > value.Maximum || !used.Add(choiceValue))
                            throw new InvalidDataException("A setting choice value is invalid or duplicated.");
                        RequireDisplayText(choice.Label, 64, "setting choice label");
                    }
                }
            }
            // Constraints must be a list, even an empty one, of at most 8 entries.
            if (value.Constraints is null || value.Constraints.Count > 8)
                throw new InvalidDataException("A setting has too many constraints.");
            switch (value.Kind)
            {
                // An integer setting needs both bounds in order, a MaximumLength of 0 and a
                // literal default that parses within the bounds.
                case GameAdapterSettingKind.Integer:
                    if (value.Minimum is null || value.Maximum is null || value.Minimum > value.Maximum
                        || value.MaximumLength != 0 || value.DefaultKind != GameAdapterDefaultValueKind.Literal
                        || value.DefaultValue is null
                        || !int.TryParse(value.DefaultValue, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var defaultInteger)
                        || defaultInteger < value.Minimum || defaultInteger > value.Maximum)
                        throw new InvalidDataException("An integer setting declaration is invalid.");
                    break;
                // A Boolean setting has no bounds or length, and its literal default is exactly
                // lowercase "true" or "false".
                case GameAdapterSettingKind.Boolean:
                    if (value.Minimum is not null || value.Maximum is not null || value.MaximumLength != 0
                        || value.DefaultKind != GameAdapterDefaultValueKind.Literal || value.DefaultValue is not ("true" or "false"))
                        throw new InvalidDataException("A Boolean setting declaration is invalid.");
                    break;
                case GameAdapterSettingKind.Text:
                case GameAdapterSettingKind.Password:
                    // MapList text may be as long as MaximumHttpsZipArchiveEntries; every other
                    // text or password setting stops at MaximumInitialJsonCharacters.
                    var textLimit = value.CharacterPolicy == GameAdapterCharacterPolicy.MapList
                        ? MaximumHttpsZipArchiveEntries : MaximumInitialJsonCharacters;
                    // MaximumLength must lie between 1 and the limit. A RandomName default is
                    // allowed only for Text with no literal, and a sample from DefaultGameName
                    // must pass this setting's policy and length, so generated names fit. A
                    // RandomPassword default is allowed only for Password with no literal. A
                    // Literal default must be present, non-empty when required, and pass the
                    // policy.
                    if (value.Minimum is not null || value.Maximum is not null || value.MaximumLength < 1
                        || value.MaximumLength > textLimit || !Enum.IsDefined(value.DefaultKind)
                        || (value.DefaultKind == GameAdapterDefaultValueKind.RandomName
                            && (value.Kind != GameAdapterSettingKind.Text || value.DefaultValue is not null
                                || !IsValidSettingText(DefaultGameName.Sample(value.CharacterPolicy), value.MaximumLength, value.CharacterPolicy)))
                        || (value.DefaultKind == GameAdapterDefaultValueKind.RandomPassword
                            && (value.Kind != GameAdapterSettingKind.Password || value.DefaultValue is not null))
                        || (value.DefaultKind == GameAdapterDefaultValueKind.Literal
                            && (value.DefaultValue is null || (value.Required && value.DefaultValue.Length == 0)
                                || !IsValidSettingText(value.DefaultValue, value.MaximumLength, value.CharacterPolicy))))
                        throw new InvalidDataException("A text/password setting declaration is invalid.");
                    break;
                // Any kind outside the three cases above is rejected.
                default:
                    throw new InvalidDataException("A setting kind is unsupported.");
            }
        }

        // A constraint may name a setting declared later, so references are checked once byId is full.
        foreach (var setting in values)
        {
            // Within one setting, a (kind, target) pair may appear only once. The same target with
            // a different constraint kind is allowed.
            var constraintReferences = new HashSet<(GameAdapterSettingConstraintKind Kind, string OtherSettingId)>();
            foreach (var constraint in setting.Constraints)
            {
                // A constraint must target a setting that exists and is not the setting itself.
                if (constraint is null || !byId.ContainsKey(constraint.OtherSettingId)
                    || string.Equals(setting.Id, constraint.OtherSettingId, StringComparison.Ordinal)
                    || !constraintReferences.Add((constraint.Kind, constraint.OtherSettingId)))
                    throw new InvalidDataException("A setting constraint reference is invalid or duplicated.");
            }
        }
        return byId;
    }

    /// <summary>
    /// Text choices need 2 to 32 entries and a MaximumLength of 1 to 512. They cannot be
    /// single-directory settings, and they need a literal default.
    /// </summary>
    private static void ValidateTextChoices(GameAdapterSettingDefinition value, IReadOnlyList<GameAdapterSettingChoice> choices)
    {
        if (choices.Count is < 2 or > 32 || value.MaximumLength < 1 || value.MaximumLength > MaximumInitialJsonCharacters
            || value.CharacterPolicy == GameAdapterCharacterPolicy.SingleDirectoryAscii
            || value.DefaultKind != GameAdapterDefaultValueKind.Literal || value.DefaultValue is null)
            throw new InvalidDataException("Text setting choices need 2 to 32 values and a literal default.");
        // Values are compared ordinally but labels ignoring case, so the values "easy" and "Easy"
        // may coexist, while the labels "Easy" and "easy" clash.
        HashSet<string> values = new(StringComparer.Ordinal);
        HashSet<string> labels = new(StringComparer.OrdinalIgnoreCase);
        foreach (var choice in choices)
        {
            // Each value must be non-empty, have no surrounding whitespace, fit the setting's
            // length and character policy, and be unique.
            if (choice is null || string.IsNullOrEmpty(choice.Value) || choice.Value != choice.Value.Trim()
                || !IsValidSettingText(choice.Value, value.MaximumLength, value.CharacterPolicy) || !values.Add(choice.Value))
                throw new InvalidDataException("A text setting choice value is invalid or duplicated.");
            RequireDisplayText(choice.Label, 64, "setting choice label");
            if (!labels.Add(choice.Label))
                throw new InvalidDataException("A text setting choice label is duplicated.");
        }
        // The default must match one choice value exactly, by ordinal comparison.
        if (!values.Contains(value.DefaultValue))
            throw new InvalidDataException("A text setting's default must be one of its choices.");
    }

    /// <summary>
    /// Only firewall rules that ask for a live external check are examined. Each such rule needs a
    /// declared minimum host of at least 0.9.106 and the external-test capability. It must also be
    /// inbound, cover a single port (StartOffset equal to EndOffset) and use a UDP or Steam A2S
    /// probe.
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
                continue;
            if (minimum < new Version(0, 9, 106) || !capabilities.SupportsExternalAccessTest
                || rule.Direction != GameAdapterFirewallDirection.Inbound || rule.StartOffset != rule.EndOffset
                || rule.ExternalProbe is not (GameAdapterExternalProbeKind.UdpDatagram or GameAdapterExternalProbeKind.SteamA2s))
                throw new InvalidDataException("A live external check requires host 0.9.106, external-test support and one safe inbound endpoint.");
            // An A2S check also needs a declared A2S probe with a responding match on the same
            // port ID and offset. For example, a rule on port "query" at offset 0 needs such a
            // probe on "query" at offset 0.
            if (rule.ExternalProbe == GameAdapterExternalProbeKind.SteamA2s
                && !probes.Values.Any(probe => probe.SourceKind == GameAdapterProbeSourceKind.SteamA2s
                    && probe.MatchKind is GameAdapterProbeMatchKind.SteamA2sResponding or GameAdapterProbeMatchKind.SteamA2sInfoResponding
                    && string.Equals(probe.PortId, rule.PortId, StringComparison.Ordinal)
                    && probe.PortOffset == rule.StartOffset))
                throw new InvalidDataException("A live Steam A2S external check requires its exact declared probe endpoint.");
        }
    }

    /// <summary>
    /// A manifest without native file output passes untouched. Otherwise it needs host 0.9.110 or
    /// later and a direct launch: one of the two stop kinds, no launcher handoff timeout and no
    /// output capture.
    /// </summary>
    private static void ValidateNativeFileOutput(GameAdapterPackageV2Manifest manifest, Version minimum)
    {
        var output = manifest.Process?.NativeFileOutput;
        if (output is null)
            return;
        if (minimum < new Version(0, 9, 110)
            || manifest.Process!.StopKind is not (GameAdapterStopKind.KillProcessTree or GameAdapterStopKind.StdinCommandSaveExit)
            || manifest.Process.LauncherHandoffTimeoutSeconds != 0 || manifest.Process.OutputCapture is not null)
            throw new InvalidDataException("Native file output requires host 0.9.110, a direct KillProcessTree or StdinCommandSaveExit launch and no pipe capture.");
        RequireApprovedDataPath(output.OutputRelativePath, manifest.Distribution, "native output file", true);
        RequireApprovedDataPath(output.ErrorRelativePath, manifest.Distribution, "native error file", true);
        // Output and error paths must differ ignoring case. The output path must equal the primary
        // log path exactly. Neither may coincide with a settings document path. The "== true"
        // makes a null document list count as no clash.
        if (output.OutputRelativePath.Equals(output.ErrorRelativePath, StringComparison.OrdinalIgnoreCase)
            || manifest.Presentation.PrimaryLogRelativePath != output.OutputRelativePath
            || manifest.SettingsDocuments?.Any(document => document is not null
                && (document.RelativePath.Equals(output.OutputRelativePath, StringComparison.OrdinalIgnoreCase)
                    || document.RelativePath.Equals(output.ErrorRelativePath, StringComparison.OrdinalIgnoreCase))) == true)
            throw new InvalidDataException("Native output and error files must be distinct, match the display log and not overwrite settings.");
    }

    /// <summary>
    /// The check applies only when this stop kind is chosen. It then requires the official
    /// Enshrouded package, publisher, SteamCMD distribution and server executable, with no console
    /// owner, output capture, native output or first-run step.
    /// </summary>
    private static void ValidateEnshroudedBreakSaveExit(GameAdapterPackageV2Manifest manifest, Version minimum)
    {
        var process = manifest.Process;
        if (process.StopKind != GameAdapterStopKind.EnshroudedBreakSaveExit)
            return;
        if (manifest.PackageId != "enshrouded" || manifest.PublisherId != "peldedex-official"
            || manifest.Distribution.Kind != GameAdapterDistributionKind.SteamCmd
            || manifest.Launch.ExecutableRelativePath != EnshroudedServerExecutableRelativePath
            || process.ConsoleOwner is not null || process.OutputCapture is not null
            || process.NativeFileOutput is not null || process.FirstRun is not null)
            throw new InvalidDataException("The Enshrouded save-and-exit stop requires the exact official Enshrouded server launch.");
    }

    /// <summary>
    /// Null mappings and mappings without a selection are skipped. A selection requires a JSON
    /// document, a valid array pointer, an identity property of up to 64 characters and a value of
    /// up to 128 characters.
    /// </summary>
    private static void ValidateExistingObjectSelections(GameAdapterSettingsDocumentDefinition document, Version minimum)
    {
        foreach (var mapping in document.Mappings)
        {
            if (mapping?.ExistingObject is not { } selection)
                continue;
            if (document.Kind != GameAdapterSettingsDocumentKind.Json)
                throw new InvalidDataException("Existing-object selections apply only to JSON settings documents.");
            ValidateJsonPointer(selection.ArrayPointer, "existing-object array pointer");
            RequireBoundedScalar(selection.IdentityProperty, 64, "existing-object identity property");
            RequireBoundedScalar(selection.IdentityValue, 128, "existing-object identity value");
        }
    }
}
