/*
 * Sends licence activation and renewal requests and sorts each reply into a licence, a refusal or
 * unreachable. The three public methods only pick a route and build an anonymous body, whose
 * property names become the JSON field names. SendAsync does the signing, posting and sorting for
 * all three.
 */
using System.Net;
using System.Net.Http.Json;
using Peldedex.Core.Licensing;

namespace Peldedex.Service.Licensing;

/// <summary>
/// The licence server's client. Each request is a signed JSON POST to a route under the base
/// address: a 2xx reply carries the signed licence, a 4xx reply other than 408 and 429 is a refusal
/// (its body may be a signed refusal), and anything else, or no reply, is unreachable.
/// </summary>
public sealed class HttpLicenceServer : ILicenceServer
{
    private readonly HttpClient _http;
    private readonly Uri _baseAddress;
    private readonly IPeldedexCaRequestSigner _signer;

    public HttpLicenceServer(HttpClient http, Uri baseAddress, IPeldedexCaRequestSigner signer)
    {
        _http = http;
        _baseAddress = baseAddress;
        _signer = signer;
    }

    public Task<LicenceServerAnswer> ActivateCodeAsync(string code, string token, string next, CancellationToken cancellationToken)
        => SendAsync("activate", new { code, token, next }, cancellationToken);

    public Task<LicenceServerAnswer> ActivateSteamAsync(string steamTicket, string token, string next, CancellationToken cancellationToken)
        => SendAsync("activate/steam", new { steamTicket, token, next }, cancellationToken);

    public Task<LicenceServerAnswer> RenewAsync(string licenceId, string token, string next, CancellationToken cancellationToken)
        => SendAsync("renew", new { licenceId, token, next }, cancellationToken);

    private async Task<LicenceServerAnswer> SendAsync(string route, object body, CancellationToken cancellationToken)
    {
        // The route is resolved against the base address by the standard relative-URI rules: a
        // base path ending in /v1/ gives /v1/renew, but /v1 without the trailing slash gives
        // /renew.
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseAddress, route))
        {
            Content = JsonContent.Create(body)
        };
        try
        {
            // A request the signer declines is never sent and is reported as unreachable.
            if (!await _signer.SignAsync(request, cancellationToken).ConfigureAwait(false))
            {
                return new LicenceServerAnswer(LicenceServerOutcome.Unreachable);
            }

            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // The body is read before the status is checked, so a refusal can carry it as well as
            // a licence.
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return new LicenceServerAnswer(LicenceServerOutcome.Licence, text);
            }

            // For example, 403 gives Refused with the body, while 408, 429, 500 or any 3xx gives
            // Unreachable and drops the body.
            return (int)response.StatusCode is >= 400 and < 500
                   && response.StatusCode is not HttpStatusCode.RequestTimeout and not HttpStatusCode.TooManyRequests
                ? new LicenceServerAnswer(LicenceServerOutcome.Refused, text)
                : new LicenceServerAnswer(LicenceServerOutcome.Unreachable);
        }
        catch (HttpRequestException)
        {
            return new LicenceServerAnswer(LicenceServerOutcome.Unreachable);
        }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // A cancellation the caller did not ask for comes from the client's own timeout and
            // counts as unreachable. The caller's own cancellation is not caught and propagates.
            return new LicenceServerAnswer(LicenceServerOutcome.Unreachable);
        }
    }
}
