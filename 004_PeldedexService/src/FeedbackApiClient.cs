using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Feedback;

namespace Peldedex.Service;

/// <summary>
/// The Feedback website's client: JSON POSTs under the configured base address, the device secret
/// as a bearer token once paired, and a non-success reply thrown as <see cref="FeedbackApiException"/>.
/// </summary>
internal sealed class FeedbackApiClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public FeedbackApiClient(OfficialEndpointOptions endpoints)
        : this(new HttpClient { BaseAddress = new Uri(endpoints.FeedbackServiceBaseUri) })
    {
    }

    internal FeedbackApiClient(HttpClient http) => _http = http;

    public async Task<T> PostAsync<T>(string path, object body, string? deviceSecret, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, path.TrimStart('/'))
        {
            Content = JsonContent.Create(body, options: Json)
        };
        if (deviceSecret is not null)
        {
            request.Headers.Authorization = new("Bearer", deviceSecret);
        }

        using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw new FeedbackApiException(response.StatusCode);
        }

        return await response.Content.ReadFromJsonAsync<T>(Json, token).ConfigureAwait(false)
            ?? throw new InvalidDataException("The Feedback response was empty.");
    }

    /// <summary>The enrollment key's ECDSA P-256 signature over the challenge's signing bytes, base64.</summary>
    public static string Sign(FeedbackEnrollment enrollment, string purpose, FeedbackChallenge challenge, string version, bool consent)
    {
        var bytes = FeedbackProtocol.SigningBytes(purpose, enrollment.AccountId, enrollment.InstallationId,
            challenge.Id, challenge.Nonce, challenge.ExpiresAt, version, consent);
        using var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(Convert.FromBase64String(enrollment.PrivateKey), out _);
        return Convert.ToBase64String(key.SignData(bytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }
}

/// <summary>A Feedback request the website answered with a non-success status.</summary>
internal sealed class FeedbackApiException(HttpStatusCode status)
    : Exception($"The Feedback website answered {(int)status}.")
{
    public HttpStatusCode Status { get; } = status;
}
