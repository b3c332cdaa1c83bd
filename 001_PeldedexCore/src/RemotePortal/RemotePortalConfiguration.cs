using System.Net;
using System.Net.Sockets;

namespace Peldedex.Core.RemotePortal;

/// <summary>
/// The Remote Portal link: whether the bridge runs, the portal's HTTPS address and the site ID
/// the portal knows this PC by. A fresh install is off with both values empty.
/// </summary>
public sealed record RemotePortalConfiguration
{
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public bool Enabled { get; init; }

    public string PortalUrl { get; init; } = string.Empty;

    public string SiteId { get; init; } = string.Empty;
}

public static class RemotePortalConfigurationValidator
{
    public const int MaximumSiteIdLength = 64;

    /// <summary>The portal's endpoints, relative to the portal address.</summary>
    public const string BridgePath = "api/bridge.php";
    public const string Ipv4DiscoveryPath = "api/ipv4.php";

    /// <summary>
    /// Trims both values and drops trailing slashes from the address. A disabled link may keep
    /// empty values; an enabled one needs an absolute HTTPS address with no query or fragment and
    /// a site ID of 1 to 64 ASCII letters, digits, '_' or '-'. A value that is given is checked
    /// either way.
    /// </summary>
    public static RemotePortalConfiguration NormalizeAndValidate(RemotePortalConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        if (configuration.SchemaVersion != RemotePortalConfiguration.CurrentSchemaVersion)
        {
            throw new ArgumentException("The Remote Portal configuration schema is not supported.", nameof(configuration));
        }

        var portalUrl = (configuration.PortalUrl ?? string.Empty).Trim().TrimEnd('/');
        var siteId = (configuration.SiteId ?? string.Empty).Trim();
        if ((configuration.Enabled || portalUrl.Length > 0)
            && (!Uri.TryCreate(portalUrl, UriKind.Absolute, out var uri)
                || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || !string.IsNullOrEmpty(uri.Query)
                || !string.IsNullOrEmpty(uri.Fragment)))
        {
            throw new ArgumentException("Portal URL must be an absolute HTTPS address without a query string or fragment.", nameof(configuration));
        }

        if ((configuration.Enabled || siteId.Length > 0)
            && (siteId.Length is 0 or > MaximumSiteIdLength
                || siteId.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '_' && character != '-')))
        {
            throw new ArgumentException("Site ID must contain 1–64 letters, numbers, underscores or hyphens.", nameof(configuration));
        }

        return configuration with { PortalUrl = portalUrl, SiteId = siteId };
    }

    public static Uri GetBridgeUri(RemotePortalConfiguration configuration) => Endpoint(configuration, BridgePath);

    public static Uri GetIpv4DiscoveryUri(RemotePortalConfiguration configuration) => Endpoint(configuration, Ipv4DiscoveryPath);

    public static Uri GetPortalUpdateUri(RemotePortalConfiguration configuration) => Endpoint(configuration, RemotePortalUpdateProtocol.Endpoint);

    /// <summary>
    /// True only for a dotted-quad IPv4 address that is reachable from the internet: not
    /// unspecified, private, loopback, link-local, shared (100.64/10), documentation, benchmark,
    /// multicast or reserved.
    /// </summary>
    public static bool TryParsePublicIpv4(string? value, out IPAddress address)
    {
        address = IPAddress.None;
        var text = (value ?? string.Empty).Trim();
        if (text.Count(character => character == '.') != 3
            || !IPAddress.TryParse(text, out var parsed)
            || parsed.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }

        var bytes = parsed.GetAddressBytes();
        var isPublic = bytes[0] switch
        {
            0 or 10 or 127 => false,
            >= 224 => false,
            100 => bytes[1] is < 64 or > 127,
            169 => bytes[1] != 254,
            172 => bytes[1] is < 16 or > 31,
            192 => !(bytes[1] == 168 || bytes[1] == 0 && bytes[2] is 0 or 2 || bytes[1] == 88 && bytes[2] == 99),
            198 => bytes[1] is not (18 or 19) && !(bytes[1] == 51 && bytes[2] == 100),
            203 => !(bytes[1] == 0 && bytes[2] == 113),
            _ => true,
        };
        if (!isPublic)
        {
            return false;
        }

        address = parsed;
        return true;
    }

    private static Uri Endpoint(RemotePortalConfiguration configuration, string path)
    {
        var normalized = NormalizeAndValidate(configuration);
        if (normalized.PortalUrl.Length == 0)
        {
            throw new InvalidOperationException("The Remote Portal address is not set.");
        }

        return new Uri(new Uri(normalized.PortalUrl + "/", UriKind.Absolute), path);
    }
}
