using System.IO.Pipes;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Peldedex.Core.Persistence;
using Peldedex.Service.Hosting;

namespace Peldedex.Service.DeskGadgets;

/// <summary>
/// While the Desktop Gadgets switch is on, sends DeskGadgets the non-secret feed snapshot over
/// its pipe, one JSON line a connection; when the Service stops, a last snapshot marked closing.
/// A DeskGadgets that is not listening is simply skipped.
/// </summary>
internal sealed class DeskGadgetsFeedService(
    PeldedexPaths paths,
    IDeskGadgetsFeedSource source,
    TimeProvider time,
    ILogger<DeskGadgetsFeedService> logger) : PeriodicWorker(time)
{
    /// <summary>
    /// The pipe DeskGadgets listens on for feeds.
    /// </summary>
    internal const string PipeName = "DeskGadgets.Feed";

    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(1);
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    protected override TimeSpan Interval => TimeSpan.FromSeconds(5);

    protected override Task RunOnceAsync(CancellationToken stoppingToken) => SendAsync(false, stoppingToken);

    protected override void OnRunFailed(Exception exception) =>
        logger.LogDebug(exception, "The Desk Gadgets feed was not sent");

    protected override async Task StoppedAsync(CancellationToken stoppingToken)
    {
        try
        {
            await SendAsync(true, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException)
        {
            logger.LogDebug(exception, "The closing Desk Gadgets feed was not sent");
        }
    }

    private async Task SendAsync(bool closing, CancellationToken cancellationToken)
    {
        var settings = await new DesktopGadgetsSettingsStore(paths).GetAsync(cancellationToken).ConfigureAwait(false);
        if (!settings.Enabled)
        {
            return;
        }

        var snapshot = await source.ReadAsync(closing, cancellationToken).ConfigureAwait(false);
        if (snapshot is null)
        {
            return;
        }

        using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        try
        {
            await pipe.ConnectAsync(ConnectTimeout, cancellationToken).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            // DeskGadgets is not running.
            return;
        }

        var line = JsonSerializer.SerializeToUtf8Bytes(snapshot, Json);
        await pipe.WriteAsync(line, cancellationToken).ConfigureAwait(false);
        await pipe.WriteAsync("\n"u8.ToArray(), cancellationToken).ConfigureAwait(false);
        await pipe.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
