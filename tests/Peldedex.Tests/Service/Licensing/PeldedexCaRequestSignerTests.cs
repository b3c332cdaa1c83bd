/*
 * Checks how PeldedexCaRequestSigner puts a proof header on outgoing requests using the
 * installation's key, with a licence server handler that refuses everything. A registered
 * installation signs locally without contacting the server. An unregistered one first tries to
 * register at the licence base URI, and when that is refused it leaves the request unsigned and
 * stores no record. ShouldRetry reads a refusal body, decides whether a second attempt is
 * worthwhile, and can clear the stored registration as it does so.
 */
using System.Buffers.Text;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Peldedex.Core.Licensing;
using Peldedex.Service.Licensing;
using Peldedex.Stubs.LicenceServer;

namespace Peldedex.Tests.Service.Licensing;

public class PeldedexCaRequestSignerTests : IDisposable
{
    /// <summary>
    /// A random file name in the temp folder for the licence path. Dispose deletes it, and
    /// File.Delete does not throw when no test created the file.
    /// </summary>
    private readonly string _licence = Path.Combine(Path.GetTempPath(), "peldedex-signer-" + Guid.NewGuid().ToString("N") + ".json");
    private readonly RefusingLicenceServerHandler _server = new();
    private readonly Identity _identity = new();

    public void Dispose() => File.Delete(_licence);

    /// <summary>
    /// A new signer for each call, sharing _identity and _server, so a record set on the identity
    /// before the call is what the signer sees.
    /// </summary>
    private PeldedexCaRequestSigner Signer() => new(_identity, new HttpClient(_server),
        new Uri("http://127.0.0.1:9/peldedex/licence/v2/"), _licence, TimeProvider.System,
        NullLogger<PeldedexCaRequestSigner>.Instance);

    [Fact]
    public async Task ARegisteredInstallationSignsTheRequestWithItsKey()
    {
        // Any record present makes the installation count as registered, so signing needs no
        // register call.
        _identity.Record = """{"document":"e30=","signature":"AAAA"}""";
        using var request = new HttpRequestMessage(HttpMethod.Post, "https://licensing.example/peldedex/licence/v2/port-test")
        {
            Content = JsonContent.Create(new { checks = 1 })
        };

        Assert.True(await Signer().SignAsync(request, CancellationToken.None));

        // The header has three dot-separated parts: a version tag, a base64url JSON payload and a
        // base64url signature.
        var parts = Assert.Single(request.Headers.GetValues(PeldedexCaProof.HeaderName)).Split('.');
        Assert.Equal("v2", parts[0]);
        // The signature covers the ASCII prefix followed by the encoded payload exactly as sent.
        // It uses SHA-256 in DER form, so it verifies against the key's own ECDSA instance.
        Assert.True(_identity.Key.Ecdsa.VerifyData(Encoding.ASCII.GetBytes("peldedex-proof-v2." + parts[1]),
            Base64Url.DecodeFromChars(parts[2]), HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        using var payload = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1]));
        // The payload binds the request path without its host and the lowercase hex SHA-256 of the
        // body bytes, so the proof is tied to this exact request.
        Assert.Equal("/peldedex/licence/v2/port-test", payload.RootElement.GetProperty("path").GetString());
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(await request.Content!.ReadAsByteArrayAsync())),
            payload.RootElement.GetProperty("body").GetString());
        // The file at _licence is never written in these tests, and the payload carries no licence
        // field.
        Assert.False(payload.RootElement.TryGetProperty("licence", out _));
        // Signing for a registered installation stays purely local.
        Assert.Empty(_server.Requests);
    }

    [Fact]
    public async Task AnUnregisteredInstallationRefusedByTheLicenceServerSignsNothing()
    {
        // No Record is set, so the installation is unregistered.
        using var request = new HttpRequestMessage(HttpMethod.Get, "https://licensing.example/peldedex/licence/v2/package/a.zip");

        Assert.False(await Signer().SignAsync(request, CancellationToken.None));

        Assert.False(request.Headers.Contains(PeldedexCaProof.HeaderName));
        // The one call goes to register under the licence base URI, not to the request's own host.
        // After the refusal there is no record and no header.
        Assert.Equal("http://127.0.0.1:9/peldedex/licence/v2/register", Assert.Single(_server.Requests).AbsoluteUri);
        Assert.Null(_identity.Record);
    }

    [Fact]
    public void OnlyAnUnknownKeyOrAWrongClockIsWorthASecondTry()
    {
        // A non-null record lets the test see whether ShouldRetry forgets it.
        _identity.Record = "{}";
        var signer = Signer();

        // A licence refusal is final and leaves the registration in place.
        Assert.False(signer.ShouldRetry("""{"code":"licence-refused"}"""));
        Assert.NotNull(_identity.Record);
        // An unknown-installation refusal clears the registration, so the next attempt registers
        // again, and it asks for a retry.
        Assert.True(signer.ShouldRetry("""{"code":"unknown-installation"}"""));
        Assert.Null(_identity.Record);
        // A stale refusal whose server time is three hours ahead also asks for a retry.
        Assert.True(signer.ShouldRetry($$"""{"code":"stale","serverTimeUtc":"{{DateTimeOffset.UtcNow.AddHours(3):O}}"}"""));
    }

    private sealed class Identity : IInstallationIdentity
    {
        public Key Key { get; } = new();
        public string? Record { get; set; }
        /// <summary>
        /// The thumbprint comes from the same PeldedexCaProof.Thumbprint helper applied to the
        /// exported public key.
        /// </summary>
        public InstallationHandle Get() => new(Key, PeldedexCaProof.Thumbprint(Key.PublicKey), "machine");
        public string? RegistrationRecord => Record;
        public void SaveRegistration(string recordJson) => Record = recordJson;
        public void ForgetRegistration() => Record = null;
    }

    private sealed class Key : IInstallationKey
    {
        /// <summary>
        /// Each Key instance gets a P-256 key. PublicKey exports it as SubjectPublicKeyInfo on
        /// every read, and Sign uses the SHA-256 DER form that the test verifies.
        /// </summary>
        public ECDsa Ecdsa { get; } = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        public string Provider => "software";
        public byte[] PublicKey => Ecdsa.ExportSubjectPublicKeyInfo();
        public byte[] Sign(ReadOnlySpan<byte> data) =>
            Ecdsa.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
    }
}
