/*
 * Tests that a router grant is accepted only when its signed document verifies under a pinned
 * public key named by its key id, and only when its family matches the one asked for. The test
 * signs its own document with a fresh P-256 key. The grant must therefore fail against the default
 * pins and pass once that key is pinned.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Peldedex.Core.Licensing;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Tests.Core;

public sealed class RouterGrantTests
{
    /// <summary>A grant reads only under a pinned key and for its own family; peldedex.ca's keys are pinned by default.</summary>
    [Fact]
    public void GrantReadsOnlyUnderAPinnedKeyForItsFamily()
    {
        const string document = """{"kind":"router-grant","installation":"i","family":"mikrotik-rest","licensed":true,"issuedAtUtc":"2026-12-01T00:00:00Z"}""";
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var signature = forger.SignData(Encoding.UTF8.GetBytes(document), HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
        var signed = new SignedDocument(1, document, Convert.ToBase64String(signature), "licence-2026-11");
        // The header form is the serialized SignedDocument in base64url without padding, which is
        // the form ReadHeader parses.
        var header = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(signed))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

        // Under the default pins the fresh key's signature is refused, both through the header and
        // with an unknown key id.
        Assert.Null(RouterGrant.ReadHeader(header, "mikrotik-rest"));
        Assert.Null(RouterGrant.Read(signed with { KeyId = "unknown" }, "mikrotik-rest"));

        var pinned = new Dictionary<string, string> { ["test-key"] = forger.ExportSubjectPublicKeyInfoPem() };
        Assert.Equal("i", RouterGrant.Read(signed with { KeyId = "test-key" }, "mikrotik-rest", pinned)?.Installation);
        // The signature is still valid, but the document's family differs from the one requested,
        // so the grant is refused.
        Assert.Null(RouterGrant.Read(signed with { KeyId = "test-key" }, "upnp-igd", pinned));
    }
}
