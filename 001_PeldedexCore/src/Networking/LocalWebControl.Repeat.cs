/*
 * Fixed web control settings: port 8080, the executable's relative path and the firewall rule
 * name.
 */
namespace Peldedex.Core.Networking;

public static class LocalWebControl
{
    public const int Port = 8080;
    public const string ExecutableRelativePath = "App/Web/Peldedex.Web.exe";
    public const string FirewallRuleName = "Peldedex:web-control-tcp";
}
