/*
 * Validates that a profile is exactly the built-in WindRose package for its own settings. After
 * general validation and a check of the package id, the game-settings strings are parsed with
 * fallbacks. WindRoseProfileFactory rebuilds an expected profile from them. Both profiles are then
 * serialized to JSON and compared deeply, and any difference throws InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Packages;
using Peldedex.Core.Serialization;

namespace Peldedex.Service;

internal static class TrustedWindRoseProfile
{
    public static void Validate(ServerProfile profile)
    {
        ServerProfileValidator.ValidateAndThrow(profile);
        if (!string.Equals(profile.Package.PackageId, "windrose",
            StringComparison.Ordinal))
            throw new InvalidDataException("The profile is not the built-in WindRose package.");

        // A missing or unparseable value counts as false.
        var useDirect = bool.TryParse(
            profile.GameSettings.GetValueOrDefault("use-direct-connection"), out var direct)
            && direct;
        // NumberStyles.None accepts only plain digits, so " 7777", "+7777" or an overflowing value
        // fall back to 7777.
        var configuredPort = int.TryParse(
            profile.GameSettings.GetValueOrDefault("direct-connection-port"),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var parsedPort)
            ? parsedPort
            : 7777;
        var configuredMaxPlayers = int.TryParse(
            profile.GameSettings.GetValueOrDefault("max-players"),
            NumberStyles.None,
            CultureInfo.InvariantCulture,
            out var parsedCapacity)
            ? parsedCapacity
            : 10;
        var expected = WindRoseProfileFactory.Create(
            "WindRose",
            profile.Id,
            useDirect,
            configuredPort,
            profile.GameSettings.GetValueOrDefault("server-name", "WindRose"),
            profile.GameSettings.GetValueOrDefault("password", string.Empty),
            configuredMaxPlayers,
            profile.AllowPublicFirewallProfile);
        // Comparing the serialized forms covers every serialized property, so any changed or extra
        // setting makes the check fail.
        var actual = JsonSerializer.SerializeToElement(profile, PeldedexJson.Options);
        var official = JsonSerializer.SerializeToElement(expected, PeldedexJson.Options);
        if (!JsonElement.DeepEquals(actual, official))
        {
            throw new InvalidDataException(
                "The profile does not match Peldedex's trusted WindRose package definition.");
        }
    }
}
