/*
 * Throws unless a catalog URI is in one exact canonical form. It must be absolute HTTPS on the
 * default port with a lowercase DNS host and no trailing dot, and contain no user info, query,
 * fragment, percent escape or backslash. Its text must equal AbsoluteUri, and its path must end in
 * /catalog-v2.json with no empty, "." or ".." segments.
 */
namespace Peldedex.Service;

internal static class GameAdapterRepositoryV2UriPolicy
{
    internal static void ValidateCatalogUriAndThrow(Uri uri)
    {
        ArgumentNullException.ThrowIfNull(uri);
        // AbsolutePath[1..] drops the leading slash before splitting, so "/a//catalog-v2.json"
        // yields an empty segment and is rejected.
        if (!uri.IsAbsoluteUri
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal)
            || !uri.IsDefaultPort
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment)
            || uri.OriginalString.Contains('%')
            || uri.OriginalString.Contains('\\')
            || !string.Equals(uri.OriginalString, uri.AbsoluteUri, StringComparison.Ordinal)
            || !string.Equals(uri.IdnHost, uri.Host, StringComparison.Ordinal)
            || !string.Equals(uri.Host, uri.Host.ToLowerInvariant(), StringComparison.Ordinal)
            || uri.HostNameType != UriHostNameType.Dns
            || HasExplicitPort(uri.OriginalString)
            || uri.Host.EndsWith('.')
            || !uri.AbsolutePath.EndsWith("/catalog-v2.json", StringComparison.Ordinal)
            || uri.AbsolutePath[1..].Split('/').Any(static segment => segment.Length == 0 || segment is "." or ".."))
        {
            throw new InvalidDataException("The configured adapter repository URI is not exact canonical HTTPS catalog-v2.json.");
        }
    }

    private static bool HasExplicitPort(string absoluteUri)
    {
        if (!absoluteUri.StartsWith("https://", StringComparison.Ordinal))
        {
            return true;
        }
        int authorityEnd = absoluteUri.IndexOf('/', "https://".Length);
        string authority = authorityEnd < 0
            ? absoluteUri["https://".Length..]
            : absoluteUri["https://".Length..authorityEnd];
        return authority.Contains(':');
    }
}
