/*
 * Keeps a bounded, persisted set of dismissed operations alerts, each stored as a 64-character
 * SHA-256 hex key. The dismissal file is read once at construction. If it is missing, oversized or
 * invalid, or reading it throws one of the listed I/O, access or JSON errors, the set stays empty.
 * The key builders hash a kind label together with the alert's fields, so the same alert always
 * maps to the same key. DismissAsync is serialized by a single-slot semaphore: it validates,
 * merges, writes atomically and only then publishes the new array.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;

namespace Peldedex.Desktop;

internal sealed class OperationsAlertDismissalStore {
    /// <summary>
    /// At most this many keys are kept; merging drops the oldest beyond it.
    /// </summary>
    private const int MaximumDismissals = 256;
    private readonly string _root;
    private readonly string _path;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Swapped whole on each dismissal rather than edited, so readers see either the old array or
    /// the new one.
    /// </summary>
    private string[] _keys = [];

    internal OperationsAlertDismissalStore(PeldedexPaths paths) {
        _root = paths.RootDirectory;
        _path = paths.ResolveRootRelative(
            "Data/State/Desktop/operations-alert-dismissals.json");
        try {
            OwnedArtifactRetention.EnsurePlainPath(_root, _path);
            // A missing file, or one above 32768 bytes, leaves the list empty without reading.
            if (!File.Exists(_path) || new FileInfo(_path).Length > 32768)
                return;
            var loaded = JsonSerializer.Deserialize<string[]>(
                File.ReadAllText(_path));
            // A null result makes the comparison null, which counts as false, so null is skipped.
            // The list is accepted only when it has no more than 256 entries and every one is a
            // valid key.
            if (loaded?.Length <= MaximumDismissals &&
                loaded.All(IsValidKey))
                _keys = loaded;
        } catch (Exception exception) when (exception is IOException or
                UnauthorizedAccessException or InvalidDataException or
                JsonException) { }
    }

    /// <summary>
    /// Matching is exact and ordinal; keys are lowercase hex, so no case folding is needed.
    /// </summary>
    internal bool IsDismissed(string key) =>
        _keys.Contains(key, StringComparer.Ordinal);

    internal async Task DismissAsync(IEnumerable<string> keys) {
        // One bad key rejects the whole batch before anything is touched.
        var additions = keys.Distinct(StringComparer.Ordinal).ToArray();
        if (additions.Any(key => !IsValidKey(key)))
            throw new InvalidDataException("Invalid alert acknowledgement.");
        // Concurrent dismissals run one at a time, so one call cannot overwrite another's
        // additions with a stale list.
        await _gate.WaitAsync();
        try {
            // Re-dismissed keys are moved to the end before the cut, so TakeLast(256) keeps the
            // most recent dismissals.
            var updated = _keys.Except(additions, StringComparer.Ordinal)
                .Concat(additions).TakeLast(MaximumDismissals).ToArray();
            OwnedArtifactRetention.EnsurePlainPath(_root, _path);
            await new AtomicJsonStore().WriteAsync(_path, updated);
            // Assigned only after the write completes; if writing throws, the in-memory set stays
            // as it was.
            _keys = updated;
        } finally { _gate.Release(); }
    }

    /// <summary>
    /// Each key kind gets its own leading label, so equal fields under different kinds still hash
    /// apart. The timestamp is normalized to UTC "O" format so equal instants match.
    /// </summary>
    internal static string ActivityKey(
        Guid? id,
        Guid? profileId,
        string title,
        string status,
        string message,
        DateTimeOffset? updatedAt) =>
        Hash(new[] {
            "activity",
            id?.ToString("D"),
            profileId?.ToString("D"),
            title,
            status,
            message,
            updatedAt?.ToUniversalTime().ToString("O")
        });

    internal static string PackageKey(
        Guid profileId,
        string installed,
        string available) =>
        Hash(["package", profileId.ToString("D"), installed, available]);

    internal static string SteamUpdateKey(
        Guid profileId,
        string installedBuild,
        string latestBuild) =>
        Hash([
            "steam-update",
            profileId.ToString("D"),
            installedBuild,
            latestBuild
        ]);

    internal static string PortalPackageKey(
        string portalUrl,
        string siteId,
        string installed,
        string available) =>
        Hash(["portal-package", portalUrl, siteId, installed, available]);

    /// <summary>
    /// The array is serialized as JSON before hashing, which keeps field boundaries and null
    /// distinct from empty. The output is lowercase hex, 64 characters long.
    /// </summary>
    private static string Hash(string[] values) =>
        Convert.ToHexStringLower(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(values)));

    /// <summary>
    /// Accepts only what Hash produces: non-null, length 64, digits and lowercase a-f.
    /// </summary>
    private static bool IsValidKey(string key) =>
        key is { Length: 64 } &&
        key.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');
}
