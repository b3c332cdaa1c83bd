using System.IO;
using Peldedex.Core.Configuration;

namespace Peldedex.Service.GameAdapters;

/// <summary>
/// Admits only a complete profile that carries a signed adapter identity.
/// </summary>
internal static class ResolvedRuntimeProfileValidator
{
    /// <summary>
    /// Throws InvalidDataException when AdapterPackageV2 is null, even if the common profile is
    /// otherwise valid.
    /// </summary>
    internal static void Validate(ServerProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Reject an incomplete common profile before checking its adapter identity.
        ServerProfileValidator.ValidateAndThrow(profile);
        if (profile.AdapterPackageV2 == null)
        {
            throw new InvalidDataException(
                "A resolved profile has no signed adapter identity.");
        }
    }
}
