/*
 * Inspects a ZIP or .mrpack file before anything is installed and reports the mods it carries, the
 * config files under the given roots, the loader and the ignored remainder. ScanAsync first bounds
 * the file size, the entry count and the total declared unpacked size. It then picks the Modrinth
 * route when a root-level index entry exists, and the server-pack route when it does not. Both
 * routes share ScanOverridesAsync, which walks entries under one or more path prefixes, hashes mod
 * and config files and collects everything else as ignored. NormalizePath is the shared gate for
 * every entry name, and Distinct enforces unique mod names and the 200-mod cap on both routes.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Peldedex.Core.Mods;

/// <summary>
/// Reads an instance pack without installing it: which mods it carries, which
/// configuration files belong under the configured roots, and which loader it
/// expects. Everything is bounded so a hostile archive cannot do much to the
/// caller while that happens.
/// </summary>
public static class ModPackArchive
{
    /// <summary>
    /// MaximumArchiveBytes bounds the file on disk, and MaximumExpandedBytes bounds the sum of the
    /// uncompressed sizes the entries declare. HashEntryAsync later checks those declared sizes
    /// against the bytes actually read.
    /// </summary>
    public const long MaximumArchiveBytes = 2147483648;
    public const int MaximumEntries = 20000;
    public const long MaximumExpandedBytes = 4294967296;
    public const long MaximumConfigFileBytes = 8388608;
    public const int MaximumConfigFiles = 5000;
    const int MaximumIndexBytes = 8388608;
    /// <summary>
    /// Only this many ignored paths are kept by name; the rest are only counted.
    /// </summary>
    const int IgnoredExampleCount = 8;

    /// Looks inside a pack. Where the loader and its version come from depends on
    /// the kind: for a Modrinth pack the index declares them, for a server pack
    /// the bundled libraries tell.
    public static async Task<ModPackScan> ScanAsync(
        string archivePath, string modFolderName, string extension,
        IReadOnlyList<string> configRootNames, CancellationToken cancellationToken)
    {
        var file = new FileInfo(archivePath);
        if (!file.Exists)
        {
            throw new FileNotFoundException("The pack file was not found.", archivePath);
        }

        // 22 bytes is the size of an empty ZIP, which holds only the end-of-central-directory
        // record, so a shorter file cannot be an archive.
        if (file.Length < 22 || file.Length > MaximumArchiveBytes)
        {
            throw new InvalidDataException("The pack file is empty or larger than 2 GB.");
        }

        // The archive stays open until the awaited scan below has finished, because the nested
        // scans still read entry streams from it.
        using var zip = OpenZip(archivePath);
        if (zip.Entries.Count > MaximumEntries)
        {
            throw new InvalidDataException($"The pack has more than {MaximumEntries} files.");
        }

        // Sums the declared sizes and stops at the first overflow. For example, with three 2 GB
        // entries the total reaches exactly 4 GB after the second, which still passes, and the
        // third pushes it to 6 GB and throws.
        long expanded = 0;
        foreach (var entry in zip.Entries)
        {
            expanded += entry.Length;
            if (expanded > MaximumExpandedBytes)
            {
                throw new InvalidDataException("The pack unpacks to more than 4 GB.");
            }
        }

        // Only an entry named exactly modrinth.index.json at the archive root, compared
        // case-sensitively, selects the Modrinth route. An index inside a folder leads to the
        // server-pack route.
        var indexEntry = zip.Entries.FirstOrDefault(
            entry => entry.FullName == "modrinth.index.json");
        return indexEntry is not null
            ? await ScanModrinthAsync(
                zip, indexEntry, modFolderName, extension, configRootNames, cancellationToken)
                .ConfigureAwait(false)
            : await ScanServerPackAsync(
                zip, modFolderName, extension, configRootNames, cancellationToken)
                .ConfigureAwait(false);
    }

    /// Opens a pack for reading; the caller disposes it. A file that is not a
    /// readable archive is reported as such.
    public static ZipArchive OpenZip(string archivePath)
    {
        try
        {
            // A corrupt or non-ZIP file surfaces as InvalidDataException and is rethrown with a
            // readable message and the original exception as its inner exception; other exceptions
            // pass through unchanged.
            return ZipFile.OpenRead(archivePath);
        }
        catch (InvalidDataException exception)
        {
            throw new InvalidDataException(
                "The file is not a ZIP or .mrpack archive Peldedex can read.", exception);
        }
    }

    private static async Task<ModPackScan> ScanModrinthAsync(
        ZipArchive zip, ZipArchiveEntry indexEntry, string modFolderName, string extension,
        IReadOnlyList<string> configRootNames, CancellationToken cancellationToken)
    {
        // The length is the declared uncompressed size. Fewer than 2 bytes cannot hold even "{}",
        // and the upper bound reuses the 8 MB config limit.
        if (indexEntry.Length is < 2 or > MaximumConfigFileBytes)
        {
            throw new InvalidDataException("The pack index is empty or too large.");
        }

        JsonDocument document;
        // The stream is closed right after parsing, because the JsonDocument keeps its own copy.
        // With MaxDepth set to 16, deeper nesting fails in the parser with a JsonException rather
        // than an InvalidDataException.
        await using (var stream = indexEntry.Open())
        {
            document = await JsonDocument.ParseAsync(
                stream,
                new JsonDocumentOptions { MaxDepth = 16 },
                cancellationToken).ConfigureAwait(false);
        }

        // Disposing the document returns its pooled buffers once the scan result has been built.
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("formatVersion", out var format)
                || format.ValueKind != JsonValueKind.Number
                || format.GetInt32() != 1)
            {
                throw new InvalidDataException(
                    "The pack uses a Modrinth pack format Peldedex does not know.");
            }

            if (Text(root, "game") != "minecraft")
            {
                throw new InvalidDataException("The pack is not a Minecraft pack.");
            }

            string? gameVersion = null;
            string? loader = null;
            string? loaderVersion = null;
            if (root.TryGetProperty("dependencies", out var dependencies)
                && dependencies.ValueKind == JsonValueKind.Object)
            {
                // Only the first 16 dependency properties are read. If several loader keys appear
                // among them, the last one read sets the loader. A non-string value still sets the
                // loader name but leaves its version null.
                foreach (var dependency in dependencies.EnumerateObject().Take(16))
                {
                    var value = dependency.Value.ValueKind == JsonValueKind.String
                        ? dependency.Value.GetString()
                        : null;
                    switch (dependency.Name)
                    {
                        case "minecraft":
                            gameVersion = value;
                            break;
                        case "fabric-loader":
                            loader = "fabric";
                            loaderVersion = value;
                            break;
                        case "quilt-loader":
                            loader = "quilt";
                            loaderVersion = value;
                            break;
                        case "forge":
                            loader = "forge";
                            loaderVersion = value;
                            break;
                        case "neoforge":
                            loader = "neoforge";
                            loaderVersion = value;
                            break;
                    }
                }
            }

            // Here ignoredCount counts every ignored path, including the ones kept as examples.
            // The Ignore helper in ScanOverridesAsync counts only the paths beyond the examples.
            var mods = new List<ModPackModCandidate>();
            var ignored = new List<string>();
            int ignoredCount = 0;
            void Ignore(string path)
            {
                ignoredCount++;
                if (ignored.Count < IgnoredExampleCount)
                {
                    ignored.Add(path);
                }
            }

            if (!root.TryGetProperty("files", out var files)
                || files.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException("The pack index has no file list.");
            }

            foreach (var file in files.EnumerateArray())
            {
                // The check runs before each file is handled, so 20000 files are processed and the
                // 20001st throws.
                if (mods.Count + ignoredCount >= MaximumEntries)
                {
                    throw new InvalidDataException("The pack lists too many files.");
                }

                var rawPath = Text(file, "path")
                    ?? throw new InvalidDataException("A pack file has no path.");
                // Unsafe paths, such as absolute, dotted or over-long ones, reject the whole pack;
                // the message shows at most 80 characters of the path.
                var path = NormalizePath(rawPath)
                    ?? throw new InvalidDataException("The pack lists an unsafe path: " + Shorten(rawPath));

                // A file whose env.server is "unsupported" is set aside as ignored before the mod
                // check, so it never becomes a candidate.
                if (file.TryGetProperty("env", out var env)
                    && env.ValueKind == JsonValueKind.Object
                    && Text(env, "server") == "unsupported")
                {
                    Ignore(path);
                    continue;
                }

                // Only direct children of the mod folder with an acceptable file name count as
                // mods. A path such as config/a.toml or mods/sub/x.jar is ignored here rather than
                // rejected.
                if (!IsModPath(path, modFolderName, extension, out var modName))
                {
                    Ignore(path);
                    continue;
                }

                // Every mod must carry a SHA-512 that ModSetRules.IsSha512 accepts. The
                // null-forgiving use in the Add call below relies on that check having passed.
                var sha512 = file.TryGetProperty("hashes", out var hashes)
                    && hashes.ValueKind == JsonValueKind.Object
                    ? Text(hashes, "sha512")
                    : null;
                if (!ModSetRules.IsSha512(sha512))
                {
                    throw new InvalidDataException(modName + " has no SHA-512 in the pack index.");
                }

                // A missing or non-numeric fileSize becomes 0, which then fails the range of 1
                // byte to 128 MB.
                var size = file.TryGetProperty("fileSize", out var sizeElement)
                    && sizeElement.ValueKind == JsonValueKind.Number
                    ? sizeElement.GetInt64()
                    : 0;
                if (size is < 1 or > 134217728)
                {
                    throw new InvalidDataException(modName + " has no valid size in the pack index.");
                }

                // The first of at most eight string URLs that IsAllowedDownload accepts is kept.
                // If none qualifies the mod is still listed, with a null URL. Index mods never
                // have an entry name, which is the last argument.
                string? url = null;
                if (file.TryGetProperty("downloads", out var downloads)
                    && downloads.ValueKind == JsonValueKind.Array)
                {
                    url = downloads.EnumerateArray().Take(8).Select(value =>
                        value.ValueKind == JsonValueKind.String ? value.GetString() : null)
                        .FirstOrDefault(value => value is not null && IsAllowedDownload(value));
                }

                mods.Add(new ModPackModCandidate(modName, sha512!, size, url, null));
            }

            // Both prefixes are scanned in this order, so a server-overrides file replaces an
            // overrides file with the same mod name or config key.
            var overrides = await ScanOverridesAsync(
                    zip,
                    new[] { "overrides/", "server-overrides/" },
                    modFolderName,
                    extension,
                    configRootNames,
                    cancellationToken)
                .ConfigureAwait(false);
            // The override examples pass through this scan's Ignore, so they count and fill any
            // free example slots. For example, 3 ignored index files plus 10 ignored overrides (8
            // examples, 2 beyond) give 8 kept examples and a count of 3 + 8 + 2 = 13.
            foreach (var path in overrides.Ignored)
            {
                Ignore(path);
            }

            ignoredCount += overrides.IgnoredBeyondExamples;
            // An override mod with the same name as an index mod, ignoring case, is dropped, so
            // the index entry wins. Distinct then throws if the index itself lists a name twice.
            foreach (var mod in overrides.Mods.Where(
                mod => mods.All(existing => !existing.FileName.Equals(
                    mod.FileName, StringComparison.OrdinalIgnoreCase))))
            {
                mods.Add(mod);
            }

            // The pack name is cut to 100 characters and the version text to 64, after control
            // characters and outer whitespace are removed.
            return new ModPackScan
            {
                IsModrinthPack = true,
                Name = Clean(Text(root, "name"), 100),
                VersionText = Clean(Text(root, "versionId"), 64),
                GameVersion = gameVersion,
                Loader = loader,
                LoaderVersion = loaderVersion,
                Mods = Distinct(mods),
                Configs = overrides.Configs,
                IgnoredExamples = ignored,
                IgnoredCount = ignoredCount,
            };
        }
    }

    private static async Task<ModPackScan> ScanServerPackAsync(
        ZipArchive zip, string modFolderName, string extension,
        IReadOnlyList<string> configRootNames, CancellationToken cancellationToken)
    {
        // The prefix is either empty or one wrapper folder plus a slash, and it is used both for
        // the override scan and for loader detection below.
        var prefix = FindWrapper(zip, modFolderName);
        var overrides = await ScanOverridesAsync(
                zip,
                new[] { prefix },
                modFolderName,
                extension,
                configRootNames,
                cancellationToken)
            .ConfigureAwait(false);

        string? loader = null;
        string? loaderVersion = null;
        // ScanOverridesAsync has already thrown on unsafe file names, so only unsafe directory
        // entries can drop out here. The wrapper prefix is stripped from each name.
        var names = zip.Entries.Select(entry => NormalizePath(entry.FullName))
            .Where(path => path is not null)
            .Select(path => path!)
            .Where(path => path.StartsWith(prefix, StringComparison.Ordinal))
            .Select(path => path[prefix.Length..])
            .ToArray();
        // The checks run in a fixed order: NeoForge before Forge, Forge before Fabric, Fabric
        // before Quilt. The version is the first folder under the artifact directory, so
        // libraries/net/neoforged/neoforge/1.2.3/file.jar gives 1.2.3. It stays null when only
        // other net/neoforged artifacts are present.
        if (names.Any(name => name.StartsWith(
            "libraries/net/neoforged/", StringComparison.OrdinalIgnoreCase)))
        {
            loader = "neoforge";
            loaderVersion = names.Select(name =>
                    VersionAfter(name, "libraries/net/neoforged/neoforge/"))
                .FirstOrDefault(value => value is not null);
        }
        else if (names.Any(name => name.StartsWith(
            "libraries/net/minecraftforge/forge/", StringComparison.OrdinalIgnoreCase)))
        {
            loader = "forge";
            loaderVersion = names.Select(name =>
                    VersionAfter(name, "libraries/net/minecraftforge/forge/"))
                .FirstOrDefault(value => value is not null);
        }
        else if (names.Any(name =>
            name.Equals("fabric-server-launch.jar", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith(".fabric/", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("libraries/net/fabricmc/", StringComparison.OrdinalIgnoreCase)))
        {
            // Fabric and Quilt are recognised by name only, so their version stays null.
            loader = "fabric";
        }
        else if (names.Any(name => name.StartsWith(
            "libraries/org/quiltmc/", StringComparison.OrdinalIgnoreCase)))
        {
            loader = "quilt";
        }

        // A start script sits at the top of the pack; anything deeper is not what
        // a server runs.
        var startScript = names.FirstOrDefault(name =>
            !name.Contains('/') && (name.EndsWith(
                    ".bat", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".sh", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase)));

        // Name, version text and game version are not filled in on this route.
        return new ModPackScan
        {
            IsModrinthPack = false,
            Loader = loader,
            LoaderVersion = loaderVersion,
            Mods = Distinct(overrides.Mods),
            Configs = overrides.Configs,
            IgnoredExamples = overrides.Ignored,
            IgnoredCount = overrides.Ignored.Count + overrides.IgnoredBeyondExamples,
            StartScript = startScript,
        };
    }

    private sealed record OverrideScan(
        List<ModPackModCandidate> Mods,
        List<ModPackConfigCandidate> Configs,
        List<string> Ignored,
        int IgnoredBeyondExamples);

    /// <summary>
    /// Every entry is visited once per prefix. An unsafe file name throws even when it lies outside
    /// every prefix, and an empty prefix takes in the whole archive.
    /// </summary>
    private static async Task<OverrideScan> ScanOverridesAsync(
        ZipArchive zip, IReadOnlyList<string> prefixes, string modFolderName, string extension,
        IReadOnlyList<string> configRootNames, CancellationToken cancellationToken)
    {
        var mods = new List<ModPackModCandidate>();
        // Keys have the form "rootIndex/inside" and compare case-insensitively, so a later entry
        // with the same key replaces the earlier one.
        var configs = new Dictionary<string, ModPackConfigCandidate>(StringComparer.OrdinalIgnoreCase);
        var ignored = new List<string>();
        int beyond = 0;
        // ignored.Count plus beyond always equals the number of ignored paths seen.
        void Ignore(string path)
        {
            if (ignored.Count < IgnoredExampleCount)
            {
                ignored.Add(path);
            }
            else
            {
                beyond++;
            }
        }

        foreach (var prefix in prefixes)
        {
            foreach (var entry in zip.Entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var path = NormalizePath(entry.FullName);
                if (path is null)
                {
                    // Directory entries whose names fail normalization are skipped, but any such
                    // file entry rejects the pack.
                    if (!entry.FullName.EndsWith('/'))
                    {
                        throw new InvalidDataException(
                            "The pack contains an unsafe path: " + Shorten(entry.FullName));
                    }

                    continue;
                }

                // The prefix match is ordinal and case-sensitive, while the mod folder and config
                // roots are matched ignoring case.
                if (!path.StartsWith(prefix, StringComparison.Ordinal) || entry.FullName.EndsWith('/'))
                {
                    continue;
                }

                // Links and special files are rejected before any classification, even when they
                // sit where nothing would be extracted.
                if (IsLinkOrSpecial(entry))
                {
                    throw new InvalidDataException(
                        "The pack contains a link, which Peldedex does not unpack: " + Shorten(path));
                }

                var relative = path[prefix.Length..];
                // An index file directly under the prefix is neither a mod, a config nor an
                // ignored path.
                if (relative.Length == 0 || relative == "modrinth.index.json")
                {
                    continue;
                }

                if (IsModPath(relative, modFolderName, extension, out var modName))
                {
                    // The declared size is checked first, and HashEntryAsync then caps the bytes
                    // actually read at the same 128 MB.
                    if (entry.Length is < 1 or > 134217728)
                    {
                        throw new InvalidDataException(
                            $"{modName} is empty or larger than 128 MB.");
                    }

                    var (sha512, bytes) = await HashEntryAsync(
                            entry, 134217728, cancellationToken)
                        .ConfigureAwait(false);
                    // A later override of the same name replaces the earlier one.
                    mods.RemoveAll(mod => mod.FileName.Equals(modName, StringComparison.OrdinalIgnoreCase));
                    // The entry name is recorded so the mod can later be taken from the archive;
                    // the URL stays null.
                    mods.Add(new ModPackModCandidate(modName, sha512, bytes, null, entry.FullName));
                    continue;
                }

                bool stored = false;
                // Roots are tried in list order and the first root that matches claims the file;
                // null roots are skipped.
                for (int rootIndex = 0; rootIndex < configRootNames.Count; rootIndex++)
                {
                    var root = configRootNames[rootIndex];
                    if (root is null || !relative.StartsWith(
                        root + "/", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    var inside = relative[(root.Length + 1)..];
                    if (inside.Length == 0)
                    {
                        break;
                    }

                    // The 5000 cap counts keys already stored, so once 5000 are held any further
                    // config entry throws, even one that would replace an existing key.
                    if (entry.Length > MaximumConfigFileBytes)
                    {
                        throw new InvalidDataException(
                            "The config file " + Shorten(relative) + " is larger than 8 MB.");
                    }

                    if (configs.Count >= MaximumConfigFiles)
                    {
                        throw new InvalidDataException(
                            $"The pack has more than {MaximumConfigFiles} config files.");
                    }

                    var (sha512, bytes) = await HashEntryAsync(entry, MaximumConfigFileBytes, cancellationToken)
                        .ConfigureAwait(false);
                    // For example, root index 1 and inside a/b.toml give the key "1/a/b.toml".
                    configs[rootIndex + "/" + inside] = new ModPackConfigCandidate(
                        rootIndex, inside, entry.FullName, sha512, bytes);
                    stored = true;
                    break;
                }

                if (!stored)
                {
                    Ignore(relative);
                }
            }
        }

        // The output is sorted by root index and then by ordinal path, whatever the entry order in
        // the archive.
        var configList = configs.Values
            .OrderBy(config => config.ConfigRootIndex)
            .ThenBy(config => config.RelativePath, StringComparer.Ordinal)
            .ToList();
        return new OverrideScan(mods, configList, ignored, beyond);
    }

    /// The one pack wrapper, or empty when the pack's top directory is the game
    /// folder itself.
    private static string FindWrapper(ZipArchive zip, string modFolderName)
    {
        var paths = zip.Entries.Select(entry => NormalizePath(entry.FullName))
            .Where(path => path is not null)
            .Select(path => path!)
            .ToArray();
        if (paths.Any(path => path.StartsWith(
            modFolderName + "/", StringComparison.OrdinalIgnoreCase)))
        {
            return string.Empty;
        }

        var tops = paths.Select(path => path.Split('/')[0])
            .Distinct(StringComparer.Ordinal).ToArray();
        if (tops.Length == 1 && paths.Any(path => path.StartsWith(
            tops[0] + "/" + modFolderName + "/", StringComparison.OrdinalIgnoreCase)))
        {
            return tops[0] + "/";
        }

        return string.Empty;
    }

    private static bool IsModPath(string path, string modFolderName, string extension, out string fileName)
    {
        fileName = string.Empty;
        // The folder match ignores case, so Mods/x.jar is accepted and the returned name keeps the
        // archive's casing.
        if (!path.StartsWith(modFolderName + "/", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var rest = path[(modFolderName.Length + 1)..];
        if (rest.Contains('/') || !ModSetRules.IsSafeFileName(rest, extension))
        {
            return false;
        }

        fileName = rest;
        return true;
    }

    internal static string? NormalizePath(string path)
    {
        // Names that are empty, longer than 512 characters, or that contain control characters or
        // any of : * ? " < > | are rejected, so drive letters never get through.
        if (string.IsNullOrEmpty(path) || path.Length > 512
            || path.Any(c => c < 32 || c is ':' or '*' or '?' or '"' or '<' or '>' or '|'))
        {
            return null;
        }

        // Backslashes become forward slashes and trailing slashes are trimmed, so a\b/ turns into
        // a/b; "/" alone trims to nothing and is rejected.
        var normalized = path.Replace('\\', '/');
        if (normalized.EndsWith('/'))
        {
            normalized = normalized.TrimEnd('/');
        }

        if (normalized.StartsWith('/') || normalized.Length == 0)
        {
            return null;
        }

        foreach (var segment in normalized.Split('/'))
        {
            // Empty, "." or ".." segments, segments with outer spaces and segments ending in a dot
            // all reject the whole path, so ../x, a//b, a/ b and a./b each return null.
            if (segment.Length == 0 || segment == "." || segment == ".."
                || segment != segment.Trim() || segment.EndsWith('.'))
            {
                return null;
            }
        }

        return normalized;
    }

    private static bool IsLinkOrSpecial(ZipArchiveEntry entry)
    {
        // For archives made on Unix, the upper 16 bits of the external attributes hold the file
        // mode. The kinds rejected are FIFO, character device, block device, symbolic link and
        // socket, while regular files, directories and entries with no mode (kind 0) pass.
        var kind = (entry.ExternalAttributes >> 16) & 0xF000; // S_IFMT
        return kind is 0x1000 or 0x2000 or 0x6000 or 0xA000 or 0xC000;
    }

    private static readonly string[] AllowedIndexHosts = { "cdn.modrinth.com" };

    private static async Task<(string Hex, long Bytes)> HashEntryAsync(
        ZipArchiveEntry entry, long maximum, CancellationToken cancellationToken)
    {
        await using var stream = entry.Open();
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA512);
        // Actual decompressed bytes are counted, and reading stops as soon as they exceed the
        // maximum, however small the declared size was.
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            total += read;
            if (total > maximum)
            {
                throw new InvalidDataException(Shorten(entry.FullName) + " is larger than it says.");
            }

            hash.AppendData(buffer, 0, read);
        }

        // A short read, or one that ends between the declared length and the maximum, is reported
        // as damage, so the returned byte count always equals the declared length.
        if (total != entry.Length)
        {
            throw new InvalidDataException(Shorten(entry.FullName) + " is damaged.");
        }

        // The hash comes back as lowercase hex, 128 characters for SHA-512.
        return (Convert.ToHexStringLower(hash.GetHashAndReset()), total);
    }

    /// Only plain HTTPS downloads from the known CDN host are accepted.
    private static bool IsAllowedDownload(string url)
    {
        // The URL must be absolute HTTPS on port 443 with no user info and no fragment, and its
        // host must match the list exactly, compared ordinally.
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme == Uri.UriSchemeHttps
            && uri.Port == 443
            && uri.UserInfo.Length == 0
            && uri.Fragment.Length == 0
            && AllowedIndexHosts.Contains(uri.Host, StringComparer.Ordinal);
    }

    private static IReadOnlyList<ModPackModCandidate> Distinct(IEnumerable<ModPackModCandidate> mods)
    {
        var result = new List<ModPackModCandidate>();
        foreach (var mod in mods)
        {
            // Names are compared case-insensitively, so A.jar and a.jar count as the same mod and
            // reject the pack.
            if (result.Any(existing =>
                existing.FileName.Equals(mod.FileName, StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidDataException("The pack lists " + mod.FileName + " twice.");
            }

            result.Add(mod);
        }

        // The 200-mod cap is checked only after all duplicates have passed.
        if (result.Count > 200)
        {
            throw new InvalidDataException("The pack has more than 200 mods.");
        }

        return result;
    }

    private static string? VersionAfter(string name, string prefix)
    {
        if (!name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Only a version followed by a slash is taken: forge/1.0/x.jar gives 1.0, while forge/1.0
        // with nothing after it gives null. The result is cleaned and cut to 40 characters.
        var rest = name[prefix.Length..];
        var slash = rest.IndexOf('/');
        return slash <= 0 ? null : Clean(rest[..slash], 40);
    }

    private static string? Text(JsonElement element, string name)
    {
        // A missing property and a non-string property both give null.
        return element.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
    }

    private static string? Clean(string? value, int maximum)
    {
        if (value is null)
        {
            return null;
        }

        // Control characters are removed anywhere in the text, and then outer whitespace is
        // trimmed. If nothing is left the result is null; otherwise it is cut to the maximum
        // length.
        value = new string(value.Where(c => !char.IsControl(c)).ToArray()).Trim();
        return value.Length == 0 ? null : value.Length > maximum ? value[..maximum] : value;
    }

    private static string Shorten(string path)
    {
        // Longer paths become their first 77 characters plus "...", which is exactly 80
        // characters.
        return path.Length > 80 ? path[..77] + "..." : path;
    }
}
