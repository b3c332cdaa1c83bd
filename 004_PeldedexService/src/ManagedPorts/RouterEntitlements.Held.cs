using Peldedex.Core.Licensing;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

internal sealed partial class RouterEntitlements
{
    /// <summary>
    /// The listing's package as this PC keeps it, never fetched: the parsed copy, else the kept
    /// file when it still matches its listing; null when neither is here.
    /// </summary>
    public RouterPackage? Held(RouterPackageListing listing)
    {
        ArgumentNullException.ThrowIfNull(listing);
        lock (parsed)
        {
            if (parsed.TryGetValue(listing.Sha256, out var cached))
            {
                return cached;
            }
        }

        try
        {
            var package = RouterPackageCodec.ParseListed(listing, DownloadMarkTrailer.Strip(File.ReadAllBytes(PathOf(listing))));
            lock (parsed)
            {
                parsed[listing.Sha256] = package;
            }

            return package;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return null;
        }
    }
}
