/*
 * Builds a service client for the portable root found from the application's base directory, or
 * for a given root, tagged with this assembly's version.
 */
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;

namespace Peldedex.Desktop;

internal static class DesktopServiceClients
{
    internal static PeldedexServiceClient Create()
    {
        return Create(PeldedexPaths.Discover(AppContext.BaseDirectory).RootDirectory);
    }

    internal static PeldedexServiceClient Create(string portableRoot)
    {
        return new PeldedexServiceClient(
            portableRoot,
            ServicePipeServerIdentity.Verify,
            GetDesktopVersion());
    }

    private static string GetDesktopVersion()
    {
        return typeof(DesktopServiceClients).Assembly.GetName().Version?.ToString(3) ?? "unknown";
    }
}
