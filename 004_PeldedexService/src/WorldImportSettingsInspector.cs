/*
 * Builds a reviewed offer of game settings that a world import could copy into a server profile,
 * plus a token that binds the offer to its source. InspectAsync asks
 * WorldImportSettingsSourcePolicy which documents apply. For the windrose package and a
 * 32-hex-digit world ID, it suggests the selected world's name. When the parsed server description
 * names that same world, it also suggests the server name, password, player cap and
 * direct-connection settings. Each suggestion is made only if it differs from the profile's stored
 * value. Suggestions are filtered, sorted ordinally and hashed into a SHA-256 token, which
 * WorldImportSettingsSelectionVerifier later compares against a caller's token.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Peldedex.Core.Configuration;
using Peldedex.Service.Backups;
using Peldedex.Service.GameAdapters;

namespace Peldedex.Service;

internal static partial class WorldImportSettingsInspector {
    /// <summary>
    /// Hashed first into every token, so a token built under another schema string will not match
    /// one built here.
    /// </summary>
    private const string TokenSchema = "Peldedex.WorldImportSettings.v1";
    /// <summary>
    /// Caps the ServerDescription.json entry at 1 MiB (1,048,576 bytes); the archive reader refuses
    /// larger or empty entries before reading any content.
    /// </summary>
    private const int MaximumServerDescriptionBytes = 1024 * 1024;

    /// <summary>
    /// Returns Empty when no documents apply, the package is not windrose, the world ID is not
    /// exactly 32 hex digits, or no suggestion survives. Otherwise it returns the suggestions
    /// sorted by ID together with their token. Argument checks run first, so bad counts throw even
    /// for packages that would yield Empty.
    /// </summary>
    internal static async Task<ReviewedWorldImportSettingsInspection> InspectAsync(
        ServerProfile profile,
        WorldImportSourceFormat sourceFormat,
        string sourcePath,
        string selectedWorldId,
        string? selectedWorldName,
        bool selectedWorldNameAvailable,
        string? currentWorldName,
        int sourceFileCount,
        long sourceTotalBytes,
        CancellationToken cancellationToken,
        IReadOnlySet<string>? declaredSettingIds = null) {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        // One file with zero bytes passes; zero files or a negative byte total throws.
        if (sourceFileCount < 1 || sourceTotalBytes < 0)
            throw new ArgumentOutOfRangeException(nameof(sourceFileCount),
                "A reviewed world-import source must contain at least one file and a non-negative byte count.");

        IReadOnlyList<ReviewedImportSettingsDocument> documents = WorldImportSettingsSourcePolicy.GetDocuments(profile.Package.PackageId, sourceFormat);
        if (documents.Count == 0) return ReviewedWorldImportSettingsInspection.Empty;

        // Uri.IsHexDigit accepts either letter case, so a 32-character mixed-case hex ID passes
        // while a 31-character ID returns Empty.
        if (!profile.Package.PackageId.Equals("windrose", StringComparison.Ordinal) ||
            selectedWorldId.Length != 32 || !selectedWorldId.All(Uri.IsHexDigit)) {
            return ReviewedWorldImportSettingsInspection.Empty;
        }

        // Six is the number of distinct setting IDs this method can add, matching the verifier's
        // cap on selected IDs.
        var suggestions = new List<ReviewedWorldImportSettingSuggestion>(6);
        // The name is offered only when the caller marks it available, it has at most 128
        // characters and no control characters, and it differs ordinally from the current name;
        // for example, selected "Isle" against current "isle" is offered.
        if (documents.Contains(ReviewedImportSettingsDocument.WindRoseSelectedWorldDescription) &&
            selectedWorldNameAvailable && IsValidWorldName(selectedWorldName) &&
            !string.Equals(selectedWorldName, currentWorldName, StringComparison.Ordinal)) {
            // The name is not marked sensitive; the last argument describes what an empty value
            // means.
            suggestions.Add(new ReviewedWorldImportSettingSuggestion("world-name", "World name", selectedWorldName!, false, "Use Unnamed world"));
        }

        // Stays null when no matching server description was read, and CreateToken then hashes an
        // empty string in its place.
        string? sourceDocumentDigest = null;
        if (documents.Contains(ReviewedImportSettingsDocument.WindRoseServerDescription)) {
            WindRoseNativeImportSettings? settings = await TryReadWindRoseServerSettingsAsync(sourceFormat, sourcePath, cancellationToken).ConfigureAwait(false);
            // The selected world owns the recovered name. A server description may
            // belong to another world in a multi-world save, so never cross-fill
            // name, direct connection, or network-exposure settings from it.
            if (settings is not null && settings.WorldIslandId.Equals(selectedWorldId, StringComparison.OrdinalIgnoreCase)) {
                // Storing the digest ties the token to the exact bytes of the parsed document, so
                // an edited description yields a different token.
                sourceDocumentDigest = settings.DocumentDigest;
                AddWhenDifferent(suggestions, profile, "server-name", "Server name", settings.ServerName, false);
                // Only the password is flagged sensitive; an empty recovered password is offered
                // with the clearing description whenever the profile value differs.
                AddWhenDifferent(suggestions, profile, "password", "Password", settings.Password, true, "Clear the game password");
                // Numbers and booleans are rendered invariantly (100 as "100", true as "true")
                // because AddWhenDifferent compares them as exact strings with the profile's
                // stored values.
                AddWhenDifferent(suggestions, profile, "max-players", "Maximum players",
                    settings.MaximumPlayers.ToString(CultureInfo.InvariantCulture), false);
                AddWhenDifferent(suggestions, profile, "use-direct-connection", "Use direct connection",
                    settings.UseDirectConnection ? "true" : "false", false);
                AddWhenDifferent(suggestions, profile, "direct-connection-port", "Direct connection port",
                    settings.DirectConnectionPort.ToString(CultureInfo.InvariantCulture), false);
            }
        }

        // A null set skips filtering; an empty set removes every suggestion, so the method returns
        // Empty.
        if (declaredSettingIds is not null) {
            // Offer only the settings that the selected package declares.
            suggestions.RemoveAll(suggestion => !declaredSettingIds.Contains(suggestion.SettingId));
        }
        if (suggestions.Count == 0) return ReviewedWorldImportSettingsInspection.Empty;
        // Ordinal sorting fixes the order hashed into the token regardless of insertion order,
        // e.g. direct-connection-port, max-players, password, server-name, use-direct-connection,
        // world-name.
        ReviewedWorldImportSettingSuggestion[] ordered = suggestions
            .OrderBy(suggestion => suggestion.SettingId, StringComparer.Ordinal)
            .ToArray();
        return new ReviewedWorldImportSettingsInspection(
            CreateToken(profile.Id, sourceFormat, selectedWorldId, sourceFileCount, sourceTotalBytes, sourceDocumentDigest, ordered),
            ordered);
    }

    /// <summary>
    /// Values recovered from one server description, with the uppercase hex SHA-256 of its raw
    /// bytes as DocumentDigest.
    /// </summary>
    private sealed record WindRoseNativeImportSettings(
        string WorldIslandId,
        string ServerName,
        string Password,
        int MaximumPlayers,
        bool UseDirectConnection,
        int DirectConnectionPort,
        string DocumentDigest);

    /// <summary>
    /// Returns null for a missing archive, a reparse-point archive, or any entry that fails the
    /// checks below; otherwise it parses the single ServerDescription.json found at the root or
    /// under R5/.
    /// </summary>
    private static async Task<WindRoseNativeImportSettings?> TryReadWindRoseArchiveServerSettingsAsync(
        string archivePath,
        CancellationToken cancellationToken) {
        string fullArchivePath = Path.GetFullPath(archivePath);
        if (!File.Exists(fullArchivePath) || (File.GetAttributes(fullArchivePath) & FileAttributes.ReparsePoint) != 0) return null;
        // The await using disposes this stream, and the ZipArchive also closes it because
        // leaveOpen is false.
        var stream = new FileStream(fullArchivePath, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.SequentialScan | FileOptions.Asynchronous);
        await using (stream.ConfigureAwait(false)) {
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: false);
            // Backslashes are normalized and names compared case-insensitively, so
            // R5\ServerDescription.json and r5/serverdescription.json both match.
            ZipArchiveEntry[] entries = archive.Entries
                .Where(entry => {
                    string name = entry.FullName.Replace('\\', '/');
                    return name.Equals("ServerDescription.json", StringComparison.OrdinalIgnoreCase) ||
                        name.Equals("R5/ServerDescription.json", StringComparison.OrdinalIgnoreCase);
                })
                .ToArray();
            // Exactly one match is required, so an archive holding both a root and an R5 copy
            // yields null. Directory-like names are also refused, as are entries whose external
            // attributes carry type 0xA000 in the upper word or bit 1024.
            if (entries.Length != 1 || entries[0].Length is <= 0 or > MaximumServerDescriptionBytes ||
                entries[0].FullName.EndsWith('/') ||
                (entries[0].ExternalAttributes >> 16 & 0xF000) == 0xA000 ||
                (entries[0].ExternalAttributes & 1024) != 0) {
                return null;
            }
            await using Stream entryStream = entries[0].Open();
            // The checked cast cannot overflow because Length was bounded above by 1 MiB.
            byte[] bytes = new byte[checked((int)entries[0].Length)];
            // ReadExactlyAsync throws if the entry ends before the declared length.
            await entryStream.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
            // A further byte means the content is longer than the declared length, so the entry is
            // refused rather than truncated.
            if (entryStream.ReadByte() != -1) return null;
            return ParseWindRoseNativeImportSettings(bytes);
        }
    }

    /// <summary>
    /// Parses with a depth limit of 32 and returns null for a non-object root. It reads typed
    /// fields from the document that ValidateNativeWindRoseDocument returns, and any field outside
    /// the rules below gives null.
    /// </summary>
    private static WindRoseNativeImportSettings? ParseWindRoseNativeImportSettings(byte[] bytes) {
        var options = new JsonDocumentOptions { MaxDepth = 32 };
        if (JsonNode.Parse(bytes, documentOptions: options) is not JsonObject root) return null;
        JsonObject document = PackageSettingsMaterializer.ValidateNativeWindRoseDocument(root);
        string worldId = document["WorldIslandId"]!.GetValue<string>();
        string serverName = document["ServerName"]!.GetValue<string>();
        string password = document["Password"]!.GetValue<string>();
        bool protectedState = document["IsPasswordProtected"]!.GetValue<bool>();
        int maximumPlayers = document["MaxPlayerCount"]!.GetValue<int>();
        bool directConnection = document["UseDirectConnection"]!.GetValue<bool>();
        int directPort = document["DirectConnectionServerPort"]!.GetValue<int>();
        // For example, IsPasswordProtected true with an empty password, MaxPlayerCount 101, or
        // port 0 each reject the whole document.
        if (worldId.Length != 32 || !worldId.All(Uri.IsHexDigit) ||
            string.IsNullOrWhiteSpace(serverName) || serverName.Length > 128 ||
            serverName.Any(char.IsControl) ||
            password.Length > 128 || password.Any(char.IsControl) ||
            protectedState != (password.Length > 0) ||
            maximumPlayers is < 1 or > 100 ||
            directPort is < 1 or > 65535) {
            return null;
        }
        // The server name is trimmed only after the whitespace and length checks; the digest
        // covers the untrimmed raw bytes.
        return new WindRoseNativeImportSettings(
            worldId, serverName.Trim(), password, maximumPlayers, directConnection, directPort,
            Convert.ToHexString(SHA256.HashData(bytes)));
    }

    /// <summary>
    /// Skips the suggestion only when the profile already holds an ordinally equal string; a
    /// missing key always adds it.
    /// </summary>
    private static void AddWhenDifferent(
        ICollection<ReviewedWorldImportSettingSuggestion> suggestions,
        ServerProfile profile,
        string settingId,
        string displayName,
        string value,
        bool isSensitive,
        string? emptyValueDescription = null) {
        if (profile.GameSettings.TryGetValue(settingId, out string? existing) &&
            string.Equals(existing, value, StringComparison.Ordinal)) {
            return;
        }

        suggestions.Add(new ReviewedWorldImportSettingSuggestion(
            settingId, displayName, value, isSensitive, emptyValueDescription));
    }

    /// <summary>
    /// Hashes the schema, profile ID, source shape, world ID, document digest and every field of
    /// every suggestion in order, giving 64 uppercase hex characters; changing any of them changes
    /// the token. The world ID is uppercased so its hex letter case does not matter.
    /// </summary>
    private static string CreateToken(
        Guid profileId,
        WorldImportSourceFormat sourceFormat,
        string selectedWorldId,
        int sourceFileCount,
        long sourceTotalBytes,
        string? sourceDocumentDigest,
        IReadOnlyList<ReviewedWorldImportSettingSuggestion> suggestions) {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Append(hash, TokenSchema);
        Append(hash, profileId.ToString("D"));
        Append(hash, sourceFormat.ToString());
        Append(hash, selectedWorldId.ToUpperInvariant());
        Append(hash, sourceFileCount.ToString(CultureInfo.InvariantCulture));
        Append(hash, sourceTotalBytes.ToString(CultureInfo.InvariantCulture));
        Append(hash, sourceDocumentDigest ?? string.Empty);
        foreach (ReviewedWorldImportSettingSuggestion suggestion in suggestions) {
            Append(hash, suggestion.SettingId);
            Append(hash, suggestion.DisplayName);
            Append(hash, suggestion.Value);
            Append(hash, suggestion.IsSensitive ? "sensitive" : "plain");
            Append(hash, suggestion.EmptyValueDescription ?? string.Empty);
        }
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Writes a 4-byte little-endian UTF-8 length before each value so field boundaries stay
    /// unambiguous: ("ab","c") hashes as 2,ab,1,c and ("a","bc") as 1,a,2,bc.
    /// </summary>
    private static void Append(IncrementalHash hash, string value) {
        byte[] bytes = Encoding.UTF8.GetBytes(value);
        Span<byte> prefix = stackalloc byte[sizeof(int)];
        BinaryPrimitives.WriteInt32LittleEndian(prefix, bytes.Length);
        hash.AppendData(prefix);
        hash.AppendData(bytes);
    }

    /// <summary>
    /// Allows at most 128 characters and no control characters; an empty string passes.
    /// </summary>
    private static bool IsValidWorldName(string? value) =>
        value!.Length <= 128 && !value.Any(char.IsControl);
}
