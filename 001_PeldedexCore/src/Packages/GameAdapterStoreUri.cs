namespace Peldedex.Core.Packages;

/// <summary>
/// A package's store link: a canonical absolute HTTPS address with no user information, port,
/// query or fragment. A Steam store link names one app: https://store.steampowered.com/app/{id}/.
/// </summary>
public static class GameAdapterStoreUri
{
    public const int MaximumLength = 512;

    public static Uri? TryParse(string? value)
    {
        if (value is null || value.Length > MaximumLength
            || !Uri.TryCreate(value, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort
            || uri.UserInfo.Length != 0 || uri.Query.Length != 0 || uri.Fragment.Length != 0
            || !string.Equals(uri.AbsoluteUri, value, StringComparison.Ordinal))
        {
            return null;
        }
        return uri;
    }

    public static bool IsSteamStore(string? value)
    {
        if (TryParse(value) is not { } uri || uri.Host != "store.steampowered.com")
        {
            return false;
        }
        var segments = uri.AbsolutePath.Trim('/').Split('/');
        return segments.Length is 2 or 3 && segments[0] == "app"
            && uint.TryParse(segments[1], System.Globalization.NumberStyles.None, null, out var id) && id > 0;
    }
}
