using System.IO;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Serialization;

namespace Peldedex.Service.GameAdapters;

internal static class TrustedProfileEquality
{
    // Re-serialize both sides rather than comparing files: on-disk profiles
    // must keep round-tripping regardless of property order or whitespace.
    public static void Ensure(ServerProfile actual, ServerProfile expected, string package)
    {
        // Every property written with PeldedexJson.Options takes part in this comparison, and any
        // difference throws instead of returning false.
        if (!JsonElement.DeepEquals(
                JsonSerializer.SerializeToElement(actual, PeldedexJson.Options),
                JsonSerializer.SerializeToElement(expected, PeldedexJson.Options)))
        {
            throw new InvalidDataException(
                $"The profile does not match Peldedex's trusted {package} package definition.");
        }
    }
}
