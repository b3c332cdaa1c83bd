/*
 * Guards requests to a locally served web page. It checks the Host header against names and
 * addresses found for this machine, compares the Origin and Sec-Fetch-Site headers with the
 * request itself, and issues and verifies HMAC-signed CSRF tokens. The public constructor draws a
 * fresh random signing key for each instance, so a token from one instance will not verify against
 * another. Host and origin checks share the same normalisation: IPv6 brackets are stripped,
 * IPv4-mapped IPv6 addresses become IPv4, and names lose surrounding whitespace and trailing dots.
 */
using System.Net;

using System.Net.NetworkInformation;

using System.Security.Cryptography;

using Microsoft.AspNetCore.Http;



namespace Peldedex.Web;



/// <summary>

/// Validates the local trust boundary and integrity tokens used by state-changing requests.

/// </summary>

internal sealed class WebRequestSecurity

{

    /// <summary>
    /// The middleware reads the CSRF token from this request header.
    /// </summary>
    internal const string CsrfHeaderName = "X-Peldedex-CSRF-Token";

    /// <summary>
    /// Nonce length in bytes. The constructor also uses it as the minimum signing-key length, so
    /// keys under 32 bytes are refused.
    /// </summary>
    private const int CsrfNonceBytes = 32;

    /// <summary>
    /// Matches the 32-byte output of HMAC-SHA256, so decoded tokens with any other MAC length are
    /// rejected before hashing.
    /// </summary>
    private const int CsrfMacBytes = 32;

    private readonly int _port;

    /// <summary>
    /// Host names are compared case-insensitively, so "LOCALHOST" and "localhost" are the same
    /// entry.
    /// </summary>
    private readonly HashSet<string> _allowedNames;

    /// <summary>
    /// Addresses are stored as normalised text rather than as IPAddress values, so lookups compare
    /// the same string form that NormalizeAddress produces.
    /// </summary>
    private readonly HashSet<string> _allowedAddresses;

    private readonly byte[] _csrfSigningKey;



    /// <summary>
    /// Discovers this machine's names and addresses and creates a random 32-byte signing key, then
    /// delegates to the overload below.
    /// </summary>
    public WebRequestSecurity(int port)

        : this(

            port,

            DiscoverLocalNames(),

            DiscoverLocalAddresses(),

            RandomNumberGenerator.GetBytes(CsrfNonceBytes))

    {

    }



    /// <summary>
    /// Takes the allow lists and key directly. The port must be in 1..65535 and the key must be at
    /// least 32 bytes, or construction throws.
    /// </summary>
    internal WebRequestSecurity(

        int port,

        IEnumerable<string> allowedNames,

        IEnumerable<IPAddress> allowedAddresses,

        byte[] csrfSigningKey)

    {

        ArgumentOutOfRangeException.ThrowIfLessThan(port, 1);

        ArgumentOutOfRangeException.ThrowIfGreaterThan(port, 65535);

        ArgumentNullException.ThrowIfNull(allowedNames);

        ArgumentNullException.ThrowIfNull(allowedAddresses);

        ArgumentNullException.ThrowIfNull(csrfSigningKey);

        if (csrfSigningKey.Length < CsrfNonceBytes)

        {

            throw new ArgumentException(

                $"The CSRF signing key must contain at least {CsrfNonceBytes} bytes.",

                nameof(csrfSigningKey));

        }



        _port = port;

        _allowedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (string host in allowedNames)

        {

            // Names that NormalizeName rejects, such as blank names or names containing '/' or
            // '@', are dropped without error.
            if (NormalizeName(host) is { } normalizedName)

            {

                _allowedNames.Add(normalizedName);

            }

        }



        _allowedAddresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (IPAddress address in allowedAddresses)

        {

            if (!address.Equals(IPAddress.Any) && !address.Equals(IPAddress.IPv6Any))

            {

                _allowedAddresses.Add(NormalizeAddress(address));

            }

        }



        // Loopback names and addresses are always allowed, whatever lists were passed in.
        _allowedNames.Add("localhost");

        _allowedAddresses.Add(NormalizeAddress(IPAddress.Loopback));

        _allowedAddresses.Add(NormalizeAddress(IPAddress.IPv6Loopback));

        // Stores a copy of the key, so later changes to the caller's array cannot alter token
        // signing.
        _csrfSigningKey = csrfSigningKey.ToArray();

    }



    /// <summary>
    /// Example with _port 5000: "localhost:5000" and plain "localhost" pass, but "localhost:5001"
    /// fails. "[::1]:5000" passes because the brackets are stripped and "::1" parses as the
    /// loopback address.
    /// </summary>
    internal bool IsAllowedHost(HostString host)

