/*
 * Hands package settings materialization to a v2 settings writer, which exists only when a runtime
 * profile resolver is supplied; without one, both materialize calls throw
 * InvalidOperationException. A static validator separately checks that a parsed WindRose document
 * is a complete native Version 1 document and returns its ServerDescription_Persistent object. The
 * validator checks properties in a fixed order and throws InvalidDataException naming the first
 * property that fails.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Peldedex.Core.Configuration;
using Peldedex.Core.Paths;
using Peldedex.Core.Presentation;
using Peldedex.Service.ConsoleOwnerGame;

namespace Peldedex.Service.GameAdapters;

/// <summary>
/// Materializes package settings through the reverified v2 settings writer and
/// validates native WindRose documents before settings are applied.
/// </summary>
internal class PackageSettingsMaterializer(
    PeldedexPaths paths,
    GameAdapterRuntimeProfileResolver? runtimeProfileResolver = null)
{
    /// <summary>
    /// The writer is built once at construction; a missing resolver is not reported until a
    /// materialize method is called.
    /// </summary>
    private readonly GameAdapterV2SettingsDocumentWriter? _packageV2Writer =
        runtimeProfileResolver is null ? null : new(paths, runtimeProfileResolver);

    /// <summary>
    /// In this async method, a missing writer surfaces as a faulted task rather than a synchronous
    /// throw.
    /// </summary>
    public virtual async Task MaterializeAsync(ServerProfile profile, CancellationToken cancellationToken) =>
        await (_packageV2Writer
            ?? throw new InvalidOperationException(
                "Signed package settings require the reverified runtime adapter resolver."))
            .MaterializeAsync(profile, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Performs only the complete native v2 integrity and byte-exact preflight
    /// used by authoritative console-owner launch admission. Any exact package
    /// write remains in the primary orchestration write phase.
    /// </summary>
    internal Task MaterializeForConsoleOwnerPreparationAsync(
        ConsoleOwnerGameOwnerLifetime.InitialAdmission exactInitial,
        ServerProfile profile,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(exactInitial);
        // This method is not async, so both the null check and a missing writer throw directly to
        // the caller instead of being stored in the returned task.
        return (_packageV2Writer
            ?? throw new InvalidOperationException(
                "Console preparation requires the reverified runtime adapter resolver."))
            .MaterializeForConsoleOwnerPreparationAsync(
                exactInitial,
                profile,
                cancellationToken);
    }

    internal static JsonObject ValidateNativeWindRoseDocument(JsonObject root)
    {
        ArgumentNullException.ThrowIfNull(root);
        if (!TryGetValue(root, "Version", out int version) || version != 1)
        {
            throw IncompleteWindRoseDocument("Version must be the integer 1");
        }

        // DeploymentId must be non-blank text of at most 128 characters with no control
        // characters.
        if (!TryGetValue(root, "DeploymentId", out string? deployment)
            || !IsBoundedNativeText(deployment, 128))
        {
            throw IncompleteWindRoseDocument("DeploymentId is missing or invalid");
        }

        if (root["ServerDescription_Persistent"] is not JsonObject persistent)
        {
            throw IncompleteWindRoseDocument(
                "ServerDescription_Persistent is missing or is not an object");
        }

        // These values are part of WindRose's generated serverDescription.json.
        // A fabricated identity is not an owned world; Peldedex must let the game
        // bootstrap this native document.
        RequireGeneratedHexIdentifier(persistent, "PersistentServerId");
        // Each identifier must be exactly 32 hexadecimal digits in either case.
        RequireGeneratedHexIdentifier(persistent, "WorldIslandId");
        // InviteCode must be 6 to 64 ASCII letters or digits.
        if (!TryGetValue(persistent, "InviteCode", out string? inviteCode)
            || inviteCode.Length is < 6 or > 64
            || !inviteCode.All(character => character is
                (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9')))
        {
            throw IncompleteWindRoseDocument(
                "InviteCode is missing or invalid");
        }

        // The remaining fields are checked only for presence and JSON type, so an empty Password
        // or a MaxPlayerCount of 0 passes.
        RequireValue<bool>(persistent, "IsPasswordProtected");
        RequireValue<string>(persistent, "Password");
        RequireValue<string>(persistent, "ServerName");
        RequireValue<int>(persistent, "MaxPlayerCount");
        RequireValue<bool>(persistent, "UseDirectConnection");
        RequireValue<int>(persistent, "DirectConnectionServerPort");
        // The persistent sub-object is returned, not the root.
        return persistent;
    }

    private static void RequireGeneratedHexIdentifier(
        JsonObject persistent,
        string propertyName)
    {
        if (!TryGetValue(persistent, propertyName, out string? value)
            || value.Length != 32 || !value.All(Uri.IsHexDigit))
        {
            throw IncompleteWindRoseDocument(propertyName + " is missing or invalid");
        }
    }

    private static void RequireValue<T>(JsonObject parent, string propertyName)
    {
        if (!TryGetValue<T>(parent, propertyName, out _))
        {
            throw IncompleteWindRoseDocument(
                propertyName + " is missing or has the wrong JSON type");
        }
    }

    private static bool TryGetValue<T>(JsonObject parent, string propertyName, out T value)
    {
        // Succeeds only when the property is a JsonValue convertible to T. A missing property, an
        // object, an array or a JSON null all fail.
        if (parent[propertyName] is JsonValue candidate &&
            candidate.TryGetValue(out T? parsed) && parsed is not null)
        {
            value = parsed;
            return true;
        }

        value = default!;
        return false;
    }

    private static bool IsBoundedNativeText(string? value, int maximumLength) =>
        !string.IsNullOrWhiteSpace(value) &&
        value.Length <= maximumLength &&
        !value.Any(char.IsControl);

    /// <summary>
    /// Every validation failure uses this one message, with only the detail varying.
    /// </summary>
    private static InvalidDataException IncompleteWindRoseDocument(string detail) =>
        new(
            "WindRose ServerDescription.json is not a complete native Version 1 " +
            "document (" + detail + "). Peldedex left it unchanged; WindRose must " +
            "generate its server identity and first world before settings can be applied.");
}
