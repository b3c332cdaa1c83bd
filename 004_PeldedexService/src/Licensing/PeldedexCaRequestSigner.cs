using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Edition;
using Peldedex.Core.Licensing;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.Licensing;

/// <summary>
/// Signs a request to the Peldedex CA with this installation's key: the proof header carries the
/// installation's registration record and, when one is held, the signed licence. An installation
/// without a record registers its key with the licence server first; without an identity or a
/// record a request is not signed at all.
/// </summary>
public sealed class PeldedexCaRequestSigner : IPeldedexCaRequestSigner
{
    /// <summary>The refusal code the server gives a key its directory does not know.</summary>
    internal const string UnknownInstallationCode = "unknown-installation";

    /// <summary>A clock further than this from the server's is corrected before a retry.</summary>
    private static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(2);

    private readonly IInstallationIdentity identity;
    private readonly HttpClient http;
    private readonly Uri baseAddress;
    private readonly string licencePath;
    private readonly TimeProvider time;
    private readonly ILogger<PeldedexCaRequestSigner> logger;
    private readonly SemaphoreSlim registration = new(1, 1);
    private TimeSpan clockOffset;

    public PeldedexCaRequestSigner(IInstallationIdentity identity, HttpClient http, Uri baseAddress,
                                   string licencePath, TimeProvider time,
                                   ILogger<PeldedexCaRequestSigner> logger)
    {
        this.identity = identity;
        this.http = http;
        this.baseAddress = baseAddress;
        this.licencePath = licencePath;
        this.time = time;
        this.logger = logger;
    }

    public async Task<bool> SignAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (request.RequestUri is not { IsAbsoluteUri: true } uri || identity.Get() is not { } installation)
            return false;

        try
        {
            var record = identity.RegistrationRecord
                         ?? await RegisterAsync(installation, cancellationToken).ConfigureAwait(false);
            if (record is null) return false;

            var body = request.Content is null
                ? []
                : await request.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            var proof = PeldedexCaProof.Create(installation.Key, record, ReadLicence(), request.Method.Method, uri,
                                               body, PeldedexBuild.IsDemo, Now(), PeldedexCaProof.NewNonce());
            request.Headers.Remove(PeldedexCaProof.HeaderName);
            request.Headers.TryAddWithoutValidation(PeldedexCaProof.HeaderName, proof);
            return true;
        }
        catch (Exception e) when (e is JsonException or CryptographicException or IOException
                                    or UnauthorizedAccessException or HttpRequestException
                                    or PlatformNotSupportedException)
        {
            logger.LogWarning("A request to {Host} could not be signed ({Reason}).", uri.Host, e.GetType().Name);
            return false;
        }
    }

    public bool ShouldRetry(string refusalBody)
    {
        var (code, serverTime) = PeldedexCaProof.ReadRefusal(refusalBody);
        if (string.Equals(code, UnknownInstallationCode, StringComparison.Ordinal))
        {
            // The next signing carries no record and registers the key again.
            identity.ForgetRegistration();
            return true;
        }

        if (serverTime is { } server && (server - Now()).Duration() > ClockTolerance)
        {
            clockOffset = server - time.GetUtcNow();
            return true;
        }

        return false;
    }

    private DateTimeOffset Now() => time.GetUtcNow() + clockOffset;

    /// <summary>
    /// Registers this installation's key; the server answers with the signed record, which the
    /// identity keeps only when it names this key and machine.
    /// </summary>
    private async Task<string?> RegisterAsync(InstallationHandle installation, CancellationToken cancellationToken)
    {
        await registration.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (identity.RegistrationRecord is { } held) return held;

            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseAddress, "register"))
            {
                Content = new ByteArrayContent(PeldedexCaProof.CreateRegistration(
                    installation.Key, installation.MachineHash, PeldedexBuild.IsDemo, Now(),
                    PeldedexCaProof.NewNonce()))
            };
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                logger.LogWarning("The licence server did not register this installation ({Status}).",
                                  (int)response.StatusCode);
                return null;
            }

            identity.SaveRegistration(await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false));
            return identity.RegistrationRecord;
        }
        finally
        {
            registration.Release();
        }
    }

    private string? ReadLicence()
    {
        if (!File.Exists(licencePath)) return null;
        var text = File.ReadAllText(licencePath);
        // Only a well-formed document rides in the proof; anything else is left out.
        try
        {
            using var _ = JsonDocument.Parse(text);
            return text;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
