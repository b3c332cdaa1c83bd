/*
 * Encodes, validates and verifies a signed, versioned catalog of game adapter packages. A caller
 * first checks the catalog's rules, then builds a compact JSON envelope with the catalog as its
 * Payload, prefixes the signature domain to it, and signs the result. VerifyAndParse reverses
 * this: it reads the envelope, checks the catalog rules, rebuilds the unsigned envelope from the
 * parsed catalog, and verifies the signature over those rebuilt bytes. It then compares the result
 * against an optional prior acceptance to block rollback and conflicting catalogs at the same
 * sequence. CreateAcceptance records the accepted sequence and hash, in the shape that later runs
 * pass back as priorAcceptance.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peldedex.Core.Packages;

public static class GameAdapterCatalogV2Codec
{
    public const int SchemaVersion = 2;
    public const string CatalogType = "PeldedexGameAdapterCatalog";
    /// <summary>
    /// Written into every envelope and passed to the envelope reader, so a catalog naming another
    /// algorithm is not accepted.
    /// </summary>
    public const string SigningAlgorithm = "ECDSA-P256-SHA256-DER";
    /// <summary>
    /// Prepended as ASCII bytes to the unsigned envelope before signing. The 33 bytes, ending in a
    /// newline, keep a catalog signature distinct from signatures over other data.
    /// </summary>
    public const string SignatureDomain = "peldedex-game-adapter-catalog-v2\n";
    /// <summary>
    /// Upper bound passed to the envelope reader: 256 × 1024 = 262,144 bytes.
    /// </summary>
    public const int MaximumCatalogBytes = 256 * 1024;
    public const int MaximumEntries = 256;
    public const int MaximumOrder = 1_000_000;
    /// <summary>
    /// Lowest allowed MinimumPeldedexVersion. A catalog whose minimum is 0.8.5 is rejected, while
    /// 0.9.0 passes.
    /// </summary>
    private static readonly Version EarliestV2PeldedexVersion = new(0, 9, 0);
    /// <summary>
    /// Shared by reading and by re-serializing. Signature checks depend on the parsed catalog
    /// serializing back to the same bytes, so these settings must stay the same for both.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = CreateJsonOptions();
    /// <summary>
    /// Exact top-level field names in order. The unsigned envelope writes the first five of them in
    /// this same order.
    /// </summary>
    private static readonly string[] RootProperties = ["SchemaVersion", "CatalogType", "SigningAlgorithm", "SigningKeyId", "Payload", "Signature"];

    public static void ValidateCatalogAndThrow(GameAdapterCatalogV2 catalog, Uri configuredCatalogUri)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(configuredCatalogUri);
        ValidateConfiguredCatalogUri(configuredCatalogUri);
        var earliest = ParseVersion(catalog.MinimumPeldedexVersion, "minimum Peldedex version");
        var maximum = catalog.MaximumPeldedexVersion is null ? null : ParseVersion(catalog.MaximumPeldedexVersion, "maximum Peldedex version");
        // PublishedAt must be UTC with no fraction of a second, matching what
        // CanonicalUtcSecondsConverter can write. A maximum below the minimum, such as 1.0.0
        // against 2.0.0, fails here.
        if (catalog.Sequence < 1 || earliest < EarliestV2PeldedexVersion || (maximum is not null && earliest > maximum)
            || catalog.PublishedAt.Offset != TimeSpan.Zero || catalog.PublishedAt.Ticks % TimeSpan.TicksPerSecond != 0
            || catalog.Entries is null || catalog.Entries.Count > MaximumEntries)
            throw new InvalidDataException("The catalog sequence, timestamp, compatibility range, or entry count is invalid.");
        // Ordinal sets that reject a repeated PackageId or PackageUri. A null PackageUri is added
        // here but then rejected by ValidatePackageUri.
        var identities = new HashSet<string>(StringComparer.Ordinal); var uris = new HashSet<string>(StringComparer.Ordinal);
        GameAdapterCatalogV2Entry? previous = null;
        foreach (var entry in catalog.Entries)
        {
            if (entry is null || !IsIdentifier(entry.PackageId, 64) || !IsIdentifier(entry.PublisherId, 64) || entry.PackageSequence < 1
                || entry.ArchiveLength is < 64 or > 1_048_576 || !IsLowerHex(entry.ArchiveSha256, 64)
                || entry.Order is < 0 or > MaximumOrder || !identities.Add(entry.PackageId) || !uris.Add(entry.PackageUri))
                throw new InvalidDataException("A catalog package identity, owner, sequence, archive, order, or uniqueness value is invalid.");
            // The result is discarded; the call only rejects non-canonical versions before the
            // version is built into the expected package path.
            _ = ParseVersion(entry.PackageVersion, "package version");
            ValidatePackageUri(entry, configuredCatalogUri);
            // Entries must be strictly ascending by Order and then by ordinal PackageId. For
            // example, (5, "b") followed by (5, "a") fails, and so does a lower Order after a
            // higher one.
            if (previous is not null && (entry.Order < previous.Order || (entry.Order == previous.Order && string.CompareOrdinal(entry.PackageId, previous.PackageId) <= 0)))
                throw new InvalidDataException("Catalog entries must be sorted exactly by Order and then PackageId.");
            previous = entry;
        }
    }

    /// <summary>
    /// Builds the exact bytes that are signed, minus the domain prefix. The key ID must be 64
    /// lowercase hex characters.
    /// </summary>
    public static byte[] WriteCanonicalUnsignedEnvelope(GameAdapterCatalogV2 catalog, string signingKeyId)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        if (!IsLowerHex(signingKeyId, 64)) throw new InvalidDataException("The catalog signing key ID is invalid.");
        // The catalog is serialized with the shared options, so the converter throws if
        // PublishedAt is not whole-second UTC.
        var payload = JsonSerializer.SerializeToUtf8Bytes(catalog, JsonOptions);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
        {
            WriteEnvelopePrefix(writer, signingKeyId, payload);
            writer.WriteEndObject();
        }
        return stream.ToArray();
    }
    /// <summary>
    /// Same layout as the unsigned envelope with Signature appended last. ParseSignature runs first
    /// only to reject malformed signature text.
    /// </summary>
    public static byte[] WriteCanonicalEnvelope(GameAdapterCatalogV2 catalog, string signingKeyId, string signature)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        if (!IsLowerHex(signingKeyId, 64)) throw new InvalidDataException("The catalog signing key ID is invalid.");
        _ = ParseSignature(signature);
        var payload = JsonSerializer.SerializeToUtf8Bytes(catalog, JsonOptions);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false }))
        {
            WriteEnvelopePrefix(writer, signingKeyId, payload); writer.WriteString("Signature", signature); writer.WriteEndObject();
        }
        return stream.ToArray();
    }
    /// <summary>
    /// The result is the domain bytes followed directly by the envelope bytes. For a 100-byte
    /// envelope, the result is 133 bytes.
    /// </summary>
    public static byte[] CreateSignatureInput(ReadOnlySpan<byte> canonicalUnsignedEnvelope)
    {
        var domain = Encoding.ASCII.GetBytes(SignatureDomain); var result = new byte[domain.Length + canonicalUnsignedEnvelope.Length];
        domain.CopyTo(result, 0); canonicalUnsignedEnvelope.CopyTo(result.AsSpan(domain.Length)); return result;
    }
    /// <summary>
    /// Reads a signed catalog envelope: exact fields, a trusted key, the catalog rules, a signature
    /// over the rebuilt unsigned envelope, and replay against the prior acceptance. A repeat of the
    /// accepted envelope passes only when allowed. Compatibility with this host is reported.
    /// </summary>
    public static VerifiedGameAdapterCatalogV2 VerifyAndParse(ReadOnlySpan<byte> envelopeBytes, IGameAdapterCatalogV2Trust trust, Uri configuredCatalogUri,
        Version currentPeldedexVersion, GameAdapterCatalogV2Acceptance? priorAcceptance = null, bool allowExactReplay = false)
    {
        ArgumentNullException.ThrowIfNull(configuredCatalogUri); ArgumentNullException.ThrowIfNull(currentPeldedexVersion);
        // The reader enforces the size limit, root fields, type, schema, algorithm and key trust,
        // and returns the catalog with the signature text. Catalog rules are checked next, before
        // any signature work.
        var (signingKeyId, signature, catalog) = SignedEnvelopeReader.Read<GameAdapterCatalogV2>(envelopeBytes, MaximumCatalogBytes, RootProperties, CatalogType, SchemaVersion, SigningAlgorithm, trust, JsonOptions, "adapter catalog");
        ValidateCatalogAndThrow(catalog, configuredCatalogUri);
        // The signature is checked over this rebuilt envelope, not over the received bytes. A
        // received envelope therefore verifies only if its catalog serializes back to exactly the
        // signed form.
        var unsigned = WriteCanonicalUnsignedEnvelope(catalog, signingKeyId);
        SignedEnvelopeReader.VerifyAndThrow(trust, signingKeyId, CreateSignatureInput(unsigned), signature, "adapter catalog");
        // A lowercase SHA-256 of the unsigned envelope, 64 hex characters long, which
        // ValidateAcceptance compares and CreateAcceptance stores.
        var unsignedSha256 = Convert.ToHexStringLower(SHA256.HashData(unsigned));
        var exactReplay = ValidateAcceptance(catalog, configuredCatalogUri, trust, unsignedSha256, priorAcceptance);
        // An identical envelope at the accepted sequence is refused unless the caller opts in, for
        // example to re-load a catalog it already holds.
        if (exactReplay && !allowExactReplay) throw new InvalidDataException("The signed adapter catalog repeats an accepted sequence.");
        var minimum = ParseVersion(catalog.MinimumPeldedexVersion, "minimum Peldedex version");
        var maximum = catalog.MaximumPeldedexVersion is null ? null : ParseVersion(catalog.MaximumPeldedexVersion, "maximum Peldedex version");
        // Being incompatible does not cause an error; it is only reported. With current 1.0.0,
        // minimum 0.9.0 and no maximum, IsCompatible is true.
        return new VerifiedGameAdapterCatalogV2 { Catalog = catalog, SigningKeyId = signingKeyId, UnsignedEnvelopeSha256 = unsignedSha256,
            IsCompatible = currentPeldedexVersion >= minimum && (maximum is null || currentPeldedexVersion <= maximum), IsExactReplay = exactReplay };
    }
    /// <summary>
    /// Re-validates the URI so that the stored CatalogUri is always canonical. ValidateAcceptance
    /// later compares it against configuredCatalogUri.AbsoluteUri.
    /// </summary>
    public static GameAdapterCatalogV2Acceptance CreateAcceptance(VerifiedGameAdapterCatalogV2 verified, Uri configuredCatalogUri)
    {
        ArgumentNullException.ThrowIfNull(verified); ArgumentNullException.ThrowIfNull(configuredCatalogUri); ValidateConfiguredCatalogUri(configuredCatalogUri);
        return new GameAdapterCatalogV2Acceptance { CatalogUri = configuredCatalogUri.AbsoluteUri, SigningKeyId = verified.SigningKeyId, Sequence = verified.Catalog.Sequence, UnsignedEnvelopeSha256 = verified.UnsignedEnvelopeSha256 };
    }
    private static void ValidateConfiguredCatalogUri(Uri uri)
    {
        // Requires an HTTPS URI whose original text is already its canonical absolute form. The
        // host must be lowercase ASCII DNS with no trailing dot, and the URI may have no user
        // info, query, fragment, percent-escape, backslash or written port.
        if (!uri.IsAbsoluteUri || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal) || !uri.IsDefaultPort || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || uri.OriginalString.Contains('%') || uri.OriginalString.Contains('\\')
            || !string.Equals(uri.OriginalString, uri.AbsoluteUri, StringComparison.Ordinal) || !string.Equals(uri.IdnHost, uri.Host, StringComparison.Ordinal)
            || !string.Equals(uri.Host, uri.Host.ToLowerInvariant(), StringComparison.Ordinal) || uri.HostNameType != UriHostNameType.Dns || HasExplicitPort(uri.OriginalString)
            || uri.Host.EndsWith('.') || !uri.AbsolutePath.EndsWith("/catalog-v2.json", StringComparison.Ordinal)
            || uri.AbsolutePath[1..].Split('/').Any(segment => segment.Length == 0 || segment is "." or ".."))
            throw new InvalidDataException("The configured catalog URI is not exact canonical HTTPS catalog-v2.json.");
    }
    private static void ValidatePackageUri(GameAdapterCatalogV2Entry entry, Uri configuredCatalogUri)
    {
        // Requires a package URI no longer than 1024 characters that is canonical HTTPS with no
        // escapes, credentials, query or fragment. Its host and port must equal the configured
        // catalog's.
        if (string.IsNullOrEmpty(entry.PackageUri) || entry.PackageUri.Length > 1024 || entry.PackageUri.Contains('%') || entry.PackageUri.Contains('\\')
            || !Uri.TryCreate(entry.PackageUri, UriKind.Absolute, out var package) || !string.Equals(package.AbsoluteUri, entry.PackageUri, StringComparison.Ordinal)
            || !string.Equals(package.Scheme, Uri.UriSchemeHttps, StringComparison.Ordinal) || !package.IsDefaultPort || !string.IsNullOrEmpty(package.UserInfo)
            || !string.IsNullOrEmpty(package.Query) || !string.IsNullOrEmpty(package.Fragment) || !string.Equals(package.IdnHost, configuredCatalogUri.IdnHost, StringComparison.Ordinal)
            || package.Port != configuredCatalogUri.Port)
            throw new InvalidDataException("A package URI is not canonical same-origin HTTPS.");
        var root = configuredCatalogUri.AbsoluteUri[..^"catalog-v2.json".Length];
        // The package URI is fully determined by its signed fields. An example is root +
        // "games/pkg-a/1.2.3/" + the 64-hex archive hash + ".peldedex-game".
        var expected = $"{root}games/{entry.PackageId}/{entry.PackageVersion}/{entry.ArchiveSha256}.peldedex-game";
        if (!string.Equals(entry.PackageUri, expected, StringComparison.Ordinal)) throw new InvalidDataException("A package URI does not match its exact signed ID/version/archive-hash path.");
    }
    /// <summary>
    /// Returns true only for an exact replay of the accepted envelope and false for no prior
    /// acceptance or a newer sequence. It throws on a lower sequence, or on the same sequence with
    /// a different hash.
    /// </summary>
    private static bool ValidateAcceptance(GameAdapterCatalogV2 catalog, Uri configuredCatalogUri, IGameAdapterCatalogV2Trust trust, string unsignedSha256, GameAdapterCatalogV2Acceptance? prior)
    {
        if (prior is null) return false;
        // The prior record must belong to this endpoint, use a key the trust still accepts, and be
        // well formed; otherwise it cannot be relied on.
        if (!string.Equals(prior.CatalogUri, configuredCatalogUri.AbsoluteUri, StringComparison.Ordinal) || !GameAdapterTrustKeys.Accepts(trust, prior.SigningKeyId) || prior.Sequence < 1 || !IsLowerHex(prior.UnsignedEnvelopeSha256, 64))
            throw new InvalidDataException("Catalog high-water evidence belongs to a different endpoint/key or is invalid.");
        if (catalog.Sequence < prior.Sequence) throw new InvalidDataException("The signed adapter catalog attempts sequence rollback.");
        if (catalog.Sequence != prior.Sequence) return false;
        if (!string.Equals(prior.UnsignedEnvelopeSha256, unsignedSha256, StringComparison.Ordinal)) throw new InvalidDataException("The signed adapter catalog equivocates at an accepted sequence.");
        return true;
    }
    private static bool HasExplicitPort(string absoluteUri)
    {
        var prefix = Uri.UriSchemeHttps + Uri.SchemeDelimiter;
        if (!absoluteUri.StartsWith(prefix, StringComparison.Ordinal)) return true;
        var end = absoluteUri.IndexOf('/', prefix.Length);
        return (end < 0 ? absoluteUri[prefix.Length..] : absoluteUri[prefix.Length..end]).Contains(':');
    }
    private static void WriteEnvelopePrefix(Utf8JsonWriter writer, string signingKeyId, ReadOnlySpan<byte> payload)
    {
        writer.WriteStartObject(); writer.WriteNumber("SchemaVersion", SchemaVersion); writer.WriteString("CatalogType", CatalogType);
        // Writes the payload bytes as raw JSON, with validation left on, so the envelope embeds
        // exactly the serializer's output.
        writer.WriteString("SigningAlgorithm", SigningAlgorithm); writer.WriteString("SigningKeyId", signingKeyId); writer.WritePropertyName("Payload"); writer.WriteRawValue(payload, skipInputValidation: false);
    }
    private static void RequireExactProperties(JsonElement element, IReadOnlyList<string> expected, string description)
    {
        if (element.ValueKind != JsonValueKind.Object || !element.EnumerateObject().Select(property => property.Name).SequenceEqual(expected, StringComparer.Ordinal))
            throw new InvalidDataException($"The {description} fields, order, or duplicates are invalid.");
    }
    private static void EnsureNoDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject()) { if (!names.Add(property.Name)) throw new InvalidDataException("The adapter catalog contains a duplicate JSON property."); EnsureNoDuplicateProperties(property.Value); }
        }
        else if (element.ValueKind == JsonValueKind.Array) foreach (var item in element.EnumerateArray()) EnsureNoDuplicateProperties(item);
    }
    private static byte[] ParseSignature(string value)
    {
        // Accepts 80 to 120 ASCII characters of Base64 that decode to 64 to 80 bytes.
        if (string.IsNullOrEmpty(value) || value.Length is < 80 or > 120 || value.Any(character => character > 127)) throw new InvalidDataException("The adapter catalog signature text is invalid.");
        byte[] signature;
        try { signature = Convert.FromBase64String(value); }
        catch (FormatException error) { throw new InvalidDataException("The adapter catalog signature is not Base64.", error); }
        // The round-trip comparison rejects any text that does not re-encode identically, such as
        // text with whitespace.
        if (signature.Length is < 64 or > 80 || Convert.ToBase64String(signature) != value) throw new InvalidDataException("The adapter catalog signature is not canonical DER/Base64.");
        return signature;
    }
    private static Version ParseVersion(string? value, string description)
    {
        if (string.IsNullOrEmpty(value)) throw new InvalidDataException($"The catalog {description} is absent.");
        var parts = value.Split('.');
        // Each part is 1 to 9 ASCII digits with no leading zero, so "1.02.3", "1.2" and "+1.2.3"
        // fail. Nine digits at most keeps int.TryParse within range.
        if (parts.Length != 3 || parts.Any(component => component is not { Length: >= 1 and <= 9 } || (component.Length > 1 && component[0] == '0') || component.Any(character => character is < '0' or > '9'))
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out var major) || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out var minor)
            || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var patch))
            throw new InvalidDataException($"The catalog {description} is not a canonical three-part numeric version.");
        return new Version(major, minor, patch);
    }
    /// <summary>
    /// Lowercase letters, digits and single hyphens, starting and ending with a letter or digit.
    /// "pkg-a" passes; "pkg--a" and "-pkg" fail.
    /// </summary>
    private static bool IsIdentifier(string? value, int maximum) => !string.IsNullOrEmpty(value) && value.Length <= maximum && value[0] is (>= 'a' and <= 'z') or (>= '0' and <= '9')
        && value[^1] is (>= 'a' and <= 'z') or (>= '0' and <= '9') && !value.Contains("--", StringComparison.Ordinal) && value.All(character => character is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-');
    private static bool IsLowerHex(string? value, int length) => value is not null && value.Length == length && value.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
    /// <summary>
    /// No renaming policy, no ignored members, and no unknown properties, so an extra payload field
    /// fails deserialization. Nesting is limited to a depth of 10.
    /// </summary>
    private static JsonSerializerOptions CreateJsonOptions() => new()
    {
        PropertyNamingPolicy = null,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 10,
        Converters = { new CanonicalUtcSecondsConverter() }
    };
    /// <summary>
    /// Keeps PublishedAt as exact whole-second UTC text ending in 'Z', both when reading and when
    /// writing.
    /// </summary>
    private sealed class CanonicalUtcSecondsConverter : JsonConverter<DateTimeOffset>
    {
        /// <summary>
        /// Parsing is exact. Offsets other than the literal 'Z', fractional seconds and other
        /// layouts make TryParseExact fail, and a JsonException is thrown.
        /// </summary>
        public override DateTimeOffset Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => DateTimeOffset.TryParseExact(reader.GetString(), "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value) ? value : throw new JsonException("PublishedAt must use canonical UTC seconds.");
        public override void Write(Utf8JsonWriter writer, DateTimeOffset value, JsonSerializerOptions options)
        {
            // Values that could not be written back unchanged in the seconds-only UTC form are
            // refused.
            if (value.Offset != TimeSpan.Zero || value.Ticks % TimeSpan.TicksPerSecond != 0) throw new JsonException("PublishedAt must use canonical UTC seconds.");
            writer.WriteStringValue(value.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture));
        }
    }
}

/// <summary>
/// The result of VerifyAndParse: the catalog with the key ID and envelope hash that
/// CreateAcceptance needs, whether this host's version falls in the catalog's range, and whether
/// the envelope matched the prior acceptance exactly.
/// </summary>
public sealed record VerifiedGameAdapterCatalogV2
{
    public required GameAdapterCatalogV2 Catalog { get; init; } public required string SigningKeyId { get; init; }
    public required string UnsignedEnvelopeSha256 { get; init; } public bool IsCompatible { get; init; } public bool IsExactReplay { get; init; }
}
