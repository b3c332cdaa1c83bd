/*
 * Pins a small fixed set of P-256 ECDSA public keys and uses them to check signatures on adapter
 * catalogs and adapter packages. The base class validates every key once at construction, so an
 * instance that exists holds only well-formed keys whose SHA-256 identity matches its pin. Derived
 * classes supply their key pairs in a fixed order; the first pair becomes the default signing key.
 * The resolver hands the package trust out only for the one pinned publisher name.
 */
using System.Security.Cryptography;
using Peldedex.Core.Packages;

namespace Peldedex.Service;

/// <summary>
/// Fixed cryptographic trust verifies signatures only. Trust must never
/// update itself from operator, authenticated-service, or third-party data.
/// </summary>
internal abstract class EmbeddedEcdsaP256Trust
{
    /// <summary>
    /// Stored in constructor order; each entry keeps the raw SPKI bytes, which are re-imported on
    /// every verification.
    /// </summary>
    private readonly (string KeyId, byte[] PublicKey)[] _keys;

    protected EmbeddedEcdsaP256Trust(
        params (string PublicKeyBase64, string PinnedKeyId)[] keys)
    {
        // Between one and four keys are allowed; an empty or null list fails here, before any key
        // is parsed.
        if (keys is null || keys.Length is < 1 or > 4)
        {
            throw new InvalidOperationException(
                "The embedded adapter trust key list is invalid.");
        }

        // Ordinal set used only to reject a key ID that appears twice in the list.
        var keyIds = new HashSet<string>(StringComparer.Ordinal);
        _keys = new (string KeyId, byte[] PublicKey)[keys.Length];
        for (var index = 0; index < keys.Length; index++)
        {
            (var publicKeyBase64, var pinnedKeyId) = keys[index];
            // A pin must be exactly 64 lowercase hex characters, which is the length of a
            // lowercase hex SHA-256 digest, so uppercase pins are rejected.
            if (string.IsNullOrWhiteSpace(publicKeyBase64)
                || pinnedKeyId.Length != 64
                || pinnedKeyId.Any(character =>
                    character is not (>= '0' and <= '9' or >= 'a' and <= 'f'))
                || !keyIds.Add(pinnedKeyId))
            {
                throw new InvalidOperationException(
                    "The embedded adapter trust identity is invalid.");
            }

            var spki = Convert.FromBase64String(publicKeyBase64);
            using var key = ECDsa.Create();
            // Import then re-export, so the hash is taken over the key's own encoding rather than
            // the input bytes.
            key.ImportSubjectPublicKeyInfo(spki, out var consumed);
            var derivedKeyId = Convert.ToHexStringLower(
                SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
            // The consumed count must equal the buffer length, so bytes trailing after a valid
            // SPKI also fail the check.
            if (consumed != spki.Length
                || key.KeySize != 256
                || !string.Equals(derivedKeyId, pinnedKeyId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "The embedded adapter public key does not match its pinned identity.");
            }

            _keys[index] = (pinnedKeyId, spki);
        }

        // Keeps the constructor order, so with the host pair first, SigningKeyIds is [host, vm].
        SigningKeyIds = _keys.Select(key => key.KeyId).ToArray();
    }

    /// <summary>
    /// Returns the first pair's ID, which for both derived classes equals their HostSigningKeyId.
    /// </summary>
    public string SigningKeyId => SigningKeyIds[0];
    public IReadOnlyList<string> SigningKeyIds { get; }

    /// <summary>
    /// A null ID is reported as not accepted rather than passed to the ordinal comparer.
    /// </summary>
    public bool Accepts(string signingKeyId)
        => signingKeyId is not null &&
            SigningKeyIds.Contains(signingKeyId, StringComparer.Ordinal);

    /// <summary>
    /// Tries each key in order and returns true on the first match; a signature valid under none of
    /// the keys returns false.
    /// </summary>
    public bool Verify(
        ReadOnlySpan<byte> content,
        ReadOnlySpan<byte> signature)
    {
        foreach ((var keyId, _) in _keys)
        {
            if (Verify(keyId, content, signature))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns false when no stored ID matches, including for a null ID.
    /// </summary>
    public bool Verify(
        string signingKeyId,
        ReadOnlySpan<byte> content,
        ReadOnlySpan<byte> signature)
    {
        foreach ((var keyId, var spki) in _keys)
        {
            if (!string.Equals(keyId, signingKeyId, StringComparison.Ordinal))
            {
                continue;
            }

            try
            {
                using var key = ECDsa.Create();
                key.ImportSubjectPublicKeyInfo(spki, out var consumed);
                // The signature must be a DER-encoded ECDSA pair over a SHA-256 digest; a raw
                // concatenated r||s signature does not verify in this format.
                return consumed == spki.Length
                    && key.VerifyData(
                        content,
                        signature,
                        HashAlgorithmName.SHA256,
                        DSASignatureFormat.Rfc3279DerSequence);
            }
            catch (CryptographicException)
            {
                // A malformed signature or key is reported as a failed verification instead of
                // propagating.
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns a copy, so callers cannot alter the stored key bytes.
    /// </summary>
    internal byte[] ExportSubjectPublicKeyInfo()
        => _keys[0].PublicKey.ToArray();

    /// <summary>
    /// LINQ Single throws InvalidOperationException when no stored key has this ID.
    /// </summary>
    internal byte[] ExportSubjectPublicKeyInfo(string signingKeyId)
        => _keys.Single(key => string.Equals(
            key.KeyId,
            signingKeyId,
            StringComparison.Ordinal)).PublicKey.ToArray();
}

/// <summary>
/// Service-fixed catalog trust. It verifies the signature of the operator-supplied
/// catalog but cannot select keys.
/// </summary>
internal sealed class EmbeddedGameAdapterCatalogV2Trust
    : EmbeddedEcdsaP256Trust, IGameAdapterCatalogV2TrustList, IGameAdapterCatalogV2Trust
{
    internal const string HostSigningKeyId =
        "a0940767fe77ac5919921577b80ec5cfd8243c1fd82626ba9c446a0e2425dc82";
    private const string HostSubjectPublicKeyInfoBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEXUuUgZUIb1LJsNxbrF5ydl7rGJ4dz0EtWLLsmADzGgf2lnCrwG+KvZac1GX6bdm8iCj02YXum264SwOKnxyowQ==";
    internal const string VmSigningKeyId =
        "2dc851f06ccd1b021251efcb926a357cec4f19e90ddb033ad78be4399301bec3";
    private const string VmSubjectPublicKeyInfoBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEozfl7qEjBS659RXaZU30FW6Z07ud5ZPJmwqINgx8v+ai912WeEB2OVwQYKOqD2Ajbz7nHmOV8HpsqYvrH6GS4g==";
    /// <summary>
    /// Equals the first pair passed to the base constructor, so it matches SigningKeyId.
    /// </summary>
    internal const string PinnedSigningKeyId = HostSigningKeyId;

    internal EmbeddedGameAdapterCatalogV2Trust()
        : base(
            (HostSubjectPublicKeyInfoBase64, HostSigningKeyId),
            (VmSubjectPublicKeyInfoBase64, VmSigningKeyId))
    {
    }
}

/// <summary>
/// Service-fixed package trust. Keys and the built-in
/// Peldedex publisher are compiled in; runtime data may select only entries
/// accepted by this catalog.
/// </summary>
internal sealed class EmbeddedPeldedexOfficialGameAdapterPackageV2Trust
    : EmbeddedEcdsaP256Trust, IGameAdapterPackageV2TrustList, IGameAdapterPackageV2Trust
{
    internal const string PinnedPublisherId = "peldedex-official";

    internal const string HostSigningKeyId =
        "3c39b112c20e44ed80bee98c07dde1906b17763f4359c1843449517895758adc";
    private const string HostSubjectPublicKeyInfoBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEy02JZ8mCIXI3YfvdJLqjiko2EKGZhDp+KvVWT3al99sjEWdPVt1ka70337V1B8pqmwpXJYHbygRCaMZCCkBrnA==";
    internal const string VmSigningKeyId =
        "be140146c723c884b65db0115554e079d8e56933046b37903fad08d3526a3e51";
    private const string VmSubjectPublicKeyInfoBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEQv4d90doq+VAALdVFHLYKy+t+c7MHgEP/hhau+hc26ojGKK1cTgYNVm4U/Xup6ZVt4l9e3Gt4AgIwdI70Xp0YQ==";
    internal const string PinnedSigningKeyId = HostSigningKeyId;

    internal EmbeddedPeldedexOfficialGameAdapterPackageV2Trust()
        : base(
            (HostSubjectPublicKeyInfoBase64, HostSigningKeyId),
            (VmSubjectPublicKeyInfoBase64, VmSigningKeyId))
    {
        // The IDs must match in both count and order, so a reordered list also fails construction.
        if (!SigningKeyIds.SequenceEqual(
                EnshroudedRoleCredentialProvider.OfficialSigningKeyIds,
                StringComparer.Ordinal))
        {
            throw new InvalidOperationException(
                "The official package trust list and the role-credential key list disagree.");
        }
    }

    public string PublisherId => PinnedPublisherId;

    /// <summary>
    /// Constant pattern match against the two compiled-in IDs; null or any other string returns
    /// false.
    /// </summary>
    internal static bool IsOfficialSigningKeyId(string signingKeyId)
        => signingKeyId
            is HostSigningKeyId
            or VmSigningKeyId;
}

/// <summary>
/// Maps only the service-pinned publisher to service-pinned trust. Client or
/// raw metadata identifiers cannot select, expand, or override any entry.
/// </summary>
internal sealed class EmbeddedGameAdapterPackageV2TrustResolver
    : IGameAdapterPackageV2TrustResolver
{
    private readonly EmbeddedPeldedexOfficialGameAdapterPackageV2Trust _trust;

    public EmbeddedGameAdapterPackageV2TrustResolver(
        EmbeddedPeldedexOfficialGameAdapterPackageV2Trust trust)
    {
        _trust = trust
            ?? throw new ArgumentNullException(nameof(trust));
    }

    /// <summary>
    /// Only an exact ordinal match returns the trust; different casing, other names or null yield
    /// null.
    /// </summary>
    public IGameAdapterPackageV2Trust? Resolve(string publisherId)
        => string.Equals(
            publisherId,
            EmbeddedPeldedexOfficialGameAdapterPackageV2Trust.PinnedPublisherId,
            StringComparison.Ordinal)
            ? _trust
            : null;
}
