/*
 * Checks that a profile given to a game's reviewed save provider belongs to that game and is in an
 * accepted form. The package id must match exactly. A schema-1 profile goes through that game's
 * legacy trusted reader, whose result is discarded. Any other schema must pass the general
 * validator and must also be schema 2 with an adapter package.
 */
using Peldedex.Core.Configuration;

namespace Peldedex.Service;

internal static class ReviewedGameProfileValidator
{
    internal static void ValidateValheim(ServerProfile profile)
        => Validate(profile, "valheim", static candidate => TrustedValheimProfile.ValidateAndRead(candidate));

    internal static void ValidateIcarus(ServerProfile profile)
        => Validate(profile, "icarus", static candidate => TrustedIcarusProfile.ValidateAndRead(candidate));

    private static void Validate(ServerProfile profile, string expectedPackageId, Action<ServerProfile> validateLegacy)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (!string.Equals(profile.Package.PackageId, expectedPackageId, StringComparison.Ordinal))
        {
            throw new InvalidDataException($"The reviewed save provider received a profile for '{profile.Package.PackageId}' instead of '{expectedPackageId}'.");
        }

        if (profile.SchemaVersion == 1)
        {
            validateLegacy(profile);
            return;
        }

        ServerProfileValidator.ValidateAndThrow(profile);
        if (profile.SchemaVersion != 2 || profile.AdapterPackageV2 is null)
        {
            throw new InvalidDataException("The reviewed save provider requires either a trusted built-in profile or a resolved signed adapter profile.");
        }
    }
}
