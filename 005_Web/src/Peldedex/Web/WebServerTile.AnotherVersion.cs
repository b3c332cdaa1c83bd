/*
 * Immutable record that bundles a server's profile, status, telemetry, installation, management,
 * firewall, update and capability data into one tile. ArtworkPngBase64 is set through an object
 * initializer, and System.Text.Json leaves it out of the output when it is null.
 */
using System.Text.Json.Serialization;
using Peldedex.Core.Ipc;
using Peldedex.Core.Packages;

namespace Peldedex.Web;

/// <summary>
/// SavePresentation defaults to null, so callers may leave it out.
/// </summary>
internal sealed record WebServerTile(
    WebServerProfile Profile,
    WebServerStatus Status,
    WebServerTelemetry Telemetry,
    WebServerInstallation Installation,
    WebServerManagement Management,
    ServerFirewallStatusResult Firewall,
    bool FirewallStatusRequested,
    string FirewallError,
    WebPackageUpdate PackageUpdate,
    GamePackageCapabilities Capabilities,
    SaveProviderPresentation SavePresentation = null)
{
    /// <summary>Embedded PNG artwork encoded as Base64 (if the package ships one).</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string ArtworkPngBase64 { get; init; }
}
