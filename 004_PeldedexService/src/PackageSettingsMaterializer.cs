/*
 * Writes a ServerProfile's game settings into each game's own config file under the root
 * directory, and for WindRose can also read that file back into a profile. MaterializeAsync sends
 * schema-v2 profiles to the v2 writer, which exists only when a runtime profile resolver was
 * supplied. Other profiles go to the WindRose or Icarus writer by trusted-profile check, and any
 * other profile is left alone. WindRose's JSON is validated as a complete generated document, only
 * six user fields are overwritten, and AtomicJsonStore writes it. Icarus's INI lines are edited in
 * place, or built from defaults, and then swapped in through a temporary file.
 */
using Peldedex.Core.Paths;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;
using Peldedex.Core.Configuration;
using Peldedex.Core.Persistence;
using Peldedex.Core.Packages;

namespace Peldedex.Service;

internal class PackageSettingsMaterializer
{
    /// <summary>
    /// A 1 MiB cap shared by hydration and materialization; a zero-length file is rejected as well.
    /// </summary>
    private const int MaximumWindRoseSettingsBytes = 1048576;
    private readonly PeldedexPaths paths;
    private readonly AtomicJsonStore _json;
    /// <summary>
    /// Null when no resolver was given, so schema-v2 and console-preparation calls throw
    /// InvalidOperationException rather than falling back to the legacy writers.
    /// </summary>
    private readonly GameAdapterV2SettingsDocumentWriter? _packageV2Writer;

    public PackageSettingsMaterializer(PeldedexPaths paths, GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null)
    {
        this.paths = paths;
        _json = new AtomicJsonStore();
        _packageV2Writer = runtimeProfileResolver is null ? null : new GameAdapterV2SettingsDocumentWriter(this.paths, runtimeProfileResolver);
    }

    // The Host supplies both the pre-mutation stopped-owner proof and selects
    // exactly one target-prepared preset. The service-local signed-catalog/
    // bundled-recipe writer never reaches the preparation profile.
    internal Task MaterializeForConsoleOwnerPreparationAsync(ConsoleOwnerGameOwnerLifetime.InitialAdmission exactInitial, ServerProfile profile, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(exactInitial);
        // The schema is checked before the writer, so a v1 profile gets InvalidDataException even
        // when the writer is missing.
        if (profile.SchemaVersion != 2)
            throw new InvalidDataException("Actual console preparation requires a signed schema-v2 profile.");
        return (_packageV2Writer ?? throw new InvalidOperationException("Console preparation requires the reverified runtime adapter resolver."))
            .MaterializeForConsoleOwnerPreparationAsync(exactInitial, profile, cancellationToken);
    }

