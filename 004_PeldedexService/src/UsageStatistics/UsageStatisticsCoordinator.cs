using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Peldedex.Core.Ipc;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Core.UsageStatistics;
using Microsoft.Extensions.Logging;

namespace Peldedex.Service.UsageStatistics;

/// <summary>
/// Owns the anonymous usage statistics setting: the user's answer and install
/// identity in statistics.json, the statistics panel's question, and the send
/// itself. Going from yes to no asks the statistics server to forget the install
/// best-effort; coming back to yes mints a fresh identity, so remembered
/// reports and their occurrences share no identifier.
/// </summary>
internal sealed class UsageStatisticsCoordinator : IDisposable
{
    internal static readonly Uri ReportEndpoint = new("https://usagestats.example/api/usage/v1/report");
    internal static readonly Uri ForgetEndpoint = new("https://usagestats.example/api/usage/v1/forget");
    internal static readonly TimeSpan SendInterval = TimeSpan.FromHours(24);
    internal static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);
    internal static readonly TimeSpan ForgetTimeout = TimeSpan.FromSeconds(8);

    private readonly UsageStatisticsSettingsStore _store;
    private readonly IUsageStatisticsFactsSource _facts;
    private readonly TimeProvider _time;
    private readonly ILogger<UsageStatisticsCoordinator> _logger;
    private readonly HttpClient _client;
    private readonly string _userAgent;
    /// <summary>
    /// Serializes every read-modify-write of statistics.json, so a daily pass and a panel change
    /// cannot interleave. A forget request holds it for up to ForgetTimeout.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public UsageStatisticsCoordinator(
        PeldedexPaths paths,
        IUsageStatisticsFactsSource facts,
        Version peldedexVersion,
        TimeProvider time,
        ILogger<UsageStatisticsCoordinator> logger,
        HttpMessageHandler? handler = null)
    {
        ArgumentNullException.ThrowIfNull(peldedexVersion);
        _store = new UsageStatisticsSettingsStore(paths);
        _facts = facts;
        _time = time;
        _logger = logger;
        // ToString(3) throws ArgumentException when the version has fewer than three components,
        // so "1.2" is rejected and "1.2.0" is needed.
        _userAgent = $"Peldedex/{peldedexVersion.ToString(3)} (usagestats.example)";

        // Redirects are refused and cookies are off.
        var socketsHandler = handler ?? new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            // Honor the user's proxy; a direct connection here would silently
            // betray the privacy framing.
            UseProxy = true,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        };
        // The single-argument constructor makes the client own the handler, so Dispose also
        // disposes a handler passed in by the caller.
        _client = new HttpClient(socketsHandler) { Timeout = RequestTimeout };
    }

    public void Dispose()
    {
        _client.Dispose();
        _gate.Dispose();
    }

    /// <summary>The panel's reading: the answer and the exact text about to be sent.</summary>
    public async Task<UsageStatisticsResult> GetAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var settings = await ReadSettingsAsync(cancellationToken).ConfigureAwait(false);
            return await DescribeAsync(settings, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// The answer. Saying yes keeps an identity that is already on, or else stores a fresh one. Saying no
    /// stores a plain no and, when the install had already tried to send, asks the server to forget it.
    /// The write is made first: the answer stored must hold even when the forget request is slow or
    /// fails; that request is best-effort, given its own deadline and never asked again.
    /// </summary>
    public async Task<UsageStatisticsResult> SetAsync(bool share, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var current = await ReadSettingsAsync(cancellationToken).ConfigureAwait(false);
            UsageStatisticsSettings? forgetting = null;
            if (share)
            {
                // Already on with an identity: nothing changes.
                if (current.Share != true || current.InstallId is null)
                {
                    current = new UsageStatisticsSettings
                    {
                        Share = true,
                        InstallId = (current.Share ?? false) ? current.InstallId ?? Guid.NewGuid() : Guid.NewGuid(),
                    };

                    await _store.SaveAsync(current, cancellationToken).ConfigureAwait(false);
                }
            }
            else
            {
                forgetting = current;
                current = new UsageStatisticsSettings { Share = false };

                await _store.SaveAsync(current, cancellationToken).ConfigureAwait(false);

                // The attempt time is saved before any report is posted, so without it nothing was
                // ever sent and there is nothing to forget.
                if (forgetting is { InstallId: { } installId, LastAttemptUtc: not null })
                {
                    await ForgetBestEffortAsync(installId, cancellationToken).ConfigureAwait(false);
                }
            }
            return await DescribeAsync(current, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Called by the daily timer. Sends at most once per interval, and only after the user said yes.
    /// </summary>
    internal async Task<bool> RunDailyPassAsync(CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var settings = await ReadSettingsAsync(cancellationToken).ConfigureAwait(false);
            if (settings.Share != true)
            {
                // Not answered, or declined: nothing leaves.
                return false;
            }

            var now = _time.GetUtcNow();
            // Duration() makes a clock that moved backwards count as recent. A last attempt
            // stamped 3 hours in the future gives 3h < 24h, so nothing is sent.
            if (settings.LastAttemptUtc is { } last && (now - last).Duration() < SendInterval)
            {
                return false;
            }

            // A stored yes can lack an identity. The one minted here is saved with the attempt, so
            // later passes reuse it.
            var installId = settings.InstallId ?? Guid.NewGuid();

            // Record the attempt before anything leaves: a report may be stored by the server even when the
            // response is lost, and attempting at most once per interval is the conservative choice.
            await _store.SaveAsync(
                settings with { InstallId = installId, LastAttemptUtc = now },
                cancellationToken).ConfigureAwait(false);

            var facts = await _facts.ReadAsync(cancellationToken).ConfigureAwait(false);
            var body = UsageStatisticsReport.Build(installId, facts, false);
            // The limit is 8192 bytes of UTF-8, not characters. The pass still returns true
            // because the attempt was already recorded and counts toward the interval.
            if (Encoding.UTF8.GetByteCount(body) > 8 * 1024)
            {
                // The limit is defense in depth.
                _logger.LogWarning("The usage statistics report was too large and was not sent");
                return true;
            }

            var accepted = await PostAsync(ReportEndpoint, body, RequestTimeout, cancellationToken)
                .ConfigureAwait(false);
            if (accepted)
            {
                _logger.LogInformation("Anonymous usage statistics were sent to usagestats.example");
            }
            else
            {
                // The response may have been lost while the report was stored; that ambiguity is accepted,
                // never retried.
                _logger.LogInformation("usagestats.example did not take the anonymous usage statistics; the next try is tomorrow");
            }
            return true;
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<UsageStatisticsResult> DescribeAsync(
        UsageStatisticsSettings? settings,
        CancellationToken cancellationToken)
    {
        var facts = await _facts.ReadAsync(cancellationToken).ConfigureAwait(false);
        // Unless the install is on with an identity, the preview uses a throwaway Guid. This shows
        // the report's shape without storing or exposing a real identity.
        var installId = settings is { Share: true, InstallId: { } id } ? id : Guid.NewGuid();
        var report = UsageStatisticsReport.Build(installId, facts, true);
        return new UsageStatisticsResult(settings.Share, report);
    }

    /// <summary>A corrupt setting counts as not answered and not opted in, so nothing is sent.</summary>
    private async Task<UsageStatisticsSettings> ReadSettingsAsync(CancellationToken cancellationToken)
    {
        try
        {
            return await _store.GetAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or InvalidDataException)
        {
            _logger.LogWarning(
                "The usage statistics setting could not be read ({ExceptionType}); it counts as not answered",
                exception.GetType().Name);
            // A default setting has a null Share, which RunDailyPassAsync treats as not opted in.
            return new UsageStatisticsSettings();
        }
    }

    private async Task ForgetBestEffortAsync(Guid installId, CancellationToken cancellationToken)
    {
        var accepted = await PostAsync(
            ForgetEndpoint,
            UsageStatisticsReport.BuildForget(installId),
            ForgetTimeout,
            cancellationToken).ConfigureAwait(false);
        _logger.LogInformation(accepted
            ? "usagestats.example was asked to forget this installation's usage statistics"
            : "usagestats.example could not be asked to forget this installation's usage statistics; it is not asked again");
    }

    /// <summary>True only for 204 No Content.</summary>
    private async Task<bool> PostAsync(
        Uri endpoint,
        string body,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // For the forget request this 8 s deadline fires before the client's 10 s timeout. For
            // the report both limits are 10 s.
            deadline.CancelAfter(timeout);

            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint);
            request.Headers.UserAgent.ParseAdd(_userAgent);
            request.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(body));
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            // Only the status is used, so the body is never buffered.
            using var response = await _client
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, deadline.Token)
                .ConfigureAwait(false);

            // Only 204 counts. A 200, or a 3xx that is not followed because redirects are refused,
            // is not accepted.
            return response.StatusCode == HttpStatusCode.NoContent;
        }
        catch (Exception exception) when (exception is not OperationCanceledException
                                              || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogInformation(
                "The usage statistics request did not complete ({ExceptionType})",
                exception.GetType().Name);
            return false;
        }
    }
}
