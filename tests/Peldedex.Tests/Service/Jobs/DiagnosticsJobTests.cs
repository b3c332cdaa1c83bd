/*
 * Runs diagnostics operations against a ServiceUnderTest over its pipe and checks what they leave
 * in the activity records. The bundle test reuses the request's RequestId to read its progress,
 * and it passes the history row's id to StopActivity. The send-log test checks the reply and the
 * failed row. The paging test fills PeldedexActivityRecorder directly, then reads history pages
 * with and without running work.
 */
using Microsoft.Extensions.DependencyInjection;
using Peldedex.Core.Activity;
using Peldedex.Core.Ipc;
using Peldedex.Service.Activity;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>Diagnostics through the pipe: a diagnostics bundle, its live progress and Activity row, and stopping.</summary>
public sealed class DiagnosticsJobTests
{
    [Fact]
    public async Task ABundleIsSavedAndItsProgressAndActivityRowReportIt()
    {
        using var service = new ServiceUnderTest();

        // SendAsync returns the raw response so that its RequestId can be used for the progress
        // query.
        var response = await service.SendAsync(PipeOperation.CreateDiagnosticBundle);
        var bundle = response.GetRequiredResult<CreateDiagnosticBundleResult>();

        // The bundle's portable relative path is resolved against the service's home.
        Assert.True(File.Exists(Path.Combine(service.Home, bundle.Download!.PortableRelativePath)));
        var progress = await service.CallAsync<OperationProgressResult>(PipeOperation.GetOperationProgress, new OperationProgressPayload(response.RequestId));
        // Known and succeeded but no longer in progress: the job had finished by the time of the
        // progress query.
        Assert.Equal((true, false, true), (progress.Known, progress.InProgress, progress.Succeeded));
        var page = await service.CallAsync<PeldedexActivityHistoryPageResult>(PipeOperation.GetPeldedexActivityHistoryPage, new PeldedexActivityHistoryPagePayload());
        // The bundle produced exactly one activity row.
        var row = Assert.Single(page.Activities);
        Assert.Equal((PeldedexActivityOperation.Diagnostics, PeldedexActivityStatus.Completed), (row.Operation, row.Status));
        // A finished operation can no longer be stopped.
        var stop = await service.CallAsync<StopActivityResult>(PipeOperation.StopActivity, new StopActivityPayload(row.ActivityId));
        Assert.Equal(StopActivityOutcome.NotFound, stop.Outcome);
    }

    [Fact]
    public async Task ALogThatWasNotSentRepliesAndIsRecordedAsFailed()
    {
        using var service = new ServiceUnderTest();

        // A blank description is refused before anything leaves this PC.
        var result = await service.CallAsync<SendLogToDevelopersResult>(PipeOperation.SendLogToDevelopers, new SendLogToDevelopersPayload(" \n "));

        // The reply carries no identifier and names InvalidDescription as the failure.
        Assert.Equal(new SendLogToDevelopersResult(false, null, DeveloperLogSendFailure.InvalidDescription), result);
        // The current activity report, rather than the history page, is read here for the failed
        // row and its title.
        var row = Assert.Single((await service.CallAsync<PeldedexActivityReportResult>(PipeOperation.GetPeldedexActivity)).Activities);
        Assert.Equal(("Send log to developers", PeldedexActivityStatus.Failed), (row.Title, row.Status));
    }

    [Fact]
    public async Task HistoryPagesHoldTwentyFiveRowsAndCanLeaveRunningWorkOut()
    {
        using var service = new ServiceUnderTest();
        var recorder = service.Services.GetRequiredService<PeldedexActivityRecorder>();
        // Twenty-six completed rows plus the one left running below make 27 in all.
        for (var i = 0; i < 26; i++)
        {
            var done = await recorder.BeginSystemAsync(PeldedexActivityOperation.Diagnostics, "Diagnostics", "Collecting.", CancellationToken.None);
            await recorder.CompleteOperationAsync(done, "Collected.");
        }
        await recorder.BeginSystemAsync(PeldedexActivityOperation.Diagnostics, "Diagnostics", "Collecting.", CancellationToken.None);

        // Page 0 with running work included: 27 rows at 25 per page gives two pages.
        var all = await service.CallAsync<PeldedexActivityHistoryPageResult>(PipeOperation.GetPeldedexActivityHistoryPage, new PeldedexActivityHistoryPagePayload(0));
        // A page past the end is moved to the last one.
        var history = await service.CallAsync<PeldedexActivityHistoryPageResult>(PipeOperation.GetPeldedexActivityHistoryPage, new PeldedexActivityHistoryPagePayload(7, IncludeRunning: false));

        Assert.Equal((27, 25, 2), (all.TotalCount, all.Activities.Count, all.PageCount));
        // Without the running row 26 remain, so the requested page 7 is moved to index 1, the last
        // page, which holds only the 26th completed row.
        Assert.Equal((26, 1), (history.TotalCount, history.PageIndex));
        Assert.Equal(PeldedexActivityStatus.Completed, Assert.Single(history.Activities).Status);
    }
}
