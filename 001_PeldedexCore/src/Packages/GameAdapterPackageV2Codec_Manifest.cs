/*
 * Validates parts of a game adapter package manifest: fixed line-list settings files, an HTTP stop
 * that asks a running server to save and exit, per-mapping INI sections, settings files seeded
 * from a shipped INI or from initial JSON, a Java class-path folder, linked save folders and a
 * bundled starter world. Each Validate method takes the manifest or one settings document together
 * with a minimum host version. It returns quietly when its feature is absent and otherwise throws
 * InvalidDataException at the first rule broken, so a null or too-low minimum rejects any use of a
 * gated feature. Small predicates such as IsInitialJson, IsHttpStopBody and IsLinkedGamePath hold
 * the text rules. LinkedFolderNameSettingId, DefaultGamePath and ResolveLinkedGamePath share the
 * parsing of a setting-named last folder between validation and resolving a server's path.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using static Peldedex.Core.Packages.GameAdapterPackageV2Codec;

namespace Peldedex.Core.Packages;

public static partial class GameAdapterPackageV2Codec
{
    /// <summary>
    /// Checks a settings document written as fixed lines: the document-wide gate first, then every
    /// mapping must be a text command line fed by a literal or a root-relative path, with none of
    /// the section, struct, object or boolean options set.
    /// </summary>
    private static void ValidateFixedLineList(GameAdapterSettingsDocumentDefinition document, Version? minimum)
    {
        // A null minimum counts as too old, so any package without a declared minimum fails here.
        if (minimum == null || minimum < FixedLineListMinimumHost || document.Container != null ||
            document.WriteMode != GameAdapterSettingsWriteMode.CreateOrKeep || document.Mappings.Count > 16)
        {
            throw new InvalidDataException("A fixed line-list file requires a newer Peldedex, no container, create-or-replace writes and 1 to 16 lines.");
        }

        foreach (var mapping in document.Mappings)
        {
            // A literal source must also pass IsFixedLineLiteral; a root-relative path source
            // skips that text check.
            if ((!GameAdapterCommandLinesSyntax.IsCommand(mapping.Destination) ||
                    mapping.ValueKind != GameAdapterValueKind.Text) ||
                mapping.SourceKind is not
                (GameAdapterDocumentValueSourceKind.Literal
                or GameAdapterDocumentValueSourceKind.RootRelativePath) ||
                mapping.Section != null || mapping.StructField != null ||
                mapping.ExistingObject != null || mapping.TrueValue != null || mapping.FalseValue != null ||
                (mapping.SourceKind == GameAdapterDocumentValueSourceKind.Literal &&
                    !IsFixedLineLiteral(mapping.SourceValue)))
            {
                throw new InvalidDataException("A fixed line is a command with a literal or an install or profile path.");
            }
        }
    }

    /// <summary>A fixed line's literal: printable ASCII only, with no space at either end.</summary>
    internal static bool IsFixedLineLiteral(string? value)
        => value is { Length: >= 1 and <= MaximumHttpsZipMappedFiles } &&
            value[0] != ' ' && value[^1] != ' ' && value.All(character => character is >= ' ' and <= '~');

    /// <summary>
    /// Whether a text is a tiny JSON object a stop request can take as its body: up to 128
    /// printable ASCII characters and 4 members with short text, numbers, true or false.
    /// </summary>
    internal static bool IsHttpStopBody(string? body)
    {
        // The minimum of two characters is the shortest object text, "{}", which later fails the
        // count check because it has no members; the printable range also bars tabs and line
        // breaks before parsing starts.
        if (body is not { Length: >= 2 and <= 128 } || body.Any(c => c is < ' ' or > '~'))
        {
            return false;
        }
        try
        {
            // Default parser options: comments and trailing commas make Parse throw, which the
            // JsonException handler turns into false.
            using var document = JsonDocument.Parse(body, new JsonDocumentOptions());
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            var names = new HashSet<string>(StringComparer.Ordinal);
            var count = 0;
            foreach (var member in document.RootElement.EnumerateObject())
            {
                // The pre-increment counts the member before the test, so a fifth member fails;
                // HashSet.Add returning false catches a repeated name, and names must be 1 to 32
                // characters.
                if (++count > 4 || !names.Add(member.Name) || member.Name.Length is < 1 or > 32)
                {
                    return false;
                }
                // A member passes when it is a string of at most 64 characters or a number, true
                // or false; null, arrays and nested objects fail. For example
                // {"save":true,"delay":5} passes.
                if (!(member.Value.ValueKind == JsonValueKind.String && member.Value.GetString()!.Length <= 64)
                    && member.Value.ValueKind is not (JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False))
                {
                    return false;
                }
            }
            return count > 0;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Checks the HTTP stop declaration against the process stop kind: the declaration may appear
    /// only with HttpPostSaveExit, and that kind needs it together with a direct launch, one local
    /// port, an optional login, an optional save path and body, and an exit timeout.
    /// </summary>
    private static void ValidateHttpPostSaveExit(GameAdapterPackageV2Manifest manifest, Version? minimum)
    {
        var process = manifest.Process;
        // With any other stop kind the declaration must be absent, and nothing else is checked.
        if (process.StopKind != GameAdapterStopKind.HttpPostSaveExit)
        {
            if (process.HttpStop != null)
            {
                throw new InvalidDataException("An HTTP stop is allowed only with the HttpPostSaveExit stop kind.");
            }
            return;
        }
        // The pattern "is not { } stop" both rejects a missing declaration and binds stop for the
        // checks that follow; native file output is allowed only from the later
        // HttpStopWithSaveMinimumHost.
        if (minimum == null || minimum < HttpStopMinimumHost || process.LauncherHandoffTimeoutSeconds != 0 || process.OutputCapture != null ||
            (process.NativeFileOutput != null && minimum < HttpStopWithSaveMinimumHost) ||
            process.ConsoleOwner != null || process.FirstRun != null || process.PlayerMessage != null ||
            process.HttpStop is not { } stop)
        {
            throw new InvalidDataException("HttpPostSaveExit requires host 0.9.304, a direct launch without handoff, capture, native output, console owner, first run or player message, and its HTTP stop declaration.");
        }
        // The port is looked up by ID among the manifest's ports; a null entry is skipped by the
        // null-conditional access.
        var port = manifest.Ports.SingleOrDefault(port => port?.Id == stop.PortId);
        if (port == null || port.When != null)
        {
            throw new InvalidDataException("An HTTP stop must name one unconditional declared port.");
        }
        // User name, password, save path and body all need the later host minimum; a stop with
        // none of them skips this block.
        if (stop.UserName != null || stop.PasswordSettingId != null ||
            stop.SavePath != null || stop.JsonBody != null)
        {
            if (minimum < HttpStopWithSaveMinimumHost)
            {
                throw new InvalidDataException("An HTTP stop with a password, a save request or a body requires Peldedex 0.9.323 or newer.");
            }
            // Comparing the two null tests requires both or neither, so a user name without a
            // password setting fails, and the reverse too.
            if ((stop.UserName == null) != (stop.PasswordSettingId == null))
            {
                throw new InvalidDataException("An HTTP stop names both its user name and password setting, or neither.");
            }
            if (stop.PasswordSettingId != null)
            {
                // The settings are indexed by ID with ordinal comparison so the password check can
                // look the setting up by ID.
                ValidateQueryPassword(
                    stop.PasswordSettingId, manifest.Settings.ToDictionary(
                        setting => setting.Id, StringComparer.Ordinal), true);
                if (!IsHttpQueryUserName(stop.UserName))
                {
                    throw new InvalidDataException("An HTTP stop user name is 1 to 32 ASCII letters, digits or underscores.");
                }
            }
            // The save path follows the same path rules as the stop path and must differ from it
            // by ordinal comparison.
            if (stop.SavePath != null &&
                (!IsHttpQueryPath(stop.SavePath) || string.Equals(stop.SavePath, stop.Path, StringComparison.Ordinal)))
            {
                throw new InvalidDataException("An HTTP stop's save path is another fixed path of 1 to 8 plain segments.");
            }
            if (stop.JsonBody != null && !IsHttpStopBody(stop.JsonBody))
            {
                throw new InvalidDataException("An HTTP stop body is one small JSON object (up to 128 printable ASCII characters, 4 members, numbers, true, false or short text).");
            }
        }
        // Any firewall rule on the stop's port rejects the package, since the port stays local.
        if (manifest.Firewall.Any(rule => rule is not null &&
                string.Equals(rule.PortId, stop.PortId, StringComparison.Ordinal)))
        {
            throw new InvalidDataException("An HTTP stop port is for Peldedex on this PC only and gets no firewall rule.");
        }
        // The stop path and timeout are checked last for every stop, with or without the later
        // options; the timeout range is 5 to 600 seconds inclusive.
        if (!IsHttpQueryPath(stop.Path) || stop.ExitTimeoutSeconds is < 5 or > 600)
        {
            throw new InvalidDataException("An HTTP stop path is 1 to 8 segments of ASCII letters, digits, underscores or hyphens, each after a slash, with no query, and its exit timeout is 5 to 600 seconds.");
        }
    }

    /// <summary>
    /// Checks mappings that name their own INI section; documents where no mapping sets Section
    /// return at once.
    /// </summary>
    private static void ValidateIniMappingSections(GameAdapterSettingsDocumentDefinition document, Version? minimum)
    {
        var altered = document.Mappings.Where(mapping => mapping?.Section != null).ToArray();
        if (altered.Length == 0)
        {
            return;
        }
        // The host gate and the INI kind are checked once for the whole document, before looking
        // at any section.
        if (minimum == null || minimum < IniMappingSectionMinimumHost || document.Kind != GameAdapterSettingsDocumentKind.Ini)
        {
            throw new InvalidDataException("Per-mapping INI sections require Peldedex 0.9.202 or newer and an INI settings document.");
        }
        foreach (var mapping in altered)
        {
            // Each section name is bounded at 128 characters by RequireBoundedScalar.
            RequireBoundedScalar(mapping.Section, 128, "INI mapping section", false);
            if (mapping.ExistingObject != null)
            {
                throw new InvalidDataException("An INI mapping section cannot select an existing JSON object.");
            }
        }
    }

    /// <summary>
    /// The identity a mapping writes: the destination, or for an INI document its section and destination, since
    /// two tables hold the same key name separately. Sections compare without case.
    /// </summary>
    private static string IniTargetKey(GameAdapterSettingsDocumentDefinition document, GameAdapterSettingsMapping mapping)
        => document.Kind != GameAdapterSettingsDocumentKind.Ini
            ? mapping.Destination
            : (IniSectionOf(document, mapping) ?? string.Empty).ToUpperInvariant() + "\n" + mapping.Destination;

    /// <summary>
    /// Checks each settings document that starts as a copy of another file: gated by host minimum,
    /// allowed only for INI documents with create-or-keep writes, and the source must be an .ini
    /// file under the install folder.
    /// </summary>
    private static void ValidateInitialCopies(GameAdapterPackageV2Manifest manifest, Version? minimum)
    {
        // The trailing slash makes the prefix test match only paths inside the install folder. For
        // install "game", "game/cfg/default.ini" passes while "gamex/default.ini" does not.
        var installedFolder = manifest.Distribution.InstallDirectoryRelativePath + '/';
        foreach (var document in manifest.SettingsDocuments)
        {
            var copiedFrom = document?.InitialCopyRelativePath;
            if (copiedFrom == null)
            {
                continue;
            }
            if (minimum == null || minimum < InitialCopyMinimumHost || document!.Kind != GameAdapterSettingsDocumentKind.Ini ||
                document.WriteMode != GameAdapterSettingsWriteMode.CreateOrKeep)
            {
                throw new InvalidDataException("A settings file that starts as a copy of a shipped file needs Peldedex 0.9.323 and an INI document with create-or-keep writes.");
            }
            // A '{' would be a path template token, so the copy source must be a literal path; the
            // part after the install prefix must pass IsInstallRelativePath, and the source may
            // not be the document's own path under any casing.
            if (!copiedFrom.StartsWith(installedFolder, StringComparison.Ordinal) ||
                !copiedFrom.EndsWith(".ini", StringComparison.OrdinalIgnoreCase) ||
                copiedFrom.Contains('{', StringComparison.Ordinal) ||
                !IsInstallRelativePath(copiedFrom[installedFolder.Length..]) ||
                string.Equals(copiedFrom, document.RelativePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("A settings file's starting copy is another .ini file in the game's install folder.");
            }
        }
    }

    /// <summary>
    /// A document's initial JSON is the file's own JSON and so obeys the same rules as one a package ships.
    /// </summary>
    private static void ValidateInitialJson(GameAdapterSettingsDocumentDefinition document, Version? minimum)
    {
        // Documents without initial JSON have nothing to check.
        var text = document.InitialJson;
        if (text == null)
        {
            return;
        }
        if (minimum == null || minimum < InitialJsonMinimumHost || document.Kind != GameAdapterSettingsDocumentKind.Json ||
            document.WriteMode != GameAdapterSettingsWriteMode.CreateOrKeep || document.Container != null)
        {
            throw new InvalidDataException("Initial JSON requires a newer Peldedex, a Json document with create-or-keep writes and no container.");
        }
        if (!IsInitialJson(text))
        {
            throw new InvalidDataException(
                "Initial JSON must be one small object (up to 16 members, three levels, no arrays) in printable ASCII.");
        }
        // The text already passed IsInitialJson, so this parse uses default options only to walk
        // the tree.
        using var document2 = JsonDocument.Parse(text);
        foreach (var mapping in document.Mappings)
        {
            var location = document2.RootElement;
            // Each destination is read as a JSON pointer: the empty piece before the leading slash
            // is dropped, then "~1" is turned into "/" before "~0" into "~", so "/a~1b" looks up
            // the key "a/b".
            foreach (var segment in mapping.Destination.Split('/')[1..])
            {
                if (location.ValueKind != JsonValueKind.Object ||
                    !location.TryGetProperty(segment.Replace("~1", "/", StringComparison.Ordinal).Replace("~0", "~", StringComparison.Ordinal), out location))
                {
                    // Resetting to the default element gives ValueKind Undefined, which marks the
                    // destination as not present in the initial JSON.
                    location = default;
                    break;
                }
            }
            // A destination found all the way down means the initial JSON already holds a value a
            // mapping would write, which is rejected.
            if (location.ValueKind != JsonValueKind.Undefined)
            {
                throw new InvalidDataException("Initial JSON cannot hold a value that a mapping writes.");
            }
        }
    }

    /// <summary>
    /// Whether a text is a small JSON object a package starts a settings file from: up to <see cref="MaximumInitialJsonCharacters"/>
    /// printable ASCII characters, 16 members, three levels of nesting and no arrays.
    /// </summary>
    public static bool IsInitialJson(string? value)
    {
        // The two-character minimum fits "{}", which still fails later because at least one member
        // is required.
        if (value is not { Length: >= 2 and <= MaximumInitialJsonCharacters } || value.Any(c => c is < ' ' or > '~'))
        {
            return false;
        }
        try
        {
            // MaxDepth 3 makes Parse throw on deeper nesting, which the handler below turns into
            // false; comments and trailing commas are refused.
            using var document = JsonDocument.Parse(value, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 3
            });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return false;
            }
            var members = 0;
            // The counter is shared across all levels, so the 16-member limit covers nested
            // members too.
            return IsInitialObject(document.RootElement, ref members) && members >= 1;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Walks one object and recurses into nested objects with the same counter, so one count runs
    /// across the whole tree; an array anywhere, an empty name or a repeated name within one object
    /// fails.
    /// </summary>
    private static bool IsInitialObject(JsonElement element, ref int members)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var member in element.EnumerateObject())
        {
            if (++members > 16 || member.Name.Length == 0 || !names.Add(member.Name) ||
                member.Value.ValueKind is JsonValueKind.Array ||
                (member.Value.ValueKind is JsonValueKind.Object && !IsInitialObject(member.Value, ref members)))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A Java class-path folder's value is one folder the package's own files fill; it pins the launch to those jars only.
    /// </summary>
    private static void ValidateJavaClassPathDirectory(
        GameAdapterLaunchValue value,
        GameAdapterDistributionDefinition distribution,
        Version? minimum)
    {
        // The host gate comes before any path checks.
        if (minimum == null || minimum < JavaClassPathDirectoryMinimumHost)
        {
            throw new InvalidDataException("A Java class-path folder requires Peldedex 0.9.171 or newer.");
        }
        if (value.Prefix != null || value.When != null)
        {
            throw new InvalidDataException("A Java class-path folder cannot have a prefix or a condition.");
        }
        // The value must be a path under the install folder; only then is it safe to cut the
        // install prefix from it below.
        RequirePathUnderInstall(value.Value, distribution, "Java class-path folder", false);
        if (distribution.Kind != GameAdapterDistributionKind.HttpsZip || distribution.HttpsZip is not { } source)
        {
            throw new InvalidDataException("A Java class-path folder requires a signed HTTPS file inventory.");
        }
        // The whole value is a folder that ends in a slash, so the launch covers every jar under the folder and no others.
        var folder = value.Value[(distribution.InstallDirectoryRelativePath.Length + 1)..] + '/';
        // Files are picked without regard to case, then checked with case below, so a file under
        // "LIB/" is picked up and then rejected instead of being silently left out.
        var installed = GameAdapterHttpsZipInventory.GetInstalledFiles(source)
            .Where(file => file.DestinationRelativePath.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Passes only with 1 to 16 picked files, each directly in the folder with no further slash
        // after the prefix and ending in ".jar" in that exact case.
        if (installed.Length is < 1 or > 16 ||
            installed.Any(file => !file.DestinationRelativePath.StartsWith(folder, StringComparison.Ordinal) ||
                file.DestinationRelativePath.IndexOf('/', folder.Length) >= 0 ||
                !file.DestinationRelativePath.EndsWith(".jar", StringComparison.Ordinal)))
        {
            throw new InvalidDataException("A Java class-path folder must hold only 1 to 16 declared .jar files and no subfolders.");
        }
    }

    /// <summary>Whether a base folder is one a linked save folder may sit under.</summary>
    public static bool IsLinkedFolderBase(GameAdapterClientSaveBase value) => value
        is GameAdapterClientSaveBase.LocalApplicationData or GameAdapterClientSaveBase.LocalLow
        or GameAdapterClientSaveBase.RoamingApplicationData or GameAdapterClientSaveBase.Documents
        or GameAdapterClientSaveBase.UserProfile;

    /// <summary>
    /// Checks the save folders a package links: current host, a package that backs up and restores with the
    /// server stopped, a Data path at or inside a portable save root, two to eight plain segments from a known
    /// folder, and none overlapping another link. A folder named after a setting is checked too, on a required
    /// single-folder text setting with a literal default.
    /// </summary>
    /// <exception cref="System.IO.InvalidDataException">The links are not allowed combined with the package as written.</exception>
    private static void ValidateLinkedFolders(GameAdapterPackageV2Manifest manifest, Version? minimum)
    {
        // A package without linked folders has nothing to check here.
        var links = manifest.SaveData?.LinkedFolders;
        if (links == null)
        {
            return;
        }
        if (minimum == null || minimum < LinkedFoldersMinimumHost)
        {
            throw new InvalidDataException($"Linked save folders require Peldedex {LinkedFoldersMinimumHost} or newer.");
        }
        if (links.Count is < 1 or > 4)
        {
            throw new InvalidDataException("A package links 1 to 4 save folders.");
        }
        // Every linked folder is a fixed place on the PC, so the package must allow only one
        // server instance.
        if (manifest.Presentation.MaximumInstances != 1)
        {
            throw new InvalidDataException("A linked save folder is at the same place for every server, so the package allows one server per PC.");
        }
        if (!manifest.SaveData!.SupportsBackup || !manifest.SaveData.SupportsRestore || !manifest.SaveData.RequiresStoppedServer)
        {
            throw new InvalidDataException("A linked save folder must be backed up and restored with the server stopped.");
        }
        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var link in links)
        {
            // IDs are identifiers of up to 64 characters, unique by ordinal comparison; a null
            // entry fails here too.
            if (link is null || !IsIdentifier(link.Id, 64) || !identifiers.Add(link.Id))
            {
                throw new InvalidDataException("A linked save folder's ID is invalid or duplicated.");
            }
            // Only the last folder of the path may name a setting, through one token.
            if (LinkedFolderNameSettingId(link) is { } naming)
            {
                // A named folder's setting is checked before the path check below, which fills the
                // token with the setting's default value.
                ValidateLinkedFolderNameSetting(manifest, naming, minimum);
            }
            if (!IsLinkedFolderBase(link.Base) || !IsLinkedGamePath(DefaultGamePath(manifest, link)))
            {
                throw new InvalidDataException("A linked save folder's game path must be 2 to 8 plain folder names under LocalAppData, LocalLow, RoamingAppData, Documents or the user profile.");
            }
            RequirePathTemplate(link.DataRelativePath, "linked save folder");
            // The Data path must sit under the per-profile server folder and at or inside a save
            // root kept by the CoreObject provider.
            if (!link.DataRelativePath.StartsWith("Data/Servers/{profile-id}/", StringComparison.Ordinal) ||
                !manifest.SaveData.Roots.Any(root => root.Provider == GameAdapterStoredSaveProvider.CoreObject
                    && IsAtOrInside(root.RelativePath, link.DataRelativePath)))
            {
                throw new InvalidDataException("A linked save folder's Data path must be at or inside a portable save root under Data/Servers/{profile-id}/.");
            }
        }
        // Every pair of links is compared once; game paths are only compared when both links share
        // a base folder, but Data paths are always compared.
        for (var first = 0; first < links.Count; first++)
        {
            for (var second = first + 1; second < links.Count; second++)
            {
                var left = links[first];
                var right = links[second];
                var leftPath = DefaultGamePath(manifest, left);
                var rightPath = DefaultGamePath(manifest, right);
                if (left.Base == right.Base)
                {
                    // A named slot is chosen per server, so two named links can land on the same folder even
                    // though their default paths differ; a linked folder then holds two servers' progress.
                    if (IsAtOrInsideIgnoreCase(leftPath, rightPath) || IsAtOrInsideIgnoreCase(rightPath, leftPath)
                        || (LinkedFolderNameSettingId(left) is not null || LinkedFolderNameSettingId(right) is not null)
                        && string.Equals(ParentOf(leftPath), ParentOf(rightPath), StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("Two linked save folders' game paths overlap.");
                    }
                }
                if (IsAtOrInsideIgnoreCase(left.DataRelativePath, right.DataRelativePath) ||
                    IsAtOrInsideIgnoreCase(right.DataRelativePath, left.DataRelativePath))
                {
                    throw new InvalidDataException("Two linked save folders' Data paths overlap.");
                }
            }
        }
    }

    /// <summary>The setting a linked folder's game path names its last folder from, or null.</summary>
    /// <exception cref="System.IO.InvalidDataException">The value names more than one piece.</exception>
    public static string? LinkedFolderNameSettingId(GameAdapterLinkedFolderDefinition link)
    {
        // A missing game path is read as empty and so names no setting.
        var value = link.GameRelativePath ?? "";
        var start = value.IndexOf(SettingTokenPrefix, StringComparison.Ordinal);
        if (start < 0)
        {
            return null;
        }
        var end = value.IndexOf('}', start);
        // Fails when the token has no closing brace, when any slash follows its start (so it is
        // not in the last folder), or when a second token starts at or after the brace.
        if (end < 0 || value.IndexOf('/', start) >= 0 ||
            value.IndexOf(SettingTokenPrefix, end, StringComparison.Ordinal) >= 0)
        {
            throw new InvalidDataException("A linked save folder names only its last folder from a setting, with one {setting:<id>} token.");
        }
        // The ID is the text between the prefix and the closing brace, and it must be a valid
        // identifier of up to 64 characters.
        var id = value[(start + SettingTokenPrefix.Length)..end];
        return !IsIdentifier(id, 64)
            ? throw new InvalidDataException("A linked save folder's {setting:<id>} token names an invalid setting ID.")
            : id;
    }

    /// <summary>
    /// A linked save folder's game path with any setting-named piece filled in from the server's settings.
    /// </summary>
    public static string ResolveLinkedGamePath(
        GameAdapterLinkedFolderDefinition link, IReadOnlyDictionary<string, string> settings)
    {
        ArgumentNullException.ThrowIfNull(link);
        ArgumentNullException.ThrowIfNull(settings);
        var naming = LinkedFolderNameSettingId(link);
        if (naming == null)
        {
            return link.GameRelativePath;
        }
        // The server's value must be present and pass the same single-folder check as the
        // setting's own rules.
        if (!settings.TryGetValue(naming, out var name) || !GameAdapterSingleDirectoryAscii.IsValid(name))
        {
            throw new InvalidDataException("The server's name for the game's save folder is missing or not a plain folder name.");
        }
        // The whole token is swapped for the value, and the result must still pass
        // IsLinkedGamePath, so the setting name cannot lengthen the path past its limits.
        var path = link.GameRelativePath.Replace(SettingTokenPrefix + naming + "}", name, StringComparison.Ordinal);
        return IsLinkedGamePath(path)
            ? path
            : throw new InvalidDataException("The server's name does not make a plain folder name for the game's save folder.");
    }

    /// <summary>
    /// Fills the token with the setting's default value so validation can compare links as they
    /// would land with default settings; First throws when no setting has that ID.
    /// </summary>
    private static string DefaultGamePath(GameAdapterPackageV2Manifest manifest, GameAdapterLinkedFolderDefinition link)
    {
        var naming = LinkedFolderNameSettingId(link);
        return naming == null
            ? link.GameRelativePath
            : link.GameRelativePath.Replace(SettingTokenPrefix + naming + "}",
                manifest.Settings.First(setting => setting.Id == naming).DefaultValue, StringComparison.Ordinal);
    }

    private static void ValidateLinkedFolderNameSetting(GameAdapterPackageV2Manifest manifest, string settingId, Version? minimum)
    {
        if (minimum == null || minimum < NamedLinkedFoldersMinimumHost)
        {
            throw new InvalidDataException($"A linked save folder named from a setting requires Peldedex {NamedLinkedFoldersMinimumHost} or newer.");
        }
        var setting = manifest.Settings.FirstOrDefault(value => value?.Id == settingId);
        // The setting must be a required text setting limited to one ASCII folder name, with no
        // choices and a literal default that passes the same folder check.
        if (setting == null || setting.Kind != GameAdapterSettingValueKind.Text || !setting.Required ||
            setting.CharacterPolicy != GameAdapterCharacterPolicy.SingleDirectoryAscii || setting.Choices != null ||
            setting.DefaultKind != GameAdapterSettingDefaultKind.Literal || !GameAdapterSingleDirectoryAscii.IsValid(setting.DefaultValue))
        {
            throw new InvalidDataException("A linked save folder is named from a required single-folder text setting with a literal default.");
        }
    }

    /// <summary>
    /// Drops the last folder; a path with no slash gives an empty string because Math.Max turns -1
    /// into 0.
    /// </summary>
    private static string ParentOf(string path) => path[..Math.Max(0, path.LastIndexOf('/'))];

    /// <summary>2 to 8 plain folder names separated by slashes, with no backslash and no slash at either end.</summary>
    private static bool IsLinkedGamePath(string? value)
    {
        // The length cap reuses the MaximumProbeFailureMessageLength constant; a backslash or a
        // slash at either end fails before splitting, so no empty first or last segment reaches
        // the segment check.
        if (string.IsNullOrEmpty(value) || value.Length > MaximumProbeFailureMessageLength ||
            value.Contains('\\') || value.StartsWith('/') || value.EndsWith('/'))
        {
            return false;
        }
        var segments = value.Split('/');
        return segments.Length is >= 2 and <= 8 && segments.All(IsLinkedFolderName);
    }

    /// <summary>
    /// A name a Windows folder accepts, up to 100 characters: ASCII letters, digits, underscore, hyphen, dot,
    /// tilde, parentheses and space, with no dot or space at its end and no space at its start.
    /// </summary>
    private static bool IsLinkedFolderName(string segment) => segment.Length is >= 1 and <= 100 && segment is not ("." or "..")
        && !segment.EndsWith('.') && !segment.EndsWith(' ') && !segment.StartsWith(' ') && !IsReservedWindowsName(segment)
        && segment.All(character => character is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9')
            or '_' or '-' or ' ' or '.' or '~' or (>= '(' and <= ')'));

    /// <summary>Whether a path is the root folder itself or a folder kept inside it.</summary>
    private static bool IsAtOrInside(string root, string candidate)
        => string.Equals(root, candidate, StringComparison.Ordinal) || candidate.StartsWith(root + '/', StringComparison.Ordinal);

    /// <summary>Whether a path is the root folder itself or a folder kept inside it, ignoring case.</summary>
    private static bool IsAtOrInsideIgnoreCase(string root, string candidate)
        => string.Equals(root, candidate, StringComparison.OrdinalIgnoreCase) || candidate.StartsWith(root + '/', StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Checks that a package's bundled starter world is declared and, when there is one, lands in a single portable
    /// save root under <c>Data/Servers/{profile-id}/</c> with stopped-server import, backup and restore.
    /// </summary>
    private static void ValidateStarterWorld(GameAdapterPackageV2Manifest manifest, Version? minimum)
    {
        // Only the exact path "assets/starter-world.zip" counts as the declared starter world
        // file.
        var declaresFile = manifest.Files?.Any(file => file?.Path == "assets/starter-world.zip") is true;
        // The file and the declaration go together: a file without the declaration fails, and
        // neither present means nothing to check.
        if (manifest.SaveData?.StarterWorld is not { } starter)
        {
            if (declaresFile)
            {
                throw new InvalidDataException("A starter world file needs a SaveData.StarterWorld declaration.");
            }
            return;
        }
        // The starter world shares the host gate of linked folders.
        if (minimum == null || minimum < LinkedFoldersMinimumHost)
        {
            throw new InvalidDataException($"A starter world requires Peldedex {LinkedFoldersMinimumHost} or newer.");
        }
        if (starter.ArchivePath != "assets/starter-world.zip" || !declaresFile)
        {
            throw new InvalidDataException("A starter world is the declared package file assets/starter-world.zip.");
        }
        var save = manifest.SaveData;
        // Needs import, backup and restore with the server stopped, and exactly one CoreObject
        // root under the per-profile server folder without an import subfolder setting.
        if (!save.SupportsImport || !save.SupportsBackup || !save.SupportsRestore || !save.RequiresStoppedServer ||
            save.Roots.Count != 1 || save.Roots[0].Provider != GameAdapterStoredSaveProvider.CoreObject ||
            !save.Roots[0].RelativePath.StartsWith("Data/Servers/{profile-id}/", StringComparison.Ordinal) ||
            save.Roots[0].ImportSubdirectorySettingId != null)
        {
            throw new InvalidDataException("A starter world needs one portable save root under Data/Servers/{profile-id}/ with stopped-server import, backup and restore.");
        }
    }
}
