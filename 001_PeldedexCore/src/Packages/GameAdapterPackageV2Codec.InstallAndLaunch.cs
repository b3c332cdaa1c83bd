/*
 * Validates the download, install and launch parts of an adapter package manifest, and every rule
 * shown here fails by throwing InvalidDataException. For ZIP distributions it checks the archive
 * identity, the canonical HTTPS URL and the file mappings, then confirms that each declared
 * executable is a mapped .exe and that mutable files lie outside the install root. ValidatePorts
 * builds a dictionary of ports keyed by ID. ValidateLaunch, ValidateLaunchValue, ValidateValue and
 * ValidateProbes then index into that dictionary, so ports must be validated before launch values
 * and probes. The methods are static and share no state beyond the dictionaries passed between
 * them.
 */
using System.Globalization;

namespace Peldedex.Core.Packages;

public static partial class GameAdapterPackageV2Codec
{
    /// <summary>
    /// installRoot is the install directory as a relative path, without a trailing slash; it is
    /// joined to each destination as installRoot + "/" + destination.
    /// </summary>
    private static void ValidateHttpsZipDistribution(
        GameAdapterHttpsZipDistributionDefinition? value,
        string installRoot)
    {
        // Checks the archive as a whole: length from 1 to the archive cap, a digest of exactly 64
        // lowercase hex characters, an expansion cap from 1 to its maximum, and a version of 1 to
        // 64 characters drawn from letters, digits, '.', '_' and '-'. For example, "1.2.0-beta_1"
        // passes and "1.2 beta" fails on the space. It also requires between one file mapping and
        // the mapping cap.
        if (value is null || value.ArchiveLength is < 1 or > MaximumHttpsZipArchiveBytes
            || !IsLowerHex(value.ArchiveSha256, 64)
            || value.MaximumExpandedBytes is < 1 or > MaximumHttpsZipExpandedBytes
            || string.IsNullOrEmpty(value.Version) || value.Version.Length > 64
            || value.Version.Any(static c => c is not ((>= 'A' and <= 'Z') or (>= 'a' and <= 'z')
                or (>= '0' and <= '9') or '.' or '_' or '-'))
            || value.Files is null
            || value.Files.Count is < 1 or > MaximumHttpsZipMappedFiles)
        {
            throw new InvalidDataException("The immutable HTTPS ZIP identity, version or bounds are invalid.");
        }
        // The URL is checked only after the null test above, so value is known to be non-null
        // here.
        ValidateHttpsZipUrl(value.Url);
        // Both sets ignore case, so "Bin/App.dll" and "bin/app.dll" count as the same path and are
        // rejected as a duplicate pair.
        var sources = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var destinations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Running total of declared file lengths, compared after each file against the declared
        // expansion bound.
        long mappedBytes = 0;
        foreach (var file in value.Files)
        {
            // A single file may not exceed the archive byte cap. The combined size is checked
            // separately against MaximumExpandedBytes below.
            if (file is null || file.Length is < 1 or > MaximumHttpsZipArchiveBytes
                || !IsLowerHex(file.Sha256, 64))
            {
                throw new InvalidDataException("An HTTPS ZIP file identity or byte bound is invalid.");
            }
            RequireCanonicalPath(file.SourceRelativePath, "HTTPS ZIP source file");
            RequireCanonicalPath(file.DestinationRelativePath, "HTTPS ZIP destination file");
            // Also checks the full installed path. With installRoot "Game" and destination
            // "bin/x.dll", the string checked is "Game/bin/x.dll".
            RequireCanonicalPath(
                $"{installRoot}/{file.DestinationRelativePath}",
                "HTTPS ZIP installed destination file");
            // Path.GetExtension returns only the last extension with its dot, so "tool.tar.sh"
            // yields ".sh". The match ignores case, so ".BAT" is rejected too. A source and a
            // destination that disagree on extension are both checked.
            string[] extensions = [
                Path.GetExtension(file.SourceRelativePath),
                Path.GetExtension(file.DestinationRelativePath),
            ];
            if (new[] { ".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".sh", ".msi" }
                    .Any(scriptExtension => extensions.Contains(scriptExtension, StringComparer.OrdinalIgnoreCase)))
            {
                throw new InvalidDataException(
                    "HTTPS ZIP distribution cannot install scripts, hooks or prerequisite installers.");
            }
            // Thanks to short-circuiting, a duplicate source stops the check before the
            // destination is added. Either duplicate throws.
            if (!sources.Add(file.SourceRelativePath) || !destinations.Add(file.DestinationRelativePath))
            {
                throw new InvalidDataException(
                    "HTTPS ZIP file mappings contain duplicate or case-colliding paths.");
            }
            // The limit is reached on whichever file pushes the total over it. With
            // MaximumExpandedBytes 100 and files of 60 and 50 bytes, the second file brings the
            // total to 110 and throws.
            mappedBytes += file.Length;
            if (mappedBytes > value.MaximumExpandedBytes)
            {
                throw new InvalidDataException(
                    "HTTPS ZIP mapped files exceed the declared expansion bound.");
            }
        }
        // Rejects a path that is also a directory prefix of another path in the same set. For
        // example, "data" and "data/a.bin" cannot both be mapped, because "data" would have to be
        // both a file and a folder. The scan is quadratic, but the mapping count limit above
        // bounds it.
        foreach (var paths in new[] { sources, destinations })
        {
            foreach (var path in paths)
            {
                if (paths.Any(other => other.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase)))
                {
                    throw new InvalidDataException(
                        "HTTPS ZIP mappings contain file/directory prefix collisions.");
                }
            }
        }
    }