    // The service alone can parse WindRose's private native file.
    internal async Task<ServerProfile> HydrateLegacyWindRoseProfileAsync(ServerProfile upgradedProfile, CancellationToken cancellationToken)
    {
        if (!TrustedServerProfile.IsWindRose(upgradedProfile))
            throw new ArgumentException("Only a trusted WindRose profile can be hydrated.", nameof(upgradedProfile));
        // The same fixed path as in MaterializeWindRoseAsync, so both must change together.
        var path = paths.ResolveRootRelative("Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/ServerDescription.json");
        // The reparse-point check runs before the existence check, so a link along the path is
        // refused rather than followed.
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, path);
        // When the file is missing there is nothing to hydrate, and the profile is returned as
        // given.
        if (!File.Exists(path))
            return upgradedProfile;
        var file = new FileInfo(path);
        // Example: 0 bytes or 1048577 bytes both fail, while 1048576 bytes passes.
        if (file.Length is <= 0 or > MaximumWindRoseSettingsBytes)
            throw new InvalidDataException("WindRose ServerDescription.json is outside its safe size bound.");
        try
        {
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Only the persistent object is needed here; the full native validation used before
            // writing is not applied on read.
            var root = await JsonNode.ParseAsync(stream, new JsonNodeOptions(), new() { MaxDepth = 32 }, cancellationToken).ConfigureAwait(false)
                as JsonObject ?? throw new InvalidDataException("WindRose ServerDescription.json must contain a JSON object.");
            var persistent = root["ServerDescription_Persistent"] as JsonObject
                ?? throw new InvalidDataException("WindRose ServerDescription.json has no ServerDescription_Persistent object.");
            var settings = upgradedProfile.GameSettings;
            // Each field prefers the native value and falls back to the profile setting when the
            // key is absent or JSON null, since ?. then yields null. A value of the wrong JSON
            // type makes GetValue throw, and the catch below wraps that.
            var serverName = persistent["ServerName"]?.GetValue<string>() ?? settings.GetValueOrDefault("server-name", "WindRose");
            var password = persistent["Password"]?.GetValue<string>() ?? settings.GetValueOrDefault("password", string.Empty);
            var maximumPlayers = persistent["MaxPlayerCount"]?.GetValue<int>() ?? Parse(upgradedProfile, "max-players", 10);
            var directConnection = persistent["UseDirectConnection"]?.GetValue<bool>() ?? ParseBoolean(upgradedProfile, "use-direct-connection");
            var directPort = persistent["DirectConnectionServerPort"]?.GetValue<int>() ?? Parse(upgradedProfile, "direct-connection-port", 7777);
            // Only Id and AllowPublicFirewallProfile come from upgradedProfile directly;
            // everything else passed in is the five resolved values.
            return WindRoseProfileFactory.Create("WindRose", upgradedProfile.Id, directConnection,
                directPort, serverName, password, maximumPlayers,
                upgradedProfile.AllowPublicFirewallProfile);
        }
        catch (Exception exception) when (exception is not OperationCanceledException and not InvalidDataException)
        {
            // Cancellation and existing InvalidDataException pass through untouched; any other
            // failure, such as an IO error or a type mismatch, becomes InvalidDataException with
            // the cause kept.
            throw new InvalidDataException("WindRose ServerDescription.json contains invalid editable settings.", exception);
        }
    }

    public virtual async Task MaterializeAsync(ServerProfile profile, CancellationToken cancellationToken)
    {
        // The v2 branch is taken first, so a v2 WindRose or Icarus profile never reaches the
        // legacy writers.
        if (profile.SchemaVersion == 2)
        {
            // Only a signed schema-v2 authority can reach this materializer.
            // Absent a typed, verified GameManifest this fails closed below;
            // v1 compatibility cannot hide as a schema-v2 launch profile.
            await (_packageV2Writer
                ?? throw new InvalidOperationException("Schema-v2 settings require the reverified runtime adapter resolver."))
                .MaterializeAsync(profile, cancellationToken).ConfigureAwait(false);
            return;
        }
        if (TrustedServerProfile.IsWindRose(profile))
            await MaterializeWindRoseAsync(profile, cancellationToken).ConfigureAwait(false);
        else if (TrustedServerProfile.IsIcarus(profile))
            await MaterializeIcarusAsync(profile, cancellationToken).ConfigureAwait(false);
    }

    private async Task MaterializeWindRoseAsync(ServerProfile profile, CancellationToken cancellationToken)
    {
        var path = paths.ResolveRootRelative("Runtime/SteamCMD/steamapps/common/Windrose Dedicated Server/R5/ServerDescription.json");
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, path);
        // Unlike Icarus, nothing is created when the file is absent, because the native document
        // must already hold WindRose's generated identity.
        if (!File.Exists(path)) return;
        var metadata = new FileInfo(path);
        if (metadata.Length is <= 0 or > MaximumWindRoseSettingsBytes)
            throw new InvalidDataException("WindRose ServerDescription.json is outside its safe size bound.");
        JsonObject root;
        try
        {
            // The native document also contains the game-authoritative WorldList and
            // DefaultWorld bindings. Mutate only the explicitly named supported fields
            // so bootstrap preserves generated identity and selected-world state.
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 4096, useAsync: true);
            root = await JsonNode.ParseAsync(stream, new JsonNodeOptions(), new() { MaxDepth = 32 }, cancellationToken).ConfigureAwait(false)
                as JsonObject ?? throw new InvalidDataException("WindRose ServerDescription.json must contain a JSON object.");
        }
        catch (JsonException exception)
        {
            // Only parse errors are translated here; IO errors propagate as they are, unlike on
            // the hydrate path.
            throw new InvalidDataException("WindRose ServerDescription.json is not valid JSON.", exception);
        }
        // Validation happens before any field is assigned, so an incomplete document is never
        // rewritten.
        var persistent = ValidateNativeWindRoseDocument(root);
        var password = profile.GameSettings.GetValueOrDefault("password", string.Empty);
        // WindRose 0.8.5 consumes these keys from
        // ServerDescription_Persistent during host startup. Writing
        // only the outer file leaves the process unable to apply the
        // stored server name/password/max player count.
        persistent["ServerName"] = profile.GameSettings.GetValueOrDefault("server-name", "WindRose");
        persistent["Password"] = password;
        // Derived from the stored password, so an empty password gives false and "abc" gives true.
        persistent["IsPasswordProtected"] = password.Length != 0;
        // Example: "12" gives 12, but a missing key or "-5" gives 10, because NumberStyles.None
        // rejects a sign.
        persistent["MaxPlayerCount"] = Parse(profile, "max-players", 10);
        persistent["UseDirectConnection"] = ParseBoolean(profile, "use-direct-connection");
        persistent["DirectConnectionServerPort"] = Parse(profile, "direct-connection-port", 7777);
        // The whole root is written back, so WorldList, DefaultWorld and the identity fields pass
        // through unchanged.
        await _json.WriteAsync(path, root, cancellationToken).ConfigureAwait(false);
    }

    // WindRose generates DeploymentId, the persistent server identity,
    // InviteCode, and the world identities on first native startup. Peldedex may
    // own only the user-setting values in that complete document and must never
    // synthesize identity or a default WorldList.
    internal static JsonObject ValidateNativeWindRoseDocument(JsonObject root)
    {
        ArgumentNullException.ThrowIfNull(root);
        // Version must be a JSON value readable as an int and equal to 1.
        if (!TryGetValue<int>(root, "Version", out var version) || version != 1)
            throw IncompleteWindRoseDocument("Version must be the integer 1");
        if (!TryGetValue<string>(root, "DeploymentId", out var deploymentId) || !IsBoundedNativeText(deploymentId, 128))
            throw IncompleteWindRoseDocument("DeploymentId is missing or invalid");
        if (root["ServerDescription_Persistent"] is not JsonObject persistent)
            throw IncompleteWindRoseDocument("ServerDescription_Persistent is missing or is not an object");

        RequireGeneratedHexIdentifier(persistent, "PersistentServerId");
        RequireGeneratedHexIdentifier(persistent, "WorldIslandId");
        // InviteCode must be 6 to 64 ASCII letters or digits; "AB12CD" passes, while "AB-12C"
        // fails at the hyphen.
        if (!TryGetValue<string>(persistent, "InviteCode", out var inviteCode) || inviteCode.Length is < 6 or > 64
            || !inviteCode.All(static character => character is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9'))
            throw IncompleteWindRoseDocument("InviteCode is missing or invalid");
        // These six are checked for presence and type only, which matches the kinds of value the
        // writer assigns to them.
        RequireValue<bool>(persistent, "IsPasswordProtected");
        RequireValue<string>(persistent, "Password");
        RequireValue<string>(persistent, "ServerName");
        RequireValue<int>(persistent, "MaxPlayerCount");
        RequireValue<bool>(persistent, "UseDirectConnection");
        RequireValue<int>(persistent, "DirectConnectionServerPort");
        return persistent;
    }

    private static void RequireGeneratedHexIdentifier(JsonObject persistent, string propertyName)
    {
        // Requires exactly 32 hex digits in either case, because Uri.IsHexDigit accepts both.
        if (!TryGetValue<string>(persistent, propertyName, out var value) || value.Length != 32 || !value.All(Uri.IsHexDigit))
            throw IncompleteWindRoseDocument(propertyName + " is missing or invalid");
    }

    private static void RequireValue<T>(JsonObject parent, string propertyName)
    {
        if (!TryGetValue<T>(parent, propertyName, out _))
            throw IncompleteWindRoseDocument(propertyName + " is missing or has the wrong JSON type");
    }

    private static bool TryGetValue<T>(JsonObject parent, string propertyName, out T value)
    {
        // An explicit JSON null reads as a null node, not a JsonValue, so it fails here; the null
        // test on typed covers reference types such as string.
        if (parent[propertyName] is JsonValue jsonValue
            && jsonValue.TryGetValue<T>(out var typed)
            && typed is not null)
        {
            value = typed;
            return true;
        }
        // Callers read value only when the method returns true.
        value = default!;
        return false;
    }

    private static bool IsBoundedNativeText(string value, int maximumLength)
        => !string.IsNullOrWhiteSpace(value) && value.Length <= maximumLength && !value.Any(char.IsControl);

    private static InvalidDataException IncompleteWindRoseDocument(string detail)
        => new("WindRose ServerDescription.json is not a complete native Version 1 document (" + detail + "). "
            + "Peldedex left it unchanged; WindRose must generate its server identity and first world before settings can be applied.");

    private async Task MaterializeIcarusAsync(ServerProfile profile, CancellationToken cancellationToken)
    {
        var path = paths.ResolveRootRelative("Runtime/SteamCMD/steamapps/common/Icarus Dedicated Server/Icarus/Saved/Config/WindowsServer/ServerSettings.ini");
        // The parent directory is created so that the temporary write below can succeed when the
        // game has not yet produced its config.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        FirewallCommand.EnsureNoReparsePointTraversal(paths.RootDirectory, path);
        // When the file is absent, one section header plus default lines are the starting point,
        // and the keys set below replace or extend them.
        var lines = File.Exists(path)
            ? (await File.ReadAllLinesAsync(path, cancellationToken).ConfigureAwait(false)).ToList()
            : ["[/Script/Icarus.DedicatedServerSettings]",
                "ShutdownIfNotJoinedFor=-1.000000", "ShutdownIfEmptyFor=10",
                "GameSaveFrequency=5", "SaveGameOnExit=True", "ResumeProspect=False"];
        Set(lines, "SessionName", profile.GameSettings.GetValueOrDefault("server-name", "Icarus"));
        Set(lines, "JoinPassword", profile.GameSettings.GetValueOrDefault("password", string.Empty));
        Set(lines, "AdminPassword", profile.GameSettings.GetValueOrDefault("admin-password", string.Empty));
        Set(lines, "MaxPlayers", Parse(profile, "max-players", 8).ToString(CultureInfo.InvariantCulture));
        var stayOnMap = ParseBoolean(profile, "stay-on-loaded-map");
        Set(lines, "ResumeProspect", stayOnMap ? "True" : "False");
        // When staying on the map, any existing LastProspectName is kept so the game can resume
        // it.
        if (!stayOnMap) Set(lines, "LastProspectName", string.Empty);
        // With stayOnMap true, both shutdown timers become -1.000000; with it false, both become
        // 10.
        Set(lines, "ShutdownIfNotJoinedFor", stayOnMap ? "-1.000000" : "10");
        Set(lines, "ShutdownIfEmptyFor", stayOnMap ? "-1.000000" : "10");
        Set(lines, "GameSaveFrequency", "5");
        Set(lines, "SaveGameOnExit", "True");
        // A unique temporary name in the same directory lets the move replace the target in one
        // step.
        var temporary = path + $".{Guid.NewGuid():N}.tmp";
        try
        {
            await File.WriteAllLinesAsync(temporary, lines, new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so this deletes it only
            // when the write or the move failed.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static int Parse(ServerProfile profile, string key, int fallback) =>
        int.TryParse(profile.GameSettings.GetValueOrDefault(key), NumberStyles.None, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    private static bool ParseBoolean(ServerProfile profile, string key) =>
        bool.TryParse(profile.GameSettings.GetValueOrDefault(key), out var value) && value;

    private static void Set(List<string> lines, string key, string value)
    {
        // Matches the case-insensitive prefix "key=" anywhere in the file regardless of section,
        // so "MaxPlayers" does not match "MaxPlayersCap=".
        var indexes = lines.Select((line, index) => (line, index))
            .Where(item => item.line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
            .Select(item => item.index).ToArray();
        // A key not found is appended at the end of the file, under whichever section comes last.
        if (indexes.Length == 0) lines.Add(key + "=" + value);
        else
        {
            lines[indexes[0]] = key + "=" + value;
            for (var remove = indexes.Length - 1; remove > 0; remove--) lines.RemoveAt(indexes[remove]);
        }
    }
}
