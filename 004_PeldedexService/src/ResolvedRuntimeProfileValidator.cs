/*
 * Validates a resolved server profile before runtime use. A schema-v2 profile must pass the
 * general validator and must carry a signed adapter identity, and every other schema version is
 * handed to TrustedServerProfile.Validate.
 */
using Peldedex.Core.Configuration;

namespace Peldedex.Service;

internal static class ResolvedRuntimeProfileValidator
{
    internal static void Validate(ServerProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        if (profile.SchemaVersion == 2)
        {
            ServerProfileValidator.ValidateAndThrow(profile);
            if (profile.AdapterPackageV2 is null)
            {
                throw new InvalidDataException("A resolved schema-v2 profile has no signed adapter identity.");
            }

            return;
        }

        TrustedServerProfile.Validate(profile);
    }
}
