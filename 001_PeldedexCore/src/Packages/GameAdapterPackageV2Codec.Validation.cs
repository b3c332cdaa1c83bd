/*
 * Rejects game adapter package manifests whose declarations fall outside a fixed set of accepted
 * shapes, throwing InvalidDataException at the first violation. Separate checks bind game-specific
 * providers to a package identity, bound the prerequisites, the declared file inventory, text
 * probe patterns, structured probe predicates, conditions and relative paths. VerifyDeclaredFiles
 * is the only step here that reads archive content: it compares each declared file's length and
 * SHA-256 with its ZIP entry, then checks the content's format by path. The path checks are
 * layered: RequirePathTemplate expands its one token and defers to RequireCanonicalPath, which
 * RequirePathUnderInstall and ValidateUniquePaths also build on. No method keeps state; each
 * returns normally only when its input passes.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Peldedex.Core.Backup;
using Peldedex.Core.IO;

namespace Peldedex.Core.Packages;

public static partial class GameAdapterPackageV2Codec
{
    /// <summary>
    /// Binds the game-specific host features to one exact package ID each, compared ordinally, so a
    /// package with any other ID cannot declare them. For example, a manifest with ID "valheim"
    /// that declares a registration watchdog is rejected.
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

        if (process.RegistrationWatchdog is not null &&
            !string.Equals(packageId, "icarus", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The registration watchdog is reserved for the Icarus package.");
        }

        if (players.Provider == GameAdapterPlayerProviderKind.WindRoseSessionLog &&
            !string.Equals(packageId, "windrose", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The WindRose session player provider is reserved for the WindRose package.");
        }

        // Every save root's provider maps either to null, which means any package may use it, or
        // to the single package ID allowed to use it. A provider kind not listed in the switch
        // throws rather than passing unchecked.
        foreach (GameAdapterSaveRootDefinition root in saveData.Roots)
        {
            string? reserved = root.Provider switch
            {
                GameAdapterSaveProviderKind.PortableDirectory => null,
                GameAdapterSaveProviderKind.CoreKeeperCompressedWorld => "core-keeper",
                GameAdapterSaveProviderKind.WindRoseRocksDb => "windrose",
                GameAdapterSaveProviderKind.ValheimWorldSet => "valheim",
                GameAdapterSaveProviderKind.IcarusProspects => "icarus",
                GameAdapterSaveProviderKind.ConanSqliteWorldSet => "conan-exiles",
                GameAdapterSaveProviderKind.StarRuptureWorldSet => "starrupture",
                _ => throw new InvalidDataException("The save provider kind is unsupported.")
            };
            if (reserved is not null && !string.Equals(packageId, reserved, StringComparison.Ordinal))
            {
                throw new InvalidDataException("A reviewed game-specific save provider is bound to a different package identity.");
            }
        }
    }
    /// <summary>
    /// Returns true when a port is available whenever the reference is. An unconditional port (null
    /// condition) is always available. Otherwise the reference must carry a condition naming the
    /// same setting with the same value: a port gated on setting "x" equal to "true" fails for an
    /// unconditional reference and for one gated on "x" equal to "false".
    /// </summary>
    private static bool ConditionImpliesPortAvailability(
        GameAdapterCondition? referenceCondition,
        GameAdapterCondition? portCondition)
    {
        if (portCondition is null)
        {
            return true;
        }

        return referenceCondition is not null &&
               string.Equals(referenceCondition.SettingId, portCondition.SettingId, StringComparison.Ordinal) &&
               string.Equals(referenceCondition.EqualsValue, portCondition.EqualsValue, StringComparison.Ordinal);
    }
    /// <summary>
    /// Checks up to eight prerequisites with unique ordinal IDs. Each kind allows only a narrow
    /// shape, and some kinds also require a minimum host version, a distribution kind or a specific
    /// package and publisher.
    /// </summary>
    private static void ValidatePrerequisites(
        IReadOnlyList<GameAdapterPrerequisiteDefinition> values,
        GameAdapterDistributionDefinition distribution,
        string packageId,
        string publisherId,
        Version minimumPeldedexVersion)
    {
        if (values is null || values.Count > 8)
        {
            throw new InvalidDataException("The prerequisite count is invalid.");
        }

        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (GameAdapterPrerequisiteDefinition value in values)
        {
            if (value is null)
            {
                throw new InvalidDataException("A prerequisite ID is invalid or duplicated.");
            }

            // The HashSet uses ordinal comparison, so IDs that differ only in case are both
            // accepted.
            if (!IsIdentifier(value.Id, 64) || !ids.Add(value.Id))
            {
                throw new InvalidDataException("A prerequisite ID is invalid or duplicated.");
            }

            RequireDisplayText(value.DisplayName, 80, "prerequisite display name");
            RequireDisplayText(value.FailureMessage, MaximumInitialJsonCharacters, "prerequisite failure message");
            if (value.Kind == GameAdapterPrerequisiteKind.DeclaredFile)
            {
                // PathOrFileName is not checked for null here; RequirePathUnderInstall reaches
                // RequireCanonicalPath, which throws InvalidDataException for a null path.
                RequirePathUnderInstall(value.PathOrFileName!, distribution, "prerequisite file");
                if (value.RequiredAuthenticodePublisher is not null)
                {
                    RequireDisplayText(value.RequiredAuthenticodePublisher, 128, "prerequisite publisher");
                }
            }
            else if (value.Kind == GameAdapterPrerequisiteKind.WindowsVisualCppX64)
            {
                // For the Visual C++ kinds the path field carries a runtime version string, not a
                // path, and it must be exactly "14.0".
                if (value.PathOrFileName != "14.0" || value.RequiredAuthenticodePublisher is not null)
                {
                    throw new InvalidDataException("The reviewed Visual C++ prerequisite permits only the x64 v14 runtime.");
                }
            }
            else if (value.Kind == GameAdapterPrerequisiteKind.WindowsVisualCppX86)
            {
                if (minimumPeldedexVersion < VisualCppX86MinimumHost || value.PathOrFileName != "14.0" || value.RequiredAuthenticodePublisher is not null)
                {
                    throw new InvalidDataException("The reviewed 32-bit Visual C++ prerequisite requires host 0.9.322 and permits only the x86 v14 runtime.");
                }
            }
            else if (value.Kind is GameAdapterPrerequisiteKind.SteamCmdSteamClient64 or GameAdapterPrerequisiteKind.SteamCmdClientLibraries64)
            {
                // The two Steam kinds share one set of checks and differ only in the minimum host
                // version that applies.
                Version requiredHost = value.Kind == GameAdapterPrerequisiteKind.SteamCmdClientLibraries64
                    ? SteamCmdClientLibraries64MinimumHost
                    : new Version(0, 9, 189);
                if (minimumPeldedexVersion < requiredHost || distribution.Kind != GameAdapterDistributionKind.SteamCmd ||
                    value.RequiredAuthenticodePublisher is not null ||
                    !value.PathOrFileName!.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                    values.Count(other => other?.Kind is
                        GameAdapterPrerequisiteKind.SteamCmdSteamClient64 or
                        GameAdapterPrerequisiteKind.SteamCmdClientLibraries64) != 1)
                {
                    throw new InvalidDataException("The Steam client library prerequisite requires host 0.9.189 (0.9.282 for 64-bit), a SteamCMD distribution and one executable in the install folder.");
                }

                RequirePathUnderInstall(value.PathOrFileName!, distribution, "Steam client library executable");
            }
            else if (value.Kind == GameAdapterPrerequisiteKind.WindowsXnaFramework40X86)
            {
                // This kind is tied to one package ID, one publisher ID, an HTTPS ZIP distribution
                // and an exact version string in PathOrFileName.
                if (minimumPeldedexVersion < new Version(0, 9, 90) || packageId != "terraria" ||
                    publisherId != "peldedex-official" ||
                    distribution.Kind != GameAdapterDistributionKind.HttpsZip || value.PathOrFileName != "4.0.30901.0" ||
                    value.RequiredAuthenticodePublisher is not null)
                {
                    throw new InvalidDataException("The fixed XNA 4.0 x86 prerequisite requires host 0.9.90 and the official Terraria HTTPS ZIP declaration.");
                }
            }
            else if (string.Equals(value.PathOrFileName, "XINPUT1_3.dll", StringComparison.Ordinal) &&
                     string.Equals(value.RequiredAuthenticodePublisher, "Microsoft Corporation", StringComparison.Ordinal))
            {
                RequireDisplayText(value.RequiredAuthenticodePublisher, 128, "Windows prerequisite publisher");
            }
            else
            {
                throw new InvalidDataException("Schema v2 permits only the reviewed Microsoft XINPUT1_3.dll system prerequisite.");
            }
        }
    }
    /// <summary>
    /// Checks the manifest's file list before any archive content is read: at most three entries,
    /// no nulls, and paths already in ordinal order. Each path must be unique ignoring case, have a
    /// length from 1 to MaximumDeclaredFileBytes and a 64-character lowercase hex SHA-256, and pass
    /// IsAllowedDeclaredFile.
    /// </summary>
    private static void ValidateFiles(GameAdapterPackageV2Manifest manifest)
    {
        IReadOnlyList<GameAdapterPackageFile> files = manifest.Files;
        GameAdapterPresentationDefinition presentation = manifest.Presentation;
        if (files is null || files.Count > 3 || files.Any(value => value is null) ||
            !files.Select(value => value.Path).SequenceEqual(files.Select(value => value.Path).Order(StringComparer.Ordinal)))
        {
            throw new InvalidDataException("The declared package file list is invalid or unsorted.");
        }

        // Case-insensitive, so "README.md" and "readme.md" count as duplicates even though they
        // sort as distinct ordinal strings.
        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
        foreach (GameAdapterPackageFile file in files)
        {
            if (file is null || !paths.Add(file.Path) || file.Length is < 1 or > MaximumDeclaredFileBytes ||
                !IsLowerHex(file.Sha256, 64) || !IsAllowedDeclaredFile(file.Path, file.MediaType, file.Length))
            {
                throw new InvalidDataException("A declared package file is invalid, unsafe, or duplicated.");
            }
        }

        // Both directions must hold: an IconPath with no icon file fails, and so does an icon file
        // with no IconPath.
        if ((presentation.IconPath is not null) != files.Any(value => value.Path == "assets/icon.png"))
        {
            throw new InvalidDataException("The presentation icon and declared icon file do not agree.");
        }

        // The StarRupture starter world file is accepted only in the official StarRupture package.
        // That package must support import, backup and restore, restore by atomic directory swap
        // on a stopped server, and have exactly one save root using the StarRupture provider.
        if (files.Any(file => file.Path == "assets/starrupture-starter-world.zip") &&
            (manifest.PackageId != "starrupture" ||
             manifest.PublisherId != "peldedex-official" ||
             ParseVersion(manifest.MinimumPeldedexVersion, "minimum Peldedex version") <
                new Version(0, 9, 76) ||
             !manifest.Capabilities.SupportsWorldImport ||
             !manifest.Capabilities.SupportsBackupRestore ||
             !manifest.SaveData.SupportsImport ||
             !manifest.SaveData.SupportsBackup ||
             !manifest.SaveData.SupportsRestore ||
             !manifest.SaveData.RequiresStoppedServer ||
             manifest.SaveData.RestoreKind != GameAdapterSaveRestoreKind.AtomicDirectorySwap ||
             manifest.SaveData.Roots.Count != 1 ||
             manifest.SaveData.Roots[0].Provider != GameAdapterSaveProviderKind.StarRuptureWorldSet))
        {
            throw new InvalidDataException("The starter asset requires official StarRupture, host 0.9.76, and its stopped atomic import/backup/restore provider.");
        }
    }
    /// <summary>
    /// Compares the ZIP's entries with the declared file list, then hashes and format-checks each
    /// declared file. It takes the entries already keyed by path; the count check plus the per-file
    /// lookups mean no undeclared entry besides the manifest can be present.
    /// </summary>
    private static void VerifyDeclaredFiles(
        GameAdapterPackageV2Manifest manifest,
        IReadOnlyDictionary<string, ZipArchiveEntry> entries)
    {
        // Every non-manifest archive file must be signed.
        if (entries.Count != manifest.Files.Count + 1)
        {
            throw new InvalidDataException("The archive and signed file inventory differ.");
        }

        foreach (GameAdapterPackageFile file in manifest.Files)
        {
            if (!entries.TryGetValue(file.Path, out ZipArchiveEntry? entry) || entry.Length != file.Length)
            {
                throw new InvalidDataException("A signed package file is absent or has the wrong length.");
            }

            // The checked cast throws OverflowException instead of wrapping if a declared length
            // exceeds int.MaxValue. The entry's Length has already been matched to the declared
            // length.
            byte[] value = ReadEntry(entry, checked((int)file.Length));
            // The hash is formatted as lowercase hex and compared ordinally, matching the
            // lowercase form that ValidateFiles requires of the declared value.
            if (!string.Equals(LowerHex(SHA256.HashData(value)), file.Sha256, StringComparison.Ordinal))
            {
                throw new InvalidDataException("A signed package file SHA-256 does not match its content.");
            }

            if (file.Path == "assets/icon.png")
            {
                // Reads the PNG signature and the header chunk, which the PNG format requires to
                // come first. Offset 8 holds the chunk length (13), offset 12 the type "IHDR", and
                // offsets 16 and 20 the big-endian width and height.
                ReadOnlySpan<byte> signature = [137, 80, 78, 71, 13, 10, 26, 10];
                Span<byte> span = value.AsSpan();
                // 33 bytes is the shortest prefix that holds the 8-byte signature and the complete
                // header chunk: a 4-byte length, a 4-byte type, 13 data bytes and a 4-byte CRC.
                // Only width and height are checked; each must be 1 to 512.
                if (value.Length < 33 || !span[..signature.Length].SequenceEqual(signature) ||
                    BinaryPrimitives.ReadUInt32BigEndian(span.Slice(8, 4)) != 13 ||
                    !span.Slice(12, 4).SequenceEqual("IHDR"u8) ||
                    BinaryPrimitives.ReadUInt32BigEndian(span.Slice(16, 4)) is < 1 or > 512 ||
                    BinaryPrimitives.ReadUInt32BigEndian(span.Slice(20, 4)) is < 1 or > 512)
                {
                    throw new InvalidDataException("The declared icon is not a bounded 1-512 pixel PNG file.");
                }
            }
            else if (file.Path == "assets/starrupture-starter-world.zip")
            {
                StarRuptureStarterWorldAsset.Validate(value);
            }
            else if (file.Path == "assets/starter-world.zip")
            {
                StarterWorldAsset.Validate(value);
            }
            else
            {
                // Any other declared path is handled as README text. It must decode under
                // StrictUtf8, whose decoding failures surface as DecoderFallbackException.
                string text;
                try
                {
                    text = StrictUtf8.GetString(value);
                }
                catch (DecoderFallbackException exception)
                {
                    throw new InvalidDataException("The declared README is not strict UTF-8.", exception);
                }

                // Canonical text uses LF line ends only, is in Unicode normalization form C, and
                // has no control characters other than LF and tab. For example "a\r\nb" and a NUL
                // byte are both rejected.
                if (text.Contains('\r') || text.Contains('\0') || !text.IsNormalized(NormalizationForm.FormC) ||
                    text.Any(character => char.IsControl(character) && character is not '\n' and not '\t'))
                {
                    throw new InvalidDataException("The declared README is not canonical safe LF UTF-8 text.");
                }
            }
        }
    }
    /// <summary>
    /// Checks one text probe pattern against the adapter's settings and ports: it must be non-empty
    /// with at most one capture. Password settings cannot be echoed into a pattern, and a map-list
    /// item part may appear only once and never together with a capture.
    /// </summary>
    private static void ValidatePattern(
        IReadOnlyList<GameAdapterPatternPart> pattern,
        IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings,
        IReadOnlyDictionary<string, GameAdapterPortDefinition> ports)
    {
        if (pattern.Count == 0 || pattern.Count(part => part.Kind == GameAdapterPatternPartKind.Capture) > 1)
        {
            throw new InvalidDataException("A text probe pattern is empty or has multiple captures.");
        }

        for (int index = 0; index < pattern.Count; index++)
        {
            GameAdapterPatternPart part = pattern[index];
            // The is-null test comes first, and the condition below begins with invalid ||, so a
            // null part never reaches the Kind checks that follow.
            bool invalid = part is null || part.Kind switch
            {
                GameAdapterPatternPartKind.Text => !IsBoundedScalar(part.Value, 256, false),
                GameAdapterPatternPartKind.Setting =>
                    !settings.TryGetValue(part.Value, out GameAdapterSettingDefinition? setting) ||
                    setting.Kind == GameAdapterSettingKind.Password,
                GameAdapterPatternPartKind.SettingListItem =>
                    !settings.TryGetValue(part.Value, out GameAdapterSettingDefinition? listSetting) ||
                    listSetting.CharacterPolicy != GameAdapterCharacterPolicy.MapList ||
                    pattern.Count(other => other?.Kind == GameAdapterPatternPartKind.SettingListItem) > 1 ||
                    pattern.Any(other => other?.Kind == GameAdapterPatternPartKind.Capture),
                GameAdapterPatternPartKind.Port => !ports.ContainsKey(part.Value),
                GameAdapterPatternPartKind.Capture => !IsIdentifier(part.Value, 64),
                GameAdapterPatternPartKind.Ipv4Address or
                GameAdapterPatternPartKind.Digits or
                GameAdapterPatternPartKind.IpEndPoint => part.Value.Length != 0,
                _ => false
            };
            // AnyText must have an empty value, be the last part, and follow a Text part. So [Text
            // "Ready ", AnyText] passes, while [AnyText] alone or [Port, AnyText] fails.
            if (invalid || part.Kind == GameAdapterPatternPartKind.AnyText &&
                (part.Value.Length != 0 || index != pattern.Count - 1 || index == 0 || pattern[index - 1] is not GameAdapterPatternPart { Kind: GameAdapterPatternPartKind.Text }) ||
                part.Kind == GameAdapterPatternPartKind.Capture &&
                ((index > 0 && pattern[index - 1].Kind == GameAdapterPatternPartKind.Capture) ||
                 (index + 1 < pattern.Count && pattern[index + 1].Kind == GameAdapterPatternPartKind.Capture)))
            {
                throw new InvalidDataException("A text probe pattern part is invalid.");
            }
        }
    }
    /// <summary>
    /// With ValidatePattern's limit of one capture, this makes a text probe hold exactly one
    /// capture when its result kind publishes a value, and none otherwise.
    /// </summary>
    private static void ValidateTextPatternResult(GameAdapterProbeDefinition probe)
    {
        bool capturing = probe.Result is GameAdapterProbeResultKind.CaptureText or
            GameAdapterProbeResultKind.CaptureUnsignedInteger or
            GameAdapterProbeResultKind.CapturePortAndProtocol or
            GameAdapterProbeResultKind.CaptureEphemeralPortAndProtocol or
            GameAdapterProbeResultKind.CaptureRelativePath;
        bool hasCapture = probe.Pattern.Any(part => part.Kind == GameAdapterPatternPartKind.Capture);
        if (capturing != hasCapture)
        {
            throw new InvalidDataException("A text probe must contain exactly one capture only when its result publishes a bounded value.");
        }
    }
    /// <summary>
    /// Keeps a structured probe's value predicate and result kind in step: a capturing predicate
    /// needs a value-producing result and the reverse. Then each predicate is checked for the
    /// fields it allows.
    /// </summary>
    private static void ValidateStructuredProbePredicate(GameAdapterProbeDefinition probe)
    {
        bool predicateCaptures = probe.ValuePredicate is
            GameAdapterProbeValuePredicate.CaptureText or
            GameAdapterProbeValuePredicate.CaptureAsciiToken or
            GameAdapterProbeValuePredicate.CaptureHexadecimal32;
        bool resultCaptures = probe.Result is
            GameAdapterProbeResultKind.CaptureText or
            GameAdapterProbeResultKind.CaptureUnsignedInteger or
            GameAdapterProbeResultKind.CapturePortAndProtocol or
            GameAdapterProbeResultKind.CaptureEphemeralPortAndProtocol or
            GameAdapterProbeResultKind.CaptureRelativePath;
        if (predicateCaptures != resultCaptures)
        {
            throw new InvalidDataException("A structured probe may capture a value only for a value-producing result kind.");
        }

        switch (probe.ValuePredicate)
        {
            case GameAdapterProbeValuePredicate.Equals:
                // Equality probes need an expected value and must leave both length bounds at zero
                // and have no capture name.
                RequireBoundedScalar(probe.ExpectedValue!, MaximumInitialJsonCharacters, "structured probe expected value", true);
                if (probe.MinimumLength != 0 || probe.MaximumLength != 0 || probe.CaptureName is not null)
                {
                    throw new InvalidDataException("An equality probe has incompatible bounds or capture.");
                }
                break;
            case GameAdapterProbeValuePredicate.Exists:
                RequireNoExpectedOrCapture(probe);
                break;
            case GameAdapterProbeValuePredicate.NonEmptyText:
            case GameAdapterProbeValuePredicate.AsciiToken:
                // These predicates take length bounds but no expected value or capture name.
                RequireNoExpectedOrCapture(probe, requireBounds: true);
                break;
            case GameAdapterProbeValuePredicate.Hexadecimal32:
                RequireNoExpectedOrCapture(probe);
                // RequireNoExpectedOrCapture does not check bounds for this predicate, so the
                // exact 32 to 32 bounds are enforced here.
                if (probe.MinimumLength != 32 || probe.MaximumLength != 32)
                {
                    throw new InvalidDataException("A hexadecimal-32 probe must use exact 32-character bounds.");
                }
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
    /// Rejects any expected value or capture name. With requireBounds, the bounds must satisfy 1
    /// &lt;= MinimumLength &lt;= MaximumLength &lt;= MaximumInitialJsonCharacters. Without it, an
    /// Exists probe must leave both bounds at zero, and other predicates' bounds are left to the
    /// caller.
    /// </summary>
    private static void RequireNoExpectedOrCapture(GameAdapterProbeDefinition probe, bool requireBounds = false)
    {
        if (probe.ExpectedValue is not null || probe.CaptureName is not null ||
            (requireBounds && (probe.MinimumLength is < 1 or > MaximumInitialJsonCharacters ||
                               probe.MaximumLength < probe.MinimumLength ||
                               probe.MaximumLength > MaximumInitialJsonCharacters)) ||
            (!requireBounds && probe.ValuePredicate == GameAdapterProbeValuePredicate.Exists &&
             (probe.MinimumLength != 0 || probe.MaximumLength != 0)))
        {
            throw new InvalidDataException("A structured probe predicate has incompatible value fields.");
        }
    }
    /// <summary>
    /// A capture needs a capture name that is an identifier of up to 64 characters and no expected
    /// value. Hexadecimal-32 captures use exact 32 to 32 bounds; other captures use 1 &lt;=
    /// MinimumLength &lt;= MaximumLength &lt;= MaximumInitialJsonCharacters, for example 1 to 64.
    /// </summary>
    private static void RequireCapture(GameAdapterProbeDefinition probe, bool exactHexadecimal32)
    {
        if (probe.ExpectedValue is not null || !IsIdentifier(probe.CaptureName, 64) ||
            exactHexadecimal32 && (probe.MinimumLength != 32 || probe.MaximumLength != 32) ||
            (!exactHexadecimal32 && (probe.MinimumLength is < 1 or > MaximumInitialJsonCharacters ||
                                     probe.MaximumLength < probe.MinimumLength || probe.MaximumLength > MaximumInitialJsonCharacters)))
        {
            throw new InvalidDataException("A structured probe capture is invalid.");
        }
    }
    /// <summary>
    /// Each reference must be an identifier, appear once (ordinal), and name a known probe whose
    /// result kind is in permittedResults. An empty reference list passes; an empty
    /// permittedResults rejects any reference.
    /// </summary>
    private static void ValidateProbeReferences(
        IReadOnlyList<string> references,
        IReadOnlyDictionary<string, GameAdapterProbeDefinition> probes,
        params GameAdapterProbeResultKind[] permittedResults)
    {
        if (references.Any(id => !IsIdentifier(id, 64)) ||
            references.Distinct(StringComparer.Ordinal).Count() != references.Count ||
            references.Any(id => !probes.TryGetValue(id, out GameAdapterProbeDefinition? probe) ||
                                 !permittedResults.Contains(probe.Result)))
        {
            throw new InvalidDataException("A probe reference is missing, duplicated, or has the wrong result kind.");
        }
    }
    /// <summary>
    /// A null condition means unconditional and passes. Otherwise it must name a Boolean setting
    /// and compare against the exact lowercase text "true" or "false", so "True" is rejected.
    /// </summary>
    private static void ValidateCondition(
        GameAdapterCondition? condition,
        IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings)
    {
        if (condition is null)
        {
            return;
        }

        if (!IsIdentifier(condition.SettingId, 64) ||
            !settings.TryGetValue(condition.SettingId, out GameAdapterSettingDefinition? setting) ||
            setting.Kind != GameAdapterSettingKind.Boolean ||
            condition.EqualsValue is not ("true" or "false"))
        {
            throw new InvalidDataException("An adapter condition must reference a Boolean setting.");
        }
    }
    /// <summary>
    /// Each path must lie under the install directory, and none may repeat ignoring case:
    /// "Game/A.dll" and "Game/a.dll" count as duplicates.
    /// </summary>
    private static void ValidateUniquePaths(
        IReadOnlyList<string> values,
        GameAdapterDistributionDefinition distribution,
        string description)
    {
        HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
        foreach (string value in values)
        {
            RequirePathUnderInstall(value, distribution, description);
            if (!paths.Add(value))
            {
                throw new InvalidDataException("A " + description + " path is duplicated.");
            }
        }
    }
    /// <summary>
    /// After the canonical check, the path must start with the install directory plus "/", compared
    /// ordinally. With install directory "Game", "Game/bin/x.exe" passes, while "Game2/x.exe" and
    /// "game/x.exe" fail. The directory itself passes only when allowInstallDirectoryItself is set.
    /// </summary>
    private static void RequirePathUnderInstall(
        string value,
        GameAdapterDistributionDefinition distribution,
        string description,
        bool allowInstallDirectoryItself = false)
    {
        RequireCanonicalPath(value, description);
        if (!allowInstallDirectoryItself || !string.Equals(value, distribution.InstallDirectoryRelativePath, StringComparison.Ordinal))
        {
            if (!value.StartsWith(distribution.InstallDirectoryRelativePath + "/", StringComparison.Ordinal))
            {
                throw new InvalidDataException("The " + description + " must remain under the package install directory.");
            }
        }
    }
    /// <summary>
    /// Unlike RequirePathUnderInstall, this accepts the {profile-id} token and two further roots:
    /// the profile's data folder and, when allowLogs is set, its log folder. Each root is matched
    /// as a prefix that ends with "/".
    /// </summary>
    private static void RequireApprovedDataPath(
        string value,
        GameAdapterDistributionDefinition distribution,
        string description,
        bool allowLogs)
    {
        RequirePathTemplate(value, description);
        if (!value.StartsWith(distribution.InstallDirectoryRelativePath + "/", StringComparison.Ordinal) &&
            !value.StartsWith("Data/Servers/{profile-id}/", StringComparison.Ordinal) &&
            !(allowLogs && value.StartsWith("Logs/Servers/{profile-id}/", StringComparison.Ordinal)))
        {
            throw new InvalidDataException("The " + description + " must remain under the game install, profile data, or approved profile log root.");
        }
    }
    /// <summary>
    /// A canonical path has no backslashes or braces and is no longer than
    /// MaximumProbeFailureMessageLength. It must already equal its form from
    /// PathSafety.TryNormalizeRelativePath. Each segment must be at most 100 characters, carry no
    /// leading or trailing whitespace, not end in '.', and not be a name IsReservedWindowsName
    /// rejects.
    /// </summary>
    private static void RequireCanonicalPath(string value, string description)
    {
        if (value is null || value.Length > MaximumProbeFailureMessageLength || value.Contains('\\') ||
            value.IndexOfAny(['{', '}']) >= 0 ||
            !PathSafety.TryNormalizeRelativePath(value, out string normalized, out _) ||
            !string.Equals(value, normalized, StringComparison.Ordinal) ||
            value.Split('/').Any(segment => segment.Length > 100 || segment != segment.Trim() || segment.EndsWith('.') ||
                                            IsReservedWindowsName(segment)))
        {
            throw new InvalidDataException("The " + description + " is not a canonical portable relative path.");
        }
    }
    private static void RequirePathTemplate(string value, string description)
    {
        // Equal brace counts, plus no brace left after removing every "{profile-id}", means that
        // token is the only template token. So "Data/Servers/{profile-id}/world" passes and
        // "Data/{name}/x" fails.
        if (value is null || value.Count(character => character == '{') != value.Count(character => character == '}') ||
            value.Replace("{profile-id}", string.Empty, StringComparison.Ordinal).AsSpan().ContainsAny('{', '}'))
        {
            throw new InvalidDataException("The " + description + " contains an unsupported path template token.");
        }

        // RequireCanonicalPath rejects braces, so the token must be replaced before the call. The
        // expanded path, with a fixed 36-character GUID-form string in each token's place, must
        // then pass the canonical checks, including the 100-character segment limit.
        RequireCanonicalPath(
            value.Replace("{profile-id}", "00000000-0000-0000-0000-000000000000", StringComparison.Ordinal),
            description);
    }
    /// <summary>
    /// Accepts a JSON Pointer (RFC 6901) of at most 256 characters that starts with '/' and has no
    /// control characters. Skip(1) drops the empty text before the leading slash. Empty segments
    /// are rejected, so "/" and "/a//b" fail.
    /// </summary>
    private static void ValidateJsonPointer(string value, string description)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 256 || value[0] != '/' ||
            value.Any(char.IsControl) || value.Split('/').Skip(1).Any(segment =>
                segment.Length == 0 || HasInvalidJsonPointerEscape(segment)))
        {
            throw new InvalidDataException("The " + description + " is not a bounded canonical JSON pointer.");
        }
    }
    /// <summary>
    /// Returns true when a '~' is not followed by '0' or '1'. For example "a~0b" is valid, while
    /// "~2" and a trailing "~" are invalid.
    /// </summary>
    private static bool HasInvalidJsonPointerEscape(string segment)
    {
        for (int index = 0; index < segment.Length; index++)
        {
            // The pre-increment moves onto the character after '~', so an escape digit is consumed
            // and not read again as an ordinary character. The bounds test comes first, so a
            // trailing '~' returns true without reading past the end.
            if (segment[index] == '~' && (++index >= segment.Length || segment[index] is not '0' and not '1'))
            {
                return true;
            }
        }

        return false;
    }
}
