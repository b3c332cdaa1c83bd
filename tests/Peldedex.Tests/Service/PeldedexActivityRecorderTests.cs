using Peldedex.Core.Activity;
using Peldedex.Core.Paths;
using Peldedex.Core.Persistence;
using Peldedex.Service.Activity;

namespace Peldedex.Tests.Service;

public sealed class PeldedexActivityRecorderTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("peldedex-recorder-").FullName;

    public void Dispose() => Directory.Delete(_home, recursive: true);

    [Fact]
    public async Task AStoppedOperationClosesItsRowAsStoppedInTheStore()
    {
        await using var store = new PeldedexActivityStore(PeldedexPaths.Discover(_home, _home));
        var recorder = new PeldedexActivityRecorder(store);

        var row = await recorder.BeginSystemAsync(
            PeldedexActivityOperation.Diagnostics, "Diagnostics", "Collecting.", CancellationToken.None);
        row = await recorder.ReportSystemProgressAsync(row, "Half way.", 50);
        await recorder.CompleteExceptionAsync(row, new OperationCanceledException());

        var stored = Assert.Single((await store.GetRecentAsync()).Activities);
        Assert.Equal(PeldedexActivityStatus.Stopped, stored.Status);
        Assert.Equal("Diagnostics was stopped.", stored.Message);
    }
}
