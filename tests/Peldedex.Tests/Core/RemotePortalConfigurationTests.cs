/*
 * Checks that portal configuration is trimmed and validated and that setup codes round-trip. An
 * enabled link needs an https address and a site id without spaces. A default configuration passes
 * unchanged, and the update endpoint is built from the normalized address. Setup codes carry a
 * version number, and parsing tolerates trailing whitespace.
 */
using Peldedex.Core.RemotePortal;

namespace Peldedex.Tests.Core;

public class RemotePortalConfigurationTests
{
    [Fact]
    public void EnabledLinkNeedsHttpsAddressAndSiteId()
    {
        var normalized = RemotePortalConfigurationValidator.NormalizeAndValidate(
            new RemotePortalConfiguration { Enabled = true, PortalUrl = " https://portal.example/dsm/ ", SiteId = " site-01 " });

        // Surrounding spaces and the trailing slash are removed, so GetPortalUpdateUri adds its
        // path after a single separator.
        Assert.Equal("https://portal.example/dsm", normalized.PortalUrl);
        Assert.Equal(new Uri("https://portal.example/dsm/api/portal-update.php"), RemotePortalConfigurationValidator.GetPortalUpdateUri(normalized));
        // A disabled default configuration needs neither an address nor a site id and comes back
        // equal to its input.
        Assert.Equal(new RemotePortalConfiguration(), RemotePortalConfigurationValidator.NormalizeAndValidate(new RemotePortalConfiguration()));
        Assert.Throws<ArgumentException>(() => RemotePortalConfigurationValidator.NormalizeAndValidate(
            new RemotePortalConfiguration { Enabled = true, PortalUrl = "http://portal.example", SiteId = "site" }));
        Assert.Throws<ArgumentException>(() => RemotePortalConfigurationValidator.NormalizeAndValidate(
            new RemotePortalConfiguration { Enabled = true, PortalUrl = "https://portal.example", SiteId = "site 01" }));
    }

    [Fact]
    public void SetupCodeRoundTripsAndRejectsBadValues()
    {
        var code = RemotePortalSetupPayload.Format("https://portal.example", "site-01", "0123456789abcdef");

        // A trailing newline, as left by a paste, still parses as Valid and yields the site id.
        Assert.Equal(RemotePortalSetupPayloadKind.Valid, RemotePortalSetupPayload.Parse(code + "\n", out var details));
        Assert.Equal("site-01", details!.SiteId);
        // A code with version 2 is reported as an unsupported version rather than as malformed.
        Assert.Equal(RemotePortalSetupPayloadKind.UnsupportedVersion, RemotePortalSetupPayload.Parse("peldedex-portal:2:abc", out _));
        // Format refuses a five-character key.
        Assert.Throws<ArgumentException>(() => RemotePortalSetupPayload.Format("https://portal.example", "site-01", "short"));
    }
}
