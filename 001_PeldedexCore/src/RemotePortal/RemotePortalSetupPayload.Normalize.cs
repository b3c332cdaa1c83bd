namespace Peldedex.Core.RemotePortal;

public static partial class RemotePortalSetupPayload
{
    /// <summary>
    /// The three setup values as an enabled link would save them: the address and site ID pass
    /// the configuration validator, the address is at most 512 characters, and the key is 16 to
    /// 256 printable characters without spaces.
    /// </summary>
    private static bool TryNormalize(string portalUrl, string siteId, string apiKey, out RemotePortalSetupDetails? details)
    {
        details = null;
        RemotePortalConfiguration configuration;
        try
        {
            configuration = RemotePortalConfigurationValidator.NormalizeAndValidate(
                new RemotePortalConfiguration { Enabled = true, PortalUrl = portalUrl, SiteId = siteId });
        }
        catch (ArgumentException)
        {
            return false;
        }

        if (configuration.PortalUrl.Length > MaximumPortalUrlLength
            || apiKey is null
            || apiKey.Length is < MinimumApiKeyLength or > MaximumApiKeyLength
            || apiKey.Any(character => char.IsControl(character) || char.IsWhiteSpace(character)))
        {
            return false;
        }

        details = new RemotePortalSetupDetails(configuration.PortalUrl, configuration.SiteId, apiKey);
        return true;
    }
}
