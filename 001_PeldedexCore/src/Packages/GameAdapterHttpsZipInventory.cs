/*
 * Derives the file set and byte count an installed distribution should have, and checks whether a
 * given file list matches that distribution. Matches first checks every path with
 * IsCanonicalArchivePath, then splits off any dotnet/ runtime entries for RuntimeMatches. Without
 * a declared Tree, the remaining list must equal GetInstalledFiles in order. With a Tree, it is
 * checked for count, per-file rules, total bytes and declared entries, then hashed with
 * ComputeTreeSha256 against the tree's hash. IsScript and IsCode classify paths by extension
 * alone.
 */
using System.Globalization;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using Peldedex.Core.IO;

namespace Peldedex.Core.Packages;

/// <summary>
/// Installed-file invariants shared by verification, uninstall, and launch.
/// </summary>
public static class GameAdapterHttpsZipInventory
{
    public const string DotNetFolder = "dotnet/";
    public const string DotNetExecutable = "dotnet/dotnet.exe";
    /// <summary>
    /// Extensions are matched case-insensitively against Path.GetExtension, so only the last
    /// extension counts.
    /// </summary>
    private static readonly string[] ScriptExtensions =
        [".bat", ".cmd", ".ps1", ".psm1", ".vbs", ".vbe", ".js", ".jse", ".wsf", ".wsh", ".sh", ".msi"];
    private static readonly string[] CodeExtensions =
        [".exe", ".dll", ".sys", ".com", ".scr", ".cpl", ".ocx", ".drv", ".efi", ".mui", ".pif",
            ".lnk", ".hta", ".msp", ".appx", ".msix", ".jar", ".py", ".pyd"];

    public static IReadOnlyList<GameAdapterHttpsZipFileDefinition> GetInstalledFiles(
        GameAdapterHttpsZipDistributionDefinition distribution)
    {
        ArgumentNullException.ThrowIfNull(distribution);
        // Raw files become entries whose source path equals their destination path. They are
        // appended after the declared files, and SameList in Matches depends on that order.
        return distribution.RawFiles is null
            ? distribution.Files
            : distribution.Files.Concat(distribution.RawFiles.Select(raw => new GameAdapterHttpsZipFileDefinition
                   {
                       SourceRelativePath = raw.DestinationRelativePath,
                       DestinationRelativePath = raw.DestinationRelativePath,
                       Length = raw.Length,
                       Sha256 = raw.Sha256,
                   })).ToImmutableArray();
    }

    public static long GetInstalledBytes(GameAdapterHttpsZipDistributionDefinition distribution)
    {
        ArgumentNullException.ThrowIfNull(distribution);
        var tree = distribution.Tree;
        // A declared Tree supplies its TotalBytes instead of a sum of file lengths, and runtime
        // bytes are added in both cases. For example, files of 10 and 20 bytes with no tree plus a
        // 100-byte runtime give 130.
        return (tree is null
                   ? GetInstalledFiles(distribution).Sum(file => file.Length)
                   : tree.TotalBytes) +
               (distribution.DotNetRuntime?.TotalBytes ?? 0);
    }

