using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldedex.Core.Serialization;

namespace Peldedex.Core.Updates;

/// <summary>
/// Describes the immutable public update contract and the HTTPS origin from which its exact paths
/// are derived.
/// </summary>
public sealed class PeldedexUpdateEndpoint
{
    /// <summary>
    /// Gets the fixed manifest object name within the signed update directory.
    /// </summary>
    public const string ManifestFileName = "manifest-v1.json";

    private PeldedexUpdateEndpoint(Uri manifestUri, Uri packageBaseUri)
    {
        ManifestUri = manifestUri;
        PackageBaseUri = packageBaseUri;
    }

    /// <summary>
    /// Gets the exact HTTPS URI of the serialized manifest object.
    /// </summary>
    public Uri ManifestUri { get; }

    /// <summary>
    /// Gets the exact HTTPS base URI under which package and signature objects are addressed.
    /// </summary>
    public Uri PackageBaseUri { get; }

    /// <summary>
    /// Gets whether this endpoint is the licensed feed, whose downloads carry the licence proof.
    /// </summary>
    public bool RequiresLicence =>
        string.Equals(ManifestUri.AbsoluteUri, PeldedexLicensedUpdateFeed.ManifestUri, StringComparison.Ordinal);

    /// <summary>
    /// Validates a deliberately paired manifest and package-base URI configuration.
    /// </summary>
    /// <param name="manifestUri">The exact HTTPS manifest URI without credentials, traversal, or query.</param>
    /// <param name="packageBaseUri">The exact HTTPS package directory URI ending in '/'.</param>
    /// <returns>An immutable validated update endpoint.</returns>
    public static PeldedexUpdateEndpoint Create(string manifestUri, string packageBaseUri)
    {
        Uri manifest = ParseHttpsUri(manifestUri, false);
        Uri package = ParseHttpsUri(packageBaseUri, true);
        if (!string.Equals(
                manifest.GetLeftPart(UriPartial.Authority),
                package.GetLeftPart(UriPartial.Authority),
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(manifest.AbsoluteUri, package.AbsoluteUri + ManifestFileName, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The Peldedex update manifest must be the exact manifest-v1.json child of the configured package base URI.");
        }

        return new PeldedexUpdateEndpoint(manifest, package);
    }

    /// <summary>
    /// Creates the intentionally configured release endpoint for this portable executable.
    /// </summary>
    /// <returns>The default <c>https://downloads.example/portable/updates/</c> endpoint.</returns>
    public static PeldedexUpdateEndpoint CreateDefault()
    {
        return Create(
            "https://downloads.example/portable/updates/manifest-v1.json",
            "https://downloads.example/portable/updates/");
    }

    /// <summary>
    /// The endpoint this build updates from. A build that requires a licence takes its updates
    /// from the licensed feed while the settings still name the public default; settings that name
    /// another endpoint are used as given, by every build.
    /// </summary>
    public static PeldedexUpdateEndpoint ForBuild(string manifestUri, string packageBaseUri, bool licenceRequired)
    {
        PeldedexUpdateEndpoint configured = Create(manifestUri, packageBaseUri);
        bool publicDefault = string.Equals(
                manifestUri, Configuration.OfficialEndpointOptions.DefaultPeldedexUpdateManifestUri, StringComparison.Ordinal)
            && string.Equals(
                packageBaseUri, Configuration.OfficialEndpointOptions.DefaultPeldedexUpdatePackageBaseUri, StringComparison.Ordinal);
        return licenceRequired && publicDefault
            ? Create(PeldedexLicensedUpdateFeed.ManifestUri, PeldedexLicensedUpdateFeed.BaseUri)
            : configured;
    }

    private static Uri ParseHttpsUri(string value, bool requireTrailingSlash)
    {
        // Checks run on the raw string before Uri parsing, so percent escapes, backslashes and
        // whitespace are rejected even where Uri would normalize them away. The later AbsoluteUri
        // round-trip then rejects any input that Uri rewrites, such as an uppercase host or a dot
        // segment. Only input already in canonical form passes.
        if (string.IsNullOrWhiteSpace(value)
            || value.Length > 512
            || !value.StartsWith("https://", StringComparison.Ordinal)
            || value.Contains('%')
            || value.Contains('\\')
            || value.Any(char.IsWhiteSpace)
            || !Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            || !string.Equals(uri.AbsoluteUri, value, StringComparison.Ordinal)
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || !uri.IsDefaultPort
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment)
            || string.IsNullOrWhiteSpace(uri.IdnHost)
            || uri.AbsolutePath.Contains("//", StringComparison.Ordinal)
            || requireTrailingSlash != uri.AbsolutePath.EndsWith("/", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The configured Peldedex update endpoint must be a canonical HTTPS default-port URI without credentials, escapes, query, or fragment.");
        }

        return uri;
    }
}

/// <summary>
/// Describes one signed, release-specific Peldedex executable update.
/// </summary>
/// <param name="SchemaVersion">The manifest schema version; only version 1 is accepted.</param>
/// <param name="Version">The exact non-prerelease version of the signed portable executable.</param>
/// <param name="PackageUri">An absolute HTTPS URI to the raw validated portable executable.</param>
/// <param name="PackageSha256">The expected lowercase or uppercase SHA-256 digest of the downloaded executable.</param>
/// <param name="Signature">The Base64-encoded raw ECDSA P-256/SHA-256 signature over canonical payload bytes.</param>
/// <param name="PublisherKeyId">The SHA-256 DER SubjectPublicKeyInfo fingerprint of the trusted public key.</param>
public sealed record PeldedexUpdateManifest(
    int SchemaVersion,
    string Version,
    string PackageUri,
    string PackageSha256,
    string Signature,
    string PublisherKeyId);

/// <summary>
/// Describes an immutable request passed from the application to <c>Peldedex.Update.exe</c>.
/// </summary>
/// <param name="SchemaVersion">The request schema version; only version 1 is accepted.</param>
/// <param name="RequestId">A unique identifier preventing adoption of a stale worker result.</param>
/// <param name="CreatedAtUtc">The exact application launch request time in UTC.</param>
/// <param name="Manifest">The already signature-verified manifest.</param>
/// <param name="LocalPackagePath">The fully qualified path to the verified staged executable.</param>
/// <param name="ManifestSourceUri">The exact source URI from which the manifest was fetched.</param>
/// <param name="PackageBaseUri">The exact approved HTTPS package directory URI.</param>
/// <param name="ExpectedCurrentVersion">The installed application version when the update was accepted.</param>
/// <param name="PackageLength">The exact staged executable length in bytes.</param>
public sealed record PeldedexUpdateApplyRequest(
    int SchemaVersion,
    Guid RequestId,
    DateTimeOffset CreatedAtUtc,
    PeldedexUpdateManifest Manifest,
    string LocalPackagePath,
    string ManifestSourceUri,
    string PackageBaseUri,
    string ExpectedCurrentVersion,
    long PackageLength);

/// <summary>
/// Provides strict, UTF-8 JSON envelopes for public manifests and private worker requests.
/// </summary>
public static class PeldedexUpdateJson
{
    /// <summary>
    /// These are camelCase JSON names matched ordinally. They must stay in step with the record
    /// parameter names as produced by the naming policy in PeldedexJson.Options, otherwise every
    /// document fails either the exact-set check or deserialization.
    /// </summary>
    private static readonly string[] ManifestProperties = [
        "schemaVersion",
        "version",
        "packageUri",
        "packageSha256",
        "signature",
        "publisherKeyId"];

    private static readonly string[] ApplyRequestProperties = [
        "schemaVersion",
        "requestId",
        "createdAtUtc",
        "manifest",
        "localPackagePath",
        "manifestSourceUri",
        "packageBaseUri",
        "expectedCurrentVersion",
        "packageLength"];

    private static readonly JsonSerializerOptions StrictOptions = CreateStrictOptions();

    /// <summary>
    /// Deserializes an unsigned manifest candidate from UTF-8 JSON using an exact case-sensitive
    /// property set.
    /// </summary>
    /// <param name="json">The complete UTF-8 JSON document.</param>
    /// <returns>The deserialized candidate. The caller must verify its signature before use.</returns>
    /// <exception cref="InvalidDataException">The envelope has an unknown, missing, misspelled, or duplicate property.</exception>
    [RequiresUnreferencedCode("Peldedex update JSON is a closed executable contract with explicitly materialized metadata.")]
    [RequiresDynamicCode("Peldedex update JSON may be used by explicitly materialized native code paths.")]
    public static PeldedexUpdateManifest DeserializeManifest(ReadOnlyMemory<byte> json)
    {
        using JsonDocument document = Parse(json);
        // The property set is validated on the parsed document before deserializing. The
        // serializer alone would tolerate duplicates, where the last one wins, and might ignore
        // unknown members.
        ValidateExactObject(document.RootElement, ManifestProperties);
        return document.RootElement.Deserialize<PeldedexUpdateManifest>(StrictOptions)
            ?? throw new InvalidDataException("The update manifest is empty.");
    }

    /// <summary>
    /// Deserializes the exact request envelope consumed by <c>Peldedex.Update.exe</c>.
    /// </summary>
    /// <param name="json">The complete UTF-8 request JSON document.</param>
    /// <returns>The strict request envelope.</returns>
    /// <exception cref="InvalidDataException">The envelope or embedded manifest has an unknown, missing, misspelled, or duplicate property.</exception>
    [RequiresUnreferencedCode("Peldedex update request JSON is a closed executable contract with explicitly materialized metadata.")]
    [RequiresDynamicCode("Peldedex update request JSON may be used by explicitly materialized native code paths.")]
    public static PeldedexUpdateApplyRequest DeserializeApplyRequest(ReadOnlyMemory<byte> json)
    {
        using JsonDocument document = Parse(json);
        ValidateExactObject(document.RootElement, ApplyRequestProperties);
        // ValidateExactObject has already guaranteed that "manifest" exists. This lookup only
        // exists to obtain the element so the nested object can be checked with the same exact-set
        // rules.
        if (!document.RootElement.TryGetProperty("manifest", out JsonElement manifest))
        {
            throw new InvalidDataException("The update request manifest is missing.");
        }

        ValidateExactObject(manifest, ManifestProperties);
        // Deserialize returns null only for a JSON null root, and the object check above already
        // excludes that. The null-coalescing throw satisfies nullability and is a last guard.
        return document.RootElement.Deserialize<PeldedexUpdateApplyRequest>(StrictOptions)
            ?? throw new InvalidDataException("The updater request file is empty.");
    }

    private static JsonDocument Parse(ReadOnlyMemory<byte> json)
    {
        // A depth of 8 covers the request, which nests the manifest one level down, with room to
        // spare. Deeper or comment-bearing input fails in JsonDocument.Parse with JsonException,
        // not InvalidDataException, so callers see both exception types.
        return JsonDocument.Parse(json, new JsonDocumentOptions
        {
            AllowTrailingCommas = false,
            CommentHandling = JsonCommentHandling.Disallow,
            MaxDepth = 8
        });
    }

    private static void ValidateExactObject(JsonElement element, IReadOnlyCollection<string> expectedProperties)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The update JSON envelope must be an object.");
        }
        // Sets use ordinal comparison, so "SchemaVersion" counts as unknown rather than matching
        // "schemaVersion".
        HashSet<string> expected = new(expectedProperties, StringComparer.Ordinal);
        HashSet<string> observed = new(StringComparer.Ordinal);
        foreach (JsonProperty property in element.EnumerateObject())
        {
            // Add returning false marks a repeated name. JsonDocument keeps every duplicate, so
            // this is where duplicates are caught.
            if (!expected.Contains(property.Name) || !observed.Add(property.Name))
            {
                throw new InvalidDataException("The update JSON envelope contains an unknown, incorrectly cased, or duplicate property.");
            }
        }

        // After the loop, every observed name is expected. Equal sets therefore mean no required
        // name was absent, and an empty object fails here.
        if (!observed.SetEquals(expected))
        {
            throw new InvalidDataException("The update JSON envelope is missing a required property.");
        }
    }

    private static JsonSerializerOptions CreateStrictOptions()
    {
        // The shared options are copied so that forcing case-sensitive matching does not alter
        // PeldedexJson.Options for other callers.
        JsonSerializerOptions options = new(PeldedexJson.Options)
        {
            PropertyNameCaseInsensitive = false
        };

        return options;
    }
}
