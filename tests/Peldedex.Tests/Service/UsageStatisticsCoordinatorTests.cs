/*
 * Follows the usage-statistics consent cycle through a coordinator whose HTTP calls go to a
 * handler that records each request's URI and body and answers 204. Before any answer, the daily
 * pass sends nothing. After a yes, one pass posts a report and an immediate second pass does not.
 * A later no posts a forget request carrying the install id from the report. Each test gets its
 * own home directory under the temp path, deleted on dispose.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Peldedex.Core.Paths;
using Peldedex.Core.UsageStatistics;
using Peldedex.Service.UsageStatistics;

namespace Peldedex.Tests.Service;

public class UsageStatisticsCoordinatorTests : IDisposable
{
    private readonly string _home = Path.Combine(Path.GetTempPath(), "peldedex-usage-" + Guid.NewGuid().ToString("N"));
    private readonly PeldedexPaths _paths;
    /// <summary>
    /// Given to the coordinator as its HTTP handler, so every request is recorded here and none
    /// leaves the process.
    /// </summary>
    private readonly Server _server = new();

    public UsageStatisticsCoordinatorTests()
    {
        _paths = PeldedexPaths.Discover(AppContext.BaseDirectory, _home);
        _paths.EnsureDirectories();
    }

    public void Dispose() => Directory.Delete(_home, recursive: true);

    [Fact]
    public async Task ReportLeavesOnlyAfterYesAndOncePerInterval()
    {
        using var coordinator = new UsageStatisticsCoordinator(
            _paths, new Facts(), new Version(1, 2, 3), TimeProvider.System,
            NullLogger<UsageStatisticsCoordinator>.Instance, _server);

        // Share is null before SetAsync has ever been called.
        Assert.Null((await coordinator.GetAsync(CancellationToken.None)).Share);
        // Without a yes, the daily pass returns false and posts nothing.
        Assert.False(await coordinator.RunDailyPassAsync(CancellationToken.None));
        Assert.Empty(_server.Bodies);

        var answer = await coordinator.SetAsync(true, CancellationToken.None);
        Assert.True(answer.Share);
        Assert.True(await coordinator.RunDailyPassAsync(CancellationToken.None));
        // A second pass right after the first is held back by the interval, so exactly one body is
        // recorded.
        Assert.False(await coordinator.RunDailyPassAsync(CancellationToken.None));
        var sent = Assert.Single(_server.Bodies);
        Assert.Equal(UsageStatisticsCoordinator.ReportEndpoint, sent.Uri);
        using var report = JsonDocument.Parse(sent.Body);
        // serverCount is the 2 given by the facts source, which shows the report is built from
        // those facts.
        Assert.Equal(2, report.RootElement.GetProperty("serverCount").GetInt32());

        // Saying no after a report was sent asks the server to forget this install.
        await coordinator.SetAsync(false, CancellationToken.None);
        Assert.Equal(UsageStatisticsCoordinator.ForgetEndpoint, _server.Bodies[^1].Uri);
        // The forget request's body must contain the install id taken from the report that was
        // sent.
        Assert.Contains(report.RootElement.GetProperty("installId").GetString()!, _server.Bodies[^1].Body);
    }

    private sealed class Facts : IUsageStatisticsFactsSource
    {
        public Task<UsageStatisticsFacts> ReadAsync(CancellationToken cancellationToken) => Task.FromResult(
            new UsageStatisticsFacts(new Version(1, 2, 3), new Version(10, 0), false, "en", 2,
                ["core-keeper", "valheim"], new UsageStatisticsFeatures { Mods = true }, "none", null));
    }

    private sealed class Server : HttpMessageHandler
    {
        public List<(Uri Uri, string Body)> Bodies { get; } = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Bodies keep the order of requests, so Bodies[^1] in the test is the most recent
            // call.
            Bodies.Add((request.RequestUri!, await request.Content!.ReadAsStringAsync(cancellationToken)));
            return new HttpResponseMessage(HttpStatusCode.NoContent);
        }
    }
}
