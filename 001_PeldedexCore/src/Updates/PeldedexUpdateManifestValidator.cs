/*
 * Checks an update manifest field by field before its package is used. ValidateAndThrow rejects
 * any schema version other than 1, then parses the release version, confines the package URI to
 * the endpoint's HTTPS origin and base path, and checks the shape of the hash, signature and
 * publisher key ID. Each check throws InvalidDataException at the first failure, so a returned
 * validation means every field passed. The one-argument overloads use an endpoint built once from
 * PeldedexUpdateEndpoint.CreateDefault.
 */
using System;
using System.IO;
using System.Linq;

namespace Peldedex.Core.Updates;

/// <summary>
/// Validates the exact update-manifest contract.
/// </summary>
public static class PeldedexUpdateManifestValidator
{
    /// <summary>
    /// Length limits in characters; MaximumVersionLength is also the minimum decoded signature size
    /// in bytes, and MaximumPublisherKeyIdLength is also the exact SHA-256 text length.
    /// </summary>
    public const int MaximumVersionLength = 32;
    public const int MaximumPackageUriLength = 512;
    public const int MaximumSignatureTextLength = 2_048;
    public const int MaximumPublisherKeyIdLength = 64;

    private static readonly PeldedexUpdateEndpoint DefaultEndpoint = PeldedexUpdateEndpoint.CreateDefault();

    public static PeldedexUpdateManifestValidation ValidateAndThrow(PeldedexUpdateManifest manifest)
    {
        return ValidateAndThrow(manifest, DefaultEndpoint);
    }

    public static PeldedexUpdateManifestValidation ValidateAndThrow(
        PeldedexUpdateManifest manifest,
        PeldedexUpdateEndpoint endpoint)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(endpoint);

        // The schema version is checked before any field, so a manifest with an unknown layout is
        // never parsed further.
        if (manifest.SchemaVersion != 1)
        {
            throw new InvalidDataException("The update manifest schema version is not supported.");
        }

        var version = ParseReleaseVersion(manifest.Version);
        var packageUri = ParseApprovedPackageUri(manifest.PackageUri, endpoint);
        ValidateSha256(manifest.PackageSha256);
        ValidateSignature(manifest.Signature);
        ValidatePublisherKeyId(manifest.PublisherKeyId);

