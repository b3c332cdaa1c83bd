using Peldedex.Core.Ipc;

namespace Peldedex.Web;

internal static partial class WebApiPresentation
{
    /// <summary>
    /// Success is always true, so the dashboard can recognise a response from this service.
    /// </summary>
    internal static WebHealthResponse CreateHealth(PingResult ping, string version, int webPort,
        string computerName) =>
        new(
            Success: true,
            Version: version,
            ServiceVersion: ping.ServiceVersion,
            WebPort: webPort,
            ComputerName: computerName);
}
