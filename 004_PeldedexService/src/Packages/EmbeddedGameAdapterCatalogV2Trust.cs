/*
 * Holds fixed lists of ECDSA P-256 public keys and checks signatures against them. Each key is
 * pinned to the lowercase hex SHA-256 of its re-exported SubjectPublicKeyInfo. The base class
 * validates every key in its constructor and throws on any malformed list or key, so a bad
 * embedded key fails when the type is created rather than later at verification. Two sealed
 * subclasses supply key pairs, one for catalogs and one for official packages. The resolver hands
 * out the package list only for its pinned publisher identifier.
 */
using System.Security.Cryptography;
using Peldedex.Core.Packages;

namespace Peldedex.Service.Packages;

internal abstract class EmbeddedEcdsaP256Trust
{
    /// <summary>
    /// Key IDs paired with the raw SubjectPublicKeyInfo bytes as supplied, kept in constructor
    /// order and filled only in the constructor.
    /// </summary>
    private readonly (string KeyId, byte[] PublicKey)[] _keys;

    protected EmbeddedEcdsaP256Trust(
        params (string SubjectPublicKeyInfoBase64, string KeyId)[] keys)
    {
        // One to four keys are accepted; a null list, an empty list or one with five or more keys
        // throws.
        if (keys is null || keys.Length is < 1 or > 4)
        {
            throw new InvalidOperationException(
                "The embedded adapter trust key list is invalid.");
        }
        // Records IDs already seen, so two entries with the same key ID throw.
        var identities = new HashSet<string>(StringComparer.Ordinal);
        _keys = new (string, byte[])[keys.Length];
        for (int index = 0; index < keys.Length; index++)
        {
            var (publicKeyBase64, keyId) = keys[index];
            // The ID must be exactly 64 lowercase hex characters, the length of a hex SHA-256
            // digest. Uppercase hex is refused, and blank key text throws here before any
            // decoding.
            if (string.IsNullOrWhiteSpace(publicKeyBase64) || keyId.Length != 64
                || keyId.Any(character
                    => character is not (>= '0' and <= '9' or >= 'a' and <= 'f'))
                || !identities.Add(keyId))
            {
                throw new InvalidOperationException(
                    "The embedded adapter trust identity is invalid.");
            }

            // Invalid Base64 makes FromBase64String throw FormatException, and malformed key bytes
            // make the import throw, so construction fails either way.
            var publicKey = Convert.FromBase64String(publicKeyBase64);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out int consumed);
            // The digest is taken over the library's re-encoding of the imported key rather than
            // over the supplied bytes.
            var digest = Convert.ToHexStringLower(
                SHA256.HashData(ecdsa.ExportSubjectPublicKeyInfo()));
            // Trailing bytes after the key structure, a curve size other than 256 bits, or a
            // digest that differs from the pinned ID each throw.
            if (consumed != publicKey.Length || ecdsa.KeySize != 256
                || !string.Equals(digest, keyId, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "The embedded adapter public key does not match its pinned identity.");
            }
            _keys[index] = (keyId, publicKey);
        }
        SigningKeyIds = _keys.Select(key => key.KeyId).ToArray();
    }

    /// <summary>
    /// The first key in constructor order.
    /// </summary>
    public string SigningKeyId => SigningKeyIds[0];
    public IReadOnlyList<string> SigningKeyIds { get; }

    /// <summary>
    /// Uses an ordinal, case-sensitive match against the pinned IDs; a null ID gives false.
    /// </summary>
    public bool Accepts(string signingKeyId) =>
        signingKeyId is not null && SigningKeyIds.Contains(
            signingKeyId, StringComparer.Ordinal);

    /// <summary>
    /// Tries each pinned key in order and returns true at the first one that verifies, so a
    /// signature from any listed key is accepted.
    /// </summary>
    public bool Verify(ReadOnlySpan<byte> content, ReadOnlySpan<byte> signature)
    {
        foreach (var (keyId, _) in _keys)
        {
            if (Verify(keyId, content, signature))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Checks only the key whose ID matches exactly; an unknown ID returns false without trying the
    /// other keys.
    /// </summary>
    public bool Verify(
        string signingKeyId,
        ReadOnlySpan<byte> content,
        ReadOnlySpan<byte> signature)
    {
        foreach (var (keyId, publicKey) in _keys)
        {
            if (!string.Equals(keyId, signingKeyId, StringComparison.Ordinal))
            {
                continue;
            }
            try
            {
                // A fresh ECDsa is imported from the stored bytes on each call. The signature must
                // be a DER-encoded sequence over a SHA-256 hash of the content, so a raw
                // concatenated r and s signature does not verify.
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportSubjectPublicKeyInfo(publicKey, out int consumed);
                return consumed == publicKey.Length && ecdsa.VerifyData(
                    content,
                    signature,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.Rfc3279DerSequence);
            }
            catch (CryptographicException)
            {
                // Library errors during import or verification are reported as a failed
                // verification rather than thrown.
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns a copy of the first key's bytes, so callers cannot alter the stored key.
    /// </summary>
    internal byte[] ExportSubjectPublicKeyInfo() =>
        _keys[0].PublicKey.ToArray();

    /// <summary>
    /// Throws InvalidOperationException when no key has the given ID, unlike Accepts, which returns
    /// false.
    /// </summary>
    internal byte[] ExportSubjectPublicKeyInfo(string signingKeyId) =>
        _keys.Single(key => string.Equals(
            key.KeyId, signingKeyId, StringComparison.Ordinal)).PublicKey.ToArray();
}

/// <summary>
/// The constructor passes the host key first, so SigningKeyId and the parameterless export both use
/// it.
/// </summary>
internal sealed class EmbeddedGameAdapterCatalogV2Trust :
    EmbeddedEcdsaP256Trust,
    IGameAdapterCatalogV2TrustList,
    IGameAdapterCatalogV2Trust
{
    // Two pinned operator keys: the public release builder's and a private
    // build-VM key. Verification tries accepted keys in array order.
    internal const string HostSigningKeyId =
        "a0940767fe77ac5919921577b80ec5cfd8243c1fd82626ba9c446a0e2425dc82";
    private const string HostSubjectPublicKeyInfoBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEXUuU" +
        "gZUIb1LJsNxbrF5ydl7rGJ4dz0EtWLLsmADzGgf2" +
        "lnCrwG+KvZac1GX6bdm8iCj02YXum264SwOKnxyo" +
        "wQ==";
    internal const string VmSigningKeyId =
        "2dc851f06ccd1b021251efcb926a357cec4f19e90ddb033ad78be4399301bec3";
    private const string VmSubjectPublicKeyInfoBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEozfl" +
        "7qEjBS659RXaZU30FW6Z07ud5ZPJmwqINgx8v+ai" +
        "912WeEB2OVwQYKOqD2Ajbz7nHmOV8HpsqYvrH6GS" +
        "4g==";
    /// <summary>
    /// Same value as HostSigningKeyId, which is the first key passed to the base constructor.
    /// </summary>
    internal const string PinnedSigningKeyId =
        HostSigningKeyId;

    internal EmbeddedGameAdapterCatalogV2Trust()
        : base(
            (HostSubjectPublicKeyInfoBase64, HostSigningKeyId),
            (VmSubjectPublicKeyInfoBase64, VmSigningKeyId))
    {
    }
}

/// <summary>
/// Package signature keys for the single publisher it serves; construction also requires its key
/// list to match another provider's list.
/// </summary>
internal sealed class EmbeddedPeldedexOfficialGameAdapterPackageV2Trust :
    EmbeddedEcdsaP256Trust,
    IGameAdapterPackageV2TrustList,
    IGameAdapterPackageV2Trust
{
    internal const string PinnedPublisherId = "peldedex-official";
    internal const string HostSigningKeyId =
        "3c39b112c20e44ed80bee98c07dde1906b17763f4359c1843449517895758adc";
    private const string HostSubjectPublicKeyInfoBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEy02J" +
        "Z8mCIXI3YfvdJLqjiko2EKGZhDp+KvVWT3al99sj" +
        "EWdPVt1ka70337V1B8pqmwpXJYHbygRCaMZCCkBr" +
        "nA==";
    internal const string VmSigningKeyId =
        "be140146c723c884b65db0115554e079d8e56933046b37903fad08d3526a3e51";
    private const string VmSubjectPublicKeyInfoBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEQv4d" +
        "90doq+VAALdVFHLYKy+t+c7MHgEP/hhau+hc26oj" +
        "GKK1cTgYNVm4U/Xup6ZVt4l9e3Gt4AgIwdI70Xp0" +
        "YQ==";
    internal const string PinnedSigningKeyId = HostSigningKeyId;

    internal EmbeddedPeldedexOfficialGameAdapterPackageV2Trust()
        : base(
            (HostSubjectPublicKeyInfoBase64, HostSigningKeyId),
            (VmSubjectPublicKeyInfoBase64, VmSigningKeyId))
    {
        // The comparison is ordinal and order-sensitive: both lists must hold the same IDs in the
        // same order, host first, or construction throws.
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
    /// Compares against the constant IDs directly, so it needs no instance; a null argument returns
    /// false.
    /// </summary>
    internal static bool IsOfficialSigningKeyId(string signingKeyId) =>
        signingKeyId == HostSigningKeyId || signingKeyId == VmSigningKeyId;
}

internal sealed class EmbeddedGameAdapterPackageV2TrustResolver
    : IGameAdapterPackageV2TrustResolver
{
    private readonly EmbeddedPeldedexOfficialGameAdapterPackageV2Trust _trust;

    public EmbeddedGameAdapterPackageV2TrustResolver(
        EmbeddedPeldedexOfficialGameAdapterPackageV2Trust trust)
    {
        _trust = trust ?? throw new ArgumentNullException(nameof(trust));
    }

    /// <summary>
    /// Returns the official package key list only for an exact, case-sensitive publisher ID match;
    /// every other ID, including null, gets null.
    /// </summary>
    public IGameAdapterPackageV2Trust? Resolve(string publisherId) =>
        string.Equals(publisherId, EmbeddedPeldedexOfficialGameAdapterPackageV2Trust
            .PinnedPublisherId, StringComparison.Ordinal)
            ? _trust
            : null;
}