    {

        // A host that parses as an IP address is checked only against the address set, never
        // against the name set.
        return host.HasValue

            && (host.Port is not { } actualPort || actualPort == _port)

            && host.Host is { Length: > 0 } hostName

            && (IPAddress.TryParse(RemoveIpv6Brackets(hostName), out IPAddress? address)

                ? _allowedAddresses.Contains(NormalizeAddress(address))

                : NormalizeName(hostName) is { } normalizedName && _allowedNames.Contains(normalizedName));

    }



    /// <summary>
    /// Accepts only a single Origin value that is an absolute URI with no user info, path "/", no
    /// query or fragment, and the request's scheme. Its host and effective port must then equal the
    /// request's. A literal "null" origin is not an absolute URI, so it fails.
    /// </summary>
    internal bool HasSameOrigin(HttpRequest request)

    {

        if (!TryGetSingleHeader(request.Headers.Origin, out string? origin)

            || !Uri.TryCreate(origin, UriKind.Absolute, out Uri? originUri)

            || !string.IsNullOrEmpty(originUri.UserInfo)

            || !string.Equals(originUri.AbsolutePath, "/", StringComparison.Ordinal)

            || !string.IsNullOrEmpty(originUri.Query)

            || !string.IsNullOrEmpty(originUri.Fragment)

            || !string.Equals(originUri.Scheme, request.Scheme, StringComparison.OrdinalIgnoreCase))

        {

            return false;

        }



        string originHost = originUri.Host;

        string requestHost = request.Host.Host;



        bool isSameHost = HostsMatch(originHost, requestHost);

        if (!isSameHost)

        {

            return false;

        }



        int comparedPort = request.Host.Port ?? DefaultPort(request.Scheme);

        if (originUri.Port != comparedPort)

        {

            return false;

        }



        // Fetch Metadata is optional here, but any value other than same-origin is decisive.

        if (request.Headers.TryGetValue("Sec-Fetch-Site", out Microsoft.Extensions.Primitives.StringValues fetchSite)

            && (!TryGetSingleHeader(fetchSite, out string? siteValue)

                || !string.Equals(siteValue, "same-origin", StringComparison.OrdinalIgnoreCase)))

        {

            return false;

        }



        return true;

    }



    /// <summary>
    /// Produces base64url(nonce) + "." + base64url(HMAC of nonce). Each 32-byte part encodes to 43
    /// characters, giving an 87-character token. No issue time is included and nothing records
    /// issued tokens, so validity depends only on the MAC under this instance's key.
    /// </summary>
    internal string IssueCsrfToken()

    {

        byte[] nonce = RandomNumberGenerator.GetBytes(CsrfNonceBytes);

        byte[] mac = HMACSHA256.HashData(_csrfSigningKey, nonce);

        return Base64UrlEncode(nonce) + "." + Base64UrlEncode(mac);

    }



    /// <summary>
    /// Rejects missing, repeated or comma-joined header values first.
    /// </summary>
    internal bool IsValidCsrfToken(Microsoft.Extensions.Primitives.StringValues values)

    {

        if (!TryGetSingleHeader(values, out string? token))

        {

            return false;

        }



        int separator = token.IndexOf('.');

        // Requires exactly one '.', with a non-empty nonce part before it.
        if (separator <= 0 || separator != token.LastIndexOf('.'))

        {

            return false;

        }



        try

        {

            // Malformed base64url, including a part whose length leaves a remainder of 1 mod 4,
            // throws FormatException, which the catch turns into false.
            byte[] nonce = Base64UrlDecode(token[..separator]);

            byte[] actual = Base64UrlDecode(token[(separator + 1)..]);

            if (nonce.Length != CsrfNonceBytes || actual.Length != CsrfMacBytes)

            {

                return false;

            }



            byte[] expected = HMACSHA256.HashData(_csrfSigningKey, nonce);

            // Compares in time that does not depend on where the two MACs first differ.
            return CryptographicOperations.FixedTimeEquals(actual, expected);

        }

        catch (FormatException)

        {

            return false;

        }

    }



    /// <summary>
    /// Every method except GET, HEAD, OPTIONS and TRACE needs origin and token checks, including
    /// unrecognised verbs.
    /// </summary>
    internal static bool RequiresCsrf(string method)

    {

        return !HttpMethods.IsGet(method)

            && !HttpMethods.IsHead(method)

            && !HttpMethods.IsOptions(method)

            && !HttpMethods.IsTrace(method);

    }



    /// <summary>

    /// Discovers the local names browsers may use for this machine.

    /// </summary>

    private static IEnumerable<string> DiscoverLocalNames()

