/*
 * Holds the size, count and path limits for version 2 declarative game adapter packages, along
 * with validators for separate parts of a parsed manifest. Each validator takes the manifest, or
 * one part of it, plus the minimum host Version the package declares. It stops at the first rule
 * broken by throwing InvalidDataException. The client-transfer checks share the path and file-name
 * predicates IsClientSavePath, IsClientFileName and IsClientProcessName. The console-owner check
 * uses Parent, Overlaps and Literal to pin one launch layout exactly, down to each argument,
 * folder and download hash.
 */
using System.Formats.Asn1;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Linq;

namespace Peldedex.Core.Packages;

public static partial class GameAdapterPackageV2Codec
{
    /// <summary>
    /// Caps for the client world-transfer block and the allowed range of the console query
    /// interval. ValidateClientTransfer uses the first four, and the numbers in its error texts
    /// repeat them.
    /// </summary>
    internal const int MaximumClientSaveLocations = 4, MaximumClientProcessNames = 8, MaximumClientWorldExtensions = 4, MaximumClientWorldExcludeGlobs = 8, MinimumConsoleQueryIntervalSeconds = 10, MaximumConsoleQueryIntervalSeconds = 300;
    /// <summary>
    /// Fixed executable path inside a SteamCMD app install tree. Ordinal comparisons elsewhere make
    /// its spaces and casing significant.
    /// </summary>
    internal const string CoreKeeperServerExecutableRelativePath = "Runtime/SteamCMD/steamapps/common/Core Keeper Dedicated Server/CoreKeeperServer.exe";
    public const int SchemaVersion = 2;
    /// <summary>
    /// SignatureDomain ends with a newline character, so that newline is part of the constant's
    /// value.
    /// </summary>
    public const string PackageType = "PeldedexDeclarativeGameAdapter", SigningAlgorithm = "ECDSA-P256-SHA256-DER", SignatureDomain = $"peldedex-game-adapter-package-v2\n", ManifestEntryName = "manifest-v2.json";
    /// <summary>
    /// 1024 * 1024 is 1 MiB for a whole archive, and 262144 is 256 KiB for the manifest entry.
    /// </summary>
    public const int MaximumArchiveBytes = 1024 * 1024, MaximumManifestBytes = 262144, MaximumArchiveEntries = 4, MaximumDeclaredFiles = 3;
    /// <summary>
    /// The 2L keeps the product in long arithmetic, because 2 * 1024 * 1024 * 1024 = 2147483648,
    /// which is one more than int.MaxValue. The 512 MiB archive cap, 536870912, still fits in an
    /// int before it widens to long.
    /// </summary>
    public const long MaximumDeclaredFileBytes = 262144, MaximumTotalUncompressedBytes = 524288, MaximumHttpsZipArchiveBytes = 512 * 1024 * 1024, MaximumHttpsZipExpandedBytes = 2L * 1024 * 1024 * 1024;
    public const int MaximumHttpsZipMappedFiles = 256, MaximumHttpsZipArchiveEntries = 4096;
    // A server's whole installed tree is far larger than one release's content.
    public const int MaximumHttpsZipTreeFiles = 16384, MaximumHttpsZipTreeArchiveEntries = 16384;
    /// <summary>
    /// Another SteamCMD-relative server executable path, kept next to the other fixed executable
    /// paths.
    /// </summary>
    internal const string EnshroudedServerExecutableRelativePath = "Runtime/SteamCMD/steamapps/common/EnshroudedServer/enshrouded_server.exe";
    internal const int MaximumProbeFailureMessageLength = 240;
    /// <summary>
    /// Caps on fixed text lines and on the size and member count of an initial JSON value. The
    /// depth cap on the next line is private.
    /// </summary>
    public const int MaximumFixedLines = 16, MaximumInitialJsonCharacters = 512, MaximumInitialJsonMembers = 16;
    private const int MaximumInitialJsonDepth = 3;
    public const int MaximumJavaClassPathJars = 16;
    private const string SettingTokenPrefix = "{setting:";
    internal const int MaximumLinkedFolders = 4;
    /// <summary>
    /// Both this root and ProfileDataPrefix hold the same profile-scoped data folder. The
    /// {profile-id} token stays literal in the string.
    /// </summary>
    private const string ProfileDataRoot = "Data/Servers/{profile-id}/";
    internal const int MaximumLiveRollbackSettleSeconds = 300, MaximumLiveRollbackGlobs = 16;
    internal const int MaximumModConfigPaths = 8;
    private const string ProfileDataPrefix = "Data/Servers/{profile-id}/";
    /// <summary>
    /// This resolves to "Data/Servers/{profile-id}/Peldedex-Mods".
    /// </summary>
    public const string ModStateRelativePath = $"{ProfileDataPrefix}Peldedex-Mods";
    /// <summary>
    /// Length caps for the text put before and after a player message.
    /// </summary>
    internal const int MaximumPlayerMessagePrefixLength = 32, MaximumPlayerMessageSuffixLength = 8;
    public const int MaximumHttpsRawFiles = 8;
    public const string SeedFileContentDestination = "Content";
    /// <summary>
    /// Counts for shared and per-server folders and stall rules, plus the count and length caps for
    /// stdin stop commands.
    /// </summary>
    internal const int MaximumSharedFolders = 32, MaximumPerServerPaths = 64, MaximumStallRules = 8, MaximumStdinStopCommands = 4, MaximumStdinStopCommandLength = 64;
    public const int MaximumTextChoices = 32;
    public const string DotNetRuntimeReleaseRoot = "https://builds.dotnet.microsoft.com/dotnet/Runtime/";
    internal const string ValheimServerExecutableRelativePath = "Runtime/SteamCMD/steamapps/common/Valheim Dedicated Server/valheim_server.exe";
    /// <summary>
    /// Each setting flagged RequiresExplicitAcceptance must be a required Boolean with a literal
    /// default of exactly "false", and the package minimum must be at least 0.9.123. A setting
    /// without the flag is not checked here.
    /// </summary>
    private static void ValidateExplicitAcceptanceSettings(IReadOnlyList<GameAdapterSettingDefinition> settings, Version minimum)
    {
        foreach (var setting in settings.Where(s => s.RequiresExplicitAcceptance))
            if (minimum < new Version(0, 9, 123) || setting.Kind is not GameAdapterSettingKind.Boolean || !setting.Required || setting.DefaultKind is not GameAdapterSettingDefaultKind.Literal || setting.DefaultValue is not "false")
                throw new InvalidDataException("Explicit acceptance requires host123, a required Boolean and a literal false default.");
    }
    /// <summary>
    /// A brace-block document must meet BraceBlocksMinimumHost, have no container and use
    /// create-or-keep writes. Each mapping's destination must parse as brace-block syntax. Its
    /// source must be a literal or a setting, and none of the section, struct field, existing
    /// object or true/false overrides may be set. A literal is run through IsValue only when its
    /// value kind is Text.
    /// </summary>
    private static void ValidateBraceBlocksDocument(GameAdapterSettingsDocumentDefinition document, Version minimum)
    {
        if (minimum < BraceBlocksMinimumHost || document.Container is not null || document.WriteMode is not GameAdapterSettingsWriteMode.CreateOrKeep)
            throw new InvalidDataException("Brace-block settings documents require Peldedex 0.9.312 or newer, no container and create-or-keep writes.");
        foreach (var mapping in document.Mappings)
            if (mapping is null || !GameAdapterBraceBlocksSyntax.TryParse(mapping.Destination, out _, out _) || mapping.SourceKind is not (GameAdapterDocumentValueSourceKind.Literal or GameAdapterDocumentValueSourceKind.Setting) || mapping.Section is not null || mapping.StructField is not null || mapping.ExistingObject is not null || mapping.TrueValue is not null || mapping.FalseValue is not null || mapping.SourceKind is GameAdapterDocumentValueSourceKind.Literal && mapping.ValueKind is GameAdapterDocumentValueKind.Text && !GameAdapterBraceBlocksSyntax.IsValue(mapping.SourceValue))
                throw new InvalidDataException("A brace-block settings mapping is invalid.");
    }
    /// <summary>
    /// Returns at once when SaveData or its ClientTransfer is absent. After that it checks host
    /// version, backups, app IDs, process names, save locations, world shape, exclude globs, naming
    /// and server folders, in that order, throwing on the first failure.
    /// </summary>
    private static void ValidateClientTransfer(GameAdapterPackageV2Manifest manifest, Version minimum)
    {
        var transfer = manifest.SaveData?.ClientTransfer;
        if (transfer is null) return;
        if (minimum < ClientTransferMinimumHost)
            throw new InvalidDataException($"World transfer requires Peldedex {ClientTransferMinimumHost} or newer.");
        if (!manifest.SaveData!.SupportsBackup)
            throw new InvalidDataException("World transfer requires the game's server saves to be backed up.");
        // A null client app ID passes this pattern. Only zero or negative values are rejected.
        if (transfer.ClientSteamAppId is <= 0) throw new InvalidDataException("World transfer's client Steam app ID must be positive.");
        if (transfer.ClientSteamAppId is long id && id == (long)manifest.Distribution.SteamAppId) throw new InvalidDataException("World transfer names the player's game, not the dedicated server's Steam app.");
        // Process names are compared without regard to case, so "Game.exe" and "game.exe" count as
        // a duplicate.
        if (transfer.ClientProcessNames is not { Count: >= 1 and <= MaximumClientProcessNames } || transfer.ClientProcessNames.Any(name => !IsClientProcessName(name)) || transfer.ClientProcessNames.Distinct(StringComparer.OrdinalIgnoreCase).Count() != transfer.ClientProcessNames.Count) throw new InvalidDataException("World transfer needs 1 to 8 distinct game executable names (name.exe).");
        if (transfer.Locations is not { Count: >= 1 and <= MaximumClientSaveLocations }) throw new InvalidDataException("World transfer needs 1 to 4 save locations.");
        foreach (var location in transfer.Locations)
        {
            if (!Enum.IsDefined(location.Base) || !IsClientSavePath(location.RelativePath)) throw new InvalidDataException("A world transfer save location is unknown or unsafe: " + location.RelativePath);
            // A GameInstall base can be resolved only through the client app ID, so that ID
            // becomes required once such a location appears.
            if (location.Base == GameAdapterClientSaveBase.GameInstall && transfer.ClientSteamAppId is null) throw new InvalidDataException("A save location in the game's install folder needs the client Steam app ID.");
        }
        // Duplicates are found on the pair of base and path, compared ordinally. The same relative
        // path under two different bases is allowed.
        if (transfer.Locations.Select(location => (location.Base, location.RelativePath)).Distinct().Count() != transfer.Locations.Count) throw new InvalidDataException("A world transfer save location is listed twice.");
        var world = transfer.World ?? throw new InvalidDataException("World transfer needs a world definition.");
        if (!Enum.IsDefined(world.Shape) || !Enum.IsDefined(transfer.NewWorld)) throw new InvalidDataException("World transfer has an unknown world shape or naming.");
        if (world.Shape is GameAdapterClientWorldShape.Folder)
        {
            if (world.Extensions is not null) throw new InvalidDataException("A folder world lists no extensions.");
            if (world.MarkerFile is not null && !IsClientFileName(world.MarkerFile)) throw new InvalidDataException("A folder world's marker file is unsafe.");
        }
        else
        {
            if (world.MarkerFile is not null) throw new InvalidDataException("Only a folder world has a marker file.");
            // Putting "w" in front lets IsClientFileName check the extension's characters. For
            // example, ".sav" becomes "w.sav" and passes, while ".." becomes "w..", which ends
            // with a dot and fails. A FileSet needs at least two extensions, and the other file
            // shape needs at least one.
            if (world.Extensions is not { Count: >= 1 and <= MaximumClientWorldExtensions } || world.Extensions.Any(extension => extension.Length < 2 || extension[0] != '.' || !IsClientFileName("w" + extension)) || world.Extensions.Distinct(StringComparer.OrdinalIgnoreCase).Count() != world.Extensions.Count || (world.Shape is GameAdapterClientWorldShape.FileSet && world.Extensions.Count < 2)) throw new InvalidDataException("A file world needs 1 to 4 distinct extensions (a file set at least 2).");
        }
        if (world.ExcludeGlobs is { Count: > MaximumClientWorldExcludeGlobs or 0 } || (world.ExcludeGlobs?.Any(glob => !IsSafeGlob(glob) || glob == "**/*") ?? false) || world.ExcludeGlobs?.Distinct(StringComparer.Ordinal).Count() != world.ExcludeGlobs?.Count)
            throw new InvalidDataException("A world transfer exclude list is empty, too long, unsafe or duplicated.");
        if (transfer.NewWorld is GameAdapterClientNewWorldNaming.NextFreeNumber && world.Shape is GameAdapterClientWorldShape.Folder)
            throw new InvalidDataException("Numbered world slots are files, not folders.");
        // WorldFolders may be absent, or true on a FileSet world. An explicit false is rejected.
        if (world.WorldFolders is not null && (world.WorldFolders is not true || world.Shape is not GameAdapterClientWorldShape.FileSet))
            throw new InvalidDataException("Only a file-set world can have world folders, and the flag is true or absent.");
        // The server backup folder must be a valid client save path that uses no token starting
        // with "{steam-".
        if (!IsClientSavePath(transfer.ServerBackupFolder) || transfer.ServerBackupFolder.Contains("{steam-", StringComparison.Ordinal)) throw new InvalidDataException("The world transfer server backup folder is unsafe.");
        if (transfer.ServerImportFolder is { } import)
        {
            // An import folder requires import support in both SaveData and Capabilities. It also
            // may not depend on steam tokens or on the player ID.
            if (!manifest.SaveData.SupportsImport || !manifest.Capabilities.SupportsWorldImport) throw new InvalidDataException("A world transfer import folder needs the package's world import.");
            if (!IsClientSavePath(import) || import.Contains("{steam-", StringComparison.Ordinal) || import.Contains("{player-id}", StringComparison.Ordinal)) throw new InvalidDataException("A world transfer import folder is unsafe.");
        }
    }
        /// <summary>
        /// Accepts a relative path of at most 200 characters that uses '/' separators and has no
        /// leading or trailing slash. Each component must be a listed ClientSaveTokens entry, a
        /// valid file name, or "{any}". At most one "{any}" is allowed, so "a/{any}/{any}" fails.
        /// </summary>
        private static bool IsClientSavePath(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > 200 || value.Contains('\\') || value.StartsWith('/') || value.EndsWith('/')) return false;
            var components = value.Split('/');
            var wildcards = 0;
            foreach (var component in components)
            {
                if (component == "{any}") { wildcards++; continue; }
                if (!ClientSaveTokens.Contains(component, StringComparer.Ordinal) && !IsClientFileName(component)) return false;
            }
            return wildcards <= 1;
    }
        /// <summary>
        /// Letters, digits and _ - . space ( ) only, at most 80 characters. Leading or trailing
        /// spaces, a trailing dot, and "." or ".." are rejected.
        /// </summary>
        private static bool IsClientFileName(string value) =>
            !string.IsNullOrEmpty(value) && value.Length <= 80 && value is not ("." or "..") && !value.EndsWith('.') && !value.EndsWith(' ') && !value.StartsWith(' ') &&
            value.All(character => character is >= 'a' and <= 'z' or >= 'A' and <= 'Z' or >= '0' and <= '9' or '_' or '-' or '.' or ' ' or '(' or ')');
        /// <summary>
        /// The name must end in ".exe" and be longer than four characters, so ".exe" alone fails
        /// and "a.exe" passes. Unlike other client file names, spaces are not allowed.
        /// </summary>
        private static bool IsClientProcessName(string value) => IsClientFileName(value) && value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && value.Length > 4 && !value.Contains(' ');
    /// <summary>
    /// Command-line documents follow the same container and write-mode rules as brace blocks, but
    /// they take Text or Integer values. Their sources can also be the profile name or an accepted
    /// outcome. Every literal is checked with IsValue, whatever its value kind.
    /// </summary>
    private static void ValidateCommandLinesDocument(GameAdapterSettingsDocumentDefinition document, Version minimum)
    {
        if (minimum < CommandLinesMinimumHost || document.Container is not null || document.WriteMode is not GameAdapterSettingsWriteMode.CreateOrKeep)
            throw new InvalidDataException("Command-line settings documents require Peldedex 0.9.204 or newer, no container and create-or-keep writes.");
        foreach (var mapping in document.Mappings)
            if (mapping is null || !GameAdapterCommandLinesSyntax.IsCommand(mapping.Destination) || mapping.ValueKind is not (GameAdapterDocumentValueKind.Text or GameAdapterDocumentValueKind.Integer) || mapping.SourceKind is not (GameAdapterDocumentValueSourceKind.Literal or GameAdapterDocumentValueSourceKind.Setting or GameAdapterDocumentValueSourceKind.ProfileName or GameAdapterDocumentValueSourceKind.AcceptedOutcome) || mapping.Section is not null || mapping.StructField is not null || mapping.ExistingObject is not null || mapping.TrueValue is not null || mapping.FalseValue is not null || mapping.SourceKind is GameAdapterDocumentValueSourceKind.Literal && !GameAdapterCommandLinesSyntax.IsValue(mapping.SourceValue))
                throw new InvalidDataException("A command-line settings mapping is invalid.");
    }
    /// <summary>
    /// Any other stop kind must not carry a ConsoleBreakStop. For ConsoleBreakSaveExit, the
    /// property pattern also rejects a null ConsoleBreakStop, which makes the GameOwnsConsole read
    /// below safe. A first run, or a break into the game's own console, also needs
    /// ConsoleBreakFirstRunMinimumHost.
    /// </summary>
    private static void ValidateConsoleBreakSaveExit(GameAdapterPackageV2Manifest manifest, Version minimum)
    {
        var process = manifest.Process;
        if (process.StopKind != GameAdapterStopKind.ConsoleBreakSaveExit)
        {
            if (process.ConsoleBreakStop is not null) throw new InvalidDataException("A console break stop is allowed only with the ConsoleBreakSaveExit stop kind.");
            return;
        }
        if (minimum < new Version(0, 9, 205) || process.LauncherHandoffTimeoutSeconds != 0 || process.OutputCapture is not null || process.NativeFileOutput is not null || process.ConsoleOwner is not null || (process.FirstRun is not null && minimum < ConsoleBreakFirstRunMinimumHost) || process is not { ConsoleBreakStop.ExitTimeoutSeconds: >= 5 and <= 600 })
            throw new InvalidDataException("ConsoleBreakSaveExit requires host 0.9.205, a direct launch without handoff, capture, native output or console owner, no first run before host 0.9.323, and an exit timeout of 5 to 600 seconds.");
        if (process.ConsoleBreakStop.GameOwnsConsole && minimum < ConsoleBreakFirstRunMinimumHost)
            throw new InvalidDataException("A console break to a game's own console requires host 0.9.323.");
    }
        /// <summary>
        /// With no console owner, the TerrariaStdinSaveExit and KillProcessTree stop kinds are
        /// refused. With an owner, the package must match one fixed declaration in every field
        /// listed. Any difference, however small, throws the same InvalidConsole error.
        /// </summary>
        private static void ValidateConsoleOwnerProvider(GameAdapterPackageV2Manifest manifest, Version minimum)
        {
            var owner = manifest.Process.ConsoleOwner;
            if (owner is null)
            {
                if (manifest.Process.StopKind is GameAdapterStopKind.TerrariaStdinSaveExit or GameAdapterStopKind.KillProcessTree) throw InvalidConsole();
                return;
            }
            var terrariaStdin = manifest.Process.StopKind == GameAdapterStopKind.TerrariaStdinSaveExit;
            var terrariaKill = manifest.Process.StopKind == GameAdapterStopKind.KillProcessTree;
            // The minimum host depends on the stop kind. KillProcessTree needs 0.9.110,
            // TerrariaStdinSaveExit needs 0.9.97, and ConsoleBreakSaveExit needs 0.9.90.
            if (minimum < new Version(0, 9, terrariaKill ? 110 : terrariaStdin ? 97 : 90) ||
                manifest.PackageId != "terraria" || manifest.PublisherId != "peldedex-official" || owner.Provider != GameAdapterConsoleProvider.Terraria || owner.AutocreateSize != 1 ||
                manifest.Process.StopKind is not (GameAdapterStopKind.ConsoleBreakSaveExit or GameAdapterStopKind.TerrariaStdinSaveExit or GameAdapterStopKind.KillProcessTree) ||
                manifest.Process.FirstRun is not null || manifest.Process.RegistrationWatchdog is not null || manifest.Process.LauncherHandoffTimeoutSeconds != 0 ||
                manifest.Distribution.Kind != GameAdapterDistributionKind.HttpsZip || manifest.Distribution.InstallDirectoryRelativePath != "Runtime/Games/terraria" ||
                manifest.Launch.ExecutableRelativePath != "Runtime/Games/terraria/TerrariaServer.exe" || manifest.Launch.WorkingDirectoryRelativePath != "Runtime/Games/terraria" ||
                manifest.Process.ManagedExecutableRelativePaths.Count != 1 || manifest.Process.ManagedExecutableRelativePaths[0] != manifest.Launch.ExecutableRelativePath ||
                manifest.Process.AuxiliaryExecutableRelativePaths.Count != 0)
                throw InvalidConsole();

            var archive = manifest.Distribution.HttpsZip;
            // The download is pinned to an exact URL, length, SHA-256 and version. The archive
            // must list exactly two files, and each is matched by source path, destination, length
            // and hash.
            if (archive is null || archive.Url != "https://terraria.org/api/download/pc-dedicated-server/terraria-server-1458.zip" || archive.ArchiveLength != 46415317 ||
                archive.ArchiveSha256 != "f513a4ac9789d34af766291ae217c9cd7d9472e13782a0e2b17512f70d7a8334" || archive.Version != "1.4.5.8" || archive.Files.Count != 2 ||
                !archive.Files.Any(f => f.SourceRelativePath == "1458/Windows/TerrariaServer.exe" && f.DestinationRelativePath == "TerrariaServer.exe" && f.Length == 26028032 && f.Sha256 == "d87e3faf08637f6be8882c63e7f11fb7e792b0230006309618473ece0f863e1e") ||
                !archive.Files.Any(f => f.SourceRelativePath == "1458/Windows/ReLogic.Native.dll" && f.DestinationRelativePath == "ReLogic.Native.dll" && f.Length == 99840 && f.Sha256 == "0c132a8967c4cf437b3edbddb00f8e224b989ca8b90252fd965f73dca7f531a0"))
                throw InvalidConsole();

            // There must be exactly one settings document, and it must be the FlatKeyValue
            // document that maps the owner's section.
            var documents = manifest.SettingsDocuments.Where(d => d.Kind == GameAdapterSettingsDocumentKind.FlatKeyValue && d.MapSections.Contains(owner.MapSection)).ToArray();
            if (manifest.SettingsDocuments.Count != 1 || documents.Length != 1 || documents[0].Kind != GameAdapterSettingsDocumentKind.FlatKeyValue || documents[0].WriteMode != GameAdapterSettingsWriteMode.CreateOrKeep || documents[0].Container is not null || !IsIdentifier(owner.BaseSettingsDocumentId, 64))
                throw InvalidConsole();
            var doc = documents[0];
            RequireApprovedDataPath(owner.LaunchConfigRelativePath, manifest.Distribution, "console launch configuration", false);
            // The launch config and the settings document must be different files under the
            // profile data prefix, in the same folder. No other document may map the owner,
            // worldpath or banlist sections. An "autocreate" mapping is refused because the owner
            // fixes AutocreateSize at 1.
            if (!doc.RelativePath.StartsWith(ProfileDataPrefix, StringComparison.Ordinal) || !owner.LaunchConfigRelativePath.StartsWith(ProfileDataPrefix, StringComparison.Ordinal) || doc.RelativePath.Equals(owner.LaunchConfigRelativePath, StringComparison.OrdinalIgnoreCase) || Parent(doc.RelativePath) != Parent(owner.LaunchConfigRelativePath) ||
                manifest.SettingsDocuments.Any(other => !ReferenceEquals(other, doc) && (other.MapSections.Contains(owner.MapSection) || other.MapSections.Contains("worldpath") || other.MapSections.Contains("banlist"))) ||
                doc.Mappings.Any(m => m.Destination.Equals("autocreate", StringComparison.OrdinalIgnoreCase)))
                throw InvalidConsole();

            // Takes a section's File or Path mapping. A File value is used as written, and a Path
            // value goes through NormalizeDataDestination against the document path. With no such
            // mapping, it falls back to the first File or Path entry in that section's defaults.
            string Section(string name) => doc.Mappings.Where(m => m.Section == name && m.Destination is "File" or "Path").Select(m => m.Destination == "File" ? m.SourceValue! : NormalizeDataDestination(doc.RelativePath, m.SourceValue!)).FirstOrDefault() ?? doc.Defaults!.Sections.Single(s => s.Name == name).Entries.First(e => e.Key is "File" or "Path").Value;
            var world = Section("world"); var path = Section("worldpath"); var banlist = Section("banlist");
            // The world file must sit directly inside the world path and end in ".wld" with at
            // least one name character. For a world path of length L, the shortest allowed world
            // is L + 1 + 1 + 4 = L + 6, which is why the test is > L + 5. The banlist must stay
            // outside the world folder, and the settings document must not be inside it either.
            if (!world.StartsWith(path + "/", StringComparison.Ordinal) || Parent(world) != path || !world.EndsWith(".wld", StringComparison.OrdinalIgnoreCase) || world.Length <= path.Length + 5 || new[] { world, path, banlist }.Any(p => p.Contains("{player-id}") || !p.StartsWith(ProfileDataPrefix, StringComparison.Ordinal)) || banlist.Equals(world, StringComparison.OrdinalIgnoreCase) || banlist.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase) || doc.RelativePath.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase))
                throw InvalidConsole();
            var args = manifest.Launch.Arguments;
            // Exactly nine arguments in fixed order, with no When, Prefix or Suffix. The save
            // directory is a profile path, the config is the owner's launch config, and the IP is
            // either the loopback literal or the all-interfaces literal. After those come the
            // no-UPnP flag and priority 3.
            if (args.Count != 9 || args.Any(a => a.When is not null || a.Prefix is not null || a.Suffix is not null) || !Literal(args[0], "-savedirectory") || args[1].Kind != GameAdapterValueKind.RootRelativePath || !args[1].Value.StartsWith(ProfileDataPrefix, StringComparison.Ordinal) || !Literal(args[2], "-config") || args[3].Kind != GameAdapterValueKind.RootRelativePath || args[3].Value != owner.LaunchConfigRelativePath || !Literal(args[4], "-ip") || (!Literal(args[5], "127.0.0.1") && !Literal(args[5], "0.0.0.0")) || !Literal(args[6], "-noupnp") || !Literal(args[7], "-forcepriority") || !Literal(args[8], "3"))
                throw InvalidConsole();
            if (terrariaKill)
            {
                // A process-tree kill reads its output from a native file rather than a capture.
                // That output folder must not overlap the settings folder, world folder, save
                // directory or banlist.
                if (manifest.Process.OutputCapture is not null || manifest.Process.NativeFileOutput is not { } output) throw InvalidConsole();
                var outputs = Parent(output.OutputRelativePath); var settingsPath = Parent(doc.RelativePath);
                if (new[] { settingsPath, path, args[1].Value }.Any(p => Overlaps(outputs, p)) || Overlaps(outputs, banlist)) throw InvalidConsole();
            }
            var journal = args[1].Value;
            var settingsDirectory = Parent(doc.RelativePath);
            // The settings folder, world folder and save directory must not overlap one another.
            // None of them may be the parent folder of a client file or authentication file, or be
            // listed as an authentication directory.
            if (Overlaps(settingsDirectory, path) || Overlaps(settingsDirectory, journal) || Overlaps(path, journal) ||
                new[] { settingsDirectory, path, journal }.Any(p => manifest.ClientFiles.Any(c => Parent(c.RelativePath) == p) || manifest.AuthenticationFiles.Any(f => Parent(f.RelativePath) == p || f.DirectoryRelativePaths.Contains(p))))
                throw InvalidConsole();
            if (!manifest.Prerequisites.Any(p => p.Kind == GameAdapterPrerequisiteKind.WindowsXnaFramework40X86)) throw InvalidConsole();
            // Binding to all interfaces also requires one port mapping sourced from a Port. That
            // port must be the only declared port, be unconditional and span one. Firewall support
            // is required, with a single inbound TCP rule for that port using zero offsets, a
            // require-denied external probe, the launch executable and the Private profile.
            if (Literal(args[5], "0.0.0.0"))
            {
                var portSettings = doc.Mappings.Where(m => m.Destination == "port").ToArray();
                if (portSettings.Length != 1 || portSettings[0].SourceKind != GameAdapterDocumentValueSourceKind.Port || portSettings[0].ValueKind != GameAdapterDocumentValueKind.Integer || manifest.Ports.Count != 1 || manifest.Ports[0].Id != portSettings[0].SourceValue || manifest.Ports[0].When is not null || manifest.Ports[0].RequiredSpan != 1 || !manifest.Capabilities.SupportsWindowsFirewall || manifest.Firewall.Count != 1)
                    throw InvalidConsole();
                var rule = manifest.Firewall[0];
                if (rule.Protocol != GameAdapterFirewallProtocol.Tcp || rule.Direction != GameAdapterFirewallDirection.Inbound || rule.ExternalProbe != GameAdapterFirewallExternalProbe.RequireDenied || rule.PortId != portSettings[0].SourceValue || rule.StartOffset != 0 || rule.EndOffset != 0 || rule.When is not null || rule.ExecutableRelativePath != manifest.Launch.ExecutableRelativePath || !rule.NetworkProfiles.Contains(GameAdapterFirewallProfile.Private))
                    throw InvalidConsole();
            }
        }
        /// <summary>
        /// Returns the text before the last '/'. A path with no '/' gives the range [..-1], which
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        private static string Parent(string path) => path[..path.LastIndexOf('/')];
        /// <summary>
        /// Case-insensitive equality or nesting on a component boundary. Appending "/" means
        /// "Data/A" overlaps "Data/A/B" but not "Data/AB".
        /// </summary>
        private static bool Overlaps(string first, string second) => first.Equals(second, StringComparison.OrdinalIgnoreCase) || first.StartsWith(second + "/", StringComparison.OrdinalIgnoreCase) || second.StartsWith(first + "/", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// True only for a Literal-kind value whose text matches the expected string exactly under
        /// ordinal comparison.
        /// </summary>
        private static bool Literal(GameAdapterLaunchValue value, string expected) => value.Kind == GameAdapterValueKind.Literal && value.Value == expected;
        private static InvalidDataException InvalidConsole() => new("The fixed Terraria console-owner declaration is invalid or unsupported.");
    /// <summary>
    /// Checks run in a fixed order: the ConsoleQuery presence and port rule, then the password
    /// setting through ValidateQueryPassword with false, then the command and a defined line
    /// ending, and finally the roster query through ValidateRosterQuery.
    /// </summary>
    private static void ValidateConsoleQueryProbe(GameAdapterProbeDefinition value, IReadOnlyDictionary<string, GameAdapterSettingDefinition> settings, IReadOnlyDictionary<string,GameAdapterPortDefinition> ports)
    {
        var p=value.ConsoleQuery;
        if(p is null||!HasOnlyQueryPort(value,ports))
            throw new InvalidDataException("A console query probe names one unconditional declared port and its query, and nothing else.");
        ValidateQueryPassword(p.PasswordSettingId,settings,false);
        if(!IsConsoleQueryCommand(p.Command)||!Enum.IsDefined(p.LineEnding))
            throw new InvalidDataException("A console query command is one word of 2 to 64 ASCII letters, digits or underscores that starts with a letter, with a defined line ending.");
        ValidateRosterQuery(value,p);
    }
}
