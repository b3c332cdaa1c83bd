/*
 * Holds the pieces the client's partial files share: one request timeout, an optional handler for
 * tests, GET and POST helpers that return the response body as text, and extraction of the CSRF
 * token that every POST needs.
 */
using System.Text.RegularExpressions;
using Peldedex.Core.ManagedPorts;

namespace Peldedex.Service.ManagedPorts;

internal sealed partial class PfSensePortForwardClient : IPfSensePortForwardClient
{
    /// <summary>
    /// LoginAsync applies this as HttpClient.Timeout, so it limits each request, not a whole
    /// operation.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// This is null in normal use; when set, LoginAsync uses it instead of building its own handler
    /// and leaves disposing it to the caller.
    /// </summary>
    private readonly HttpMessageHandler? testHandler;

    public PfSensePortForwardClient()
    {
    }

    internal PfSensePortForwardClient(HttpMessageHandler handler)
    {
        testHandler = handler;
    }

    /// <summary>
    /// The status code is never checked, so error pages come back as text, and callers judge
    /// success by the page content.
    /// </summary>
    private static async Task<string> GetStringAsync(PfSenseSession session, string path, CancellationToken cancellationToken)
    {
        using var response = await session.Http.GetAsync(path, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Dictionary keys are unique, so each form field is sent once.
    /// </summary>
    private static async Task<string> PostAsync(PfSenseSession session, string path, IReadOnlyDictionary<string, string> form, CancellationToken cancellationToken)
    {
        using var content = new FormUrlEncodedContent(form);
        using var response = await session.Http.PostAsync(path, content, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Extracts the pfSense CSRF token from any pfSense page. pfSense embeds it as
    /// `name='__csrf_magic' value="..."` in every form and rejects a POST without it.
    ///
    /// The match is anchored to the `name='__csrf_magic'` element so that an unrelated
    /// hidden input on the same page cannot be taken for the token.
    /// </summary>
    internal static string ExtractCsrf(string html)
    {
        // The name may be in single or double quotes, but the value must be in double quotes and
        // not empty.
        var match = Regex.Match(
            html,
            "name=['\"]__csrf_magic['\"][^>]*value=\"([^\"]+)\"");
        if (!match.Success)
        {
            // This second pattern covers tags that put value before name.
            match = Regex.Match(
                html,
                "value=\"([^\"]+)\"[^>]*name=['\"]__csrf_magic['\"]");
        }
        if (!match.Success)
        {
            throw new InvalidOperationException("pfSense CSRF token not found; the page shape may have changed.");
        }
        return match.Groups[1].Value;
    }
}