        // Only the parsed version and URI are carried in the result; the hash, signature and key
        // ID are only checked here.
        return new PeldedexUpdateManifestValidation(version, packageUri);
    }

    public static bool IsExactManifestUri(Uri uri)
    {
        return IsExactManifestUri(uri, DefaultEndpoint);
    }

    public static bool IsExactManifestUri(Uri? uri, PeldedexUpdateEndpoint endpoint)
    {
        // True only for an absolute URI whose escaped absolute form matches the endpoint's
        // manifest URI ordinally, so a case difference in the path or query counts as a mismatch;
        // a null URI or endpoint gives false rather than an exception.
        return uri is not null
               && endpoint is not null
               && uri.IsAbsoluteUri
               && Uri.Compare(
                      uri,
                      endpoint.ManifestUri,
                      UriComponents.AbsoluteUri,
                      UriFormat.UriEscaped,
                      StringComparison.Ordinal) == 0;
    }

    public static Version ParseReleaseVersion(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > MaximumVersionLength)
        {
            throw new InvalidDataException("The update version is missing or too long.");
        }

        var components = value.Split('.');
        if (components.Length != 3
            || components.Any(component => component.Length is < 1 or > 9
                                           || (component.Length > 1 && component[0] == '0')
                                           || component.Any(character => character is < '0' or > '9'))
            || !int.TryParse(components[0], out var major)
            || !int.TryParse(components[1], out var minor)
            || !int.TryParse(components[2], out var patch))
        {
            throw new InvalidDataException("The update version must contain three bounded numeric components.");
        }

        return new Version(major, minor, patch);
    }

    private static Uri ParseApprovedPackageUri(string? value, PeldedexUpdateEndpoint endpoint)
    {
        // The raw text must already begin with the base URI's absolute form and hold no percent
        // escapes or backslashes; requiring AbsoluteUri to equal the input then rejects any text
        // that Uri would normalize, so the string checks and the parsed URI describe the same
        // address.
        if (string.IsNullOrWhiteSpace(value)
            || value.Length > MaximumPackageUriLength
            || !value.StartsWith(endpoint.PackageBaseUri.AbsoluteUri, StringComparison.Ordinal)
            || value.Contains('%')
            || value.Contains('\\')
            || value.Contains("%2f", StringComparison.OrdinalIgnoreCase)
            || value.Contains("%5c", StringComparison.OrdinalIgnoreCase)
            || !Uri.TryCreate(value, UriKind.Absolute, out var packageUri)
            || !string.Equals(packageUri.AbsoluteUri, value, StringComparison.Ordinal)
            || !string.Equals(packageUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(packageUri.IdnHost, endpoint.PackageBaseUri.IdnHost, StringComparison.OrdinalIgnoreCase)
            || !packageUri.IsDefaultPort
            || !string.IsNullOrEmpty(packageUri.UserInfo)
            || !string.IsNullOrEmpty(packageUri.Query)
            || !string.IsNullOrEmpty(packageUri.Fragment))
        {
            throw new InvalidDataException("The update package URI must use the approved HTTPS update origin.");
        }

        // Both paths are taken in escaped form so the prefix test works on the same text as the
        // comparison above.
        var basePath = endpoint.PackageBaseUri.GetComponents(UriComponents.Path, UriFormat.UriEscaped);
        var actualPath = packageUri.GetComponents(UriComponents.Path, UriFormat.UriEscaped);
        // Requiring a longer path guarantees a non-empty file name after the base path.
        if (!actualPath.StartsWith(basePath, StringComparison.Ordinal) || actualPath.Length <= basePath.Length)
        {
            throw new InvalidDataException("The update package URI must remain beneath the approved update path.");
        }

        // With a base path of /updates/ and a package path of /updates/app-1.2.3.zip, the file
        // name is app-1.2.3.zip; /updates/sub/app.zip fails below because of its slash.
        var fileName = actualPath[basePath.Length..];
        if (fileName.Contains('/') || fileName is "." or ".."
            || fileName.Any(character =>
                !IsAsciiAlphaNumeric(character) && character is not ('-' or '.' or '_'))
            || !fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The update package URI must identify a direct-child ZIP package.");
        }

        return packageUri;
    }

    private static void ValidateSha256(string? value)
    {
        // The digest must be exactly 64 hex characters in either case; the 64 comes from
        // MaximumPublisherKeyIdLength.
        if (string.IsNullOrEmpty(value)
            || value.Length != MaximumPublisherKeyIdLength
            || value.Any(character => !IsHex(character)))
        {
            throw new InvalidDataException("The update package SHA-256 must contain exactly 64 hexadecimal characters.");
        }
    }

    private static void ValidateSignature(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > MaximumSignatureTextLength)
        {
            throw new InvalidDataException("The update manifest signature is missing or too long.");
        }

        byte[] decodedSignature;
        try
        {
            // A FormatException is wrapped so that every rejection reaches callers as
            // InvalidDataException.
            decodedSignature = Convert.FromBase64String(value);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("The update manifest signature is not valid Base64.", exception);
        }

        // Only the form of the signature is checked here: it must decode to between 32 and 1,024
        // bytes.
        if (decodedSignature.Length is < MaximumVersionLength or > 1_024)
        {
            throw new InvalidDataException("The decoded update manifest signature has an invalid length.");
        }
    }

    private static void ValidatePublisherKeyId(string? value)
    {
        // The key ID must start with an ASCII letter or digit and may then use letters, digits,
        // '-', '.' and '_', up to 64 characters.
        if (string.IsNullOrWhiteSpace(value)
            || value.Length > MaximumPublisherKeyIdLength
            || !IsAsciiAlphaNumeric(value[0])
            || value.Any(character => !IsAsciiAlphaNumeric(character) && character is not ('-' or '.' or '_')))
        {
            throw new InvalidDataException("The update publisher key ID is invalid.");
        }
    }

    private static bool IsAsciiAlphaNumeric(char value)
    {
        // Tests ASCII ranges only, unlike char.IsLetterOrDigit, so non-ASCII letters and digits
        // are rejected.
        return value is (>= '0' and <= '9') or (>= 'A' and <= 'Z') or (>= 'a' and <= 'z');
    }

    private static bool IsHex(char value)
    {
        return value is (>= '0' and <= '9') or (>= 'A' and <= 'F') or (>= 'a' and <= 'f');
    }
}