    /// <summary>
    /// Accepts only one exact spelling of the URL, so that the string stored in the manifest is the
    /// same string that is requested.
    /// </summary>
    private static void ValidateHttpsZipUrl(string? value)
    {
        // Bars non-ASCII, control and whitespace characters, '%' (no escapes) and '\'. The URL
        // must then parse as absolute https on port 443 with no user info, query or fragment. The
        // host must be a lowercase DNS name containing a dot and with no trailing dot, and the
        // path must end in ".zip" with that exact case.
        if (string.IsNullOrEmpty(value) || value.Length > 2048
            || value.Any(static c => c > 0x7F || char.IsControl(c) || char.IsWhiteSpace(c))
            || value.IndexOfAny(['%', '\\']) >= 0
            || !Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps || uri.Port != 443
            || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0
            || uri.HostNameType != UriHostNameType.Dns
            || uri.Host != uri.Host.ToLowerInvariant() || !uri.Host.Contains('.')
            || uri.Host.EndsWith('.') || !uri.AbsolutePath.EndsWith(".zip", StringComparison.Ordinal)
            || !string.Equals(value, uri.AbsoluteUri, StringComparison.Ordinal)
            || uri.Host.Split('.').Any(static label => label.Length is < 1 or > 63
                || label.StartsWith('-') || label.EndsWith('-')
                || label.Any(static c => c is not ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '-')))
            || new[] { ".localhost", ".local", ".internal", ".invalid", ".test", ".onion" }
                .Any(suffix => uri.Host.EndsWith(suffix, StringComparison.Ordinal)))
        {
            throw new InvalidDataException(
                "The HTTPS ZIP URL must be an exact canonical public DNS HTTPS ZIP endpoint without redirects or credentials.");
        }
    }

    /// <summary>
    /// Runs only for ZIP distributions. It ties the process and launch executables to actual mapped
    /// payloads and keeps writable files out of the install tree.
    /// </summary>
    private static void ValidateHttpsZipExecutableCoverage(GameAdapterPackageV2Manifest manifest)
    {
        if (manifest.Distribution.Kind != GameAdapterDistributionKind.HttpsZip)
        {
            return;
        }
        // Raw attachments and a console owner are mutually exclusive for ZIP distributions.
        if (manifest.Distribution.HttpsZip.RawFiles != null && manifest.Process.ConsoleOwner != null)
        {
            throw new InvalidDataException("The fixed console-owner distribution cannot add raw attachments.");
        }
        // The trailing slash keeps the install root "Game" from matching sibling paths such as
        // "GameData/x".
        var root = $"{manifest.Distribution.InstallDirectoryRelativePath}/";
        var installedFiles = GameAdapterHttpsZipInventory.GetInstalledFiles(manifest.Distribution.HttpsZip);
        // Covers every managed and auxiliary executable plus the launch executable.
        foreach (var executable in manifest.Process.ManagedExecutableRelativePaths
            .Concat(manifest.Process.AuxiliaryExecutableRelativePaths)
            .Append(manifest.Launch.ExecutableRelativePath))
        {
            // The ".exe" suffix check ignores case, but the mapping match is ordinal. If the
            // mapped destination is "bin/app.exe", then "Game/Bin/app.exe" does not match and
            // throws.
            if (!executable.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                || !installedFiles.Any(file => string.Equals(
                    root + file.DestinationRelativePath,
                    executable,
                    StringComparison.Ordinal)))
            {
                throw new InvalidDataException(
                    "Every HTTPS ZIP managed, auxiliary and launch executable must have an exact mapped Windows executable payload.");
            }
        }
        // Both lists must be present and free of null entries. Null paths inside them, the primary
        // log and log-file probe sources are skipped here. Any of those paths that begins with the
        // install root, ignoring case, throws.
        if (manifest.SettingsDocuments == null
            || manifest.SaveData?.Roots == null
            || manifest.SettingsDocuments.Any(document => document is null
                || (document.RelativePath?.StartsWith(root, StringComparison.OrdinalIgnoreCase) ?? false))
            || manifest.SaveData.Roots.Any(save => save is null
                || (save.RelativePath?.StartsWith(root, StringComparison.OrdinalIgnoreCase) ?? false))
            || (manifest.Presentation.PrimaryLogRelativePath?.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                ?? false)
            || manifest.Probes.Any(probe => probe.SourceKind == GameAdapterProbeSourceKind.LogFile
                && (probe.SourceRelativePath?.StartsWith(root, StringComparison.OrdinalIgnoreCase) ?? false)))
        {
            throw new InvalidDataException(
                "HTTPS ZIP installation roots cannot contain declared mutable settings, logs or save roots.");
        }
    }

    /// <summary>
    /// Validates up to 16 ports and returns them keyed by ordinal ID. Settings must already be
    /// validated, because port conditions and bindings are resolved against them.
    /// </summary>
    private static IReadOnlyDictionary<string, GameAdapterPortDefinition> ValidatePorts(
        IReadOnlyList<GameAdapterPortDefinition> values,
        IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings)
    {
        if (values == null || values.Count > 16)
        {
            throw new InvalidDataException("The adapter port count is invalid.");
        }
        var result = new Dictionary<string, GameAdapterPortDefinition>(StringComparer.Ordinal);
        var boundSettings = new HashSet<string>(StringComparer.Ordinal);
        foreach (var value in values)
        {
            // TryAdd both records the port and rejects a duplicate ID. The ID must not be the
            // reserved "allow-public-firewall". Limits must lie in 1..65535 with Minimum <=
            // Default <= Maximum, RequiredSpan must be 1..32, and DistinctFrom may list at most 15
            // others (the other ports).
            if (value is null || !IsIdentifier(value.Id, 64)
                || string.Equals(value.Id, "allow-public-firewall", StringComparison.Ordinal)
                || !result.TryAdd(value.Id, value)
                || value.MinimumPort is < 1 or > 65535 || value.MaximumPort is < 1 or > 65535
                || value.MinimumPort > value.MaximumPort
                || value.DefaultPort < value.MinimumPort || value.DefaultPort > value.MaximumPort
                || value.RequiredSpan is < 1 or > 32
                || value.DefaultPort + value.RequiredSpan - 1 > value.MaximumPort
                || (long)value.MaximumPort + value.RequiredSpan - 1 > 65535
                || value.DistinctFrom == null || value.DistinctFrom.Count > 15)
            {
                throw new InvalidDataException("An adapter port declaration is invalid.");
            }
            RequireDisplayText(value.DisplayName, 80, "port display name");
            // The availability condition is resolved against the settings before any binding is
            // considered.
            ValidateCondition(value.When, settings);
            // A port whose value comes from a setting needs a required integer setting with the
            // port's exact bounds and a literal default equal to the default port in invariant
            // form. For example, default 2456 must be stored as "2456". boundSettings.Add allows
            // each setting to drive at most one port.
            if (value.ValueSettingId != null)
            {
                if (!IsIdentifier(value.ValueSettingId, 64)
                    || value.ValueSettingId == value.Id
                    || !boundSettings.Add(value.ValueSettingId)
                    || !settings.TryGetValue(value.ValueSettingId, out var setting)
                    || setting.Kind != GameAdapterSettingKind.Integer || !setting.Required
                    || setting.Minimum != value.MinimumPort || setting.Maximum != value.MaximumPort
                    || setting.DefaultKind != GameAdapterDefaultValueKind.Literal
                    || setting.DefaultValue != value.DefaultPort.ToString(CultureInfo.InvariantCulture))
                {
                    throw new InvalidDataException("A setting-bound port requires one unique integer setting with the same bounds and default.");
                }
            }
        }
        // This second pass needs every port ID and every bound setting, which are known only after
        // the first loop ends.
        foreach (var value in values)
        {
            // A port's availability may not hinge on a setting that itself carries a port value.
            if (value.When?.SettingId is { } conditionSettingId
                && boundSettings.Contains(conditionSettingId))
            {
                throw new InvalidDataException("A port's availability cannot depend on a setting-bound port value.");
            }
            // No port ID may equal a setting ID that any port binds. The first pass only compared
            // a port with its own binding.
            if (boundSettings.Contains(value.Id))
            {
                throw new InvalidDataException("A setting-bound port value cannot share another port's setup identity.");
            }
            // DistinctFrom must contain no duplicates, must name only known ports and must not
            // name the port itself.
            if (value.DistinctFrom.Distinct(StringComparer.Ordinal).Count() != value.DistinctFrom.Count
                || value.DistinctFrom.Any(id => !result.ContainsKey(id) || id == value.Id))
            {
                throw new InvalidDataException("A port distinctness reference is invalid or duplicated.");
            }
        }
        return result;
    }

    /// <summary>
    /// minimum is compared with 0.9.123 to gate the profile-data working directory form.
    /// </summary>
    private static void ValidateLaunch(
        GameAdapterLaunchDefinition value,
        GameAdapterDistributionDefinition distribution,
        IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings,
        IReadOnlyDictionary<string, GameAdapterPortDefinition> ports,
        Version minimum)
    {
        if (value == null)
        {
            throw new InvalidDataException("The launch declaration is absent.");
        }
        // The executable must lie under the install directory and cannot be the directory itself.
        RequirePathUnderInstall(
            value.ExecutableRelativePath,
            distribution,
            "launch executable",
            allowInstallDirectoryItself: false);
        // Matches the exact profile template or any subpath beneath it.
        if (value.WorkingDirectoryRelativePath is "Data/Servers/{profile-id}"
            || (value.WorkingDirectoryRelativePath?.StartsWith(
                "Data/Servers/{profile-id}/",
                StringComparison.Ordinal) ?? false))
        {
            if (minimum < new Version(0, 9, 123))
            {
                throw new InvalidDataException("Profile-data working directories require Peldedex 0.9.123 or newer.");
            }
            RequirePathTemplate(value.WorkingDirectoryRelativePath, "working directory");
            // After the template there may be no further '{' or '}' and nowhere a '~'. For
            // example, "Data/Servers/{profile-id}/saves" passes, while
            // "Data/Servers/{profile-id}/{x}" fails.
            if (value.WorkingDirectoryRelativePath.Contains('~')
                || value.WorkingDirectoryRelativePath["Data/Servers/{profile-id}".Length..]
                    .IndexOfAny(['{', '}']) >= 0)
            {
                throw new InvalidDataException("The profile working directory contains an ambiguous alias or token.");
            }
        }
        else
        {
            // Any other working directory must sit under the install directory, which may itself
            // serve as the working directory.
            RequirePathUnderInstall(
                value.WorkingDirectoryRelativePath,
                distribution,
                "working directory",
                allowInstallDirectoryItself: true);
        }
        // Up to 128 arguments. An empty list is allowed, but a null list is not.
        if (value.Arguments == null || value.Arguments.Count > 128)
        {
            throw new InvalidDataException("The launch argument count is invalid.");
        }
        foreach (var argument in value.Arguments)
        {
            ValidateLaunchValue(argument, distribution, settings, ports);
        }
    }

    private static void ValidateLaunchValue(
        GameAdapterLaunchValue value,
        GameAdapterDistributionDefinition distribution,
        IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings,
        IReadOnlyDictionary<string, GameAdapterPortDefinition> ports)
    {
        // A null prefix is allowed. A non-null prefix must be at most 64 characters with no
        // whitespace or control characters.
        if (value is null || value.Prefix?.Length > 64
            || (value.Prefix?.Any(character => char.IsControl(character) || char.IsWhiteSpace(character)) ?? false))
        {
            throw new InvalidDataException("A launch argument prefix is invalid.");
        }
        // ValidateValue confirms that a Port reference exists, so the ports indexer below cannot
        // miss.
        ValidateValue(value.Kind, value.Value, distribution, settings, ports, allowLiteral: true);
        ValidateCondition(value.When, settings);
        // A port argument's own condition must imply the port's condition. Otherwise the argument
        // could be emitted while the port is turned off.
        if (value.Kind == GameAdapterValueKind.Port && !ConditionImpliesPortAvailability(
            value.When,
            ports[value.Value].When))
        {
            throw new InvalidDataException("A launch argument can become active while its referenced port is inactive.");
        }
    }

    /// <summary>
    /// Checks one value against its kind. A case whose when-guard fails drops through to default
    /// and throws, so unknown setting or port IDs are rejected there.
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
            // Literals are accepted only when the caller allows them and must be 1 to 1024
            // characters long.
            case GameAdapterValueKind.Literal when allowLiteral:
                RequireBoundedScalar(value, 1024, "literal launch value", allowEmpty: false);
                break;
            case GameAdapterValueKind.Setting when settings.ContainsKey(value):
            case GameAdapterValueKind.Port when ports.ContainsKey(value):
                break;
            case GameAdapterValueKind.RootRelativePath:
                // Paths go through the approved data-path rules with log locations allowed.
                RequireApprovedDataPath(value, distribution, "launch path value", allowLogs: true);
                break;
            // ProfileId is valid only with the exact value shown.
            case GameAdapterValueKind.ProfileId when value is "D":
                break;
            default:
                throw new InvalidDataException("A launch value source or reference is invalid.");
        }
    }

    /// <summary>
    /// Validates up to 64 probes, each with a unique ordinal ID and at most 16 pattern parts, and
    /// returns them keyed by ID.
    /// </summary>
    private static IReadOnlyDictionary<string, GameAdapterProbeDefinition> ValidateProbes(
        IReadOnlyList<GameAdapterProbeDefinition> values,
        GameAdapterDistributionDefinition distribution,
        IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings,
        IReadOnlyDictionary<string, GameAdapterPortDefinition> ports)
    {
        if (values == null || values.Count > 64)
        {
            throw new InvalidDataException("The adapter probe count is invalid.");
        }
        var result = new Dictionary<string, GameAdapterProbeDefinition>(StringComparer.Ordinal);
        foreach (var probe in values)
        {
            if (probe is null || !IsIdentifier(probe.Id, 64) || !result.TryAdd(probe.Id, probe)
                || probe.Pattern == null || probe.Pattern.Count > 16)
            {
                throw new InvalidDataException("An adapter probe ID or pattern count is invalid.");
            }
            // Binary layout metadata must be present exactly when the matcher is BinaryString.
            // Both absent on a BinaryString matcher and present on any other matcher throw. This
            // guarantees a non-null BinaryString in its case below.
            if ((probe.BinaryString is null) == (probe.MatchKind == GameAdapterProbeMatchKind.BinaryString))
            {
                throw new InvalidDataException("Binary layout metadata is allowed only on its binary string matcher.");
            }
            // A non-zero port offset is allowed only for the SteamA2s source. Its range is checked
            // in that source's case.
            if (probe.PortOffset != 0
                && probe.SourceKind != GameAdapterProbeSourceKind.SteamA2s)
            {
                throw new InvalidDataException("Only Steam A2S probes can declare a port offset.");
            }
            // Only the source and matcher pairs listed below are accepted; any other pair reaches
            // default and throws.
            switch (probe.SourceKind, probe.MatchKind)
            {
                // These are the four text-based log matchers. All of them must be run-correlated
                // and must leave every structured, port and length field at its default.
                case (GameAdapterProbeSourceKind.LogFile,
                    GameAdapterProbeMatchKind.TextPattern
                    or GameAdapterProbeMatchKind.ValheimActiveSession
                    or GameAdapterProbeMatchKind.UnrealReadyLogMarker
                    or GameAdapterProbeMatchKind.UnrealWorldLogPattern):
                    if (probe.MatchKind == GameAdapterProbeMatchKind.UnrealWorldLogPattern
                        && probe.Result != GameAdapterProbeResultKind.WorldName)
                    {
                        throw new InvalidDataException("Unreal world log patterns can publish only world names.");
                    }
                    // A timestamped readiness marker must publish Ready and have a pattern of
                    // exactly one literal part with non-empty text.
                    if (probe.MatchKind == GameAdapterProbeMatchKind.UnrealReadyLogMarker
                        && (probe.Result != GameAdapterProbeResultKind.Ready
                            || probe.Pattern is not [{ Kind: GameAdapterPatternPartKind.Literal, Value.Length: > 0 }]))
                    {
                        throw new InvalidDataException(
                            "Timestamped Unreal readiness requires one exact literal ready marker, without captures or player events.");
                    }
                    RequireApprovedDataPath(
                        probe.SourceRelativePath,
                        distribution,
                        "log probe source",
                        allowLogs: true);
                    if (!probe.CurrentRunOnly || probe.PortId != null || probe.JsonPointer != null
                        || probe.IniSection != null || probe.IniKey != null
                        || probe.ExpectedValue != null
                        || probe.ValuePredicate != GameAdapterProbeValuePredicate.Equals
                        || probe.MinimumLength != 0 || probe.MaximumLength != 0
                        || probe.CaptureName != null)
                    {
                        throw new InvalidDataException(
                            "A log probe has incompatible fields or is not run-correlated.");
                    }
                    // The ValheimActiveSession matcher takes no pattern and may publish only a
                    // join code. The other log matchers validate their pattern and the result it
                    // publishes.
                    if (probe.MatchKind == GameAdapterProbeMatchKind.ValheimActiveSession)
                    {
                        RequireEmpty(probe.Pattern, "active-session probe pattern");
                        if (probe.Result != GameAdapterProbeResultKind.JoinCode)
                        {
                            throw new InvalidDataException(
                                "Valheim active-session evidence publishes only a verified join code.");
                        }
                    }
                    else
                    {
                        ValidatePattern(probe.Pattern, settings, ports);
                        ValidateTextPatternResult(probe);
                    }
                    break;
                // Only one field shape is accepted for CoreKeeperGameInfo: a current-run GameId
                // read from "<install root>/GameInfo.txt" (for example "Game/GameInfo.txt"),
                // captured as a 1 to 128 character ASCII token named "game-id". Any other shape
                // falls through to the throw.
                case (GameAdapterProbeSourceKind.TextFile,
                    GameAdapterProbeMatchKind.CoreKeeperGameInfo):
                    RequireApprovedDataPath(
                        probe.SourceRelativePath,
                        distribution,
                        "text probe source",
                        allowLogs: false);
                    RequireEmpty(probe.Pattern, "text probe pattern");
                    if (probe.CurrentRunOnly
                        && probe.Result == GameAdapterProbeResultKind.GameId
                        && probe.SourceRelativePath
                            == distribution.InstallDirectoryRelativePath + "/GameInfo.txt"
                        && probe.PortId == null && probe.JsonPointer == null
                        && probe.IniSection == null && probe.IniKey == null
                        && probe.ExpectedValue == null
                        && probe.ValuePredicate == GameAdapterProbeValuePredicate.CaptureAsciiToken
                        && probe.MinimumLength == 1 && probe.MaximumLength == 128
                        && probe.CaptureName == "game-id")
                    {
                        break;
                    }
                    throw new InvalidDataException(
                        "Core Keeper GameInfo requires its exact bounded current-run identity contract.");
                // The JSON source needs a valid pointer and predicate, an empty pattern and no
                // port or INI fields.
                case (GameAdapterProbeSourceKind.JsonFile,
                    GameAdapterProbeMatchKind.JsonPointer):
                    RequireApprovedDataPath(
                        probe.SourceRelativePath,
                        distribution,
                        "JSON probe source",
                        allowLogs: false);
                    ValidateJsonPointer(probe.JsonPointer, "JSON probe pointer");
                    ValidateStructuredProbePredicate(probe);
                    RequireEmpty(probe.Pattern, "JSON probe pattern");
                    if (probe.PortId != null || probe.IniSection != null || probe.IniKey != null)
                    {
                        throw new InvalidDataException("A JSON probe has incompatible fields.");
                    }
                    break;
                // The INI source needs a section and a key of 1 to 128 characters each, a valid
                // predicate and an empty pattern, with no port or JSON pointer.
                case (GameAdapterProbeSourceKind.IniFile,
                    GameAdapterProbeMatchKind.IniKey):
                    RequireApprovedDataPath(
                        probe.SourceRelativePath,
                        distribution,
                        "INI probe source",
                        allowLogs: false);
                    RequireBoundedScalar(probe.IniSection, 128, "INI probe section", allowEmpty: false);
                    RequireBoundedScalar(probe.IniKey, 128, "INI probe key", allowEmpty: false);
                    ValidateStructuredProbePredicate(probe);
                    RequireEmpty(probe.Pattern, "INI probe pattern");
                    if (probe.PortId != null || probe.JsonPointer != null)
                    {
                        throw new InvalidDataException("An INI probe has incompatible fields.");
                    }
                    break;
                // The BinaryString matcher may only capture a saved world name of 1 to 128
                // characters, must not be run-correlated and must leave every other field unset.
                // The general predicate rules are applied after these stricter limits.
                case (GameAdapterProbeSourceKind.FileSystemPath,
                    GameAdapterProbeMatchKind.BinaryString):
                    RequireApprovedDataPath(
                        probe.SourceRelativePath,
                        distribution,
                        "binary world metadata source",
                        allowLogs: false);
                    probe.BinaryString.ValidateAndThrow();
                    if (probe.Result != GameAdapterProbeResultKind.WorldName
                        || probe.CurrentRunOnly
                        || probe.ValuePredicate != GameAdapterProbeValuePredicate.CaptureText
                        || probe.MinimumLength < 1 || probe.MaximumLength > 128
                        || probe.PortId != null || probe.JsonPointer != null
                        || probe.IniSection != null || probe.IniKey != null
                        || probe.ExpectedValue != null || probe.Pattern.Count != 0
                        || probe.AmbiguousLinePrefixes != null)
                    {
                        throw new InvalidDataException(
                            "Binary metadata may capture only a bounded saved-world name, never readiness or player state.");
                    }
                    ValidateStructuredProbePredicate(probe);
                    break;
                // The existence check must name the expected kind as "file" or "directory", use
                // the Exists predicate and leave every capture and structured field unset.
                case (GameAdapterProbeSourceKind.FileSystemPath,
                    GameAdapterProbeMatchKind.PathExists):
                    RequireApprovedDataPath(
                        probe.SourceRelativePath,
                        distribution,
                        "filesystem probe source",
                        allowLogs: false);
                    RequireEmpty(probe.Pattern, "filesystem probe pattern");
                    if (probe.PortId != null || probe.JsonPointer != null
                        || probe.IniSection != null || probe.IniKey != null
                        || probe.ExpectedValue is not ("file" or "directory")
                        || probe.ValuePredicate != GameAdapterProbeValuePredicate.Exists
                        || probe.MinimumLength != 0 || probe.MaximumLength != 0
                        || probe.CaptureName != null || probe.CurrentRunOnly)
                    {
                        throw new InvalidDataException("A filesystem probe has incompatible fields.");
                    }
                    break;
                // These network query probes share one field shape: no source path, a known port
                // ID and default values elsewhere. The GameSpy4 source may publish only Ready or
                // WorldName, and the INFO matcher only Ready.
                case (GameAdapterProbeSourceKind.SteamA2s,
                    GameAdapterProbeMatchKind.SteamA2sResponding):
                case (GameAdapterProbeSourceKind.SteamA2s,
                    GameAdapterProbeMatchKind.SteamA2sInfoResponding):
                case (GameAdapterProbeSourceKind.GameSpy4,
                    GameAdapterProbeMatchKind.GameSpy4Responding):
                    if (probe.SourceKind == GameAdapterProbeSourceKind.GameSpy4
                        && probe.Result is not (GameAdapterProbeResultKind.Ready
                            or GameAdapterProbeResultKind.WorldName))
                    {
                        throw new InvalidDataException(
                            "GameSpy4 status supplies response/roster or bounded world evidence, not independently logged events.");
                    }
                    if (probe.MatchKind == GameAdapterProbeMatchKind.SteamA2sInfoResponding
                        && probe.Result != GameAdapterProbeResultKind.Ready)
                    {
                        throw new InvalidDataException(
                            "Steam A2S INFO is response/count evidence, not a named player event.");
                    }
                    // The ContainsKey test must run before the two ports[probe.PortId] lookups
                    // below; otherwise an unknown ID would raise KeyNotFoundException instead of
                    // InvalidDataException.
                    if (probe.SourceRelativePath != null || probe.PortId == null
                        || !ports.ContainsKey(probe.PortId) || probe.JsonPointer != null
                        || probe.IniSection != null || probe.IniKey != null
                        || probe.ExpectedValue != null || probe.CurrentRunOnly
                        || probe.Pattern.Count != 0
                        || probe.ValuePredicate != GameAdapterProbeValuePredicate.Equals
                        || probe.MinimumLength != 0 || probe.MaximumLength != 0
                        || probe.CaptureName != null)
                    {
                        throw new InvalidDataException("A Steam A2S probe has incompatible fields.");
                    }
                    // These probes have no condition of their own, so the referenced port must be
                    // available unconditionally.
                    if (!ConditionImpliesPortAvailability(null, ports[probe.PortId].When))
                    {
                        throw new InvalidDataException("An unconditional Steam A2S probe cannot reference a conditional port.");
                    }
                    // The offset indexes into the port's span. With RequiredSpan 3, only offsets
                    // 0, 1 and 2 are accepted.
                    if (probe.PortOffset < 0 || probe.PortOffset >= ports[probe.PortId].RequiredSpan)
                    {
                        throw new InvalidDataException(
                            "A Steam A2S probe offset must remain inside its declared port span.");
                    }
                    break;
                default:
                    throw new InvalidDataException("A probe source/matcher combination is unsupported.");
            }
        }
        return result;
    }
}
