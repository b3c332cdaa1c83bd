/*
 * Checks that an unsigned V2 adapter manifest is acceptable, and writes a manifest into a compact
 * JSON envelope tagged with a signing key ID. Validation first replaces the manifest with the
 * result of GameAdapterInstallCopy.ToDeclared. It then checks identity, versions, sequence and
 * publication time. Next it builds the settings, ports and probes lookups that later
 * cross-reference checks receive, so those three calls must stay ahead of the helpers that take
 * them. Most inline checks follow one pattern: a manifest that uses a feature must declare a
 * minimum Peldedex version at least as new as the host that introduced it, and a few features are
 * tied to one package ID. Rejection is by exception; returning normally means every check passed.
 */
using System.Buffers.Binary;
using System.Formats.Asn1;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Peldedex.Core.Packages;

/// <summary>Serializes and verifies the closed Game Adapter Package signed V2 contract.</summary>
public static partial class GameAdapterPackageV2Codec
{
    /// <summary>Validates an unsigned V2 manifest as if all signed members are present.</summary>
    public static void ValidateManifestAndThrow(GameAdapterPackageV2Manifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The local is reassigned, so every check below runs against the object ToDeclared
        // returns, not the caller's argument.
        manifest = GameAdapterInstallCopy.ToDeclared(manifest);
        if (!IsPackageId(manifest.PackageId) || !IsIdentifier(manifest.PublisherId, 64))
        {
            throw new InvalidDataException("The adapter package or publisher ID is not canonical.");
        }

        // The parsed package version is discarded; the call matters only for whatever check
        // ParseVersion makes on the text.
        ParseVersion(manifest.PackageVersion, "package version");
        Version minimum = ParseVersion(manifest.MinimumPeldedexVersion, "minimum Peldedex version");
        // A null maximum means the manifest sets no upper bound; the minimum-versus-maximum
        // comparison below is then skipped.
        Version? maximum = manifest.MaximumPeldedexVersion is null ? null : ParseVersion(manifest.MaximumPeldedexVersion, "maximum Peldedex version");
        // Rejects a sequence below 1, a minimum older than EarliestV2PeldedexVersion, a minimum
        // above the maximum (equal is allowed), a non-UTC offset, and any sub-second part. For
        // example, a time of 12:00:00.5 leaves 5,000,000 ticks after dividing by TicksPerSecond,
        // so it fails.
        if (manifest.Sequence < 1 || minimum < EarliestV2PeldedexVersion || (maximum is not null && minimum > maximum) || manifest.PublishedAtUtc.Offset != TimeSpan.Zero || manifest.PublishedAtUtc.Ticks % TimeSpan.TicksPerSecond != 0)
        {
            throw new InvalidDataException("The adapter sequence, publication time, or Peldedex compatibility range is invalid.");
        }

        ValidatePresentation(manifest.Presentation);
        ValidateDistribution(manifest.Distribution, manifest.PackageId, minimum);
        string? primaryLogPath = manifest.Presentation.PrimaryLogRelativePath;
        if (primaryLogPath is not null)
        {
            // Version compares its parts numerically, so 0.9.100 counts as newer than 0.9.60. A
            // minimum of 0.9.59 fails here and 0.9.60 passes; every later host gate works the same
            // way.
            if (minimum < new Version(0, 9, 60))
            {
                throw new InvalidDataException("Explicit display logs require Peldedex 0.9.60 or newer.");
            }
            RequireApprovedDataPath(primaryLogPath, manifest.Distribution, "primary display log", allowFile: true);
        }
        // This null check must come before ValidateReadiness and the capability and firewall
        // helpers, which read manifest.Capabilities directly.
        if (manifest.Capabilities is null)
        {
            throw new InvalidDataException("The adapter capability declaration is absent.");
        }
        // The returned lookup of settings is passed to the port, launch, probe, player,
        // capability, settings-document, role-credential and firewall checks.
        IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings = ValidateSettings(manifest.Settings);
        ValidateExplicitAcceptanceSettings(manifest.Settings, minimum);
        ValidateBooleanLabels(manifest.Settings, minimum);
        // Only Text settings that carry Choices trigger this gate; Choices on other kinds are left
        // to the helpers above.
        if (manifest.Settings.Any(static value => value.Kind == GameAdapterSettingKind.Text && value.Choices is not null) && minimum < TextChoicesMinimumHost)
        {
            throw new InvalidDataException($"Choices on a text setting require Peldedex {TextChoicesMinimumHost} or newer.");
        }
        if (manifest.Settings.Any(static value => value.DefaultKind == GameAdapterDefaultValueKind.RandomName) && minimum < new Version(0, 9, 112))
        {
            throw new InvalidDataException("Random name defaults require Peldedex 0.9.112 or newer.");
        }
        if (manifest.Settings.Any(static value => value.CharacterPolicy == GameAdapterCharacterPolicy.SingleDirectoryAscii) && minimum < new Version(0, 9, 90))
        {
            throw new InvalidDataException("Single-directory text settings require Peldedex 0.9.90 or newer.");
        }
        if (manifest.Settings.Any(static value => value.CharacterPolicy == GameAdapterCharacterPolicy.CommandLineText) && minimum < new Version(0, 9, 172))
        {
            throw new InvalidDataException("Command-line text settings require Peldedex 0.9.172 or newer.");
        }
        if (manifest.Settings.Any(static value => value.CharacterPolicy == GameAdapterCharacterPolicy.SourceConsoleText) && minimum < new Version(0, 9, 183))
        {
            throw new InvalidDataException("Source console text settings require Peldedex 0.9.183 or newer.");
        }
        // One gate covers two policies, so either one alone requires 0.9.281.
        if (manifest.Settings.Any(static value => value.CharacterPolicy is GameAdapterCharacterPolicy.YamlPlainHostNameText or GameAdapterCharacterPolicy.SafeCommandLineWordOrQuotedSentence) && minimum < new Version(0, 9, 281))
        {
            throw new InvalidDataException("Plain YAML text and command-line word settings require Peldedex 0.9.281 or newer.");
        }

        // The port lookup depends on the settings lookup because ports may name a setting that
        // supplies their value.
        IReadOnlyDictionary<string, GameAdapterPortDefinition> ports = ValidatePorts(manifest.Ports, settings);
        if (manifest.Ports.Any(static port => port.ValueSettingId is not null) && minimum < new Version(0, 9, 60))
        {
            throw new InvalidDataException("Setting-bound ports require Peldedex 0.9.60 or newer.");
        }
        ValidateLaunch(manifest.Launch, manifest.Distribution, settings, ports, minimum);
        // The probe lookup feeds the process, readiness, player, capability binding and live
        // external check validators.
        IReadOnlyDictionary<string, GameAdapterProbeDefinition> probes = ValidateProbes(manifest.Probes, manifest.Distribution, settings, ports);
        if (manifest.Probes.Any(static probe => probe.SourceKind == GameAdapterProbeSourceKind.GameSpy4) && minimum < new Version(0, 9, 123))
        {
            throw new InvalidDataException("GameSpy4 local status queries require Peldedex 0.9.123 or newer.");
        }
        if (manifest.Probes.Any(static probe => probe.SourceKind == GameAdapterProbeSourceKind.SampQuery) && minimum < SampQueryMinimumHost)
        {
            throw new InvalidDataException("SA-MP query probes require Peldedex 0.9.322 or newer.");
        }
        if (manifest.Probes.Any(static probe => probe.SourceKind == GameAdapterProbeSourceKind.TcpConsoleQuery) && minimum < ConsoleQueryMinimumHost)
        {
            throw new InvalidDataException("Console query probes require Peldedex 0.9.301 or newer.");
        }
        if (manifest.Probes.Any(static probe => probe.SourceKind == GameAdapterProbeSourceKind.HttpJsonQuery) && minimum < HttpQueryMinimumHost)
        {
            throw new InvalidDataException("HTTP query probes require Peldedex 0.9.303 or newer.");
        }
        // Probes whose HttpQuery is null do not match the property pattern, so they are skipped by
        // this gate. Otherwise a missing password setting or an object roster each needs the later
        // host.
        if (manifest.Probes.Any(static probe => probe.SourceKind == GameAdapterProbeSourceKind.HttpJsonQuery && probe.HttpQuery is { } query && (query.PasswordSettingId is null || query.RosterIsObject)) && minimum < HttpQueryWithoutPasswordMinimumHost)
        {
            throw new InvalidDataException("HTTP query probes without a password or with an object roster require Peldedex 0.9.304 or newer.");
        }
        // A null HttpQuery is treated as false, so only probes that explicitly read a bare count
        // are gated.
        if (manifest.Probes.Any(static probe => probe.SourceKind == GameAdapterProbeSourceKind.HttpJsonQuery && (probe.HttpQuery?.RosterIsCount ?? false)) && minimum < HttpQueryCountMinimumHost)
        {
            throw new InvalidDataException("HTTP query probes that read a bare player count require Peldedex 0.9.323 or newer.");
        }
        // Runs after the HTTP probe gates, so by then every HTTP query probe is known to meet its
        // host minimum.
        ValidateHttpQueryPortsHaveNoFirewallRule(manifest);
        if (manifest.Probes.Any(static probe => probe.MatchKind == GameAdapterProbeMatchKind.SteamA2sInfoResponding) && minimum < new Version(0, 9, 119))
        {
            throw new InvalidDataException("Steam A2S INFO count evidence requires Peldedex 0.9.119 or newer.");
        }
        // This is stricter than the check above. A minimum of 0.9.119 allows an A2S probe, but the
        // same probe with a NonEmptyText predicate still needs 0.9.229.
        if (manifest.Probes.Any(static probe => probe.MatchKind == GameAdapterProbeMatchKind.SteamA2sInfoResponding && probe.ValuePredicate == GameAdapterProbeValuePredicate.NonEmptyText) && minimum < new Version(0, 9, 229))
        {
            throw new InvalidDataException("A Steam A2S INFO probe that needs a map name requires Peldedex 0.9.229 or newer.");
        }
        if (manifest.Probes.Any(static probe => probe.MatchKind == GameAdapterProbeMatchKind.UnrealReadyLogMarker) && minimum < new Version(0, 9, 121))
        {
            throw new InvalidDataException("Timestamped Unreal ready markers require Peldedex 0.9.121 or newer.");
        }
        if (manifest.Probes.Any(static probe => probe.MatchKind == GameAdapterProbeMatchKind.DatedLogPattern) && minimum < DatedLogPatternMinimumHost)
        {
            throw new InvalidDataException("Dated log patterns require a newer Peldedex.");
        }
        foreach (GameAdapterProbeDefinition probe in manifest.Probes)
        {
            // A null prefix list skips the probe. An empty list is present, fails the 1 to 8 count
            // rule, and is rejected.
            if (probe.AmbiguousLinePrefixes is { } ambiguousLinePrefixes)
            {
                var supportedResult = probe.Result is GameAdapterProbeResultKind.PlayerJoined or GameAdapterProbeResultKind.PlayerLeft;
                // All of these must hold: host 0.9.111 or newer; one to eight prefixes; a TextFile
                // source; a LogPattern or UnrealEventLogPattern match; and a PlayerJoined or
                // PlayerLeft result.
                if (minimum < new Version(0, 9, 111) ||
                    ambiguousLinePrefixes.Count is < 1 or > 8 ||
                    probe.SourceKind != GameAdapterProbeSourceKind.TextFile ||
                    probe.MatchKind is not (GameAdapterProbeMatchKind.LogPattern or GameAdapterProbeMatchKind.UnrealEventLogPattern) ||
                    !supportedResult ||
                    ambiguousLinePrefixes.Distinct(StringComparer.Ordinal).Count() != ambiguousLinePrefixes.Count)
                {
                    throw new InvalidDataException("Ambiguous line prefixes require host 0.9.111 and a bounded text player-event probe.");
                }
                foreach (string prefix in ambiguousLinePrefixes)
                {
                    // Each prefix must be a single line of at most 128 characters.
                    RequireBoundedScalar(prefix, 128, "ambiguous line prefix", multiline: false);
                }
            }
        }
        ValidateNativeFileOutput(manifest, minimum);
        ValidateStallRules(manifest, minimum);
        ValidateProbeFailureMessages(manifest, minimum);
        ValidateMapLists(manifest, minimum);
        ValidateDigitsPatternParts(manifest, minimum);
        ValidateInitialCopies(manifest, minimum);
        // Exactly 600 seconds is allowed on any host; only values above it need 0.9.323.
        if (manifest.Process.StartupTimeoutSeconds > 600 && minimum < new Version(0, 9, 323))
        {
            throw new InvalidDataException("A startup allowance over 600 seconds needs Peldedex 0.9.323 or newer.");
        }
        // Zero spacing always passes. Any other value needs all three of: host 0.9.323, a value
        // from 30 to 600 inclusive, and MaximumInstances of at least 2. A spacing of 15 is
        // rejected even on a new host.
        if (manifest.Process.StartSpacingSeconds is not 0
            && !(minimum >= new Version(0, 9, 323) && manifest.Process.StartSpacingSeconds is >= 30 and <= 600 && manifest.Presentation.MaximumInstances >= 2)) { throw new InvalidDataException("A start spacing of 30 to 600 seconds needs Peldedex 0.9.323 and a game that allows more than one server."); }
        ValidateMods(manifest, minimum);
        ValidateProcess(manifest.Process, manifest.Launch, manifest.Distribution, probes, ports);
        // This rule applies only when the minimum is 0.9.119 or newer and the first-run provider
        // is ProbeSet.
        if (minimum >= new Version(0, 9, 119)
            && manifest.Process.FirstRun is
            {
                Provider: GameAdapterFirstRunStateProviderKind.ProbeSet,
            } firstRun
            && !(firstRun.StopAfterCompletion
                && manifest.Process is { OutputCapture: null, NativeFileOutput: null }
                && manifest.SettingsDocuments?.Any(static document => document?.WriteMode == GameAdapterSettingsWriteMode.NativeFirstRunThenPreserveUnknown) == true))
        {
            throw new InvalidDataException("Probe-set native bootstrap requires a native-first-run settings document, stop-after-completion and no managed output handlers.");
        }
        ValidateHttpsZipExecutableCoverage(manifest);
        // The last argument reads Capabilities, which is safe to dereference because of the null
        // check earlier.
        ValidateReadiness(manifest.Readiness, probes, manifest.Process, minimum, manifest.Capabilities.SupportsConnectionTest);
        if (manifest.Probes.Any(static probe => probe.PortOffset != 0) && minimum < new Version(0, 9, 60))
        {
            throw new InvalidDataException("Steam query port offsets require Peldedex 0.9.60 or newer.");
        }
        // The null-conditional lets null argument entries pass this gate without a dereference.
        if (manifest.Launch.Arguments.Any(static argument => argument?.Suffix is not null) && minimum < new Version(0, 9, 172))
        {
            throw new InvalidDataException("Launch argument suffixes require Peldedex 0.9.172 or newer.");
        }
        // Either an Any ready-probe match or a Valheim active-session probe counts as alternative
        // evidence and needs 0.9.60.
        if ((manifest.Readiness.ReadyProbeMatch == GameAdapterReadyProbeMatch.Any ||
                manifest.Probes.Any(static probe => probe.MatchKind == GameAdapterProbeMatchKind.ValheimActiveSession)) &&
            minimum < new Version(0, 9, 60))
        {
            throw new InvalidDataException("Alternative readiness evidence requires Peldedex 0.9.60 or newer.");
        }
        // The package ID comparison is an exact, case-sensitive string match.
        if (manifest.Probes.Any(static probe => probe.MatchKind == GameAdapterProbeMatchKind.ValheimActiveSession) && manifest.PackageId != "valheim")
        {
            throw new InvalidDataException("Valheim active-session evidence is restricted to the reviewed Valheim package.");
        }
        if (manifest.Probes.Any(static probe => probe.SourceKind == GameAdapterProbeSourceKind.TextFile) && minimum < new Version(0, 9, 60))
        {
            throw new InvalidDataException("Typed text-file evidence requires Peldedex 0.9.60 or newer.");
        }
        if (manifest.Probes.Any(static probe => probe.MatchKind == GameAdapterProbeMatchKind.CoreKeeperGameInfo) && manifest.PackageId != "core-keeper")
        {
            throw new InvalidDataException("Core Keeper GameInfo evidence is restricted to the reviewed Core Keeper package.");
        }
        ValidatePlayers(manifest.Players, probes, settings);
        ValidateWorldNameSetting(manifest.Players, settings, minimum);
        ValidateOutputAndEventLog(manifest, minimum, probes);
        ValidateStoreUrl(manifest.Presentation.StoreUrl, minimum);
        // A null SaveData, or null Roots, skips this block. It runs only when some save operation
        // is enabled and at least one root is a portable directory.
        if (manifest.SaveData is { } saveData &&
            (saveData.SupportsBackup || saveData.SupportsRestore || saveData.SupportsImport) &&
            saveData.Roots?.Any(static root => root?.Provider == GameAdapterSaveProviderKind.PortableDirectory) == true)
        {
            if (minimum < new Version(0, 9, 69))
            {
                throw new InvalidDataException("Enabled portable-directory save operations require Peldedex 0.9.69 or newer.");
            }
            // Backup and restore must be enabled together, and import needs both. Backup plus
            // restore without import passes. Import alone fails, and so does backup alone.
            if (saveData.Roots.Count != 1 ||
                !saveData.RequiresStoppedServer ||
                saveData.SupportsBackup != saveData.SupportsRestore ||
                (saveData.SupportsImport && (!saveData.SupportsBackup || !saveData.SupportsRestore)))
            {
                throw new InvalidDataException("Enabled portable-directory saves require one stopped-server root, paired backup/restore, and import safety backup/restore support.");
            }
        }
        if (manifest.Players.WorldPresentation is not null && minimum < new Version(0, 9, 46))
        {
            throw new InvalidDataException("World presentation requires Peldedex 0.9.46 or newer.");
        }
        ValidateWorldClear(manifest, minimum);
        if (manifest.Probes.Any(static probe => probe.MatchKind == GameAdapterProbeMatchKind.UnrealWorldLogPattern) && minimum < new Version(0, 9, 46))
        {
            throw new InvalidDataException("Unreal world log patterns require Peldedex 0.9.46 or newer.");
        }
        ValidateCapabilityBindings(manifest.Capabilities, manifest.Players, settings, probes);
        ValidateSettingsDocuments(manifest.SettingsDocuments, manifest.Distribution, manifest.Process, settings, ports, minimum);
        ValidateConsoleOwnerProvider(manifest, minimum);
        ValidateValheimBreakSaveExit(manifest, minimum);
        ValidateCoreKeeperCloseSaveExit(manifest, minimum);
        ValidateEnshroudedBreakSaveExit(manifest, minimum);
        ValidateStdinCommandSaveExit(manifest, minimum);
        ValidateConsoleBreakSaveExit(manifest, minimum);
        ValidateTcpConsoleCommandSaveExit(manifest, minimum);
        ValidateHttpPostSaveExit(manifest, minimum);
        ValidatePlayerMessage(manifest, minimum);
        ValidatePrimaryLogRewrittenEachRun(manifest, minimum);
        ValidateStripTerminalColorCodes(manifest, minimum);
        if (manifest.Process.RunAsInvoker && minimum < new Version(0, 9, 227))
        {
            throw new InvalidDataException("RunAsInvoker requires Peldedex 0.9.227 or newer.");
        }
        ValidateRoleCredentials(manifest, minimum, settings);
        ValidateSaveData(manifest.SaveData, manifest.Distribution, manifest.Capabilities, minimum, manifest);
        ValidateLiveRollback(manifest, minimum);
        ValidateClientTransfer(manifest, minimum);
        ValidateLinkedFolders(manifest, minimum);
        ValidateStarterWorld(manifest, minimum);
        ValidateMultipleServers(manifest, minimum);
        ValidateSharedFiles(manifest, minimum);
        // Each probe that reads a binary string must point at a file that a portable save root
        // requires.
        foreach (GameAdapterProbeDefinition probe in manifest.Probes.Where(static probe => probe.BinaryString is not null))
        {
            // Needs host 0.9.115 and a root under "Data/Servers/{profile-id}/" with a required
            // file of positive MinimumBytes. For a root "Data/Servers/{profile-id}/save" and a
            // file "world.dat", the probe source must be exactly
            // "Data/Servers/{profile-id}/save/world.dat".
            if (minimum < new Version(0, 9, 115) || !manifest.SaveData.Roots.Any(root => root.Provider == GameAdapterSaveProviderKind.PortableDirectory && root.RelativePath.StartsWith("Data/Servers/{profile-id}/", StringComparison.Ordinal) && root.RequiredFiles?.Any(file => file.MinimumBytes > 0 && probe.SourceRelativePath == root.RelativePath + "/" + file.RelativePath) == true))
            {
                throw new InvalidDataException("Binary world metadata requires host115 and one exact required file in the profile's declared portable save root.");
            }
        }
        // Any StarRupture world-set root turns on the fixed rules below for the whole manifest.
        if (manifest.SaveData.Roots.Any(static root => root.Provider == GameAdapterSaveProviderKind.StarRuptureWorldSet))
        {
            var roots = manifest.SaveData.Roots;
            // Needs host 0.9.73, a stopped server and atomic directory-swap restore. It also needs
            // a single root with ID "native" at the install directory plus
            // "/StarRupture/Saved/SaveGames", and the exact Steam app ID shown. SettingsDocuments
            // must be non-null but empty, and a root-relative "-userdir=" argument must point at
            // the install directory plus "/StarRupture".
            if (minimum < new Version(0, 9, 73) ||
                !manifest.SaveData.RequiresStoppedServer ||
                manifest.SaveData.RestoreKind != GameAdapterSaveRestoreKind.AtomicDirectorySwap ||
                roots.Count != 1 ||
                roots[0].Id != "native" ||
                roots[0].Provider != GameAdapterSaveProviderKind.StarRuptureWorldSet ||
                roots[0].RelativePath != manifest.Distribution.InstallDirectoryRelativePath + "/StarRupture/Saved/SaveGames" ||
                manifest.Distribution.SteamAppId != 3809400 ||
                manifest.SettingsDocuments is null ||
                manifest.SettingsDocuments.Count != 0 ||
                !manifest.Launch.Arguments.Any(argument => argument.Kind == GameAdapterValueKind.RootRelativePath && argument.Prefix == "-userdir=" && argument.Value == manifest.Distribution.InstallDirectoryRelativePath + "/StarRupture") ||
                new[] { "password", "admin-password" }.Any(id => !manifest.Settings.Any(setting => setting.Id == id && setting.Kind == GameAdapterSettingKind.Password && setting.Required && setting.MaximumLength == 64 && setting.CharacterPolicy == GameAdapterCharacterPolicy.AsciiToken && setting.DefaultKind == GameAdapterDefaultValueKind.RandomPassword)) ||
                !manifest.Settings.Any(static setting => setting.Id == "save-interval-seconds" && setting.Kind == GameAdapterSettingKind.Integer && setting.Required && setting.Minimum == 300 && setting.Maximum == 300 && setting.DefaultKind == GameAdapterDefaultValueKind.Fixed && setting.DefaultValue == "300"))
            {
                throw new InvalidDataException("StarRupture saves require host 0.9.73, its measured native root/userdir, stopped atomic publication and reviewed protected password settings.");
            }
        }
        ValidateSatelliteTransferSafety(manifest.SatelliteTransferSafety, manifest.PackageId, manifest.Distribution);
        ValidateFirewall(manifest.Firewall, manifest.Distribution, manifest.Capabilities, settings, ports);
        ValidateLiveExternalChecks(manifest.Firewall, probes, manifest.Capabilities, minimum);
        ValidateTypedHostPrimitiveBindings(manifest.PackageId, manifest.Process, manifest.SaveData, manifest.Players);
        ValidatePrerequisites(manifest.Prerequisites, manifest.Distribution, manifest.PackageId, manifest.PublisherId, minimum);
        // Reaching the end without an exception means the manifest passed every inline check and
        // every helper call.
        ValidateFiles(manifest);
    }

    /// <summary>Writes the UTF-8 JSON envelope without a custom canonicalizer.</summary>
    public static byte[] WriteCanonicalUnsignedEnvelope(GameAdapterPackageV2Manifest manifest, string signingKeyId)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The message states the expected form: the lower-case hexadecimal text of a SHA-256
        // digest, which is 64 characters for its 32 bytes.
        if (!IsLowerHex(signingKeyId, 64))
        {
            throw new InvalidDataException("The signing key ID is not canonical lower hexadecimal SHA-256.");
        }
        // The manifest is serialized to UTF-8 bytes first, using the shared JsonOptions, and those
        // bytes are handed to the prefix writer.
        byte[] manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions);
        using var stream = new MemoryStream();
        // The inner using scope disposes the writer, which flushes its buffered output, before
        // stream.ToArray runs. Without it the returned array could be missing its final bytes.
        // Indented is false, so the output has no added whitespace.
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
        {
            WriteEnvelopePrefix(writer, signingKeyId, manifestBytes);
            // No start object is written here, so WriteEnvelopePrefix must leave exactly one
            // object open for this call to close.
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }
}