    {

        // Duplicates collapse case-insensitively. Unusable entries are filtered later by the
        // constructor's NormalizeName pass.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase)

        {

            Environment.MachineName,

            Dns.GetHostName(),

            "localhost"

        };



        IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();

        // Keep the host label, then add the domain-qualified spelling when a domain is known.

        if (!string.IsNullOrWhiteSpace(properties.HostName))

        {

            names.Add(properties.HostName);

            if (!string.IsNullOrWhiteSpace(properties.DomainName))

            {

                names.Add(properties.HostName + "." + properties.DomainName);

            }

        }



        return names;

    }



    /// <summary>
    /// Collects unicast addresses only from interfaces that are Up, always including both loopback
    /// addresses and never the wildcards.
    /// </summary>
    private static IEnumerable<IPAddress> DiscoverLocalAddresses()

    {

        var addresses = new HashSet<IPAddress> { IPAddress.Loopback, IPAddress.IPv6Loopback };

        foreach (NetworkInterface network in NetworkInterface.GetAllNetworkInterfaces())

        {

            if (network.OperationalStatus != OperationalStatus.Up)

            {

                continue;

            }



            foreach (UnicastIPAddressInformation unicast in network.GetIPProperties().UnicastAddresses)

            {

                IPAddress address = unicast.Address;

                if (!address.Equals(IPAddress.Any) && !address.Equals(IPAddress.IPv6Any))

                {

                    addresses.Add(address);

                }

            }

        }



        return addresses;

    }



    private static bool HostsMatch(string left, string right)

    {

        bool leftHasIp = IPAddress.TryParse(RemoveIpv6Brackets(left), out IPAddress? leftAddress);

        bool rightHasIp = IPAddress.TryParse(RemoveIpv6Brackets(right), out IPAddress? rightAddress);

        if (leftHasIp && rightHasIp)

        {

            return string.Equals(

                NormalizeAddress(leftAddress!),

                NormalizeAddress(rightAddress!),

                StringComparison.OrdinalIgnoreCase);

        }



        return NormalizeName(left) is { } normalizedLeft

            && NormalizeName(right) is { } normalizedRight

            && string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase);

    }



    /// <summary>
    /// Any scheme other than https, compared case-insensitively, is treated as port 80.
    /// </summary>
    private static int DefaultPort(string scheme)

    {

        return string.Equals(scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)

            ? 443

            : 80;

    }



    private static string NormalizeAddress(IPAddress address)

    {

        if (address.IsIPv4MappedToIPv6)

        {

            address = address.MapToIPv4();

        }



        return address.ToString();

    }



    /// <summary>
    /// Example: " pc.lan. " becomes "pc.lan". The function returns null for blank input, inner
    /// whitespace or control characters, and for '#', '/', '@' or '\'. Letter case is kept because
    /// callers compare case-insensitively.
    /// </summary>
    private static string? NormalizeName(string? value)

    {

        string? normalized = value?.Trim().TrimEnd('.');

        if (string.IsNullOrWhiteSpace(normalized)

            || normalized.Any(static character =>

                char.IsControl(character)

                || char.IsWhiteSpace(character)

                || character is '#' or '/' or '@' or '\\'))

        {

            return null;

        }



        return normalized;

    }



    private static string RemoveIpv6Brackets(string value)

    {

        return value.Length >= 2 && value[0] == '[' && value[^1] == ']'

            ? value[1..^1]

            : value;

    }



    /// <summary>
    /// Succeeds only for exactly one non-empty value after trimming, with no comma. This rules out
    /// duplicated headers and values joined with commas.
    /// </summary>
    private static bool TryGetSingleHeader(

        Microsoft.Extensions.Primitives.StringValues values,

        out string value)

    {

        value = string.Empty;

        if (values.Count != 1)

        {

            return false;

        }



        value = values[0]?.Trim() ?? string.Empty;

        return value.Length > 0 && !value.Contains(',', StringComparison.Ordinal);

    }



    /// <summary>
    /// Standard base64 with padding removed, '+' changed to '-' and '/' changed to '_'.
    /// </summary>
    private static string Base64UrlEncode(ReadOnlySpan<byte> value)

    {

        return Convert.ToBase64String(value)

            .TrimEnd('=')

            .Replace('+', '-')

            .Replace('/', '_');

    }



    /// <summary>
    /// Restores padding from the length. For example, a length of 43 leaves a remainder of 3, so
    /// one "=" is added. A remainder of 1 cannot come from valid base64 and throws.
    /// </summary>
    private static byte[] Base64UrlDecode(string value)

    {

        string padded = (value.Length % 4) switch

        {

            0 => string.Empty,

            2 => "==",

            3 => "=",

            _ => throw new FormatException("Invalid base64url token length."),

        };



        return Convert.FromBase64String(value.Replace('-', '+').Replace('_', '/') + padded);

    }

}
