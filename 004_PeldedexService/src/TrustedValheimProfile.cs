/*
 * Reads the editable Valheim settings out of a server profile, accepting only profiles that match
 * what the factory would build. After general validation, the literal values that follow the name,
 * world and password flags are read, along with the "game" port and whether a literal "-crossplay"
 * argument appears. These values are fed back into ValheimProfileFactory, and the rebuilt profile
 * is checked against the stored one before the settings are returned.
 */
using System.IO;
using System.Linq;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;

namespace Peldedex.Service;

internal static class TrustedValheimProfile
{
    public static ValheimEditableSettings ValidateAndRead(ServerProfile profile)
    {
        ServerProfileValidator.ValidateAndThrow(profile);
        // Each lookup throws InvalidDataException when its flag has no literal value after it.
        var name = LiteralFollowing(profile, "-name");
        var worldName = LiteralFollowing(profile, "-world");
        var password = LiteralFollowing(profile, "-password");
        var port = profile.Network.GetRequiredPort("game");
        var crossplay = profile.Launch.Arguments.Any(a =>
            a.Kind == LaunchArgumentKind.Literal
            && a.Value == "-crossplay");
        var expected = ValheimProfileFactory.Create(
            name,
            worldName,
            password,
            port,
            crossplay,
            profile.Id,
            profile.AllowPublicFirewallProfile);
        // The stored profile is compared with the profile rebuilt from its own extracted values.
        TrustedProfileEquality.Ensure(profile, expected, "Valheim");
        return new ValheimEditableSettings(
            name, worldName, password, port, crossplay);
    }

    private static string LiteralFollowing(ServerProfile profile, string name)
    {
        // The loop stops one short of the end, so index + 1 always exists; a flag in the last
        // position is never matched. For example, with ["-name", "A"] only index 0 is checked and
        // "A" is returned.
        for (var index = 0; index < profile.Launch.Arguments.Count - 1; index++)
        {
            var argument = profile.Launch.Arguments[index];
            if (argument is not null
                && argument.Kind == LaunchArgumentKind.Literal
                && argument.Value == name)
            {
                var value = profile.Launch.Arguments[index + 1];
                if (value is not null && value.Kind == LaunchArgumentKind.Literal)
                    return value.Value;
            }
        }
        throw new InvalidDataException(
            $"Trusted Valheim profile is missing {name}.");
    }
}
