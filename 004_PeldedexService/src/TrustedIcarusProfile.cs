/*
 * Reads the editable Icarus settings from a server profile and accepts them only if the profile is
 * exactly what the factory would build from them. The profile is validated first. The values are
 * then pulled from the launch arguments, the network ports and the game settings, and passed back
 * through IcarusProfileFactory.Create. TrustedProfileEquality then compares the rebuilt profile
 * with the original, and the settings are returned only if the two match.
 */
using System.IO;
using System.Globalization;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;

namespace Peldedex.Service;

internal sealed record IcarusEditableSettings(
    string ServerName,
    string JoinPassword,
    string AdminPassword,
    int MaxPlayers,
    int GamePort,
    int QueryPort,
    bool StayOnLoadedMap);

internal static class TrustedIcarusProfile
{
    public static IcarusEditableSettings ValidateAndRead(ServerProfile profile)
    {
        ServerProfileValidator.ValidateAndThrow(profile);
        // Single throws if there is no literal "-SteamServerName=" argument or if there is more
        // than one; the name is the text after the prefix, so "-SteamServerName=Camp" gives
        // "Camp".
        string serverName = profile.Launch.Arguments.Single(a =>
            a.Kind == LaunchArgumentKind.Literal && a.Value.StartsWith("-SteamServerName=", StringComparison.Ordinal)).Value
            ["-SteamServerName=".Length..];
        int gamePort = profile.Network.GetRequiredPort("game");
        int queryPort = profile.Network.GetRequiredPort("query");
        string joinPassword = profile.GameSettings.GetValueOrDefault("password", string.Empty);
        string adminPassword = profile.GameSettings.GetValueOrDefault("admin-password", string.Empty);
        const int defaultMaxPlayers = 8;
        // Only an exact decimal string may override the fixed 8-slot default. Do not accept
        // locale-, sign- or whitespace-dependent text.
        int maxPlayers = int.TryParse(
            profile.GameSettings.GetValueOrDefault("max-players"),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out int explicitMaxPlayers)
            ? explicitMaxPlayers
            : defaultMaxPlayers;
        // A missing or unparsable value yields false; bool.TryParse ignores case, so "True" and
        // "true" both count as true.
        bool stayOnLoadedMap = bool.TryParse(profile.GameSettings.GetValueOrDefault("stay-on-loaded-map"), out bool stayOnLoaded)
            && stayOnLoaded;
        // Because the profile is rebuilt from only the extracted values, any extra argument,
        // setting or altered field in the original makes the equality check fail.
        ServerProfile expected = IcarusProfileFactory.Create(
            serverName,
            gamePort,
            queryPort,
            joinPassword,
            adminPassword,
            maxPlayers,
            profile.Id,
            profile.AllowPublicFirewallProfile,
            stayOnLoadedMap);
        TrustedProfileEquality.Ensure(profile, expected, "Icarus");
        return new IcarusEditableSettings(
            serverName,
            joinPassword,
            adminPassword,
            maxPlayers,
            gamePort,
            queryPort,
            stayOnLoadedMap);
    }
}

internal static class TrustedProfileEquality
{
    public static void Ensure(ServerProfile actual, ServerProfile expected, string package)
    {
        // Both profiles are serialized with the same options and compared as JSON trees, so every
        // serialized property takes part in the comparison.
        System.Text.Json.JsonElement actualJson = System.Text.Json.JsonSerializer.SerializeToElement(
            actual,
            Peldedex.Core.Serialization.PeldedexJson.Options);
        System.Text.Json.JsonElement expectedJson = System.Text.Json.JsonSerializer.SerializeToElement(
            expected,
            Peldedex.Core.Serialization.PeldedexJson.Options);
        if (!System.Text.Json.JsonElement.DeepEquals(actualJson, expectedJson))
        {
            throw new InvalidDataException("The profile does not match Peldedex's trusted " + package + " package definition.");
        }
    }
}
