namespace Peldedex.Core.Networking;

/// <summary>
/// Fixed Peldedex-owned Web Control binding and firewall identity. Application
/// code does not parse or override these values.
/// </summary>
public static class LocalWebControl
{
    public const int Port = 8080;
    /// <summary>
    /// Both URLs repeat 8080 as literal text, so changing Port alone leaves them stale.
    /// </summary>
    public const string AnyAddressUrl = "http://0.0.0.0:8080";
    public const string LoopbackAddressUrl = "http://127.0.0.1:8080";
    public const string ExecutableRelativePath = "App/Web/Peldedex.Web.exe";
    public const string FirewallRuleName = "Peldedex:web-control-tcp";
}
