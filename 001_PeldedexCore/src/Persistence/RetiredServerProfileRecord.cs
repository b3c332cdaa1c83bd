/*
 * Builds a read-only summary of a profile from its saved profile JSON, merging paths from the
 * profile with defaults from the retired layout of its package. Paths are kept as normalized
 * relative paths with {profile-id} substituted and duplicates dropped ignoring case. Settings come
 * from gameSettings plus network ports, labeled from the layout or derived from the id. For a
 * set-aside profile, stored save locations replace the computed save roots. JSON lookups go
 * through Property and Text, which match keys case-insensitively and yield null on any shape
 * mismatch.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using Peldedex.Core.IO;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;

namespace Peldedex.Core.Persistence;

public sealed record RetiredServerProfileRecord(Guid Id, string DisplayName, string PackageId,
    IReadOnlyList<string> SaveRoots, IReadOnlyList<string> SettingsFiles, IReadOnlyList<string> Executables,
    IReadOnlyList<RetiredServerSetting> Settings)
{
    public const string SettingsNote = "Settings of the older setup, kept for reference. Back up saves copies them too.";

    /// <summary>
    /// Throws if the profile file is missing or not valid JSON. A profile without a package section
    /// still yields a record, with an empty package id, no layout, and only the paths and settings
    /// found elsewhere in the root.
    /// </summary>
    public static RetiredServerProfileRecord Read(PeldedexPaths paths, Guid profileId, string displayName)
    {
        ArgumentNullException.ThrowIfNull(paths);
        using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(paths.GetProfilePath(profileId)));
        JsonElement root = document.RootElement;
        JsonElement? package = Property(root, "package");
        string packageId = Text(package, "packageId") ?? string.Empty;
        RetiredPackageLayout? layout = RetiredPackageLayouts.Find(packageId);
        // The "D" format gives the hyphenated 36-character form that replaces {profile-id} in
        // every path template.
        string profileText = profileId.ToString("D");

        List<string> saveRoots = [];
        AddRelative(saveRoots, Text(Property(package, "satelliteTransferSafety"), "saveDataRelativePath"), profileText);
        // Layout save roots are only a fallback: they apply when the profile names no save path of
        // its own or when that path fails normalization.
        if (saveRoots.Count == 0)
        {
            foreach (string? path in layout?.SaveRoots ?? Array.Empty<string>())
            {
                AddRelative(saveRoots, path, profileText);
            }
        }

        // For a set-aside profile, a non-empty stored location list replaces everything gathered
        // above, and its entries are taken as stored, without the normalization or de-duplication
        // in AddRelative.
        if (SetAsideServerProfiles.Contains(paths, profileId))
        {
            IReadOnlyList<string>? locations = ServerSaveAccessStore.Read(paths, profileId);
            if (locations is { Count: > 0 })
            {
                saveRoots = [.. locations];
            }
        }

        List<string> settingsFiles = [];
        foreach (string? path in layout?.SettingsFiles ?? Array.Empty<string>())
        {
            AddRelative(settingsFiles, path, profileText);
        }

        List<string> executables = [];
        // Executables are ordered with the launch executable first, then firewall entries, then
        // layout defaults, each skipped if already present ignoring case.
        AddRelative(executables, Text(Property(root, "launch"), "executableRelativePath"), profileText);
        JsonElement? requirements = Property(package, "firewallRequirements");
        if (requirements is { ValueKind: JsonValueKind.Array } values)
        {
            foreach (JsonElement value in values.EnumerateArray())
            {
                AddRelative(executables, Text(value, "executableRelativePath"), profileText);
            }
        }

        foreach (string? path in layout?.Executables ?? Array.Empty<string>())
        {
            AddRelative(executables, path, profileText);
        }

        List<RetiredServerSetting> settings = [];
        JsonElement? gameSettings = Property(root, "gameSettings");
        if (gameSettings is { ValueKind: JsonValueKind.Object } fields)
        {
            // Ordinal sorting by name keeps the settings order independent of JSON key order.
            // Non-string values keep their raw JSON text, so the number 8211 becomes "8211" and
            // true becomes "true".
            foreach (JsonProperty field in fields.EnumerateObject().OrderBy(item => item.Name, StringComparer.Ordinal))
            {
                string value = field.Value.ValueKind == JsonValueKind.String
                    ? field.Value.GetString() ?? string.Empty
                    : field.Value.GetRawText();
                settings.Add(Setting(field.Name, value, layout));
            }
        }

        JsonElement? ports = Property(Property(root, "network"), "ports");
        if (ports is { ValueKind: JsonValueKind.Object } endpoints)
        {
            foreach (JsonProperty endpoint in endpoints.EnumerateObject().OrderBy(item => item.Name, StringComparer.Ordinal))
            {
                // A port named game becomes the id game-port. It is added only when gameSettings
                // did not already supply a setting with that id, ignoring case.
                string id = endpoint.Name + "-port";
                if (!settings.Any(setting => string.Equals(setting.Id, id, StringComparison.OrdinalIgnoreCase)))
                {
                    settings.Add(Setting(id, endpoint.Value.GetRawText(), layout));
                }
            }
        }

        return new RetiredServerProfileRecord(profileId, displayName, packageId, saveRoots, settingsFiles, executables, settings);
    }

    public IReadOnlyList<RetiredServerSetting> ForDisplay()
    {
        // The with-copy leaves the stored record holding the secret value while callers receive
        // null in its place.
        return Settings.Select(setting => setting.IsSecret ? setting with { Value = null } : setting).ToArray();
    }

    public static string ReadableLabel(string id)
    {
        string text = id.Replace('_', ' ').Replace('-', ' ').Trim();
        // Example: "max_players" becomes "max players", then "Max players". An id made only of
        // separators and spaces trims to empty and is returned unchanged.
        return text.Length == 0 ? id : char.ToUpper(text[0], CultureInfo.InvariantCulture) + text[1..];
    }

    private static RetiredServerSetting Setting(string id, string value, RetiredPackageLayout? layout)
    {
        // Any id containing "password" in any case counts as secret. The final constructor
        // argument records whether the value is non-empty.
        bool secret = id.Contains("password", StringComparison.OrdinalIgnoreCase);
        string label = layout?.Labels.GetValueOrDefault(id) ?? ReadableLabel(id);
        return new RetiredServerSetting(id, label, value, secret, value.Length > 0);
    }

    private static void AddRelative(List<string> target, string? path, string profileId)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // The profile id is substituted before normalizing. Paths that PathSafety rejects are
        // dropped silently, and the duplicate check compares normalized forms ignoring case.
        if (PathSafety.TryNormalizeRelativePath(path.Replace("{profile-id}", profileId, StringComparison.Ordinal),
                out string normalized, out _) && !target.Contains(normalized, StringComparer.OrdinalIgnoreCase))
        {
            target.Add(normalized);
        }
    }

    private static JsonElement? Property(JsonElement? element, string name)
    {
        // A nullable input lets calls chain, as in Property(Property(root, "network"), "ports"); a
        // missing or non-object parent yields null instead of throwing. The first key matching
        // case-insensitively wins.
        if (element is not { ValueKind: JsonValueKind.Object } value)
        {
            return null;
        }

        foreach (JsonProperty property in value.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value;
            }
        }

        return null;
    }

    private static string? Text(JsonElement? element, string name)
    {
        JsonElement? value = Property(element, name);
        // Returns null for a missing key or a non-string value, such as a number where a path was
        // expected.
        return value is { ValueKind: JsonValueKind.String } text ? text.GetString() : null;
    }
}

public sealed record RetiredPackageLayout(string PackageId, IReadOnlyList<string> SaveRoots,
    IReadOnlyList<string> SettingsFiles, IReadOnlyList<string> Executables, IReadOnlyDictionary<string, string> Labels);
