using Peldedex.Core.Activity;
using Peldedex.Core.Feedback;
using Peldedex.Core.Ipc;
using Peldedex.Service.Hosting;
using Peldedex.Service.Pipe;

namespace Peldedex.Tests.Service.Jobs;

/// <summary>
/// Feedback through the pipe. Linking keeps a new device key, protected for the current user, before the
/// feedback server is asked; that server (portal.example) cannot be reached from here.
/// </summary>
public sealed class FeedbackJobTests
{
    [Fact]
    public async Task WithoutALinkPairingIsUnavailableHereAndNoReportIsPrepared()
    {
        using var service = new ServiceUnderTest();

        var pairing = await service.CallAsync<FeedbackStatusResult>(PipeOperation.BeginFeedbackPairing);
        Assert.StartsWith("Linking is unavailable.", pairing.Detail);
        var status = await service.CallAsync<FeedbackStatusResult>(PipeOperation.GetFeedbackStatus);
        Assert.Equal((FeedbackLinkState.Unlinked, false), (status.State, status.HasConfirmedLink));
        Assert.False((await service.SendAsync(PipeOperation.SetFeedbackUsage, new SetFeedbackUsagePayload(true))).Success);

        // The reply succeeds and carries the state; the Activity row records anything but a ready preview as failed.
        var preview = await service.CallAsync<FeedbackDiagnosticsResult>(PipeOperation.CreateFeedbackDiagnosticPreview, new CreateFeedbackDiagnosticPreviewPayload(1));
        Assert.Null(preview.Preview);
        var row = Assert.Single((await service.CallAsync<PeldedexActivityReportResult>(PipeOperation.GetPeldedexActivity)).Activities);
        Assert.Equal(PeldedexActivityStatus.Failed, row.Status);
    }

    [Fact]
    public async Task OnlyTheDesktopReachesFeedback()
    {
        using var service = new ServiceUnderTest();

        var refused = await service.SendAsync(PipeOperation.GetFeedbackStatus, PipeClientKind.Web);

        Assert.Equal(FeedbackPipeHandlers.FeedbackDenied, refused.Error!.Message);
    }
}
