/*
 * Locates a Steam installation and reads its library folders, installed-app manifests and known
 * accounts from disk into a SteamInstallation. Find tries candidate roots in order and passes the
 * first one that contains a steamapps folder to Scan. Scan reads the libraries, then the apps in
 * each library, then the accounts. The readers skip unreadable or malformed files and cap how many
 * entries they walk.
 */
namespace Peldedex.Core.SaveTransfer;

using System.Globalization;

public static class SteamLibraryScanner
{
    /// <summary>
    /// This is the offset between a 64-bit Steam ID and its 32-bit account ID, so account 1
    /// corresponds to 76561197960265729.
    /// </summary>
    public const ulong SteamId64Base = 76561197960265728UL;

    const int MaximumLibraries = 64;
    const int MaximumManifestsPerLibrary = 4_096;

    public static SteamInstallation? Find(ISteamRootSource source)
    {
        ArgumentNullException.ThrowIfNull(source);
        foreach (string candidate in source.CandidateRoots())
        {
            string root;
            // A candidate that cannot be turned into a full path is skipped, and the search goes
            // on.
            try { root = Path.GetFullPath(candidate); } catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
            if (Directory.Exists(Path.Combine(root, "steamapps"))) return Scan(root);
        }
        return null;
    }

    public static SteamInstallation Scan(string steamRoot)
    {
        string root = Path.GetFullPath(steamRoot);
        var libraries = ReadLibraries(root);
        var apps = libraries.SelectMany(ReadApps).ToArray();
        return new SteamInstallation(root, libraries, apps, ReadAccounts(root));
    }

    internal static IReadOnlyList<SteamLibrary> ReadLibraries(string root)
    {
        // The root is listed first, so a missing or unparsable libraryfolders.vdf still leaves it
        // as a candidate.
        var paths = new List<string> { root };
        string vdf = Path.Combine(root, "steamapps", "libraryfolders.vdf");
        if (File.Exists(vdf))
        {
            try
            {
                foreach (SteamKeyValue item in SteamKeyValues.ReadFile(vdf).Children.Take(MaximumLibraries))
                {
                    // An entry may hold the path as its own value or in a nested "path" key.
                    string? path = item.Value ?? item.ValueOf("path");
                    if (!string.IsNullOrWhiteSpace(path)) paths.Add(path);
                }
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException) { }
        }

        var result = new List<SteamLibrary>();
        foreach (string value in paths)
        {
            string full;
            try { full = Path.GetFullPath(value); } catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { continue; }
            // Relative paths from the file are dropped, except for the root itself.
            if (!Path.IsPathFullyQualified(value) && value != root) continue;
            // Duplicates are detected with PathSafety.PathsEqual, so the first occurrence wins.
            if (Directory.Exists(Path.Combine(full, "steamapps")) && !result.Any(library => Core.IO.PathSafety.PathsEqual(library.Path, full))) result.Add(new SteamLibrary(full));
        }
        return result;
    }

    internal static IEnumerable<SteamInstalledApp> ReadApps(SteamLibrary library)
    {
        string common = Path.Combine(library.Path, "steamapps");
        string[] manifests;
        // If listing the folder fails, that library yields no apps instead of throwing.
        try { manifests = Directory.EnumerateFiles(common, "appmanifest_*.acf").Take(MaximumManifestsPerLibrary).ToArray(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { yield break; }

        foreach (string manifest in manifests)
        {
            SteamInstalledApp? app = ReadManifest(library, manifest);
            if (app is not null) yield return app;
        }
    }

    internal static SteamInstalledApp? ReadManifest(SteamLibrary library, string manifestPath)
    {
        SteamKeyValue root;
        try { root = SteamKeyValues.ReadFile(manifestPath); }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException) { return null; }
        // NumberStyles.None accepts digits only, so a sign, space or separator makes the manifest
        // unusable, as does an appid of 0.
        if (!long.TryParse(root.ValueOf("appid"), NumberStyles.None, CultureInfo.InvariantCulture, out long appId) || appId <= 0) return null;
        string? installDir = root.ValueOf("installdir");
        // installdir must be a single plain folder name so that the combined path stays directly
        // under steamapps/common.
        if (!IsSingleFolderName(installDir)) return null;
        string path = Path.Combine(library.Path, "steamapps", "common", installDir!);
        // A missing or unparsable StateFlags leaves flags at 0, which makes the bit-4 test below
        // false. That test is also false when the install folder does not exist.
        int.TryParse(root.ValueOf("StateFlags"), NumberStyles.None, CultureInfo.InvariantCulture, out int flags);
        // LastOwner is kept only when it falls in the SteamID64 range.
        ulong? owner = ulong.TryParse(root.ValueOf("LastOwner"), NumberStyles.None, CultureInfo.InvariantCulture, out ulong value) && IsSteamId64(value) ? value : null;
        return new SteamInstalledApp(appId, root.ValueOf("name") ?? string.Empty, library.Path, path, root.ValueOf("buildid"), (flags & 4) != 0 && Directory.Exists(path), owner);
    }

    internal static IReadOnlyList<SteamAccount> ReadAccounts(string root)
    {
        var accounts = new List<SteamAccount>();
        string loginUsers = Path.Combine(root, "config", "loginusers.vdf");
        if (File.Exists(loginUsers))
        {
            try
            {
                foreach (SteamKeyValue item in SteamKeyValues.ReadFile(loginUsers).Children)
                {
                    // Keys in loginusers.vdf are read as SteamID64 values. The account ID is the
                    // offset from SteamId64Base, which IsSteamId64 keeps within uint range.
                    if (ulong.TryParse(item.Key, NumberStyles.None, CultureInfo.InvariantCulture, out ulong id) && IsSteamId64(id) && !accounts.Any(account => account.SteamId64 == id))
                        accounts.Add(new SteamAccount(id, (uint)(id - SteamId64Base), item.ValueOf("PersonaName"), item.ValueOf("MostRecent") == "1"));
                }
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException) { }
        }

        // Folders under userdata named by nonzero numeric account IDs add accounts not already
        // found, with no name and no most-recent flag. Only the first 256 folders are checked.
        string userData = Path.Combine(root, "userdata");
        if (Directory.Exists(userData))
        {
            try
            {
                foreach (string directory in Directory.EnumerateDirectories(userData).Take(256))
                {
                    if (uint.TryParse(Path.GetFileName(directory), NumberStyles.None, CultureInfo.InvariantCulture, out uint accountId)
                        && accountId != 0
                        && !accounts.Any(account => account.AccountId == accountId))
                        accounts.Add(new SteamAccount(SteamId64Base + accountId, accountId, null, false));
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return accounts;
    }

    /// <summary>
    /// Accepts offsets from 1 through uint.MaxValue above the base, so the base itself is rejected.
    /// </summary>
    public static bool IsSteamId64(ulong value) => value > SteamId64Base && value - SteamId64Base <= uint.MaxValue;
    /// <summary>
    /// Rejects names that are blank, longer than 255 characters, "." or "..", or that contain
    /// separators, colons or invalid characters, or have leading or trailing whitespace.
    /// </summary>
    static bool IsSingleFolderName(string? value) => !string.IsNullOrWhiteSpace(value)
        && value.Length <= 255
        && value is not ("." or "..")
        && value.IndexOfAny(['/', '\\', ':']) < 0
        && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
        && value == value.Trim();
}
