using Peldedex.Core.Paths;

namespace Peldedex.Service.Licensing;

/// <summary>
/// Where this installation keeps its signed licence, the licence server's last signed refusal and
/// the latest time the licence clock has seen.
/// </summary>
public static class LicenceFiles
{
    public static string LicencePath(PeldedexPaths paths) => Path.Combine(paths.ConfigDirectory, "licence.json");

    public static string RefusalPath(PeldedexPaths paths) => Path.Combine(paths.ConfigDirectory, "licence-refusal.json");

    public static string ClockPath(PeldedexPaths paths) => Path.Combine(paths.DataDirectory, "licence-clock.json");
}
