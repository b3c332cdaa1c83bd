/*
 * Checks DeveloperLogCoordinator.SendAsync against a loopback HTTP listener that records each
 * request body and answers with a reference or a 429. The coordinator gets its log bytes, language
 * and version through delegates and values. This lets the posted body be checked for both the
 * user's description and the log.
 */
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using Peldedex.Core.Ipc;
using Peldedex.Service.Diagnostics;

namespace Peldedex.Tests.Service.Diagnostics;

public sealed class DeveloperLogCoordinatorTests
{
    /// <summary>
    /// A peldedex.ca log-intake stand-in on 127.0.0.1: takes the upload and answers a reference, or
    /// 429 with Retry-After when told to.
    /// </summary>
    private static (LoopbackHttpStandIn Listener, Uri Endpoint, List<string> Bodies) Serve(bool busy)
    {
        // Bodies are collected so a test can assert how many requests were actually made.
        var bodies = new List<string>();
        var listener = new LoopbackHttpStandIn(async context =>
        {
            // The request is read to the end before answering.
            using (var reader = new StreamReader(context.Request.InputStream)) bodies.Add(await reader.ReadToEndAsync());
            var body = "";
            if (busy)
            {
                // The busy answer carries Retry-After 120, which the coordinator returns as its
                // fourth value.
                context.Response.StatusCode = 429;
                context.Response.Headers["Retry-After"] = "120";
            }
            else body = """{"reference":"KD-AB12-CD34"}""";
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            context.Response.Close();
        });
        return (listener, new Uri(listener.BaseAddress, "developer-log"), bodies);
    }

    /// <summary>
    /// The log provider always yields the same bytes, and the language and version are fixed.
    /// </summary>
    private static DeveloperLogCoordinator Coordinator(Uri endpoint) => new(
        _ => Task.FromResult("redacted log"u8.ToArray()), _ => Task.FromResult(false), () => "en",
        new Version(1, 2, 3), NullLogger<DeveloperLogCoordinator>.Instance, endpoint: endpoint);

    [Fact]
    public async Task SendsTheLogWithItsDescriptionAndReturnsTheReference()
    {
        var (listener, endpoint, bodies) = Serve(busy: false);
        using var _ = listener;

        // The description is surrounded by leading spaces and a trailing line break.
        var result = await Coordinator(endpoint).SendAsync("  The server froze.\r\n", CancellationToken.None);

        Assert.Equal(new SendLogToDevelopersResult(true, "KD-AB12-CD34", DeveloperLogSendFailure.None), result);
        Assert.Contains("The server froze.", Assert.Single(bodies));
        Assert.Contains("redacted log", bodies[0]);
    }

    [Fact]
    public async Task RefusalsAndBadDescriptionsAreNotSent()
    {
        var (listener, endpoint, bodies) = Serve(busy: true);
        using var _ = listener;
        var coordinator = Coordinator(endpoint);

        // A whitespace-only description fails before any request, so no body is recorded.
        Assert.Equal(new SendLogToDevelopersResult(false, null, DeveloperLogSendFailure.InvalidDescription), await coordinator.SendAsync(" \n ", CancellationToken.None));
        Assert.Empty(bodies);
        Assert.Equal(new SendLogToDevelopersResult(false, null, DeveloperLogSendFailure.TooManyLogs, 120), await coordinator.SendAsync("Crash", CancellationToken.None));
    }
}
