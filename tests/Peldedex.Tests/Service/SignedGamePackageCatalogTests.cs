/*
 * Tests the catalog codec's signing round trip. The catalog is written unsigned with its key id,
 * the signature input is built from that form, and a P-256 key signs it. The result is then
 * written in canonical form with the base64 signature. Reading verifies through a trust object
 * that holds one key and one key id. It must restore the sequence and packages, and it must throw
 * InvalidDataException for a one-letter text change or for a different key id.
 */
using System.Security.Cryptography;
using System.Text;
using Peldedex.Service;

namespace Peldedex.Tests.Service;

public sealed class SignedGamePackageCatalogTests
{
    /// <summary>
    /// Holds exactly one key id. The final assertion shows that a catalog naming another id is
    /// refused even when this same key signed it.
    /// </summary>
    private sealed class Trust(ECDsa key, string keyId) : IGamePackageCatalogTrust
    {
        public string SigningKeyId => keyId;

        /// <summary>
        /// Verification expects the DER sequence format that Sign produces. A signature in the
        /// other .NET format, IEEE P1363, would not verify.
        /// </summary>
        public bool Verify(ReadOnlySpan<byte> content, ReadOnlySpan<byte> signature) =>
            key.VerifyData(content, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }

    private static readonly SignedGamePackageCatalog Catalog = new(
        7,
        new DateTimeOffset(2026, 3, 1, 12, 0, 0, TimeSpan.Zero),
        "0.9.0",
        null,
        [
            new OnlineGamePackageDescription("core-keeper", true, 10, "Core Keeper", "A mining sandbox."),
            new OnlineGamePackageDescription("valheim", false, 20, "Valheim", "A Viking survival game."),
        ]);

    private static byte[] Sign(ECDsa key, string keyId, SignedGamePackageCatalog catalog)
    {
        // Signing starts from the unsigned form that already names keyId, so the key id is part of
        // what the signature covers.
        var input = SignedGamePackageCatalogCodec.CreateSignatureInput(SignedGamePackageCatalogCodec.WriteUnsigned(catalog, keyId));
        var signature = key.SignData(input, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return SignedGamePackageCatalogCodec.WriteCanonical(catalog, keyId, Convert.ToBase64String(signature));
    }

    [Fact]
    public void A_signed_catalog_reads_back_and_a_changed_or_foreign_one_is_refused()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var trust = new Trust(key, "gallery-1");
        var signed = Sign(key, "gallery-1", Catalog);

        var read = SignedGamePackageCatalogCodec.Read(signed, trust);
        Assert.Equal(7, read.Sequence);
        Assert.Equal(Catalog.Packages, read.Packages);
        // Against the catalog's "0.9.0", a 0.9.5 build counts as compatible and a 0.8.9 build does
        // not.
        Assert.True(SignedGamePackageCatalogCodec.IsCompatible(read, new Version(0, 9, 5)));
        Assert.False(SignedGamePackageCatalogCodec.IsCompatible(read, new Version(0, 8, 9)));

        // One changed letter in the payload breaks the signature.
        var tampered = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(signed).Replace("A mining sandbox.", "A mining sandbax."));
        Assert.Throws<InvalidDataException>(() => SignedGamePackageCatalogCodec.Read(tampered, trust));

        // A catalog signed under another key id is not trusted, whatever its signature.
        Assert.Throws<InvalidDataException>(() => SignedGamePackageCatalogCodec.Read(Sign(key, "gallery-2", Catalog), trust));
    }
}
