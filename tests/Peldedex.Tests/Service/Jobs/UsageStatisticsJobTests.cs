/*
 * Walks the usage statistics answer from unanswered to shared, checks the preview report that a
 * fresh demo service produces, and shows that the web client kind cannot change the answer.
 */
using System.Text.Json;
using Peldedex.Core.Ipc;
using Peldedex.Service.Hosting;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>Usage statistics through the pipe: the answer is asked for, kept, and the report previewed; only the Desktop may change it.</summary>
public sealed class UsageStatisticsJobTests
{
    [Fact]
    public async Task TheAnswerIsKeptAndTheReportPreviewed()
    {
        using var service = new ServiceUnderTest();

        var unanswered = await service.CallAsync<UsageStatisticsResult>(PipeOperation.GetUsageStatistics);
        // Share is null before any answer is given, which is distinct from an explicit false.
        Assert.Null(unanswered.Share);
        // A fresh service runs the demo edition with no servers, and the preview JSON reports
        // exactly that.
        using (var preview = JsonDocument.Parse(unanswered.PreviewJson))
        {
            Assert.Equal("demo", preview.RootElement.GetProperty("edition").GetString());
            Assert.Equal(0, preview.RootElement.GetProperty("serverCount").GetInt32());
        }

        Assert.True((await service.CallAsync<UsageStatisticsResult>(PipeOperation.SetUsageStatistics, new SetUsageStatisticsPayload(true))).Share);
        Assert.True((await service.CallAsync<UsageStatisticsResult>(PipeOperation.GetUsageStatistics)).Share);

        var web = await service.SendAsync(PipeOperation.SetUsageStatistics, new SetUsageStatisticsPayload(false), PipeClientKind.Web);
        Assert.False(web.Success);
        // Share is still true after the refused web call, so the refusal wrote nothing.
        Assert.True((await service.CallAsync<UsageStatisticsResult>(PipeOperation.GetUsageStatistics)).Share);
    }
}
