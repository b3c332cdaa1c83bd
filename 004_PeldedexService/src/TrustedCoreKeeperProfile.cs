/*
 * Accepts a Core Keeper server profile only if it matches exactly what CoreKeeperProfileFactory
 * builds from the profile's own editable values. World name and player count come from launch
 * arguments, the port from the network section and the password from game settings. The rebuilt
 * profile and the given one are both serialized with PeldedexJson.Options and compared as JSON, so
 * any difference outside those values and the carried-over fields is rejected.
 * TryUpgradePriorManagedLogProfile recognises profiles whose only difference is the per-server log
 * path and replaces them with the current factory output.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Serialization;

namespace Peldedex.Service;

/// <summary>
/// The only values a Core Keeper profile may vary; everything else must match the factory output.
/// </summary>
internal sealed record CoreKeeperEditableSettings(
    string WorldName,
    int MaxPlayers,
    int Port,
    string Password);

internal static class TrustedCoreKeeperProfile
{
    public static CoreKeeperEditableSettings ValidateAndRead(ServerProfile profile)
    {
        ServerProfileValidator.ValidateAndThrow(profile);
        // Ordinal comparison, so the package id must match case exactly.
        if (!string.Equals(profile.Package.PackageId, "core-keeper", StringComparison.Ordinal))
        {
            throw new InvalidDataException("Only the built-in Core Keeper package is enabled in this test revision.");
        }

        CoreKeeperEditableSettings settings = ReadEditableSettings(profile);
        ServerProfile expected = CreateExpectedProfile(profile, settings);
        JsonElement actual = JsonSerializer.SerializeToElement(profile, PeldedexJson.Options);
        JsonElement expectedElement = JsonSerializer.SerializeToElement(expected, PeldedexJson.Options);
        // For example, an extra launch argument or a changed executable makes the trees differ
        // even when the four settings are valid.
        if (!JsonElement.DeepEquals(actual, expectedElement))
        {
            throw new InvalidDataException("The profile does not match Peldedex's trusted Core Keeper package definition.");
        }

        return settings;
    }

    public static bool TryUpgradePriorManagedLogProfile(ServerProfile profile, out ServerProfile upgraded)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Set before validation so the out value is the input on every false return.
        upgraded = profile;
        ServerProfileValidator.ValidateAndThrow(profile);
        if (!string.Equals(profile.Package.PackageId, "core-keeper", StringComparison.Ordinal))
        {
            return false;
        }

        CoreKeeperEditableSettings settings = ReadEditableSettings(profile);
        ServerProfile expected = CreateExpectedProfile(profile, settings);
        // Copies the arguments so the factory's expected profile is not changed.
        LaunchArgument[] arguments = [.. expected.Launch.Arguments];
        bool replaced = false;
        // Stops one short of the end so i + 1 stays in range; only the first -logfile is replaced.
        for (int i = 0; i < arguments.Length - 1; i++)
        {
            if (arguments[i].Kind == LaunchArgumentKind.Literal &&
                string.Equals(arguments[i].Value, "-logfile", StringComparison.Ordinal))
            {
                // For an Id of 1b4e28ba-2fa1-11d2-883f-0016d3cca427 this gives
                // Logs/Servers/1b4e28ba-2fa1-11d2-883f-0016d3cca427/CoreKeeperServer.log.
                arguments[i + 1] = LaunchArgument.RootRelativePath(
                    $"Logs/Servers/{profile.Id:D}/CoreKeeperServer.log");
                replaced = true;
                break;
            }
        }
        if (!replaced)
        {
            throw new InvalidOperationException("The built-in Core Keeper profile is missing '-logfile'.");
        }

        ServerProfile candidate = expected with
        {
            Launch = expected.Launch with { Arguments = arguments },
        };
        JsonElement actual = JsonSerializer.SerializeToElement(profile, PeldedexJson.Options);
        JsonElement candidateElement = JsonSerializer.SerializeToElement(candidate, PeldedexJson.Options);
        // The given profile must equal the older layout exactly; otherwise it is not upgraded.
        if (!JsonElement.DeepEquals(actual, candidateElement))
        {
            return false;
        }

        // The upgrade is the current factory output with the profile's editable values kept.
        upgraded = expected;
        return true;
    }

    private static CoreKeeperEditableSettings ReadEditableSettings(ServerProfile profile)
    {
        string worldName = GetLiteralFollowing(profile, "-worldname");
        // NumberStyles.None takes digits only, so "16" parses but "+16", " 16" and values past
        // int.MaxValue fail.
        if (!int.TryParse(
                GetLiteralFollowing(profile, "-maxplayers"),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out int maxPlayers))
        {
            throw new InvalidDataException("The Core Keeper maximum-player argument is invalid.");
        }

        int port = profile.Network.GetRequiredPort("game");
        // A missing password entry becomes an empty string.
        string password = profile.GameSettings.GetValueOrDefault("password", string.Empty);
        return new CoreKeeperEditableSettings(worldName, maxPlayers, port, password);
    }

    private static ServerProfile CreateExpectedProfile(
        ServerProfile profile,
        CoreKeeperEditableSettings settings)
    {
        // DisplayName, Id and AllowPublicFirewallProfile are copied from the profile, so they may
        // differ too.
        return CoreKeeperProfileFactory.Create(
            profile.DisplayName,
            settings.WorldName,
            settings.MaxPlayers,
            settings.Port,
            settings.Password,
            profile.Id,
            profile.AllowPublicFirewallProfile);
    }

    private static string GetLiteralFollowing(ServerProfile profile, string switchName)
    {
        // A switch in the last position has no value and is not matched; if the next argument is
        // not a literal, the search goes on.
        for (int i = 0; i < profile.Launch.Arguments.Count - 1; i++)
        {
            LaunchArgument current = profile.Launch.Arguments[i];
            LaunchArgument next = profile.Launch.Arguments[i + 1];
            if (current.Kind == LaunchArgumentKind.Literal &&
                string.Equals(current.Value, switchName, StringComparison.Ordinal) &&
                next.Kind == LaunchArgumentKind.Literal)
            {
                return next.Value;
            }
        }

        throw new InvalidDataException($"The Core Keeper profile is missing '{switchName}'.");
    }
}
