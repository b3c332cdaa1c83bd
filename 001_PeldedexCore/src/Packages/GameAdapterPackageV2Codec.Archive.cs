/*
 * Validates .peldedex-game adapter package archives and a few narrowly allowed manifest shapes.
 * VerifyArchive bounds the archive's byte size, entry count, entry paths, per-entry and total
 * sizes and compression ratio. It then passes the manifest entry to VerifyManifest and the entry
 * map to VerifyDeclaredFiles, enforces host-version compatibility and stamps the archive's SHA-256
 * onto the result. The private validators take a manifest and its minimum host version and throw
 * InvalidDataException unless an explicit-acceptance setting, a console-owner provider or a
 * close-save-exit stop matches one exact declared shape. Parent, Overlaps and Literal compare
 * slash-separated relative paths and launch values for those checks.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Peldedex.Core.Packages;

public static partial class GameAdapterPackageV2Codec
{
    public const int SchemaVersion = 2;
    public const string PackageType = "PeldedexDeclarativeGameAdapter";
    public const string SigningAlgorithm = "ECDSA-P256-SHA256-DER";
    public const string SignatureDomain = "peldedex-game-adapter-package-v2\n";
    public const string ManifestEntryName = "manifest-v2.json";
    /// <summary>
    /// The archive limits nest: a 1 MiB archive holds up to 4 entries, each at most 256 KiB, with a
    /// 512 KiB uncompressed total. That total fits only two full-size files.
    /// </summary>
    public const int MaximumArchiveBytes = 1_048_576;
    public const int MaximumManifestBytes = 262_144;
    public const int MaximumArchiveEntries = 4;
    public const int MaximumDeclaredFiles = 3;
    public const long MaximumDeclaredFileBytes = 262_144L;
    public const long MaximumTotalUncompressedBytes = 524_288L;
    public const long MaximumHttpsZipArchiveBytes = 536_870_912L;
    public const long MaximumHttpsZipExpandedBytes = 2_147_483_648L;
    public const int MaximumHttpsZipMappedFiles = 256;
    public const int MaximumHttpsZipArchiveEntries = 4096;
    public const int MaximumHttpsRawFiles = 8;

    /// <summary>
    /// Settings without RequiresExplicitAcceptance are ignored, so an empty list passes. Each
    /// flagged setting needs a minimum host of at least 0.9.123 and must be a required Boolean
    /// whose default is the literal string "false".
    /// </summary>
    private static void ValidateExplicitAcceptanceSettings(IReadOnlyList<GameAdapterSettingDefinition> settings, Version minimum)
    {
        foreach (var setting in settings.Where(setting => setting.RequiresExplicitAcceptance))
        {
            if (minimum < new Version(0,9,123) || setting.Kind != GameAdapterSettingKind.Boolean ||
                !setting.Required || setting.DefaultKind != GameAdapterDefaultValueKind.Literal || setting.DefaultValue != "false")
                throw new InvalidDataException("Explicit acceptance requires host123, a required Boolean and a literal false default.");
        }
    }

    private static void ValidateConsoleOwnerProvider(GameAdapterPackageV2Manifest manifest, Version minimum)
    {
        // A null owner is accepted for any stop kind except the two stdin-save kinds, which are
        // accepted only together with a console owner.
        var owner = manifest.Process.ConsoleOwner;
        if (owner is null)
        {
            if (manifest.Process.StopKind is GameAdapterStopKind.TerrariaStdinSave or GameAdapterStopKind.TerrariaStdinSaveExit)
                throw InvalidConsole();
            return;
        }
        var save = manifest.Process.StopKind == GameAdapterStopKind.TerrariaStdinSaveExit;
        var nativeSave = manifest.Process.StopKind == GameAdapterStopKind.KillProcessTree;
        // The required minimum host depends on the stop kind. KillProcessTree needs 0.9.110,
        // TerrariaStdinSaveExit needs 0.9.97, and TerrariaStdinSave needs 0.9.90. Beyond that, the
        // package and publisher ids, provider, autocreate size, distribution kind and install,
        // executable and working paths are all pinned. The extra process hooks must be absent.
        if (minimum < new Version(0,9,nativeSave ? 110 : save ?97:90) || manifest.PackageId != "terraria" ||
            manifest.PublisherId != "peldedex-official" || owner.Provider != GameAdapterConsoleOwnerProviderKind.TerrariaOfficial1458 ||
            owner.AutocreateSize != 1 || (manifest.Process.StopKind != GameAdapterStopKind.TerrariaStdinSave &&
            manifest.Process.StopKind != GameAdapterStopKind.TerrariaStdinSaveExit &&
            manifest.Process.StopKind != GameAdapterStopKind.KillProcessTree)
            || manifest.Process.FirstRun is not null || manifest.Process.RegistrationWatchdog is not null || manifest.Process.LauncherHandoffTimeoutSeconds != 0 ||
            manifest.Distribution.Kind != GameAdapterDistributionKind.HttpsZip ||
            manifest.Distribution.InstallDirectoryRelativePath != "Runtime/Games/terraria" ||
            manifest.Launch.ExecutableRelativePath != "Runtime/Games/terraria/TerrariaServer.exe" ||
            manifest.Launch.WorkingDirectoryRelativePath != "Runtime/Games/terraria" ||
            manifest.Process.ManagedExecutableRelativePaths.Count != 1 ||
            manifest.Process.ManagedExecutableRelativePaths[0] != manifest.Launch.ExecutableRelativePath ||
            manifest.Process.AuxiliaryExecutableRelativePaths.Count != 0)
            throw InvalidConsole();

        var archive = manifest.Distribution.HttpsZip;
        // The zip distribution is pinned to one URL, archive length, hash and version. It must
        // contain exactly two files, each matched by source path, destination, length and hash.
        if (archive is null || archive.Url != "https://terraria.org/api/download/pc-dedicated-server/terraria-server-1458.zip" ||
            archive.ArchiveLength != 46_415_317 || archive.ArchiveSha256 != "f513a4ac9789d34af766291ae217c9cd7d9472e13782a0e2b17512f70d7a8334" ||
            archive.Version != "1.4.5.8" || archive.Files.Count != 2 ||
            !archive.Files.Any(f => f.SourceRelativePath == "1458/Windows/TerrariaServer.exe" && f.DestinationRelativePath == "TerrariaServer.exe" &&
                f.Length == 26_028_032 && f.Sha256 == "d87e3faf08637f6be8882c63e7f11fb7e792b0230006309618473ece0f863e1e") ||
            !archive.Files.Any(f => f.SourceRelativePath == "1458/Windows/ReLogic.Native.dll" && f.DestinationRelativePath == "ReLogic.Native.dll" &&
                f.Length == 99_840 && f.Sha256 == "0c132a8967c4cf437b3edbddb00f8e224b989ca8b90252fd965f73dca7f531a0"))
            throw InvalidConsole();

        // Exactly one settings document is allowed, and it must be the one the owner names: a flat
        // key/value file written as a fixed-region projection, with no container.
        var docs = manifest.SettingsDocuments.Where(d => d.Id == owner.BaseSettingsDocumentId).ToArray();
        if (manifest.SettingsDocuments.Count != 1 || docs.Length != 1 || docs[0].Kind != GameAdapterSettingsDocumentKind.FlatKeyValue ||
            docs[0].WriteMode != GameAdapterSettingsWriteMode.FixedRegionProjection || docs[0].Container is not null ||
            !IsIdentifier(owner.BaseSettingsDocumentId, 64))
            throw InvalidConsole();
        var doc = docs[0];
        RequireApprovedDataPath(owner.LaunchConfigRelativePath, manifest.Distribution, "console launch configuration", false);
        // The settings document and the launch config both sit under the per-profile server
        // directory, in the same parent folder, under names that differ even ignoring case. No
        // mapping may write "autocreate", because the owner fixes AutocreateSize at 1.
        if (!doc.RelativePath.StartsWith("Data/Servers/{profile-id}/", StringComparison.Ordinal) ||
            !owner.LaunchConfigRelativePath.StartsWith("Data/Servers/{profile-id}/", StringComparison.Ordinal) ||
            doc.RelativePath.Equals(owner.LaunchConfigRelativePath, StringComparison.OrdinalIgnoreCase) ||
            Parent(doc.RelativePath) != Parent(owner.LaunchConfigRelativePath) ||
            manifest.SettingsDocuments.Any(x => x != doc) ||
            doc.Mappings.Any(m => m.Destination.Equals("autocreate", StringComparison.OrdinalIgnoreCase)))
            throw InvalidConsole();

        // Returns the nonempty literal value mapped to a destination key. A missing or non-literal
        // mapping throws InvalidConsole. SingleOrDefault throws InvalidOperationException if two
        // mappings share the destination.
        string LiteralSetting(string destination)
        {
            var mapping = doc.Mappings.SingleOrDefault(m => m.Destination == destination);
            if (mapping is null || mapping.SourceKind != GameAdapterDocumentValueSourceKind.Literal || string.IsNullOrEmpty(mapping.SourceValue))
                throw InvalidConsole();
            return mapping.SourceValue;
        }

        var world = LiteralSetting("world");
        var worldPath = LiteralSetting("worldpath");
        var banlist = LiteralSetting("banlist");
        // The world file must sit directly inside worldpath, end in .wld and have a name before
        // the extension. For example, worldpath "W" rejects "W/.wld" (length 6 = 1 + 5) and
        // accepts "W/a.wld". None of the three paths may contain backslashes or "..". The banlist
        // and the settings document must lie outside the world folder.
        if (!world.StartsWith(worldPath + "/", StringComparison.Ordinal) ||
            Parent(world) != worldPath || !world.EndsWith(".wld", StringComparison.OrdinalIgnoreCase) || world.Length <= worldPath.Length + 5 ||
            new[] { world, worldPath, banlist }.Any(path => path.Contains('\\') || path == "." || path == ".." || path.Contains("..", StringComparison.Ordinal)) ||
            banlist.Equals(world, StringComparison.OrdinalIgnoreCase) || banlist.StartsWith(worldPath + "/", StringComparison.OrdinalIgnoreCase) ||
            doc.RelativePath.StartsWith(worldPath + "/", StringComparison.OrdinalIgnoreCase))
            throw InvalidConsole();

        var arguments = manifest.Launch.Arguments;
        if (arguments.Count != 9 || arguments.Any(a => a.When is not null || a.Prefix is not null) ||
            !Literal(arguments[0], "-savedirectory") || arguments[1].Kind != GameAdapterValueKind.RootRelativePath ||
            !arguments[1].Value.StartsWith("Data/Servers/{profile-id}/", StringComparison.Ordinal) ||
            !Literal(arguments[2], "-config") || arguments[3].Kind != GameAdapterValueKind.RootRelativePath ||
            arguments[3].Value != owner.LaunchConfigRelativePath || !Literal(arguments[4], "-ip") ||
            ((!Literal(arguments[5], "127.0.0.1") && !Literal(arguments[5], "0.0.0.0")) || !Literal(arguments[6], "-noupnp") ||
             !Literal(arguments[7], "-forcepriority") || !Literal(arguments[8], "3")))
            throw InvalidConsole();
        // When the process tree is killed instead of sent a save command, output goes through
        // NativeFileOutput only. Its directory must not overlap the config, world or save
        // directories, or contain the banlist.
        if (nativeSave)
        {
            if (manifest.Process.OutputCapture is not null || manifest.Process.NativeFileOutput is not { } native) throw InvalidConsole();
            var directory = Parent(native.OutputRelativePath);
            var configDirectory = Parent(doc.RelativePath);
            if (new[] { configDirectory, worldPath, arguments[1].Value }.Any(path => Overlaps(directory, path)) ||
                Overlaps(directory, banlist)) throw InvalidConsole();
        }

        var saveDirectory = arguments[1].Value;
        var configDir = Parent(doc.RelativePath);
        // The config, world and save directories must be pairwise disjoint. None of them may fall
        // under the Programs, packaged-programs or backups roots.
        if (Overlaps(configDir, worldPath) || Overlaps(configDir, saveDirectory) || Overlaps(worldPath, saveDirectory) ||
            new[] { configDir, worldPath, saveDirectory }.Any(path => path.StartsWith("Programs/", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("Runtime/Packages/Programs/", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("Data/Backups/", StringComparison.OrdinalIgnoreCase)))
            throw InvalidConsole();
        if (!manifest.Prerequisites.Any(p => p.Kind == GameAdapterPrerequisiteKind.WindowsXnaFramework40X86))
            throw InvalidConsole();

        // Binding to all interfaces is allowed only with exactly one integer port mapping taken
        // from the manifest's single unconditional one-wide port. A single inbound TCP firewall
        // rule must cover exactly that port (offsets 0..0) for the launched executable and include
        // the Private profile.
        if (Literal(arguments[5], "0.0.0.0"))
        {
            var ports = doc.Mappings.Where(m => m.Destination == "port").ToArray();
            if (ports.Length != 1 || ports[0].SourceKind != GameAdapterDocumentValueSourceKind.Port ||
                ports[0].ValueKind != GameAdapterDocumentValueKind.Integer || manifest.Ports.Count != 1 ||
                manifest.Ports[0].Id != ports[0].SourceValue || manifest.Ports[0].When is not null || manifest.Ports[0].RequiredSpan != 1 ||
                !manifest.Capabilities.SupportsWindowsFirewall || manifest.Firewall.Count != 1)
                throw InvalidConsole();
            var rule = manifest.Firewall[0];
            if (rule.Protocol != GameAdapterNetworkProtocol.Tcp || rule.Direction != GameAdapterFirewallDirection.Inbound ||
                rule.ExternalProbe != GameAdapterExternalProbeKind.None || rule.PortId != ports[0].SourceValue || rule.StartOffset != 0 ||
                rule.EndOffset != 0 || rule.When is not null || rule.ExecutableRelativePath != manifest.Launch.ExecutableRelativePath ||
                !rule.NetworkProfiles.Contains(GameAdapterFirewallProfile.Private))
                throw InvalidConsole();
        }
    }

    /// <summary>
    /// Drops the last segment, for example "Data/Servers/{profile-id}/serverconfig.txt" gives
    /// "Data/Servers/{profile-id}". The path must contain a '/'. Otherwise LastIndexOf returns -1
    /// and the slice throws ArgumentOutOfRangeException.
    /// </summary>
    private static string Parent(string path) => path[..path.LastIndexOf('/')];
    /// <summary>
    /// Case-insensitive equality or ancestry. The appended "/" keeps "Data/a" from matching
    /// "Data/ab", while "Data/a" and "Data/a/b" overlap in either argument order.
    /// </summary>
    private static bool Overlaps(string first, string second) => first.Equals(second, StringComparison.OrdinalIgnoreCase) || first.StartsWith(second + "/", StringComparison.OrdinalIgnoreCase) || second.StartsWith(first + "/", StringComparison.OrdinalIgnoreCase);
    private static bool Literal(GameAdapterLaunchValue value, string expected) => value.Kind == GameAdapterValueKind.Literal && value.Value == expected;
    private static InvalidDataException InvalidConsole() => new("The fixed Terraria console-owner declaration is invalid or unsupported.");

    internal const string CoreKeeperServerExecutableRelativePath = "Runtime/SteamCMD/steamapps/common/Core Keeper Dedicated Server/CoreKeeperServer.exe";
    private static void ValidateCoreKeeperCloseSaveExit(GameAdapterPackageV2Manifest manifest, Version minimum)
    {
        var process = manifest.Process;
        // Manifests with any other stop kind are left unchecked. This stop kind requires host
        // 0.9.126 or later, a fixed package, publisher and SteamCMD app id, the exact server
        // executable as the only managed path, and no console owner, output capture, native
        // output, first-run or handoff settings.
        if (process.StopKind != GameAdapterStopKind.CoreKeeperCloseSaveExit) return;
        if (minimum < new Version(0, 9, 126) || manifest.PackageId != "core-keeper" || manifest.PublisherId != "peldedex-official" || manifest.Distribution.Kind != GameAdapterDistributionKind.SteamCmd ||
            manifest.Distribution.SteamAppId != 1963720 || manifest.Launch.ExecutableRelativePath != CoreKeeperServerExecutableRelativePath ||
            process.ManagedExecutableRelativePaths.Count != 1 || process.ManagedExecutableRelativePaths[0] != CoreKeeperServerExecutableRelativePath ||
            process.AuxiliaryExecutableRelativePaths.Count != 0 || process.LauncherHandoffTimeoutSeconds != 0 || process.ConsoleOwner is not null ||
            process.OutputCapture is not null || process.NativeFileOutput is not null || process.FirstRun is not null)
            throw new InvalidDataException("The Core Keeper save-and-exit stop requires host 0.9.126 and the exact official Core Keeper server launch.");
    }

    internal const string EnshroudedServerExecutableRelativePath = "Runtime/SteamCMD/steamapps/common/EnshroudedServer/enshrouded_server.exe";
    internal const string ValheimServerExecutableRelativePath = "Runtime/SteamCMD/steamapps/common/Valheim Dedicated Server/valheim_server.exe";
    public static VerifiedGameAdapterPackageV2 VerifyArchive(ReadOnlySpan<byte> archiveBytes, IGameAdapterPackageV2Trust trust,
        Version currentPeldedexVersion, GameAdapterPackageV2Acceptance? priorAcceptance = null, bool enforceCompatibility = true)
    {
        ArgumentNullException.ThrowIfNull(trust);
        ArgumentNullException.ThrowIfNull(currentPeldedexVersion);
        // Archives shorter than 64 bytes or larger than 1 MiB are rejected before any parsing.
        if (archiveBytes.Length is < 64 or > MaximumArchiveBytes)
            throw new InvalidDataException("The .peldedex-game archive byte length is invalid.");

        // The span is copied once so that the same bytes feed both the hash and a read-only
        // MemoryStream for the zip reader.
        var archiveBytesArray = archiveBytes.ToArray();
        var archiveSha256 = LowerHex(SHA256.HashData(archiveBytesArray));
        using var source = new MemoryStream(archiveBytesArray, writable: false);
        using var archive = OpenArchive(source);
        var entries = archive.Entries;
        if (entries.Count is < 1 or > MaximumArchiveEntries)
            throw new InvalidDataException("The .peldedex-game archive entry count is invalid.");

        var byPath = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
        var exactPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var entry in entries)
        {
            // Entries with an empty Name (directory entries), backslash separators, disallowed
            // paths or flagged external attributes are rejected. byPath catches exact duplicates,
            // and exactPaths also catches names that differ only by case.
            if (HasUnsafeExternalAttributes(entry.ExternalAttributes) || string.IsNullOrEmpty(entry.Name) ||
                !string.Equals(entry.FullName, entry.FullName.Replace('\\', '/'), StringComparison.Ordinal) ||
                !IsAllowedArchivePath(entry.FullName) || !byPath.TryAdd(entry.FullName, entry) ||
                !exactPaths.Add(entry.FullName))
                throw new InvalidDataException("The .peldedex-game archive contains a directory, duplicate, noncanonical, or forbidden entry path.");
            // Each entry must be non-empty, at most 256 KiB, and expand at most 40 times its
            // compressed size. For example, a 4,000-byte compressed entry may declare up to
            // 160,000 bytes. Checked addition turns any overflow of the running total into an
            // OverflowException.
            if (entry.Length is <= 0 or > MaximumDeclaredFileBytes || entry.CompressedLength <= 0 ||
                entry.Length > entry.CompressedLength * 40L)
                throw new InvalidDataException("A .peldedex-game archive entry exceeds its size or compression-ratio bound.");
            total = checked(total + entry.Length);
            if (total > MaximumTotalUncompressedBytes)
                throw new InvalidDataException("The .peldedex-game archive exceeds its total uncompressed-size bound.");
        }

        if (!byPath.TryGetValue(ManifestEntryName, out var manifestEntry) || manifestEntry.Length > MaximumDeclaredFileBytes)
            throw new InvalidDataException("The archive has no bounded manifest-v2.json entry.");
        // The manifest text is read with its own 256 KiB cap. Declared files are then checked
        // against the same path map, so undeclared or missing entries are handled there.
        var result = VerifyManifest(ReadEntry(manifestEntry, MaximumManifestBytes), trust, currentPeldedexVersion, priorAcceptance, false);
        VerifyDeclaredFiles(result.Manifest, byPath);
        // With enforceCompatibility false, an incompatible but otherwise valid package is still
        // returned, and callers must inspect IsCompatible. Otherwise the exception carries the
        // current host version, the parsed minimum and maximum versions, and the package id.
        if (enforceCompatibility && !result.IsCompatible)
            throw new GameAdapterHostVersionCompatibilityException(
                currentPeldedexVersion,
                Version.Parse(result.Manifest.MinimumPeldedexVersion),
                result.Manifest.MaximumPeldedexVersion is null ? null : Version.Parse(result.Manifest.MaximumPeldedexVersion),
                result.Manifest.PackageId);
        // The hash covers the whole archive as received and is attached through a non-destructive
        // copy of the verified result.
        return result with { ArchiveSha256 = archiveSha256 };
    }
}
