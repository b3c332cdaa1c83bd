/*
 * Signs licence documents with a fresh P-256 key and checks when LicenceTrust returns a licence.
 * It must do so only when the key id is pinned, the signature verifies over the kind-tagged
 * payload, and the installation matches.
 */
using System.Security.Cryptography;
using System.Text;
using Peldedex.Core.Licensing;

namespace Peldedex.Tests.Core;

public sealed class LicenceTrustTests
{
    private const string LicenceJson =
        """{"licenceId":"0123456789abcdef0123456789abcdef","installation":"install-1","machine":"machine-1","issuedAtUtc":"2026-01-01T00:00:00Z","expiresAtUtc":"2027-01-01T00:00:00Z","renewAfterUtc":"2026-12-01T00:00:00Z","confirmed":true,"seats":1,"cameFromDemo":false,"source":"purchase"}""";

    /// <summary>
    /// The document is the base64 of the JSON's UTF-8 bytes. The signed bytes are the ASCII text
    /// "peldedex-" + kind + "-v1." + that base64, for example "peldedex-licence-v1.&lt;base64&gt;",
    /// signed as a DER sequence. Because the kind is part of the signed text, a signature made for
    /// one kind does not verify as another.
    /// </summary>
    private static SignedDocument Sign(ECDsa key, string kind, string json, string keyId = "test-key")
    {
        var document = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        var signature = key.SignData(Encoding.ASCII.GetBytes("peldedex-" + kind + "-v1." + document),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return new SignedDocument(1, document, Convert.ToBase64String(signature), keyId);
    }

    [Fact]
    public void OnlyALicenceSignedByAPinnedKeyForThisInstallationReads()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var trust = new LicenceTrust(new Dictionary<string, string> { ["test-key"] = key.ExportSubjectPublicKeyInfoPem() });
        var signed = Sign(key, "licence", LicenceJson);

        // Passes only for the matching installation and machine.
        Assert.Equal("purchase", trust.ReadLicence(signed, "install-1", "machine-1")?.Source);
        // The null cases in order are: another installation; a re-encoded document with seats 9
        // under the old signature; a "refusal" signature; an unpinned key id; and the built-in
        // Official trust given this test key's signature.
        Assert.Null(trust.ReadLicence(signed, "install-2", "machine-1"));
        Assert.Null(trust.ReadLicence(signed with { Document = Convert.ToBase64String(Encoding.UTF8.GetBytes(LicenceJson.Replace("\"seats\":1", "\"seats\":9"))) }, "install-1", "machine-1"));
        Assert.Null(trust.ReadLicence(Sign(key, "refusal", LicenceJson), "install-1", "machine-1"));
        Assert.Null(trust.ReadLicence(Sign(key, "licence", LicenceJson, "other-key"), "install-1", "machine-1"));
        Assert.Null(LicenceTrust.Official.ReadLicence(signed with { KeyId = "licence-2026-11" }, "install-1", "machine-1"));
    }
}
