/*
 * Validates an adapter package manifest, writes it into canonical JSON envelopes, and decides
 * whether a package may replace one already accepted. ValidateManifestAndThrow parses the
 * compatibility versions once, then passes the minimum host version and the setting, port and
 * probe lookups it builds to the validators that follow. The unsigned envelope from
 * WriteCanonicalUnsignedEnvelope is prefixed by CreateSignatureInput to form the bytes that are
 * signed. WriteCanonicalManifestEnvelope writes the same envelope with the signature added.
 * CreateAcceptance records a verified package, and ValidateAcceptance later compares a newer
 * manifest against that record to reject rollback or equivocation.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Peldedex.Core.Packages;

public static partial class GameAdapterPackageV2Codec
{
    /// <summary>
    /// Throws InvalidDataException at the first rule broken and returns nothing on success. Order
    /// matters: the setting, port and probe lookups must exist before the validators that resolve
    /// references through them, and Presentation and Distribution are checked for null before their
    /// fields are read.
    /// </summary>
    public static void ValidateManifestAndThrow(GameAdapterPackageV2Manifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (!IsPackageId(manifest.PackageId) || !IsIdentifier(manifest.PublisherId, 64)) throw new InvalidDataException("The adapter package or publisher ID is not canonical.");
        // Parsed only so a malformed package version is rejected; the value is not used here.
        _ = ParseVersion(manifest.PackageVersion, "package version");
        // The parsed minimum host version drives every feature gate below. Version compares
        // component by component, so 0.9.100 is less than 0.9.112.
        Version minimum = ParseVersion(manifest.MinimumPeldedexVersion, "minimum Peldedex version");
        Version? maximum = manifest.MaximumPeldedexVersion is null
            ? null
            : ParseVersion(manifest.MaximumPeldedexVersion, "maximum Peldedex version");
        // The sequence starts at 1. The publication time must be UTC and a whole second:
        // 12:00:00.500 leaves 5,000,000 ticks after % TicksPerSecond, so it fails. A maximum
        // version, when present, may not be below the minimum.
        if (manifest.Sequence < 1 || minimum < EarliestV2PeldedexVersion
            || maximum is not null && minimum > maximum
            || manifest.PublishedAtUtc.Offset != TimeSpan.Zero
            || manifest.PublishedAtUtc.Ticks % TimeSpan.TicksPerSecond != 0)
            throw new InvalidDataException("The adapter sequence, publication time, or Peldedex compatibility range is invalid.");

        ValidatePresentation(manifest.Presentation);
        ValidateDistribution(manifest.Distribution, manifest.PackageId, minimum);
        // Relies on ValidateDistribution and ValidatePresentation having already thrown on null,
        // so both objects can be read here.
        if (manifest.Distribution.Kind == GameAdapterDistributionKind.HttpsZip
            && manifest.Presentation.MaximumInstances != 1)
            throw new InvalidDataException("HTTPS ZIP binary ownership currently supports exactly one profile per package.");

        // A null primary log skips both the version gate and the path check.
        string? primaryLog = manifest.Presentation.PrimaryLogRelativePath;
        if (primaryLog is not null)
        {
            if (minimum < new Version(0, 9, 60))
                throw new InvalidDataException("Explicit display logs require Peldedex 0.9.60 or newer.");
            RequireApprovedDataPath(primaryLog, manifest.Distribution, "primary display log", true);
        }

        // Capabilities must be present here because ValidateReadiness reads SupportsConnectionTest
        // from it further down.
        if (manifest.Capabilities is null) throw new InvalidDataException("The adapter capability declaration is absent.");
        // The returned lookup is passed to the port, launch, probe, player, capability,
        // settings-document, firewall and credential validators.
        IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings = ValidateSettings(manifest.Settings);
        ValidateExplicitAcceptanceSettings(manifest.Settings, minimum);
        // Example: a RandomName default with a minimum of 0.9.100 fails, because 0.9.100 <
        // 0.9.112.
        if (manifest.Settings.Any(value => value.DefaultKind == GameAdapterDefaultValueKind.RandomName)
            && minimum < new Version(0, 9, 112))
            throw new InvalidDataException("Random name defaults require Peldedex 0.9.112 or newer.");
        if (manifest.Settings.Any(value => value.CharacterPolicy == GameAdapterCharacterPolicy.SingleDirectoryAscii)
            && minimum < new Version(0, 9, 90))
            throw new InvalidDataException("Single-directory text settings require Peldedex 0.9.90 or newer.");
        // Ports are validated against the settings lookup, so a port may refer to a setting
        // through ValueSettingId.
        IReadOnlyDictionary<string, GameAdapterPortDefinition> ports = ValidatePorts(manifest.Ports, settings);
        if (manifest.Ports.Any(port => port.ValueSettingId is not null) && minimum < new Version(0, 9, 60))
            throw new InvalidDataException("Setting-bound ports require Peldedex 0.9.60 or newer.");
        ValidateLaunch(manifest.Launch, manifest.Distribution, settings, ports, minimum);
        IReadOnlyDictionary<string, GameAdapterProbeDefinition> probes = ValidateProbes(
            manifest.Probes, manifest.Distribution, settings, ports);
        if (manifest.Probes.Any(probe => probe.SourceKind == GameAdapterProbeSourceKind.GameSpy4)
            && minimum < new Version(0, 9, 123))
            throw new InvalidDataException("GameSpy4 local status queries require Peldedex 0.9.123 or newer.");
        if (manifest.Probes.Any(probe => probe.MatchKind == GameAdapterProbeMatchKind.SteamA2sInfoResponding)
            && minimum < new Version(0, 9, 119))
            throw new InvalidDataException("Steam A2S INFO count evidence requires Peldedex 0.9.119 or newer.");
        if (manifest.Probes.Any(probe =>
                probe.MatchKind == GameAdapterProbeMatchKind.UnrealReadyLogMarker)
            && minimum < new Version(0, 9, 121))
            throw new InvalidDataException("Timestamped Unreal ready markers require Peldedex 0.9.121 or newer.");
        // Probes without ambiguous prefixes are skipped; the rules below apply only to probes that
        // declare them.
        foreach (GameAdapterProbeDefinition probe in manifest.Probes)
        {
            IReadOnlyList<string>? prefixes = probe.AmbiguousLinePrefixes;
            if (prefixes is null)
            {
                continue;
            }

            // Requires host 0.9.111, between 1 and 8 prefixes, text-prefix source and match kinds,
            // a Ready or Listening result, and no duplicates under ordinal comparison. For
            // example, ["a","a"] gives a distinct count of 1 against a count of 2, so it is
            // rejected.
            if (minimum < new Version(0, 9, 111) ||
                prefixes.Count is < 1 or > 8 ||
                probe.SourceKind != GameAdapterProbeSourceKind.TextPrefix ||
                probe.MatchKind != GameAdapterProbeMatchKind.TextPrefix ||
                probe.Result is not
                    (GameAdapterProbeResultKind.Ready or
                     GameAdapterProbeResultKind.Listening) ||
                prefixes.Distinct(StringComparer.Ordinal).Count() != prefixes.Count)
            {
                throw new InvalidDataException("Ambiguous line prefixes require host 0.9.111 and a bounded text player-event probe.");
            }

            foreach (string prefix in prefixes)
            {
                // Each prefix is also bounded to 128 characters.
                RequireBoundedScalar(prefix, 128, "ambiguous line prefix", false);
            }
        }
        ValidateNativeFileOutput(manifest, minimum);
        ValidateProcess(manifest.Process, manifest.Launch, manifest.Distribution, probes, ports);
        // Applies only when the minimum is at least 0.9.119. A probe-set first run must stop after
        // completion, use neither output capture nor native file output, and have at least one
        // settings document with the native-first-run write mode. Null document entries are passed
        // over by the ?. access.
        if (minimum >= new Version(0, 9, 119)
            && manifest.Process.FirstRun is { Provider: GameAdapterFirstRunProviderKind.ProbeSet } firstRun
            && (!firstRun.StopAfterCompletion
                || manifest.Process.OutputCapture is not null
                || manifest.Process.NativeFileOutput is not null
                || manifest.SettingsDocuments is null
                || !manifest.SettingsDocuments.Any(document => document?.WriteMode ==
                    GameAdapterSettingsWriteMode.NativeFirstRunThenPreserveUnknown)))
            throw new InvalidDataException("Probe-set native bootstrap requires a native-first-run settings document, stop-after-completion and no managed output handlers.");
        ValidateHttpsZipExecutableCoverage(manifest);
        // Readiness receives the probe lookup, the process declaration and the connection-test
        // capability.
        ValidateReadiness(
            manifest.Readiness,
            probes,
            manifest.Process,
            minimum,
            manifest.Capabilities.SupportsConnectionTest);
        if (manifest.Probes.Any(probe => probe.PortOffset != 0) && minimum < new Version(0, 9, 60))
            throw new InvalidDataException("Steam query port offsets require Peldedex 0.9.60 or newer.");
        // Either an Any ready-probe match or a Valheim active-session probe raises the required
        // host version to 0.9.60.
        if ((manifest.Readiness.ReadyProbeMatch == GameAdapterReadyProbeMatch.Any ||
             manifest.Probes.Any(probe => probe.MatchKind == GameAdapterProbeMatchKind.ValheimActiveSession)) &&
            minimum < new Version(0, 9, 60))
            throw new InvalidDataException("Alternative readiness evidence requires Peldedex 0.9.60 or newer.");
        // Uses an exact ordinal match, so only the package ID "valheim" may use this match kind.
        if (manifest.Probes.Any(probe => probe.MatchKind == GameAdapterProbeMatchKind.ValheimActiveSession)
            && manifest.PackageId != "valheim")
            throw new InvalidDataException("Valheim active-session evidence is restricted to the reviewed Valheim package.");
        if (manifest.Probes.Any(probe => probe.SourceKind == GameAdapterProbeSourceKind.TextFile) && minimum < new Version(0, 9, 60))
            throw new InvalidDataException("Typed text-file evidence requires Peldedex 0.9.60 or newer.");
        // Likewise, only the package ID "core-keeper" may use the Core Keeper GameInfo match kind.
        if (manifest.Probes.Any(probe => probe.MatchKind == GameAdapterProbeMatchKind.CoreKeeperGameInfo)
            && manifest.PackageId != "core-keeper")
            throw new InvalidDataException("Core Keeper GameInfo evidence is restricted to the reviewed Core Keeper package.");

        ValidatePlayers(manifest.Players, probes, settings);
        ValidateOutputAndEventLog(manifest, minimum, probes);
        ValidateStoreUrl(manifest.Presentation.StoreUrl, minimum);
        // SaveData may be null. Each ?. comparison against true treats null as false, so a missing
        // save declaration skips this block.
        GameAdapterSaveDefinition? saveData = manifest.SaveData;
        if (saveData?.SupportsBackup == true ||
            saveData?.SupportsRestore == true ||
            saveData?.SupportsImport == true)
        {
            // A null Roots list counts as having no portable root.
            bool hasPortableRoot = saveData.Roots?.Any(
                static root => root?.Provider ==
                    GameAdapterSaveProviderKind.PortableDirectory) == true;
            if (hasPortableRoot)
            {
                if (minimum < new Version(0, 9, 69))
                    throw new InvalidDataException("Enabled portable-directory save operations require Peldedex 0.9.69 or newer.");
                // Needs exactly one root, a stopped server, backup and restore both on or both
                // off, and import only together with both. Backup on with restore off fails the
                // pairing test. Import on with both off passes the pairing test but fails the
                // import clause.
                if (saveData.Roots.Count != 1
                    || !saveData.RequiresStoppedServer
                    || (saveData.SupportsBackup != saveData.SupportsRestore)
                    || (saveData.SupportsImport
                        && (!saveData.SupportsBackup || !saveData.SupportsRestore)))
                    throw new InvalidDataException("Enabled portable-directory saves require one stopped-server root, paired backup/restore, and import safety backup/restore support.");
            }
        }
        if (manifest.Players.WorldPresentation is not null && minimum < new Version(0, 9, 46))
            throw new InvalidDataException("World presentation requires Peldedex 0.9.46 or newer.");
        if (manifest.Probes.Any(probe => probe.MatchKind == GameAdapterProbeMatchKind.UnrealWorldLogPattern) && minimum < new Version(0, 9, 46))
            throw new InvalidDataException("Unreal world log patterns require Peldedex 0.9.46 or newer.");
        ValidateCapabilityBindings(manifest.Capabilities, manifest.Players, settings, probes);
        ValidateSettingsDocuments(manifest.SettingsDocuments, manifest.Distribution,
            manifest.Process, settings, ports, minimum);
        ValidateConsoleOwnerProvider(manifest, minimum);
        ValidateValheimBreakSaveExit(manifest, minimum);
        ValidateCoreKeeperCloseSaveExit(manifest, minimum);
        ValidateEnshroudedBreakSaveExit(manifest, minimum);
        ValidateRoleCredentials(manifest, minimum, settings);
        ValidateSaveData(manifest.SaveData, manifest.Distribution,
            manifest.Capabilities, minimum, manifest);
        // A binary-string probe needs host 0.9.115 and a portable root under
        // "Data/Servers/{profile-id}/" that has a required file with MinimumBytes > 0 whose joined
        // path equals the probe source. For example, root ".../world" with file "meta.bin" must
        // match ".../world/meta.bin".
        foreach (GameAdapterProbeDefinition probe in manifest.Probes.Where(probe => probe.BinaryString is not null))
        {
            if (minimum < new Version(0, 9, 115) || !manifest.SaveData.Roots.Any(root =>
                    root.Provider == GameAdapterSaveProviderKind.PortableDirectory
                    && root.RelativePath.StartsWith(
                        "Data/Servers/{profile-id}/", StringComparison.Ordinal)
                    && root.RequiredFiles?.Any(file =>
                        file.MinimumBytes > 0
                        && probe.SourceRelativePath == root.RelativePath + "/" + file.RelativePath) == true))
                throw new InvalidDataException("Binary world metadata requires host115 and one exact required file in the profile's declared portable save root.");
        }
        // A StarRupture world-set root pins the whole manifest. It requires one root named
        // "native" at the install directory plus "/StarRupture/Saved/SaveGames", a fixed Steam app
        // ID, a single instance, and a settings-document list that is present but empty. It also
        // requires a -userdir= argument, two required 64-character random password settings, and a
        // save interval fixed at exactly 300.
        if (manifest.SaveData.Roots.Any(root => root.Provider ==
                GameAdapterSaveProviderKind.StarRuptureWorldSet))
        {
            var roots = manifest.SaveData.Roots;
            if (minimum < new Version(0, 9, 73)
                || !manifest.SaveData.RequiresStoppedServer
                || manifest.SaveData.RestoreKind != GameAdapterSaveRestoreKind.AtomicDirectorySwap
                || roots.Count != 1
                || roots[0].Id != "native"
                || roots[0].Provider != GameAdapterSaveProviderKind.StarRuptureWorldSet
                || roots[0].RelativePath !=
                    manifest.Distribution.InstallDirectoryRelativePath +
                    "/StarRupture/Saved/SaveGames"
                || manifest.Distribution.SteamAppId != 3809400
                || manifest.Presentation.MaximumInstances != 1
                || manifest.SettingsDocuments is null
                || manifest.SettingsDocuments.Count != 0
                || !manifest.Launch.Arguments.Any(argument =>
                    argument.Kind == GameAdapterValueKind.RootRelativePath
                    && argument.Prefix == "-userdir=" &&
                    argument.Value ==
                        manifest.Distribution.InstallDirectoryRelativePath +
                        "/StarRupture")
                || new[] { "password", "admin-password" }.Any(id =>
                    !manifest.Settings.Any(setting =>
                        setting.Id == id
                        && setting.Kind == GameAdapterSettingKind.Password
                        && setting.Required
                        && setting.MaximumLength == 64
                        && setting.CharacterPolicy == GameAdapterCharacterPolicy.AsciiToken
                        && setting.DefaultKind == GameAdapterDefaultValueKind.RandomPassword))
                || !manifest.Settings.Any(setting =>
                    setting.Id == "save-interval-seconds"
                    && setting.Kind == GameAdapterSettingKind.Integer
                    && setting.Required
                    && setting.Minimum == 300
                    && setting.Maximum == 300
                    && setting.DefaultKind == GameAdapterDefaultValueKind.Literal
                    && setting.DefaultValue == "300"))
                throw new InvalidDataException("StarRupture saves require host 0.9.73, its measured native root/userdir, stopped atomic publication and reviewed protected password settings.");
        }
        // The remaining validators cover transfer safety, firewall, live checks, host-primitive
        // bindings, prerequisites and files. ValidateFiles runs last.
        ValidateSatelliteTransferSafety(
            manifest.SatelliteTransferSafety,
            manifest.PackageId,
            manifest.Distribution);
        ValidateFirewall(manifest.Firewall, manifest.Distribution, manifest.Capabilities, settings, ports);
        ValidateLiveExternalChecks(manifest.Firewall, probes, manifest.Capabilities, minimum);
        ValidateTypedHostPrimitiveBindings(
            manifest.PackageId,
            manifest.Process,
            manifest.SaveData,
            manifest.Players);
        ValidatePrerequisites(
            manifest.Prerequisites,
            manifest.Distribution,
            manifest.PackageId,
            manifest.PublisherId,
            minimum);
        ValidateFiles(manifest);
    }

    /// <summary>
    /// Produces the unsigned envelope bytes that are hashed and signed. The key ID must be 64
    /// lowercase hex characters, the length of a SHA-256 digest in hex.
    /// </summary>
    public static byte[] WriteCanonicalUnsignedEnvelope(GameAdapterPackageV2Manifest manifest, string signingKeyId)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (!IsLowerHex(signingKeyId, 64))
            throw new InvalidDataException("The signing key ID is not canonical lower hexadecimal SHA-256.");
        // The manifest is serialized first so it can be embedded raw as the Payload value, with no
        // extra escaping.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false });
        WriteEnvelopePrefix(writer, signingKeyId, payload);
        writer.WriteEndObject();
        // Utf8JsonWriter buffers its output, so without Flush the stream could still be empty or
        // incomplete when ToArray runs.
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Same header and payload as the unsigned form, followed by a Signature property. The
    /// signature is parsed only to reject a malformed value before it is written.
    /// </summary>
    public static byte[] WriteCanonicalManifestEnvelope(GameAdapterPackageV2Manifest manifest, string signingKeyId, string signature)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (!IsLowerHex(signingKeyId, 64))
            throw new InvalidDataException("The signing key ID is not canonical lower hexadecimal SHA-256.");
        _ = ParseSignature(signature);
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false });
        WriteEnvelopePrefix(writer, signingKeyId, payload);
        writer.WriteString("Signature", signature);
        writer.WriteEndObject();
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Prepends the ASCII SignatureDomain to the envelope, so a signature over the same envelope
    /// bytes in another context does not verify here. For example, a 10-byte prefix and a 500-byte
    /// envelope give 510 bytes, with the envelope starting at offset 10.
    /// </summary>
    public static byte[] CreateSignatureInput(ReadOnlySpan<byte> canonicalUnsignedEnvelope)
    {
        byte[] prefix = System.Text.Encoding.ASCII.GetBytes(SignatureDomain);
        var output = new byte[prefix.Length + canonicalUnsignedEnvelope.Length];
        prefix.CopyTo(output, 0);
        canonicalUnsignedEnvelope.CopyTo(output.AsSpan(prefix.Length));
        return output;
    }

    /// <summary>
    /// Captures the identity, version, sequence and unsigned-envelope hash that ValidateAcceptance
    /// later receives as the prior acceptance.
    /// </summary>
    public static GameAdapterPackageV2Acceptance CreateAcceptance(VerifiedGameAdapterPackageV2 verified) =>
        new()
        {
            PackageId = verified.Manifest.PackageId,
            PublisherId = verified.Manifest.PublisherId,
            SigningKeyId = verified.SigningKeyId,
            PackageVersion = verified.Manifest.PackageVersion,
            Sequence = verified.Manifest.Sequence,
            UnsignedEnvelopeSha256 = verified.UnsignedEnvelopeSha256
        };

    /// <summary>
    /// Returns true only when the header fields match the expected constants and key ID, and the
    /// payload re-serializes to the same bytes as the given manifest. A JsonException yields false
    /// instead of an exception.
    /// </summary>
    internal static bool IsManifestBoundToVerifiedUnsignedEnvelope(
        GameAdapterPackageV2Manifest manifest,
        string signingKeyId,
        ReadOnlySpan<byte> unsignedEnvelope)
    {
        try
        {
            using var document = JsonDocument.Parse(unsignedEnvelope.ToArray());
            JsonElement root = document.RootElement;
            // The root must carry exactly the unsigned property set, so an envelope that also
            // contains a Signature is not accepted here.
            RequireExactProperties(root, UnsignedRootProperties, "unsigned adapter manifest envelope");
            if (root.GetProperty("SchemaVersion").GetInt32() != SchemaVersion ||
                !string.Equals(root.GetProperty("PackageType").GetString(), PackageType, StringComparison.Ordinal) ||
                !string.Equals(root.GetProperty("SigningAlgorithm").GetString(), SigningAlgorithm, StringComparison.Ordinal) ||
                !string.Equals(root.GetProperty("SigningKeyId").GetString(), signingKeyId, StringComparison.Ordinal))
                return false;

            GameAdapterPackageV2Manifest? parsed = root
                .GetProperty("Payload")
                .Deserialize<GameAdapterPackageV2Manifest>(JsonOptions);
            // Both sides are compared after passing through JsonOptions serialization. Whitespace
            // or property-order differences in the raw payload therefore do not matter, only the
            // values that serialize.
            return parsed is not null &&
                   JsonSerializer.SerializeToUtf8Bytes(parsed, JsonOptions).AsSpan()
                       .SequenceEqual(
                           JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the opening brace and the header fields in a fixed order, then the raw payload, which
    /// keeps the output byte-stable. The caller must add any Signature and close the object. With
    /// skipInputValidation false, the writer checks that the payload is valid JSON.
    /// </summary>
    private static void WriteEnvelopePrefix(Utf8JsonWriter writer, string signingKeyId, ReadOnlySpan<byte> payload)
    {
        writer.WriteStartObject();
        writer.WriteNumber("SchemaVersion", SchemaVersion);
        writer.WriteString("PackageType", PackageType);
        writer.WriteString("SigningAlgorithm", SigningAlgorithm);
        writer.WriteString("SigningKeyId", signingKeyId);
        writer.WritePropertyName("Payload");
        writer.WriteRawValue(payload, skipInputValidation: false);
    }

    /// <summary>
    /// Shared form of the two public writers; a null signature yields the unsigned envelope.
    /// </summary>
    private static byte[] WriteEnvelopeWithPayload(string signingKeyId, ReadOnlySpan<byte> payload, string? signature)
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false });
        WriteEnvelopePrefix(writer, signingKeyId, payload);
        if (signature is not null) writer.WriteString("Signature", signature);
        writer.WriteEndObject();
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Returns false when there is no prior acceptance or the sequence has advanced, and true when
    /// the same sequence carries the same hash. Example with a prior of sequence 3 at 1.2.0:
    /// sequence 2 throws; sequence 4 at 1.2.0 returns false; sequence 3 with the same hash returns
    /// true; sequence 3 with a different hash throws. A lower package version throws even at a
    /// higher sequence.
    /// </summary>
    private static bool ValidateAcceptance(
        GameAdapterPackageV2Manifest manifest,
        IGameAdapterPackageV2Trust trust,
        Version packageVersion,
        string unsignedSha256,
        GameAdapterPackageV2Acceptance? prior)
    {
        if (prior is null) return false;
        // A package ID stays bound to its first publisher, and the prior signing key must still be
        // accepted by the trust set.
        if (!string.Equals(prior.PackageId, manifest.PackageId, StringComparison.Ordinal) ||
            !string.Equals(prior.PublisherId, manifest.PublisherId, StringComparison.Ordinal) ||
            !GameAdapterTrustKeys.Accepts(trust, prior.SigningKeyId))
            throw new InvalidDataException("The package ID is already owned by a different publisher or signing key.");

        Version acceptedVersion = ParseVersion(prior.PackageVersion, "accepted package version");
        if (!IsLowerHex(prior.UnsignedEnvelopeSha256, 64) || prior.Sequence < 1 ||
            manifest.Sequence < prior.Sequence || packageVersion < acceptedVersion)
            throw new InvalidDataException("The adapter package attempts to roll back accepted sequence or version evidence.");
        if (manifest.Sequence != prior.Sequence) return false;
        if (!string.Equals(prior.UnsignedEnvelopeSha256, unsignedSha256, StringComparison.Ordinal))
            throw new InvalidDataException("The adapter package equivocates at an already accepted sequence.");
        return true;
    }

    /// <summary>
    /// Display text limits are 80, 512 and 256 characters. "#1a2b3c" passes, while "#1A2B3C" fails
    /// because uppercase digits are outside the allowed set. Disk size runs from 1 MiB (2^20) to 2
    /// TiB (2^41), instances from 1 to 16, and the icon may only be absent or "assets/icon.png".
    /// </summary>
    private static void ValidatePresentation(GameAdapterPresentationDefinition? value)
    {
        if (value is null) throw new InvalidDataException("The package presentation declaration is absent.");
        RequireDisplayText(value.DisplayName, 80, "package display name");
        RequireDisplayText(value.Description, 512, "package description");
        RequireDisplayText(value.ConnectionSummary, 256, "connection summary");
        if (value.TileColor.Length != 7 || value.TileColor[0] != '#' ||
            value.TileColor.AsSpan(1).ContainsAnyExcept("0123456789abcdef"))
            throw new InvalidDataException("The package tile color must be canonical #rrggbb.");
        if (value.EstimatedRequiredDiskBytes is < 1_048_576 or > 2_199_023_255_552 ||
            value.MaximumInstances is < 1 or > 16 ||
            (value.IconPath is not null && !string.Equals(value.IconPath, "assets/icon.png", StringComparison.Ordinal)))
            throw new InvalidDataException("The package presentation limits or icon path are invalid.");
    }

    /// <summary>
    /// Checks the distribution declaration, which takes either the HTTPS ZIP form or the SteamCMD
    /// form.
    /// </summary>
    private static void ValidateDistribution(
        GameAdapterDistributionDefinition? value,
        string packageId,
        Version minimum)
    {
        if (value is null)
            throw new InvalidDataException("The package distribution declaration is absent.");

        if (value.Kind == GameAdapterDistributionKind.HttpsZip)
        {
            // For package "foo", the install directory must be exactly "Runtime/Games/foo", with
            // Steam app ID 0 and validation before launch.
            if (minimum < new Version(0, 9, 77)
                || value.SteamAppId != 0
                || !string.Equals(
                    value.InstallDirectoryRelativePath,
                    "Runtime/Games/" + packageId,
                    StringComparison.Ordinal)
                || !value.ValidateBeforeLaunch)
                throw new InvalidDataException("HTTPS ZIP distribution requires host 0.9.77, an isolated package runtime root, validation, and no Steam identity.");
            ValidateHttpsZipDistribution(
                value.HttpsZip,
                value.InstallDirectoryRelativePath);
            ValidateHttpsRawFiles(
                value.HttpsZip,
                value.InstallDirectoryRelativePath,
                minimum);
            // Returns early so the SteamCMD rules below never apply to HTTPS ZIP packages.
            return;
        }

        // Any kind other than HttpsZip must be SteamCmd with a non-zero app ID and no HTTPS ZIP
        // fields, so unknown kinds are rejected.
        if (value.Kind != GameAdapterDistributionKind.SteamCmd
            || value.SteamAppId == 0
            || value.HttpsZip is not null)
            throw new InvalidDataException(
                "SteamCMD distribution requires a non-zero SteamCMD application declaration and no HTTPS ZIP fields; unknown distribution kinds are unsupported.");
        RequireCanonicalPath(value.InstallDirectoryRelativePath, "SteamCMD install directory");
        // The canonical path must sit under the SteamCMD common directory and be at most 240
        // characters long.
        if (!value.InstallDirectoryRelativePath.StartsWith("Runtime/SteamCMD/steamapps/common/", StringComparison.Ordinal) ||
            value.InstallDirectoryRelativePath.Length > 240)
            throw new InvalidDataException("The adapter install directory must remain under the portable SteamCMD common directory.");
    }
}
