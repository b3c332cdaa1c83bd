/*
 * Remembers which operations alerts the user dismissed, as a JSON array of SHA-256 hex keys under
 * the app root. The constructor loads the file once, and only if it passes every check; otherwise
 * the list starts empty. Static helpers build a stable key from each alert's identifying fields.
 * DismissAsync merges new keys, keeps the newest 256 and rewrites the file. It then swaps the
 * in-memory array that IsDismissed reads.
 */
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Peldedex.Desktop;

internal sealed class OperationsAlertDismissalStore
{
    /// <summary>
    /// Cap on stored keys; older dismissals are dropped first.
    /// </summary>
    private const int MaximumDismissals = 256;
    private readonly string _root;
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Replaced as a whole and never mutated, so IsDismissed can read it without taking the gate.
    /// </summary>
    private string[] _keys = [];

    internal OperationsAlertDismissalStore(PeldedexPaths paths)
    {
        _root = paths.RootDirectory;
        _path = paths.ResolveRootRelative(
            "Data/State/Desktop/operations-alert-dismissals.json");
        try
        {
            OwnedArtifactRetention.EnsurePlainPath(_root, _path);
            // Files over 32 KiB are not read, and the list stays empty.
            if (File.Exists(_path) && new FileInfo(_path).Length <= 32 * 1024)
            {
                var loaded = JsonSerializer.Deserialize<string[]>(
                    File.ReadAllText(_path));
                // The loaded list is taken only if it is non-null, within the cap and made
                // entirely of valid keys. One bad entry rejects the whole file.
                if (loaded is not null && loaded.Length <= MaximumDismissals &&
                    loaded.All(IsValidKey))
                    _keys = loaded;
            }
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or InvalidDataException or JsonException)
        {
        }
    }

    internal bool IsDismissed(string key) => _keys.Contains(key, StringComparer.Ordinal);

    internal async Task DismissAsync(IEnumerable<string> keys)
    {
        // Invalid keys throw before the gate is taken, so nothing is written. Duplicates within
        // one call count once.
        var additions = keys.Distinct(StringComparer.Ordinal).ToArray();
        if (additions.Any(key => !IsValidKey(key)))
            throw new InvalidDataException("Invalid alert acknowledgement.");
        await _gate.WaitAsync();
        try
        {
            // Except first removes existing copies, so a key dismissed again moves to the newest
            // end. With 256 stored and one new key, the oldest is dropped.
            var updated = _keys.Except(additions, StringComparer.Ordinal)
                .Concat(additions).TakeLast(MaximumDismissals).ToArray();
            OwnedArtifactRetention.EnsurePlainPath(_root, _path);
            await new AtomicJsonStore().WriteAsync(_path, updated,
                CancellationToken.None);
            // Memory is updated only after the write succeeds; a failed write leaves the previous
            // list in place.
            _keys = updated;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The timestamp is converted to UTC in round-trip format, so the same instant gives the same
    /// key whatever its offset.
    /// </summary>
    internal static string ActivityKey(Guid? id, Guid? profileId, string title,
        string status, string message, DateTimeOffset? updatedAt) =>
        Hash("activity", id?.ToString("D"), profileId?.ToString("D"), title, status,
            message, updatedAt?.ToUniversalTime().ToString("O"));

    internal static string PackageKey(Guid profileId, string installed, string available) =>
        Hash("package", profileId.ToString("D"), installed, available);

    internal static string SteamUpdateKey(
        Guid profileId, string installedBuild, string latestBuild) =>
        Hash("steam-update", profileId.ToString("D"), installedBuild, latestBuild);

    internal static string PortalPackageKey(
        string portalUrl, string siteId, string installed, string available) =>
        Hash("portal-package", portalUrl, siteId, installed, available);

    /// <summary>
    /// Hashing the values as a JSON array keeps field boundaries and nulls apart: ["a","bc"] and
    /// ["ab","c"] differ, as do null and "". The 32-byte hash becomes 64 lowercase hex characters.
    /// </summary>
    private static string Hash(params string?[] values) =>
        Convert.ToHexStringLower(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(values)));

    /// <summary>
    /// Accepts exactly the shape Hash produces: 64 characters from 0-9 and a-f.
    /// </summary>
    private static bool IsValidKey(string key) => key is not null && key.Length == 64 &&
        key.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