    public static bool IsScript(string path) =>
        ScriptExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Anything Windows can run, not only scripts.
    /// </summary>
    public static bool IsCode(string path) =>
        IsScript(path) ||
        CodeExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase) ||
        path.EndsWith(".deps.json", StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith(".runtimeconfig.json", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A canonical path is 1 to 240 characters, uses only forward slashes, has no control
    /// characters and comes back unchanged from PathSafety normalization. Each segment is at most
    /// 100 characters, has no surrounding white space, does not end in a dot and is not a reserved
    /// device name.
    /// </summary>
    public static bool IsCanonicalArchivePath(string? path) =>
        path is not null && path.Length is >= 1 and <= 240 &&
        !path.Contains('\\') &&
        !path.Any(char.IsControl) &&
        PathSafety.TryNormalizeRelativePath(path, out var normalized, out _) &&
        normalized == path &&
        path.Split('/').All(segment =>
            segment.Length <= 100 &&
            segment == segment.Trim() &&
            !segment.EndsWith('.') &&
            !IsReservedName(segment));

    private static bool IsReservedName(string segment)
    {
        // Only the text before the first dot is tested, so "con.txt" and "COM1.log" are reserved.
        // "COM10" is not, because its stem has five characters.
        var stem = segment.Split('.')[0].ToUpperInvariant();
        return stem is "CON" or "PRN" or "AUX" or "NUL" ||
               (stem.Length == 4 &&
                (stem.StartsWith("COM", StringComparison.Ordinal) ||
                 stem.StartsWith("LPT", StringComparison.Ordinal)) &&
                stem[3] is >= '0' and <= '9');
    }

    public static bool Matches(
        GameAdapterHttpsZipDistributionDefinition distribution,
        IReadOnlyList<GameAdapterHttpsZipFileDefinition>? files)
    {
        ArgumentNullException.ThrowIfNull(distribution);
        // A null entry, a non-canonical destination, or a non-empty non-canonical source path
        // fails the whole list. An empty source path is accepted.
        if (files is null || files.Any(file => file is null) ||
            files.Any(file =>
                !IsCanonicalArchivePath(file.DestinationRelativePath) ||
                (file.SourceRelativePath.Length > 0 &&
                 !IsCanonicalArchivePath(file.SourceRelativePath))))
        {
            return false;
        }

        if (distribution.DotNetRuntime is { } runtime)
        {
            // Runtime entries are picked here ignoring case, but RuntimeMatches requires the exact
            // "dotnet/" prefix. An entry under "DotNet/" is therefore picked up and then rejected.
            var runtimeFiles = files.Where(file => file.DestinationRelativePath.StartsWith(
                DotNetFolder, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (!RuntimeMatches(runtime, runtimeFiles))
            {
                return false;
            }
            // The rest of the checks see the list without its runtime entries.
            files = files.Where(file => !file.DestinationRelativePath.StartsWith(
                DotNetFolder, StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        var tree = distribution.Tree;
        if (tree is null)
        {
            // Without a tree, the list must equal GetInstalledFiles entry by entry in the same
            // order, raw files included.
            return SameList(files, GetInstalledFiles(distribution));
        }
        if (files.Count != tree.FileCount || files.Any(file => file is null))
        {
            return false;
        }

        var byDestination = new Dictionary<string, GameAdapterHttpsZipFileDefinition>(
            StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var file in files)
        {
            // Each source path must be the tree's SourceDirectory followed by the destination; for
            // example, "game/" and "bin/a.dat" need "game/bin/a.dat". Lengths must be non-negative
            // and hashes 64 characters. No destination may be a script, and destinations must be
            // unique ignoring case.
            if (file.SourceRelativePath != tree.SourceDirectory + file.DestinationRelativePath ||
                file.Length < 0 ||
                file.Sha256 is not { Length: 64 } ||
                IsScript(file.DestinationRelativePath) ||
                !byDestination.TryAdd(file.DestinationRelativePath, file))
            {
                return false;
            }
            total += file.Length;
        }
        if (total != tree.TotalBytes)
        {
            return false;
        }

        // Every declared file must be present at its destination and equal the discovered entry,
        // so the tree may add files but cannot change declared ones.
        foreach (var expected in distribution.Files)
        {
            if (!byDestination.TryGetValue(expected.DestinationRelativePath, out var discovered) ||
                discovered != expected)
            {
                return false;
            }
        }
        // The final hash is compared ordinally, so a hash written in uppercase hex fails against
        // ComputeTreeSha256's lowercase output.
        return string.Equals(ComputeTreeSha256(files), tree.TreeSha256, StringComparison.Ordinal);
    }

    private static bool RuntimeMatches(
        GameAdapterHttpsZipDotNetRuntimeDefinition runtime,
        IReadOnlyList<GameAdapterHttpsZipFileDefinition> files)
    {
        // The runtime list must hold exactly FileCount entries.
        if (files.Count != runtime.FileCount)
        {
            return false;
        }
        var destinationPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        var runtimeRelativeFiles = new List<GameAdapterHttpsZipFileDefinition>(files.Count);
        foreach (var file in files)
        {
            // Each entry must sit under "dotnet/" with that exact case, and its source path must
            // be the destination without the prefix. For example, "dotnet/host/fxr.dll" needs
            // source "host/fxr.dll".
            if (!file.DestinationRelativePath.StartsWith(DotNetFolder, StringComparison.Ordinal) ||
                file.SourceRelativePath != file.DestinationRelativePath[DotNetFolder.Length..] ||
                file.Length < 0 ||
                file.Sha256 is not { Length: 64 } ||
                IsScript(file.DestinationRelativePath) ||
                !destinationPaths.Add(file.DestinationRelativePath))
            {
                return false;
            }
            total += file.Length;
            // The runtime hash is over paths relative to the runtime folder, so each destination
            // is replaced by its source path before hashing.
            runtimeRelativeFiles.Add(file with
            {
                DestinationRelativePath = file.SourceRelativePath,
            });
        }
        // The set ignores case, so a differently cased "dotnet/dotnet.exe" also satisfies the
        // executable check.
        return total == runtime.TotalBytes &&
               destinationPaths.Contains(DotNetExecutable) &&
               string.Equals(
                   ComputeTreeSha256(runtimeRelativeFiles),
                   runtime.TreeSha256,
                   StringComparison.Ordinal);
    }

    /// <summary>
    /// The result is independent of input order because entries are sorted ordinally by destination
    /// path.
    /// </summary>
    public static string ComputeTreeSha256(IEnumerable<GameAdapterHttpsZipFileDefinition> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        var builder = new StringBuilder();
        foreach (var file in files.OrderBy(file => file.DestinationRelativePath, StringComparer.Ordinal))
        {
            // Each file adds one line of path, tab, length, tab, hash and newline, with the length
            // written in invariant culture.
            builder.Append(file.DestinationRelativePath).Append('\t')
                .Append(file.Length.ToString(CultureInfo.InvariantCulture)).Append('\t')
                .Append(file.Sha256).Append('\n');
        }
        // The text is encoded as UTF-8 without a byte-order mark, and the encoder throws on
        // invalid characters. The SHA-256 digest is returned as lowercase hex.
        return Convert.ToHexStringLower(SHA256.HashData(
            new UTF8Encoding(false, true).GetBytes(builder.ToString())));
    }

    /// <summary>
    /// The comparison is positional, so the same files in another order do not match.
    /// </summary>
    private static bool SameList(
        IReadOnlyList<GameAdapterHttpsZipFileDefinition> left,
        IReadOnlyList<GameAdapterHttpsZipFileDefinition> right) =>
        left.Count == right.Count && left.Zip(right).All(pair => pair.First == pair.Second);
}
