using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Peldedex.Core.Configuration;
using Peldedex.Core.Feedback;

namespace Peldedex.Service.Diagnostics;

/// <summary>
/// The Feedback website's diagnostic routes. Each request first takes a challenge bound to its
/// purpose, then sends the enrollment key's signature over the diagnostic signing bytes; an upload
/// sends its metadata and the zip as one multipart body. A non-success reply is thrown as
/// <see cref="FeedbackApiException"/>; the caller checks every answer against what it sent.
/// </summary>
internal sealed class FeedbackDiagnosticApiClient : IFeedbackDiagnosticApiClient
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly FeedbackApiClient _api;
    private readonly HttpClient _http;

    public FeedbackDiagnosticApiClient(FeedbackApiClient api, OfficialEndpointOptions endpoints)
    {
        _api = api;
        _http = new HttpClient { BaseAddress = new Uri(endpoints.FeedbackServiceBaseUri) };
    }

    public async Task<FeedbackDiagnosticReportsResponse> ReportsAsync(FeedbackEnrollment enrollment, string version, CancellationToken token)
    {
        var purpose = FeedbackDiagnosticProtocol.ReportsPurpose;
        var challenge = await ChallengeAsync(enrollment, purpose, token).ConfigureAwait(false);
        var signature = Sign(enrollment, purpose, challenge, version, "-", 0, "-", 0, "-", false);
        return await _api.PostAsync<FeedbackDiagnosticReportsResponse>(
            Path(enrollment) + "/" + purpose,
            new { challengeId = challenge.Id, signature, clientVersion = version },
            enrollment.DeviceSecret, token).ConfigureAwait(false);
    }

    public async Task<FeedbackDiagnosticReceiptResponse> StatusAsync(FeedbackEnrollment enrollment, string version, string submissionId, CancellationToken token)
    {
        var purpose = FeedbackDiagnosticProtocol.StatusPurpose;
        var challenge = await ChallengeAsync(enrollment, purpose, token).ConfigureAwait(false);
        var signature = Sign(enrollment, purpose, challenge, version, submissionId, 0, "-", 0, "-", false);
        return await _api.PostAsync<FeedbackDiagnosticReceiptResponse>(
            Path(enrollment) + "/" + purpose,
            new { challengeId = challenge.Id, signature, clientVersion = version, submissionId },
            enrollment.DeviceSecret, token).ConfigureAwait(false);
    }

    public async Task<FeedbackDiagnosticReceiptResponse> UploadAsync(FeedbackEnrollment enrollment, string version, string submissionId, long reportId, byte[] immutableZip, string sha256, CancellationToken token)
    {
        var purpose = FeedbackDiagnosticProtocol.UploadPurpose;
        var challenge = await ChallengeAsync(enrollment, purpose, token).ConfigureAwait(false);
        var signature = Sign(enrollment, purpose, challenge, version, submissionId, reportId, sha256,
            immutableZip.LongLength, "zip", true);
        var metadata = JsonSerializer.SerializeToUtf8Bytes(new
        {
            challengeId = challenge.Id,
            signature,
            clientVersion = version,
            submissionId,
            reportId,
            sha256,
            bytes = immutableZip.LongLength,
            extension = "zip",
            consent = true
        }, Json);
        if (metadata.Length > FeedbackDiagnosticProtocol.MaximumMetadataBytes)
            throw new InvalidDataException("The diagnostic upload metadata is too large.");

        using var content = new MultipartFormDataContent();
        var metadataPart = new ByteArrayContent(metadata);
        metadataPart.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        content.Add(metadataPart, "metadata");
        var filePart = new ByteArrayContent(immutableZip);
        filePart.Headers.ContentType = new MediaTypeHeaderValue("application/zip");
        content.Add(filePart, "file", submissionId + ".zip");
        using var request = new HttpRequestMessage(HttpMethod.Post, (Path(enrollment) + "/" + purpose).TrimStart('/'))
        {
            Content = content
        };
        request.Headers.Authorization = new("Bearer", enrollment.DeviceSecret);
        using var response = await _http.SendAsync(request, token).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode) throw new FeedbackApiException(response.StatusCode);
        return await response.Content.ReadFromJsonAsync<FeedbackDiagnosticReceiptResponse>(Json, token).ConfigureAwait(false)
            ?? throw new InvalidDataException("The Feedback response was empty.");
    }

    private static string Path(FeedbackEnrollment enrollment) =>
        $"/api/feedback/v1/installations/{enrollment.InstallationId}";

    /// <summary>A challenge for this account, installation and purpose that expires within two minutes of the server's clock.</summary>
    private async Task<FeedbackChallenge> ChallengeAsync(FeedbackEnrollment enrollment, string purpose, CancellationToken token)
    {
        var response = await _api.PostAsync<FeedbackChallengeResponse>(
            Path(enrollment) + "/challenge", new { purpose }, enrollment.DeviceSecret, token).ConfigureAwait(false);
        if (response.ProtocolVersion != 1 ||
            response.AccountId != enrollment.AccountId ||
            response.InstallationId != enrollment.InstallationId ||
            response.Purpose != purpose ||
            response.Challenge is null ||
            response.Challenge.ExpiresAt <= response.ServerTime ||
            response.Challenge.ExpiresAt > response.ServerTime + 120)
        {
            throw new InvalidDataException("Feedback challenge identity was invalid.");
        }

        return response.Challenge;
    }

    private static string Sign(FeedbackEnrollment enrollment, string purpose, FeedbackChallenge challenge, string version,
        string submissionId, long reportId, string sha256, long bytes, string extension, bool consent)
    {
        var data = FeedbackDiagnosticProtocol.SigningBytes(purpose, enrollment.AccountId, enrollment.InstallationId,
            challenge.Id, challenge.Nonce, challenge.ExpiresAt, version, submissionId, reportId, sha256, bytes,
            extension, consent);
        using var key = ECDsa.Create();
        key.ImportPkcs8PrivateKey(Convert.FromBase64String(enrollment.PrivateKey), out _);
        return Convert.ToBase64String(key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
    }
}
