/*
 * Validates individual sections of a version-2 game adapter package manifest and the archive files
 * it declares, throwing InvalidDataException on the first rule a section breaks. Most validators
 * share a small set of path checks: RequireCanonicalPath defines a portable relative path,
 * RequirePathUnderInstall confines it to the distribution's install directory, and
 * RequireApprovedDataPath lets a {profile-id} template reach profile data or log roots as well.
 * ValidateFiles checks the declared file list as manifest data, and VerifyDeclaredFiles matches
 * archive entries against that list by length, SHA-256 and per-file content rules. Several checks
 * bind game-specific providers or assets to one fixed package ID.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Networking;
using Peldedex.Core.IO;
using Peldedex.Core.Paths;

namespace Peldedex.Core.Packages;

public static partial class GameAdapterPackageV2Codec
{
    /// <summary>
    /// A null or None declaration is accepted only when it is empty; any other declaration must be
    /// the Icarus lobby-and-save provider on the "icarus" package, with both paths set and a delay
    /// from 1 to 60 seconds.
    /// </summary>
    private static void ValidateSatelliteTransferSafety(
        GameAdapterSatelliteTransferSafetyDefinition? value,
        string packageId,
        GameAdapterDistributionDefinition distribution)
    {
        if (value is null || value.Provider == GameAdapterSatelliteTransferSafetyProviderKind.None)
        {
            // A disabled declaration that still carries a path or a non-zero delay is rejected
            // rather than ignored.
            if (value is not null && (value.LobbyLogRelativePath is not null || value.SaveDataRelativePath is not null || value.EmptyServerDelaySeconds != 0))
                throw new InvalidDataException("A disabled Satellite safety declaration must not carry values.");
            return;
        }

        if (value.Provider != GameAdapterSatelliteTransferSafetyProviderKind.IcarusLobbyAndSaveSet ||
            !string.Equals(packageId, "icarus", StringComparison.Ordinal) ||
            value.LobbyLogRelativePath is null ||
            value.SaveDataRelativePath is null ||
            value.EmptyServerDelaySeconds is < 1 or > 60)
        {
            throw new InvalidDataException("The Satellite transfer-safety declaration is unsupported.");
        }
        // Only the lobby log may sit under the profile log root; save data is limited to the
        // install directory or profile data.
        RequireApprovedDataPath(value.LobbyLogRelativePath, distribution, "Satellite lobby log", true);
        RequireApprovedDataPath(value.SaveDataRelativePath, distribution, "Satellite save data", false);
    }

    /// <summary>
    /// Checks each firewall endpoint against the package capabilities, its referenced port, its
    /// activation condition and its probe protocol.
    /// </summary>
    private static void ValidateFirewall(
        IReadOnlyList<GameAdapterFirewallDefinition>? values,
        GameAdapterDistributionDefinition distribution,
        GameAdapterCapabilityDefinition capabilities,
        IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings,
        IReadOnlyDictionary<string, GameAdapterPortDefinition> ports)
    {
        // A non-empty list and SupportsWindowsFirewall must agree: an empty list with the
        // capability fails, as does a non-empty list without it. SupportsExternalAccessTest also
        // needs at least one endpoint, and at most 16 are allowed.
        if (values is null || values.Count > 16 || (values.Count == 0) == capabilities.SupportsWindowsFirewall ||
            (capabilities.SupportsExternalAccessTest && values.Count == 0))
            throw new InvalidDataException("The firewall declaration conflicts with package capabilities.");
        HashSet<string> identifiers = new(StringComparer.Ordinal);
        foreach (GameAdapterFirewallDefinition value in values)
        {
            if (value is null || !IsIdentifier(value.Id, 64) || !identifiers.Add(value.Id) ||
                !ports.TryGetValue(value.PortId, out GameAdapterPortDefinition? port) ||
                value.Direction != GameAdapterFirewallDirection.Inbound ||
                value.StartOffset > value.EndOffset ||
                (long)port.MinimumPort + value.StartOffset is < 1 or > 65_535 ||
                (long)port.MaximumPort + value.EndOffset is < 1 or > 65_535 ||
                value.NetworkProfiles is null || value.NetworkProfiles.Count is < 1 or > 3 ||
                value.NetworkProfiles.Distinct().Count() != value.NetworkProfiles.Count ||
                value.NetworkProfiles.Any(profile => profile is not (GameAdapterFirewallProfile.Private or GameAdapterFirewallProfile.Public)))
                throw new InvalidDataException("A firewall endpoint declaration is invalid.");
            RequireDisplayText(value.DisplayName, 128, "firewall endpoint display name");
            RequirePathUnderInstall(value.ExecutableRelativePath, distribution, "firewall executable");
            ValidateCondition(value.When, settings);
            // An endpoint may only be active when its port is, so a conditional port needs the
            // endpoint to carry the identical condition.
            if (!ConditionImpliesPortAvailability(value.When, port.When))
                throw new InvalidDataException("A firewall endpoint can become active while its referenced port is inactive.");

            // && binds tighter than ||, so this rejects two cases: no external probe with a
            // non-TCP protocol, and an HTTP or TCP probe with a non-TCP protocol.
            if (value.ExternalProbe == GameAdapterExternalProbeKind.None && value.Protocol != GameAdapterNetworkProtocol.Tcp ||
                value.ExternalProbe is GameAdapterExternalProbeKind.Http or GameAdapterExternalProbeKind.TcpConnect && value.Protocol != GameAdapterNetworkProtocol.Tcp)
                throw new InvalidDataException("The external probe kind does not match the declared network protocol.");
        }
    }

    /// <summary>
    /// Game-specific first-run, watchdog, player and save providers are each usable only by the
    /// package whose ID they are bound to.
    /// </summary>
    private static void ValidateTypedHostPrimitiveBindings(
        string packageId,
        GameAdapterProcessDefinition process,
        GameAdapterSaveDefinition saveData,
        GameAdapterPlayerDefinition players)
    {
        if (process.FirstRun?.Provider == GameAdapterFirstRunProviderKind.WindRoseNativeIdentity &&
            !string.Equals(packageId, "windrose", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The WindRose native-identity first-run provider is reserved for the WindRose package.");
        }
        if (process.RegistrationWatchdog is not null && !string.Equals(packageId, "icarus", StringComparison.Ordinal))
            throw new InvalidDataException("The registration watchdog is reserved for the Icarus package.");
        if (players.Provider == GameAdapterPlayerProviderKind.WindRoseSessionLog &&
            !string.Equals(packageId, "windrose", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The WindRose session player provider is reserved for the WindRose package.");
        }
        foreach (GameAdapterSaveRootDefinition root in saveData.Roots)
        {
            // PortableDirectory is the only save provider open to every package; an unrecognised
            // kind throws here instead of passing unchecked.
            string? requiredPackage = root.Provider switch
            {
                GameAdapterSaveProviderKind.PortableDirectory => null,
                GameAdapterSaveProviderKind.CoreKeeperCompressedWorld => "core-keeper",
                GameAdapterSaveProviderKind.WindRoseRocksDb => "windrose",
                GameAdapterSaveProviderKind.ValheimWorldSet => "valheim",
                GameAdapterSaveProviderKind.IcarusProspects => "icarus",
                GameAdapterSaveProviderKind.ConanSqliteWorldSet => "conan-exiles",
                GameAdapterSaveProviderKind.StarRuptureWorldSet => "starrupture",
                _ => throw new InvalidDataException("The save provider kind is unsupported."),
            };
            if (requiredPackage is not null && !string.Equals(packageId, requiredPackage, StringComparison.Ordinal))
                throw new InvalidDataException("A reviewed game-specific save provider is bound to a different package identity.");
        }
    }

    /// <summary>
    /// Because &amp;&amp; binds tighter than ||, this is true either when the port is unconditional
    /// or when both conditions name the same setting with the same value. A port gated on
    /// "enable-rcon" equal to "true" therefore needs an endpoint gated on exactly "enable-rcon"
    /// equal to "true", and an unconditional endpoint does not qualify.
    /// </summary>
    private static bool ConditionImpliesPortAvailability(GameAdapterCondition? referenceCondition, GameAdapterCondition? portCondition)
    {
        return portCondition is null || referenceCondition is not null &&
            string.Equals(referenceCondition.SettingId, portCondition.SettingId, StringComparison.Ordinal) &&
            string.Equals(referenceCondition.EqualsValue, portCondition.EqualsValue, StringComparison.Ordinal);
    }

    private static void ValidatePrerequisites(
        IReadOnlyList<GameAdapterPrerequisiteDefinition>? values,
        GameAdapterDistributionDefinition distribution,
        string packageId,
        string publisherId,
        Version minimum)
    {
        // An empty list is valid; null or more than 8 entries is not.
        if (values is null || values.Count > 8)
            throw new InvalidDataException("The prerequisite count is invalid.");
        HashSet<string> identifiers = new(StringComparer.Ordinal);
        foreach (GameAdapterPrerequisiteDefinition value in values)
        {
            if (value is null || !IsIdentifier(value.Id, 64) || !identifiers.Add(value.Id))
                throw new InvalidDataException("A prerequisite ID is invalid or duplicated.");
            RequireDisplayText(value.DisplayName, 80, "prerequisite display name");
            RequireDisplayText(value.FailureMessage, 512, "prerequisite failure message");
            // A ZIP prerequisite must unpack under the install directory, and its Authenticode
            // publisher is optional but bounded when present.
            if (value.Kind == GameAdapterPrerequisiteKind.HttpsZip)
            {
                RequirePathUnderInstall(value.PathOrFileName, distribution, "prerequisite file");
                if (value.RequiredAuthenticodePublisher is not null) RequireDisplayText(value.RequiredAuthenticodePublisher, 128, "prerequisite publisher");
            }
            else if (value.Kind == GameAdapterPrerequisiteKind.WindowsVisualCppX64)
            {
                // The Visual C++ kind carries a fixed runtime version in PathOrFileName and cannot
                // name a publisher.
                if (value.PathOrFileName != "14.0" || value.RequiredAuthenticodePublisher is not null)
                    throw new InvalidDataException("The reviewed Visual C++ prerequisite permits only the x64 v14 runtime.");
            }
            else if (value.Kind == GameAdapterPrerequisiteKind.WindowsXnaFramework40X86)
            {
                // The XNA kind is accepted only for the official Terraria package distributed as
                // HTTPS ZIP with a host minimum of at least 0.9.90. It must carry the fixed
                // framework version string and no publisher.
                if (minimum < new Version(0, 9, 90) || packageId != "terraria" || publisherId != "peldedex-official" ||
                    distribution.Kind != GameAdapterDistributionKind.HttpsZip || value.PathOrFileName != "4.0.30901.0" ||
                    value.RequiredAuthenticodePublisher is not null)
                    throw new InvalidDataException("The fixed XNA 4.0 x86 prerequisite requires host 0.9.90 and the official Terraria HTTPS ZIP declaration.");
            }
            else
            {
                // Every remaining kind, including any unlisted enum value, must name exactly this
                // DLL and this publisher.
                if (!string.Equals(value.PathOrFileName, "XINPUT1_3.dll", StringComparison.Ordinal) ||
                    !string.Equals(value.RequiredAuthenticodePublisher, "Microsoft Corporation", StringComparison.Ordinal))
                    throw new InvalidDataException("Schema v2 permits only the reviewed Microsoft XINPUT1_3.dll system prerequisite.");
                RequireDisplayText(value.RequiredAuthenticodePublisher, 128, "Windows prerequisite publisher");
            }
        }
    }

    private static void ValidateFiles(GameAdapterPackageV2Manifest manifest)
    {
        IReadOnlyList<GameAdapterPackageFile> files = manifest.Files;
        GameAdapterPresentationDefinition presentation = manifest.Presentation;
        // At most three files, none null, listed in ordinal order of their paths; the sort makes
        // the list's order canonical.
        if (files is null || files.Count > 3 || files.Any(value => value is null) ||
            !files.Select(value => value.Path).SequenceEqual(files.Select(value => value.Path).Order(StringComparer.Ordinal)))
            throw new InvalidDataException("The declared package file list is invalid or unsorted.");
        // Duplicates are found case-insensitively, so "README.md" and "readme.md" clash even
        // though ordinal sorting treats them as different.
        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
        foreach (GameAdapterPackageFile value in files)
        {
            // Each file needs a length from 1 to MaximumDeclaredFileBytes, a 64-character
            // lowercase hex SHA-256, and a path and media type accepted by IsAllowedDeclaredFile.
            if (value is null || !paths.Add(value.Path) ||
                value.Length is < 1 or > MaximumDeclaredFileBytes || !IsLowerHex(value.Sha256, 64) ||
                !IsAllowedDeclaredFile(value.Path, value.MediaType, value.Length))
                throw new InvalidDataException("A declared package file is invalid, unsafe, or duplicated.");
        }
        // The icon file must be declared exactly when the presentation has an icon path; either
        // one without the other fails.
        if ((presentation.IconPath is not null) != files.Any(value => value.Path == "assets/icon.png"))
            throw new InvalidDataException("The presentation icon and declared icon file do not agree.");
        // Declaring the starter-world asset ties the manifest to official StarRupture on host
        // 0.9.76 or later. It also requires world import and backup/restore capabilities and a
        // single StarRuptureWorldSet root that restores by atomic directory swap on a stopped
        // server.
        if (files.Any(file => file.Path == "assets/starrupture-starter-world.zip"))
        {
            if (manifest.PackageId != "starrupture" || manifest.PublisherId != "peldedex-official" ||
                ParseVersion(manifest.MinimumPeldedexVersion, "minimum Peldedex version") < new Version(0, 9, 76) ||
                !manifest.Capabilities.SupportsWorldImport || !manifest.Capabilities.SupportsBackupRestore ||
                !manifest.SaveData.SupportsImport || !manifest.SaveData.SupportsBackup || !manifest.SaveData.SupportsRestore ||
                !manifest.SaveData.RequiresStoppedServer ||
                manifest.SaveData.RestoreKind != GameAdapterSaveRestoreKind.AtomicDirectorySwap ||
                manifest.SaveData.Roots.Count != 1 || manifest.SaveData.Roots[0].Provider != GameAdapterSaveProviderKind.StarRuptureWorldSet)
            {
                throw new InvalidDataException("The starter asset requires official StarRupture, host 0.9.76, and its stopped atomic import/backup/restore provider.");
            }
        }
    }

    private static void VerifyDeclaredFiles(
        GameAdapterPackageV2Manifest manifest,
        IReadOnlyDictionary<string, ZipArchiveEntry> entries)
    {
        // The archive must hold exactly one entry more than the declared files; that extra entry
        // is not inspected here, and any other extra or missing entry fails.
        if (entries.Count != manifest.Files.Count + 1)
            throw new InvalidDataException("The archive and signed file inventory differ.");
        foreach (GameAdapterPackageFile file in manifest.Files)
        {
            if (!entries.TryGetValue(file.Path, out ZipArchiveEntry? entry) || entry.Length != file.Length)
                throw new InvalidDataException("A signed package file is absent or has the wrong length.");
            // The checked cast throws OverflowException rather than truncating a length beyond int
            // range.
            byte[] content = ReadEntry(entry, checked((int)file.Length));
            // The hash is rendered as lowercase hex so an ordinal comparison against the declared
            // lowercase digest is exact.
            string hash = LowerHex(SHA256.HashData(content));
            if (!hash.Equals(file.Sha256, StringComparison.Ordinal))
                throw new InvalidDataException("A signed package file SHA-256 does not match its content.");
            if (file.Path == "assets/icon.png")
            {
                ReadOnlySpan<byte> png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
                // 33 bytes covers the 8-byte PNG signature, the IHDR length and type, the 13 IHDR
                // data bytes and the CRC. The chunk length must be 13 and the big-endian width and
                // height must each fall between 1 and 512.
                if (content.Length < 33 || !content.AsSpan(0, png.Length).SequenceEqual(png) ||
                    BinaryPrimitives.ReadUInt32BigEndian(content.AsSpan(8, 4)) != 13 ||
                    !content.AsSpan(12, 4).SequenceEqual("IHDR"u8) ||
                    BinaryPrimitives.ReadUInt32BigEndian(content.AsSpan(16, 4)) is < 1 or > 512 ||
                    BinaryPrimitives.ReadUInt32BigEndian(content.AsSpan(20, 4)) is < 1 or > 512)
                {
                    throw new InvalidDataException("The declared icon is not a bounded 1-512 pixel PNG file.");
                }
            }
            else if (file.Path == "assets/starrupture-starter-world.zip")
            {
                // The starter world's archive content is handed to its own validator, which throws
                // on failure.
                Backup.StarRuptureStarterWorldAsset.Validate(content);
            }
            else
            {
                // Any declared path other than the icon and the starter world is treated as README
                // text.
                string text;
                try { text = StrictUtf8.GetString(content); }
                catch (DecoderFallbackException exception) { throw new InvalidDataException("The declared README is not strict UTF-8.", exception); }
                // Text must be NFC-normalised with LF line endings: CR, NUL and control characters
                // other than LF and tab are rejected.
                if (text.Contains('\r', StringComparison.Ordinal) || text.Contains('\0', StringComparison.Ordinal) ||
                    !text.IsNormalized(NormalizationForm.FormC) ||
                    text.Any(character => char.IsControl(character) && character is not '\n' and not '\t'))
                {
                    throw new InvalidDataException("The declared README is not canonical safe LF UTF-8 text.");
                }
            }
        }
    }

    private static void ValidatePattern(
        IReadOnlyList<GameAdapterPatternPart> pattern,
        IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings,
        IReadOnlyDictionary<string, GameAdapterPortDefinition> ports)
    {
        // A text pattern needs at least one part and may capture at most one value.
        if (pattern.Count == 0 || pattern.Count(part => part.Kind == GameAdapterPatternPartKind.Capture) > 1)
            throw new InvalidDataException("A text probe pattern is empty or has multiple captures.");
        for (int index = 0; index < pattern.Count; index++)
        {
            GameAdapterPatternPart part = pattern[index];
            // Literal parts are bounded scalars, and setting parts must reference a non-password
            // setting so no secret becomes part of a match. Port parts must reference a declared
            // port, a capture needs an identifier name with no neighbouring capture, and an IPv4
            // part must carry an empty value.
            if (part is null || part.Kind == GameAdapterPatternPartKind.Literal && !IsBoundedScalar(part.Value, MaximumHttpsZipMappedFiles, false) ||
                part.Kind == GameAdapterPatternPartKind.Setting && (!settings.TryGetValue(part.Value, out GameAdapterSettingDefinition? setting) || setting.Kind == GameAdapterSettingKind.Password) ||
                part.Kind == GameAdapterPatternPartKind.Port && !ports.ContainsKey(part.Value) ||
                part.Kind == GameAdapterPatternPartKind.Capture && !IsIdentifier(part.Value, 64) ||
                part.Kind == GameAdapterPatternPartKind.Ipv4Address && part.Value.Length != 0 ||
                part.Kind == GameAdapterPatternPartKind.Capture && ((index > 0 && pattern[index - 1].Kind == GameAdapterPatternPartKind.Capture) ||
                    (index + 1 < pattern.Count && pattern[index + 1].Kind == GameAdapterPatternPartKind.Capture)))
            {
                throw new InvalidDataException("A text probe pattern part is invalid.");
            }
        }
    }

    /// <summary>
    /// Combined with the one-capture limit in ValidatePattern, a value-publishing result needs
    /// exactly one capture and every other result needs none.
    /// </summary>
    private static void ValidateTextPatternResult(GameAdapterProbeDefinition probe)
    {
        bool expects = probe.Result is
            GameAdapterProbeResultKind.PartialExtract or GameAdapterProbeResultKind.RunningAndPartialExtract or
            GameAdapterProbeResultKind.VersionAndPartialExtract or GameAdapterProbeResultKind.IdentityAndPartialExtract or
            GameAdapterProbeResultKind.BoundedValueText;
        bool hasCapture = probe.Pattern.Any(part => part.Kind == GameAdapterPatternPartKind.Capture);
        if (expects != hasCapture) throw new InvalidDataException("A text probe must contain exactly one capture only when its result publishes a bounded value.");
    }

    private static void ValidateStructuredProbePredicate(GameAdapterProbeDefinition probe)
    {
        // The three capture predicates and the five value-producing result kinds must be used
        // together: a capture predicate on a non-value result, or a plain predicate on a value
        // result, fails.
        bool publishesValue = probe.ValuePredicate is
            GameAdapterProbeValuePredicate.CaptureText or
            GameAdapterProbeValuePredicate.CaptureAsciiToken or
            GameAdapterProbeValuePredicate.CaptureHexadecimal32;
        bool valueResult = probe.Result is
            GameAdapterProbeResultKind.PartialExtract or GameAdapterProbeResultKind.RunningAndPartialExtract or
            GameAdapterProbeResultKind.VersionAndPartialExtract or GameAdapterProbeResultKind.IdentityAndPartialExtract or
            GameAdapterProbeResultKind.BoundedValueText;
        if (publishesValue != valueResult)
            throw new InvalidDataException("A structured probe may capture a value only for a value-producing result kind.");
        switch (probe.ValuePredicate)
        {
            case GameAdapterProbeValuePredicate.Equals:
                // An equality probe compares against a bounded expected value and must leave both
                // length bounds at zero and the capture name null.
                RequireBoundedScalar(probe.ExpectedValue, 512, "structured probe expected value", true);
                if (probe.MinimumLength != 0 || probe.MaximumLength != 0 || probe.CaptureName is not null)
                    throw new InvalidDataException("An equality probe has incompatible bounds or capture.");
                break;
            case GameAdapterProbeValuePredicate.Exists:
                RequireNoExpectedOrCapture(probe);
                break;
            case GameAdapterProbeValuePredicate.NonEmptyText:
            case GameAdapterProbeValuePredicate.AsciiToken:
                RequireNoExpectedOrCapture(probe, requireBounds: true);
                break;
            case GameAdapterProbeValuePredicate.Hexadecimal32:
                RequireNoExpectedOrCapture(probe);
                // Hexadecimal32 skips the shared bounds check and instead needs both bounds to be
                // exactly 32.
                if (probe.MinimumLength != 32 || probe.MaximumLength != 32)
                    throw new InvalidDataException("A hexadecimal-32 probe must use exact 32-character bounds.");
                break;
            case GameAdapterProbeValuePredicate.CaptureText:
            case GameAdapterProbeValuePredicate.CaptureAsciiToken:
                RequireCapture(probe, exactHexadecimal32: false);
                break;
            case GameAdapterProbeValuePredicate.CaptureHexadecimal32:
                RequireCapture(probe, exactHexadecimal32: true);
                break;
            default:
                throw new InvalidDataException("A structured probe predicate is unsupported.");
        }
    }

    /// <summary>
    /// With requireBounds, both lengths must satisfy 1 ≤ MinimumLength ≤ MaximumLength ≤ 512, so 4
    /// and 3 fail while 4 and 4 pass. Without it, Exists must keep both bounds at zero. No
    /// predicate checked here may carry an expected value or capture name.
    /// </summary>
    private static void RequireNoExpectedOrCapture(GameAdapterProbeDefinition probe, bool requireBounds = false)
    {
        if (probe.ExpectedValue is not null || probe.CaptureName is not null ||
            requireBounds && (probe.MinimumLength is < 1 or > 512 || probe.MaximumLength < probe.MinimumLength || probe.MaximumLength > 512) ||
            !requireBounds && probe.ValuePredicate == GameAdapterProbeValuePredicate.Exists && (probe.MinimumLength != 0 || probe.MaximumLength != 0))
            throw new InvalidDataException("A structured probe predicate has incompatible value fields.");
    }

    /// <summary>
    /// A capture needs an identifier name and no expected value; hex captures use exact
    /// 32-character bounds and the others use the 1 to 512 rule.
    /// </summary>
    private static void RequireCapture(GameAdapterProbeDefinition probe, bool exactHexadecimal32)
    {
        if (probe.ExpectedValue is not null || !IsIdentifier(probe.CaptureName, 64) ||
            exactHexadecimal32 && (probe.MinimumLength != 32 || probe.MaximumLength != 32) ||
            !exactHexadecimal32 && (probe.MinimumLength is < 1 or > 512 || probe.MaximumLength < probe.MinimumLength || probe.MaximumLength > 512))
            throw new InvalidDataException("A structured probe capture is invalid.");
    }

    private static void ValidateProbeReferences(
        IReadOnlyList<string> references,
        IReadOnlyDictionary<string, GameAdapterProbeDefinition> probes,
        params GameAdapterProbeResultKind[] permittedResults)
    {
        // Each reference must be an identifier, unique by ordinal comparison, and point to a probe
        // whose result kind is among the permitted ones. With no permitted kinds, any non-empty
        // reference list fails.
        if (references.Any(id => !IsIdentifier(id, 64)) || references.Distinct(StringComparer.Ordinal).Count() != references.Count ||
            references.Any(id => !probes.TryGetValue(id, out GameAdapterProbeDefinition? probe) || !permittedResults.Contains(probe.Result)))
            throw new InvalidDataException("A probe reference is missing, duplicated, or has the wrong result kind.");
    }

    private static void ValidateCondition(GameAdapterCondition? condition, IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings)
    {
        // A missing condition means always active and needs no checks.
        if (condition is null)
            return;
        // Only a declared Boolean setting can gate behaviour, and the compared value must be
        // exactly lowercase "true" or "false".
        if (!IsIdentifier(condition.SettingId, 64) || !settings.TryGetValue(condition.SettingId, out GameAdapterSettingDefinition? setting) ||
            setting.Kind != GameAdapterSettingKind.Boolean || condition.EqualsValue is not ("true" or "false"))
            throw new InvalidDataException("An adapter condition must reference a Boolean setting.");
    }

    private static void ValidateUniquePaths(
        IReadOnlyList<string> values,
        GameAdapterDistributionDefinition distribution,
        string description)
    {
        // Duplicates are detected case-insensitively, after each path has passed the
        // install-directory check.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);
        foreach (string value in values)
        {
            RequirePathUnderInstall(value, distribution, description);
            if (!seen.Add(value)) throw new InvalidDataException($"A {description} path is duplicated.");
        }
    }

    private static void RequirePathUnderInstall(
        string value,
        GameAdapterDistributionDefinition distribution,
        string description,
        bool allowInstallDirectoryItself = false)
    {
        RequireCanonicalPath(value, description);
        // The trailing "/" stops prefix matches on sibling names. With an install directory
        // "Game", "Game/bin/server.exe" passes and "GameX/a" fails, while "Game" itself passes
        // only when allowInstallDirectoryItself is set.
        if ((!allowInstallDirectoryItself || !string.Equals(value, distribution.InstallDirectoryRelativePath, StringComparison.Ordinal)) &&
            !value.StartsWith(distribution.InstallDirectoryRelativePath + "/", StringComparison.Ordinal))
        {
            throw new InvalidDataException($"The {description} must remain under the package install directory.");
        }
    }

    private static void RequireApprovedDataPath(string value, GameAdapterDistributionDefinition distribution, string description, bool allowLogs = false)
    {
        // Template checking runs first, so each {profile-id} token is vetted and the rest of the
        // path is known to be canonical before the prefix tests.
        RequirePathTemplate(value, description);
        // Accepted roots are the install directory and the profile data root, plus the profile log
        // root only when allowLogs is set.
        if (!value.StartsWith(distribution.InstallDirectoryRelativePath + "/", StringComparison.Ordinal) &&
            !value.StartsWith("Data/Servers/{profile-id}/", StringComparison.Ordinal) &&
            (!allowLogs || !value.StartsWith("Logs/Servers/{profile-id}/", StringComparison.Ordinal)))
        {
            throw new InvalidDataException($"The {description} must remain under the game install, profile data, or approved profile log root.");
        }
    }

    private static void RequireCanonicalPath(string? value, string description)
    {
        // A canonical path has at most 240 characters, forward slashes only and no braces, and
        // must come back unchanged from SafeRelativePath.TryNormalize. Each segment is at most 100
        // characters, has no surrounding whitespace, does not end in '.', and is not a reserved
        // Windows device name.
        if (value is null || value.Length > 240 || value.Contains('\\') || value.IndexOfAny(['{', '}']) >= 0 ||
            !SafeRelativePath.TryNormalize(value, out string normalized, out _) || !string.Equals(value, normalized, StringComparison.Ordinal) ||
            value.Split('/').Any(segment => segment.Length > 100 || segment != segment.Trim() || segment.EndsWith('.') || IsReservedWindowsName(segment)))
        {
            throw new InvalidDataException($"The {description} is not a canonical portable relative path.");
        }
    }

    private static void RequirePathTemplate(string? value, string description)
    {
        // Only the exact {profile-id} token may use braces; removing every occurrence must leave
        // none behind, and unbalanced counts fail early.
        if (value is null || value.Count(character => character == '{') != value.Count(character => character == '}') ||
            value.Replace("{profile-id}", string.Empty, StringComparison.Ordinal).AsSpan().ContainsAny("{}"))
            throw new InvalidDataException($"The {description} contains an unsupported path template token.");
        // RequireCanonicalPath rejects any brace, so the token has to be replaced before the rest
        // of the path is checked.
        RequireCanonicalPath(value.Replace("{profile-id}", "00000000-0000-0000-0000-000000000000", StringComparison.Ordinal), description);
    }

    private static void ValidateJsonPointer(string? value, string description)
    {
        // A pointer must start with '/' and contain no control characters or empty segments.
        // "/a//b" fails, and "/" alone fails too because it yields one empty segment after the
        // leading split.
        if (string.IsNullOrEmpty(value) || value.Length > MaximumHttpsZipMappedFiles || value[0] != '/' || value.Any(char.IsControl) ||
            value.Split('/').Skip(1).Any(segment => segment.Length == 0 || HasInvalidJsonPointerEscape(segment)))
            throw new InvalidDataException($"The {description} is not a bounded canonical JSON pointer.");
    }

    /// <summary>
    /// A '~' must be followed by '0' or '1', and the pre-increment skips that escape character.
    /// "a~1b" returns false, while "a~2b" and a trailing "a~" return true.
    /// </summary>
    private static bool HasInvalidJsonPointerEscape(string segment)
    {
        for (int index = 0; index < segment.Length; index++)
        {
            if (segment[index] != '~') continue;
            if (index + 1 >= segment.Length || segment[++index] is not '0' and not '1') return true;
        }
        return false;
    }
}
