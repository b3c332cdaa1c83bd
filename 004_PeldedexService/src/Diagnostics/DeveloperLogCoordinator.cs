/*
 * Sends the user's description and a prepared log as one multipart POST to the developer-log
 * endpoint. Most outcomes come back as a result value, but cancellation and exceptions not caught
 * here propagate to the caller. A single-slot semaphore allows one send at a time, and a
 * concurrent call returns AlreadySending at once. Steps 1 and 2 of SendChange are reported before
 * the log is built and before it is posted.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Peldedex.Core.Activity;
using Peldedex.Core.Diagnostics;
using Peldedex.Core.Ipc;
using Peldedex.Core.Licensing;
using Peldedex.Service.Activity;

namespace Peldedex.Service.Diagnostics;

/// <summary>
/// Sends the redacted Service log, with the user's description, to the developers at peldedex.ca,
/// one send at a time. Every outcome comes back as a <see cref="SendLogToDevelopersResult"/>; a
/// reference is only ever the one peldedex.ca answered.
/// </summary>
internal sealed class DeveloperLogCoordinator
{
    /// <summary>The developer-log route, beside the licence routes.</summary>
    internal static readonly Uri DefaultEndpoint = new(PeldedexCaProof.LicenceServiceBase + "developer-log");

    /// <summary>
    /// SendAsync reports Steps[0] as step 1 and Steps[1] as step 2.
    /// </summary>
    internal static readonly ProgressedChange SendChange = new(
        "Sending the log to the developers",
        ["Prepare the redacted log", "Send it to peldedex.ca"],
        OperationProgressTopics.DeveloperLog,
        PeldedexActivityOperation.Diagnostics,
        "Send log to developers",
        "The log was sent to the developers.");

    /// <summary>
    /// Web defaults match property names without regard to case, so a "reference" field fills
    /// SentAnswer.Reference.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly Func<CancellationToken, Task<byte[]>> buildLog;
    private readonly Func<CancellationToken, Task<bool>> isDemo;
    private readonly Func<string> uiLanguage;
    private readonly Version version;
    private readonly ILogger<DeveloperLogCoordinator> logger;
    private readonly HttpClient http;
    private readonly Uri endpoint;
    private readonly SemaphoreSlim sending = new(1, 1);

    public DeveloperLogCoordinator(
        Func<CancellationToken, Task<byte[]>> buildLog,
        Func<CancellationToken, Task<bool>> isDemo,
        Func<string> uiLanguage,
        Version version,
        ILogger<DeveloperLogCoordinator> logger,
        HttpClient? http = null,
        Uri? endpoint = null)
    {
        this.buildLog = buildLog;
        this.isDemo = isDemo;
        this.uiLanguage = uiLanguage;
        this.version = version;
        this.logger = logger;
        // With the default client, a timeout after 60 seconds surfaces as TaskCanceledException
        // while the caller's token is still not cancelled.
        this.http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        this.endpoint = endpoint ?? DefaultEndpoint;
    }

    public async Task<SendLogToDevelopersResult> SendAsync(string description, CancellationToken cancellationToken, IOperationSteps? steps = null)
    {
        // An invalid description is refused before the semaphore is taken.
        if (!DeveloperLogReport.TryNormalizeDescription(description, out var normalized))
            return new(false, null, DeveloperLogSendFailure.InvalidDescription);
        // A zero timeout means a busy send is refused at once rather than waited for.
        if (!await sending.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            return new(false, null, DeveloperLogSendFailure.AlreadySending);
        try
        {
            steps?.Report(1, SendChange.Steps[0]);
            byte[] log;
            try
            {
                log = await buildLog(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                logger.LogWarning(exception, "The log for the developers could not be prepared");
                return new(false, null, DeveloperLogSendFailure.LogUnavailable);
            }

            steps?.Report(2, SendChange.Steps[1]);
            using var content = new MultipartFormDataContent
            {
                { new StringContent(normalized), "description" },
                { new StringContent(version.ToString()), "version" },
                { new StringContent(uiLanguage()), "language" },
                { new StringContent(await isDemo(cancellationToken).ConfigureAwait(false) ? "1" : "0"), "demo" },
                { new ByteArrayContent(log), "log", "peldedex-log.zip" }
            };
            HttpResponseMessage response;
            try
            {
                response = await http.PostAsync(endpoint, content, cancellationToken).ConfigureAwait(false);
            }
            catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return new(false, null, DeveloperLogSendFailure.TimedOut);
            }
            catch (HttpRequestException exception)
            {
                logger.LogWarning(exception, "peldedex.ca could not be reached for the developer log");
                return new(false, null, DeveloperLogSendFailure.NoConnection);
            }

            using (response)
            {
                if (!response.IsSuccessStatusCode)
                {
                    // Each refused status maps to its own failure, for example 429 to TooManyLogs.
                    // Any other unsuccessful status maps to NotAccepted.
                    var failure = response.StatusCode switch
                    {
                        HttpStatusCode.ServiceUnavailable => DeveloperLogSendFailure.NotTakingLogs,
                        HttpStatusCode.TooManyRequests => DeveloperLogSendFailure.TooManyLogs,
                        HttpStatusCode.RequestEntityTooLarge => DeveloperLogSendFailure.TooLarge,
                        _ => DeveloperLogSendFailure.NotAccepted,
                    };
                    // Only a Retry-After given as a delta is used, rounded up to whole seconds, so
                    // 1.2 seconds becomes 2. The date form gives null.
                    var retryAfter = response.Headers.RetryAfter?.Delta is { } delta ? (int?)Math.Ceiling(delta.TotalSeconds) : null;
                    return new(false, null, failure, retryAfter);
                }

                // A success without a well-formed reference is still sent; the desktop says so.
                string? reference = null;
                try
                {
                    // A body that is not valid JSON leaves reference null and the send still
                    // succeeds.
                    reference = (await response.Content.ReadFromJsonAsync<SentAnswer>(Json, cancellationToken).ConfigureAwait(false))?.Reference;
                }
                catch (JsonException)
                {
                }

                // A reference that fails IsReference is dropped, so success may carry a null
                // reference.
                return new(true, reference is not null && DeveloperLogReport.IsReference(reference) ? reference : null, DeveloperLogSendFailure.None);
            }
        }
        finally
        {
            // Reached only after the semaphore was acquired, so each release matches exactly one
            // acquisition.
            sending.Release();
        }
    }

    private sealed record SentAnswer(string? Reference);
}
